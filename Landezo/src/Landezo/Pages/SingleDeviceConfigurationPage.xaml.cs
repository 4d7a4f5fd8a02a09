/*
 * Code-behind for a page that moves one device's configuration between the connected device, .par
 * files on disk or a removable card, and the in-memory model. Operations that can take time (read,
 * write, load, save, new configuration, firmware change) follow one pattern: set
 * BusyIndicator.BusyContent, attach a Worker and optionally Completed and ExceptionThrown
 * handlers, then call BusyIndicator.Run. Reset is the exception and uses its own BackgroundWorker.
 * Each operation acts on DeviceManager.Instance.CurrentDevice. The page reads the configuration by
 * itself when it becomes visible or the current device changes, unless DeviceModel.Instance
 * already reports a loaded configuration. Settings.Default keeps the last chosen card drive and
 * the debug flag between calls.
 */
using Landezo.Controls;
using Landezo.Devices;
using Landezo.Models;
using Landezo.Panels;
using Landezo.Properties;
using Landezo.Utils;
using Landezo.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Xceed.Wpf.Toolkit;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Landezo.Pages
{
    /// <summary>
    /// Interaktionslogik für SingleDeviceConfigurationPage.xaml
    /// </summary>
    public partial class SingleDeviceConfigurationPage : PageBase
    {
        /// <summary>
        /// Static handle to the page; each construction overwrites it, so it refers to the most
        /// recently created instance.
        /// </summary>
        public static SingleDeviceConfigurationPage Instance;
               
        /// <summary>
        /// Full path of the last save whose file name differed from the model's default name; null
        /// means the save dialog proposes the default. Being static, it is shared across page
        /// instances.
        /// </summary>
        private static string _lastFileName;
        
        public SingleDeviceConfigurationPage()
        {
            Instance = this;

            InitializeComponent();

            // The handler is routed through App.GuiInvoke before it touches the page, because the
            // page's controls and BusyIndicator are updated from it.
            DeviceManager.Instance.PropertyChanged += (o, e) => App.GuiInvoke(() => DeviceManager_PropertyChanged(e));
        }

        private void DeviceManager_PropertyChanged(PropertyChangedEventArgs e)
        {
            // Every other DeviceManager property change is ignored, so only a device switch can
            // start an automatic read.
            if (!e.PropertyName.Equals("CurrentDevice"))
                return;

            // re-read device configuration as soon as a device is available  (but otherwise not changed as well!)
            Page_IsVisibleChanged(null, new DependencyPropertyChangedEventArgs(VisibilityProperty, false, IsVisible));
        }

        #region read

        /// <summary>
        /// Reads the configuration from the current device. Error dialogs depend on the exception:
        /// an InvalidDeviceTypeException with WrongModelVersion shows the reported FirmwareVersion,
        /// one with WrongProjectId shows the wrong-device-type text, one with any other reason
        /// shows nothing, and any other exception shows the generic load error.
        /// </summary>
        public void ReadConfigBt_Click(object sender, RoutedEventArgs e)
        {
            BusyIndicator.BusyContent = Localization.Translate.Get("LOADING_CONFIGURATION");
            BusyIndicator.Worker += (o, ea) => DeviceManager.Instance.CurrentDevice.ReadConfiguration();
            BusyIndicator.Completed += (o, ea) =>
            {
                BusyIndicator.IsBusy = false;
            };
            BusyIndicator.ExceptionThrown += (o, ea) =>
            {
                var ex = ea.Error as InvalidDeviceTypeException;
                if (ex != null)
                {
                    if (ex.Reason == InvalidDeviceTypeException.ReasonType.WrongModelVersion)
                        MessageBox.Show(string.Format(Localization.Translate.Get("MSG_ERROR_DATA_LOAD_WRONG_VERSION"), ex.FirmwareVersion), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);

                    if (ex.Reason == InvalidDeviceTypeException.ReasonType.WrongProjectId)
                        MessageBox.Show(Localization.Translate.Get("MSG_ERROR_DATA_LOAD_WRONG_DEVICETYPE"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show(Localization.Translate.Get("MSG_ERROR_DATA_LOAD"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            BusyIndicator.Run();
        }

        #endregion

        #region write

        /// <summary>
        /// Sends the configuration held in memory to the current device. No Completed or
        /// ExceptionThrown handler is attached here.
        /// </summary>
        private void WriteConfigBt_Click(object sender, RoutedEventArgs e)
        {
            BusyIndicator.BusyContent = Localization.Translate.Get("WRITING_CONFIGURATION");
            BusyIndicator.Worker += (o, ea) => DeviceManager.Instance.CurrentDevice.WriteConfiguration();
            BusyIndicator.Run();
        }

        #endregion

        #region independant

        /// <summary>
        /// Starts an automatic read only when all of these hold: the page is becoming visible, a
        /// device is selected, and the model lacks either DeviceParameters or the loaded flag. For
        /// example, a hidden page gives NewValue false and returns at once. The synthesized call
        /// from DeviceManager_PropertyChanged passes IsVisible as the new value, so it follows the
        /// same rules.
        /// </summary>
        private void Page_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue.Equals(false))
                return;
            var dev = DeviceManager.Instance.CurrentDevice;
            if (dev is null)
                return;

            if (DeviceModel.Instance.DeviceParameters is object && DeviceModel.Instance.IsConfigurationLoaded)
                return;
            
            BusyIndicator.BusyContent = Localization.Translate.Get("LOADING_CONFIGURATION");
            BusyIndicator.Worker += (o, ea) => dev.ReadConfiguration();
            BusyIndicator.Run();

        }

        /// <summary>
        /// Asks for confirmation and then resets the device configuration on a BackgroundWorker,
        /// showing a wait cursor until RunWorkerCompleted clears it.
        /// </summary>
        private void ResetBt_Click(object sender, RoutedEventArgs e)
        {
            var strConfirmReset = Localization.Translate.Get("MSG_CONFIRM_RESET_CONFIGURATION2");
            var result = MessageBox.Show(strConfirmReset, Localization.Translate.Get("CONFIRMATION"), MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                if (DeviceManager.Instance.CurrentDevice is object)
                {
                    // Only exceptions thrown while starting the worker are caught here; a
                    // CommandException from ResetConfiguration is raised inside DoWork and
                    // surfaces in RunWorkerCompleted's Error, which is shown there.
                    try
                    {
                        BackgroundWorker bw = new BackgroundWorker();
                        bw.DoWork += (o, ea) =>
                        {
                            // After the reset, every device type except MatmosDevice reloads its
                            // configuration through ReadConfigBt_Click. That call is handed to
                            // App.GuiInvoke because it sets BusyIndicator properties and this
                            // lambda runs in DoWork.
                            DeviceManager.Instance.CurrentDevice.ResetConfiguration();
                            if (!(DeviceManager.Instance.CurrentDevice is MatmosDevice))
                                App.GuiInvoke(() => ReadConfigBt_Click(sender, e));
                        };
                        Cursor = Cursors.Wait;

                        bw.RunWorkerAsync();

                        bw.RunWorkerCompleted += (o, ea) =>
                        {
                            Cursor = null;
                            // Any exception from DoWork, including a CommandException from
                            // ResetConfiguration, arrives here and is shown by its own Message
                            // text.
                            if (ea.Error != null)
                                MessageBox.Show(ea.Error.Message, Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
                        };

                    }
                    catch(Landezo.DeviceCommunication.CommandException)
                    {

                    }
                    
                }
            }
        }

        private void LoadConfigFromFileBt_Click(object sender, RoutedEventArgs e)
        {
            var fd = new OpenFileDialog()
            {
                Filter = "PAR (*.PAR)|*.par|All files (*.*)|*.*",
                FilterIndex = 1,
                RestoreDirectory = false
            };

            // ShowDialog returns a nullable bool; only an explicit false cancels, so a null result
            // still goes on to load.
            if (fd.ShowDialog() == false) return;

            LoadConfig(fd.FileName);
        }

        private void LoadConfigFromDCard_Click(object sender, RoutedEventArgs e)
        {
            var fd = new SelectionDialog();

            fd.Message.Text = Localization.Translate.Get("MSG_SELECT_DCARD");
            // Lists removable drives by name without the backslash, so "E:\" is offered as "E:".
            foreach(var dr in System.IO.DriveInfo.GetDrives())
            {
                if(dr.DriveType == System.IO.DriveType.Removable)
                {
                    fd.ItemList.Add(dr.Name.Replace("\\",""));
                }
            }

            // The last used card is preselected only when at least one removable drive was found.
            if (fd.ItemList.Count > 0)
                fd.SelectedItem = Settings.Default.LastSelectedDCard;

            if (fd.ShowDialog() == false) return;

            // The choice is persisted before loading, so it is remembered even if the load then
            // fails.
            Settings.Default.LastSelectedDCard = fd.SelectedItem;
            Settings.Default.Save();

            // With "E:" selected this gives "E:\param\config.par"; the card is expected to hold
            // the file at that fixed path.
            var fileName = fd.SelectedItem + @"\param\config.par";
            LoadConfig(fileName);
        }

        #endregion

        #region Load/Write

        /// <summary>
        /// Loads a .par file into the current device's configuration; with no device selected it
        /// does nothing. The error dialogs follow the same rules as ReadConfigBt_Click. The worker
        /// stores ReadConfiguration's return value in Result, but the Completed handler does not
        /// read it.
        /// </summary>
        public void LoadConfig(string fileName)
        {
            if (DeviceManager.Instance.CurrentDevice is object)
            {
                // The same MenuTree.Tag value is set to false in NewConfigBt_Click and
                // ChangeFirmwareVersion_Click before the configuration is replaced.
                this.UniversalConfigurationPanel.MenuTree.Tag = false;
                BusyIndicator.IsBusy = true;
                BusyIndicator.BusyContent = Localization.Translate.Get("LOADING_CONFIGURATION2");
                BusyIndicator.Worker += (o, ea) =>
                {
                    ea.Result = DeviceManager.Instance.CurrentDevice.ReadConfiguration(fileName);
                };
                BusyIndicator.Completed += (o, ea) =>
                {
                    BusyIndicator.IsBusy = false;                    
                };
                BusyIndicator.ExceptionThrown += (o, ea) =>
                {
                    var ex = ea.Error as InvalidDeviceTypeException;
                    if (ex != null)
                    {
                        if (ex.Reason == InvalidDeviceTypeException.ReasonType.WrongModelVersion)
                            MessageBox.Show(string.Format(Localization.Translate.Get("MSG_ERROR_DATA_LOAD_WRONG_VERSION"), ex.FirmwareVersion), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);

                        if (ex.Reason == InvalidDeviceTypeException.ReasonType.WrongProjectId)
                            MessageBox.Show(Localization.Translate.Get("MSG_ERROR_DATA_LOAD_WRONG_DEVICETYPE"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        MessageBox.Show(Localization.Translate.Get("MSG_ERROR_DATA_LOAD"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };
                BusyIndicator.Run();
            }
        }

        private void WriteConfigToFileBt_Click(object sender, RoutedEventArgs e)
        {
            // Default name proposed in the save dialog; for a DeviceModelName of "M1" it would be
            // "M1_config.par".
            var specificFileName = DeviceModel.Instance.DeviceModelName + "_config.par";

            var fd = new SaveFileDialog()
            {
                Filter = "PAR (*.PAR)|*.par|All files (*.*)|*.*",
                FilterIndex = 1,
                RestoreDirectory = true,
                FileName = _lastFileName ?? specificFileName
            };

            // Unlike the load dialogs, here a null result from ShowDialog also counts as cancel.
            if (!(fd.ShowDialog() ?? false)) return;

            // Saving as "C:\cfg\mine.par" stores that full path for the next dialog. Saving under
            // the default name resets the field to null, so the default is proposed again and
            // follows a later model change.
            _lastFileName = !fd.SafeFileName.Equals(specificFileName)
                ? fd.FileName
                : null;

            // The device check comes after the dialog, so with no device selected the dialog still
            // appears and _lastFileName is updated, but nothing is written.
            if (DeviceManager.Instance.CurrentDevice is object)
            {
                BusyIndicator.IsBusy = true;
                BusyIndicator.BusyContent = Localization.Translate.Get("WRITING_CONFIGURATION2");
                BusyIndicator.Worker += (o, ea) =>
                {
                    ea.Result = DeviceManager.Instance.CurrentDevice.WriteConfiguration(fd.FileName);
                };
                BusyIndicator.Completed += (o, ea) =>
                {
                    BusyIndicator.IsBusy = false;
                };
                BusyIndicator.ExceptionThrown += (o, ea) =>
                {
                    MessageBox.Show(Localization.Translate.Get("MSG_ERROR_DATA_SAVE"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
                };
                BusyIndicator.Run();
            }
        }

        /// <summary>
        /// Writes the current configuration to "&lt;drive&gt;\param\config.par" on the chosen
        /// removable drive. Drive listing, preselection and persisting the choice match
        /// LoadConfigFromDCard_Click. Any exception shows the generic save error.
        /// </summary>
        private void WriteConfigToDCardBt_Click(object sender, RoutedEventArgs e)
        {
            var fd = new SelectionDialog();

            fd.Message.Text = Localization.Translate.Get("MSG_SELECT_DCARD");
            foreach (var dr in System.IO.DriveInfo.GetDrives())
            {
                if (dr.DriveType == System.IO.DriveType.Removable)
                {
                    fd.ItemList.Add(dr.Name.Replace("\\", ""));
                }
            }

            if (fd.ItemList.Count > 0)
                fd.SelectedItem = Settings.Default.LastSelectedDCard;

            if (fd.ShowDialog() == false) return;

            Settings.Default.LastSelectedDCard = fd.SelectedItem;
            Settings.Default.Save();

            var fileName = fd.SelectedItem + @"\param\config.par";
            if (DeviceManager.Instance.CurrentDevice is object)
            {
                BusyIndicator.IsBusy = true;
                BusyIndicator.BusyContent = Localization.Translate.Get("WRITING_CONFIGURATION2");
                BusyIndicator.Worker += (o, ea) =>
                {
                    ea.Result = DeviceManager.Instance.CurrentDevice.WriteConfiguration(fileName);
                };
                BusyIndicator.Completed += (o, ea) =>
                {
                    BusyIndicator.IsBusy = false;
                };
                BusyIndicator.ExceptionThrown += (o, ea) =>
                {
                    MessageBox.Show(Localization.Translate.Get("MSG_ERROR_DATA_SAVE"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
                };
                BusyIndicator.Run();
            }
        }

        #endregion

        #region New

        /// <summary>
        /// Builds a fresh configuration for the device type and version chosen in DeviceTypeDialog.
        /// </summary>
        private void NewConfigBt_Click(object sender, RoutedEventArgs e)
        {
            DeviceTypeDialog deviceSelection = new DeviceTypeDialog(MainWindow.Wnd);

            // A null dialog result is treated as confirmation, because of ?? true.
            if (deviceSelection.ShowDialog() ?? true)
            {
                this.UniversalConfigurationPanel.MenuTree.Tag = false;
                BusyIndicator.IsBusy = true;
                BusyIndicator.BusyContent = Localization.Translate.Get("CREATING_CONFIGURATION");
                BusyIndicator.Worker += (o, ea) =>
                {
                    // The selected version's Value is passed before its Key, in that order.
                    DeviceManager.Instance.CurrentDevice.NewDevice(deviceSelection.SelectedDeviceType, deviceSelection.SelectedVersion.Value, deviceSelection.SelectedVersion.Key);
                };
                BusyIndicator.Completed += (o, ea) =>
                {
                    BusyIndicator.IsBusy = false;
                };
                BusyIndicator.Run();
            }
        }

        #endregion

        /// <summary>
        /// Expected to be wired to menu items whose Header holds the target firmware version and
        /// whose Tag holds the model version. Any other sender is ignored.
        /// </summary>
        public void ChangeFirmwareVersion_Click(object sender, RoutedEventArgs e)
        {
            var s = sender as MenuItem;
            if (s is null)
                return;

            BusyIndicator.IsBusy = true;
            BusyIndicator.BusyContent = Localization.Translate.Get("CREATING_CONFIGURATION");
            this.UniversalConfigurationPanel.MenuTree.Tag = false;
            // Both values are copied to strings here, so the worker lambda captures plain text and
            // never touches the MenuItem.
            var targetFwVersion = s.Header.ToString();
            var targetModelVersion = s.Tag.ToString();
            BusyIndicator.Worker += (o, ea) =>
            {
                DeviceManager.Instance.CurrentDevice.ChangeFirmwareVersion(targetFwVersion, targetModelVersion);
            };
            BusyIndicator.Completed += (o, ea) =>
            {
                BusyIndicator.IsBusy = false;
            };
            BusyIndicator.Run();

        }

        #region Configuration export



        #region export

        /// <summary>
        /// Each export runs directly in the click handler without the busy indicator, and differs
        /// only in the ParameterReport.DocType it passes.
        /// </summary>
        private void OpenTxtBt_Click(object sender, RoutedEventArgs e)
        {
            DeviceManager.Instance.CurrentDevice.ExportConfiguration(ParameterReport.DocType.Txt);
        }

        private void OpenPdfBt_Click(object sender, RoutedEventArgs e)
        {
            DeviceManager.Instance.CurrentDevice.ExportConfiguration(ParameterReport.DocType.Pdf);
        }

        private void OpenXlsBt_Click(object sender, RoutedEventArgs e)
        {
            DeviceManager.Instance.CurrentDevice.ExportConfiguration(ParameterReport.DocType.Xls);
        }

        private void OpenXlsDebugBt_Click(object sender, RoutedEventArgs e)
        {
            DeviceManager.Instance.CurrentDevice.ExportConfiguration(ParameterReport.DocType.Xls_Debug);
        }

        #endregion

        #endregion

        /// <summary>
        /// Opens a button's own context menu on a normal click. Setting PlacementTarget to the
        /// button makes Bottom and the 5-pixel offset apply relative to the button.
        /// </summary>
        private void ShowContextMenu(object sender, RoutedEventArgs e)
        {
            var bt = sender as Button;
            if (bt is null)
                return;

            bt.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            bt.ContextMenu.VerticalOffset = 5;
            bt.ContextMenu.PlacementTarget = bt;
            bt.ContextMenu.IsOpen = true;
        }

        #region special keys

        void PageBase_KeyDown(object sender, KeyEventArgs e)
        {
            // Debug Mode aktivieren
            if (e.Key == Key.F11)
            {
                // Only the in-memory setting is toggled here. It is written to disk by the next
                // Settings.Default.Save call, such as the one made after choosing a card.
                Settings.Default.Debug = !Settings.Default.Debug;
                Trace.TraceInformation(string.Format("Debug-Mode: {0}", Settings.Default.Debug));
            } // Device List 
            else if(e.Key == Key.System && e.SystemKey == Key.F10)
            {
                // Shows the device list modally, owned by the main window.
                new DeviceListDialog{Owner = MainWindow.Wnd}.ShowDialog();
            }
        }

        #endregion
    }
}
