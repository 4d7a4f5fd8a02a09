/*
 * Provides a XAML markup extension that wraps a binding with a LocalizationConverter and can later
 * make that binding read its value again. ProvideValue records the target object and property, and
 * LanguageChanged reads them, so ProvideValue has to run first. For a dependency property target,
 * the binding expression is refreshed through UpdateTarget. A plain CLR property target is
 * refreshed only if its object implements IBindingRefresher.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Landezo.BindingConverter
{
    /// <summary>
    /// The LocalizedBinding markup extension
    /// allows properties to be automatically localized without additional programming.
    /// </summary>
    [ContentProperty("Parameters")]
    class LocalizedBinding : BindingDecoratorBase
    {
        /// <summary>
        /// ProvideValue sets these fields. _property is set for dependency properties and
        /// _propertyInfo for CLR properties, so at most one of the two is non-null.
        /// </summary>
        private DependencyObject _target;
        private DependencyProperty _property;
        private PropertyInfo _propertyInfo;

        public LocalizedBinding(string path)
        {
            Binding.Path = new PropertyPath(path);
            Binding.Converter = new LocalizationConverter();
        }

        /// <summary>
        /// Triggers an update of the target binding when the
        /// culture changes.
        /// </summary>
        private void LanguageChanged(object sender, EventArgs e)
        {
            if (_target != null && _property != null)
            {
                BindingExpression expression = BindingOperations.GetBindingExpression(this._target, this._property);
                if (expression != null)
                {
                    expression.UpdateTarget();
                }

            }
            else if (_target != null && _propertyInfo != null)
            {               
                if (this._target is IBindingRefresher refresher)
                {
                    refresher.RefreshBinding();
                }
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (!(serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget target))
            {
                // Without a target service, the extension returns itself instead of a value.
                return this;
            }

            _target = target.TargetObject as DependencyObject;
            _property = target.TargetProperty as DependencyProperty;
            _propertyInfo = target.TargetProperty as PropertyInfo;

            if (_property == null || _target == null)
            {
                // When the target is not a dependency property on a DependencyObject, for example
                // a CLR property, the extension returns itself and no binding is created.
                return this;
            }

            return Binding.ProvideValue(serviceProvider);
        }
    }
}
