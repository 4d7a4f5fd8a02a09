/*
 * Maps a numeric logger type code to the symbol of its standard measuring unit, and returns an
 * empty string for anything it cannot map. The value is read through its string form and cast to
 * LoggerTypes, so numbers and numeric strings both work. The conversion is one-way.
 */
using static Landezo.Types.MeasValueTypes;
using static Landezo.Types.PortavoDeviceTypes;
using System;
using System.Windows.Data;

namespace Landezo.BindingConverter
{
    public class MeasTypeToStandardUnitStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return "";
            // A null or non-numeric value yields an empty string rather than an error.
            if (!int.TryParse(value.ToString(), out int timeAndValueType))
            {
                return "";
            }
            // The cast accepts any int. A number that matches no case below falls through to the
            // empty string at the end.
            LoggerTypes loggerType = (LoggerTypes)timeAndValueType;
            switch (loggerType)
            {
                // The unit depends on the full member name, not on its prefix: the _2 variants of
                // some PH and COND types here map to °C, like the temperature type.
                case LoggerTypes.TP__TemperatureCelsius:
                case LoggerTypes.PH__Ph_Voltage_TemperatureCelsius_2:
                case LoggerTypes.COND__Conductance_Salinity_TemperatureCelsius_2:
                    return "°C";
                // The plain PH member gives "pH", while its _1 variant gives "mV".
                case LoggerTypes.PH__Ph_Voltage_TemperatureCelsius:
                    return "pH";
                case LoggerTypes.PH__Ph_Voltage_TemperatureCelsius_1:
                case LoggerTypes.ORP__Na_Voltage_TemperatureCelsius_2:
                    return "mV";
                case LoggerTypes.OXY__Concentration_PartialPressure_TemperatureCelsius:
                case LoggerTypes.OXY__Concentration_PartialPressure_TemperatureCelsius_1:
                    return "mg/l";
                // The saturation members give "%Air", while the concentration members above give
                // "mg/l".
                case LoggerTypes.OXY__Saturation_PartialPressure_TemperatureCelsius:
                case LoggerTypes.OXY__Saturation_PartialPressure_TemperatureCelsius_2:
                    return "%Air";
                case LoggerTypes.COND__Conductance_Salinity_TemperatureCelsius:
                case LoggerTypes.COND__Conductance_ConductanceTk_TemperatureCelsius:
                case LoggerTypes.COND__Conductance_Tds_TemperatureCelsius_1:
                case LoggerTypes.COND__Conductance_Concentration_TemperatureCelsius_1:
                case LoggerTypes.COND__Conductance_Psi_TemperatureCelsius_1:
                case LoggerTypes.COND__ConductanceTk_Conductance_TemperatureCelsius:
                case LoggerTypes.COND__ConductanceTk_Conductance_TemperatureCelsius_1:
                    return "µS/cm";
                // Among the COND members, only the _1 salinity variant gives "g/kg". The other
                // plain COND members below each have their own unit.
                case LoggerTypes.COND__Conductance_Salinity_TemperatureCelsius_1:
                    return "g/kg";
                case LoggerTypes.COND__Conductance_Tds_TemperatureCelsius:
                    return "mg/l";
                case LoggerTypes.COND__Conductance_Concentration_TemperatureCelsius:
                    return "Gew%";
                case LoggerTypes.COND__Conductance_Psi_TemperatureCelsius:
                    return "MΩcm";
                case LoggerTypes.OXY__Saturation_AirPressure_TemperatureCelsius:
                    return "mbar";
                case LoggerTypes.OXY__ConcGas_PartialPressure_TemperatureCelsius:
                    return "%";
            }

            return "";
        }

        /// <summary>
        /// One-way only: writing back throws NotImplementedException.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
    }
}
