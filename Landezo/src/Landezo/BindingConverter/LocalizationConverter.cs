/*
 * Turns a bound value into display text: a DateTime is formatted with the current culture's date
 * format, and anything else becomes a key, prefixed by the converter parameter when one is given,
 * that is looked up through LanguageDictionary.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Localization.Dictionary;

namespace Landezo.BindingConverter
{
    public class LocalizationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime)
                return ((DateTime)value).ToString(new CultureInfo(CultureInfo.CurrentCulture.Name).DateTimeFormat);

            string prefix = parameter == null ? "" : parameter.ToString();
            string key = value == null ? "" : value.ToString();
            // With parameter "Status" and value "Open" the key becomes "Status_Open".
            if (!string.IsNullOrEmpty(prefix))
                key = prefix + "_" + key;
            if (string.IsNullOrEmpty(key))
                return "";

            string result = LanguageDictionary.Current.Translate<string>(key, "Text");

            // When Translate returns null, the original value is returned rather than the built
            // key.
            return result ?? value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
