/*
 * A Label subclass for one radar chart axis, holding a numeric Value and a Label text. Both are
 * registered as dependency properties so that they can be bound. The shared change callback copies
 * each new value into the same-named CLR auto-property, and reading that property returns the last
 * copied or directly assigned value.
 */
using System.Windows;
using System.Windows.Controls;

namespace Landezo.Controls.RadarChart
{
    public class RadarChartAxis : Label
    {
        public static readonly DependencyProperty ValueProperty =
    DependencyProperty.Register(nameof(Value), typeof(double), typeof(RadarChartAxis), new FrameworkPropertyMetadata(OnValueChanged));
        public static readonly DependencyProperty LabelProperty =
   DependencyProperty.Register(nameof(Label), typeof(string), typeof(RadarChartAxis), new FrameworkPropertyMetadata(OnValueChanged));

        private static void OnValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var measValueBox = o as RadarChartAxis;
            if (measValueBox == null) return;
            // These are two independent checks rather than an else-if chain. Each one matches the
            // registered property name.
            if (e.Property.ToString() == nameof(measValueBox.Value))
            {
                measValueBox.Value = (double)e.NewValue;
            }
            if(e.Property.ToString() == nameof(measValueBox.Label))
            {
                measValueBox.Label = (string)e.NewValue;
            }
        }

        public double Value { get; set; }
        public string Label { get; set; }
    }
}
