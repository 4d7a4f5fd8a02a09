/*
 * A dialog window for entering the minimum and maximum of an axis, each with a unit label. The
 * parameterized constructor replaces the value binding of both numeric boxes with one that updates
 * on lost focus, checks a float range and can apply a caller-supplied converter. OK, Return,
 * Escape and the close button all go through one handler. The OK path accepts only when neither
 * binding reports an error and the minimum is below the maximum.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Landezo.Utils;

namespace Landezo.Controls.TimingDiagram
{
    public partial class AxisPropertiesDialog : Window
    {
        public double MinValue { get; set; }

        public double MaxValue { get; set; }

        /// <summary>
        /// Minium value limiting the minimum of the both inputs
        /// </summary>
        public float ConstraintMinValue { get; set; }

        /// <summary>
        /// Maximum value limiting the maximum of the both inputs
        /// </summary>
        public float ConstraintMaxValue { get; set; }

        public IValueConverter Converter { get; set; }
        
        public string ConverterParameter { get; set; }

        public AxisPropertiesDialog()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Standard constructor
        /// </summary>
        /// <param name="minValue"></param>
        /// <param name="maxValue"></param>
        /// <param name="constraintMinValue">Minimum value that the input may have</param>
        /// <param name="constraintMaxValue">Maximum value that the input may have</param>
        /// <param name="unit"></param>
        /// <param name="converter">Standards converter in C# style</param>
        /// <param name="converterParameter">Standard converter parameter</param>
        public AxisPropertiesDialog(double minValue, double maxValue, double constraintMinValue, double constraintMaxValue,
            string unit, IValueConverter converter, string converterParameter)
        {
            InitializeComponent();

            MinimumUnitTb.Text = MaximumUnitTb.Text = "[" + unit + "]";

            // A box with no existing binding on ValueProperty is skipped. The new binding copies
            // only Path and RelativeSource from the old one, so it drops any other settings made
            // in markup.
            var inputs = new[] { MinimumTb, MaximumTb };
            foreach (var tb in inputs)
            {
                var oldBinding = BindingOperations.GetBinding(tb, NumericTextBox.ValueProperty);
                if (oldBinding == null)
                    continue;

                //Create new binding to set a custom one in the dialog
                var myBinding = new Binding
                {
                    Path = oldBinding.Path,
                    RelativeSource = oldBinding.RelativeSource,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
                };

                // The range rule is the only rule added, so the casts of index 0 below find it.
                // With ConvertedProposedValue it runs after the entered value has been converted
                // back. The constraints are narrowed to float, and each loop pass writes the same
                // values to the properties.
                myBinding.ValidationRules.Add(new NumberInRangeValidationRule()
                    {ValidationStep = ValidationStep.ConvertedProposedValue});

                ((NumberInRangeValidationRule)myBinding.ValidationRules[0]).MaxValue = ConstraintMaxValue
                    = (float)constraintMaxValue;

                ((NumberInRangeValidationRule)myBinding.ValidationRules[0]).MinValue = ConstraintMinValue
                    = (float)constraintMinValue;

                // Without a converter, the Converter and ConverterParameter properties are not
                // assigned, and the rule gets no converter.
                if (converter != null)
                {
                    myBinding.Converter = Converter = converter;
                    myBinding.ConverterParameter = ConverterParameter = converterParameter;
                    ((NumberInRangeValidationRule)myBinding.ValidationRules[0]).Converter = converter;
                    ((NumberInRangeValidationRule)myBinding.ValidationRules[0]).ConverterParameter = converterParameter;
                }

                //Set up binding
                tb.SetBinding(NumericTextBox.ValueProperty, myBinding);
            }


            MinValue = minValue;
            MaxValue = maxValue;

            // A newly created window has no owner here, so the application's main window becomes
            // the owner. A caller can still replace it afterwards.
            if (Owner == null) Owner = Application.Current.MainWindow;
        }


        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Both keys call the click handler with null event args. Return acts as OK and still
            // has to pass validation.
            if (e.Key == Key.Escape) CloseBt_Click(CloseBt, null);
            if (e.Key == Key.Return) CloseBt_Click(OkBt, null);
        }

        private void CloseBt_Click(object sender, RoutedEventArgs e)
        {
            // Only the OK button validates. Any other sender closes with a false result.
            // DialogResult is assigned only while the window is visible.
            if (sender.Equals(OkBt))
            {
                if (!FieldsValid()) return;
                if (IsVisible) DialogResult = true;
            }
            else
            {
                if (IsVisible) DialogResult = false;
            }

            Close();
        }
        
        /// <summary>
        /// Binding errors are checked first. The order check runs only when both boxes pass their
        /// range rules.
        /// </summary>
        private bool FieldsValid()
        {
            var inputs = new[] { MaximumTb, MinimumTb };
            foreach (var tb in inputs)
            {
                //Return if an error exist
                var exp = tb.GetBindingExpression(NumericTextBox.ValueProperty);
                if (exp == null)
                    continue;

                if (exp.HasError)
                    return false;
            }

            // Equal values are rejected as well. For example, minimum 5 and maximum 5 shows the
            // "MIN>=MAX" message and keeps the dialog open.
            if (Convert.ToDouble(MinimumTb.Value) >= Convert.ToDouble(MaximumTb.Value))
            {
                ErrorMessage.Content = Localization.Translate.Get("MIN") + ">=" + Localization.Translate.Get("MAX");
                ErrorMessagePanel.Visibility = Visibility.Visible;
                return false;
            }

            ErrorMessagePanel.Visibility = Visibility.Hidden;
            ErrorMessage.Content = "";

            return true;
        }

        /// <summary>
        /// Revalidates when a box loses focus so the error panel follows the user's edits. The
        /// result is ignored here.
        /// </summary>
        private void Tb_LostFocus(object sender, RoutedEventArgs e)
        {
            FieldsValid();
        }
    }
}
