/*
 * Keeps the list of measurement devices found over USB (HID, via a WMI watcher and
 * UsbTransmitter.Scan) and over TCP (five fixed localhost endpoints polled once a second), with a
 * null device always first, and manages which one is current. Setting CurrentDevice disconnects
 * the old device and connects the new one on a BackgroundWorker, reading its master data and
 * falling back to the null device on any failure. A separate update thread polls the current
 * device at the configured interval and deselects it when its transport drops. All connection
 * events pass through OnDeviceConnectionStateChanged, which filters repeats before raising
 * DeviceConnectionStateChanged. DeviceWatcherStart begins all activity; Stop interrupts the
 * threads and DeviceWatcherStop ends the USB watcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Management;
using System.Threading;
using System.Windows;
using System.Diagnostics;
using Landezo.DeviceCommunication;
using Landezo.Models;
using Landezo.ViewModel;

namespace Landezo.Devices
{
    /// <summary>
    /// Derives from ViewModelBase so OnPropertyChanged can notify bindings of IsIdle,
    /// CurrentDevice, DiscoveredDevicesCount and LastSelectedDevice. The one instance is used from
    /// the UI thread, the discovery and update threads, the connect worker and WMI event callbacks.
    /// </summary>
    internal sealed class DeviceManager : ViewModelBase
    {
        /// <summary>
        ///  Singleton instance of devicemanager
        /// </summary>
        private static DeviceManager _instance;

        /// <summary>
        /// Gets or sets the instance of device manager singleton
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static DeviceManager Instance
        {
            get
            {
                // Created lazily on first access; the private constructor runs here and sets up
                // the null device and the TCP address list.
                return _instance ?? (_instance = new DeviceManager());
            }
        }

        /// <summary>
        /// The discovered devices collections contains all devices that have been connected or 
        /// retrieved from the scan daemons. 
        /// The first device is always the null device.
        /// </summary>
        private readonly MtObservableCollection<IMeasurementDevice> _discoveredDevices = new MtObservableCollection<IMeasurementDevice>();
        /// <summary>
        /// Backing field for CurrentDevice. The connect worker and Update read and write it
        /// directly, so assigning it does not start a connect the way the setter does.
        /// </summary>
        private IMeasurementDevice _currentDevice;

        /// <summary>
        /// Holds thread things while scanning for TCP devices.
        /// </summary>
        private Thread _tcpScanThread;
        /// <summary>
        /// Thread holding device things while updateting device.
        /// </summary>
        private Thread _updateThread;

        /// <summary>
        /// A more or less undescriptive event is raised on device changes.
        /// </summary>
        public event EventHandler<DeviceConnectionEventArgs> DeviceConnectionStateChanged;

        /// <summary>
        /// This flag is quite stupid but currently neccesary to suppress error messages during device connecting.
        /// </summary>
        public bool SuppressedDisconnected;


        /// <summary>
        /// Placeholder kept at index 0 of the discovered list and used as current whenever nothing
        /// is connected; the scan loops compare against this exact reference to leave it in place.
        /// </summary>
        private readonly PortavoMeasurementDevice _nullDevice = new PortavoMeasurementDevice {IsActive = false};
        /// <summary>
        /// List of devices enumerated from TCP
        /// </summary>
        private readonly Collection<TcpTransmitter> _tcpCollection = new Collection<TcpTransmitter>();
        /// <summary>
        /// Static and assigned only in DeviceWatcherStart, so DeviceWatcherStop does nothing until
        /// that has run.
        /// </summary>
        private static ManagementEventWatcher _usbWatcher;
        /// <summary>
        /// Home of new lucky little object remembering the last connection state.
        /// </summary>
        private DeviceConnectionState _lastConnectionState = DeviceConnectionState.IDLE;

        /// <summary>
        /// <see cref="Devices.DeviceManager"/> object is singleton and not meant to be created manually,
        /// use <see cref="DeviceManager.Instance"/> static field instead.
        /// </summary>
        private DeviceManager()
        {
            // USB and COM scanning start enabled; IsTcpEnabled keeps its default of false unless
            // the TcpScan switch below reads as enabled.
            IsIdle = true;
            IsUsbEnabled = true;
            IsComEnabled = true;
            try
            {
                // A BooleanSwitch takes its value from the switches section of the application
                // configuration; a ConfigurationException leaves TCP disabled, and
                // StartTcpScanning then only traces that discovery was skipped.
                BooleanSwitch s = new BooleanSwitch("TcpScan", "Enables scanning for devices on TCP port.");
                IsTcpEnabled = s.Enabled;
            }
            catch (ConfigurationException e)
            {
                Trace.TraceError("Cannot get TcpScan value from Settings: " + e.Message);
            }

            _tcpCollection = new Collection<TcpTransmitter>();
            // The null device must be added first so it sits at index 0, the entry that
            // DiscoveredDevicesCount leaves out.
            _discoveredDevices.Add(_nullDevice);
            NullDevice = _nullDevice;
            _currentDevice = NullDevice;

            // Five fixed local endpoints, one TcpTransmitter each; the discovery thread tries
            // every one not yet listed on each pass and adds those that connect.
            string[] ip = new string[]
            {
                "localhost:13118",
                "localhost:13120",
                "localhost:13122",
                "localhost:13124",
                "localhost:13126"
            };
            foreach (string device in ip)
            {
                _tcpCollection.Add(new TcpTransmitter(device));
            }
        }

        /// <summary>
        /// Gets the last selected device from settings file.
        /// </summary>
        public IMeasurementDevice LastSelectedDevice
        {
            get
            {
                try
                {
                    // Returns null when no id is stored, when no discovered device carries that
                    // id, or when reading the settings throws. Devices with a null Id are skipped
                    // so Equals is never called on null. The scans raise PropertyChanged for this
                    // property after each addition so a binding can pick the saved device once it
                    // appears.
                    string selectedId = Landezo.Properties.Settings.Default.LastSelectedDeviceId;
                    if (selectedId == null) return null;
                    foreach (IMeasurementDevice device in DiscoveredDevices)
                    {
                        if (device.Id == null)
                            continue;
                        if (device.Id.Equals(selectedId))
                            return device;
                    }
                }
                catch (ConfigurationException e)
                {
                    Trace.TraceError("Cannot get last selected device from Settings: " + e.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the null device.
        /// </summary>
        public IMeasurementDevice NullDevice { get; private set; }

        /// <summary>
        /// Gets or sets the current device.
        /// </summary>
        /// <value>
        /// The current device.
        /// </value>
        public IMeasurementDevice CurrentDevice
        {
            get
            {
                // Never returns null: an empty backing field is replaced by the null device on
                // read.
                return _currentDevice ?? (_currentDevice = NullDevice);
            }
            set
            {
                // Reassigning the device already current is a no-op: no worker starts and no
                // events fire.
                if (_currentDevice == value)
                    return;
                // The connect runs on a BackgroundWorker so the setter returns at once. The old
                // device stays current until the worker swaps it. RunWorkerCompleted runs on the
                // starting thread when that thread has a synchronization context such as the WPF
                // dispatcher, otherwise on a pool thread.
                BackgroundWorker workerConnect = new BackgroundWorker();
                workerConnect.DoWork += (object o, DoWorkEventArgs ea) =>
                {
                    // newDevice is pointed at the null device on failure further down, while value
                    // keeps the requested device; oldDevice is kept for the DISCONNECTED event on
                    // a manual disconnect.
                    IMeasurementDevice newDevice = value;
                    IMeasurementDevice oldDevice = _currentDevice;
                    // raise connect event
                    this.OnDeviceConnectionStateChanged(new DeviceConnectionEventArgs(DeviceConnectionState.CHANGED, newDevice));

                    // process disconnect first
                    if (_currentDevice != null)
                    {
                        // The old device is marked inactive first, then, when it has a transport,
                        // disconnected and reset before the swap below.
                        _currentDevice.IsActive = false;
                        if (_currentDevice.Communication != null)
                        {
                            _currentDevice.Communication.Disconnect();
                            _currentDevice.Reset();
                        }
                    }
                    // A null request is treated as the null device. From here until the final
                    // assignment, _currentDevice already holds the requested device even while it
                    // is still connecting.
                    _currentDevice = value ?? NullDevice;
                    if (_currentDevice == NullDevice)
                    {
                        // A manual disconnect reports the old device as DISCONNECTED (its message is suppressed by the caller).
                        OnDeviceConnectionStateChanged(new DeviceConnectionEventArgs(DeviceConnectionState.DISCONNECTED, oldDevice));
                        // The completed handler still runs after this return and raises
                        // PropertyChanged for CurrentDevice; no CONNECTED follows because the null
                        // device reports no connection.
                        return;
                    }

                    // now handle new device
                    if (newDevice.Communication != null)
                    {
                        // CONNECTING turns IsIdle false. DeviceModel properties are reset and
                        // SuppressedDisconnected cleared before Connect, so a DISCONNECTED raised
                        // during this attempt is not swallowed by a flag left over from an earlier
                        // failure. A device without a transport skips this whole block and simply
                        // stays current.
                        OnDeviceConnectionStateChanged(new DeviceConnectionEventArgs(DeviceConnectionState.CONNECTING, newDevice));
                        DeviceModel.Instance.InitializeProperties();
                        SuppressedDisconnected = false;
                        bool connected = newDevice.Communication.Connect();
                        // IsActive is set whatever Connect returned; the failure branches below
                        // switch to the null device but do not clear it.
                        newDevice.IsActive = true;
                        // On success ReadMasterData fetches the device settings. A false result, a
                        // CommandException or an UnsupportedDeviceException each disconnect the
                        // device, set SuppressedDisconnected and fall back to the null device.
                        if (connected)
                        {
                            // request settings of detected device
                            try
                            {
                                // catch reading errors from device
                                if (newDevice.ReadMasterData() == false)
                                {
                                    // The failed device is kept for the FAILED event while
                                    // newDevice moves to the null device, which becomes current at
                                    // the end of the block.
                                    IMeasurementDevice failedDevice = newDevice;

                                    newDevice = NullDevice;
                                    // Set so that DISCONNECTED events raised while this device is
                                    // torn down, for example by the update thread, are dropped in
                                    // OnDeviceConnectionStateChanged.
                                    SuppressedDisconnected = true;
                                    Trace.TraceError("ReadMasterData returned with false.");
                                    failedDevice.Communication.Disconnect();
                                    OnDeviceConnectionStateChanged(new DeviceConnectionEventArgs(DeviceConnectionState.FAILED, failedDevice));
                                }
                            }
                            catch (CommandException deviceReadEx)
                            {
                                // Same fallback as the false result above, with the command's
                                // error text in the trace.
                                IMeasurementDevice tmpDevice = newDevice;

                                newDevice = NullDevice;
                                SuppressedDisconnected = true;
                                Trace.TraceError("ReadMasterData command failed: " + deviceReadEx.Message);
                                tmpDevice.Communication.Disconnect();
                                OnDeviceConnectionStateChanged(new DeviceConnectionEventArgs(DeviceConnectionState.FAILED, tmpDevice));
                            }
                            // initialize measurement settings for device
                            catch (UnsupportedDeviceException unsupportedEx)
                            {
                                // An unsupported model is also reset, and its event carries the
                                // model id from the exception so listeners can tell which model
                                // was refused.
                                IMeasurementDevice tmpDevice = newDevice;

                                newDevice = NullDevice;
                                SuppressedDisconnected = true;
                                Trace.WriteLine("ReadMasterData command failed: " + unsupportedEx.Message);
                                tmpDevice.Communication.Disconnect();
                                tmpDevice.Reset();
                                OnDeviceConnectionStateChanged(new DeviceConnectionEventArgs(DeviceConnectionState.UNSUPPORTED, tmpDevice) { DeviceModelId = unsupportedEx.ModelId });
                            }
                        }
                        else
                        {
                            // Connect returned false, so there is nothing to disconnect; only
                            // FAILED is raised and the null device becomes current.
                            IMeasurementDevice tmpDevice = newDevice;

                            newDevice = NullDevice;
                            SuppressedDisconnected = true;
                            Trace.TraceError("Connection state after connect is not connected.");
                            OnDeviceConnectionStateChanged(new DeviceConnectionEventArgs(DeviceConnectionState.FAILED, tmpDevice));
                        }
                        // Publishes the outcome: the requested device on success, otherwise the
                        // null device.
                        _currentDevice = newDevice;
                    }
                };
                workerConnect.RunWorkerCompleted += (object o, RunWorkerCompletedEventArgs ea) =>
                {
                    // Reads the device that actually ended up current, which is the null device
                    // after any failure.
                    IMeasurementDevice newDevice = _currentDevice;
                    // Only a non-empty id is saved, so falling back to a device without an id
                    // leaves the stored selection unchanged. Save persists the user settings, from
                    // which LastSelectedDevice reads it on the next run.
                    if (!string.IsNullOrEmpty(newDevice.Id))
                    {
                        try
                        {
                            Landezo.Properties.Settings.Default.LastSelectedDeviceId = newDevice.Id;
                            Landezo.Properties.Settings.Default.Save();
                        }
                        catch (ConfigurationException e)
                        {
                            Trace.TraceError("Cannot write current device to Settings: " + e.Message);
                        }
                    }
                    // Clears the window's message suppression once the switch is done, whatever
                    // its outcome.
                    MainWindow.SuppressMessage = false;
                    // make changes visible
                    OnPropertyChanged("CurrentDevice");
                    // CONNECTED is raised only here, after the swap, so listeners already see the
                    // new CurrentDevice; a failed connect ends with the null device and raises no
                    // CONNECTED.
                    if (newDevice.Communication != null && newDevice.Communication.IsConnected)
                        OnDeviceConnectionStateChanged(new DeviceConnectionEventArgs(DeviceConnectionState.CONNECTED, newDevice));
                };

                workerConnect.RunWorkerAsync();
            }
        }

        /// <summary>
        /// False only from a CONNECTING event until the next event of any other state, as set in
        /// OnDeviceConnectionStateChanged.
        /// </summary>
        public bool IsIdle { get; private set; }

        public bool HasConnection
        {
            get
            {
                // True only when a real device is current and its transport reports connected; the
                // null device and a device without transport both count as no connection.
                if (CurrentDevice == null)
                    return false;
                if (CurrentDevice.Equals(NullDevice))
                    return false;
                if (CurrentDevice.Communication == null)
                    return false;
                return CurrentDevice.Communication.IsConnected;
            }
        }

        public MtObservableCollection<IMeasurementDevice> DiscoveredDevices
        {
            get
            {
                return _discoveredDevices;
            }
        }

        /// <summary>
        /// Linear scan over the discovered list; string == compares values, so a null id matches
        /// only a device whose Id is also null.
        /// </summary>
        public bool ContainedInDiscoveredDevices(string id)
        {
            foreach (IMeasurementDevice device in _discoveredDevices)
            {
                if (device.Id == id)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Generic Property for USB enabled Settings
        /// </summary>
        public bool IsUsbEnabled { get; set; }

        /// <summary>
        /// Generic Property for TCP enabled Settings
        /// </summary>
        public bool IsTcpEnabled { get; set; }

        /// <summary>
        /// Generic Property for COM port enabled Settings
        /// </summary>
        public bool IsComEnabled { get; set; }

        public int DiscoveredDevicesCount
        {
            get
            {
                // The null device at index 0 is not counted, so a list holding one real device
                // reports 1.
                return DiscoveredDevices.Count - 1;
            }
        }

        public void StartTcpScanning()
        {
            if (IsTcpEnabled)
            {
                // Starts one named discovery thread. It ends when App.ShutdownImmediate is
                // signalled or when Stop interrupts it during its one-second sleep.
                _tcpScanThread = new Thread(this.TcpScanningDaemon) { Name = GetType().Name + ".Discovery" };
                _tcpScanThread.Start();
                Trace.WriteLine("TCP Scan started (Discovery enabled by TcpScan=1).");
            }
            else
            {
                Trace.WriteLine("TCP Scan skipped (Discovery disabled by TcpScan=0).");
            }
        }

        /// <summary>
        /// The device scan thread impk will scan for connections 
        /// using multiple scan strategies and add found devices to the collection
        /// </summary>
        private void TcpScanningDaemon()
        {
            try
            {
                // WaitOne with a zero timeout checks the shutdown event without blocking; each
                // pass then sleeps one second before doing any work.
                while (!App.ShutdownImmediate.WaitOne(0, true))
                {
                    Thread.Sleep(1000);

                    try
                    {
                        try
                        {
                            // connect or remove devices
                            foreach (IMeasurementDevice device in DiscoveredDevices)
                            {
                                // Only TCP devices are maintained here; null entries, devices
                                // without transport, the null device and devices on other
                                // transports are skipped.
                                if (device == null)
                                    continue;
                                if (device.Communication == null)
                                    continue;
                                if ((device == _nullDevice) || device.Communication.GetType() != typeof(TcpTransmitter))
                                    continue;
                                // A dropped TCP device gets one reconnect attempt per pass; if
                                // that fails it is removed from the list, after the null device
                                // has been selected in its place if it was current.
                                if (device.Communication.IsConnected == false)
                                {
                                    if (device.Communication.Connect() == false)
                                    {
                                        // device was not connected and now failed in connecting
                                        if (device.Equals(CurrentDevice))
                                        {
                                            // The setter starts the asynchronous disconnect; the
                                            // DISCONNECTED raised next passes
                                            // OnDeviceConnectionStateChanged only if the last
                                            // remembered state was CONNECTED.
                                            CurrentDevice = NullDevice;
                                            OnDeviceConnectionStateChanged(
                                                new DeviceConnectionEventArgs(DeviceConnectionState.DISCONNECTED, device));
                                        }

                                        // Cleanup
                                        DiscoveredDevices.Remove(device);
                                        OnPropertyChanged("DiscoveredDevicesCount");
                                        device.Dispose();
                                        Trace.WriteLine("Tcp device removed from DiscoveredDevices: " + device.Id);
                                    }
                                }
                            }
                        }
                        catch (InvalidOperationException)
                        {
                        }

                        // Search for new devices; as after a USB scan, new devices raise
                        // FOUND_DEVICES once per pass, which starts the connect or the chooser.
                        bool hasDeviceChanged = false;
                        // Each fixed address whose Id is not yet listed gets a connect attempt; on
                        // success the transmitter object itself becomes the communication of a new
                        // device.
                        foreach (TcpTransmitter remoteAddress in _tcpCollection)
                        {
                            if (ContainedInDiscoveredDevices(remoteAddress.Id) == false)
                            {
                                if (remoteAddress.Connect())
                                {
                                    PortavoMeasurementDevice mDevice = new PortavoMeasurementDevice { Communication = remoteAddress };
                                    DiscoveredDevices.Add(mDevice);
                                    OnPropertyChanged("LastSelectedDevice");
                                    OnPropertyChanged("DiscoveredDevicesCount");
                                    OnDeviceConnectionStateChanged(new DeviceConnectionEventArgs(DeviceConnectionState.DISCOVERED, mDevice));
                                    Trace.WriteLine("Tcp device added to DiscoveredDevices: " + mDevice.Id);
                                    hasDeviceChanged = true;
                                }
                            }
                        }
                        // FOUND_DEVICES carries no device and is raised once per pass, however
                        // many devices were added in it.
                        if (hasDeviceChanged)
                            OnDeviceConnectionStateChanged(new DeviceConnectionEventArgs(DeviceConnectionState.FOUND_DEVICES, null));
                    }
                    catch (ThreadInterruptedException)
                    {
                        // An interrupt caught here only ends the current pass and the loop goes
                        // on, so Stop ends discovery only when the interrupt arrives during the
                        // sleep outside this inner try.
                        Trace.WriteLine("Discovery stopped: interrupt received.");
                    }
                    catch (Exception e)
                    {
                        // Any other error is traced and discovery continues with the next pass.
                        Trace.TraceError("thread global exception catcher: " + e);
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                Trace.WriteLine("Discovery stopped: interrupt received.");
                return;
            }
            Trace.WriteLine("Discovery stopped: shutdown received.");
        }

        public void UsbScan()
        {
            // Runs synchronously on the caller's thread: the UI thread from DeviceWatcherStart, or
            // a WMI event thread from UsbWatcherEventArrived.
            if (!IsUsbEnabled)
                return;
            bool hasDeviceChanged = false;
            try
            {
                try
                {
                    // Collects every id reported by this scan; the removal loop below drops USB
                    // devices whose id is missing from it.
                    List<string> newDiscovered = new List<string>();
                    // Enum USB devices 
                    foreach (KeyValuePair<string, HidConnectionInfo> d in UsbTransmitter.Scan())
                    {
                        string id = d.Key;
                        if (string.IsNullOrEmpty(id))
                            continue;
                        newDiscovered.Add(id);
                        if (!ContainedInDiscoveredDevices(id))
                        {
                            // A new id gets a device wrapping a UsbTransmitter built from the
                            // reported HID path, serial, product, vendor id, product id and
                            // manufacturer.
                            PortavoMeasurementDevice mDevice = new PortavoMeasurementDevice
                            {
                                Communication =
                                    new UsbTransmitter(d.Value.Path, d.Value.Serial, d.Value.Product, d.Value.Vid,
                                                       d.Value.Pid, d.Value.Manufacturer)
                            };
                            //Handles the case when communication is initialized with null
                            if (mDevice.Communication == null)
                                continue;
                            hasDeviceChanged = true;
                            DiscoveredDevices.Add(mDevice);
                            OnPropertyChanged("LastSelectedDevice");
                            OnPropertyChanged("DiscoveredDevicesCount");
                            OnDeviceConnectionStateChanged(new DeviceConnectionEventArgs(DeviceConnectionState.DISCOVERED, mDevice));
                            Trace.WriteLine("Usb device added to DiscoveredDevices: " + mDevice.Id);
                        }
                    }

                    // Remove non existing USB devices
                    foreach (IMeasurementDevice device in new List<IMeasurementDevice>(DiscoveredDevices))
                    {
                        // Walks a copy so removing from the live list is allowed. Only USB devices
                        // whose id was not seen in this scan are dropped; the null device and TCP
                        // devices stay. Example: ids A and B are listed and the scan returns only
                        // B, so A is removed and, if current, deselected first.
                        if (!newDiscovered.Contains(device.Id) && device != _nullDevice && device.Communication.GetType() == typeof(UsbTransmitter))
                        {
                            if (device.Equals(CurrentDevice))
                            {
                                CurrentDevice = NullDevice;
                                OnDeviceConnectionStateChanged(
                                    new DeviceConnectionEventArgs(DeviceConnectionState.DISCONNECTED, device));
                            }
                            // Cleanup
                            DiscoveredDevices.Remove(device);
                            OnPropertyChanged("DiscoveredDevicesCount");
                            device.Dispose();
                            Trace.WriteLine("Usb device removed from DiscoveredDevices: " + device.Id);
                        }
                    }
                }
                catch (InvalidOperationException e)
                {
                    // An InvalidOperationException ends the rest of the scan with a trace warning
                    // and no dialog; FOUND_DEVICES is still raised below if a device was added
                    // before it.
                    Trace.TraceWarning(e.Message);
                }
            }
            catch (DllNotFoundException dllException)
            {
                // A missing native library for the HID scan is shown to the user as a localized
                // error dialog.
                Xceed.Wpf.Toolkit.MessageBox.Show(Localization.Translate.Get("MSG_SEARCHING_USB_DEVICES_FAILED") + dllException.Message,
                                Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception e)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(Localization.Translate.Get("MSG_SEARCHING_USB_DEVICES_FAILED") + e.Message, Localization.Translate.Get("ERROR"),
                                MessageBoxButton.OK, MessageBoxImage.Error);
                Trace.TraceError("thread global exception catcher: " + e);
            }
            // Raised after all additions and removals, so listeners see the finished list.
            if (hasDeviceChanged)
            {
                OnDeviceConnectionStateChanged(new DeviceConnectionEventArgs(DeviceConnectionState.FOUND_DEVICES, null));
            }
        }

        /// <summary>
        /// Starts update task and interrupts old task if running.
        /// </summary>
        private void StartUpdate()
        {
            // Interrupt makes the old thread throw at its next sleep or wait, where Update
            // returns; the new thread is started without waiting for the old one to finish.
            if (_updateThread != null)
            {
                _updateThread.Interrupt();
            }
            _updateThread = new Thread(this.Update) { Name = GetType().Name + ".Update" };
            _updateThread.Start();
        }

        /// <summary>
        /// Stops all currently running parts of this manager.
        /// </summary>
        public void Stop()
        {
            // Only interrupts; each thread ends once the exception reaches it. The USB watcher
            // keeps running until DeviceWatcherStop.
            foreach (Thread thread in new[] { _updateThread, _tcpScanThread })
            {
                if (thread != null)
                    thread.Interrupt();
            }
        }

        /// <summary>
        /// Task for performing device updates.
        /// </summary>
        private void Update()
        {
            try
            {
                Trace.WriteLine("Device update started.");
                // Get current traceswitches settings
                bool isTraceEnabled = false;
                try
                {
                    // Enables a trace line with update timing on every pass; read once per thread
                    // start, as is the interval below.
                    BooleanSwitch traceDeviceUpdate = new BooleanSwitch("TrcCom", "Enables scanning for devices on TCP port.");
                    isTraceEnabled = traceDeviceUpdate.Enabled;
                }
                catch (ConfigurationException e)
                {
                    Trace.WriteLine("Failed to read Settings: " + e.Message);
                }
                int intervall = 1000;
                try
                {
                    // Reload drops unsaved in-memory values and reads the settings again, so a
                    // changed UpdateIntervall takes effect each time this thread starts; 1000 ms
                    // is used when reading fails.
                    Landezo.Properties.Settings.Default.Reload();
                    intervall = Landezo.Properties.Settings.Default.UpdateIntervall;
                }
                catch (ConfigurationException e)
                {
                    Trace.TraceError("Cannot get UpdateInterval from Settings: " + e.Message);
                }
                // Use initial sleep of UpdateIntervall
                int sleeptime = intervall;
                while (!App.ShutdownImmediate.WaitOne(0, true))
                {
                    // Reset each pass so the events below name the device that was current at the
                    // failure, or the null device if the failure came before it was read.
                    IMeasurementDevice device = NullDevice;
                    try
                    {
                        // Sleep
                        Thread.Sleep(sleeptime);

                        // With no real device the loop waits another full interval without
                        // touching any transport.
                        if (_currentDevice == null || _currentDevice == NullDevice)
                        {
                            sleeptime = intervall;
                            continue;
                        }
                        device = CurrentDevice;

                        // Test if device disconnects for whatsoever reason
                        if (_currentDevice.Communication.IsConnected == false
                            && _currentDevice.Communication.IsConnecting == false)
                        {
                            // Both this event and the one the connect worker raises for the old
                            // device are DISCONNECTED; whichever arrives second is dropped as a
                            // repeat of the remembered state.
                            CurrentDevice = NullDevice;
                            Trace.WriteLine("Connection state has changed, raising DeviceConnectionState.DISCONNECTED: " + device.Id);
                            OnDeviceConnectionStateChanged(
                                new DeviceConnectionEventArgs(DeviceConnectionState.DISCONNECTED, device));
                            continue;
                        }
                        // DateTime ticks are 100 ns, so dividing their difference by 10000 below
                        // gives milliseconds.
                        long start = DateTime.Now.Ticks;
                        // Update all values of the current device
                        _currentDevice.Update();
                        long stop = DateTime.Now.Ticks;
                        long executionTimeDelta = (stop - start) / 10000;
                        // The sleep is shortened by the time Update took, so passes start about
                        // one interval apart; at 700 ms or more it is fixed at 500 ms. Example
                        // with a 1000 ms interval: Update takes 300 ms, so sleep 700; it takes 900
                        // ms, so sleep 500.
                        sleeptime = executionTimeDelta < 700 ? Math.Max(0, (int)(intervall - executionTimeDelta)) : (int)(500);
                        if (isTraceEnabled)
                            Trace.WriteLine(string.Format("Update Duration (ms): {0}, Sleeptime (ms): {1}", (int)executionTimeDelta, sleeptime));
                    }
                    catch (CommandException ce)
                    {
                        Trace.TraceError(ce.Message);
                        // A failed command deselects the device and reports it as DISCONNECTED;
                        // the loop then continues with the previous sleep time.
                        CurrentDevice = NullDevice;
                        OnDeviceConnectionStateChanged(
                            new DeviceConnectionEventArgs(DeviceConnectionState.DISCONNECTED, device));
                    }
                    catch (ThreadInterruptedException)
                    {
                        Trace.WriteLine("Device update stopped: interrupt received.");
                        // An interrupt from StartUpdate or Stop ends the thread here and skips the
                        // Cleanup below, which runs only when shutdown ends the loop.
                        return;
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError("thread global exception catcher: " + e);
                    }
                }
                Trace.WriteLine("Device update stopped: shutdown received.");
                // On shutdown the current device's transport gets Cleanup directly, not a
                // disconnect through the CurrentDevice setter.
                if (_currentDevice != null)
                {
                    if (_currentDevice.Communication != null)
                    {
                        _currentDevice.Communication.Cleanup();
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                Trace.WriteLine("Device update stopped: interrupt received.");
            }
        }

        /// <summary>
        /// Stops the device watcher.
        /// </summary>
        public void DeviceWatcherStop()
        {
            // Does nothing before DeviceWatcherStart has created the watcher; the scan and update
            // threads are stopped by Stop, not here.
            if (_usbWatcher != null) _usbWatcher.Stop();
        }

        /// <summary>
        /// Starts the device watcher for scanning devices.
        /// </summary>
        public void DeviceWatcherStart()
        {
            // The update thread and TCP discovery start first, then one synchronous USB scan picks
            // up devices already plugged in, and only then does the WMI watcher report later plug
            // and unplug events.
            StartUpdate();
            StartTcpScanning();
            UsbScan();

            // WMI polls once a second for creation, deletion or change of
            // Win32_USBControllerDevice associations, which appear and vanish as USB devices are
            // attached and removed.
            WqlEventQuery query = new WqlEventQuery("__InstanceOperationEvent",
                                                     "TargetInstance ISA 'Win32_USBControllerDevice' ")
            {
                WithinInterval = TimeSpan.FromSeconds(1)
            };
            _usbWatcher = new ManagementEventWatcher(query);
            _usbWatcher.EventArrived += new EventArrivedEventHandler(UsbWatcherEventArrived);
            _usbWatcher.Start();
        }

        /// <summary>
        /// Handles each USB association change on a WMI event thread; only HID devices trigger a
        /// rescan, after a three-second sleep that blocks this thread.
        /// </summary>
        private void UsbWatcherEventArrived(object sender, EventArrivedEventArgs e)
        {
            ManagementBaseObject mbo = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            if (mbo != null)
            {
                // Dependent holds the path of the attached device; for a removed device reading
                // its properties throws ManagementException, which is handled as a disconnect and
                // also triggers a rescan.
                using (ManagementObject mboDependent = new ManagementObject(mbo["Dependent"].ToString()))
                {
                    try
                    {
                        if (mboDependent.GetPropertyValue("DeviceID").ToString() != String.Empty)
                        {
                            if (mboDependent.GetPropertyValue("DeviceID").ToString().StartsWith("HID"))
                            {
                                Trace.WriteLine(string.Format("HID Device watched by windows: {0}", mboDependent.Path));
                                Trace.WriteLine("waiting additionally 3 seconds.");
                                Thread.Sleep(3000); // may be needed so device is fully initialized
                                UsbScan();
                            }
                        }
                    }
                    catch (ManagementException)
                    {
                        /* device disconnected, path is not existing */
                        Trace.WriteLine(string.Format("Device disconnected: {0}", mboDependent.Path));
                        UsbScan();
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates generic <see cref="DeviceConnectionEventArgs"/> and raises <see cref="DeviceConnectionStateChanged"/> event.
        /// </summary>
        /// <param name="e"></param>
        private void OnDeviceConnectionStateChanged(DeviceConnectionEventArgs e)
        {
            // IsIdle is updated for every event, including ones filtered out below, and goes false
            // only for CONNECTING.
            IsIdle = e.State != DeviceConnectionState.CONNECTING;
            OnPropertyChanged("IsIdle");
            // DISCONNECTED is dropped when it names no real device, while SuppressedDisconnected
            // is set after a failed connect, and whenever the last remembered state is not
            // CONNECTED.
            if ((e.Device == null || e.Device == NullDevice) && e.State == DeviceConnectionState.DISCONNECTED)
                return;
            if (SuppressedDisconnected && e.State == DeviceConnectionState.DISCONNECTED)
                return;
            // Repeats of the remembered state are dropped, for example a second CONNECTED right
            // after CONNECTED.
            if (_lastConnectionState == e.State)
                return;
            // Example: a connect raises CHANGED, which passes and is not remembered, then
            // CONNECTING and CONNECTED, which are remembered; a later DISCONNECTED passes because
            // CONNECTED was last.
            if (e.State == DeviceConnectionState.DISCONNECTED && !(_lastConnectionState == DeviceConnectionState.CONNECTED))
                return;
            // Only CONNECTING, CONNECTED, DISCONNECTED and IDLE are remembered as the last state.
            // Other states such as CHANGED, DISCOVERED and FOUND_DEVICES are raised without touching
            // it, so they are never dropped as repeats by the check above; FAILED and UNSUPPORTED reset it to IDLE below.
            if (!(e.State != DeviceConnectionState.CONNECTING && e.State != DeviceConnectionState.CONNECTED && e.State != DeviceConnectionState.DISCONNECTED) || e.State == DeviceConnectionState.IDLE)
                _lastConnectionState = e.State;
            // A failed connect ends the connecting, so the CONNECTING of a retry is raised again.
            if (e.State == DeviceConnectionState.FAILED || e.State == DeviceConnectionState.UNSUPPORTED)
                _lastConnectionState = DeviceConnectionState.IDLE;
            // The handler is copied to a local so a subscriber removed on another thread between
            // the null check and the call cannot cause a NullReferenceException. Handlers run on
            // whichever thread raised the event: the connect worker, its completion, a scan or
            // update thread, or a WMI thread.
            var tempHandler = DeviceConnectionStateChanged;
            if (tempHandler != null) tempHandler(this, e);
        }
    }
}
