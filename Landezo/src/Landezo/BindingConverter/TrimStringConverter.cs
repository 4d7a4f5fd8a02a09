/*
 * Trims strings on the way to the view and pads them with trailing spaces on the way back, to a
 * width given by the converter parameter.
 */
namespace Landezo.BindingConverter
{
    using System;
    using System.Windows.Data;

    /// <summary>
    /// Converts strings.
    /// </summary>
    public class TrimStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string s = value as String;
            // Null, empty and non-string values pass through untouched.
            if (string.IsNullOrEmpty(s)) return value;
            return s.Trim();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string s = value as String;
            String len = parameter as string;
            int l = 100;
            // A null or non-string value always becomes 100 spaces, whatever the parameter says. A
            // non-numeric parameter returns a string value unchanged.
            if (s == null) return "".PadRight(l);
            if (!int.TryParse(len, out l)) return value;
            // PadRight only lengthens: "ab" with "5" gives "ab   ", and text longer than the width
            // stays as it is.
            return s.PadRight(l);
        }
    }
}
