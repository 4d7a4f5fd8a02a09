/*
 * Produces the translated label for a unit and takes UnitConverter's static display flags into
 * account. A string is treated as a translation key, and the LIA_UNIT_DEG_C and LIA_UNIT_US_CM
 * keys are swapped for LIA_UNIT_DEG_F and LIA_UNIT_US_M when the flags call for it. A UnitCodes
 * value is translated through its enum member name.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using System.Windows.Markup;
namespace Landezo.BindingConverter
{
    public class UnitToUnitStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return "";
            if (value is string s)
            {
                if (s.Equals("LIA_UNIT_DEG_C") && UnitConverter.IsTemperatureUnitFahrenheit)
                {
                    return Localization.Translate.Get("LIA_UNIT_DEG_F");
                }
                else if (s.Equals("LIA_UNIT_US_CM") && !UnitConverter.IsConductanceCm)
                {
                    return Localization.Translate.Get("LIA_UNIT_US_M");
                }
                else
                    return Localization.Translate.Get(s);
            }
            // A non-string value that is not a UnitCodes yields an empty string, and so does the
            // code -1.
            if ( value.GetType() != typeof(Types.MeasValueTypes.UnitCodes))
                return "";
            if ((int)value == -1)
                return "";
            string r = Enum.GetName(typeof(Types.MeasValueTypes.UnitCodes), value);
            // Enum.GetName returns null for a number with no matching member, which also gives an
            // empty string.
            return r == null ? "" : Localization.Translate.Get(r);
        }


        /// <summary>
        /// One-way only; ConvertBack throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

}
