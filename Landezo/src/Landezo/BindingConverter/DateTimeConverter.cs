/*
 * Shows a count of seconds since 2000-01-01 00:00:00 as date text, and turns a DateTime or a time
 * string back into such a count. Convert and FromSecondsSince2000 add the seconds to the same base
 * that the Date2000 field holds, and ConvertBack subtracts that base again.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Landezo.BindingConverter
{
    public class DateTimeConverter : IValueConverter
    {
        public static readonly DateTime Date2000 = new DateTime(2000, 1, 1, 0, 0, 0);

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value shows the base date itself, while a count of zero shows an empty
            // string.
            if (value == null)
            {
                DateTime dt = new DateTime(2000, 1, 1, 0, 0, 0);
                return dt.ToString();
            }
            if (value is DateTime)
            {
                return value;
            }
            if (System.Convert.ToUInt32(value) == 0) return "";
            if (parameter == null)
            {
                DateTime dt = new DateTime(2000, 1, 1, 0, 0, 0);
                // Example: 90 gives 2000-01-01 00:01:30. It is formatted by the current culture
                // unless the parameter supplies a format string.
                dt = dt.AddSeconds(System.Convert.ToUInt32(value));
                return dt.ToString();
            }
            else
            {
                DateTime dt = new DateTime(2000, 1, 1, 0, 0, 0);
                dt = dt.AddSeconds(System.Convert.ToUInt32(value));
                return dt.ToString(parameter.ToString());
            }
        }

        public static DateTime FromSecondsSince2000(uint value)
        {
            return new DateTime(2000, 1, 1, 0, 0, 0).AddSeconds(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value is DateTime)
                {
                    // DateTime ticks are 100 ns each, so dividing the tick difference by
                    // 10,000,000 gives whole seconds.
                    return (uint)((((DateTime)value).Ticks - Date2000.Ticks) / 10000000);
                }
                else if (value is string)
                {
                    if (parameter == null) parameter = "hh:mm:ss";
                    DateTime dt = DateTime.Parse(value.ToString());
                    // Only the time of day of the parsed text is kept, so "01:02:03" returns 3723
                    // whatever date the text carries. Parse errors show a message box and return
                    // 0.
                    return (uint)(((Date2000.AddHours(dt.Hour).AddMinutes(dt.Minute).AddSeconds(dt.Second)).Ticks - Date2000.Ticks) / 10000000);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Invalid date: " + value);
                return 0;
            }
            return value;
        }
    }
}
