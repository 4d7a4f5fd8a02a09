/*
 * Writes a value to the source of a control's existing binding without touching the control
 * itself. A private DependencyObject is bound TwoWay to the same data item, path and converter,
 * and setting its property pushes the value back through the converter into the source. One shared
 * shadow instance is rebound on every call.
 */
using System.Windows;
using System.Windows.Data;

namespace Landezo.Utils
{
    public static class BindingPropertyPathHelper 
    {
        private static readonly ShadowObject Shadow = new ShadowObject();

        private class ShadowObject : DependencyObject
        {
            public static readonly DependencyProperty ValueProperty =
                DependencyProperty.Register("Value", typeof(object), typeof(ShadowObject),
                    new UIPropertyMetadata(null));
        }

        /// <summary>
        /// Sets the given value on the binding path for the given control and 
        /// property. The control must already have a binding on the dependency
        /// property. The value will be set that the source object of the 
        /// binding on that control sees the given value at the binding path 
        /// defined for this control and property.
        /// </summary>
        public static void SetValue(DependencyObject control, DependencyProperty dependencyProperty, object value)
        {
            var expression = BindingOperations.GetBindingExpression(control, dependencyProperty);

            // If the property has no binding, there is no source to write to and the call does
            // nothing.
            if (expression != null)
            {
                // The source is the expression's resolved DataItem, so a binding that used
                // ElementName or RelativeSource still writes to the object it actually resolved
                // to.
                var binding = new Binding(expression.ParentBinding.Path.Path)
                {
                    Mode = BindingMode.TwoWay,
                    Source = expression.DataItem,
                    Converter = expression.ParentBinding.Converter,
                    ConverterParameter = expression.ParentBinding.ConverterParameter
                };

                BindingOperations.SetBinding(Shadow, ShadowObject.ValueProperty, binding);

                Shadow.SetValue(ShadowObject.ValueProperty, value);
            }
        }
    }
}
