/*
 * Copies a WPF Binding into a new Binding with the same settings, so the copy can take a different
 * converter without changing the original binding that other elements may still use.
 */
using System;
using System.Windows.Data;

namespace Landezo.Utils
{
    /// <summary>
    /// Helper Class for Cloning of WPF Bindings
    /// </summary>
    internal class BindingHelper
    {
        /// <summary>
        /// Cloning any WPF Binding
        /// </summary>
        public static System.Windows.Data.Binding CloneBinding(BindingBase bindingBase)
        {
            Binding binding = bindingBase as Binding;
            if (binding != null)
            {
                Binding result = new Binding
                {
                    Source = binding.Source ?? System.Windows.DependencyProperty.UnsetValue,
                    AsyncState = binding.AsyncState,
                    BindingGroupName = binding.BindingGroupName,
                    BindsDirectlyToSource = binding.BindsDirectlyToSource,
                    Converter = binding.Converter,
                    ConverterCulture = binding.ConverterCulture,
                    ConverterParameter = binding.ConverterParameter,
                    FallbackValue = binding.FallbackValue,
                    IsAsync = binding.IsAsync,
                    Mode = binding.Mode,
                    NotifyOnSourceUpdated = binding.NotifyOnSourceUpdated,
                    NotifyOnTargetUpdated = binding.NotifyOnTargetUpdated,
                    NotifyOnValidationError = binding.NotifyOnValidationError,
                    Path = binding.Path,
                    StringFormat = binding.StringFormat,
                    TargetNullValue = binding.TargetNullValue,
                    UpdateSourceExceptionFilter = binding.UpdateSourceExceptionFilter,
                    UpdateSourceTrigger = binding.UpdateSourceTrigger,
                    ValidatesOnDataErrors = binding.ValidatesOnDataErrors,
                    ValidatesOnExceptions = binding.ValidatesOnExceptions,
                    XPath = binding.XPath
                };
                // ValidationRules has no setter, so the rules are added one by one; the same rule
                // instances end up shared by the original and the copy.
                foreach (var rule in binding.ValidationRules)
                {
                    result.ValidationRules.Add(rule);
                }
                return result;
            }
            // A null input and BindingBase types other than Binding, such as MultiBinding or
            // PriorityBinding, reach this point and give null.
            return null;
        }
    }
}
