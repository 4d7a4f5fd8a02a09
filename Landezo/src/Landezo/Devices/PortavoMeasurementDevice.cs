using System;
using System.Runtime.CompilerServices;
using System.Management;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using Landezo.Configuration;
using Landezo.DeviceCommunication;
using Landezo.Models;
using Landezo.Types;
using static Landezo.Types.PortavoDeviceTypes;
using Landezo.Utils;
using Landezo.ViewModel;
using Localization;

namespace Landezo.Devices
{
    /// <summary>
    /// Implements IMeasurementDevice for devices that ReadMasterData identifies as 907 or 904.
    /// ViewModelBase supplies the GetValue/SetValue store behind Communication and IsActive. Nearly
    /// all device state is written to the shared model rather than kept in this object.
    /// </summary>
    internal class PortavoMeasurementDevice : ViewModelBase, IMeasurementDevice
    {
        /// <summary>
        /// Last seen logger state: -1 unknown, 1 running with configuration locked, 0 stopped.
        /// ReadDeviceDynamicData acts only on a change from 1 to 0 or from 0 to 1, so while the
        /// value is -1 nothing is locked or unlocked. ReadMasterData sets it to 1, so the first
        /// poll that finds the logger idle unlocks the configuration.
        /// </summary>
        private int _previousDeviceLoggerRunning = -1;
        /// <summary>
        /// Cached temperature and conductivity unit codes, together with the next field. The value
        /// -1 never matches a device code, so after Reset the next ReadDeviceDynamicData reapplies
        /// both units to the model.
        /// </summary>
        private int _previousTemperatureUnit = -1;
        private int _previousConductanceUnit = -1;

        /// <summary>
        /// Store bool for further use of the current configuration state
        /// </summary>
        private bool _IsConfigurationEnabled;
        /// <summary>
        /// Set when ReadMasterData has rebuilt mc. Update then assigns mc to the model once and
        /// clears the flag, so the model receives the collection only after a rebuild.
        /// </summary>
        private bool _measCollectionChanged = false;
        /// <summary>
        /// Static stop flag checked on every iteration of MemoLogReadData. Setting it true from
        /// other code ends the read after the current entry. MemoLogReadData resets it to false on
        /// entry.
        /// </summary>
        public static bool StopMemoLogReading = false;

        /// <summary>
        /// Shared model that receives every value read here. It also supplies the flags (Is907,
        /// Is904, FirmwareVersionNumber, IsMultiChannel) that decide which commands are sent.
        /// </summary>
        private readonly DeviceModel _model = DeviceModel.Instance;
        /// <summary>
        /// Measured-value entries for both channels. CreateMeasValueCollection fills it,
        /// ReadMeasurementValues updates the entries in place, and Update publishes it to the
        /// model.
        /// </summary>
        private MeasValueCollection mc = new MeasValueCollection();
        
        public string Id
        {
            // Null while no transmitter is attached.
            get { return Communication == null ? null : Communication.Id; }
        }

        public string Name
        {
            // Label chosen by transmitter type: an empty string without a transmitter, an emulator
            // label with the port number for TCP, product name and serial for USB, and null for
            // any other transmitter type.
            get
            {
                if (Communication == null)
                    return "";

                var tcp = Communication as TcpTransmitter;
                if (tcp != null)

                    return $"Emulator 907: Port {tcp.Port}";

                var usb = Communication as UsbTransmitter;
                if (usb != null)
                {
                    var productName = usb.UsbProductName;
                    var serial = usb.UsbSerial;
                    return $"{productName} ({serial})";
                }

                return null;
            }
        }

        public ITransmitter Communication
        {
            // Most methods check this for null and IsConnected before sending. The single-command
            // methods, such as SetDeviceTime or the logger calls, pass it to KbusCommandExecutor
            // without checking.
            get { return (ITransmitter)GetValue(); }
            set { this.SetValue(value); }
        }

        public bool IsActive
        {
            // A value that was never set reads as false.
            get { return (bool)(GetValue() ?? false); }
            set { this.SetValue(value); }
        }

        public void Reset()
        {
            // Setting the cached states to -1 makes the next poll reapply both units. The logger
            // lock stays inactive until ReadMasterData sets the logger state to 1 again.
            _previousDeviceLoggerRunning = _previousTemperatureUnit = _previousConductanceUnit = -1;

            _model.InitializeProperties();
        }

        public void ResetConfiguration()
        {
            // Sends ResetConfiguration with the single parameter byte 1 to channel I's address.
            // The configuration is not read back afterwards.
            KbusCommandExecutor.Exec(this.Communication, 0x0f, "ResetConfiguration", new byte[] { 1 }, true);
        }

        public void ReadConfiguration()
        {
            // Does nothing without a configuration or a connected transmitter. IsBusy stays true
            // while both lists are read, so RefreshConfigurationEnable leaves item states alone
            // during the read.
            if (_model.Configuration == null)
                return;
            if (this.Communication == null)
                return;
            if (!this.Communication.IsConnected)
                return;

            _model.IsBusy = true;

            // First is read from 0x0f. If First is not a PortavoConfiguration, the cast yields
            // null and the private overload returns at once. Second is read from 0x0E only on
            // multi-channel devices.
            ReadConfiguration(_model.Configuration.First as PortavoConfiguration, 0x0f);
            if (_model.IsMultiChannel && _model.Configuration != null && _model.Configuration.Second != null)
                ReadConfiguration(_model.Configuration.Second as PortavoConfiguration, 0x0E);

            // Values just read match the device, so the configuration is marked loaded and
            // unmodified.
            _model.IsConfigurationLoaded = true;
            _model.IsBusy = false;

            _model.IsConfigurationModified = false;

            // notify changes
            _model.Configuration = _model.PortavoConfiguration = _model.Configuration;
        }

        // Reads configuration from device
        private void ReadConfiguration(PortavoConfiguration configuration, byte kbusAddress)
        {
            // Sends one read command per item. A dropped connection ends the loop immediately;
            // later items then keep their old values, and the security and enable steps at the end
            // are skipped.
            if (configuration == null)
                return;

            foreach (var configurationItem in configuration)
            {
                var item = configurationItem.Value;
                string name = item.CommandName;
                string paramName = item.CommandParameterName;
                var type = item.ValueType;

                if (this.Communication == null)
                    return;
                if (!this.Communication.IsConnected)
                    return;

                // skip hidden or not existinhg parameters
                if (!item.IsVisible || name == null)
                    continue;

                // An item needs either a value type or a MultiParam array. An item with neither
                // has nothing to parse into and is skipped.
                if ((type == null) && (item.MultiParam == null))
                    continue;

                try
                {
                    if (item.MultiParam == null)
                    {
                        // uint items are stored as int: a reply of 5 is kept as boxed Int32 5, and
                        // WriteConfigurationItem later converts such ints back to UInt32. A reply
                        // above Int32.MaxValue makes Convert.ToInt32 throw OverflowException,
                        // which is not a CommandException and so leaves the method.
                        if (type == typeof (uint))
                        {
                            var readDevice = KbusCommandExecutor.Exec(this.Communication, kbusAddress, name).GetValueAs(paramName, type);
                            // this is required because some uint values are sent as int.
                            // there is no conrresponding configurationitem
                            item.Value = Convert.ToInt32(readDevice);
                        }
                        else
                        {
                            item.Value = KbusCommandExecutor.Exec(this.Communication, kbusAddress, name).GetValueAs(paramName, type);
                        }
                    }
                    else
                    {
                        // A multi-value item is answered by one command. Each sub-parameter then
                        // takes its own named field from that single result.
                        var cmdResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, name);

                        foreach (var param in item.MultiParam)
                        {
                            param.Value = cmdResult.GetValueAs(param.CommandParameterName, param.ValueType);
                        }
                    }
                }
                catch (CommandException ex)
                {
                    // A failed read is traced, the item keeps its previous value and the loop
                    // moves on to the next item.
                    Trace.TraceError(ex.Message);
                }
            }

            if (_model.Configuration != null)
            {
                // UseTurnOffTimeBasic is true unless the TurnOffTimeBasic value equals a boxed int
                // 0. This runs after each list, so on a multi-channel device it is evaluated
                // twice.
                _model.UseTurnOffTimeBasic = (_model.Configuration["TurnOffTimeBasic"].Value.Equals(0) ? false : true);
            }

            // Security and enable state are refreshed after every list. On a multi-channel device,
            // UpdateSecurity and ConfigurationEnable therefore run twice per ReadConfiguration.
            UpdateSecurity();

            ConfigurationEnable(true);
        }

        public void WriteConfiguration()
        {
            // Sends every visible item to the device. Items are disabled while the write runs.
            // UpdateSecurity then reads pins or user rights back from the device before items are
            // re-enabled under the resulting rights.
            if (_model.Configuration == null)
                return;
            if (this.Communication == null)
                return;
            if (!this.Communication.IsConnected)
                return;

            ConfigurationEnable(false);

            WriteConfiguration(_model.Configuration.First as PortavoConfiguration, 0x0f);
            // Second is passed without a null check. A null list or a failed cast is absorbed by
            // the private overload's null check.
            if (_model.IsMultiChannel) WriteConfiguration(_model.Configuration.Second as PortavoConfiguration, 0x0E);

            UpdateSecurity();

            ConfigurationEnable(true);

            _model.Configuration = _model.Configuration;
            // The modified flag is cleared even when some items failed, because those failures are
            // only traced.
            _model.IsConfigurationModified = false;
        }

        public bool CheckLogin(string UserName, ushort Pin, bool skipPinCheck)
        {
            // Searches the UserAuthorization sub-values for UserName. Each user occupies a run of
            // sub-values: the name at i, its PIN at i+1, the configuration right at i+3 and, on
            // Is907 firmware 11000 and up, the logging right at i+4. A right is granted only when
            // it equals ushort 3. Returns true for the first name match whose PIN agrees, or for
            // any name match when skipPinCheck is set.
            for (int i = 0; i < DeviceModel.Instance.Configuration["UserAuthorization"].MultiParam.Length; i++)
            {
                var param = DeviceModel.Instance.Configuration["UserAuthorization"].MultiParam[i];
                if (param.CommandParameterName != null && param.CommandParameterName.Contains("UserName"))
                {
                    string userNameFromDevice = param.Value as string;
                    // Names from the device are trimmed, but UserName is compared exactly as given
                    // and case-sensitively.
                    if (userNameFromDevice != null)
                        userNameFromDevice = userNameFromDevice.Trim();
                    if (userNameFromDevice == UserName)
                    {
                        // The PIN slot must hold a boxed ushort; any other boxed type makes this
                        // unboxing throw InvalidCastException.
                        ushort pinFromDevice = (ushort)DeviceModel.Instance.Configuration["UserAuthorization"].MultiParam[i + 1].Value;
                        if (skipPinCheck || pinFromDevice == Pin)
                        {
                            DeviceModel.Instance.AccessRightConf = DeviceModel.Instance.Configuration["UserAuthorization"].MultiParam[i + 3].Value.Equals((ushort)3);
                            // On 904 devices or 907 firmware below 11000, the i+4 slot is not read
                            // and logging access is granted once the user matches.
                            if (DeviceModel.Instance.FirmwareVersionNumber >= 11000 && DeviceModel.Instance.Is907)
                            {
                                DeviceModel.Instance.AccessRightLog = DeviceModel.Instance.Configuration["UserAuthorization"].MultiParam[i + 4].Value.Equals((ushort)3);                                    
                            }
                            else
                            {
                                DeviceModel.Instance.AccessRightLog = true;
                            }

                            (DeviceManager.Instance.CurrentDevice as PortavoMeasurementDevice).RefreshConfigurationEnable();

                            return true;
                        }
                    }
                }
            }
            // Without a match the rights are left as they were. When UpdateSecurity is the caller,
            // it has already cleared them to false.
            return false;
        }

        private void UpdateSecurity()
        {
            // Recomputes AccessRightConf and AccessRightLog, which both start false. CanSop 907
            // devices read the user-management switch and the user table, then reapply the current
            // user without a PIN check. CanSop 904 devices read their PINs, where a nonzero PIN
            // means the area is secured. Finally, any area not marked secure is opened.
            // IsSecureConf and IsSecureLog are only ever set true here; ReadMasterData clears
            // them.
            var kbusCommandResult = new KbusCommandResult(true, "");

            _model.AccessRightConf = false;
            _model.AccessRightLog = false;

            if (_model.CanSop && _model.Is907)
            {
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "UserManangement");

                // Enabled equal to 1 secures configuration, and from firmware 11000 also logging.
                // Any other value leaves the secure flags as they were.
                if (kbusCommandResult.GetValueAs("Enabled", typeof(int)).Equals(1))
                {
                    _model.IsSecureConf = true;
                    if (_model.FirmwareVersionNumber >= 11000)
                    {
                        _model.IsSecureLog = true;
                    }
                }

                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "UserAuthorization");
                // Every user-table sub-value is filled from this one result, which is the table
                // CheckLogin searches.
                foreach (DeviceConfigurationItem item in _model.Configuration["UserAuthorization"].MultiParam)
                {
                    item.Value = kbusCommandResult.GetValueAs(item.CommandParameterName, item.ValueType);
                }

                // Check login
                this.CheckLogin(_model.CurrentUser, 0, true);
            }

            if (_model.CanSop && _model.Is904)
            {
                // A failing PIN command is swallowed. The secure flags then keep their earlier
                // values, and those decide access at the end.
                try
                {
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "PinConfiguration");
                    _model.Configuration["PinConfiguration"].Value = kbusCommandResult.GetValueAs("Pin", typeof(ushort));

                    // 104 * 100 is 10400. Below that firmware the logging PIN is not queried, and
                    // PinLogging keeps whatever value the configuration already holds, which still
                    // feeds IsSecureLog below.
                    if (_model.FirmwareVersionNumber >= 104 * 100)
                    {
                        kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "PinLogging");
                        _model.Configuration["PinLogging"].Value = kbusCommandResult.GetValueAs("Pin", typeof(ushort));
                    }

                    // Example: PinConfiguration 0 and PinLogging 1234 give IsSecureConf false and
                    // IsSecureLog true. Configuration is then opened below, while logging stays
                    // closed.
                    _model.IsSecureConf = !_model.Configuration["PinConfiguration"].Value.Equals((ushort) 0);
                    _model.IsSecureLog = !_model.Configuration["PinLogging"].Value.Equals((ushort) 0);
                }
                catch (CommandException)
                {
                }
            }

            // An area that is not secured is opened regardless of what CheckLogin decided.
            if (!_model.IsSecureConf)
            {
                _model.AccessRightConf = true;
            }
            if (!_model.IsSecureLog)
            {
                _model.AccessRightLog = true;
            }
        }

        // Write configuration to device
        private void WriteConfiguration(PortavoConfiguration configuration, byte kbusAddress)
        {
            if (configuration == null)
                return;

            // Items are written one by one. DateTime is skipped here; time goes through
            // SetDeviceTime. A failed item is traced and the remaining items are still sent.
            foreach (var configurationItem in configuration)
            {
                var item = configurationItem.Value;

                // skip hidden or not existinhg parameters
                if (!item.IsVisible || item.CommandName == null)
                    continue;

                if (configurationItem.Key.Equals("DateTime"))
                    continue;

                try
                {
                    WriteConfigurationItem(item, kbusAddress);
                }
                catch (CommandException ex)
                {
                    Trace.TraceError("Write config item '{0}: failed: {1}", item.CommandName, ex.Message);
                }
            }
        }

        public void RefreshConfigurationEnable()
        {
            // Don't do anyything while saving or reading
            if (_model.IsBusy)
                return;

            // Called after a login. It returns early while a configuration read holds IsBusy,
            // because that read calls ConfigurationEnable itself when it finishes.
            ConfigurationEnable(true);
        }

        private void ConfigurationEnable(bool state)
        {
            // Sets IsEnabled on every visible item of both lists. Without AccessRightConf the
            // request is forced to false. Hidden items keep their current flag.
            if (_model.Configuration == null)
                return;

            if (!_model.AccessRightConf)
                state = false;

            // Remember state for use by other methods
            _IsConfigurationEnabled = state;

            // Set wether logging is disabled.
            var cfgItemLists = new[] { _model.Configuration.First, _model.Configuration.Second };
            foreach (var itemList in cfgItemLists)
            {
                if (itemList == null)
                    continue;

                foreach (var configurationItem in itemList)
                {
                    var item = configurationItem.Value;

                    // Skip hidden configuration items
                    if (!item.IsVisible)
                        continue;

                    item.IsEnabled = state;
                }
            }

            // notify changes
            _model.Configuration = _model.Configuration;
        }

        /// <summary>
        /// Reads static / constant device data on device initialization
        /// </summary>
        public bool ReadMasterData()
        {
            // Returns false without a connected transmitter or when neither 907 nor 904 is
            // identified. Returns true early in bootloader mode, before any configuration exists.
            if (this.Communication == null)
                return false;
            if (!this.Communication.IsConnected)
                return false;


            // Sensors and capability flags are reset to fixed defaults first, so values from an
            // earlier device do not remain. Later steps switch some of them on.
            _model.Sensor1 = new SensorModel();
            _model.Sensor2 = new SensorModel();
            _model.IsSecureConf = false;
            _model.IsSecureLog = false;
            _model.AccessRightConf = false;
            _model.AccessRightLog = false;
            _model.CanFirmwareUpgrade = true;
            _model.CanMemosens = true;
            _model.CanPrint = false;
            _model.HasRadarCharts = true;
            _model.HasDeviceLoggerStatus = true;
            _model.HasConfigurationReset = true;
            _model.HasModelName = true;
            _model.CanTripleLogs = true;
            _model.CanPhSlopeAbsolute = true;
            _model.CanPhZeroMv = false;
            _model.CanSensorTag = false;
            _model.Sensor1.IsV1 = false;
            _model.Sensor2.IsV1 = false;
            _model.LanguageVariant = 0;
            _model.CanKorean = false;

            Trace.WriteLine("retrieving master data.");

            var kbusCommandResult = new KbusCommandResult(true, "");
            try
            {
                // If Ident throws CommandException, DeviceType is read from the empty placeholder
                // result instead, which leads into the bootloader query below.
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "Ident");
            }
            catch (CommandException)
            {
            }

            _model.DeviceType = kbusCommandResult.GetValueAsDeviceType("DeviceType");

            if (!_model.DeviceType.Contains("907") && !_model.DeviceType.Contains("904"))
            {
                // A device that does not report 907 or 904 from Ident is asked for its bootloader
                // identity. A match there marks it as in bootloader, with the translated NOTHING
                // text as firmware version. This second command has no catch around it.
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "BootloaderIdent");
                _model.DeviceType = kbusCommandResult.GetValueAsDeviceType("DeviceType");
                _model.FirmwareVersion = Translate.Get("NOTHING");
                _model.IsInBootloader = true;
            }

            if (!_model.DeviceType.Contains("907") && !_model.DeviceType.Contains("904"))
            {
                Trace.TraceError("Failed to get device type.");
                return false;
            }

            // The device family decides logger filter and free calibration support. Is907 and
            // Is904 are only set true in this method, never reset here.
            if (_model.DeviceType.Contains("907"))
            {
                _model.HasLoggerFilter = true;
                _model.HasFreeCal = false;
                _model.Is907 = true;
                _model.IsLogNumberSupported = true;
            }
            else
            {
                _model.HasLoggerFilter = false;
                _model.HasFreeCal = true;
                _model.Is904 = true;
                _model.IsLogNumberSupported = true;
            }

            // In bootloader mode, BOOTLOADER_ACTIVE is the only message shown. The method returns
            // before firmware data, configuration or measured values are set up, and Update also
            // returns early while IsInBootloader is set.
            if (_model.IsInBootloader)
            {
                var deviceMessageList_ = new List<DeviceMessage>();
                // The message list is replaced when another object owns it, so Align merges into a
                // list that belongs to this device.
                if (_model.DeviceMessageList.Owner != this)
                {
                    _model.DeviceMessageList = new DeviceMessageList { Owner = this };
                }
                deviceMessageList_.Add(new DeviceMessage("BOOTLOADER_ACTIVE", 404, false));
                _model.DeviceMessageList.Align(deviceMessageList_);
                return true;
            }

            // FirmwareVersionNumber drives every firmware gate below and the configuration
            // constructor, so it must be set before them.
            _model.FirmwareVersion = kbusCommandResult.GetValueAsVersion("FirmwareVersion");
            _model.FirmwareVersionNumber = kbusCommandResult.GetValueAsVersionNumber("FirmwareVersion");

            var build = kbusCommandResult.GetValueAsVersion("Build");
            _model.FirmwareBuild = "(Build " + build.Trim() + ")";

            kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "DeviceVendor");

            var deviceSubType = kbusCommandResult.GetValueAsInt32("DeviceVendor");

            // A DeviceVendor value of 6 only clears HasModelName; the code gives the value no
            // other effect.
            if (deviceSubType == 6)
            {
                _model.HasModelName = false;
            }

            kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "DeviceModel");
            _model.DeviceModelId = kbusCommandResult.GetValueAsUtf8("Model");
            _model.DeviceModelName = HidConnectionInfo.LookupProductName(_model.DeviceModelId);
            // CanPrint depends only on the model id containing 908. It later decides whether the
            // printer items are visible.
            _model.CanPrint = _model.DeviceModelId.Contains("908");

            kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "HardwareVersion");
            _model.HardwareVersion = kbusCommandResult.GetValueAsVersion("HardwareVersion");

            kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "MeasTypes");
            // MeasTypes is a bit mask; each capability is true when any of its bits is set.
            // Example: 0x22 (bits 2 and 32) sets CanCond and CanOxy and leaves CanPh and CanOrp
            // false.
            _model.CanPh = (kbusCommandResult.GetValueAsInt32("MeasTypes") & 1) == 1 ||
                           (kbusCommandResult.GetValueAsInt32("MeasTypes") & 4) == 4 ||
                           (kbusCommandResult.GetValueAsInt32("MeasTypes") & 8) == 8 ||
                           (kbusCommandResult.GetValueAsInt32("MeasTypes") & 512) == 512 ||
                           (kbusCommandResult.GetValueAsInt32("MeasTypes") & 1024) == 1024;
            _model.CanCond = (kbusCommandResult.GetValueAsInt32("MeasTypes") & 2) == 2 ||
                             (kbusCommandResult.GetValueAsInt32("MeasTypes") & 64) == 64 ||
                             (kbusCommandResult.GetValueAsInt32("MeasTypes") & 2048) == 2048;
            _model.CanOxy = (kbusCommandResult.GetValueAsInt32("MeasTypes") & 32) == 32 ||
                            (kbusCommandResult.GetValueAsInt32("MeasTypes") & 128) == 128;
            _model.CanOrp = (kbusCommandResult.GetValueAsInt32("MeasTypes") & 16) == 16;
            // Language flags follow firmware ranges: Russian for 907 firmware from 10200 up to but
            // not including 10700, Chinese for 907 firmware 10400 and up.
            _model.CanRussian = _model.FirmwareVersionNumber >= 10200 &&
                                _model.FirmwareVersionNumber < 10700 &&
                                _model.Is907;
            _model.CanChinese = _model.FirmwareVersionNumber >= 10400 &&
                                _model.Is907;

            // && binds tighter than ||, so the condition reads (907 at 10301 or later) or (904 at
            // 10200 or later).
            if (_model.FirmwareVersionNumber >= 10301 && _model.Is907 ||
                _model.FirmwareVersionNumber >= 102 * 100 && _model.Is904)
            {
                // pH zero in mV available since 10301
                _model.CanPhZeroMv = true;
            }
            else
            {
                _model.CanPhZeroMv = false;
            }

            if (_model.FirmwareVersionNumber >= 11000 &&
                _model.Is907)
            {
                // The language variant is read only on 907 firmware 11000 and up. Variant 1
                // enables Korean; otherwise LanguageVariant stays 0.
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "LanguageVariant");
                _model.LanguageVariant = kbusCommandResult.GetValueAsUInt16("LanguageVariant");
                if (_model.LanguageVariant == 1) _model.CanKorean = true;               
            }

            kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0F, "TANOptions");
            _model.TanOptions = kbusCommandResult.GetValueAsUInt16("Options");
            // TANOptions bit 0x01 enables both CanSop and temperature calibration; bit 0x04
            // enables temperature calibration alone. Example: options 0x04 give CanSop false and
            // CanTemperatureCal true.
            _model.CanSop = _model.CanTemperatureCal = ((_model.TanOptions & 0x01) == 0x01);
            if (!_model.CanTemperatureCal)
                _model.CanTemperatureCal = (_model.TanOptions & 0x04) == 0x04;
            
            // Bit 0x8000 selects multi-channel only on 907 firmware 10900 and up; otherwise
            // IsMultiChannel is not touched here.
            if (_model.Is907 && _model.FirmwareVersionNumber >= 10900)
                _model.IsMultiChannel = ((_model.TanOptions & 0x8000) == 0x8000);
        

        // creat configuration (requires correct firmware version)
        _model.Configuration = new PortavoConfiguration(_model.DeviceType, (int)_model.FirmwareVersionNumber);


            // This must follow the creation of the configuration, because UpdateSecurity writes
            // into its UserAuthorization and PIN items.
            UpdateSecurity();

            _model.Configuration["PrinterLanguage"].IsVisible = _model.Configuration["PrinterPaperSize"].IsVisible = _model.CanPrint;

            // Marks the logger as running, so the first poll that finds it stopped unlocks the
            // configuration. The next call locks the items until then.
            _previousDeviceLoggerRunning = 1;

            ConfigurationEnable(false);

            var cfgItemLists = new[] { _model.Configuration.First, _model.Configuration.Second };
            // Every item of both lists, and every sub-value of multi-value items, reports edits to
            // ConfigPropertyChanged. The handlers are attached to the configuration created above
            // and are never detached here.
            foreach (var itemList in cfgItemLists)
            {
                if (itemList == null) continue;
                foreach (var configurationItem in itemList)
                {
                    configurationItem.Value.PropertyChanged += ConfigPropertyChanged;

                    // bind to items multiparam if available
                    if (configurationItem.Value.MultiParam != null)
                    {
                        foreach (var item in configurationItem.Value.MultiParam)
                        {
                            item.PropertyChanged += ConfigPropertyChanged;

                        }
                    }
                }
            }

            kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "Serial");
            if (kbusCommandResult != null)
            {
                // The serial number is stored without surrounding whitespace.
                _model.SerialNumber = kbusCommandResult.GetValueAsUtf8("SerialNumber").Trim();
            }

            // SOP-related items are shown or hidden according to CanSop on every list that
            // contains them.
            ConfigurationItemIsVisible("PhSopCalPoints", _model.CanSop);
            ConfigurationItemIsVisible("PhSOPCalCheck", _model.CanSop);
            ConfigurationItemIsVisible("PhSOPCalCheckDelta", _model.CanSop);
            ConfigurationItemIsVisible("PhSopBufferSets", _model.CanSop);
            ConfigurationItemIsVisible("PhSopBufferNominal", _model.CanSop);
            
            // Security item visibility by family. 907 with CanSop shows user management on both
            // lists. 904 with CanSop from firmware 10300 shows the PINs (the logging PIN from
            // 10400) and shows sensor-control items on the first list only. Every other case hides
            // them, on the second list too.
            if (_model.CanSop && _model.Is907)
            {
                _model.Configuration["UserManangementEnabled"].IsVisible = true;
                _model.Configuration["UserAuthorization"].IsVisible = true;
                foreach (var cmd in new[] { "SensorTypeControlMode", "SensorTypeControlType", "SensorTagControlMode", "SensorTagControlTag", "SensorGroupControlMode", "SensorGroupControlGroup" })
                {
                    ConfigurationItemIsVisible(cmd, true);
                }
            }
            else if (_model.CanSop && _model.Is904 && _model.FirmwareVersionNumber >= 10300)
            {
                _model.Configuration["PinCalibration"].IsVisible = true;
                _model.Configuration["PinConfiguration"].IsVisible = true;
                if (_model.FirmwareVersionNumber >= 10400)
                    _model.Configuration["PinLogging"].IsVisible = true;

                foreach (var cmd in new[] { "SensorTypeControlMode", "SensorTypeControlType", "SensorTagControlMode", "SensorTagControlTag", "SensorGroupControlMode", "SensorGroupControlGroup" })
                {
                    _model.Configuration.First[cmd].IsVisible = true;
                }
            }
            else
            {
                _model.Configuration["PinCalibration"].IsVisible = false;
                _model.Configuration["PinConfiguration"].IsVisible = false;
                _model.Configuration["PinLogging"].IsVisible = false;
                _model.Configuration["UserManangementEnabled"].IsVisible = false;
                _model.Configuration["UserAuthorization"].IsVisible = false;

                foreach (var cmd in new[] { "SensorTypeControlMode", "SensorTypeControlType", "SensorTagControlMode", "SensorTagControlTag", "SensorGroupControlMode", "SensorGroupControlGroup" })
                {
                    _model.Configuration.First[cmd].IsVisible = false;
                    if (_model.Configuration.Second != null) _model.Configuration.Second[cmd].IsVisible = false;
                }
            }

            // Battery type
            _model.BatteryType = KbusCommandExecutor.Exec(this.Communication, 0x0f, "BatteryType").GetValueAsInt32("Type");

            mc.Clear();
            CreateMeasValueCollection(_model.Sensor1);
            if (_model.IsMultiChannel)
                CreateMeasValueCollection(_model.Sensor2);
            _measCollectionChanged = true;

            return true;
        }

        private void ConfigurationItemIsVisible(string v, bool isVisible)
        {
            // Sets visibility for the key on each list that contains it. A missing key or a null
            // list is skipped rather than throwing.
            var cfgItemLists = new[] { _model.Configuration.First, _model.Configuration.Second };
            foreach (var itemList in cfgItemLists)
            {
                if (itemList == null) continue;

                if (itemList.ContainsKey(v))
                    itemList[v].IsVisible = isVisible;
            }
        }

        private void ConfigPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Marks the configuration modified only when PropertyChangedSource is one of the four
            // listed sources; changes from any other source leave the flag alone. Items whose
            // command is Time never count.
            var item = sender as DeviceConfigurationItem;

            if (item == null)
                return;

            if (item.PropertyChangedSource == "_InvokeMethodFast" ||
                item.PropertyChangedSource == "InvokeMethod" ||
                item.PropertyChangedSource == "BufferSetBt_Click" ||
                item.PropertyChangedSource == "ReadConfigurationFromFile")
            {
                if ((item.CommandName != null) && (item.CommandName.Equals("Time"))) return;
                _model.IsConfigurationModified = true;
            }
        }

        /// <summary>
        /// Sends one item. A multi-value item is sent as its ordered sub-values. String input for
        /// int, uint, ushort or float items is parsed with en-US rules and stored back onto the item as
        /// that type. A string that does not parse is sent unchanged.
        /// </summary>
        private void WriteConfigurationItem(DeviceConfigurationItem item, byte kbusAddress)
        {
            string name = item.CommandName;
            object value = item.Value;
            var type = item.ValueType;

            if (name == null)
                return;

            if (!item.IsVisible)
                return;

            // A single-value item needs both a type and a value. A multi-value item is sent even
            // when these are missing, as its sub-values in order.
            if (((type == null) || (value == null)) && (item.MultiParam == null))
                return;

            if (item.MultiParam != null)
            {
                var param = new List<object>();
                foreach (var p in item.MultiParam)
                {
                    param.Add(p.Value);
                }
                // The sub-values go out in MultiParam order as one command.
                KbusCommandExecutor.Exec(this.Communication, kbusAddress, name, param.ToArray(), true);
            }
            else
            {
                // Strings are parsed with en-US rules, so the result does not depend on the
                // machine culture. On success, both the value sent and the item are replaced by
                // the parsed number, e.g. '42' for an int item becomes Int32 42 and '1.5' for a
                // float item becomes 1.5f.
                if (type == typeof(int) && value.GetType() == typeof(string))
                {
                    int i_rslt = 0;
                    if (int.TryParse((string)value, NumberStyles.Integer, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out i_rslt))
                    {
                        value = i_rslt;
                        item.Value = i_rslt;
                    }
                }

                if (type == typeof(uint) && value.GetType() == typeof(string))
                {
                    UInt32 ui_rslt = 0;
                    if (UInt32.TryParse((string)value, NumberStyles.Integer, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out ui_rslt))
                    {
                        value = ui_rslt;
                        item.Value = ui_rslt;
                    }
                }

                if (type == typeof(ushort) && value.GetType() == typeof(string))
                {
                    UInt16 us_rslt = 0;
                    if (UInt16.TryParse((string)value, NumberStyles.Integer, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out us_rslt))
                    {
                        value = us_rslt;
                        item.Value = us_rslt;
                    }
                }

                if (type == typeof(float) && value.GetType() == typeof(string))
                {
                    float f_rslt = 0;
                    if (float.TryParse((string)value, NumberStyles.Float, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out f_rslt))
                    {
                        value = f_rslt;
                        item.Value = f_rslt;
                    }
                }

                // An int in a uint item, as ReadConfiguration stores it, is converted on the item
                // only; the local value stays an int for the command below. A negative int makes
                // Convert.ToUInt32 throw OverflowException.
                if (type == typeof(uint) && value.GetType() == typeof(int))
                {
                    item.Value = Convert.ToUInt32(item.Value);
                }

                if (type == typeof(uint) && value.GetType() == typeof(string))
                {
                    UInt32 ui_rslt = 0;
                    if (UInt32.TryParse((string)value, NumberStyles.Integer, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out ui_rslt))
                    {
                        value = ui_rslt;
                        item.Value = ui_rslt;
                    }
                }

                // A table of doubles goes out as Int16 values scaled by 1000. Each inner array
                // stops at its first NaN, null rows are skipped, and the bytes 0xff 0xff are
                // appended. Example: {{7.0, 4.01, NaN}} sends 7000, 4010, then 0xff 0xff.
                // Convert.ToInt16 rounds, and throws OverflowException for values outside the
                // Int16 range such as 40.0.
                if (value.GetType() == typeof(double[][]))
                {
                    var v = (double[][])item.Value;
                    var bytes = new List<byte>();
                    foreach (var arr in v)
                    {
                        if (arr == null)
                            continue;

                        foreach (var d in arr)
                        {
                            // double.Equals treats NaN as equal to NaN, so this check does detect
                            // NaN entries, unlike the == operator.
                            if (d.Equals(double.NaN))
                                break;

                            // convert value from Version2.03 to Version2.04
                            bytes.AddRange(BitConverter.GetBytes(Convert.ToInt16(d * 1000f)));
                        }
                    }
                    bytes.AddRange(new byte[] { 0xff, 0xff });
                    KbusCommandExecutor.Exec(this.Communication, kbusAddress, name, bytes.ToArray(), true);
                }
                else if (value.GetType() == typeof(ushort[]))
                {
                    var v = (ushort[])item.Value;
                    var bytes = new List<byte>();
                    foreach (var d in v)
                    {
                        // BitConverter writes each element in the machine's byte order: two bytes
                        // per ushort here and four per float below, with no terminator.
                        bytes.AddRange(BitConverter.GetBytes(d));
                    }
                    KbusCommandExecutor.Exec(this.Communication, kbusAddress, name, bytes.ToArray(), true);
                }
                else if (value.GetType() == typeof(float[]))
                {
                    var v = (float[])item.Value;
                    var bytes = new List<byte>();
                    foreach (var d in v)
                    {
                        bytes.AddRange(BitConverter.GetBytes(d));
                    }
                    KbusCommandExecutor.Exec(this.Communication, kbusAddress, name, bytes.ToArray(), true);
                }
                else
                {
                    // A write of OperatingMode is bracketed by SwitchToSu(true) before it and
                    // SwitchToSu(false) after it.
                    if (name.Equals("OperatingMode")) SwitchToSu(true);
                    KbusCommandExecutor.Exec(this.Communication, kbusAddress, name, new[] { value }, true);
                    if (name.Equals("OperatingMode")) SwitchToSu(false);
                }
            }
        }

        public void SetDeviceTime(DateTime time)
        {
            // Sends the DateTime as the only parameter; its encoding is left to
            // KbusCommandExecutor.
            KbusCommandExecutor.Exec(this.Communication, 0x0f, "Time", new object[] { time }, true);
        }

        public DateTime GetDeviceTime()
        {
            var kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "Time");

            // A null result gives default(DateTime). Otherwise the SecondsSince2000 field is
            // converted by GetValueAsDateTime.
            if (kbusCommandResult == null)
                return default(DateTime);

            var time = kbusCommandResult.GetValueAsDateTime("SecondsSince2000");

            return time;
        }

        private void ReadSensorDynamicData(SensorModel sensor)
        {
            // Refreshes calibration and wear data for one sensor, choosing commands by its
            // operating-mode flags, which Update sets before calling. Sensor2 is addressed at 0x0E
            // and any other sensor at 0x0f. Most reads skip a null result and keep the old value.
            if (_model == null)
                return;
            if (sensor == null)
                return;

            byte kbusAddress = 0x0f;
            if (sensor == _model.Sensor2)
                kbusAddress = 0x0E;

            KbusCommandResult kbusCommandResult;

            if (sensor.IsOperatingModePh)
            {
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhZero");
                if (kbusCommandResult != null)
                {
                    sensor.PhZeroPh = kbusCommandResult.GetValueAsFloat("Zero");
                }
                if (_model.CanPhZeroMv)
                {
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhZeroMv");
                    if (kbusCommandResult != null)
                    {
                        sensor.PhZeroMv = kbusCommandResult.GetValueAsFloat("ZeroMv");
                    }
                }
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhIsfetZero");
                if (kbusCommandResult != null)
                {
                    sensor.PhIsfetZero = kbusCommandResult.GetValueAsFloat("Zero");
                }
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhIsfetLeakage");
                if (kbusCommandResult != null)
                {
                    sensor.PhIsfetLeakage = kbusCommandResult.GetValueAsFloat("Leakage");
                }
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhSlope");
                if (kbusCommandResult != null)
                {
                    sensor.PhSlope = kbusCommandResult.GetValueAsFloat("Slope");
                }
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhSlopePercentage");
                if (kbusCommandResult != null)
                {
                    sensor.PhSlopePercentage = kbusCommandResult.GetValueAsFloat("Slope");
                }
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhResponseTime");
                if (kbusCommandResult != null)
                {
                    sensor.PhResponseTime = kbusCommandResult.GetValueAsFloat("Time");
                }

                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhJustageTime");
                if (kbusCommandResult != null)
                {
                    sensor.PhJustageTime = kbusCommandResult.GetValueAsDateTime("Timestamp");
                }

                // The combined pH/ORP sensor also gets its ORP calibration time and ORP zero.
                if (sensor.IsPhOrp)
                {
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OrpJustageTime");
                    if (kbusCommandResult != null)
                    {
                        sensor.OrpJustageTime = kbusCommandResult.GetValueAsDateTime("Timestamp");
                    }

                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OrpZero");
                    if (kbusCommandResult != null)
                    {
                        sensor.OrpZero = kbusCommandResult.GetValueAsFloat("Zero");
                    }
                }

                if (sensor.IsMemosens)
                {
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhMemosensWastage");
                    if (kbusCommandResult != null)
                    {
                        var wastage = kbusCommandResult.GetValueAsFloat("Wastage");
                        // A negative wastage is stored as NaN, e.g. -1 becomes NaN.
                        if (wastage < 0)
                            wastage = float.NaN;
                        sensor.PhMemosensWastage = wastage;
                    }

                    // Newer firmware (907 from 10500, 904 from 10300) reads autoclave count, SIP
                    // and CIP through the PhOrp commands. Older firmware only reads SIP through
                    // PhMemosensSip and leaves autoclave and CIP unchanged.
                    if (_model.FirmwareVersionNumber >= 10500 && _model.Is907 ||
                        _model.FirmwareVersionNumber >= 10300 && _model.Is904)
                    {
                        kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhMemosensAutoclave");
                        if (kbusCommandResult != null)
                        {
                            sensor.PhMemosensAutoclave = kbusCommandResult.GetValueAsInt32("AutoclaveCycles");
                        }

                        kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhOrpMemosensSip");
                        if (kbusCommandResult != null)
                        {
                            sensor.PhMemosensSip = kbusCommandResult.GetValueAsInt32("Sip");
                        }

                        kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhOrpMemosensCip");
                        if (kbusCommandResult != null)
                        {
                            sensor.PhMemosensCip = kbusCommandResult.GetValueAsInt32("Cip");
                        }
                    }
                    else
                    {
                        kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhMemosensSip");
                        if (kbusCommandResult != null)
                        {
                            sensor.PhMemosensSip = kbusCommandResult.GetValueAsInt32("Sip");
                        }
                    }

                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhMemosensOperationTime");
                    if (kbusCommandResult != null)
                    {
                        sensor.PhMemosensOperationTime = kbusCommandResult.GetValueAsFloat("OperationTime");
                    }
                }
                else
                {
                    // A sensor not flagged IsMemosens gets placeholders: NaN for wastage and
                    // operating time, -1 for the counters.
                    sensor.PhMemosensWastage = double.NaN;
                    sensor.PhMemosensSip = -1;
                    sensor.PhMemosensCip = -1;
                    sensor.PhMemosensOperationTime = double.NaN;
                }

                // Glass and ISFET sensors use the same PhRadarChartData command, but the Zero and
                // Impedance fields go to zero and impedance for glass and to offset and leakage
                // for ISFET.
                if (sensor.IsPhSensorGlas)
                {                   
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhRadarChartData");
                    if (kbusCommandResult != null)
                    {
                        sensor.PhRadarChartSlope = kbusCommandResult.GetValueAsFloat("Slope");
                        sensor.PhRadarChartZero = kbusCommandResult.GetValueAsFloat("Zero");
                        sensor.PhRadarChartImpedance = kbusCommandResult.GetValueAsFloat("Impedance");
                        sensor.PhRadarChartResponseTime = kbusCommandResult.GetValueAsFloat("ResponseTime");
                        sensor.PhRadarChartCalTimer = kbusCommandResult.GetValueAsFloat("CalTimer");
                        sensor.PhRadarChartWastage = kbusCommandResult.GetValueAsFloat("Wastage");
                    }
                }

                if (sensor.IsPhSensorIsfet)
                {
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhRadarChartData");
                    if (kbusCommandResult != null)
                    {
                        sensor.PhRadarChartSlope = kbusCommandResult.GetValueAsFloat("Slope");
                        sensor.PhRadarChartIsfetOffset = kbusCommandResult.GetValueAsFloat("Zero");
                        sensor.PhRadarChartLeakage = kbusCommandResult.GetValueAsFloat("Impedance");
                        sensor.PhRadarChartResponseTime = kbusCommandResult.GetValueAsFloat("ResponseTime");
                        sensor.PhRadarChartCalTimer = kbusCommandResult.GetValueAsFloat("CalTimer");
                        sensor.PhRadarChartWastage = kbusCommandResult.GetValueAsFloat("Wastage");
                    }
                }
            }

            if (sensor.IsOperatingModeCond)
            {
                // CondMeasType decides which conductivity values ReadMeasurementValues marks
                // present. This read and the two 904 reads below use their results without a null
                // check.
                sensor.CondMeasType = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "CondMeasType").GetValueAsInt32("MeasType");

                if (_model.Is904)
                {
                    // The 904 TK selection and PSI flag are always read from 0x0f and stored on
                    // the model, not on the sensor.
                    _model.CondTkSelection = KbusCommandExecutor.Exec(this.Communication, 0x0f, "CondTkSelection").GetValueAsInt32("Selection");
                    _model.IsPsiOn904 = KbusCommandExecutor.Exec(this.Communication, 0x0f, "CondPsiEnabled").GetValueAsInt32("Enabled") == 1;
                }

                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "CondCellConstant");
                if (kbusCommandResult != null)
                {
                    sensor.CondCellConstant = kbusCommandResult.GetValueAsFloat("CellConstant");
                }
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "CondJustageTime");
                if (kbusCommandResult != null)
                {
                    sensor.CondJustageTime = kbusCommandResult.GetValueAsDateTime("Timestamp");
                }

                if (sensor.IsMemosens)
                {
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "CondMemosensSip");
                    if (kbusCommandResult != null)
                    {
                        sensor.CondMemosensSip = kbusCommandResult.GetValueAsInt32("Sip");
                    }

                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "CondMemosensCip");
                    if (kbusCommandResult != null)
                    {
                        sensor.CondMemosensCip = kbusCommandResult.GetValueAsInt32("Cip");
                    }

                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "CondCellConstantNominal");
                    if (kbusCommandResult != null)
                    {
                        sensor.CondCellConstantNominal = kbusCommandResult.GetValueAsFloat("CellConstantNominal");
                    }

                    // The install factor is read for any IsV1 or IsCondiV1 sensor; the Condi zero
                    // only for IsCondiV1 sensors.
                    if (sensor.IsV1 || sensor.IsCondiV1)
                    {
                        kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "CondiInstallFactor");
                        if (kbusCommandResult != null)
                        {
                            sensor.CondInstallFactor = kbusCommandResult.GetValueAsFloat("InstallFactor");
                        }
                    }

                    if (sensor.IsCondiV1)
                    {
                        kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "CondiZero");
                        if (kbusCommandResult != null)
                        {
                            sensor.CondiZero = kbusCommandResult.GetValueAsFloat("Zero");
                        }
                    }

                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "CondMemosensOperationTime");
                    if (kbusCommandResult != null)
                    {
                        sensor.CondMemosensOperationTime = kbusCommandResult.GetValueAsFloat("OperationTime");
                    }
                }
                else
                {
                    sensor.CondMemosensSip = -1;
                    sensor.CondMemosensCip = -1;
                    sensor.CondMemosensOperationTime = double.NaN;
                }
            }

            if (sensor.IsOperatingModeOxy)
            {
                // Non-LDO oxygen sensors take zero and slope from the Oxy commands; LDO sensors
                // take them from the Ldo commands further down.
                if (!sensor.IsLdo)
                {
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OxyZero");
                    if (kbusCommandResult != null)
                    {
                        sensor.OxyZero = kbusCommandResult.GetValueAsFloat("Zero");
                    }
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OxySlope");
                    if (kbusCommandResult != null)
                    {
                        sensor.OxySlope = kbusCommandResult.GetValueAsFloat("Slope");
                    }
                }

                // OxyMeasType, and OxyMeasMedium on 907 firmware 11000 or 904 firmware 10400 and
                // up, decide which oxygen values ReadMeasurementValues marks present.
                sensor.OxyMeasType = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OxyMeasType").GetValueAsInt32("MeasType");

                if ((_model.Is907 && _model.FirmwareVersionNumber >= 11000) ||
                    (_model.Is904 && _model.FirmwareVersionNumber >= 10400))
                {
                    sensor.OxyMeasMedium = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OxyMeasMedium").GetValueAsInt32("Medium");
                }

                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OxyResponseTime");
                if (kbusCommandResult != null)
                {
                    sensor.OxyResponseTime = kbusCommandResult.GetValueAsFloat("Time");
                }

                DateTime oxyJustageTimeSlope = DateTime.MinValue;
                DateTime oxyJustageTimeZero = DateTime.MinValue;
                if (!sensor.IsLdo)
                {
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OxyJustageTimeSlope");
                    if (kbusCommandResult != null)
                    {
                        oxyJustageTimeSlope = kbusCommandResult.GetValueAsDateTime("Timestamp");
                    }
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OxyJustageTimeZero");
                    if (kbusCommandResult != null)
                    {
                        oxyJustageTimeZero = kbusCommandResult.GetValueAsDateTime("Timestamp");
                    }
                }
                else
                {
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "LdoJustageTimeSlope");
                    if (kbusCommandResult != null)
                    {
                        oxyJustageTimeSlope = kbusCommandResult.GetValueAsDateTime("Timestamp");
                    }
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "LdoJustageTimeZero");
                    if (kbusCommandResult != null)
                    {
                        oxyJustageTimeZero = kbusCommandResult.GetValueAsDateTime("Timestamp");
                    }
                }
                // The later of the slope and zero times is kept. Example: if the slope read
                // returned null it stays MinValue, so the zero date is used.
                sensor.OxyJustageTime = oxyJustageTimeSlope > oxyJustageTimeZero ? oxyJustageTimeSlope : oxyJustageTimeZero;

                // The three branches are exclusive: IsMemosens takes precedence over IsLdo, and
                // only a sensor that is neither gets placeholders.
                if (sensor.IsMemosens)
                {
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OxyMemosensWastage");
                    if (kbusCommandResult != null)
                    {
                        var wastage = kbusCommandResult.GetValueAsFloat("Wastage");
                        if (wastage < 0)
                            wastage = float.NaN;
                        sensor.OxyMemosensWastage = wastage;
                    }

                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OxyMemosensSip");
                    if (kbusCommandResult != null)
                    {
                        sensor.OxyMemosensSip = kbusCommandResult.GetValueAsInt32("Sip");
                    }

                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OxyMemosensOperationTime");
                    if (kbusCommandResult != null)
                    {
                        sensor.OxyMemosensOperationTime = kbusCommandResult.GetValueAsFloat("OperationTime");
                    }
                }
                else if(sensor.IsLdo)
                {
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "LdoZero");
                    if (kbusCommandResult != null)
                    {
                        sensor.OxyZero = kbusCommandResult.GetValueAsFloat("Zero");
                    }

                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "LdoSlope");
                    if (kbusCommandResult != null)
                    {
                        sensor.OxySlope = kbusCommandResult.GetValueAsFloat("Slope");
                    }

                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "LdoOperationTime");
                    if (kbusCommandResult != null)
                    {
                        sensor.OxyLdoOperationTime = kbusCommandResult.GetValueAsFloat("OperationTime");
                    }

                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "LdoOperationTimeCap");
                    if (kbusCommandResult != null)
                    {
                        sensor.OxyLdoOperationTimeCap = kbusCommandResult.GetValueAsFloat("OperationTime");
                    }
                }
                else
                {
                    sensor.OxyMemosensWastage = double.NaN;
                    sensor.OxyMemosensSip = -1;
                    sensor.OxyMemosensOperationTime = double.NaN;
                }

                // Radar chart data is read for every oxygen sensor, with no family or firmware
                // check.
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OxyRadarChartData");
                if (kbusCommandResult != null)
                {
                    sensor.OxyRadarChartSlope = kbusCommandResult.GetValueAsFloat("Slope");
                    sensor.OxyRadarChartZero = kbusCommandResult.GetValueAsFloat("Zero");
                    sensor.OxyRadarChartImpedance = kbusCommandResult.GetValueAsFloat("Impedance");
                    sensor.OxyRadarChartResponseTime = kbusCommandResult.GetValueAsFloat("ResponseTime");
                    sensor.OxyRadarChartCalTimer = kbusCommandResult.GetValueAsFloat("CalTimer");
                    sensor.OxyRadarChartWastage = kbusCommandResult.GetValueAsFloat("Wastage");
                }
            }

            if (sensor.IsOperatingModeOrp)
            {
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OrpZero");
                if (kbusCommandResult != null)
                {
                    sensor.OrpZero = kbusCommandResult.GetValueAsFloat("Zero");
                }

                // ORP mode reads its calibration date through the PhJustageTime command.
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhJustageTime");
                if (kbusCommandResult != null)
                {
                    sensor.PhJustageTime = kbusCommandResult.GetValueAsDateTime("Timestamp");
                }

                if (sensor.IsMemosens)
                {
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhOrpMemosensSip");
                    if (kbusCommandResult != null)
                    {
                        sensor.OrpMemosensSip = kbusCommandResult.GetValueAsInt32("Sip");
                    }

                    // Only 907 firmware 10500 and up reads autoclave count, CIP and operation time
                    // through the Ph commands; other devices read only the ORP operation time.
                    if (_model.FirmwareVersionNumber >= 10500 && _model.Is907)
                    {
                        kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhMemosensAutoclave");
                        if (kbusCommandResult != null)
                        {
                            sensor.PhMemosensAutoclave = kbusCommandResult.GetValueAsInt32("AutoclaveCycles");
                        }

                        kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhOrpMemosensCip");
                        if (kbusCommandResult != null)
                        {
                            sensor.OrpMemosensCip = kbusCommandResult.GetValueAsInt32("Cip");
                        }

                        kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "PhMemosensOperationTime");
                        if (kbusCommandResult != null)
                        {
                            sensor.OrpMemosensOperationTime = kbusCommandResult.GetValueAsFloat("OperationTime");
                        }
                    }
                    else
                    {
                        kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OrpMemosensOperationTime");
                        if (kbusCommandResult != null)
                        {
                            sensor.OrpMemosensOperationTime = kbusCommandResult.GetValueAsFloat("OperationTime");
                        }
                    }
                }
                else
                {
                    sensor.OrpMemosensSip = -1;
                    sensor.OrpMemosensCip = -1;
                    sensor.OrpMemosensOperationTime = double.NaN;
                }
            }

            if (sensor.IsMemosens)
            {
                // The temperature offset needs 907 firmware 10500 or 904 firmware 10300; older
                // firmware stores NaN.
                if ((_model.FirmwareVersionNumber >= 10500 && _model.Is907) ||
                    (_model.FirmwareVersionNumber >= 10300 && _model.Is904))
                {
                    kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "TemperatureOffset");
                    if (kbusCommandResult != null)
                    {
                        sensor.TemperatureOffset = kbusCommandResult.GetValueAsFloat("Offset");
                    }
                }
                else
                {
                    sensor.TemperatureOffset = double.NaN;
                }
            }

            // CanSensorTag is set by ReadSensorStaticData, which Update runs before this method
            // when a mode changes.
            if (_model.CanSensorTag && sensor.IsMemosens)
            {
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "MemosensTag");
                if (kbusCommandResult != null)
                {
                    sensor.SensorTag = kbusCommandResult.GetValueAsAscii("Tag");
                }
            }

            // SensoFace stays Unknown for a sensor in no operating mode. The property is written
            // only when the new face differs from the current one.
            var sensoFace = SensoFace.Unknown;
            if (!sensor.IsOperatingModeNothing)
            {
                kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "SensoFace");
                sensoFace = (SensoFace)kbusCommandResult.GetValueAsInt32("Smiley");
            }
            if (!Equals(sensor.SensoFace, sensoFace))
                sensor.SensoFace = sensoFace;
        }

        private void ReadSensorStaticData(SensorModel sensor)
        {
            // Derives the type string and family flags from OperatingMode, then reads vendor,
            // order code and serial through either the IsMemosens commands or the Ldo commands.
            // IsV1, IsCondiV1 and IsLdo are cleared first, so a mode change cannot leave them set.
            if (sensor == null)
                return;

            byte kbusAddress = 0x0f;
            if (sensor == _model.Sensor2)
                kbusAddress = 0x0E;
            // reset static

            sensor.IsV1 = false;
            sensor.IsCondiV1 = false;
            sensor.IsLdo = false;
            // Codes 0x0 to 0xD map to fixed type strings. 0xC and 0xD reuse the strings of 0x4 and
            // 0x7 but also set IsV1.
            switch (sensor.OperatingMode)
            {
                case 0x0:
                    sensor.SensorTypeString = "PH_GLASS_ANALOG";
                    sensor.IsAnalog = true;
                    sensor.IsMemosens = false;
                    break;

                case 0x1:
                    sensor.SensorTypeString = "COND_ANALOG";
                    sensor.IsAnalog = true;
                    sensor.IsMemosens = false;
                    break;

                case 0x2:
                    sensor.SensorTypeString = "NO_SENSOR";
                    sensor.IsAnalog = false;
                    sensor.IsMemosens = false;
                    break;

                case 0x3:
                    sensor.SensorTypeString = "OXY_WTW";
                    sensor.IsAnalog = false;
                    sensor.IsMemosens = false;
                    sensor.IsLdo = true;
                    break;

                case 0x4:
                    sensor.SensorTypeString = "PH_GLASS_MEMOSENS";
                    sensor.IsAnalog = false;
                    sensor.IsMemosens = true;
                    break;

                case 0x5:
                    sensor.SensorTypeString = "PH_ISFET_MEMOSENS";
                    sensor.IsAnalog = false;
                    sensor.IsMemosens = true;
                    break;

                case 0x6:
                    sensor.SensorTypeString = "OXY_MEMOSENS";
                    sensor.IsAnalog = false;
                    sensor.IsMemosens = true;
                    break;

                case 0x7:
                    sensor.SensorTypeString = "COND_MEMOSENS";
                    sensor.IsAnalog = false;
                    sensor.IsMemosens = true;
                    break;

                case 0x8:
                    sensor.SensorTypeString = "REDOX_MEMOSENS";
                    sensor.IsAnalog = false;
                    sensor.IsMemosens = true;
                    break;

                case 0x9:
                    sensor.SensorTypeString = "TEMPERATURE_EXTERN";
                    sensor.IsAnalog = true;
                    sensor.IsMemosens = false;
                    break;

                case 0xA:
                    sensor.SensorTypeString = "CONDI_MEMOSENS";
                    sensor.IsAnalog = false;
                    sensor.IsV1 = true;
                    sensor.IsCondiV1 = true;
                    sensor.IsMemosens = true;
                    break;

                case 0xB:
                    sensor.SensorTypeString = "PH_ORP_MEMOSENS";
                    sensor.IsAnalog = false;
                    sensor.IsV1 = true;
                    sensor.IsMemosens = true;
                    break;

                case 0xC:
                    sensor.SensorTypeString = "PH_GLASS_MEMOSENS";
                    sensor.IsAnalog = false;
                    sensor.IsV1 = true;
                    sensor.IsMemosens = true;
                    break;

                case 0xD:
                    sensor.SensorTypeString = "COND_MEMOSENS";
                    sensor.IsAnalog = false;
                    sensor.IsV1 = true;
                    sensor.IsMemosens = true;
                    break;

                // An unknown code leaves IsAnalog at whatever it held before.
                default:
                    sensor.SensorTypeString = "SENSOR_UNKNOWN";
                    sensor.IsMemosens = false;
                    break;
            }

            if (sensor.IsMemosens)
            {
                var kbusVendorCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "MemosensVendor");
                if (kbusVendorCommandResult != null)
                {
                    sensor.SensorVendor = kbusVendorCommandResult.GetValueAsUtf8("Vendor");
                }

                kbusVendorCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "MemosensOrderCode");
                if (kbusVendorCommandResult != null)
                {
                    sensor.SensorOrderCode = kbusVendorCommandResult.GetValueAsUtf8("OrderCode");
                }

                kbusVendorCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "MemosensSerial");
                if (kbusVendorCommandResult != null)
                {
                    sensor.SensorSerial = kbusVendorCommandResult.GetValueAsUtf8("Serial");
                }

                // Sensor tags are allowed from 907 firmware 10301 or 904 firmware 10200. The flag
                // is only decided when an IsMemosens sensor is read here.
                if (_model.FirmwareVersionNumber >= 10301 && _model.Is907 ||
                    _model.FirmwareVersionNumber >= 102 * 100 && _model.Is904)
                {
                    _model.CanSensorTag = true;
                }
                else
                {
                    _model.CanSensorTag = false;
                }
            }
            else if (sensor.IsLdo)
            {
                KbusCommandResult ldoVendorCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "LdoVendor");
                if (ldoVendorCommandResult != null)
                {
                    sensor.SensorVendor = ldoVendorCommandResult.GetValueAsUtf8("Vendor");
                }

                ldoVendorCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "LdoOrderCode");
                if (ldoVendorCommandResult != null)
                {
                    sensor.SensorOrderCode = ldoVendorCommandResult.GetValueAsUtf8("OrderCode");
                }

                ldoVendorCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "LdoSerial");
                if (ldoVendorCommandResult != null)
                {
                    sensor.SensorSerial = ldoVendorCommandResult.GetValueAsUtf8("Serial");
                }

                ldoVendorCommandResult = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "LdoSerialCap");
                if (ldoVendorCommandResult != null)
                {
                    sensor.SensorSerialCap = ldoVendorCommandResult.GetValueAsUtf8("Serial");
                }
            }
            else
            {
                // A sensor without readable identity shows --- in every identity field, the tag
                // included.
                sensor.SensorVendor = "---";
                sensor.SensorOrderCode = "---";
                sensor.SensorSerial = "---";
                sensor.SensorTag = "---";
            }
        }

        private void ReadDeviceDynamicData()
        {
            // Polls unit, logger and memory state, always at 0x0f. A unit is pushed to the model
            // only when the code read differs from the cached one.
            if (_model == null)
                return;

            var unit = KbusCommandExecutor.Exec(this.Communication, 0x0f, "TemperatureUnit").GetValueAsInt32("Unit");
            if (unit != _previousTemperatureUnit)
            {
                // Unit 0 means Celsius and 1 Fahrenheit; any other code clears both flags.
                _model.IsTemperatureUnitCelsius = (unit == 0);
                _model.IsTemperatureUnitFahrenheit = (unit == 1);
                _previousTemperatureUnit = unit;
            }

            var condUnit = KbusCommandExecutor.Exec(this.Communication, 0x0f, "CondUnit").GetValueAsInt32("Unit");
            if (condUnit != _previousConductanceUnit)
            {
                _model.IsConductanceCm = (condUnit == 0);
                _previousConductanceUnit = condUnit;
            }

            if (_model.Configuration != null)
            {
                _model.CurrentLoggerMeasType = KbusCommandExecutor.Exec(this.Communication, 0x0f, "LoggerMeasType").GetValueAsInt32("MeasType");
                // Logger measurement types 1, 33 and 65 disable both difference-value items. For
                // other types the items are re-enabled only while _IsConfigurationEnabled is true;
                // otherwise they stay as they are.
                if ((_model.CurrentLoggerMeasType == 1) || (_model.CurrentLoggerMeasType == 33) || (_model.CurrentLoggerMeasType == 65))
                {
                    _model.Configuration["LoggerDiffValueEnabled"].IsEnabled = false;
                    _model.Configuration["LoggerDiffValue"].IsEnabled = false;
                }
                else
                {
                    if (_IsConfigurationEnabled)
                    {
                        _model.Configuration["LoggerDiffValueEnabled"].IsEnabled = true;
                        _model.Configuration["LoggerDiffValue"].IsEnabled = true;
                    }
                }
            }

            var kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "LoggerState");
            // An error reply counts as not running.
            _model.DeviceLoggerRunning = !kbusCommandResult.IsErrorResult && kbusCommandResult.GetValueAsBool("State");

            // Lock the configuration while the logging is running (no parameter changes during logging)
            if ((_previousDeviceLoggerRunning == 1) && (!_model.DeviceLoggerRunning))
            {
                // Trace: after ReadMasterData the state is 1. A poll with the logger stopped
                // enables the items and stores 0; a later poll that finds it running disables them
                // and stores 1. From -1 neither branch fires.
                ConfigurationEnable(true);
                _previousDeviceLoggerRunning = 0;
            }
            else if ((_previousDeviceLoggerRunning == 0) && (_model.DeviceLoggerRunning))
            {
                ConfigurationEnable(false);
                _previousDeviceLoggerRunning = 1;
            }

            kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "MeasurementLoggerSpace");
            _model.DeviceLoggerSpaceUsed = kbusCommandResult.IsErrorResult ? 0 : kbusCommandResult.GetValueAsInt32("Used");


            kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "MeasurementLoggerSpace");
            _model.DeviceLoggerSpaceFree = kbusCommandResult.IsErrorResult ? 0 : kbusCommandResult.GetValueAsInt32("Free");


            // Example: Used 250 and Free 750 give a maximum of 1000 and 25 percent. An error reply
            // counts as 0, and a maximum of 0 gives 0 percent instead of a division by zero.
            _model.DeviceLoggerSpaceMax = (_model.DeviceLoggerSpaceFree + _model.DeviceLoggerSpaceUsed);

            if (_model.DeviceLoggerSpaceMax > 0)
            {
                _model.DeviceLoggerSpacePercentage = ((float)_model.DeviceLoggerSpaceUsed / (float)_model.DeviceLoggerSpaceMax) * 100d;
            }
            else
                _model.DeviceLoggerSpacePercentage = 0;

            kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "MemoLogSpace");
            _model.MemoLogSpaceUsed = kbusCommandResult.IsErrorResult ? 0 : kbusCommandResult.GetValueAsInt32("Used");
            // Memo log space is treated as a count out of 100: Used 30 gives 70 free and 30
            // percent.
            _model.MemoLogSpaceFree = 100 - _model.MemoLogSpaceUsed;
            _model.MemoLogSpacePercentage = _model.MemoLogSpaceUsed * 1.0d;

        }

        public void MemoLogReadData(object[] entries)
        {
            // Reads memo log entries 1 to MemoLogSpaceUsed into entries at index idx-1, so the
            // caller's array needs at least MemoLogSpaceUsed slots. Each entry takes four commands
            // whose parameter is idx as two char bytes. StopMemoLogReading can end the loop early,
            // leaving later slots untouched.
            if (this.Communication == null)
                return;

            if (!this.Communication.IsConnected)
                return;

             StopMemoLogReading = false; 

            for (int idx = 1; idx <= _model.MemoLogSpaceUsed && !StopMemoLogReading; idx++)
            {


                KbusCommandResult kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0F, "MemoLogRetrieve", BitConverter.GetBytes((char)idx), false);
                KbusCommandResult kbusMSCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0F, "MemoLogRetrieveOrderCode", BitConverter.GetBytes((char)idx), false);
                KbusCommandResult kbusSNCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0F, "MemoLogRetrieveSerialNumber", BitConverter.GetBytes((char)idx), false);
                KbusCommandResult kbusTagCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0F, "MemoLogRetrieveTag", BitConverter.GetBytes((char)idx), false);

                // The four results are used without error checks; each is asked for its named
                // fields directly, and the three text fields are trimmed.
                entries[idx - 1] = new MemoLogEntry
                {
                    SensorBaseType = kbusCommandResult.GetValueAsUInt16("MsSensorType"),
                    Timestamp = kbusCommandResult.GetValueAsDateTime("Timestamp"),
                    CalTimestamp = kbusCommandResult.GetValueAsDateTime("CalTimestamp"),
                    Value1 = kbusCommandResult.GetValueAsFloat("Value1"),
                    Value2 = kbusCommandResult.GetValueAsFloat("Value2"),
                    SensorOrderCode = kbusMSCommandResult.GetValueAsAscii("OrderCode").Trim(),
                    SensorSerialNumber = kbusSNCommandResult.GetValueAsAscii("SerialNumber").Trim(),
                    SensorTag = kbusTagCommandResult.GetValueAsAscii("Tag").Trim()
                };
                
            }
        }

        public void MemoLogDeleteAll()
        {
            // Sends a fixed four-byte parameter with MemoLogDeleteAll; LoggerDeleteAll uses the
            // same bytes.
            KbusCommandExecutor.Exec(this.Communication, 0x0f, "MemoLogDeleteAll", new byte[] { 0x55, 0xAA, 0x03, 0x00 }, true);
        }

        public bool Update()
        {
            // Main polling step. Returns false only without a connected transmitter. Returns true
            // without any device traffic while in bootloader or when DeviceType is empty or a
            // single NUL. Otherwise it runs mode detection, sensor data, measured values, device
            // data and messages, in that order.
            if (this.Communication == null)
                return false;
            if (!this.Communication.IsConnected)
                return false;

            if (_model.IsInBootloader)
                return true;

            if (string.IsNullOrEmpty(_model.DeviceType))
                return true;

            if (_model.DeviceType == "\0")
                return true;

            var sensors = new[] { _model.Sensor1, _model.Sensor2 };

            foreach (var sensor in sensors)
            {
                byte kbusAddress = 0x0f;
                if (sensor == _model.Sensor2)
                {
                    // Channel II is skipped entirely on single-channel devices.
                    if (!DeviceModel.Instance.IsMultiChannel)
                        continue;
                    kbusAddress = 0x0E;
                }

                var operatingMode = KbusCommandExecutor.Exec(this.Communication, kbusAddress, "OperatingMode").GetValueAsInt32("Mode");

                // A new mode recomputes the mode flags, stops the PC logger on the GUI thread and
                // reloads static sensor data. Example: mode 11 makes the sensor pH, glass and
                // IsPhOrp; mode 3 makes it oxygen, and ReadSensorStaticData then marks it IsLdo.
                if (operatingMode != sensor.OperatingMode)
                {
                    Trace.WriteLine(string.Format("Operating mode changed from {2} ({0}) to {3} ({1}).",
                                                  sensor.OperatingMode, operatingMode, (OperatingModes)sensor.OperatingMode, (OperatingModes)operatingMode));

                    sensor.IsOperatingModeTemperature = (operatingMode == 9);
                    sensor.IsOperatingModePh = (operatingMode == 0 || operatingMode == 4 || operatingMode == 5 || operatingMode == 11 || operatingMode == 12);
                    sensor.IsOperatingModeCond = (operatingMode == 1 || operatingMode == 7 || operatingMode == 10 || operatingMode == 13);
                    sensor.IsOperatingModeOxy = (operatingMode == 3 || operatingMode == 6);
                    sensor.IsOperatingModeOrp = (operatingMode == 8);
                    // Any code outside the listed modes, such as 2, sets IsOperatingModeNothing.
                    sensor.IsOperatingModeNothing = !sensor.IsOperatingModeTemperature &&
                                                    !sensor.IsOperatingModePh && !sensor.IsOperatingModeCond &&
                                                    !sensor.IsOperatingModeOxy && !sensor.IsOperatingModeOrp;
                    sensor.IsPhSensorGlas = (operatingMode == 0 || operatingMode == 12 || operatingMode == 11 || operatingMode == 4);
                    sensor.IsPhOrp = (operatingMode == 11);
                    sensor.IsPhSensorIsfet = (operatingMode == 5);

                    sensor.OperatingMode = operatingMode;

                    App.GuiInvoke(() => PcLoggerModel.Instance.Stop());


                    ReadSensorStaticData(sensor);
                }
                
            }

            // IsNoSensor is set only when both sensors are in no operating mode.
            if (_model.Sensor1.IsOperatingModeNothing && _model.Sensor2 != null && _model.Sensor2.IsOperatingModeNothing)
                _model.IsNoSensor = true;
            else
                _model.IsNoSensor = false;

            ReadSensorDynamicData(_model.Sensor1);
            if (_model.IsMultiChannel)
                ReadSensorDynamicData(_model.Sensor2);
            ReadMeasurementValues(_model.Sensor1);
            if (_model.IsMultiChannel)
                ReadMeasurementValues(_model.Sensor2);

            // mc is published once per rebuild. MeasValueCollectionType is the sum of both
            // sensors' mode codes, e.g. modes 0 and 7 give 7.
            if (_measCollectionChanged)
            {
                _model.MeasValueCollection = mc;
                _model.MeasValueCollectionType = _model.Sensor1.OperatingMode + _model.Sensor2.OperatingMode;
                _measCollectionChanged = false;
            }

            ReadDeviceDynamicData();
            ReadDeviceMessages();

            return true;
        }

        private void ReadDeviceMessages()
        {
            // Collects up to ten messages from one DeviceErrors reply, using the fields Error1 to
            // Error10 with the matching Channel and Number fields; a slot without a name is
            // skipped. Align then merges the new list into the model's list, and an error reply
            // aligns an empty list.
            var kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "DeviceErrors");
            try
            {
                if (_model.DeviceMessageList.Owner != this)
                {
                    _model.DeviceMessageList = new DeviceMessageList { Owner = this };
                }

                var deviceMessageList = new List<DeviceMessage>();
                if (!kbusCommandResult.IsErrorResult)
                {
                    for (int i = 1; i <= 10; i++)
                        {
                            var name = kbusCommandResult.GetValueAsDeviceErrorMnem("Error" + i);
                            var channel = kbusCommandResult.GetValueAsInt32("Channel" + i);
                            var number = kbusCommandResult.GetValueAsDeviceErrorNumber("Number" + i);
                            var active = kbusCommandResult.GetValueAsDeviceErrorStatus("Number" + i);

                            if (name != null)
                            {
                                deviceMessageList.Add(new DeviceMessage(name, channel, number, active));
                            }
                        }
                }

                _model.DeviceMessageList.Align(deviceMessageList);
            }
            catch (InvalidOperationException)
            {
                // collection changed (only thread safe version needed)
            }
        }

        private void CreateMeasValueCollection(SensorModel sensor)
        {
            if (sensor == null)
                return;

            var channel = sensor == _model.Sensor1 ? "I" : "II";

            mc.Add(new MeasValue { Name = "PhPh",                  IsPresent = true, Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "PhRh",                  IsPresent = (sensor.IsOperatingModePh && sensor.OperatingMode == 11), Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "PhVoltage",             IsPresent = sensor.IsOperatingModePh, Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "OrpVoltage",            IsPresent = sensor.IsOperatingModeOrp || (sensor.IsOperatingModePh && sensor.OperatingMode == 11), Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "CondSalinity",          IsPresent = true, Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "CondTds",               IsPresent = true, Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "CondConcentration",     IsPresent = true, Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "CondPsi",               IsPresent = true, Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "CondConductance",       IsPresent = true, Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "CondConductanceTk",     IsPresent = true, Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "OxySaturation",         IsPresent = true, Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "OxyConcentration",      IsPresent = true, Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "OxyConcentrationGas",   IsPresent = false, Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "OxyAirPressure",        IsPresent = true, Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "OxyPartialPressure",    IsPresent = true, Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "TemperatureCelsius",    IsPresent = _model.IsTemperatureUnitCelsius, Value = float.NaN, Channel = channel });
            mc.Add(new MeasValue { Name = "TemperatureFahrenheit", IsPresent = _model.IsTemperatureUnitFahrenheit, Value = float.NaN, Channel = channel });
        }

        private void ReadMeasurementValues(SensorModel sensor)
        {
            // First recomputes IsPresent for this sensor's entries from its mode and measurement
            // types, then reads every present entry. An entry that is not present is neither read
            // nor changed, so it keeps its last value.
            if (sensor == null)
                return;

            // adjust collection

            var channel = sensor == _model.Sensor1 ? "I" : "II";

            try
            {
                foreach (var v in mc)
                {
                    // Entries of the other channel are left alone in this pass.
                    if (sensor == _model.Sensor1 && v.Channel == "II" ||
                        sensor == _model.Sensor2 && v.Channel == "I")
                        continue;

                    switch (v.Name)
                    {
                        case "TemperatureCelsius":
                            v.IsPresent = !sensor.IsOperatingModeNothing && _model.IsTemperatureUnitCelsius;
                            break;

                        case "TemperatureFahrenheit":
                            v.IsPresent = !sensor.IsOperatingModeNothing && _model.IsTemperatureUnitFahrenheit;
                            break;

                        case "PhPh":
                        case "PhVoltage":
                            v.IsPresent = sensor.IsOperatingModePh;
                            break;

                        case "OrpVoltage":
                            v.IsPresent = sensor.IsOperatingModeOrp || (sensor.IsOperatingModePh && sensor.OperatingMode == 11);
                            break;

                        case "PhRh":
                            v.IsPresent = sensor.IsOperatingModePh && sensor.OperatingMode == 11;
                            break;

                        case "CondConductance":
                            v.IsPresent = sensor.IsOperatingModeCond;
                            break;

                        // On 904 devices the TK value follows the device-wide TK selection; on 907
                        // devices it follows conductivity measurement type 8.
                        case "CondConductanceTk":
                            if (_model.Is904)
                                v.IsPresent = sensor.IsOperatingModeCond && _model.CondTkSelection != 0;
                            else
                                v.IsPresent = sensor.IsOperatingModeCond && sensor.CondMeasType == 8;
                            break;

                        case "CondSalinity":
                            v.IsPresent = sensor.IsOperatingModeCond && sensor.CondMeasType == 1;
                            break;

                        case "CondTds":
                            v.IsPresent = sensor.IsOperatingModeCond && sensor.CondMeasType == 2;
                            break;

                        case "CondConcentration":
                            v.IsPresent = sensor.IsOperatingModeCond && sensor.CondMeasType == 3;
                            break;

                        // PSI is present on 907 devices for conductivity type 7, and on 904
                        // devices when the device-wide PSI flag is set.
                        case "CondPsi":
                            v.IsPresent = sensor.IsOperatingModeCond && ((sensor.CondMeasType == 7 && _model.Is907) || (_model.IsPsiOn904 && _model.Is904));
                            break;

                        case "OxySaturation":
                            v.IsPresent = sensor.IsOperatingModeOxy && sensor.OxyMeasType == 0;
                            break;

                        case "OxyAirPressure":
                            v.IsPresent = sensor.IsOperatingModeOxy && sensor.OxyMeasType == 0 && _model.Is907;
                            break;

                        case "OxyConcentration":
                            v.IsPresent = sensor.IsOperatingModeOxy && sensor.OxyMeasType == 1 && sensor.OxyMeasMedium == 0;
                            break;

                        // Gas concentration needs 907 firmware 11000 or 904 firmware 10400 and up.
                        case "OxyConcentrationGas":
                            if ((_model.Is907 && _model.FirmwareVersionNumber >= 11000) || (_model.Is904 && _model.FirmwareVersionNumber >= 10400))
                                v.IsPresent = sensor.IsOperatingModeOxy && sensor.OxyMeasType == 5 && sensor.OxyMeasMedium == 1;
                            else
                                v.IsPresent = false;
                            break;


                        case "OxyPartialPressure":
                            v.IsPresent = sensor.IsOperatingModeOxy;
                            break;
                    }
                }
            }
            catch (NullReferenceException)
            {
                Trace.WriteLine("MeasValueCollection not uptodate.");
            }

            foreach (var v in mc)
            {
                if (v.IsPresent && !string.IsNullOrEmpty(v.Name))
                {
                    var kbusCommandResult = new KbusCommandResult(true, "");

                    if (v.Channel == "I") kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, v.Name);
                    if (v.Channel == "II") kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0E, v.Name);

                    if (!kbusCommandResult.IsErrorResult)
                    {
                        // Value, decimal places and unit come from named fields; Status is the
                        // first raw byte of the Status field.
                        v.Value = kbusCommandResult.GetValueAsFloat(v.Name);
                        v.DecimalPoints = kbusCommandResult.GetValueAsInt32("DecimalPlaces");
                        v.Status = (MeasValueTypes.StatusCodes)kbusCommandResult.GetValue("Status")[0];
                        v.Unit = (MeasValueTypes.UnitCodes)kbusCommandResult.GetValueAsInt32("Unit");
                    }
                    else
                    {
                        // On an error reply the value becomes NaN with status MWSTATUS_BAD and no
                        // unit; decimal places keep their previous value.
                        v.Value = float.NaN;
                        v.DecimalPoints = v.DecimalPoints;
                        v.Status = MeasValueTypes.StatusCodes.MWSTATUS_BAD;
                        v.Unit = MeasValueTypes.UnitCodes.NOTHING;
                    }
                }
            }
        }

        private void SwitchToSu(bool enabled)
        {
            // Sends SUDO with byte 0 when enabled and byte 3 when disabled. Only a null result is
            // traced; the content of the result is not checked.
            var kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "SUDO", new byte[] { (byte)(enabled ? 0 : 3) }, true);
            if (kbusCommandResult == null)
            {
                Trace.TraceError("Switch to superuser mode failed.");
            }
        }

        public byte[] GetBootloaderIdent()
        {
            // Returns the raw reply bytes of BootloaderIdent without parsing them.
            var kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0f, "BootloaderIdent");

            return kbusCommandResult.RawData;
        }

        public void GotoBootloader()
        {
            // Calls SwitchToSu(true), then sends GotoBootloader with byte 0x58 through the current
            // device's transmitter. IsInBootloader is set without checking the reply, which makes
            // later Update calls return early.
            SwitchToSu(true);

            KbusCommandExecutor.Exec(DeviceManager.Instance.CurrentDevice.Communication, 0x0f, "GotoBootloader", new byte[] { 0x58 }, true);
            _model.IsInBootloader = true;
        }

        public IndexList ReadIndexList(string cmd)
        {
            // Reads up to 100 slots, requesting indices 1 to 100 as two-byte values and keeping
            // only non-empty entries. Index 10 is skipped on TCP transmitters. The ReadLoggerTag
            // and ReadLoggerAnnotation commands also store the resulting list on the model.
            var listFromDevice = new IndexList(100);

            for (int i = 0; i < listFromDevice.MaxItems; i++)
            {
                int cmdIndex = i + 1;
                if (cmdIndex == 10 && this.Communication is TcpTransmitter)
                    continue;

                KbusCommandResult kbusCommandResult = KbusCommandExecutor.Exec(this.Communication, 0x0F, cmd, Landezo.DeviceCommunication.ByteArrayConverter.GetBytes(cmdIndex, 2), false);
                if (kbusCommandResult == null)
                    continue;

                var tagFromDevice = kbusCommandResult.GetValueAsUtf8("Value");
                if (!string.IsNullOrEmpty(tagFromDevice))
                {
                    Trace.WriteLine(cmdIndex + " " + tagFromDevice);
                    // Index is stored zero-based and WriteIndexList adds 1 back. Example: device
                    // slot 5 is kept as Index 4.
                    listFromDevice.Add(new IndexEntry { Index = i, Value = tagFromDevice });
                }
            }

            if (cmd == "ReadLoggerTag")
            {
                _model.LoggerTagsList = listFromDevice;
            }

            if (cmd == "ReadLoggerAnnotation")
            {
                _model.LoggerAnnotationsList = listFromDevice;
            }

            return listFromDevice;
        }

        public void WriteIndexList(IndexList list, string cmd)
        {
            // Writes each entry at Index+1, then sends a final entry with index 0xffff and an
            // empty string. The write commands for tags and annotations also replace the matching
            // list on the model.
            foreach (var item in list)
            {
                Trace.WriteLine(item.Index + " " + item.Value);

                var cmdIndex = item.Index + 1;

                KbusCommandExecutor.Exec(this.Communication, 0x0F, cmd, new object[] { cmdIndex, item.Value }, true);
            }

            KbusCommandExecutor.Exec(this.Communication, 0x0F, cmd, new object[] { 0xffff, "" }, true);

            if (cmd == "WriteLoggerTag") _model.LoggerTagsList = list;
            if (cmd == "WriteLoggerAnnotation") _model.LoggerAnnotationsList = list;
        }

        public void LoggerSetFilter(int currLoggerTagIndex, LoggerTypes measType, DateTime startDateTime, DateTime endDateTime)
        {
            // Sends tag index, measurement type as an int and both dates in one LoggerFilterSet
            // command.
            KbusCommandExecutor.Exec(
                this.Communication,
                0x0F, "LoggerFilterSet",
                new object[]
                {
                    currLoggerTagIndex,
                    (int)measType,
                    startDateTime,
                    endDateTime
                }, true);
        }

        public void LoggerDeleteAll()
        {
            // Uses the same fixed four-byte parameter as MemoLogDeleteAll.
            KbusCommandExecutor.Exec(
                this.Communication,
                0x0F, "LoggerDeleteAll", new byte[]
                {
                    0x55,
                    0xAA,
                    0x03,
                    0x00
                }, true);
        }

        public KbusCommandResult LoggerGetFilterStatus()
        {
            // Returns the reply unparsed; the caller reads the filter state from it.
            return KbusCommandExecutor.Exec(this.Communication, 0x0F, "LoggerFilterState");
        }

        public void LoggerDeleteFiltered()
        {
            // Sends a fixed two-byte parameter, the first two bytes of the delete-all sequence.
            KbusCommandExecutor.Exec(
                this.Communication,
                0x0F, "LoggerDeleteFiltered", new byte[]
                        {
                            0x55,
                            0xAA,
                        }, true);
        }

        public KbusCommandResult LoggerGetSensorHistory(int sensorHistoryIndex)
        {
            // The index is sent as two bytes via ByteArrayConverter, and the raw result is
            // returned for the caller to parse; the annotation and tag readers below work the same
            // way.
            return KbusCommandExecutor.Exec(this.Communication, 0x0f, "Sensorhistory", Landezo.DeviceCommunication.ByteArrayConverter.GetBytes(sensorHistoryIndex, 2), false);
        }

        public KbusCommandResult LoggerGetAnnotation(int annotationIndex)
        {
            return KbusCommandExecutor.Exec(this.Communication, 0x0F, "ReadLoggerAnnotation", Landezo.DeviceCommunication.ByteArrayConverter.GetBytes(annotationIndex, 2), false);
        }

        public KbusCommandResult LoggerGetTag(int loggerTagIndex)
        {
            return KbusCommandExecutor.Exec(this.Communication, 0x0F, "ReadLoggerTag", Landezo.DeviceCommunication.ByteArrayConverter.GetBytes(loggerTagIndex, 2), false);
        }

        public LogEntry[] LoggerGetEntries(int index, int loggerTagIndex)
        {
            // Fetches one block of log entries starting at index+1: 2 per request with
            // LoggerRetrieveFiltered1.5.0 on 907 firmware 10500 and up, otherwise 7 with
            // LoggerRetrieveFiltered. Example: index 14 on older firmware asks for entries 15 to
            // 21. The array has one slot per requested entry, and slots for empty entries stay
            // null.
            int maxLogEntries = 0;
            string CommandName = "";
            if (Landezo.Models.DeviceModel.Instance.FirmwareVersionNumber >= 10500 && Landezo.Models.DeviceModel.Instance.Is907)
            {
                maxLogEntries = 2;
                CommandName = "LoggerRetrieveFiltered1.5.0";
            }
            else
            {
                maxLogEntries = 7;
                CommandName = "LoggerRetrieveFiltered";
            }

            LogEntry[] entries = new LogEntry[maxLogEntries];

            var onDevice = new byte[4];

            var firstEntry = (ushort)(index) + 1;
            Trace.WriteLine(string.Format("Retrieved from '{0}' to '{1}' ", firstEntry, firstEntry + maxLogEntries - 1));

            // firstEntry is an int, so its four bytes are copied first and the ushort count then
            // overwrites bytes 2 and 3. On a little-endian machine the buffer holds the low 16
            // bits of the first entry followed by the count.
            BitConverter.GetBytes(firstEntry).CopyTo(onDevice, 0);
            BitConverter.GetBytes((ushort)maxLogEntries).CopyTo(onDevice, 2);

            byte[] data = KbusCommandExecutor.ExecRaw(this.Communication, 0x0f, CommandName, onDevice, false);

            // The entry length is known only after the first non-empty entry is parsed. Before
            // that, the bound check compares 0 with data.Length and passes for any non-empty
            // reply.
            int lengthOfOneLogEntry = 0; 
            for (int i = 0; i < maxLogEntries; ++i)
            {
                if (data == null)
                {
                    Debug.WriteLine("data==null");
                    break;
                }
                if (!(lengthOfOneLogEntry * i < data.Length))
                {
                    Debug.WriteLine(string.Format("lengthOfOneMsSensor * i ({0}) < data.length ({1})",
                        lengthOfOneLogEntry * i,
                        data.Length));
                    break;
                }

                // LogEntry parses entry i from the raw reply. An empty entry is skipped without
                // updating the entry length.
                LogEntry logEntry = new LogEntry(CommandName, data, i, loggerTagIndex);

                if (logEntry.IsEmpty)
                {
                    continue;
                }
                else
                {
                    entries[i] = logEntry;
                    lengthOfOneLogEntry = logEntry.EntryByteLength;
                }
            }

            return entries;
        }

        /// <summary>
        /// Does nothing for this device type.
        /// </summary>
        public void InitializeModel()
        {
        }

        public void InitializeDeviceType()
        {
        }

        public Member AddMember(DeviceMemberInfo memberInfo, uint nodeAddr)
        {
            // Always returns null; the member methods below likewise return null or 0, or do
            // nothing.
            return null;
        }

        public Member GetMemberConfiguration(int instance)
        {
            return null;
        }

        public void RemoveMember(int instance)
        {
        }

        public void RemoveAllMembers()
        {
        }

        public int MemberCountByClassId(uint classId)
        {
            return 0;
        }

        public DeviceComposition GetDeviceComposition()
        {
            return null;
        }

        public bool ExportConfiguration(ParameterReport.DocType docType)
        {
            // Always returns false; export and the file-based read and write below perform no
            // work.
            return false;
        }

        public bool ReadConfiguration(string filePath)
        {
            return false;
        }

        public bool WriteConfiguration(string filePath)
        {
            return false;
        }

        /// <summary>
        /// Does nothing for this device type, like the two methods that follow.
        /// </summary>
        public void CopyParset(ParameterSet sourceSet, ParameterSet targetSet)
        {
        }

        public void ChangeFirmwareVersion(string targetFwVersion, string modelVersion)
        {
        }

        public void NewDevice(DeviceType selectedDeviceType, string modelVersion, string fwVersion)
        {
        }
    }
}
