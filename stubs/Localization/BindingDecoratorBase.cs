// Stand-in for the Localization library's BindingDecoratorBase, which no package registry serves: a markup
// extension that wraps a Binding (Path, Converter, ... are set on it); its subclass provides the value.
// It keeps the namespace of its one subclass, Landezo.BindingConverter.LocalizedBinding, which names it without a using.
using System.Windows.Data;
using System.Windows.Markup;

namespace Landezo.BindingConverter
{
    public abstract class BindingDecoratorBase : MarkupExtension
    {
        public Binding Binding { get; set; } = new Binding();
    }
}
