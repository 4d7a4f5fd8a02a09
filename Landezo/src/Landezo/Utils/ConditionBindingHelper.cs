/*
 * Provides the attached properties Visibility and Enabled, which take a Binding object as their
 * value and forward it to the element's real Visibility or IsEnabled property. For Visibility, the
 * binding is cloned and its converter is replaced by BooleanToVisibilityConverter, so a bool
 * source shows or hides the element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Landezo.BindingConverter;

namespace Landezo.Utils
{
    public class ConditionBindingHelper
    {
        public static BooleanToVisibilityConverter _BooleanToVisibilityConverter = new BooleanToVisibilityConverter();

        public static DependencyProperty VisibilityProperty = DependencyProperty.RegisterAttached(
            "Visibility", typeof(object), typeof(ConditionBindingHelper),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ConditionChanged));


        public static DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
            "Enabled", typeof(object), typeof(ConditionBindingHelper),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ConditionChanged));

        private static void ConditionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is a Binding only when a Binding object itself was stored as the value; any
            // other value, including null, leaves binding null and clears the target binding.
            var binding = e.NewValue as Binding;
            var control = d as FrameworkElement;
            if (control == null)
                return;

            // Both properties share this callback, so the registered name picks the target, and
            // any name other than "Visibility" is handled as Enabled.
            if (e.Property.Name == "Visibility")
            {
                if (binding == null)
                    BindingOperations.ClearBinding(control, UIElement.VisibilityProperty);
                else
                {
                    var newBinding = BindingHelper.CloneBinding(binding);
                    // Cloning keeps the caller's Binding unchanged while its converter is
                    // replaced; any converter the caller set is dropped.
                    newBinding.Converter = _BooleanToVisibilityConverter;
                    control.SetBinding(UIElement.VisibilityProperty, newBinding);
                }
            }
            else
            {
                if (binding == null)
                    BindingOperations.ClearBinding(control, UIElement.IsEnabledProperty);
                else
                {
                    // The Enabled binding is applied unchanged, so its source has to produce a
                    // value that IsEnabled accepts as a bool.
                    control.SetBinding(UIElement.IsEnabledProperty, binding);
                }
            }
        }

        public static object GetVisibility(DependencyObject obj)
        {
            return obj.GetValue(VisibilityProperty);
        }

        public static void SetVisibility(DependencyObject obj, object value)
        {
            obj.SetValue(VisibilityProperty, value);
        }

        public static object GetEnabled(DependencyObject obj)
        {
            return obj.GetValue(EnabledProperty);
        }

        public static void SetEnabled(DependencyObject obj, object value)
        {
            obj.SetValue(EnabledProperty, value);
        }
    }
}
