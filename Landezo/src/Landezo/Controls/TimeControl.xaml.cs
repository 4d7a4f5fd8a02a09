/*
 * Edits a duration stored as a whole number of seconds, split into day, hour, minute and second
 * boxes with unit labels. TimeFormat chooses the visible boxes and their navigation order, and a
 * leading "dd" or "ddd" limits the digits the day box accepts. OnValueChanged fills the boxes from
 * the bound seconds. When focus leaves the group, the boxes are parsed, summed into total seconds
 * and written back in the Value's existing unsigned type. Overflow is reported through the
 * binding's validation.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Diagnostics;
using Landezo.Configuration;
using Landezo.Utils;

namespace Landezo.Controls
{
    /// <summary>
    /// Interaction logic for TimeControl.xaml
    /// </summary>
    public partial class TimeControl : UserControl
    {
        private string _TimeFormat;
        private Parameter _Parameter;
        /// <summary>
        /// Binds two-way by default so edits flow back to the source. The change callback also
        /// fires for this control's own SetValue calls.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(object), typeof(TimeControl),
              new FrameworkPropertyMetadata(null, OnValueChanged) { BindsTwoWayByDefault = true });

        public TimeControl()
        {
            InitializeComponent();

            // Boxes absent from TimeFormat are never written again, so they keep this zero and
            // contribute nothing to the total.
            DaysTb.Text = HoursTb.Text = MinutesTb.Text = SecondsTb.Text = "0";
        }

        /// <summary>
        /// Kept in step with the dependency property by OnValueChanged; the lost-focus handler
        /// reads it to compare against and to pick the type to write back.
        /// </summary>
        public object Value { get; set; }


        public string TimeFormat
        {
            get => _TimeFormat;
            set
            {
                _TimeFormat = value;

                InitFields();
            }
        }
        /// <summary>
        /// Visible boxes in days, hours, minutes, seconds order; arrow, Home and End navigation use
        /// positions in this list.
        /// </summary>
        readonly List<TextBox> _timeItems = new List<TextBox>();


        private void InitFields()
        {
            if (TimeFormat == null)
                return;

            if (TimeFormat.Contains("d"))
            {
                // The length is limited only when the format begins with the day letters. A single
                // "d", or day letters later in the string, leaves MaxLength as it was.
                if (TimeFormat.StartsWith("ddd"))
                {
                    DaysTb.MaxLength = 3;
                }
                else if (TimeFormat.StartsWith("dd"))
                {
                    DaysTb.MaxLength = 2;
                }

                DaysTb.Visibility = DaysUnit.Visibility = Visibility.Visible;
                _timeItems.Add(DaysTb);
            }
            if (TimeFormat.Contains("h"))
            {
                HoursTb.Visibility = HoursUnit.Visibility = Visibility.Visible;
                _timeItems.Add(HoursTb);
            }
            if (TimeFormat.Contains("m"))
            {
                MinutesTb.Visibility = MinutesUnit.Visibility = Visibility.Visible;
                _timeItems.Add(MinutesTb);
            }
            if (TimeFormat.Contains("s"))
            {
                SecondsTb.Visibility = SecondsUnit.Visibility = Visibility.Visible;
                _timeItems.Add(SecondsTb);
            }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is TimeControl me))
                return;
            if (e.Property == ValueProperty)
            {
                me.Value = e.NewValue;

                int seconds = 0;
                try
                {
                    // A null Value gives 0, and a value beyond int range is caught and also leaves
                    // 0.
                    seconds = Convert.ToInt32(me.Value);
                }
                catch (OverflowException)
                {
                    ;
                }

                Duration duration = new Duration(new TimeSpan(0, 0, seconds));
                if (me.TimeFormat == null)
                    return;

                if (me.TimeFormat.Contains("d"))
                {
                    // Days are shown without padding or an upper limit; for example, 90000 seconds
                    // shows 1.
                    me.DaysTb.Text = duration.TimeSpan.Days.ToString();
                }
                if (me.TimeFormat.Contains("h"))
                {
                    // With a day box, hours wrap within the day, so 90000 seconds shows 1 day and
                    // 1 hour. Without one, all hours go into this box, so the same value shows 25.
                    if (me.TimeFormat.Contains("d")) // h:mm:ss
                        me.HoursTb.Text = duration.TimeSpan.Hours.ToString();
                    else // h:mm
                        me.HoursTb.Text = ((int)duration.TimeSpan.TotalHours).ToString();
                }
                if (me.TimeFormat.Contains("m"))
                {
                    me.MinutesTb.Text = duration.TimeSpan.Minutes.ToString();
                }
                if (me.TimeFormat.Contains("s"))
                {
                    me.SecondsTb.Text = duration.TimeSpan.Seconds.ToString();
                }
            }
        }

        private void UserControl_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Focus moving between the four boxes commits nothing; only leaving the group does.
            if (!((e.NewFocus == DaysTb) || (e.NewFocus == HoursTb) || (e.NewFocus == MinutesTb) || (e.NewFocus == SecondsTb)))
            {
                foreach (TextBox tb in new TextBox[] { DaysTb, HoursTb, MinutesTb, SecondsTb })
                {
                    // Empty or non-numeric text becomes "0", so the four parses below succeed.
                    if (!int.TryParse(tb.Text, out _))
                    {
                        tb.Text = "0";
                    }
                }
                if (int.TryParse(DaysTb.Text, out int d) && int.TryParse(HoursTb.Text, out int h) && int.TryParse(MinutesTb.Text, out int m) && int.TryParse(SecondsTb.Text, out int s))
                {
                    // There is no range check: parts may exceed their units and TimeSpan carries
                    // them over. For example, 0 h and 90 min become 5400 seconds.
                    Duration duration = new Duration(new TimeSpan(d, h, m, s));
                    double seconds = duration.TimeSpan.TotalSeconds;
                    Validation.ClearInvalid(GetBindingExpression(ValueProperty));
                    // Exact comparison with the current value as a double, with null counting as
                    // 0. An unchanged total skips the write.
                    if (seconds != Convert.ToDouble(Value))
                    {                
                        try
                        {
                            switch (Value?.GetType().Name)
                            {
                                case "UInt16":
                                    // Totals above 65535 seconds, just over 18 hours, throw here.
                                    // For example, 1 day 2:03:04 is 93784 seconds and is reported
                                    // by the catch below.
                                    SetValue(ValueProperty, Convert.ToUInt16(seconds));
                                    break;
                                case "UInt32":
                                    SetValue(ValueProperty, Convert.ToUInt32(seconds));
                                    break;
                                default:
                                    Trace.TraceError("Unhandled Value Type: " + Value?.GetType().Name);
                                    break;
                            }
                            // Reached after a write or an unhandled type, but not after an
                            // overflow.
                            ErrorBorder.Visibility = Visibility.Collapsed;
                        }
                        catch (OverflowException)
                        {
                            ParameterValidationRule pvr = new ParameterValidationRule
                            {
                                Parameter = _Parameter,
                                ValidationStep = ValidationStep.ConvertedProposedValue
                            };
                            ValidationError error = new ValidationError(pvr, GetBindingExpression(ValueProperty));
                            // The message comes from the same rule type attached by Parameter,
                            // given the unchanged current Value.
                            error.ErrorContent = pvr.GetMessage(Value, null);

                            Validation.MarkInvalid(GetBindingExpression(ValueProperty), error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Key.Space stands for "no pending direction" between a navigation key and the next focus
        /// change.
        /// </summary>
        Key lastKey = Key.Space;

        /// <summary>
        /// Runs before the box handles the key. Right at the text end, or Tab, moves to the next
        /// box; Left at caret 0, or Tab with left Shift, moves to the previous one. lastKey records
        /// the direction for caret placement.
        /// </summary>
        private void Tb_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is TextBox tb)
            {
                if ((_timeItems.IndexOf(tb) != (_timeItems.Count - 1)) &&
                    (((e.Key == Key.Right) && (tb.CaretIndex >= tb.Text.Length)) || (e.Key == Key.Tab)))
                {
                    lastKey = Key.Right;
                    TraversalRequest request = new TraversalRequest(FocusNavigationDirection.Right);
                    tb.MoveFocus(request);
                    e.Handled = true;
                }
                if ((_timeItems.IndexOf(tb) != 0) &&
                    (((e.Key == Key.Left) && (tb.CaretIndex == 0)) ||
                     ((e.Key == Key.Tab) && Keyboard.IsKeyDown(Key.LeftShift))))
                {
                    lastKey = Key.Left;
                    TraversalRequest request = new TraversalRequest(FocusNavigationDirection.Left);
                    tb.MoveFocus(request);
                    e.Handled = true;
                }
                // Home and End jump to the first and last visible box without marking the key
                // handled.
                if (e.Key == Key.Home)
                {
                    lastKey = Key.Left;
                    _timeItems[0].Focus();
                }
                if (e.Key == Key.End)
                {
                    lastKey = Key.Right;
                    _timeItems[_timeItems.Count - 1].Focus();
                }
                // Tab or Return left unhandled, such as Tab in the last box, moves focus to the
                // element after the seconds box, leaving the control.
                if (!e.Handled && ((e.Key == Key.Tab) || (e.Key == Key.Return)))
                {
                    TraversalRequest request = new TraversalRequest(FocusNavigationDirection.Next);
                    SecondsTb.MoveFocus(request);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// The caret goes to the start after moving right and to the end after moving left.
        /// Resetting lastKey keeps later focus changes not started by these keys from moving the
        /// caret.
        /// </summary>
        private void Tb_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                if (lastKey == Key.Right)
                {
                    tb.Select(0, 0);
                }
                else if (lastKey == Key.Left)
                {
                    tb.Select(tb.Text.Length, 0);
                }
                lastKey = Key.Space;
            }
        }

        public Parameter Parameter
        {
            get => _Parameter;
            set
            {
                _Parameter = value;
                if (_Parameter == null)
                    return;
                // The validation rule is added only when Value is already bound at the time
                // Parameter is set. It checks the converted value before the source is updated.
                BindingExpression be = GetBindingExpression(ValueProperty);
                if (be != null)
                {
                    be.ParentBinding.ValidationRules.Add(new ParameterValidationRule
                    {
                        Parameter = _Parameter,
                        ValidationStep = ValidationStep.ConvertedProposedValue
                    });
                }
            }
        }
    }
}
