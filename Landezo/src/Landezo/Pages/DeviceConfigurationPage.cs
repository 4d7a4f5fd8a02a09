/*
 * Drives the device configuration page as a lazily created singleton. It reads, writes and resets
 * the current device's configuration, saves it to or loads it from an XML file, and edits tag or
 * annotation index lists. The constructor subscribes to DeviceManager, so a change of
 * CurrentDevice, marshalled onto the GUI thread, replays the visibility handler and, for PORTAVO
 * devices, collapses or restores the configuration expanders. Device transfers run off the GUI
 * thread through BusyIndicator's Worker or BackgroundWorker instances, with progress text shown in
 * the busy indicator. Loading a file sets DeviceModel.IsConfigurationLoaded, which makes later
 * page activations skip reading from the device.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Landezo.Controls;
using Landezo.Models;
using Localization;
using Landezo.Panels;
using Landezo.Windows;
using Xceed.Wpf.Toolkit;
using Microsoft.Win32;
using Landezo.DeviceCommunication;
using Landezo.Devices;
using Landezo.Utils;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Landezo.Pages
{
    /// <summary>
    /// Interaction logic for DeviceConfigurationPage.xaml
    /// </summary>
    public partial class DeviceConfigurationPage : PageBase
    {
        #region Singleton Creation
        /// <summary>
        /// Backing field of Instance. Every constructor call also overwrites it, so a page created
        /// by XAML becomes the instance that Instance returns.
        /// </summary>
        static DeviceConfigurationPage _instance;
        public static DeviceConfigurationPage Instance
        {
            // Creates the page on first access if no instance exists yet; after that it returns
            // whichever page was constructed last.
            get { return _instance ?? (_instance = new DeviceConfigurationPage()); }
        }
        #endregion


        /// <summary>
        /// Full path of the last file saved under a non-default name. It is static, so it is shared
        /// by all instances and lasts for the whole process; null means the dialog proposes the
        /// default name.
        /// </summary>
        private static string _lastFileName;
        public DeviceConfigurationPage()
        {
            _instance = this;
            InitializeComponent();
            // The handler runs through App.GuiInvoke, so the page's controls are only touched on
            // the GUI thread, whatever thread raises the event.
            DeviceManager.Instance.PropertyChanged += (o, e) => App.GuiInvoke((Action) (() => DeviceManager_PropertyChanged(e)));
        }


        // event handler
        void DeviceManager_PropertyChanged(PropertyChangedEventArgs e)
        {
            // Only a change of CurrentDevice matters here; every other DeviceManager property is
            // ignored.
            if (!e.PropertyName.Equals("CurrentDevice"))
                return;

            // emulate activation of this page
            Page_IsVisibleChanged(null, new DependencyPropertyChangedEventArgs(VisibilityProperty, false, IsVisible));

            // PORTAVO devices have to collapse the expanders when not connected because the configuration register cannot be read
            if (DeviceManager.Instance.CurrentDevice is PortavoMeasurementDevice)
            {
                PortavoConfigurationPanel.Visibility = Visibility.Visible;
                // While the device is inactive, each of the four expanders has its state saved in
                // Tag and is then collapsed; once the device is active again, the state is put
                // back from Tag. Example: an expanded General expander gets Tag = true and is
                // collapsed on disconnect, then reopened on reconnect.
                foreach (var expander in new[] { PortavoConfigurationPanel.ExpanderGeneral, PortavoConfigurationPanel.ExpanderMeasurement, PortavoConfigurationPanel.ExpanderMeasurement2, PortavoConfigurationPanel.ExpanderLogging })
                {
                    if (!DeviceManager.Instance.CurrentDevice.IsActive)
                    {
                        expander.Tag = expander.IsExpanded;
                        expander.IsExpanded = false;
                    }
                    else
                    {
                        // When Tag holds no Boolean, for example before any collapse has happened,
                        // the expander keeps its current state.
                        if (expander.Tag is Boolean)
                            expander.IsExpanded = (bool)expander.Tag;
                    }
                }
            }
        }


        /// <summary>
        /// Sets ReadConfiguration on the current device as the busy indicator's worker and starts
        /// it. ResetBt_Click also calls this after a reset to refresh the GUI.
        /// </summary>
        void ReadConfigBt_Click(object sender, RoutedEventArgs e)
        {
            BusyIndicator.BusyContent = Translate.Get("LOADING_CONFIGURATION");
            BusyIndicator.Worker += (o, ea) => DeviceManager.Instance.CurrentDevice.ReadConfiguration();
            BusyIndicator.Run();
        }

        /// <summary>
        /// Same pattern as reading: the write to the device runs through BusyIndicator.Run while
        /// the busy text is shown.
        /// </summary>
        void WriteConfigBt_Click(object sender, RoutedEventArgs e)
        {
            BusyIndicator.BusyContent = Translate.Get("WRITING_CONFIGURATION");
            BusyIndicator.Worker += (o, ea) => DeviceManager.Instance.CurrentDevice.WriteConfiguration();
            BusyIndicator.Run();
        }

        /// <summary>
        /// Reads the configuration from the device when the page becomes visible.
        /// DeviceManager_PropertyChanged also calls this with NewValue set to the current
        /// IsVisible, so a device switch triggers a read only while the page is on screen.
        /// </summary>
        void Page_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // only visible
            if (e.NewValue.Equals(false))
                return;

            var dev = DeviceManager.Instance.CurrentDevice;
            // Without a current device there is nothing to read.
            if (dev == null)
                return;

            // if configuration was loaded from file, skip configuration read
            if((DeviceModel.Instance.Configuration != null) && DeviceModel.Instance.IsConfigurationLoaded)
                return;

            BusyIndicator.BusyContent = Translate.Get("LOADING_CONFIGURATION");
            // The lambda captures dev at activation time, so the worker reads from that device
            // even if CurrentDevice changes before the worker runs.
            BusyIndicator.Worker += (o, ea) => dev.ReadConfiguration();
            BusyIndicator.Run();
        }


        void ResetBt_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult res = MessageBox.Show(Translate.Get("MSG_CONFIRM_RESET_CONFIGURATION"), Translate.Get("CONFIRMATION"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Nothing happens unless the user confirms with Yes.
            if (res == MessageBoxResult.Yes)
            {

                // reset device to power-on settings and update gui
                if (DeviceManager.Instance.CurrentDevice != null)
                {
                    try
                    {
                        // The reset runs first and the re-read second, so the grid shows the
                        // power-on values. A CommandException from the reset skips the re-read;
                        // other exceptions are not caught here.
                        DeviceManager.Instance.CurrentDevice.ResetConfiguration();
                        ReadConfigBt_Click(sender, e);
                    }
                    catch (CommandException)
                    {
                        // do not update data grid because reset failed
                    }
                }
                
            }
        }

        /// <summary>
        /// Proposes either the last non-default file name or DeviceModelName + "_config.xml", then
        /// writes DeviceModel's configuration to the chosen path.
        /// </summary>
        private void WriteConfigToFileBt_Click(object sender, RoutedEventArgs e)
        {
            // determine default file-name
            string defaultFileName = DeviceModel.Instance.DeviceModelName + "_config.xml";

            // Example: for model name X the default is X_config.xml. Choosing a file named
            // mine.xml stores its full path for the next save, while choosing X_config.xml in any
            // folder resets _lastFileName to null.
            SaveFileDialog dialog = new SaveFileDialog()
            {
                Filter = "XML (*.XML)|*.xml|All files (*.*)|*.*",
                FilterIndex = 1,
                RestoreDirectory = true,
                FileName = _lastFileName ?? defaultFileName  
            };

            // exit if canceled by user
            if (dialog.ShowDialog() != true)
                return;

            // remember the chosen file name unless the default name was used
            _lastFileName = (!dialog.SafeFileName.Equals(defaultFileName)) ? dialog.FileName : null;

            // Nothing is written when no device is selected, even though the chosen name has
            // already been remembered.
            if (DeviceManager.Instance.CurrentDevice != null)
            {
                // write configuration to file
                DeviceModel.Instance.Configuration.WriteConfigurationToFile(dialog.FileName);
            }
        }

        /// <summary>
        /// Loads a configuration file into DeviceModel's configuration and marks it as loaded, so
        /// page activations stop reading from the device.
        /// </summary>
        private void LoadConfigFromFileBt_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog()
            {
                Filter = "XML (*.XML)|*.xml|All files (*.*)|*.*",
                FilterIndex = 1,
                RestoreDirectory = false
            };

            // exit if canceled by user
            if (dlg.ShowDialog() == false)
                return;


            // The file is only read when a device is selected.
            if (DeviceManager.Instance.CurrentDevice != null)
            {
                // update GUI
                try
                {
                    // IsBusy brackets the read. It is cleared after both catch blocks, and the
                    // last catch takes any exception, so it ends up false whether the load
                    // succeeded or threw.
                    DeviceModel.Instance.IsBusy = true;
                    DeviceModel.Instance.Configuration.ReadConfigurationFromFile(dlg.FileName);
                    // Set only when ReadConfigurationFromFile returned without throwing;
                    // Page_IsVisibleChanged relies on this flag to skip the device read.
                    DeviceModel.Instance.IsConfigurationLoaded = true;
                }
                catch (InvalidDeviceTypeException)
                {
                    // A file for another device type gets its own message; every other failure
                    // shows the generic transfer error with the exception text.
                    MessageBox.Show(Translate.Get("MSG_INVALID_DEVICE_TYPE"), Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Translate.Get("MSG_CONFIGURATION_TRANSFER_FAILED") + "\n\n" + ex.Message, Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
                DeviceModel.Instance.IsBusy = false;
            }
        }

        /// <summary>
        /// Reads an index list from the device, lets the user edit it in a ListEditor dialog, then
        /// deletes and writes back the changes. listType forms the device commands: "LoggerTag"
        /// gives ReadLoggerTag and WriteLoggerTag and also selects the tag wording and the deletion
        /// of log entries; any other value gets the annotation wording.
        /// </summary>
        public void ModifyList(string listType)
        {
            string readCmd = "Read" + listType;
            string writeCmd = "Write" + listType;

            // Tag list handling in separate task
            var worker = new BackgroundWorker() { WorkerReportsProgress = true };
            // The two workers run one after the other: the first one's completion handler starts
            // the second only when the editor is accepted. Each ProgressChanged handler copies the
            // reported UserState text into the busy indicator.
            var writeWorker = new BackgroundWorker() { WorkerReportsProgress = true};
            worker.ProgressChanged += (o, ea) => { BusyIndicator.BusyContent = ea.UserState; };
            writeWorker.ProgressChanged += (o, ea) => { BusyIndicator.BusyContent = ea.UserState; };

            // Replaced by the list read from the device. newList and delList stay null until the
            // editor returns, and they are shared with the write worker's closure.
            IndexList origList = new IndexList(100);
            IndexList newList = null;
            IndexList delList = null;

            // read tag and annotation lists
            worker.DoWork += (o, ea) =>
            {
                var bw = o as BackgroundWorker;
                if(bw != null) bw.ReportProgress(50, listType.Equals("LoggerTag")? Translate.Get("READING_TAG_LIST") : Translate.Get("READING_ANNOTATION_LIST"));
                // Runs off the GUI thread; an exception here surfaces as ea.Error in
                // RunWorkerCompleted.
                origList = DeviceManager.Instance.CurrentDevice.ReadIndexList(readCmd);
            };

            // write and delete tags and annotations
            writeWorker.DoWork += (o, ea) =>
            {
                var bw = o as BackgroundWorker;

                // determine which log entries will be affected when a tag type is removed
                if (delList.Count > 0 && listType.Equals("LoggerTag"))
                {
                    if (bw != null) bw.ReportProgress(50, Translate.Get("DELETING_LOG_ENTRIES"));
                    // Sets the logger model to all measurement types with no time filter and
                    // limits it to the removed tags, so the filtered delete selects by those tags
                    // only and not by type or time.
                    DeviceLoggerModel.Instance.LoggerMeasType = DeviceConstants.LoggerType.ALL;                    
                    DeviceLoggerModel.Instance.UseTimeFilter = false;
                    DeviceLoggerModel.Instance.SelectedLoggerTagList = delList;
                    DeviceLoggerModel.Instance.FilterAndGo(FilterAction.FilteredDelete);
                }

                // Writing is skipped when the editor gave no new list.
                if (newList != null)
                {
                    if (bw != null) bw.ReportProgress(50, listType.Equals("LoggerTag") ? Translate.Get("WRITING_TAG_LIST") : Translate.Get("WRITING_ANNOTATION_LIST"));
                    
                    // prepend list which contains indices of to be deleted tags
                    if (delList.Count > 0)
                        DeviceManager.Instance.CurrentDevice.WriteIndexList(delList, writeCmd);

                    // update new tag list
                    DeviceManager.Instance.CurrentDevice.WriteIndexList(newList, writeCmd);
                }
            };

            // show list editor when data is downloaded, on "write" action show an MessageBox on error
            worker.RunWorkerCompleted += (o, ea) =>
            {
                // hide busy indicator while editing
                BusyIndicator.IsBusy = false;

                // On a read failure the editor is not opened and the write worker never starts.
                if (ea.Error != null)
                {
                    MessageBox.Show(Translate.Get("MSG_CONFIGURATION_TRANSFER_FAILED") + "\n\n" + ea.Error.Message, Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The constructor flag tells the editor whether it is handling tags. The dialog is
                // owned by the main window and starts from the list read from the device.
                var editor = new ListEditor(listType.Equals("LoggerTag"))
                {
                    Owner = MainWindow.Wnd,
                    Title = listType.Equals("LoggerTag") ? Translate.Get("TAGS") : Translate.Get("ANNOTATIONS"),
                    Icon = MainWindow.Wnd.Icon,
                    OrigIndexList = origList
                };

                // A null dialog result counts as accepted; only an explicit false cancels. The new
                // and delete lists are assigned here on the GUI thread before the write worker
                // starts, so its closure sees them.
                if (editor.ShowDialog() ?? true)
                {
                    // update new and delete lists, list will be processed on next worker task
                    newList = editor.NewIndexList;
                    delList = editor.DeleteIndexList;

                    // show busy indicator while writing data
                    BusyIndicator.IsBusy = true;

                    // launch task
                    writeWorker.RunWorkerAsync();
                }
            };

            // Clears the busy indicator and reports any failure while deleting or writing.
            writeWorker.RunWorkerCompleted += (o, ea) =>
            {
                BusyIndicator.IsBusy = false;
                if (ea.Error != null)
                    MessageBox.Show(Translate.Get("MSG_CONFIGURATION_TRANSFER_FAILED") + "\n\n" + ea.Error.Message, Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            };

            // The busy indicator is shown for the read, hidden while the editor is open, shown
            // again for the write and hidden at the end.
            BusyIndicator.IsBusy = true;
            worker.RunWorkerAsync();
        }
    }
}
