/*
 * Drives a measuring instrument over a text-command link and mirrors everything it learns into the
 * shared DeviceModel singleton. ReadMasterData has to run first. It resets the capability flags,
 * reads firmware, serial number and model ID, picks pH, conductance or oxygen mode from the model
 * name, and builds the configuration whose items it then watches. Update then polls messages, the
 * temperature unit, the clock, sensor faults and calibration values, and ends by rebuilding the
 * measurement collection. LoggerGetEntries parses the fixed-width text log into LogEntry records.
 * ReadConfiguration and WriteConfiguration turn configuration items into "R" and "W" prefixed
 * commands, applying unit and format conversions.
 */
using System.Diagnostics;

using System;
using System.Globalization;
using System.Linq;
using Landezo.DeviceCommunication;
using Landezo.Models;
using Landezo.Types;
using Landezo.Utils;
using Landezo.BindingConverter;
using System.Collections.Generic;
using System.ComponentModel;
using Landezo.ViewModel;
using UnitCodes = Landezo.Types.MeasValueTypes.UnitCodes;

namespace Landezo.Devices
{
    /// <summary>
    /// Implements IMeasurementDevice for one device family. Communication and IsActive are kept
    /// through the base class's GetValue and SetValue, and every other result is written into the
    /// shared DeviceModel instead of into fields of this class.
    /// </summary>
    class PortamessMeasurementDevice : ViewModelBase, IMeasurementDevice
    {
        #region Members
        /// <summary>
        /// All reads and writes go to this singleton, so other parts of the program see the results
        /// through its properties rather than through return values.
        /// </summary>
        readonly DeviceModel _model = DeviceModel.Instance;
        /// <summary>
        /// The temperature unit code seen on the last Update; it starts at 0, which Update treats
        /// as Celsius.
        /// </summary>
        private int _previousTemperatureUnit = 0;
        #endregion

        #region Createors
        /// <summary>
        /// Nothing is set up here; Communication must be assigned before any command method runs,
        /// because each one sends through Com.
        /// </summary>
        public PortamessMeasurementDevice()
        {
        }
        #endregion


        /// <summary>
        /// Stays null until a transmitter is assigned.
        /// </summary>
        public string Id
        {
            get { return Communication != null ? Communication.Id : null; }
        }
        /// <summary>
        /// Gives "Portamess" until ReadMasterData fills SerialNumber; after that it joins model
        /// name and serial, e.g. name "A" and serial "123" give "A (123)".
        /// </summary>
        public string Name
        {
            get { return string.IsNullOrEmpty(_model.SerialNumber) ? "Portamess" : _model.DeviceModelName + " (" + _model.SerialNumber + ")"; }
        }
        /// <summary>
        /// The transmitter every command goes through; Com below casts it to ComTransmitter.
        /// </summary>
        public ITransmitter Communication
        {
            get { return (ITransmitter)GetValue(); }
            set { SetValue(value); }
        }
        /// <summary>
        /// A transmitter of another type makes this cast throw InvalidCastException as soon as a
        /// command is sent; a null Communication passes through as null.
        /// </summary>
        private ComTransmitter Com
        {
            get { return (ComTransmitter)Communication; }
        }
        /// <summary>
        /// An unset value reads as false instead of failing the unboxing.
        /// </summary>
        public bool IsActive
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }
        /// <summary>
        /// Only the model's properties are reinitialised; the transmitter and the configuration
        /// event handlers are not touched here.
        /// </summary>
        public void Reset()
        {
            _model.InitializeProperties();
        }
        /// <summary>
        /// Returns false without sending anything when there is no transmitter or it is not
        /// connected. Otherwise it returns true or throws UnsupportedDeviceException. Update
        /// depends on the Can flags, the placeholder values and the message list set up here, so
        /// this must run first.
        /// </summary>
        public bool ReadMasterData()
        {
            // Both checks come before any model property changes, so a failed call leaves the
            // model as it was.
            if (Communication == null) return false;
            if (!Communication.IsConnected) return false;

            Trace.WriteLine("retrieving master data.");

            // Capabilities are reset to the values for this device family before identity is read,
            // so flags from a previously connected meter do not remain.
            _model.DeviceType = "913";
            _model.FirmwareBuild = "";
            _model.HardwareVersion = "---";
            _model.SensorVendor = "---";
            _model.SensorOrderCode = "---";
            _model.SensorSerial = "---";
            // The sensor-specific fields are set to NaN or -1 rather than left holding values from
            // an earlier device.
            _model.PhMemosensOperationTime = double.NaN;
            _model.PhMemosensSip = -1;
            _model.PhMemosensWastage = double.NaN;
            _model.CondMemosensOperationTime = double.NaN;
            _model.CondMemosensSip = -1;
            _model.CondMemosensCip = -1;
            _model.CondMeasType = -1;
            _model.CanMemosens = false;
            _model.CanTripleLogs = false;
            _model.CanPhSlopeAbsolute = false;
            _model.HasLoggerFilter = false;
            _model.HasFreeCal = false;
            _model.HasDeviceLoggerStatus = false;
            _model.CanFirmwareUpgrade = false;
            // The logger capacity of 100 matches the 100 slots LoggerGetEntries returns and the
            // FilteredItems count from LoggerGetFilterStatus.
            _model.DeviceLoggerSpaceMax = 100;
            _model.IsLogNumberSupported = true;
            _model.HasConfigurationReset = false;
            _model.IsAnalog = true;
            _model.IsConductanceCm = true;

            // Left empty on purpose: aligning with it makes the message list hold nothing until
            // Update reads RSFA.
            List<DeviceMessage> messages = new List<DeviceMessage>();
            // The message list is replaced when another device object owns it; Align with an empty
            // list then clears any messages from the earlier device.
            if (_model.DeviceMessageList.Owner != this)
            {
                _model.DeviceMessageList = new DeviceMessageList() { Owner = this };
            }
            // Runs on every call, including when the list was just recreated.
            _model.DeviceMessageList.Align(messages);

            // Each ExecString call sends one command and returns the reply text; firmware, serial
            // and model ID are read in this order before the ID is checked.
            _model.FirmwareVersion = StringCommandExecutor.ExecString(Com, "RDUV");
            // A two-character version gets a dot after the first character, e.g. "21" becomes
            // "2.1"; other lengths stay as they are.
            _model.FirmwareVersion = _model.FirmwareVersion.Length == 2 ? _model.FirmwareVersion.Insert(1, ".") : _model.FirmwareVersion;
            _model.SerialNumber = StringCommandExecutor.ExecString(Com, "RDUS");
            _model.DeviceModelId = StringCommandExecutor.ExecString(Com, "RDUN");
            // Lookup is expected to give null for an ID not in the table, and the check below
            // relies on that.
            _model.DeviceModelName = PortamessDeviceTypes.Lookup(PortamessDeviceTypes.DeviceModels, _model.DeviceModelId);

            // Only model IDs found in PortamessDeviceTypes.DeviceModels are accepted; any other ID
            // ends the read with UnsupportedDeviceException.
            if (_model.DeviceModelName == null)
            {
                // At this point the model already holds the reset capability flags and the
                // firmware, serial and ID just read.
                throw new UnsupportedDeviceException("unsupported device with model ID: " + _model.DeviceModelId, _model.DeviceModelId);
            }

            //unique reference for InTap
            _model.IsInTap = (_model.DeviceModelId.Equals("InTap 4000"));

            // The operating mode comes from the suffix of the model name.
            _model.IsOperatingModePh = _model.DeviceModelName.EndsWith("pH");
            // A model name can end in at most one of these suffixes, so at most one mode flag is
            // true; a name that ends in none leaves all three false.
            _model.IsOperatingModeCond = _model.DeviceModelName.EndsWith("Cond");
            _model.IsOperatingModeOxy = _model.DeviceModelName.EndsWith("Oxy");

            // pH mode assumes an analog glass electrode.
            if (_model.IsOperatingModePh)
            {
                _model.CanPh = true;
                _model.IsPhSensorGlas = true;
                _model.SensorTypeString = "PH_GLASS_ANALOG";
            }

            if (_model.IsOperatingModeCond)
            {
                _model.CanCond = true;
                _model.SensorTypeString = "COND_ANALOG";

                // Placeholder values with IsPresent false are created here so
                // ReadMeasurementValues can clear IsPresent on the measurement types that are not
                // active without a null check.
                _model.MeasCondConductance = new MeasValue()
                {
                    Name = "CondConductance",
                    IsPresent = false,
                    Unit = MeasValueTypes.UnitCodes.LIA_UNIT_USM,
                    DecimalPoints = 0
                };

                // The salinity placeholder uses the same unit and decimals as the live salinity
                // value built in ReadMeasurementValues.
                _model.MeasCondSalinity = new MeasValue()
                {
                    Name = "CondSalinity",
                    IsPresent = false,
                    Unit = MeasValueTypes.UnitCodes.LIA_UNIT_G_KG,
                    DecimalPoints = 1
                };

                // The TDS placeholder matches the live TDS value except that IsPresent is false.
                _model.MeasCondTds = new MeasValue()
                {
                    Name = "CondTds",
                    IsPresent = false,
                    Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MG_L,
                    DecimalPoints = 0
                };
            }

            // Oxygen mode gets default MeasValue objects instead of named placeholders, which is
            // enough for the IsPresent assignments in ReadMeasurementValues.
            if (_model.IsOperatingModeOxy)
            {
                _model.CanOxy = true;
                _model.SensorTypeString = "OXY_ANALOG";

                // The three oxygen values are created together because each ReadMeasurementValues
                // branch clears IsPresent on the other two.
                _model.MeasOxyConcentration = new MeasValue();
                _model.MeasOxySaturation = new MeasValue();
                _model.MeasOxyAirPressure = new MeasValue();
            }
            
            // configuration

            _model.Configuration = _model.PortamessConfiguration = new Configuration.PortamessConfiguration(_model.DeviceModelName);
            // Changes to each configuration item mark the configuration as modified; see
            // ConfigPropertyChanged.
            foreach (var cfgItem in _model.Configuration)
            {
                // A new configuration object is built on each call, so the handler is attached to
                // the items of the new object.
                cfgItem.Value.PropertyChanged += ConfigPropertyChanged;
            }

            // Cleared once a supported model ID has been accepted.
            _model.IsOperatingModeNothing = false;

            // Set to the same 100 as DeviceLoggerSpaceMax.
            _model.DeviceLoggerSpaceUsed = 100;
            

            // Success means identity was read and the ID was recognised; capability reads
            // themselves do not report errors here.
            return true;
        }

        /// <summary>
        /// Polls status and readings in a fixed order: messages, temperature unit, device clock,
        /// per-mode fault and calibration values, and finally the measurement values. It returns
        /// true unless a command throws. The Can flags set by ReadMasterData decide which commands
        /// are sent.
        /// </summary>
        public bool Update()
        {


            List<DeviceMessage> messages = new List<DeviceMessage>();
            // An empty RSFA reply means no message. A reply that is not an integer also adds none,
            // and the Align below then clears any earlier message.
            string msg = StringCommandExecutor.ExecString(Com, "RSFA");
            if (!string.IsNullOrEmpty(msg)) 
            {
                int msgCode;
                if (int.TryParse(msg, out msgCode)) 
                {
                    // A null model ID gives an empty prefix, so code 12 would become "_12".
                    string prefix = _model.DeviceModelId ?? "";
                    // Some model IDs share message names with other families, so the prefix is
                    // mapped before it is joined to the code, e.g. "1140" with code 12 gives
                    // "913PH_12".
                    if (prefix.Equals("1140")) prefix = "913PH";
                    if (prefix.Equals("265A")) prefix = "913PH";
                    if (prefix.Equals("InTap 4000")) prefix = "913OXY";
                    messages.Add(new DeviceMessage(prefix + "_" + msg, msgCode, true));
                }
            }
            // Aligning with an empty list removes messages that are no longer reported.
            _model.DeviceMessageList.Align(messages);

            // 0 means Celsius and 1 Fahrenheit; any other code leaves both flags false, so neither
            // temperature value is marked present in ReadMeasurementValues.
            int temperatureUnit = StringCommandExecutor.ExecInt(Com, "RPTOA");
            // The unit flags are set on every call, so they never keep a value the model held
            // before.
            _model.IsTemperatureUnitCelsius = temperatureUnit == 0;
            _model.IsTemperatureUnitFahrenheit = temperatureUnit == 1;
            // Only the stored code is updated here; nothing else reacts to the change.
            if (temperatureUnit != _previousTemperatureUnit)
            {
                _previousTemperatureUnit = temperatureUnit;
            }

            // Date and time come as two separate replies and are joined into one DateTime below.
            string date = StringCommandExecutor.ExecString(Com, "RSCPD");
            string time = StringCommandExecutor.ExecString(Com, "RSCPT");
            // The device clock is read once and used as the adjustment time for every enabled mode
            // below.
            DateTime deviceTime = StringCommandExecutor.PortamessDateTimeToDateTime(date, time);

            // These three variables are shared by the pH and oxygen blocks; each block fills them
            // with its own commands before using them.
            int zs, tr, tc;
            if (_model.CanPh)
            {
                // Each reply is an integer fault code; e.g. 1 from RSEZS and 4 from RSETR combine
                // to 5.
                zs = StringCommandExecutor.ExecInt(Com, "RSEZS");
                tr = StringCommandExecutor.ExecInt(Com, "RSETR");
                tc = StringCommandExecutor.ExecInt(Com, "RSETC");
                // The three fault readings are ORed into one SensoFace value, so each is expected
                // to carry a separate bit.
                int faults = zs | tr | tc;

                // When both CanPh and CanOxy are true, the oxygen block runs later and its
                // SensoFace value replaces this one.
                _model.SensoFace = (PortavoDeviceTypes.SensoFace)faults;
                _model.PhJustageTime = deviceTime;

                // RVZA and RVSA are the same commands the oxygen block uses for zero and slope;
                // the mode decides which model properties receive them.
                _model.PhZero = StringCommandExecutor.ExecFloat(Com, "RVZA");
                _model.PhSlopePercentage = StringCommandExecutor.ExecFloat(Com, "RVSA");
            }

            if (_model.CanCond)
            {
                _model.CondJustageTime = deviceTime;
                // Conductance mode reads only the cell constant; it sets no SensoFace value.
                _model.CondCellConstant = StringCommandExecutor.ExecFloat(Com, "RPCAC");
            }

            if (_model.CanOxy)
            {
                // Oxygen mode uses RSECZ and RSECS in place of the pH commands RSEZS and RSETR.
                zs = StringCommandExecutor.ExecInt(Com, "RSECZ");
                tr = StringCommandExecutor.ExecInt(Com, "RSECS");
                // The InTap model is not asked for RSETC or RSERG; those terms count as 0 in the
                // combined fault value.
                tc = _model.IsInTap ? 0 : StringCommandExecutor.ExecInt(Com, "RSETC");
                int rg = _model.IsInTap ? 0 : StringCommandExecutor.ExecInt(Com, "RSERG");
                // For InTap only the first two terms can be non-zero, e.g. 2 | 8 | 0 | 0 = 10.
                int faults = zs | tr | tc | rg;

                _model.SensoFace = (PortavoDeviceTypes.SensoFace)faults;
                _model.OxyJustageTime = deviceTime;
                // As in the pH block, zero and slope come from RVZA and RVSA.
                _model.OxyZero = StringCommandExecutor.ExecFloat(Com, "RVZA");
                _model.OxySlope = StringCommandExecutor.ExecFloat(Com, "RVSA");
            }

            // Runs last so the temperature unit flags set above are already current when the
            // temperature values are built.
            ReadMeasurementValues();

            return true;
        }

        /// <summary>
        /// Builds a new collection on every call and assigns it only at the end, so the model never
        /// holds a half-filled set. The order is pH, conductance, oxygen, then both temperatures.
        /// The IsPresent assignments on the conductance and oxygen values that are not active
        /// depend on the objects created in ReadMasterData.
        /// </summary>
        private void ReadMeasurementValues()
        {
            MtObservableCollection<MeasValue> coll = new MtObservableCollection<MeasValue>();

            if (_model.CanPh)
            {
                // RV0 gives the pH reading as it is, with two decimals.
                _model.MeasPhPh = new MeasValue()
                {
                    Name = "PhPh",
                    IsPresent = true,
                    Value = StringCommandExecutor.ExecFloat(Com, "RV0"),
                    Unit = MeasValueTypes.UnitCodes.LIA_UNIT_PH,
                    DecimalPoints = 2
                };
                coll.Add(_model.MeasPhPh);

                // The reply is multiplied by 1000 to match the MV unit, e.g. 0.125 becomes 125.
                _model.MeasPhVoltage = new MeasValue()
                {
                    Name = "PhVoltage",
                    IsPresent = true,
                    Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MV,
                    Value = StringCommandExecutor.ExecFloat(Com, "RV1") * 1000,
                    DecimalPoints = 0
                };
                coll.Add(_model.MeasPhVoltage);
            }

            if (_model.CanCond)
            {
                // RPOMA selects one conductance output: 0 conductance, 1 salinity, 2 TDS; any
                // other value adds no conductance reading.
                _model.CondMeasType = StringCommandExecutor.ExecInt(Com, "RPOMA");

                //01 conduvtivity
                if (_model.CondMeasType == 0)
                {
                    // The factor 1,000,000 turns the reply into the US_CM unit, e.g. 0.0015
                    // becomes 1500. The placeholder from ReadMasterData used USM with no decimals.
                    _model.MeasCondConductance = new MeasValue()
                    {
                        Name = "CondConductance",
                        IsPresent = true,
                        Unit = MeasValueTypes.UnitCodes.LIA_UNIT_US_CM,
                        DecimalPoints = 1,
                        Value = StringCommandExecutor.ExecFloat(Com, "RV3") * 1000000
                    };

                    // These objects exist only if ReadMasterData ran in conductance mode;
                    // otherwise the property access would fail.
                    _model.MeasCondSalinity.IsPresent = false;
                    _model.MeasCondTds.IsPresent = false;

                    coll.Add(_model.MeasCondConductance);
                }

                //02 salinity
                if (_model.CondMeasType == 1)
                {
                    // Salinity is taken from RVSAL without scaling.
                    _model.MeasCondSalinity = new MeasValue()
                    {
                        Name = "CondSalinity",
                        IsPresent = true,
                        Unit = MeasValueTypes.UnitCodes.LIA_UNIT_G_KG,
                        DecimalPoints = 1,
                        Value = StringCommandExecutor.ExecFloat(Com, "RVSAL")
                    };

                    _model.MeasCondConductance.IsPresent = false;
                    _model.MeasCondTds.IsPresent = false;

                    coll.Add(_model.MeasCondSalinity);
                }

                //03 TDS
                if (_model.CondMeasType == 2)
                {
                    // TDS is taken from RVTDS without scaling.
                    _model.MeasCondTds = new MeasValue()
                    {
                        Name = "CondTds",
                        IsPresent = true,
                        Unit = Types.MeasValueTypes.UnitCodes.LIA_UNIT_MG_L,
                        DecimalPoints = 0,
                        Value = StringCommandExecutor.ExecFloat(Com, "RVTDS")
                    };

                    _model.MeasCondConductance.IsPresent = false;
                    _model.MeasCondSalinity.IsPresent = false;

                    coll.Add(_model.MeasCondTds);
                }
            }

            if (_model.CanOxy)
            {
                // RPOMA selects the oxygen output and its decimal places; the readings for the
                // other outputs are marked not present.
                _model.OxyMeasType = StringCommandExecutor.ExecInt(Com, "RPOMA");

                //00 mg/l, 01 mg/l, 02 mg/l
                if ((_model.OxyMeasType == 0) || (_model.OxyMeasType == 1) || (_model.OxyMeasType == 2))
                {
                    // Type 0 shows one decimal, and types 1 and 2 show two.
                    _model.MeasOxyConcentration = new MeasValue()
                    {
                        Name = "OxyConcentration",
                        IsPresent = true,
                        Value = StringCommandExecutor.ExecFloat(Com, "RV4"),
                        Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MG_L,
                        DecimalPoints = _model.OxyMeasType == 0 ? 1 : 2
                    };

                    _model.MeasOxySaturation.IsPresent = false;
                    _model.MeasOxyAirPressure.IsPresent = false;

                    coll.Add(_model.MeasOxyConcentration);
                }

                //03 %, 04 %
                if ((_model.OxyMeasType == 3) || (_model.OxyMeasType == 4))
                {
                    // Type 3 shows whole percent, and type 4 shows one decimal.
                    _model.MeasOxySaturation = new MeasValue()
                    {
                        Name = "OxySaturation",
                        IsPresent = true,
                        Value = StringCommandExecutor.ExecFloat(Com, "RV7"),
                        Unit = MeasValueTypes.UnitCodes.LIA_UNIT_PERCENT,
                        DecimalPoints = _model.OxyMeasType == 3 ? 0 : 1
                    };

                    // In saturation mode the air pressure from RVP is read as well, in mbar with
                    // no decimals.
                    _model.MeasOxyAirPressure = new MeasValue()
                    {
                        Name = "OxyAirPressure",
                        IsPresent = true,
                        Value = StringCommandExecutor.ExecFloat(Com, "RVP"),
                        Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MBAR,
                        DecimalPoints = 0
                    };

                    // Only the concentration is cleared here, because saturation and air pressure
                    // are both present in this mode.
                    _model.MeasOxyConcentration.IsPresent = false;

                    // Air pressure is added to the collection before saturation.
                    coll.Add(_model.MeasOxyAirPressure);
                    coll.Add(_model.MeasOxySaturation);
                }

                //05 ppm, 06 ppm, 07 ppm
                if ((_model.OxyMeasType == 5) || (_model.OxyMeasType == 6) || (_model.OxyMeasType == 7))
                {
                    // The ppm value is created without DecimalPoints; the switch below sets them.
                    _model.MeasOxyConcentration = new MeasValue()
                    {
                        Name = "OxyConcentration",
                        IsPresent = true,
                        Value = StringCommandExecutor.ExecFloat(Com, "RV4"),
                        Unit = MeasValueTypes.UnitCodes.LIA_UNIT_PPM,
                    };
                    // Types 5, 6 and 7 give 1, 2 and 3 decimals.
                    switch (_model.OxyMeasType)
                    {
                        case 5:
                            _model.MeasOxyConcentration.DecimalPoints = 1;
                            break;
                        case 6:
                            _model.MeasOxyConcentration.DecimalPoints = 2;
                            break;
                        case 7:
                            _model.MeasOxyConcentration.DecimalPoints = 3;
                            break;
                    }
                    _model.MeasOxySaturation.IsPresent = false;
                    _model.MeasOxyAirPressure.IsPresent = false;

                    coll.Add(_model.MeasOxyConcentration);
                }

                //08 ppb
                if ((_model.OxyMeasType == 8))
                {
                    // Type 8 is the only ppb output and shows whole numbers.
                    _model.MeasOxyConcentration = new MeasValue()
                    {
                        Name = "OxyConcentration",
                        IsPresent = true,
                        Value = StringCommandExecutor.ExecFloat(Com, "RV4"),
                        Unit = MeasValueTypes.UnitCodes.LIA_UNIT_PPB,
                        DecimalPoints = 0
                    };

                    _model.MeasOxySaturation.IsPresent = false;
                    _model.MeasOxyAirPressure.IsPresent = false;

                    coll.Add(_model.MeasOxyConcentration);
                }
            }

            //celsius
            _model.MeasTemperatureCelsius = new MeasValue
            {
                Name = "TemperatureCelsius",
                IsPresent = _model.IsTemperatureUnitCelsius,
                Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C,
                Value = StringCommandExecutor.ExecFloat(Com, "RV2"),
                DecimalPoints = 1
            };
            // The Celsius value is added even when the unit flag marks it not present.
            coll.Add(_model.MeasTemperatureCelsius);

            //fahrenheit
            _model.MeasTemperatureFahrenheit = new MeasValue
            {
                Name = "TemperatureFahrenheit",
                IsPresent = _model.IsTemperatureUnitFahrenheit,
                Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_F,
                Value = StringCommandExecutor.ExecFloat(Com, "RV2"),
                DecimalPoints = 1
            };
            // Both temperature entries take the same RV2 reply without conversion; only IsPresent,
            // taken from the unit flags set in Update, differs between them, and both are added
            // whatever the unit.
            coll.Add(_model.MeasTemperatureFahrenheit);

            // Replacing the whole collection at once means a reader never sees the values of two
            // different polls mixed.
            _model.MeasValueCollection = coll;
        }

        /// <summary>
        /// No bootloader identity is read for this device, so callers get null.
        /// </summary>
        public byte[] GetBootloaderIdent()
        {
            return null;
        }

        /// <summary>
        /// Reads the whole log with one RC~R command and returns a 100-slot array in the order the
        /// lines arrive. The MeasType value and the slot a reading goes into depend on the active
        /// mode and on the unit text in the line. The RPINP setting is changed for the download and
        /// put back afterwards.
        /// </summary>
        public LogEntry[] LoggerGetEntries(int index, int amount, int currLoggerTagIndex)
        {
            // The current RPINP value is read first so it can be written back after the download.
            int loginp = StringCommandExecutor.ExecInt(Com, "RPINP");
            //when not, then receiving only works for one log.
            StringCommandExecutor.ExecString(Com, "WPINP 1");

            // The whole log arrives as one string with newline-separated lines.
            string logValues = StringCommandExecutor.ExecString(Com, "RC~R");
            
            int j = 0;
            // The array always has 100 slots; the loop writes entries[j] with no bound, so a reply
            // with more than 100 accepted lines would throw IndexOutOfRangeException. Slots past
            // the last parsed line stay null, and j also advances for lines that match no
            // measurement branch, leaving null gaps.
            LogEntry[] entries = new LogEntry[100];
            // Each line is fixed-width: columns 0 to 4 hold the record number, 5 to 15 the value
            // with unit, 16 to 23 the temperature, 24 to 32 the date, 33 the AM/PM marker, and 34
            // onward the time. A carriage return left by the newline split is removed by the Trim
            // on the time field.
            foreach (string str in logValues.Split('\n'))
            {

                //skip empty lines or strings
                if (string.IsNullOrEmpty(str)) continue;

                // Lines shorter than 38 characters cannot hold every fixed-width column that
                // follows, and Substring would throw on them, so they are skipped.
                if (str.Length < 38) continue;

                //number
                string no = str.Substring(0, 5).Trim();

                //value and unit
                string vl = str.Substring(5, 11).Trim();
                //temperature
                var te = str.Substring(16, 8);
                te = te.Trim();

                //date
                string da = str.Substring(24, 9) ;
                da = da.Trim();

                // One character that is empty after trimming when the device uses the German
                // format.
                string am = str.Substring(33, 1).Trim();

                string th = str.Substring(34);
                th = th.Trim();


                // "#" and spaces are removed so the unit suffix follows the number directly, e.g.
                // "7.01 pH" becomes "7.01pH" before the suffix tests.
                vl = vl.Replace("#","").Trim();
                vl = vl.Replace(" ", "").Trim();

               
                

                // TryParse sets its out value to DateTime.MinValue on failure, so a part that
                // fails to parse adds zero ticks to the timestamp.
                DateTime d = new DateTime();
                DateTime t = new DateTime();

                // A non-empty marker at column 33 means the device writes US dates with a 12-hour
                // clock; "p" becomes " PM" and anything else " AM" so the en-US parse gets the
                // right hour.
                if (am.Length>0) //US Date
                {
                    DateTime.TryParse(da, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), DateTimeStyles.None, out d);

                    // E.g. "08:15" with marker "p" becomes "08:15 PM" and parses as 20:15.
                    th = (am=="p")? th + " PM" : th + " AM";                                
                    DateTime.TryParse(th, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), DateTimeStyles.NoCurrentDateDefault, out t);
                }
                else //German Date
                {
                    // German format uses the de-DE culture for both date and time, with no AM/PM
                    // handling.
                    DateTime.TryParse(da, CultureInfo.GetCultureInfoByIetfLanguageTag("de-DE"), DateTimeStyles.None, out d);

                    DateTime.TryParse(th, CultureInfo.GetCultureInfoByIetfLanguageTag("de-DE"), DateTimeStyles.NoCurrentDateDefault, out t);
                }

                // The date and time-of-day parse separately into d and t; t carries only a time
                // span because NoCurrentDateDefault gives it the year-1 date, so adding the ticks
                // joins them. If both parses fail the sum equals DateTime.MinValue and the line is
                // dropped below.
                DateTime timestamp = new DateTime(d.Ticks + t.Ticks);
                //skip filtering
                if (timestamp == DateTime.MinValue) continue;



                // Marker characters around the record number are removed before parsing; if
                // parsing still fails logno stays 0.
                no = no.Replace("S", "");
                no = no.Replace("*", "");
                no = no.Replace("#", "");
                no = no.Replace("-", "");
                no = no.Replace("!", "");
                // The record number is parsed with en-US rules after the markers are stripped.
                int logno = 0;
                int.TryParse(no, NumberStyles.Number, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out logno);

                // val holds the main reading, value the millivolt reading and temp the
                // temperature; only the matching suffix fills each one.
                double value = double.NaN;
                double temp = double.NaN;
                double val = double.NaN;

                // Stays DEG_C on every path.
                UnitCodes tempUnit = UnitCodes.LIA_UNIT_DEG_C;

                //ph
                if (vl.EndsWith("pH"))
                {
                    // The suffix tests below are separate ifs, not else-ifs; once a branch strips
                    // its suffix, later tests see the shorter string, so a line normally matches
                    // only one of them.
                    vl = vl.Replace("pH", "");                                        
                    double.TryParse(vl, NumberStyles.Float, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out val);
                }
                //do
                if (vl.EndsWith("mg/l"))
                {
                    // Oxygen concentration in mg/l is parsed without scaling; in conductance mode
                    // the same suffix is used for TDS.
                    vl = vl.Replace("mg/l", "");                    
                    double.TryParse(vl, NumberStyles.Float, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out val);
                }
                // ppm and % readings are taken as they are.
                if (vl.EndsWith("ppm"))
                {
                    vl = vl.Replace("ppm", "");
                    double.TryParse(vl, NumberStyles.Float, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out val);
                }
                if (vl.EndsWith("%"))
                {
                    vl = vl.Replace("%", "");
                    double.TryParse(vl, NumberStyles.Float, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out val);
                }
                //cond
                if (vl.EndsWith("uS"))
                {
                    // uS readings are taken as they are.
                    vl = vl.Replace("uS", "");
                    double.TryParse(vl, NumberStyles.Float, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out val);
                }
                if (vl.EndsWith("mS"))
                {
                    vl = vl.Replace("mS", "");
                    double.TryParse(vl, NumberStyles.Float, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out val);
                    // Values logged in mS are scaled to uS so every conductance entry shares one
                    // unit, e.g. "1.25mS" becomes 1250.
                    val *= 1000;
                }
                //sal
                if (vl.EndsWith("SA"))
                {
                    // Salinity lines end in "SA" and keep their value unscaled.
                    vl = vl.Replace("SA", "");
                    double.TryParse(vl, NumberStyles.Float, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out val);
                }
                //orp
                if (vl.EndsWith("mV"))
                {
                    vl = vl.Replace("mV", "");
                    // mV goes into value, not val, and is placed in the PhVoltage slot of a pH
                    // entry; val and value start as NaN, so a missing field stays NaN.
                    double.TryParse(vl, NumberStyles.Float, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out value);
                }


                //temp
                if (te.EndsWith("oC"))
                {
                    // Celsius temperatures are parsed directly; a temperature field with neither
                    // suffix leaves temp as NaN.
                    te = te.Replace("oC", "");
                    double.TryParse(te, NumberStyles.Float, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out temp);
                }
                //temp
                if (te.EndsWith("oF"))
                {
                    tempUnit = UnitCodes.LIA_UNIT_DEG_C;
                    te = te.Replace("oF", "");
                    double.TryParse(te, NumberStyles.Float, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out temp) ;                    
                    // Fahrenheit log temperatures go through UnitConverter with the "1002,1001"
                    // argument, the same one ReadConfiguration uses for PTMMV when the unit
                    // setting is "1", so tempUnit is DEG_C.
                    temp = (double)new UnitConverter().Convert(temp, temp.GetType(),
                        "1002,1001",
                        CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"));
                    
                }

                // A pH entry always fills all three slots in the order pH, mV, temperature.
                // Because a line carries only one unit suffix, one of val and value is normally
                // NaN.
                if (_model.CanPh)
                {
                    entries[j] = new LogEntry
                    {
                        LogNumber = logno,
                        TimeStamp = timestamp,
                        SensoFace = PortavoDeviceTypes.SensoFace.Off,
                        DeviceErrorFlag = -1,
                        MeasType = 2,
                        MeasValues = new MeasValue[]
                            {
                                new MeasValue
                                {
                                    // These decimals match the live pH and voltage values in
                                    // ReadMeasurementValues.
                                    DecimalPoints = 2,
                                    IsPresent = true,
                                    Value = val,
                                    Unit = UnitCodes.LIA_UNIT_PH,
                                    Name = "PhPh"
                                },
                                new MeasValue
                                {
                                    DecimalPoints = 0,
                                    IsPresent = true,
                                    Value = value,
                                    Unit = UnitCodes.LIA_UNIT_MV,
                                    Name = "PhVoltage"
                                },
                                new MeasValue
                                {
                                    DecimalPoints = 0,
                                    IsPresent = true,
                                    Value = temp, //always Celsius
                                    Unit = tempUnit,
                                    Name = "TemperatureCelsius"
                                }
                            }
                    };
                }

                // Oxygen entries put the reading in slot 0 and leave slot 1 null.
                if (_model.CanOxy)
                {
                    // The branches test the raw line with Contains, so when a line matches more
                    // than one, the last matching branch decides entries[j].
                    if (str.Contains("mg/l"))
                    {
                        // mg/l and ppm both use MeasType 4; saturation uses 5.
                        entries[j] = new LogEntry
                        {
                            LogNumber = logno,
                            TimeStamp = timestamp,
                            SensoFace = PortavoDeviceTypes.SensoFace.Off,
                            DeviceErrorFlag = -1,
                            MeasType = 4,
                            MeasValues = new MeasValue[]
                            {
                                new MeasValue
                                {
                                    DecimalPoints = 1,
                                    IsPresent = true,
                                    Value = val,
                                    Unit = UnitCodes.LIA_UNIT_MG_L,
                                    Name = "OxyConcentration"
                                },
                                null,
                                new MeasValue
                                {
                                    DecimalPoints = 0,
                                    IsPresent = true,
                                    Value = temp,
                                    Unit = tempUnit,
                                    Name = "TemperatureCelsius"
                                }
                            }
                        };
                    }
                    // Saturation entries keep one decimal, unlike the live value's 0 or 1
                    // depending on the output type.
                    if (str.Contains("%"))
                    {
                        entries[j] = new LogEntry
                        {
                            LogNumber = logno,
                            TimeStamp = timestamp,
                            SensoFace = PortavoDeviceTypes.SensoFace.Off,
                            DeviceErrorFlag = -1,
                            MeasType = 5,
                            MeasValues = new MeasValue[]
                            {
                                new MeasValue
                                {
                                    DecimalPoints = 1,
                                    IsPresent = true,
                                    Value = val,
                                    Unit = UnitCodes.LIA_UNIT_PERCENT,
                                    Name = "OxySaturation"
                                },
                                null,
                                new MeasValue
                                {
                                    DecimalPoints = 0,
                                    IsPresent = true,
                                    Value = temp,
                                    Unit = tempUnit,
                                    Name = "TemperatureCelsius"
                                }
                            }
                        };
                    }
                    // The ppm entry keeps one decimal whatever the device's ppm type.
                    if (str.Contains("ppm"))
                    {
                        entries[j] = new LogEntry
                        {
                            LogNumber = logno,
                            TimeStamp = timestamp,
                            SensoFace = PortavoDeviceTypes.SensoFace.Off,
                            DeviceErrorFlag = -1,
                            MeasType = 4,
                            MeasValues = new MeasValue[]
                            {
                                new MeasValue
                                {
                                    DecimalPoints = 1,
                                    IsPresent = true,
                                    Value = val,
                                    Unit = UnitCodes.LIA_UNIT_PPM,
                                    Name = "OxyConcentration"
                                },
                                null,
                                new MeasValue
                                {
                                    DecimalPoints = 0,
                                    IsPresent = true,
                                    Value = temp,
                                    Unit = tempUnit,
                                    Name = "TemperatureCelsius"
                                }
                            }
                        };
                    }
                }

                // Conductance entries use slot 0 for conductance and slot 1 for salinity or TDS;
                // the other slot is null.
                if (_model.CanCond)
                {
                    // Both uS and mS lines land here, and val is already in uS because mS values
                    // were scaled above.
                    if (str.Contains("uS") || str.Contains("mS"))
                    {


                        entries[j] = new LogEntry
                        {
                            LogNumber = logno,
                            TimeStamp = timestamp,
                            SensoFace = PortavoDeviceTypes.SensoFace.Off,
                            DeviceErrorFlag = -1,
                            MeasType = 8,
                            MeasValues = new MeasValue[]
                            {
                                new MeasValue
                                {
                                    DecimalPoints = 1,
                                    IsPresent = true,
                                    Value = val,
                                    Unit = UnitCodes.LIA_UNIT_US_CM,
                                    Name = "CondConductance"
                                },
                                null,
                                new MeasValue
                                {
                                    DecimalPoints = 0,
                                    IsPresent = true,
                                    Value = temp,
                                    Unit = tempUnit,
                                    Name = "TemperatureCelsius"
                                }
                            }
                        };
                    }
                    // Salinity uses MeasType 6 with the reading in slot 1.
                    if (str.Contains("SA"))
                    {
                        entries[j] = new LogEntry
                        {
                            LogNumber = logno,
                            TimeStamp = timestamp,
                            SensoFace = PortavoDeviceTypes.SensoFace.Off,
                            DeviceErrorFlag = -1,
                            MeasType = 6,                               
                            MeasValues = new MeasValue[]
                            {
                                null,
                                new MeasValue
                                {
                                    DecimalPoints = 1,
                                    IsPresent = true,
                                    Value = val,
                                    Unit = UnitCodes.LIA_UNIT_G_KG,
                                    Name = "CondSalinity"
                                },
                                new MeasValue
                                {
                                    DecimalPoints = 0,
                                    IsPresent = true,
                                    Value = temp,
                                    Unit = tempUnit,
                                    Name = "TemperatureCelsius"
                                }
                            }
                        };
                    }
                    // In conductance mode a "mg/l" line is stored as TDS in the second slot, while
                    // the oxygen branch above puts "mg/l" into the first slot as concentration.
                    if (str.Contains("mg/l"))
                    {
                        // TDS uses MeasType 8, the same as conductance, but with the reading in
                        // slot 1.
                        entries[j] = new LogEntry
                        {
                            LogNumber = logno,
                            TimeStamp = timestamp,
                            SensoFace = PortavoDeviceTypes.SensoFace.Off,
                            DeviceErrorFlag = -1,
                            MeasType = 8,
                            MeasValues = new MeasValue[]
                            {
                                null,
                                new MeasValue
                                {
                                    DecimalPoints = 1,
                                    IsPresent = true,
                                    Value = val,
                                    Unit = UnitCodes.LIA_UNIT_MG_L,
                                    Name = "CondTds"
                                },
                                new MeasValue
                                {
                                    DecimalPoints = 0,
                                    IsPresent = true,
                                    Value = temp,
                                    Unit = tempUnit,
                                    Name = "TemperatureCelsius"
                                }
                            }
                        };
                    }


                }

                // Advances for every line that passed the length and timestamp checks, whether or
                // not an entry was stored.
                j++;
            }

            //no sense lazy loading when not receiving all entries in one call
            if (loginp != 1) StringCommandExecutor.ExecString(Com, "WPINP " + loginp);


            // Callers receive null in every slot not filled and must skip those.
            return entries;
        }

        /// <summary>
        /// Accepts a filter but sends nothing to the device.
        /// </summary>
        public void LoggerSetFilter(int currLoggerTagIndex, PortavoDeviceTypes.LoggerTypes measType, DateTime startDateTime, DateTime endDateTime)
        {
        }

        /// <summary>
        /// Returns a fixed result without contacting the device: State 3 and FilteredItems 100, the
        /// same count as the slots LoggerGetEntries returns.
        /// </summary>
        public KbusCommandResult LoggerGetFilterStatus()
        {
            return new KbusCommandResult(false, "")
            {
                {"State",new[]{(byte)3}},
                {"FilteredItems",new[]{(byte)100}}
            };
        }

        /// <summary>
        /// No command is sent.
        /// </summary>
        public void LoggerDeleteFiltered()
        {
        }

        /// <summary>
        /// This device returns null for sensor history.
        /// </summary>
        public KbusCommandResult LoggerGetSensorHistory(int sensorHistoryIndex)
        {
            return null;
        }

        /// <summary>
        /// This device returns null for annotations.
        /// </summary>
        public KbusCommandResult LoggerGetAnnotation(int annotationIndex)
        {
            return null;
        }

        /// <summary>
        /// This device returns null for log tags.
        /// </summary>
        public KbusCommandResult LoggerGetTag(int logTagIndex)
        {
            return null;
        }

        /// <summary>
        /// Sends only WCRCI; the reply is not checked.
        /// </summary>
        public void LoggerDeleteAll()
        {
            StringCommandExecutor.ExecString(Com, "WCRCI");
        }

        /// <summary>
        /// No index list is read for this device.
        /// </summary>
        public IndexList ReadIndexList(string readloggertag)
        {
            return null;
        }

        /// <summary>
        /// Reads every visible configuration item that has a command, sending "R" plus the command
        /// name and converting the reply to the item's ValueType. Some items get special handling,
        /// then the model is marked loaded and not modified. Only CommandException is caught: the
        /// failing item keeps its old value and the loop goes on. IsBusy is held true during the
        /// loop.
        /// </summary>
        public void ReadConfiguration()
        {
            if (_model.Configuration == null) return;

            _model.IsBusy = true;
            foreach (var configItem in _model.Configuration)
            {
                var item = configItem.Value;
                string cmd = item.CommandName;

                Type vtype = item.ValueType;


                // Items with a null command or that are hidden are skipped before any command is
                // sent.
                if ((!item.IsVisible) || (cmd == null)) continue;

                if (string.IsNullOrEmpty(cmd))
                {
                    continue;
                }

                try
                {
                    //the value is read according to the property value type
                    //and not by the commandname introspection.


                    object value;

                    // float, int and everything else (string) are the only three read paths; the
                    // value is boxed, so the Equals tests below compare boxed types.
                    if (vtype == typeof(float))
                    {
                        value = StringCommandExecutor.ExecFloat(Com, "R" + cmd);
                    }
                    else if (vtype == typeof(int))
                    {
                        value = StringCommandExecutor.ExecInt(Com, "R" + cmd);
                    }
                    else
                    {
                        value = StringCommandExecutor.ExecString(Com, "R" + cmd);
                    }

                    // PTCVR touches two other items, CondTempCompFactor and CondTemperatureComp,
                    // which WriteConfigurationItem later checks together.
                    if (item.CommandName.Equals("PTCVR"))
                    {
                        // An "OFF" or "NLF" compensation reply, or a float NaN, sets the
                        // compensation factor to 0.0; any other reply clears the compensation
                        // string, which lets WriteConfigurationItem write the factor.
                        if (value.Equals("OFF") || value.Equals("NLF") || value.Equals(float.NaN))
                            _model.Configuration["CondTempCompFactor"].Value = 0.0;
                        else
                            _model.Configuration["CondTemperatureComp"].Value = "";
                    }

                    if (item.CommandName.Equals("PRCTI"))
                    {
                        // PRCTI is held as HHMM on the device and as minutes here, e.g. 130
                        // becomes 1 h 30 min = 90. This uses the value just read.
                        int hours = (int)value / 100;
                        // The remainder after the hundreds is the minutes part.
                        int minutes = (int)value - hours * 100;
                        value = hours * 60 + minutes;
                    }

                    // A float reply of NaN leaves the item unchanged.
                    if (value.Equals(float.NaN)) continue;

                    // When TemperatureUnit is "1", the stored value is converted with the reverse
                    // of the arguments WriteConfigurationItem uses, so reading a value and writing
                    // it back keeps the device value.
                    if (item.CommandName.Equals("PTMMV"))
                    {
                        if (_model.Configuration["TemperatureUnit"].Value.Equals("1"))
                            value = new UnitConverter().Convert(value, value.GetType(),
                                "1002,1001",
                                CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"));
                    }

                    // Setting Value raises PropertyChanged, which ConfigPropertyChanged filters by
                    // its source.
                    item.Value = value;

                    Trace.WriteLine(cmd + " " + item.Value);
                }
                catch (CommandException ex)
                {
                    Trace.TraceError(ex.Message);
                }
            }



            // Set even if some items failed with CommandException.
            _model.IsConfigurationLoaded = true;
            _model.IsConfigurationModified = false;

            _model.IsBusy = false;

            // The same configuration object is assigned again to both properties; nothing new is
            // built.
            _model.Configuration = _model.PortamessConfiguration = _model.Configuration;
        }

        /// <summary>
        /// Writes each visible item that has a command through WriteConfigurationItem, skipping
        /// DateTime, then clears the modified flag. WriteConfigurationItem has its own skip rules,
        /// so an item reaching it may still not be sent.
        /// </summary>
        public void WriteConfiguration()
        {
            if (_model.Configuration == null) return;

            foreach (var configItem in _model.Configuration)
            {
                var item = configItem.Value;

                // Unlike ReadConfiguration, an empty command name is not filtered here;
                // WriteConfigurationItem returns early for it.
                if ((!item.IsVisible) || (item.CommandName == null)) continue;

                // The clock is set through SetDeviceTime, so the DateTime item is skipped here.
                if (configItem.Key.Equals("DateTime"))
                {
                    continue;
                }

                WriteConfigurationItem(item);
            }

            // The configuration is assigned to itself, with no new object.
            _model.Configuration = _model.Configuration;
            _model.IsConfigurationModified = false;
        }
        /// <summary>
        /// Applies type and unit conversions, then sends "W", the command name, a space and the
        /// value. It returns without sending for hidden items, empty commands, NaN or empty values,
        /// and for dependent items whose controlling setting does not match. The reply is not
        /// checked.
        /// </summary>
        public void WriteConfigurationItem(Configuration.DeviceConfigurationItem item)
        {
            string cmd = item.CommandName;
            object val = item.Value;
            Type vtype = item.ValueType;

            // A null Value would make the Equals calls below throw NullReferenceException.
            if (String.IsNullOrEmpty(cmd) || !item.IsVisible) return;

            if (val.Equals(float.NaN)) return;
            // An empty string is never written; ReadConfiguration uses this to stop
            // CondTemperatureComp from being sent when the factor is in use.
            if (val.Equals("")) return;


            // An int item holding text is parsed with en-US rules; text that does not parse stays
            // a string and is sent as it is.
            if ((vtype == typeof(int)) && (val.GetType() == typeof(string)))
            {
                int integer;

                if (int.TryParse((string)val, NumberStyles.Integer, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out integer))
                {
                    val = integer;
                    item.Value = integer;
                }
            }
            // Only item.Value is converted; val keeps its int value, which gives the same digits
            // when sent. A negative value makes Convert.ToUInt32 throw OverflowException.
            if ((vtype == typeof(uint)) && (val.GetType() == typeof(int)))
            {
                item.Value = Convert.ToUInt32(item.Value);
            }
            if ((vtype == typeof(int)) && (val.GetType() == typeof(string)))
            {
                int integer;

                if (int.TryParse((string)val, NumberStyles.Integer, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out integer))
                {
                    val = integer;
                    item.Value = integer;
                }
            }

            // The unboxing needs item.Value to be an int at this point, which the parsing above
            // makes so for numeric text.
            if (item.CommandName.Equals("PRCTI"))
            {
                // The reverse of the read conversion: minutes become two-digit HHMM, e.g. 90 gives
                // "0130".
                int hours = (int)item.Value / 60;
                int minutes = (int)item.Value - hours * 60;
                // "0#" pads to two digits, e.g. 5 minutes becomes "05".
                val = hours.ToString("0#") + minutes.ToString("0#");
            }

            // With TemperatureUnit "1" the value is converted with "1001,1002", the reverse of
            // what ReadConfiguration uses for PTMMV.
            if (item.CommandName.Equals("PTMMV"))
            {
                if (_model.Configuration["TemperatureUnit"].Value.Equals("1"))
                    val = new UnitConverter().Convert(val, val.GetType(),
                        "1001,1002",
                        CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"));
            }

            // Each logger difference value is written only when the conductance output it belongs
            // to is selected: 0 conductance, 1 salinity, 2 TDS.
            if (item.Equals(_model.Configuration["LoggerDifferenceValueConductance"]))
                if (!_model.Configuration["CondMeasType"].Value.Equals("0")) return;

            // The salinity difference value is sent only in salinity mode, when CondMeasType is
            // "1".
            if (item.Equals(_model.Configuration["LoggerDifferenceValueSalinity"]))
                if (!_model.Configuration["CondMeasType"].Value.Equals("1")) return;

            // The TDS difference value is sent only in TDS mode, when CondMeasType is "2".
            if (item.Equals(_model.Configuration["LoggerDifferenceValueTds"]))
                if (!_model.Configuration["CondMeasType"].Value.Equals("2")) return;

            // The compensation factor is sent only when CondTemperatureComp is empty, the state
            // ReadConfiguration sets when compensation is not OFF or NLF.
            if (item.Equals(_model.Configuration["CondTempCompFactor"]))
                if (!_model.Configuration["CondTemperatureComp"].Value.Equals("")) return;

            // val.ToString() follows the current culture, so a German culture would produce a
            // comma.
            if (vtype == typeof(float))
            {
                // Floats are sent with a dot as decimal separator whatever the local culture.
                val = val.ToString().Replace(",", ".");
            }


            Trace.WriteLine("W" + item.CommandName + " " + val + " " + vtype);

            // The command is built as "W", the command name, a space and the value, e.g. "WPRCTI
            // 0130".
            StringCommandExecutor.ExecString(Com, "W" + item.CommandName + " " + val);


        }
        /// <summary>
        /// Sends nothing; this device has no configuration reset here.
        /// </summary>
        public void ResetConfiguration()
        {
        }

        /// <summary>
        /// Sends nothing for index lists.
        /// </summary>
        public void WriteIndexList(IndexList deleteList, string writeCmd)
        {
        }

        public void SetDeviceTime(DateTime dateTime)
        {
            // RPRTF selects the clock format: 0 writes ddMMyy and 24-hour HHmm, 1 writes MMddyy
            // and a P/A prefix with a 12-hour time. Any other value writes nothing.
            int rpr_tf = StringCommandExecutor.ExecInt(Com, "RPRTF");

            //european
            if (rpr_tf == 0)
            {
                // Day, month and two-digit year, then 24-hour time, e.g. 14:05 is sent as "1405".
                StringCommandExecutor.ExecString(Com, string.Format("WCRTD ") + dateTime.ToString("ddMMyy"));
                StringCommandExecutor.ExecString(Com, string.Format("WCRTT ") + dateTime.ToString("HHmm"));
            }

            //us
            if (rpr_tf == 1)
            {
                StringCommandExecutor.ExecString(Com, string.Format("WCRTD ") + dateTime.ToString("MMddyy"));
                // Hours 12 to 23 give "P", e.g. 14:05 is sent as "P0205".
                string pa = (dateTime.Hour >= 12) ? "P" : "A";
                // "hh" is the 12-hour hour, so 00:30 is sent as "A1230" and 12:30 as "P1230".
                StringCommandExecutor.ExecString(Com, string.Format("WCRTT ") + pa + dateTime.ToString("hhmm"));
            }
        }

        /// <summary>
        /// Attached to every item of the configuration built in ReadMasterData. It marks the model
        /// modified for user-driven changes only, so WriteConfiguration and ReadConfiguration can
        /// rely on IsConfigurationModified meaning unsaved edits.
        /// </summary>
        void ConfigPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Configuration.DeviceConfigurationItem item = sender as Configuration.DeviceConfigurationItem;

            // Events from senders that are not configuration items are ignored.
            if (item == null) return;

            // Only changes from these named sources set the modified flag; values set while
            // reading from the device do not.
            if (item.PropertyChangedSource == "_InvokeMethodFast" ||
                item.PropertyChangedSource == "BufferSetBt_Click" ||
                item.PropertyChangedSource == "ReadConfigurationFromFile"
                )
            {
                _model.IsConfigurationModified = true;
            }
        }
    }
}
