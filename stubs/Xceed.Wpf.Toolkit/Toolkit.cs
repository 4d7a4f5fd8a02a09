// Stand-in for the Extended WPF Toolkit (Xceed.Wpf.Toolkit), which no package registry serves here.
// Holds only the members the program calls: MessageBox (handing on to System.Windows.MessageBox),
// BusyIndicator and DateTimeUpDown, and the toolkit's XAML namespace.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Each call goes to the system message box, so the dialog looks like the plain Windows one and
    /// not like the toolkit's own styled window.
    /// </summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string text) => System.Windows.MessageBox.Show(text);
        public static MessageBoxResult Show(string text, string caption) => System.Windows.MessageBox.Show(text, caption);
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button) =>
            System.Windows.MessageBox.Show(text, caption, button);
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) =>
            System.Windows.MessageBox.Show(text, caption, button, icon);
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon,
            MessageBoxResult defaultResult) => System.Windows.MessageBox.Show(text, caption, button, icon, defaultResult);
        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon) =>
            owner == null ? System.Windows.MessageBox.Show(text, caption, button, icon)
                          : System.Windows.MessageBox.Show(owner, text, caption, button, icon);
    }

    /// <summary>An overlay over its content that shows BusyContent while IsBusy is set.</summary>
    public class BusyIndicator : ContentControl
    {
        /// <summary>
        /// The overlay shows as soon as IsBusy is set. The toolkit instead waits DisplayAfter
        /// first, which is 100 ms by default.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            "IsBusy", typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false, (d, e) => ((BusyIndicator)d).Update()));
        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register(
            "BusyContent", typeof(object), typeof(BusyIndicator), new PropertyMetadata(null, (d, e) => ((BusyIndicator)d).Update()));

        private readonly ContentPresenter _busyPresenter = new ContentPresenter();
        private readonly Border _overlay;

        public BusyIndicator()
        {
            _overlay = new Border {
                Child = new Border { Child = _busyPresenter, Padding = new Thickness(12), Background = System.Windows.SystemColors.ControlBrush,
                    BorderBrush = System.Windows.SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF))
            };
            Template = new ControlTemplate(typeof(BusyIndicator)) { VisualTree = BuildTree() };
            Update();
        }

        private static FrameworkElementFactory BuildTree()
        {
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var overlay = new FrameworkElementFactory(typeof(ContentControl));
            overlay.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding("Overlay") {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            grid.AppendChild(overlay);
            return grid;
        }

        /// <summary>The busy panel laid over the content by the template.</summary>
        public object Overlay => _overlay;

        private void Update()
        {
            _busyPresenter.Content = BusyContent;
            _overlay.Visibility = IsBusy ? Visibility.Visible : Visibility.Collapsed;
        }

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public object BusyContent
        {
            get => GetValue(BusyContentProperty);
            set => SetValue(BusyContentProperty, value);
        }
    }

    /// <summary>A text box that edits a date and time in the given culture.</summary>
    public class DateTimeUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(DateTime?), typeof(DateTimeUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DateTimeUpDown)d).ShowValue()));

        private CultureInfo _cultureInfo = CultureInfo.CurrentCulture;

        /// <summary>
        /// Value is read from the text only when focus leaves, and text that does not parse is
        /// replaced by the last value. Unlike the toolkit control, there are no spin buttons, no
        /// arrow-key steps and no Format property: the general "G" pattern is always shown.
        /// </summary>
        public DateTimeUpDown()
        {
            LostFocus += (o, e) => ReadText();
        }

        public DateTime? Value
        {
            get => (DateTime?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public CultureInfo CultureInfo
        {
            get => _cultureInfo;
            set { _cultureInfo = value ?? CultureInfo.CurrentCulture; ShowValue(); }
        }

        private void ShowValue() => Text = Value?.ToString("G", _cultureInfo) ?? string.Empty;

        private void ReadText()
        {
            if (string.IsNullOrWhiteSpace(Text)) Value = null;
            else if (DateTime.TryParse(Text, _cultureInfo, DateTimeStyles.None, out DateTime v)) Value = v;
            else ShowValue();
        }
    }
}
