/*
 * Plain property bags for a unit converter. ConverterData carries a value, its source and target
 * unit strings, the unit enum strings and a format string. ConverterConfig carries the direction,
 * a delta flag and four selection bytes.
 */
using System.Xml.Serialization;

namespace ParamConverter
{
    public class ConverterData
    {
        public float Value
        {
            get;
            set;
        }
        public string UnitDefineString
        {
            get;
            set;
        }
        public string TargetUnitDefineString
        {
            get;
            set;
        }
        public string[] UnitEnumStrings
        {
            get;
            set;
        }
        public string FormatString
        {
            get;
            set;
        }
    }

    public class ConverterConfig
    {
        public ConverterDirection Direction
        {
            get;
            set;
        } = ConverterDirection.FORWARD;

        /// <summary>
        /// A new config is forward and non-delta by default. The selection bytes below have no
        /// initializer, so they start at 0.
        /// </summary>
        public bool isDelta
        {
            get;
            set;
        } = false;

        public byte SelectedTemperature
        {
            get; set;
        }
        public byte SelectedPressure
        {
            get; set;
        }
        public byte SelectedPartialPressure { get; set; }
        public byte SelectedConcentration { get; set; }
    }
}
