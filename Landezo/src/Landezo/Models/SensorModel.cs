/*
 * Holds one sensor's identity strings, type flags, pH, ORP, conductivity and oxygen calibration
 * and wear values, radar chart values and operating mode, all kept in the ViewModelBase value
 * store through GetValue and SetValue rather than in backing fields. Each getter turns an empty
 * entry into a default that depends on the group: null, false, 0, 0.0, NaN, -1, the current time
 * or true. No property is computed from another, so callers must keep related values consistent,
 * such as OperatingMode and the IsOperatingMode flags or a slope and its percentage.
 */
using static Landezo.Types.PortavoDeviceTypes;
using Landezo.ViewModel;
using System;

namespace Landezo.Models
{
    /// <summary>
    /// Sensor data held in the view-model value store. Each getter falls back to a fixed default
    /// when no value has been stored. A stored value must match the property's type or the unboxing
    /// cast throws.
    /// </summary>
    internal class SensorModel : ViewModelBase
    {
        /// <summary>
        /// The getter unboxes to SensoFace, so it only works when the stored object is a SensoFace,
        /// as the setter stores it, or when nothing is stored.
        /// </summary>
        public SensoFace SensoFace
        {
            // Unset reads as SensoFace.Unknown.
            get { return (SensoFace)(GetValue() ?? SensoFace.Unknown); }
            // The setter's parameter is typed, so values written through this property always have
            // the right type; a type mismatch can only come from the same entry being written some
            // other way.
            set { SetValue(value); }
        }

        public string SensorTypeString
        {
            // The string getters use "as" rather than a cast, so an empty entry or a stored
            // non-string both read as null instead of throwing, unlike the value-type properties
            // below.
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public string SensorVendor
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public string SensorOrderCode
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public string SensorTag
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public string SensorSerial
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        /// <summary>
        /// SensorSerialCap is stored apart from SensorSerial, and nothing here copies or compares
        /// one with the other.
        /// </summary>
        public string SensorSerialCap
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public bool IsMemosens
        {
            // Unset flags read as false.
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsV1
        {
            // IsMemosens, IsV1, IsCondiV1, IsAnalog and IsLdo are independent flags, so nothing
            // here stops several of them from being true at once.
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsCondiV1
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsAnalog
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsLdo
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public double TemperatureOffset
        {
            // Unset numbers read as 0.0. A real zero and a missing value cannot be told apart.
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        //ph
        public bool IsPhSensorGlas
        {
            // IsPhSensorGlas and IsPhSensorIsfet are separate flags with no check between them, so
            // a caller can set both or neither.
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }
        public bool IsPhSensorIsfet
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsPhOrp
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public double PhZeroPh
        {
            // Like the other numbers, an unset pH zero reads as 0.0, so it looks the same as a
            // stored zero of 0.0.
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double PhZeroMv
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double PhIsfetZero
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double PhIsfetLeakage
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double PhSlope
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double PhSlopePercentage
        {
            // PhSlopePercentage is stored on its own; changing PhSlope does not update it, so
            // whoever sets one must also set the other.
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double PhResponseTime
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double PhMemosensWastage
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public int PhMemosensSip
        {
            // Counts are unboxed as int, so a value stored as another numeric type throws on read.
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public int PhMemosensCip
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public int PhMemosensAutoclave
        {
            // Autoclave count, like the other counts, reads as 0 when unset, so a sensor with no
            // count stored looks the same as one with zero cycles.
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public double PhMemosensOperationTime
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public int OrpMemosensSip
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public int OrpMemosensCip
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public double OrpMemosensOperationTime
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double OrpZero
        {
            // OrpZero reads as 0.0 when nothing is stored, the same as a stored 0.0.
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public DateTime PhJustageTime
        {
            // Unset time stamps read as the current time, which changes on every read, so a
            // missing time looks like a fresh one.
            get { return (DateTime)(GetValue() ?? DateTime.Now); }
            set { SetValue(value); }
        }

        public DateTime OrpJustageTime
        {
            // Two reads of an unset OrpJustageTime return two different times, so comparing two
            // reads for equality can fail even though nothing was written between them.
            get { return (DateTime)(GetValue() ?? DateTime.Now); }
            set { SetValue(value); }
        }

        //cond
        public int CondMeasType
        {
            // A stored 0 and an unset entry both read as 0 here, unlike OperatingMode, whose unset
            // value is -1.
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public double CondCellConstant
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double CondCellConstantNominal
        {
            // The nominal and the actual cell constant are stored apart; nothing here derives one
            // from the other.
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double CondiZero
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double CondInstallFactor
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public DateTime CondJustageTime
        {
            // DateTime.Now gives local time, so an unset justage time reads with
            // DateTimeKind.Local, whatever kind the stored values have.
            get { return (DateTime)(GetValue() ?? DateTime.Now); }
            set { SetValue(value); }
        }

        public int CondMemosensSip
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public int CondMemosensCip
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public double CondMemosensOperationTime
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        //oxy
        public int OxyMeasMedium
        {
            // OxyMeasMedium and OxyMeasType both read as 0 when unset, so a stored code of 0
            // cannot be told from no value.
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public int OxyMeasType
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public double OxyZero
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double OxySlope
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double OxyResponseTime
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double OxyMemosensWastage
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public DateTime OxyJustageTime
        {
            // Like the other justage times, an unset OxyJustageTime reads as the current time.
            get { return (DateTime)(GetValue() ?? DateTime.Now); }
            set { SetValue(value); }
        }

        public int OxyMemosensSip
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public double OxyMemosensOperationTime
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double OxyLdoOperationTime
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public double OxyLdoOperationTimeCap
        {
            // OxyLdoOperationTimeCap is a separate entry from OxyLdoOperationTime and is not
            // derived from it.
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Chart values read as NaN when unset, unlike the 0.0 of the other numbers, so a missing
        /// value can be told apart from zero.
        /// </summary>
        public double PhRadarChartSlope
        {
            // Because NaN never equals anything, itself included, a check such as value ==
            // double.NaN is always false; callers must use double.IsNaN to detect an unset chart
            // value.
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double PhRadarChartZero
        {
            // The pH chart has eight values (slope, zero, ISFET offset, impedance, leakage,
            // response time, calibration timer, wastage), while the oxygen chart below has six,
            // with no ISFET offset or leakage.
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double PhRadarChartIsfetOffset
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double PhRadarChartImpedance
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double PhRadarChartLeakage
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double PhRadarChartResponseTime
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double PhRadarChartCalTimer
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double PhRadarChartWastage
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double OxyRadarChartSlope
        {
            // The oxygen chart values follow the same NaN-when-unset rule as the pH chart values.
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double OxyRadarChartZero
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double OxyRadarChartImpedance
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double OxyRadarChartResponseTime
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double OxyRadarChartCalTimer
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        public double OxyRadarChartWastage
        {
            get { return (double)(GetValue() ?? double.NaN); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Unset mode reads as -1.
        /// </summary>
        public int OperatingMode
        {
            // The mode flags below are not computed from this number, and setting this number does
            // not change them.
            get { return (int)(GetValue() ?? -1); }
            set { SetValue(value); }
        }
        public bool IsOperatingModePh
        {
            // Each mode flag other than IsOperatingModeNothing reads as false when unset.
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }
        public bool IsOperatingModeCond
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }
        public bool IsOperatingModeOxy
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }
        public bool IsOperatingModeOrp
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }
        public bool IsOperatingModeTemperature
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }
        /// <summary>
        /// This is the only flag that reads as true when unset, so an item with no mode stored
        /// reports "nothing". Several mode flags can be true at once, because nothing here keeps
        /// them apart.
        /// </summary>
        public bool IsOperatingModeNothing
        {
            // Example: on a fresh model, OperatingMode reads -1, IsOperatingModeNothing reads true
            // and the other mode flags read false. After only IsOperatingModePh is set to true,
            // IsOperatingModeNothing still reads true until it is set to false explicitly.
            get { return (bool)(GetValue() ?? true); }
            set { SetValue(value); }
        }
    }
}
