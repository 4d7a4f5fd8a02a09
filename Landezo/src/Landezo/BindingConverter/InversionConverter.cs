/*
 * Inverts a bound value for WPF, returning a flipped bool or, when the target type is Visibility,
 * Collapsed for a truthy value and Visible otherwise; inputs of other types yield false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Landezo.BindingConverter
{
    public class InversionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                if (targetType == typeof(Visibility))
                    return (bool)value ? Visibility.Collapsed : Visibility.Visible;
                return ((bool)value) ? false : true;
            }
            if (value is int)
            {
                if (targetType == typeof(Visibility))
                    return ((int)value != 0) ? Visibility.Collapsed : Visibility.Visible;
                return ((int)value != 0) ? false : true;
            }
            if (value is string)
            {
                if (targetType == typeof(Visibility))
                    return ((string)value).Equals("0") ? Visibility.Visible : Visibility.Collapsed;
                return ((string)value).Equals("0") ? true : false;
            }
            if (value is ValidationError)
            {
                return false;
            }
            return (false);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only bools are flipped back; ints, strings and everything else return false.
            if (value is bool)
            {
                return ((bool)value) ? false : true;
            }
            if (value is ValidationError)
            {
                return false;
            }
            return (false);
        }
    }
}
