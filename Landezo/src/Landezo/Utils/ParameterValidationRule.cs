/*
 * Checks a bound value against a configuration Parameter as a WPF validation rule and builds the
 * error text shown on failure. Validate hands the check to DeviceParameters.Validate. GetMessage
 * describes the allowed range from DeviceParameters.Range in the form that the parameter's value
 * type calls for.
 */
using Landezo.Configuration;
using DORRIRIO.KeyModul;
using System;
using System.Globalization;
using System.Text;
using System.Windows.Controls;

namespace Landezo.Utils
{
    //Overriding class :
    class ParameterValidationRule : System.Windows.Controls.ValidationRule
    {

        /// <summary>
        /// With no Parameter set, every value is accepted.
        /// </summary>
        public Configuration.Parameter Parameter
        {
            get;
            set;
        }
        //Overriding Method:
        public override System.Windows.Controls.ValidationResult Validate(object value,
        System.Globalization.CultureInfo cultureInfo)
        {
            bool inRange = true;

            //checks to see if text is with in limits
            if (Parameter != null)
                inRange = DeviceParameters.Validate(Parameter, value);



            // HasError is only cleared here; a failing value leaves it as it was.
            if (inRange == true)
            {
                if (Parameter != null)
                    Parameter.HasError = false;
                //return a new ValidationResult object with parameter IsValid = true

                return System.Windows.Controls.ValidationResult.ValidResult;
            }
            else return new System.Windows.Controls.ValidationResult(false, GetMessage(value, cultureInfo));
        }

        /// <summary>
        /// Numeric types give "min ... max", passed through Parameter.Formatter when one is set.
        /// Duration gives "&lt; " followed by the maximum, taken as seconds and printed as a time.
        /// Any other type, or no Parameter, gives the value followed by ": ungültig".
        /// </summary>
        public string GetMessage(object value, CultureInfo cultureInfo)
        {
            if (Parameter != null && (Parameter.ValueType == typeof(float) || Parameter.ValueType == typeof(double) || 
                                        Parameter.ValueType == typeof(byte) || Parameter.ValueType == typeof(Int16) || Parameter.ValueType == typeof(UInt16) ||
                                        Parameter.ValueType == typeof(Int32) || Parameter.ValueType == typeof(UInt32) || Parameter.ValueType == typeof(int)))
            {
                float minValue = DeviceParameters.Range(Parameter.Range)[0];
                float maxValue = DeviceParameters.Range(Parameter.Range)[1];

                if (Parameter.Formatter != null)
                {
                    return string.Format("{0} ... {1}",
                        Parameter.Formatter.Convert(minValue, minValue.GetType(), null, cultureInfo),
                        Parameter.Formatter.Convert(maxValue, maxValue.GetType(), null, cultureInfo),
                        cultureInfo);
                }
                else
                    return string.Format("{0} ... {1}", minValue, maxValue, cultureInfo);
            }
            else if (Parameter != null && Parameter.ValueType == typeof(System.Windows.Duration))
            {
                int maxValue = 0;
                try
                {
                    // A maximum outside the Int32 range makes the message empty.
                    maxValue = Convert.ToInt32(DeviceParameters.Range(Parameter.Range)[1]);
                }
                catch (OverflowException)
                {
                    return "";
                }

                // This branch needs Parameter.Formatter to be set. Each of dd, hh, mm and ss gets
                // an escaped colon in front, so the format "hhmmss" becomes \:hh\:mm\:ss. For 3725
                // seconds it then prints ":01:02:05", and dropping the leading colon gives "<
                // 01:02:05".
                string fs = Parameter.Formatter._PrintFormatString;
                string[] deleteStrings = { "dd", "hh", "mm", "ss" };
                foreach (string delStr in deleteStrings)
                {
                    fs = fs.Replace(delStr, @"\:" + delStr);
                }
                TimeSpan ts = new TimeSpan(0, 0, maxValue);


                string timeStr = ts.ToString(fs, cultureInfo);

                //drop first split character
                return "< " + timeStr.Substring(1);
            }
            else return string.Format("{0}: ungültig", value);
        }

    }
}
