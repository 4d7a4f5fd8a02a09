/*
 * Translates a key through the connected device's language table. When both a parameter key and a
 * value are given, the translation is used as a format string for the value.
 */
using System;
using System.Windows.Data;
using Landezo.Models;

namespace Landezo.BindingConverter
{
    public class DeviceLocalizationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The parameter is the key if one is given; otherwise the value's text is the key.
            // Without a language table the result is empty, and a null lookup returns the original
            // value.
            string s = value != null ? value.ToString() : "";
            if (parameter != null) s = parameter.ToString();
            if (string.IsNullOrEmpty(s)) return "";
            if (DeviceModel.Instance?.DeviceParameters?.DeviceLanguage == null) return "";
            string r = DeviceModel.Instance.DeviceParameters.DeviceLanguage[s];
            if ((r != null) && (parameter != null) && (value != null))
                r = string.Format(r, value);
            return r ?? value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
