/*
 * Validates a bound value against the inclusive range MinValue..MaxValue. Boxed int, float and
 * double values are checked, and NaN is rejected. Any other type passes, and null fails. Failures
 * carry a "min ... max" message, which is passed through the optional converter when one is set.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Landezo.Utils
{
    class NumberInRangeValidationRule : ValidationRule
    {
        public float MaxValue { get; set; }
        public float MinValue { get; set; }
        public IValueConverter Converter { get; set; }
        public string ConverterParameter { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // null value is not valid:
            if (value == null)
            {
                return new ValidationResult(false, GetMessage());
            }

            // distinguish typing:
            if (value.GetType() == typeof(int))
            {
                var val = (int)value;
                // The int is widened to float for the comparison, so both bounds are inclusive:
                // with 0 and 100, the values 0 and 100 pass and 101 fails.
                if (val < MinValue || val > MaxValue)
                {
                    return new ValidationResult(false, GetMessage());
                }
                return ValidationResult.ValidResult;
            }

            if (value.GetType() == typeof(float))
            {
                // NaN must be caught here, because every comparison with NaN is false and NaN
                // would otherwise pass the range test.
                if (float.NaN.Equals(value))
                    return new ValidationResult(false, GetMessage());

                var val = (float)value;
                if (val < MinValue || val > MaxValue)
                {
                    return new ValidationResult(false, GetMessage());
                }
                return ValidationResult.ValidResult;
            }

            if (value.GetType() == typeof(double))
            {
                if (double.NaN.Equals(value))
                    return new ValidationResult(false, GetMessage());

                var val = (double)value;
                if (val < MinValue || val > MaxValue)
                {
                    return new ValidationResult(false, GetMessage());
                }
                return ValidationResult.ValidResult;
            }

            // Values such as strings or decimals are not range-checked.
            return ValidationResult.ValidResult;
        }

        private string GetMessage()
        {
            // With a converter, each bound is converted using its own type as the target type,
            // e.g. 0 and 100 become "0 ... 100" when shown unchanged.
            if(Converter != null)
                return string.Format("{0} ... {1}", Converter.Convert(MinValue, MinValue.GetType(), ConverterParameter, null), Converter.Convert(MaxValue, MaxValue.GetType(), ConverterParameter, null));

            return string.Format("{0} ... {1}", MinValue, MaxValue);
        }
    }
}
