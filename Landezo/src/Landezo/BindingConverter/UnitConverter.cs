/*
 * Converts bound measurement values between the stored unit and the unit chosen for display, and
 * back again. Two static flags hold the display choice for temperature and conductance. Every
 * instance shares them, and so does UnitToUnitStringConverter, which picks the matching unit
 * label. The converter parameter names the source unit code and, after a comma, an optional target
 * code. Convert and ConvertBack parse it the same way and apply opposite conversions.
 */
using static Landezo.Types.MeasValueTypes;
using Landezo.Utils;
using System;
using System.Windows.Data;

namespace Landezo.BindingConverter
{
    public class UnitConverter : IValueConverter
    {        
        /// <summary>
        /// These are plain static fields, so changing them raises no notification. Bound values
        /// change only when their bindings convert again.
        /// </summary>
        public static bool IsTemperatureUnitFahrenheit = false;
        public static bool IsConductanceCm = true;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Float is widened to double so that one path serves both. Any other non-double type,
            // or a missing parameter, is returned unchanged.
            if (value is float)
                value = System.Convert.ToDouble(value);
            if (!(value is double))
                return value;
            if (parameter == null) return value;

            string[] str = new string[] { "", "" };
            // Contains(",") ensures that Split gives at least two parts, so str[1] always exists.
            // Without a comma, str[1] stays empty.
            if (parameter.ToString().Contains(","))
            {
                str = parameter.ToString().Split(',');
            }
            else
            {
                str[0] = parameter.ToString();
            }
            if (!int.TryParse(str[0], out int unitCode))
                return value;

            int unitCode2 = 0;
            // A missing or non-numeric second code leaves unitCode2 at 0, which means the target
            // unit follows the static flag.
            int.TryParse(str[1], out unitCode2);
            // Example: a parameter with only the Celsius code and IsTemperatureUnitFahrenheit set
            // to true sets unitCode2 to Fahrenheit, and the value is converted. With the flag
            // false, the value passes through.
            if (unitCode == (int)UnitCodes.TemperatureCelsius)
            {
                if (unitCode2 == 0)
                {
                    unitCode2 = IsTemperatureUnitFahrenheit ? (int)UnitCodes.TemperatureFahrenheit : (int)UnitCodes.TemperatureCelsius;
                }
                if (unitCode2 == (int)UnitCodes.TemperatureFahrenheit)
                {
                    return UnitToStandardLoggerUnitConverter.Celsius2Fahrenheit((double)value);
                }
            } 
            // A Fahrenheit source with no second code and the flag false is converted to Celsius.
            // If the flag is true, it stays as it is.
            if (unitCode == (int)UnitCodes.TemperatureFahrenheit)
            {
                if (unitCode2 == 0)
                {
                    unitCode2 = IsTemperatureUnitFahrenheit ? (int)UnitCodes.TemperatureFahrenheit : (int)UnitCodes.TemperatureCelsius;
                }
                if (unitCode2 == (int)UnitCodes.TemperatureCelsius)
                {
                    return UnitToStandardLoggerUnitConverter.Fahrenheit2Celsius((double)value);
                }
            } 
            // Conductance ignores the second code and follows only IsConductanceCm. With that flag
            // false, 5 becomes 500.
            if (unitCode == (int)UnitCodes.ConductanceUsCm)
            {
                if (!IsConductanceCm)
                {
                    return (double)value * 100;
                }
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // This reverses Convert for the Celsius, Fahrenheit and conductance codes; every other code
            // returns the value as it came.
            if (value is float)
                value = System.Convert.ToDouble(value);
            if (!(value is double))
                return value;
            if (parameter == null) return value;

            string[] str = new string[] { "", "" };
            if (parameter.ToString().Contains(","))
            {
                str = parameter.ToString().Split(',');
            }
            else
            {
                str[0] = parameter.ToString();
            }
            if (!int.TryParse(str[0], out int unitCode))
                return value;

            int unitCode2 = 0;
            int.TryParse(str[1], out unitCode2);
            if (unitCode == (int)UnitCodes.TemperatureCelsius)
            {
                if (unitCode2 == 0)
                {
                    unitCode2 = IsTemperatureUnitFahrenheit ? (int)UnitCodes.TemperatureFahrenheit : (int)UnitCodes.TemperatureCelsius;
                }
                if (unitCode2 == (int)UnitCodes.TemperatureFahrenheit)
                {
                    // This is the inverse of Convert's Celsius branch: a value shown in Fahrenheit
                    // is turned back into Celsius for storage.
                    return UnitToStandardLoggerUnitConverter.Fahrenheit2Celsius((double)value);
                }
            } 
            if (unitCode == (int)UnitCodes.TemperatureFahrenheit)
            {
                if (unitCode2 == 0)
                {
                    unitCode2 = IsTemperatureUnitFahrenheit ? (int)UnitCodes.TemperatureFahrenheit : (int)UnitCodes.TemperatureCelsius;
                }
                if (unitCode2 == (int)UnitCodes.TemperatureCelsius)
                {
                    return UnitToStandardLoggerUnitConverter.Celsius2Fahrenheit((double)value);
                }
            }
            if (unitCode == (int)UnitCodes.ConductanceUsCm)
            {
                if (!IsConductanceCm)
                {
                    // This is the inverse of the multiplication by 100 in Convert: 500 goes back
                    // to 5.
                    return (double)value / 100;
                }
            }
            return value;
        }
    }
}
