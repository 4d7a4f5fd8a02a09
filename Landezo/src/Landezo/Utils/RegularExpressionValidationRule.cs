using Landezo.Configuration;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Landezo.Utils
{
    //Overriding class :
    class RegularExpressionValidationRule : System.Windows.Controls.ValidationRule
    {

        public string ValidRegEx
        {
            get;
            set;
        }
        public string ValidationErrorMessage
        {
            get;
            set;
        }

        /// <summary>
        /// A null value or an empty pattern counts as invalid. The pattern is compiled on each
        /// call, so a malformed one throws ArgumentException. IsMatch accepts a match anywhere in
        /// the text unless the pattern is anchored with ^ and $.
        /// </summary>
        public override System.Windows.Controls.ValidationResult Validate(object value,
        System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null || string.IsNullOrEmpty(this.ValidRegEx))
            {
                return new System.Windows.Controls.ValidationResult(false, GetMessage());
            }

            Regex validationExpression = new Regex(this.ValidRegEx);
            string stringValue = value.ToString();

            if (validationExpression.IsMatch(stringValue))
            {
                //return a new ValidationResult object with parameter IsValid = true
                return System.Windows.Controls.ValidationResult.ValidResult;

            }
            //return a new ValidationResult object with parameter IsValid = false
            return new System.Windows.Controls.ValidationResult(false, GetMessage());


        }

        /// <summary>
        /// The failure message is the configured error message, or the pattern text when none is set.
        /// </summary>
        private string GetMessage()
        {
            return string.Format("{0}", string.IsNullOrEmpty(this.ValidationErrorMessage) ? this.ValidRegEx : this.ValidationErrorMessage);
        }

    }
}
