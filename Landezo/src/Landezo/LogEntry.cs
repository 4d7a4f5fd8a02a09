/*
 * Decodes one fixed-size record of a device log read-out into typed properties. The constructor
 * copies the record's bytes out of the response buffer by index and passes them with the command
 * to KbusCommandExecutor.BuildKbusCommandResult. It then reads named fields from the resulting
 * KbusCommandResult. The record length, the annotation form, channel swapping and whether a second
 * sensor is read all depend on the firmware number and Is907 flag of the DeviceModel singleton, so
 * that model must describe the connected device before entries are built.
 * GenerateMeasValuesFromResult maps each sensor's logger measurement type to up to three named
 * values, each tagged with a unit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Landezo.DeviceCommunication;
using Landezo.Models;
using Landezo.Types;

namespace Landezo
{
    /// <summary>
    /// One log record: number, timestamps, annotation, and for up to two sensors the measurement
    /// values, status face and history index. It is either created blank by the parameterless
    /// constructor or decoded from a device response.
    /// </summary>
    public class LogEntry
    {
        #region Fields

        /// <summary>
        /// Field map of the decoded record. Every later read, including those in
        /// GenerateMeasValuesFromResult, looks values up here by key, so it must be assigned before
        /// that helper runs. The parameterless constructor leaves it null.
        /// </summary>
        private readonly KbusCommandResult _result;

        #endregion Fields

        #region Constructors
        /// <summary>
        /// Blank entry with an empty measurement list and both faces Off. TimeStamp keeps the
        /// default DateTime, whose year is not 2136, so IsEmpty reports false for it.
        /// </summary>
        public LogEntry()
        {
            MeasValues = new List<MeasValue>();
            SensoFaceSensor1 = PortavoDeviceTypes.SensoFace.Off;
            SensoFaceSensor2 = PortavoDeviceTypes.SensoFace.Off;
        }

        /// <summary>
        /// Decodes record number entryIndex from result, which may hold several consecutive records
        /// of EntryByteLength bytes each. With a null result only _result is set: MeasValues stays
        /// null and the faces are not set to Off, unlike the parameterless constructor.
        /// </summary>
        public LogEntry(string command, byte[] result, int entryIndex, int loggerTagIndex)
        {
            if (result == null)
            {
                //no valid connection
                _result = new KbusCommandResult(true, command);
            }
            else
            {
                // Bitmask reused for each sensor's own status flags and then for the primary
                // flags.
                var statusFlags = 0;
                var eq = "I";
                var eqChan2 = "II";
                // Key suffixes that select which stored channel feeds logical sensor 1 and sensor
                // 2. The firmware check below may exchange them.
                var eqChan1 = "Primary";
                var eqChan2S = "Secondary";
                MeasValues = new List<MeasValue>();
                SensoFaceSensor1 = PortavoDeviceTypes.SensoFace.Off;
                SensoFaceSensor2 = PortavoDeviceTypes.SensoFace.Off;
                LoggerTagIndex = loggerTagIndex;
                //handle single log entry
                var entryByteLength = EntryByteLength;
                // Bytes beyond the end of result are never copied, so they stay zero.
                var data = new byte[entryByteLength];
                var t = "";
                // Byte i of the record sits at offset EntryByteLength * entryIndex + i. With
                // 33-byte records, entryIndex 2 reads bytes 66 to 98. With 101-byte records,
                // entryIndex 1 reads bytes 101 to 201.
                for (var i = 0; i < entryByteLength; i++)
                {
                    if (entryByteLength * entryIndex + i >= result.Length)
                        break;
                    data[i] = result[entryByteLength * entryIndex + i];
                    // Builds a hex dump such as "0x0A 0x1F " for the trace line below.
                    t += string.Format("0x{0:X2} ", data[i]);
                }
                Trace.WriteLine(t);
                // Every field read after this point goes through this map by key name.
                _result = KbusCommandExecutor.BuildKbusCommandResult(data, command);

                // LogNumber and TimeStamp are read before the -1 check, so they are set even for
                // records that stop early.
                LogNumber = _result.GetValueAsInt32("Index");
                TimeStamp = _result.GetValueAsDateTime("Timestamp");
                // A raw Timestamp of -1 ends decoding here. MeasValues stays empty, both faces
                // stay Off, and annotation and sensor properties keep their defaults.
                if (_result.GetValueAsInt32("Timestamp") == -1)
                    return;
                // Millisecond counter read only for records that pass the -1 check.
                TimeStampMs = _result.GetValueAsInt32("TimestampMs");

                // EntryByteLength is either 101 or 33, so this branch is the 101-byte form. That
                // form carries annotation text; the 33-byte form carries an annotation index
                // instead.
                if (EntryByteLength > 33)
                {
                    AnnotationText = _result.GetValueAsUtf8("Annotation");
                    AnnotationIndex = 0;
                    // On a 907 at firmware 11000 or higher, bit 0x20 of the primary status flags
                    // swaps the channels. Logical sensor 1 then reads the Secondary keys and
                    // sensor 2 reads the Primary keys.
                    if (DeviceModel.Instance.FirmwareVersionNumber >= 11000 && DeviceModel.Instance.Is907)
                    {
                        var statusFlagsPrimary = _result.GetValueAsInt32("StatusFlagsPrimary");
                        if ((statusFlagsPrimary & 0x20) == 0x20)
                        {
                            eqChan1 = "Secondary"; eqChan2S = "Primary";
                        }
                        else
                        {
                            eqChan1 = "Primary"; eqChan2S = "Secondary";
                        }
                    }
                }
                else
                {
                    AnnotationText = "";
                    // The short record gives only an index, and AnnotationText is set to an empty
                    // string rather than left null.
                    AnnotationIndex = _result.GetValueAsInt32("AnnotationIndex");
                }
                // Key becomes MeasTypePrimary or, when swapped, MeasTypeSecondary.
                MeasTypeSensor1 = _result.GetValueAsInt32("MeasType" + eqChan1);
                // For types 0 and 255 the channel is skipped entirely. Its face stays Off, its
                // history index keeps its default, and DeviceErrorFlag is not read.
                if (MeasTypeSensor1 != 0 && MeasTypeSensor1 != 255)
                {
                    // The helper always returns three slots. Slots its type leaves unfilled are
                    // null and are added as well, so MeasValues can hold null elements.
                    MeasValues.AddRange(GenerateMeasValuesFromResult(eqChan1, eq));

                    //get sensor info
                    SensorHistoryIndexSensor1 = _result.GetValueAsInt32("SensorInfoIndex" + eqChan1);

                    statusFlags = _result.GetValueAsInt32("StatusFlags" + eqChan1);
                    // The face starts as Good. Bit 1 turns it Neutral, and bit 2, checked last,
                    // turns it Bad. So flags 3 give Bad, flags 1 give Neutral and flags 4 give
                    // Good.
                    SensoFaceSensor1 = PortavoDeviceTypes.SensoFace.Good;
                    if ((statusFlags & 1) == 1) SensoFaceSensor1 = PortavoDeviceTypes.SensoFace.Neutral;
                    if ((statusFlags & 2) == 2) SensoFaceSensor1 = PortavoDeviceTypes.SensoFace.Bad;

                    // Always read from the primary flags, even when the channels are swapped, and
                    // only when sensor 1 has a type other than 0 and 255.
                    statusFlags = _result.GetValueAsInt32("StatusFlagsPrimary");
                    DeviceErrorFlag = (statusFlags & 0x04) == 0x04 ? 1 : 0;
                }
                // A 907 below firmware 11000 never gets a second sensor decoded, whatever the
                // record contains.
                if (DeviceModel.Instance.FirmwareVersionNumber < 11000 && DeviceModel.Instance.Is907)
                {
                    return;
                }

                // Records whose field map lacks MeasTypeSecondary stop here with only sensor 1
                // decoded. The test uses this fixed key even when the channels are swapped.
                if (!_result.ContainsKey("MeasTypeSecondary"))
                {
                    return;
                }
                // Reads the Primary key when the swap bit was set.
                MeasTypeSensor2 = _result.GetValueAsInt32("MeasType" + eqChan2S);
                if (MeasTypeSensor2 != 0 && MeasTypeSensor2 != 255)
                {
                    // Second-sensor values carry the II label, so for example pH appears as
                    // II-PhPh.
                    MeasValues.AddRange(GenerateMeasValuesFromResult(eqChan2S, eqChan2));
                    //get sensor info
                    SensorHistoryIndexSensor2 = _result.GetValueAsInt32("SensorInfoIndex" + eqChan2S);

                    // Same face rule as sensor 1. No device error flag is taken from this channel.
                    statusFlags = _result.GetValueAsInt32("StatusFlags" + eqChan2S);
                    SensoFaceSensor2 = PortavoDeviceTypes.SensoFace.Good;
                    if ((statusFlags & 1) == 1) SensoFaceSensor2 = PortavoDeviceTypes.SensoFace.Neutral;
                    if ((statusFlags & 2) == 2) SensoFaceSensor2 = PortavoDeviceTypes.SensoFace.Bad;
                }
            }
        }
        #endregion Constructors

        #region Properties

        /// <summary>
        /// Record size in bytes, used both to slice the response and to choose the annotation form.
        /// It is 101 for a 907 at firmware 10500 or higher and 33 otherwise. It is recomputed from
        /// the DeviceModel singleton on every read, so it follows any change to that model.
        /// </summary>
        public int EntryByteLength
        {
            get
            {
                if (DeviceModel.Instance.FirmwareVersionNumber >= 10500 && DeviceModel.Instance.Is907)
                    return 0x65; // 101
                else
                    return 33;
            }
        }

        public int MeasTypeSensor1 { get; set; }

        public int MeasTypeSensor2 { get; set; }

        /// <summary>
        /// Exact negation of IsEmpty.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return !IsEmpty;
            }
        }

        /// <summary>
        /// Decided by the timestamp year alone. An entry with no measurement values but any other
        /// year still counts as valid.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (TimeStamp.Year == 2136) return true;
                return false;
            }
        }

        public int LogNumber { get; set; }

        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// PORTAVO 907: ms count since last PwrUp
        /// </summary>
        public int TimeStampMs { get; set; }

        /// <summary>
        /// PORTAVO 905 and PORTAVO 906: always present
        /// PORTAVO 907: only if sensor charging started
        /// </summary>
        public int SensorHistoryIndexSensor1 { get; set; }

        /// <summary>
        /// PORTAVO 905 and PORTAVO 906: always invalid -1
        /// PORTAVO 907: only if sensor charging started
        /// </summary>
        public int SensorHistoryIndexSensor2 { get; set; }

        /// <summary>
        /// this will be refilled from Sensor[Secondary]HistoryRaw
        /// </summary>
        public SensorInfo SensorHistoryInfoSensor1 { get; set; }

        /// <summary>
        /// this will be refilled from Sensor[Secondary]HistoryRaw
        /// </summary>
        public SensorInfo SensorHistoryInfoSensor2 { get; set; }

        /// <summary>
        /// Set only by the decoding constructor from its loggerTagIndex argument. Decoding never
        /// fills LoggerTagName.
        /// </summary>
        public int LoggerTagIndex { get; private set; }

        public string LoggerTagName { get; set; }

        public int AnnotationIndex { get; set; }

        public string AnnotationText { get; set; }

        /// <summary>
        /// Sensor 1's slots come first, then sensor 2's, each group in the slot order the helper
        /// produces.
        /// </summary>
        public List<MeasValue> MeasValues { get; set; }

        public PortavoDeviceTypes.SensoFace SensoFaceSensor1 { get; set; }

        public PortavoDeviceTypes.SensoFace SensoFaceSensor2 { get; set; }

        /// <summary>
        /// 1 when bit 0x04 of the primary status flags is set, otherwise 0. It keeps its default
        /// when sensor 1 is skipped.
        /// </summary>
        public int DeviceErrorFlag { get; set; }

        #endregion Properties

        #region Private Methods

        private MeasValue[] GenerateMeasValuesFromResult(string logChannel, string measChannel)
        {
            // Fixed length of three. Cases that read fewer values leave trailing slots null.
            var measValues = new MeasValue[3];
            // The type is read again from the field map, using the same possibly swapped key as
            // the caller, so it matches MeasTypeSensor1 or MeasTypeSensor2.
            var type = (PortavoDeviceTypes.LoggerTypes)_result.GetValueAsInt32("MeasType" + logChannel);
            switch (type)
            {
                case PortavoDeviceTypes.LoggerTypes.TP__TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_TP__TEMPERATURE_CELSIUS
                    // Only value 3 is read. Slots 1 and 2 stay null.
                    measValues[0] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;
                // All three pH variants share one mapping: value 1 as pH, value 2 in millivolts,
                // value 3 as temperature.
                case PortavoDeviceTypes.LoggerTypes.PH__Ph_Voltage_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_PH__PH_MILLIVOLTS_TEMPERATURE_CELSIUS
                case PortavoDeviceTypes.LoggerTypes.PH__Ph_Voltage_TemperatureCelsius_1: //TETRA_PORTAVO_LOG_TYPE_PH__PH_MILLIVOLTS_TEMPERATURE_CELSIUS
                case PortavoDeviceTypes.LoggerTypes.PH__Ph_Voltage_TemperatureCelsius_2: //TETRA_PORTAVO_LOG_TYPE_PH__PH_MILLIVOLTS_TEMPERATURE_CELSIUS
                    measValues[0] = new MeasValue { Name = measChannel + "-PhPh", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue1" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_PH, Value = _result.GetValueAsFloat("MeasValue1" + logChannel + "Value") };
                    measValues[1] = new MeasValue { Name = measChannel + "-PhVoltage", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MV, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[2] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                case PortavoDeviceTypes.LoggerTypes.ORP__Na_Voltage_TemperatureCelsius_2: //TETRA_PORTAVO_LOG_TYPE_ORP__NA_MILLIVOLTS_TEMPERATURE_CELSIUS2
                    // Values 2 and 3 go into slots 0 and 1, and slot 2 stays null.
                    measValues[0] = new MeasValue { Name = measChannel + "-OrpVoltage", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MV, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[1] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                case PortavoDeviceTypes.LoggerTypes.OXY__Concentration_PartialPressure_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_OXY__CONCENTRATION_PARTIALPRESSURE_TEMPERATURE_CELSIUS
                case PortavoDeviceTypes.LoggerTypes.OXY__Concentration_PartialPressure_TemperatureCelsius_1: //TETRA_PORTAVO_LOG_TYPE_OXY__CONCENTRATION_PARTIALPRESSURE_TEMPERATURE_CELSIUS2
                    // Both concentration variants read value 1 in mg/L and value 2 as partial
                    // pressure in mbar.
                    measValues[0] = new MeasValue { Name = measChannel + "-OxyConcentration", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue1" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MG_L, Value = _result.GetValueAsFloat("MeasValue1" + logChannel + "Value") };
                    measValues[1] = new MeasValue { Name = measChannel + "-OxyPartialPressure", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MBAR, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[2] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                case PortavoDeviceTypes.LoggerTypes.OXY__Saturation_PartialPressure_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_OXY__SATURATION_PARTIALPRESSURE_TEMPERATURE_CELSIUS
                case PortavoDeviceTypes.LoggerTypes.OXY__Saturation_PartialPressure_TemperatureCelsius_2: //TETRA_PORTAVO_LOG_TYPE_OXY__SATURATION_PARTIALPRESSURE_TEMPERATURE_CELSIUS2
                    // Value 1 here is saturation in percent air rather than concentration.
                    measValues[0] = new MeasValue { Name = measChannel + "-OxySaturation", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue1" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_PERCENT_AIR, Value = _result.GetValueAsFloat("MeasValue1" + logChannel + "Value") };
                    measValues[1] = new MeasValue { Name = measChannel + "-OxyPartialPressure", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MBAR, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[2] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                case PortavoDeviceTypes.LoggerTypes.OXY__PartialPressure_ConcentrationGas_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_OXY__PARTIALPRESSURE_CONCENTRATION_GAS_TEMPERATURE_CELSIUS
                    // Slot 0 takes value 2 and slot 1 takes value 1, so slot order is reversed
                    // against the key numbers.
                    measValues[0] = new MeasValue { Name = measChannel + "-OxyPartialPressure", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MBAR, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[1] = new MeasValue { Name = measChannel + "-OxyConcentrationGas", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue1" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_PERCENT_VOL, Value = _result.GetValueAsFloat("MeasValue1" + logChannel + "Value") };
                    measValues[2] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                case PortavoDeviceTypes.LoggerTypes.COND__Conductance_Salinity_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_COND__CONDUCTANCE_SALINITY_TEMPERATURE_CELSIUS
                case PortavoDeviceTypes.LoggerTypes.COND__Conductance_Salinity_TemperatureCelsius_1: //TETRA_PORTAVO_LOG_TYPE_COND__CONDUCTANCE_SALINITY_TEMPERATURE_CELSIUS1
                case PortavoDeviceTypes.LoggerTypes.COND__Conductance_Salinity_TemperatureCelsius_2: //TETRA_PORTAVO_LOG_TYPE_COND__CONDUCTANCE_SALINITY_TEMPERATURE_CELSIUS2
                    // All three salinity variants share one mapping: value 2 in g/kg.
                    measValues[0] = new MeasValue { Name = measChannel + "-CondConductance", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue1" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_US_CM, Value = _result.GetValueAsFloat("MeasValue1" + logChannel + "Value") };
                    measValues[1] = new MeasValue { Name = measChannel + "-CondSalinity", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_G_KG, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[2] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                case PortavoDeviceTypes.LoggerTypes.COND__Conductance_Tds_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_COND__CONDUCTANCE_TDS_TEMPERATURE_CELSIUS
                case PortavoDeviceTypes.LoggerTypes.COND__Conductance_Tds_TemperatureCelsius_1: //TETRA_PORTAVO_LOG_TYPE_COND__CONDUCTANCE_TDS_TEMPERATURE_CELSIUS1
                    measValues[0] = new MeasValue { Name = measChannel + "-CondConductance", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue1" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_US_CM, Value = _result.GetValueAsFloat("MeasValue1" + logChannel + "Value") };
                    // Value 2 is TDS in mg/L.
                    measValues[1] = new MeasValue { Name = measChannel + "-CondTds", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MG_L, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[2] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                case PortavoDeviceTypes.LoggerTypes.COND__Conductance_ConductanceTk_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_COND__CONDUCTANCE_CONDUCTANCETK_TEMPERATURE_CELSIUS
                case PortavoDeviceTypes.LoggerTypes.COND__ConductanceTk_Conductance_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_COND__CONDUCTANCETK_CONDUCTANCE_TEMPERATURE_CELSIUS
                case PortavoDeviceTypes.LoggerTypes.COND__ConductanceTk_Conductance_TemperatureCelsius_1: //TETRA_PORTAVO_LOG_TYPE_COND__CONDUCTANCETK2_CONDUCTANCE_TEMPERATURE_CELSIUS
                    // All three listed types share one mapping: value 1 as conductance and value 2
                    // as CondConductanceTk, both in µS/cm.
                    measValues[0] = new MeasValue { Name = measChannel + "-CondConductance", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue1" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_US_CM, Value = _result.GetValueAsFloat("MeasValue1" + logChannel + "Value") };
                    measValues[1] = new MeasValue { Name = measChannel + "-CondConductanceTk", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_US_CM, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[2] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                case PortavoDeviceTypes.LoggerTypes.COND__Conductance_Concentration_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_COND__CONDUCTANCE_CONCENTRATION_TEMPERATURE_CELSIUS
                case PortavoDeviceTypes.LoggerTypes.COND__Conductance_Concentration_TemperatureCelsius_1: //TETRA_PORTAVO_LOG_TYPE_COND__CONDUCTANCE_CONCENTRATION_TEMPERATURE_CELSIUS1
                    measValues[0] = new MeasValue { Name = measChannel + "-CondConductance", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue1" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_US_CM, Value = _result.GetValueAsFloat("MeasValue1" + logChannel + "Value") };
                    // Value 2 is a concentration tagged with the plain percent unit.
                    measValues[1] = new MeasValue { Name = measChannel + "-CondConcentration", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_PERCENT, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[2] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                case PortavoDeviceTypes.LoggerTypes.COND__Conductance_Psi_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_COND__CONDUCTANCE_PSI_TEMPERATURE_CELSIUS
                case PortavoDeviceTypes.LoggerTypes.COND__Conductance_Psi_TemperatureCelsius_1: //TETRA_PORTAVO_LOG_TYPE_COND__CONDUCTANCE_PSI_TEMPERATURE_CELSIUS1
                    measValues[0] = new MeasValue { Name = measChannel + "-CondConductance", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue1" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_US_CM, Value = _result.GetValueAsFloat("MeasValue1" + logChannel + "Value") };
                    // Value 2 is tagged with the ohm-metre unit.
                    measValues[1] = new MeasValue { Name = measChannel + "-CondPsi", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_OHM_M, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[2] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                case PortavoDeviceTypes.LoggerTypes.OXY__Saturation_AirPressure_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_OXY__SATURATION_AIRPRESSURE_TEMPERATURE_CELSIUS
                    measValues[0] = new MeasValue { Name = measChannel + "-OxySaturation", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue1" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_PERCENT_AIR, Value = _result.GetValueAsFloat("MeasValue1" + logChannel + "Value") };
                    // Value 2 is air pressure in mbar, not partial pressure.
                    measValues[1] = new MeasValue { Name = measChannel + "-OxyAirPressure", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MBAR, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[2] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                case PortavoDeviceTypes.LoggerTypes.OXY__ConcGas_PartialPressure_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_OXY__CONCENTRATIONGAS_PARTIALPRESSURE_TEMPERATURE_CELSIUS
                    // Value 1 is tagged LIA_UNIT_PERCENT here, while the partial-pressure-first
                    // gas case above tags its gas concentration LIA_UNIT_PERCENT_VOL.
                    measValues[0] = new MeasValue { Name = measChannel + "-OxyConcentrationGas", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue1" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_PERCENT, Value = _result.GetValueAsFloat("MeasValue1" + logChannel + "Value") };
                    measValues[1] = new MeasValue { Name = measChannel + "-OxyPartialPressure", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MBAR, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[2] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                case PortavoDeviceTypes.LoggerTypes.PH__Rh_Ph_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_PH__RH_PH_TEMPERATURE_CELSIUS
                case PortavoDeviceTypes.LoggerTypes.PH__Ph_Rh_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_PH__PH_RH_TEMPERATURE_CELSIUS
                case PortavoDeviceTypes.LoggerTypes.PH__904_Ph_Rh_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_PH__904_PH_RH_TEMPERATURE_CELSIUS
                    // All three listed types share one mapping: value 1 as pH and value 2 as Rh.
                    measValues[0] = new MeasValue { Name = measChannel + "-PhPh", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue1" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_PH, Value = _result.GetValueAsFloat("MeasValue1" + logChannel + "Value") };
                    measValues[1] = new MeasValue { Name = measChannel + "-PhRh", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_RH, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[2] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                case PortavoDeviceTypes.LoggerTypes.PH__Orp_Rh_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_PH__ORP_RH_TEMPERATURE_CELSIUS
                    // Value 1 is stored under the PhRh name with the RH unit, and value 2 as
                    // OrpVoltage.
                    measValues[0] = new MeasValue { Name = measChannel + "-PhRh", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue1" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_RH, Value = _result.GetValueAsFloat("MeasValue1" + logChannel + "Value") };
                    measValues[1] = new MeasValue { Name = measChannel + "-OrpVoltage", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MV, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[2] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                case PortavoDeviceTypes.LoggerTypes.PH__Ph_Orp_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_PH__PH_ORP_TEMPERATURE_CELSIUS
                case PortavoDeviceTypes.LoggerTypes.PH__Orp_Ph_TemperatureCelsius: //TETRA_PORTAVO_LOG_TYPE_PH__ORP_PH_TEMPERATURE_CELSIUS
                    // Both listed orders share one mapping: value 1 as pH and value 2 as ORP
                    // voltage.
                    measValues[0] = new MeasValue { Name = measChannel + "-PhPh", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue1" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_PH, Value = _result.GetValueAsFloat("MeasValue1" + logChannel + "Value") };
                    measValues[1] = new MeasValue { Name = measChannel + "-OrpVoltage", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue2" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_MV, Value = _result.GetValueAsFloat("MeasValue2" + logChannel + "Value") };
                    measValues[2] = new MeasValue { Name = measChannel + "-TemperatureCelsius", Channel = measChannel, IsPresent = true, Status = (MeasValueTypes.StatusCodes)_result.GetValueAsInt32("MeasValue3" + logChannel + "Status"), Unit = MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C, Value = _result.GetValueAsFloat("MeasValue3" + logChannel + "Value") };
                    break;

                default:
                    // Types without a case only produce a trace error, and all three slots come
                    // back null.
                    Trace.TraceError("unknown logger meas type: " + type);
                    break;
            }

            // The caller adds all three slots, null ones included.
            return measValues;
        }
        #endregion Private Methods
    }
}
