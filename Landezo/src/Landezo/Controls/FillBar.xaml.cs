/*
 * Wraps a ProgressBar fixed to a 0–100 range and sets its value from the Percentage dependency
 * property, clamping out-of-range input: for example, 130 shows 100 and −5 shows 0. Percentage
 * defaults to NaN, and because every comparison with NaN is false, a NaN value leaves the bar
 * unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace Landezo.Controls
{
	public partial class FillBar : UserControl
	{
        #region Dependency properties

        public static readonly DependencyProperty PercentageProperty =
            DependencyProperty.Register("Percentage", typeof(double), typeof(FillBar),
                new FrameworkPropertyMetadata(
                    double.NaN,
                    new PropertyChangedCallback(OnPercentageChanged)
                    ));

        private static void OnPercentageChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            FillBar fb = o as FillBar;
            if (fb == null) return;
            double pct = (double)e.NewValue;
            if (pct >= 0 && pct <= 100)
            {
                fb.ProgressBar.Value = pct;
            }
            else if (pct > 100)
            {
                fb.ProgressBar.Value = 100;
            }
            else if (pct < 0)
            {
                fb.ProgressBar.Value = 0;
            }
        }

        #endregion

        public FillBar()
        {
            // The named ProgressBar exists only after InitializeComponent, so the range is set
            // afterwards.
            InitializeComponent();
            ProgressBar.Minimum = 0;
            ProgressBar.Maximum = 100;
            ProgressBar.Value = 0;
        }

        public double Percentage
        {
            get
            {
                return (double)GetValue(PercentageProperty);
            }
            set
            {
                SetValue(PercentageProperty, value);
            }
        }
    }
}
