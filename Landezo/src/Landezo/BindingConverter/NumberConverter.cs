/*
 * Converts numbers to text for display, or to a bool for nullable-bool targets. On the way back,
 * it parses edited text into a float, uint or ushort, as named by the converter parameter.
 */
using System;
using System.Windows.Data;

namespace Landezo.BindingConverter
{
    public class NumberConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType == typeof(bool?))
            {
                if (value == null) return false;
                if (value.GetType() == typeof(bool)) return value;
                // Equals on a boxed value also compares its type, so only a boxed int, uint or
                // float 0 maps to false.
                return !(value.Equals(0) || value.Equals(0u) || value.Equals(0f)) ? true : false;
            }
            // Every other target type gets the value's text, and null stays null.
            if (value != null)
                return value.ToString();
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value becomes 0, and a bool passes through unchanged.
            if (value == null) return 0;
            if (value.GetType() == typeof(bool)) return value;
            try
            {
                // A null parameter throws here and is caught, so the value comes back unchanged.
                // An unknown type name also returns the value unchanged.
                switch (parameter.ToString())
                {
                    case "float":
                        // Text that contains a "." is handed back as the string itself, not
                        // parsed.
                        if ( value.ToString().Contains("."))
                            return value;
                        // TryParse uses the current culture, not the culture argument. Text that
                        // does not parse is returned as it came.
                        return float.TryParse( value.ToString(), out float f) ? f : value;
                    case "uint":
                        return uint.TryParse(value.ToString(), out uint u) ? (object)u : value;
                    case "ushort":
                        return ushort.TryParse(value.ToString(), out ushort us) ? (object)us : value;
                }
            }
            catch (Exception)
            {
            }
            return value;
        }
    }
}
