/*
 * A user control that shows one measurement as a description, a formatted value, a unit, an
 * optional channel tag and a status text. Bound values arrive through six dependency properties,
 * and every one of them shares a single change callback. That callback copies the new value into
 * the same-named CLR property, and the setter writes it into the named XAML elements. The CLR
 * properties keep their own state in backing fields or UI element text rather than reading the
 * dependency properties back. Status colouring depends on the value that is current when the
 * status is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static Landezo.Types.MeasValueTypes;
using System.Windows.Media;
using System.Diagnostics;
using Localization;

namespace Landezo.Controls
{
    /// <summary>
    /// Interaktionslogik für MeasValueBox.xaml
    /// </summary>
    public partial class MeasValueBox : UserControl
    {
        #region DependencyProperties
        /// <summary>
        /// NaN is the default, so an unbound box shows the dash placeholder text rather than a
        /// number.
        /// </summary>
        public static readonly DependencyProperty MeasureValueProperty =
    DependencyProperty.Register("MeasureValue", typeof(double), typeof(MeasValueBox), new FrameworkPropertyMetadata(double.NaN, OnValueChanged));
        public static readonly DependencyProperty MeasureUnitProperty =
    DependencyProperty.Register("MeasureUnit", typeof(string), typeof(MeasValueBox), new FrameworkPropertyMetadata(null, OnValueChanged));
        public static readonly DependencyProperty MeasureDescriptionProperty =
    DependencyProperty.Register("MeasureDescription", typeof(string), typeof(MeasValueBox), new FrameworkPropertyMetadata(null, OnValueChanged));
        public static readonly DependencyProperty MeasureDecimalPointProperty =
    DependencyProperty.Register("MeasureDecimalPoint", typeof(int), typeof(MeasValueBox), new FrameworkPropertyMetadata(0, OnValueChanged));
        public static readonly DependencyProperty MeasureStatusProperty =
    DependencyProperty.Register("MeasureStatus", typeof(StatusCodes), typeof(MeasValueBox), new FrameworkPropertyMetadata(StatusCodes.MWSTATUS_OK, OnValueChanged));
        public static readonly DependencyProperty ChannelProperty =
    DependencyProperty.Register("Channel", typeof(string), typeof(MeasValueBox), new FrameworkPropertyMetadata(null, OnValueChanged));
        #endregion
        #region Members
        /// <summary>
        /// Backing field that the status setter and the colour logic read. It is separate from the
        /// value held by MeasureStatusProperty.
        /// </summary>
        private StatusCodes _measureStatus = StatusCodes.MWSTATUS_OK;
        /// <summary>
        /// Read by the status setter when it decides the colour, so the value and status
        /// assignments interact.
        /// </summary>
        private double _measureValue = double.NaN;
        #endregion
        #region Properties
        public string MeasureDescription
        {
            get => DescriptionText.Text;
            set => DescriptionText.Text = value;
        }
        public string MeasureUnit
        {
            get => UnitText.Text;
            set
            {
                // The units pH and rH go into the left-hand text element. Every other unit goes
                // into the right-hand one, and the element not in use is cleared.
                if (value == "pH" || value == "rH")
                {
                    UnitTextLeft.Text = value;
                    UnitText.Text = "";
                }
                else
                {
                    UnitTextLeft.Text = "";
                    UnitText.Text = value;
                }
            }
        }
        public string Channel
        {
            get => ChannelText.Content.ToString();
            set
            {
                // A null or empty channel collapses the label, so it takes no layout space.
                ChannelText.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
                ChannelText.Content = value;
            }
        }
        public StatusCodes MeasureStatus
        {
            get => _measureStatus;
            set
            {
                _measureStatus = value;
                // double.Equals treats NaN as equal to NaN, unlike ==, so this test does detect a
                // missing value. With no value, or with OK or OK_CONST, the else branch resets the
                // display to black with no status text.
                if (!_measureValue.Equals(double.NaN) && _measureStatus != StatusCodes.MWSTATUS_OK && _measureStatus != StatusCodes.MWSTATUS_OK_CONST)
                {
                    // A status equal to the enum default changes neither colours nor text. The
                    // previous look stays in place.
                    if (_measureStatus != default(StatusCodes))
                    {
                        ValueText.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                        UnitText.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                        // The enum member name is the translation key. The same translated text
                        // fills both the status line and the tooltip.
                        StatusText.Text = TranslationManager.Instance.Translate(_measureStatus.ToString(), "Text").ToString();
                        ToolTip = TranslationManager.Instance.Translate(_measureStatus.ToString(), "Text").ToString();
                    }
                }
                else
                {
                    StatusText.Text = "";
                    ValueText.Foreground = Brushes.Black;
                    UnitText.Foreground = Brushes.Black;
                    ToolTip = null;
                }
                // The manual marker is shown only for OK_CONST. This is independent of the colour
                // branch above.
                this.ManualText.Visibility = _measureStatus == StatusCodes.MWSTATUS_OK_CONST ? Visibility.Visible : Visibility.Hidden;
            }
        }
        public double MeasureValue
        {
            get => _measureValue;
            set
            {
                _measureValue = value;
                // The format is built from MeasureDecimalPoint at the moment of assignment. For
                // example, with 2 places the format is "0.00", and 3.14159 becomes "3.14" with the
                // current culture's separator.
                ValueText.Text = _measureValue.Equals(double.NaN) ? "-----,--" : _measureValue.ToString("0." + new string('0', MeasureDecimalPoint));
            }
        }
        /// <summary>
        /// This is a plain auto-property, so the decimal-point callback has to reassign
        /// MeasureValue to reformat the text.
        /// </summary>
        public int MeasureDecimalPoint { get; set; }
        #endregion
        #region Events
        public MeasValueBox()
        {
            InitializeComponent();
        }
        /// <summary>
        /// DependencyProperty.ToString() returns the registered name, so each branch matches on the
        /// name used in Register. Assigning through the CLR setter does not call SetValue, so the
        /// callback does not re-enter itself.
        /// </summary>
        private static void OnValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var measValueBox = o as MeasValueBox;
            if (measValueBox == null) return;
            if (e.Property.ToString() == nameof(measValueBox.MeasureValue))
            {
                measValueBox.MeasureValue = (double)e.NewValue;
            }
            else if (e.Property.ToString() == nameof(measValueBox.MeasureStatus))
            {
                measValueBox.MeasureStatus = (StatusCodes)e.NewValue;
            }
            else if (e.Property.ToString() == nameof(measValueBox.MeasureDecimalPoint))
            {
                measValueBox.MeasureDecimalPoint = (int)e.NewValue;
                // Recalculate Value because decimal point has changed
                measValueBox.MeasureValue = measValueBox.MeasureValue;
            }
            else if (e.Property.ToString() == nameof(measValueBox.MeasureUnit))
            {
                measValueBox.MeasureUnit = e.NewValue as string;
            }
            else if (e.Property.ToString() == nameof(measValueBox.MeasureDescription))
            {
                measValueBox.MeasureDescription = e.NewValue as string;
            }
            else if (e.Property.ToString() == nameof(measValueBox.Channel))
            {
                measValueBox.Channel = e.NewValue as string;
            }
            else
            {
                Trace.TraceError("unknown property: " + e.Property?.ToString());
            }
        }

        private void BoxCloseBt_Click(object sender, RoutedEventArgs e)
        {
            // Collapses the whole control, not only the close button.
            Visibility = Visibility.Collapsed;
        }
        #endregion

        private void BackgroundButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Raises a synthetic left-button MouseDown on this control, with timestamp 0, so
            // listeners on the box react to a press anywhere on the background button.
            this.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
            {
                RoutedEvent = Mouse.MouseDownEvent
            });  
           
        }
    }
}
