/*
 * Code-behind for the main window. It reacts to connection events from the DeviceManager
 * singleton, driving the busy indicator, the tab selection, the user messages, the firmware and
 * clock checks, and automatic connection when exactly one device is found. Shared state sits in
 * the singletons DeviceManager, DeviceModel, PcLoggerModel and FirmwareUpgradeModel, and in
 * _deviceChooser, which is created in Window_Loaded before the device watcher starts and is reused
 * by both the discovery branch and the chooser click. Window geometry is read from Settings when
 * the window becomes visible and written back on closing. Closing can be cancelled by confirmation
 * questions before the device is disconnected and the application shut down.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Localization;
using Localization.Dictionary;
using Landezo.BindingConverter;
using Landezo.Controls;
using Landezo.Devices;
using Landezo.Models;
using Landezo.Pages;
using Landezo.Properties;
using Landezo.Utils;
using Landezo.Windows;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Landezo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Set when reading the saved window geometry throws a ConfigurationException;
        /// Window_Loaded then closes the window instead of sizing it and starting the device
        /// watcher.
        /// </summary>
        private bool _shutdownImmediately;
        /// <summary>
        /// Static handle to the main window, assigned in the constructor; BringMessageBoxToTop
        /// makes it the owner of every visible MeasValueBoxWindow.
        /// </summary>
        public static Window Wnd;
        /// <summary>
        /// Created in Window_Loaded and replaced with a new dialog whenever IsLoaded is false,
        /// because a closed window cannot be shown again.
        /// </summary>
        private DeviceListDialog _deviceChooser;
        private IMeasurementDevice _selectedDevice;

        public MainWindow()
        {
            // If building the XAML fails, the error is traced and shown and a shutdown with exit
            // code 1 is requested; the constructor still goes on to subscribe to the device events
            // below.
            try
            {
                InitializeComponent();
                Wnd = this;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error handling GUI: \n" + ex.Message);
                MessageBox.Show("Error handling GUI: \n" + ex.Message);
                Application.Current.Shutdown(1);
            }

            // Connection events pass through App.GuiInvoke before DeviceConnectionStateChanged
            // touches any controls.
            DeviceManager.Instance.DeviceConnectionStateChanged +=
                (o, e) => App.GuiInvoke(delegate { DeviceConnectionStateChanged(e); });
            // Stores the translated text under the resource key NO_DEVICE, so resource lookups
            // with that key get the current language.
            Resources["NO_DEVICE"] = Translate.Get("NO_DEVICE");
            // The universal configuration page and the tabs share one grid row: a universal
            // (Matmos) device shows the page, every other device the tabs.
            DeviceManager.Instance.PropertyChanged += (o, e) =>
            {
                if (e.PropertyName == "CurrentDevice") App.GuiInvoke((Action)ShowDevicePages);
            };
            // Called once directly so that the visibility matches the device already current at
            // construction time, before any CurrentDevice change is raised.
            ShowDevicePages();

            // For the vendor mnemonic EH the information tab is selected and given zero width, so
            // its content shows while its header takes no space; the margins of the selection
            // panel and the tab control are adjusted to match.
            if (App.VendorMnem == "EH")
            {
                InfoTab.IsSelected = true;
                DeviceSelectionPanel.Margin = new Thickness(8, 6, 0, 0);
                MainPanelTabControl.Margin = new Thickness(8, 5, 8, 8);
                InfoTab.Width = 0;
            }
        }

        /*****************************
         * END CONSTRUCTOR
        ******************************/

        #region EventHandler - Drag&Drop
        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            // A drag is only judged while the universal configuration page is shown: a file list
            // gets Copy, anything else gets None and is marked handled. While the tabs are visible
            // the effects are left untouched.
            if (SingleDeviceConfigurationPage.Visibility == Visibility.Visible)
            {
                if (e.Data.GetData(DataFormats.FileDrop, false) != null)
                    e.Effects = DragDropEffects.Copy;
                else
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                }
            }
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped path is loaded. A drop without a file list returns, and a
            // drop while the tabs are visible is ignored.
            var file = ((string[]) e.Data.GetData(DataFormats.FileDrop, false));
            if (file == null) return;
            if (SingleDeviceConfigurationPage.Visibility == Visibility.Visible)
            {
                Trace.TraceInformation("Loading on drag&drop: " + file[0]);
                SingleDeviceConfigurationPage.LoadConfig(file[0]);
            }
        }
        #endregion

        #region DeviceConnection

        /// <summary>
        /// Handles each connection state of the current device. The busy indicator is switched on
        /// by CONNECTING and by the single-device auto connect, and off by CONNECTED, UNSUPPORTED,
        /// FAILED and DISCONNECTED; CHANGED leaves it as it is. Null arguments are ignored.
        /// </summary>
        private void DeviceConnectionStateChanged(DeviceConnectionEventArgs args)
        {
            if (args == null) return;

            // Every non-null event first focuses the window, brings it into view and resets the
            // busy text, even for states that never show the indicator.
            Focus();
            BringIntoView();

            BusyIndicator.BusyContent = Translate.Get("CONNECTING_DEVICE");

            switch (args.State)
            {
                case DeviceConnectionState.CONNECTING:
                    BusyIndicator.IsBusy = true;
                    break;
                case DeviceConnectionState.CHANGED:
                    // A visible firmware upgrade dialog is closed on a device change only while no
                    // upgrade is running and none has finished, so a running upgrade or its result
                    // stays on screen.
                    if (InformationPage.FirmwareUpgradeDialog != null && InformationPage.FirmwareUpgradeDialog.IsVisible &&
                        !FirmwareUpgradeModel.Instance.IsUpdating &&
                        !FirmwareUpgradeModel.Instance.IsUpdated)
                        InformationPage.FirmwareUpgradeDialog.CloseWindow();

                    // A running PC logger is stopped when the device changes and the newly
                    // selected device is already connected; the message names that device.
                    if (PcLoggerModel.Instance.IsRunning && args.Device.Communication?.IsConnected == true)
                    {
                        //Stop loggin on device changed
                        PcLoggerModel.Instance.Stop();
                        MessageBox.Show(this, args.Device.Name + Translate.Get("MSG_LOGGER_STOPPED_BY_DEVICE_SELECTION"),
                            Translate.Get("INFO"), MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    break;
                case DeviceConnectionState.CONNECTED:
                    BusyIndicator.IsBusy = false;
                    // A device in its bootloader sends the user to the information tab with a
                    // notice. The next step still selects the Sensor1 tab inside the information
                    // page.
                    if (DeviceModel.Instance.IsInBootloader)
                    {
                        //Portavo device is in firmware upgrade mode show info page
                        InfoTab.IsSelected = true;
                        MessageBox.Show(args.Device.Name + Translate.Get("MSG_DEVICE_BOOTLOADER_ACTIVE"),
                            Translate.Get("INFO"), MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    InformationPage.Sensor1Tab.IsSelected = true;
                    // When CheckPortavoVersion rejects the firmware it has already shown its
                    // message; returning here skips the device time check.
                    if (!CheckPortavoVersion())
                        return;

                    CheckDeviceTime();
                    break;
                case DeviceConnectionState.UNSUPPORTED:
                    BusyIndicator.IsBusy = false;
                    // The model id from the event args fills the placeholder of the translated
                    // UNSUPPORTED message.
                    MessageBox.Show(string.Format(Translate.Get("MSG_DEVICE_CONNECTION_UNSUPPORTED"), args.DeviceModelId),
                        Translate.Get("INFO"), MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    break;
                case DeviceConnectionState.FAILED:
                    BusyIndicator.IsBusy = false;
                    MessageBox.Show(args.Device.Name + Translate.Get("MSG_DEVICE_CONNECTION_FAILED"),
                        Translate.Get("ERROR"), MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    break;
                case DeviceConnectionState.DISCONNECTED:
                    BusyIndicator.IsBusy = false;

                    // Every disconnect sets the UnitConverter flag IsConductanceCm back to true.
                    UnitConverter.IsConductanceCm = true;

                    // A running logger is stopped and reported. Otherwise the plain disconnect
                    // notice appears, unless the static SuppressMessage flag is set.
                    if (PcLoggerModel.Instance.IsRunning)
                    {
                        PcLoggerModel.Instance.Stop();
                        MessageBox.Show(this,args.Device.Name + Translate.Get("MSG_LOGGER_STOPPED_BY_DEVICE_DISCONNECTION"),
                            Translate.Get("INFO"), MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        if (!SuppressMessage)
                        {
                            MessageBox.Show(this,args.Device.Name + Translate.Get("MSG_DEVICE_DISCONNECTED"),
                                Translate.Get("INFO"), MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                    break;
                case DeviceConnectionState.FOUND_DEVICES:
                    // Discoveries are ignored while a device is selected or while any window owned
                    // by this one, such as the chooser, is visible.
                    if (!IsReadyForConnections())
                        return;

                    if (!DeviceManager.Instance.CurrentDevice.Equals(DeviceManager.Instance.NullDevice))
                        return;

                    //Connect if only one device found
                    if (DeviceManager.Instance.DiscoveredDevicesCount == 1)
                    {
                        // With exactly one device found, the busy indicator is shown and a
                        // BackgroundWorker waits 3000 ms off the UI thread. Its completion
                        // handler, which the BackgroundWorker raises back on the UI thread, then
                        // sets CurrentDevice.
                        BusyIndicator.IsBusy = true;
                        var backgroundWorker = new BackgroundWorker();
                        backgroundWorker.DoWork += delegate { System.Threading.Thread.Sleep(3000); };
                        backgroundWorker.RunWorkerCompleted += delegate
                        {
                            DeviceManager.Instance.CurrentDevice = DeviceManager.Instance.DiscoveredDevices[1];
                        };
                        backgroundWorker.RunWorkerAsync();
                    }
                    else if (DeviceManager.Instance.DiscoveredDevicesCount > 0)
                    {
                        // With more than one discovered device, the user picks one in the chooser;
                        // a count of zero does nothing. A chooser closed before cannot be shown again.
                        if (!_deviceChooser.IsLoaded)
                            _deviceChooser = new DeviceListDialog {Owner = this, Icon = Icon};
                        _deviceChooser.Show();
                        _deviceChooser.Activate();
                    }

                    break;
            }
        }


        //Compare device time with local time
        private static void CheckDeviceTime()
        {
            // The clock check only runs when the UI culture is exactly de-DE, and only for a
            // connected PortavoMeasurementDevice that is not in its bootloader.
            if (!LanguageContext.Instance.Culture.Name.Equals("de-DE"))
                return;

            if (DeviceManager.Instance.CurrentDevice == null)
                return;

            if (!(DeviceManager.Instance.CurrentDevice is PortavoMeasurementDevice))
                return;

            if (!DeviceManager.Instance.HasConnection)
                return;

            if (DeviceModel.Instance.IsInBootloader)
                return;

            var deviceTime = DeviceManager.Instance.CurrentDevice.GetDeviceTime();
            var localTime = DateTime.Now;

            // Example: a device clock at 10:00:00 and a PC clock at 10:01:30 give +90 s, outside
            // the ±60 s window, so the user is asked. A difference of 45 s in either direction
            // only writes the OK trace.
            var timeDifference = TimeSpan.FromTicks(localTime.Ticks - deviceTime.Ticks).TotalSeconds;
            if (timeDifference > 60 || timeDifference < -60)
            {
                System.Diagnostics.Trace.WriteLine(
                    $@"device time ({deviceTime}) vs. PC time {localTime} comparison: delta greater 60s ");

                // The question defaults to No. Only an explicit Yes writes the PC clock to the
                // device, and DateTime.Now is read again at that moment.
                if (
                    MessageBox.Show(
                        string.Format(Translate.Get("MSG_DEVICE_TIME_IMPRECISE"), deviceTime, localTime),
                        Translate.Get("CONFIRMATION"), MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    DeviceManager.Instance.CurrentDevice.SetDeviceTime(DateTime.Now);
                }
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(@"device time vs. PC time comparison: OK.");
            }
        }

        /// <summary>
        /// Returns false only for a connected 907 device outside the bootloader whose firmware
        /// number lies from 10900 to 10999; every other case passes, including no device and no
        /// connection. Example: 10950 shows the message and returns false, while 11000 returns
        /// true.
        /// </summary>
        private static bool CheckPortavoVersion()
        {
            if (DeviceManager.Instance.CurrentDevice == null)
                return true;

            if (!(DeviceManager.Instance.CurrentDevice is PortavoMeasurementDevice))
                return true;

            if (!DeviceManager.Instance.HasConnection)
                return true;

            if (DeviceModel.Instance.IsInBootloader)
                return true;

            if (DeviceModel.Instance.Is907 && DeviceModel.Instance.FirmwareVersionNumber >= 10900 &&
                DeviceModel.Instance.FirmwareVersionNumber < 11000)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Unsupported Firmware Portavo 907/8: {0}",
                    DeviceModel.Instance.FirmwareVersionNumber));
                MessageBox.Show(
                    string.Format(Translate.Get("MSG_UNSUPPORTED_PORTAVO_VERSION"),DeviceModel.Instance.FirmwareVersion),
                    Translate.Get("INFORMATION"), MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ready means that CurrentDevice is the NullDevice instance (compared by reference) and
        /// that no window owned by this one is visible.
        /// </summary>
        private bool IsReadyForConnections()
        {
            if (DeviceManager.Instance.CurrentDevice != DeviceManager.Instance.NullDevice)
                return false;
            foreach (Window window in this.OwnedWindows)
            {
                if (window.IsVisible)
                    return false;
            }

            return true;
        }

        #endregion

        #region EventHandler - Window

        /// <summary>
        /// Up to four Yes/No questions run in order: running logger, unsaved logger data, modified
        /// device configuration, running firmware upgrade. Each defaults to No, and any answer
        /// other than Yes cancels the close and skips the remaining steps.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (PcLoggerModel.Instance.IsRunning)
            {
                if (
                    MessageBox.Show(Translate.Get("MSG_LOGGER_RUNNING_CONFIRM_EXIT"), Translate.Get("CONFIRMATION"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
            if (!PcLoggerModel.Instance.IsDataSaved)
            {
                if (
                    MessageBox.Show(Translate.Get("MSG_LOGGER_UNSAVED_CONFIRM_EXIT"), Translate.Get("CONFIRMATION"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
            if (DeviceModel.Instance.IsConfigurationModified)
            {
                if (
                    MessageBox.Show(Translate.Get("MSG_UNSAVED_DATA_CONFIRM_EXIT"), Translate.Get("CONFIRMATION"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
            if (FirmwareUpgradeModel.Instance.IsUpdating)
            {
                if (
                    MessageBox.Show(Translate.Get("MSG_FWUPGRADE_RUNNING_CONFIRM_EXIT"), Translate.Get("CONFIRMATION"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }

            try
            {
                // Geometry is saved only when the window is not minimized, so a minimized state is
                // never stored. A configuration error is traced and the close goes on.
                if (WindowState != WindowState.Minimized)
                {
                    Settings.Default.MainWindow_Left = Left;
                    Settings.Default.MainWindow_Top = Top;
                    Settings.Default.MainWindow_Height = Height;
                    Settings.Default.MainWindow_Width = Width;
                    Settings.Default.MainWindow_WindowState = (int) WindowState;
                    Settings.Default.Save();
                }
            }
            catch (System.Configuration.ConfigurationException ex)
            {
                Trace.TraceError("Save window position and location failed: " + ex.Message);
            }

            // After the settings are written, the communication of the current device is
            // disconnected, the device watcher is stopped and the application is shut down, in
            // that order.
            if (DeviceManager.Instance.CurrentDevice.Communication != null)
                DeviceManager.Instance.CurrentDevice.Communication.Disconnect();
            DeviceManager.Instance.DeviceWatcherStop();
            Application.Current.Shutdown();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag is set by Window_IsVisibleChanged when the stored settings cannot be read.
            if (_shutdownImmediately)
            {
                Trace.TraceError("Fatal error(s) on startup >> shutting down immediately.");
                this.Close();
            }
            else
            {
                //Reduce window size if screen size is smaller
                var screenHeight = SystemParameters.PrimaryScreenHeight;
                var screenWidth = SystemParameters.PrimaryScreenWidth;
                // A window taller than the primary screen is set to the screen height minus 30 and
                // moved to the top. A window wider than the screen is clipped to the screen width
                // and moved to the left edge.
                if (Height > screenHeight)
                {
                    Height = screenHeight - 30;
                    Top = 0;
                }
                if (Width > screenWidth)
                {
                    Width = screenWidth;
                    Left = 0;
                }
                // The minimum size is a fixed 845 by 593 plus the system border on both sides; a
                // border width of 5 gives 855 by 603.
                MinWidth = 845 + 2*SystemParameters.BorderWidth;
                MinHeight = 593 + 2*SystemParameters.BorderWidth;
                // The chooser is created before the device watcher starts, because FOUND_DEVICES
                // events show it.
                _deviceChooser = new DeviceListDialog {Owner = this, Icon = Icon};

                DeviceManager.Instance.DeviceWatcherStart();
            }
        }

        /// <summary>
        /// Restores the saved geometry each time the window becomes visible. A value of -1 in any
        /// saved field marks it as unset, and a saved Minimized state is not restored; in both
        /// cases the current geometry stays.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue.Equals(false)) return;
            try
            {
                if (Settings.Default.MainWindow_Left != -1 && Settings.Default.MainWindow_Top != -1 &&
                    Settings.Default.MainWindow_Height != -1 && Settings.Default.MainWindow_Width != -1 &&
                    Settings.Default.MainWindow_WindowState != -1 &&
                    Settings.Default.MainWindow_WindowState != (int) WindowState.Minimized)
                {
                    WindowState = (WindowState) Settings.Default.MainWindow_WindowState;
                    Left = Settings.Default.MainWindow_Left;
                    Top = Settings.Default.MainWindow_Top;
                    Height = Settings.Default.MainWindow_Height;
                    Width = Settings.Default.MainWindow_Width;
                }
            }
            catch (System.Configuration.ConfigurationException ex)
            {
                Trace.TraceError($"Get window position and location from Settings failed:\r\n   {ex.Message}");
                _shutdownImmediately = true;
            }

            // A left edge beyond the virtual screen width is reset to 0.
            if (Left > SystemParameters.VirtualScreenWidth)
            {
                Left = 0;
            }
        }

        #endregion

        #region EventHandler - DropDown

        /// <summary>
        /// Every selection in this combo box is reset to the first item, and the event is marked
        /// handled.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((ComboBox) sender).SelectedIndex = 0;
            e.Handled = true;
        }

        #endregion

        #region EventHandler - Menu

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var wnd = new AboutDialog { Owner = this };
            wnd.ShowDialog();
        }



        /// <summary>
        /// The same placement runs on both activation and deactivation of the main window.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            BringMessageBoxToTop();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            BringMessageBoxToTop();
        }

        /// <summary>
        /// F6 forces a garbage collection, F7 enables TCP and starts accepting device emulator
        /// connections until the next restart, F9 validates the language files against de-DE, and
        /// F12 shows the log file path.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.F6:
                    GC.Collect();
                    MessageBox.Show("Garbage collected.");
                    break;
                case Key.F7:
                    DeviceManager.Instance.IsTcpEnabled = true;
                    DeviceManager.Instance.StartTcpScanning();
                    MessageBox.Show(
                        "Now accepting device emulator connections on TCP. Switching of only per application restart.");
                    break;
                case Key.F9:
                    TranslationManager.Instance.ValidateLanguages("de-DE");
                    break;
                case Key.F12:
                    MessageBox.Show(App.LogFile);
                    break;
            }
        }
        #endregion

        #region EventHandler - Header

        /// <summary>
        /// A null dialog result counts as acceptance; only an explicit false leaves the language
        /// unchanged.
        /// </summary>
        private void LanguageSelectionBt_Click(object sender, RoutedEventArgs ev)
        {
            var wnd = new LanguageSelectionDialog {Owner = this};
            var dialogResult = wnd.ShowDialog();
            if (!(dialogResult ?? true)) return;

            Settings.Default.LastSelectedCulture = LanguageContext.Instance.Culture.IetfLanguageTag;
            Settings.Default.Save();

            //To get the resolution right, just restart the app
            Application.Current.Exit +=
                delegate { Process.Start(Environment.ProcessPath); };
            // The Exit handler registered just above starts the executable again once this process
            // exits, so the chosen culture takes effect in a fresh start.
            Application.Current.Shutdown();
        }

        private void PrinterPropertiesBt_Click(object sender, RoutedEventArgs ev)
        {
            // The dialog is preloaded with the stored printer and line printing choice. A null
            // result counts as acceptance, and an undetermined checkbox state is saved as true.
            var isLinePrinting = Settings.Default.IsLinePrinting;

            var wnd = new PrinterPropertiesDialog
            {
                Owner = this,
                PrinterSelection = {SelectedItem = Settings.Default.SelectedPrinterName},
                PrintLinesCb = {IsChecked = isLinePrinting},
            };

            var dialogResult = wnd.ShowDialog();
            if (!(dialogResult ?? true)) return;

            Settings.Default.SelectedPrinterName = wnd.PrinterSelection.SelectedItem.ToString();
            Settings.Default.IsLinePrinting = wnd.PrintLinesCb.IsChecked ?? true;
            Settings.Default.Save();
        }

        #endregion

        #region Content

        #region Content.General

        /// <summary>
        /// Plain accessor for _selectedDevice with no change notification.
        /// </summary>
        public IMeasurementDevice SelectedDevice
        {
            get { return _selectedDevice; }
            set { _selectedDevice = value; }
        }
        #endregion

        #endregion

        #region EventsHandler - Tabbar

        /// <summary>
        /// Static flag read by the DISCONNECTED branch to skip the plain disconnect notice; nothing
        /// in this class sets it.
        /// </summary>
        public static bool SuppressMessage { get; set; }

        #endregion

        /// <summary>
        /// Walks every application window. While this window has no owner, visible windows whose
        /// type is exactly Window, not a subclass, are activated. Visible MeasValueBoxWindow
        /// instances get Wnd as their owner.
        /// </summary>
        private void BringMessageBoxToTop()
        {
            foreach (var window in Application.Current.Windows)
            {
                if (!window.Equals(this) && Owner == null && window.GetType() == typeof (Window)
                    && ((Window) window).Visibility == Visibility.Visible)
                {
                    ((Window) window).Activate();
                }
                else if (window is MeasValueBoxWindow && ((MeasValueBoxWindow) window).Visibility == Visibility.Visible)
                {
                    ((MeasValueBoxWindow) window).Owner = Wnd;
                }
            }
        }

        /// <summary>
        /// The visibility set here also gates drag and drop, since Window_DragEnter and Window_Drop
        /// act only while the configuration page is visible.
        /// </summary>
        private void ShowDevicePages()
        {
            var universal = DeviceManager.Instance.CurrentDevice is MatmosDevice;
            SingleDeviceConfigurationPage.Visibility = universal ? Visibility.Visible : Visibility.Collapsed;
            MainPanelTabControl.Visibility = universal ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Uses the same replace-if-not-loaded rule as the FOUND_DEVICES branch; the click is
        /// marked handled so it does not bubble further.
        /// </summary>
        private void DeviceChooser_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_deviceChooser.IsLoaded)
            {
                _deviceChooser = new DeviceListDialog {Owner = this, Icon = Icon};
            }
            _deviceChooser.Show();
            e.Handled = true;
        }

        /// <summary>
        /// Opens the button's context menu on a plain click, anchored to the button itself.
        /// </summary>
        private void PropertiesMenuBt_Click(object sender, RoutedEventArgs e)
        {
            var bt = sender as FrameworkElement;
            if (bt == null) return;
            bt.ContextMenu.PlacementTarget = bt;
            bt.ContextMenu.IsOpen = true;
        }

        private void InfoBt_Click(object sender, RoutedEventArgs e)
        {
            var wnd = new AboutDialog {Owner = this};
            wnd.ShowDialog();
        }

        /// <summary>
        /// The guide's file name comes from the translation table, so each language opens its own
        /// file in the Languages folder under FileUtil.BaseDir. A missing file is only traced, and
        /// a Win32Exception from the shell is caught and traced.
        /// </summary>
        private void HelpBt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var fileName = Translate.Get("USER_GUIDE_FILE"); 
                var filePath = Path.Combine(FileUtil.BaseDir, "Languages", fileName);
                if (File.Exists(filePath))
                {
                    Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                }
                else
                {
                   Trace.TraceError("Help file does not exists: "+ filePath);
                }
            }
            catch (Win32Exception ex)
            {
                Trace.TraceError("Open document failed" + ex.Message);
            }
        }

        /// <summary>
        /// Clears the login state, the current user and both access rights, then calls
        /// RefreshConfigurationEnable on the current device cast to PortavoMeasurementDevice.
        /// </summary>
        private void Logout_Click(object sender, MouseButtonEventArgs e)
        {
            DeviceModel.Instance.IsLoggedIn = false;
            DeviceModel.Instance.CurrentUser = null;
            DeviceModel.Instance.AccessRightConf = false;
            DeviceModel.Instance.AccessRightLog = false;
            (DeviceManager.Instance.CurrentDevice as PortavoMeasurementDevice).RefreshConfigurationEnable();
        }

        /// <summary>
        /// Shows the login dialog modally; its result is not read here.
        /// </summary>
        private void Login_Click(object sender, MouseButtonEventArgs e)
        {
            var wnd = new LoginDialog();
            wnd.Owner = this;
            wnd.ShowDialog();
        }

        /// <summary>
        /// A true or null dialog result marks the License singleton as licensed; only false leaves
        /// it unchanged.
        /// </summary>
        private void LicenseBt_Click(object sender, RoutedEventArgs e)
        {
            var wnd = new LicenseDialog(this);
            var dialogResult = wnd.ShowDialog();
            if (dialogResult ?? true)
            {
                License.Instance.IsLicensed = true;
            }
        }
    }
}
