using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Landezo.Configuration;
using Landezo.Utils;

namespace Landezo.Controls
{
    /// <summary>
    /// Numeric editor of a device parameter. Setting Parameter puts the parameter's formatter and a
    /// ParameterValidationRule on the Value binding. The formatter is read at each conversion, so
    /// callers may set Parameter.Formatter after Parameter.
    /// </summary>
    public class MeasValueTextBox : NumericTextBox
    {
        private Parameter _parameter;
        private ParameterValidationRule _rule;

        public Parameter Parameter
        {
            get { return _parameter; }
            set
            {
                _parameter = value;
                if (_rule != null)
                {
                    _rule.Parameter = value;
                    return;
                }
                BindingExpression be = GetBindingExpression(ValueProperty);
                if (value == null || be == null)
                    return;
                _rule = new ParameterValidationRule { Parameter = value, ValidationStep = ValidationStep.ConvertedProposedValue };
                Binding b = BindingHelper.CloneBinding(be.ParentBinding);
                b.Converter = new FormatterConverter(this);
                b.ValidationRules.Add(_rule);
                SetBinding(ValueProperty, b);
            }
        }

        /// <summary>
        /// The formatter shows the value as text, so the typed text is handed back to it as the
        /// value.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == TextProperty && Value is string && !Text.Equals(Value))
                Value = Text;
        }

        private class FormatterConverter : IValueConverter
        {
            private readonly MeasValueTextBox _box;

            public FormatterConverter(MeasValueTextBox box)
            {
                _box = box;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var formatter = _box.Parameter?.Formatter;
                return formatter == null ? value : formatter.Convert(value, targetType, parameter, culture);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var formatter = _box.Parameter?.Formatter;
                return formatter == null ? value : formatter.ConvertBack(value, targetType, parameter, culture);
            }
        }
    }
}
