/*
 * Combines the values of a MultiBinding into one bool, or into Visible/Collapsed when the target
 * property is a Visibility. A parameter equal to the string "OR" selects OR logic; any other
 * parameter, or none, selects AND logic. Both modes return early on the first element that decides
 * the result and pass that result through ReturnValue.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Landezo.BindingConverter
{
    internal class MLogicConverter : IMultiValueConverter
    {
        #region Implementation of IMultiValueConverter

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (parameter != null)
            {
                // The test is string equality, so only a string parameter "OR" in exactly that
                // case matches.
                if (parameter.Equals("OR"))
                {
                    // In OR mode, any int except -1 counts as true; doubles and other types are
                    // ignored. A null element is skipped.
                    foreach (object v in values)
                    {
                        if (v == null) continue;
                        if (v.GetType() == typeof(bool))
                        {
                            if (v.Equals(true))
                                return ReturnValue(targetType, true); // true, one of the conditions is true;
                        }
                        if (v.GetType() == typeof(int))
                        {
                            if (!v.Equals(-1))
                                return ReturnValue(targetType, true);    // true, one of the conditions is true;
                        }
                        if (v.GetType() == typeof(Visibility))
                        {
                            if (v.Equals(Visibility.Visible))
                                return ReturnValue(targetType, true);    // true, one of the conditions is true;
                        }
                    }
                    // No element matched, which also covers an empty array, so OR mode yields
                    // false.
                    return ReturnValue(targetType, false);
                }
            }
            // AND mode: the result is false on a null, a double that is 0 or NaN, a Visibility
            // other than Visible, an int below 1, a false bool, or a value of any other type.
            // Otherwise the result is true, which includes an empty array.
            foreach (object v in values)
            {
                if (v == null) return ReturnValue(targetType, false);
                if (v.GetType() == typeof(double))
                {
                    if ((double)v == 0 || double.IsNaN((double)v)) return ReturnValue(targetType, false);
                    continue;
                }
                if (v.GetType() == typeof(Visibility))
                {
                    if (!v.Equals(Visibility.Visible))
                        return ReturnValue(targetType, false);
                    continue;
                }
                if (v.GetType() == typeof(int))
                {
                    // Unlike OR mode, 0 counts as false here. For example, {true, 0} gives false,
                    // while {true, 2, Visible} gives true.
                    if ((int)v < 1) return ReturnValue(targetType, false);
                    continue;
                }
                if (v.GetType() != typeof(bool)) return false;
                bool b = (bool)v;
                if (!b) return ReturnValue(targetType, false);   // ein Wert false gefunden = false
            }
            return ReturnValue(targetType, true);
        }

        /// <summary>
        /// Maps the bool to Visible or Collapsed for a Visibility target and returns the plain bool
        /// for every other target type.
        /// </summary>
        private static object ReturnValue(Type targetType, bool value)
        {
            if (targetType == typeof(Visibility))
            {
                return value ? Visibility.Visible : Visibility.Collapsed;
            }
            return value;
        }

        /// <summary>
        /// The converter is one-way only; any attempt to write back throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();

        #endregion
    }
}
