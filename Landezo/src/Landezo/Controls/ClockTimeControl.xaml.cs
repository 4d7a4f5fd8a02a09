/*
 * Edits a time of day held as a whole number of seconds, shown as two-digit hour, minute and
 * second boxes. TimeFormat picks which boxes are shown and, through the order they are added, the
 * order the arrow keys walk through them. OnValueChanged splits incoming seconds into the boxes.
 * When keyboard focus leaves the group, the boxes are parsed, checked against 0–23 and 0–59, and
 * written back as seconds in the unsigned type the Value already had. Range and overflow errors
 * mark the Value binding invalid.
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
    /// Interaction logic for ClockTimeControl.xaml
    /// </summary>
    public partial class ClockTimeControl : UserControl
    {
        private string _TimeFormat;
        private Parameter _Parameter;
        /// <summary>
        /// Two-way by default, so seconds written back from the boxes reach the bound source.
        /// OnValueChanged also runs for this control's own SetValue calls.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(object), typeof(ClockTimeControl),
              new FrameworkPropertyMetadata(null, OnValueChanged) { BindsTwoWayByDefault = true });

        public ClockTimeControl()
        {
            InitializeComponent();
            // A box that TimeFormat never shows is never written again, so it keeps this zero and
            // adds nothing when the seconds are rebuilt.
            HoursTb.Text = MinutesTb.Text = SecondsTb.Text = "00";
        }

        /// <summary>
        /// This CLR property is separate from the stored ValueProperty value. OnValueChanged copies
        /// each new value into it, and the lost-focus handler reads it to compare against and to
        /// choose the type to write.
        /// </summary>
        public object Value { get; set; }


        public string TimeFormat
        {
            get { return _TimeFormat; }
            set
            {
                _TimeFormat = value;

                InitFields();
            }
        }
        /// <summary>
        /// Visible boxes in hours, minutes, seconds order; keyboard navigation uses their positions
        /// here to find the first and last box.
        /// </summary>
        List<TextBox> _timeItems = new List<TextBox>();


        private void InitFields()
        {
            if (TimeFormat == null)
                return;

            // Contains is case-sensitive, so only lowercase letters count; for example "hh:mm"
            // shows hours and minutes and leaves the seconds box untouched.
            if (TimeFormat.Contains("h"))
            {
                HoursTb.Visibility = Colon1.Visibility = Visibility.Visible;
                _timeItems.Add(HoursTb);
            }
            if (TimeFormat.Contains("m"))
            {
                MinutesTb.Visibility = Visibility.Visible;
                _timeItems.Add(MinutesTb);
            }
            if (TimeFormat.Contains("s"))
            {
                SecondsTb.Visibility = Colon2.Visibility = Visibility.Visible;
                _timeItems.Add(SecondsTb);
            }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ClockTimeControl me))
                return;
            if (e.Property == ValueProperty)
            {
                me.Value = e.NewValue;

                int seconds = 0;
                try
                {
                    // A null Value converts to 0, and a value too large for int is caught below
                    // and also leaves 0.
                    seconds = Convert.ToInt32(me.Value);
                }
                catch (OverflowException)
                {
                    ;
                }

                // For example, 3725 seconds gives Hours 1, Minutes 2 and Seconds 5, shown as "01",
                // "02" and "05".
                Duration duration = new Duration(new TimeSpan(0, 0, seconds));
                if (me.TimeFormat == null)
                    return;

                if (me.TimeFormat.Contains("h"))
                {
                    me.HoursTb.Text = duration.TimeSpan.Hours.ToString ("D2");
                }
                if (me.TimeFormat.Contains("m"))
                {
                    me.MinutesTb.Text = duration.TimeSpan.Minutes.ToString ("D2");
                }
                if (me.TimeFormat.Contains("s"))
                {
                    me.SecondsTb.Text = duration.TimeSpan.Seconds.ToString ("D2");
                }
            }
        }


        private void UserControl_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Moving between the three boxes keeps the typed text; the value is committed only
            // when focus leaves the group.
            if (!((e.NewFocus == HoursTb) || (e.NewFocus == MinutesTb) || (e.NewFocus == SecondsTb)))
            {
                foreach (TextBox tb in new TextBox[] { HoursTb, MinutesTb, SecondsTb })
                {
                    if (!int.TryParse(tb.Text, out _))
                    {
                        tb.Text = "0";
                    }
                }
                if (int.TryParse(HoursTb.Text, out int h) &&
                    int.TryParse(MinutesTb.Text, out int m) &&
                    int.TryParse(SecondsTb.Text, out int s))
                {
                    // Each part is checked on its own, so 24:00:00 or 10:75 is rejected even
                    // though a TimeSpan could hold it. The method returns without touching Value.
                    if (!((h >= 0) && (h <= 23) && (m >= 0) && (m <= 59)) ||
                         (s < 0) || (s > 59))
                    {
                        ParameterValidationRule pvr = new ParameterValidationRule
                        {
                            Parameter = _Parameter,
                            ValidationStep = ValidationStep.ConvertedProposedValue
                        };
                        ValidationError error = new ValidationError(pvr, GetBindingExpression(ValueProperty), "00:00 ... 23:59", null);
                        Validation.MarkInvalid(GetBindingExpression(ValueProperty), error);

                        return;
                    }

                    Duration duration = new Duration(new TimeSpan(0, h, m, s));
                    double seconds = duration.TimeSpan.TotalSeconds;

                    Validation.ClearInvalid(GetBindingExpression(ValueProperty));

                    // This skips the write when nothing changed, so leaving the boxes unedited
                    // pushes nothing to the source. A null Value converts to 0 here.
                    if (Convert.ToUInt32(seconds) != Convert.ToUInt32(Value))
                    {                     
                        try
                        {
                            // The written number keeps the CLR type of the current Value; any
                            // other type is only traced and Value stays as it was.
                            switch (Value?.GetType().Name)
                            {
                                case "UInt16":
                                    // Values above 65535 seconds throw OverflowException here; for
                                    // example, 23:59:59 is 86399 seconds and ends in the catch
                                    // below.
                                    SetValue(ValueProperty, Convert.ToUInt16(seconds));
                                    break;
                                case "UInt32":
                                    SetValue(ValueProperty, Convert.ToUInt32(seconds));
                                    break;
                                default:
                                    Trace.TraceError("Unhandled Value Type: " + Value?.GetType().Name);
                                    break;
                            }
                        }
                        catch (OverflowException)
                        {
                            ParameterValidationRule pvr = new ParameterValidationRule
                            {
                                Parameter = _Parameter,
                                ValidationStep = ValidationStep.ConvertedProposedValue
                            };
                            ValidationError error = new ValidationError(pvr, GetBindingExpression(ValueProperty));
                            error.ErrorContent = pvr.GetMessage(Value, null);

                            Validation.MarkInvalid(GetBindingExpression(ValueProperty), error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Key.Space means "no pending direction". The key handler sets Left or Right, and the
        /// focus handler consumes the value and resets it.
        /// </summary>
        Key lastKey = Key.Space;

        /// <summary>
        /// Right at the end of the text, or Tab, moves to the next box. Left at caret 0, or Tab
        /// with left Shift, moves to the previous one. No move happens past the first or last entry
        /// of _timeItems.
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
                // Tab or Return that did not move between boxes, such as Tab in the last box,
                // sends focus to the element after the seconds box and out of the control.
                if (!e.Handled && ((e.Key == Key.Tab) || (e.Key == Key.Return)))
                {
                    TraversalRequest request = new TraversalRequest(FocusNavigationDirection.Next);
                    SecondsTb.MoveFocus(request);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Puts the caret on the side the user arrived from: at the start when moving right and at
        /// the end when moving left, so repeated arrow presses flow across boxes.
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
            get { return _Parameter; }
            set
            {
                _Parameter = value;
                if (_Parameter == null)
                    return;
                // The rule is attached only if Value is already bound when Parameter is assigned.
                // ConvertedProposedValue makes it check the converted value before it reaches the
                // source.
                BindingExpression be = GetBindingExpression(ValueProperty);
                if (be != null)
                {
                    be.ParentBinding.ValidationRules.Add(new ParameterValidationRule {
                        Parameter = _Parameter,
                        ValidationStep = ValidationStep.ConvertedProposedValue
                    });
                }
            }
        }
    }
}
