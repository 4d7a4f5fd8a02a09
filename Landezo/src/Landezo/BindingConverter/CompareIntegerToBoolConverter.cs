/*
 * Compares a bound number with an integer given in the converter parameter. The result is a bool,
 * or Visible/Collapsed when the target property is a Visibility. The parameter is a string such as
 * "5", "<5" or ">5", which selects an equality, less-than or greater-than test. ConvertBack turns
 * a true value back into the parameter's integer and turns everything else into 0.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Landezo.BindingConverter
{
    public class CompareIntegerToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return false;
            // ic holds the bound number. String, int, ushort and uint inputs fill it in the steps
            // below, and a string that does not parse ends with false at once.
            int ic = 0; bool lessthan = false; bool greaterthan = false;
            if (value.GetType() == typeof(string))
            {
                if (!int.TryParse((string)value, out ic))
                    return false;
            }
            if (value.GetType() == typeof(int))
                ic = (int)value;
            if (value.GetType() == typeof(ushort) || value.GetType() == typeof(uint))
                ic = System.Convert.ToInt32(value);
            if (parameter.GetType() == typeof(string))
            {
                // Only a leading "<" or ">" sets a mode. Replace then strips that sign so that
                // TryParse sees the bare number.
                if (parameter.ToString().StartsWith("<"))
                {
                    lessthan = true;
                    parameter = parameter.ToString().Replace("<", "");
                }
                if (parameter.ToString().StartsWith(">"))
                {
                    greaterthan = true;
                    parameter = parameter.ToString().Replace(">", "");
                }

                if (int.TryParse((string)parameter, out int ip))
                {
                    bool test = false;
                    // Example: value "3" with parameter "<5" sets lessthan, gives ip 5 and makes
                    // test true. The same value with ">5" gives false.
                    test = lessthan ? ic < ip : greaterthan ? ic > ip : ic == ip;
                    if (targetType == typeof(Visibility)) return test ? Visibility.Visible : Visibility.Collapsed;
                    return test;
                }
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return false;
            if (value.GetType() == typeof(bool))
            {
                if (value.Equals(true))
                {
                    if (parameter.GetType() == typeof(string))
                    {
                        // Only a plain number parses here, so a parameter such as "<5" makes
                        // ConvertBack return 0.
                        if (int.TryParse((string)parameter, out int i))
                        {
                            return i;
                        }
                    }
                }
            }
            return 0;
        }
    }
}
