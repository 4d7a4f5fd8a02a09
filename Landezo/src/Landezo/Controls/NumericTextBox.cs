/*
 * A TextBox that accepts only numeric input and keeps an object-typed Value in sync with its text.
 * Keystrokes, typed text and pasted text are each checked before they reach the text, using a
 * shared rule set: digits, one decimal separator, an optional minus sign and at most DecimalPlaces
 * fraction digits. Every text change normalises the separator to the current culture and parses
 * the text back into Value, using the runtime type of the last non-null Value. Changes to Value
 * reformat the text with DecimalPlaces, except while the user is typing. When focus is lost,
 * editing mode ends and the text is reformatted.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Landezo.Controls
{
    public class NumericTextBox : TextBox
    {
        /// <summary>
        /// Two-way by default, so edits flow back to the bound source without the binding having to
        /// specify it.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(object), typeof(NumericTextBox), new FrameworkPropertyMetadata(null, OnValueChanged) { BindsTwoWayByDefault = true });
        #region Private
        /// <summary>
        /// Set when a digit key passes through, and cleared on focus loss. While it is set, value
        /// changes skip reformatting that would overwrite a half-typed number.
        /// </summary>
        private bool _startedEditing;

        public NumericTextBox()
        {
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, null, CanPasteCommand));
            // Until a non-null Value has been assigned, a non-empty Value is parsed as int.
            ValueType = typeof(int);
            AllowDrop = false;
            DecimalPlaces = 3;
        }

        private static string DecimalSeparator
        {
            get { return CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator; }
        }
        #endregion

        #region Properties

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set
            {
                SetValue(ValueProperty, value);
                // Only non-null assignments change ValueType, so setting null keeps the previously
                // detected type.
                if (value != null) ValueType = value.GetType();
            }
        }

        private Type ValueType { get; set; }

        public int DecimalPlaces { get; set; }

        public bool AllowNegative { get; set; }

        private string StringFormat
        {
            get
            {
                // With 3 places this returns "{0:0.000}", so 1.5 displays as "1.500". With 0
                // places it returns "{0:0}".
                if (DecimalPlaces == 0) return "{0:0}";
                string placeHolder = "";
                for (var i = 0; i < DecimalPlaces; i++) placeHolder += "0";
                return "{0:0." + placeHolder + "}";
            }
        }

        /// <summary>
        /// When set, this is wrapped in braces as a composite format item. For example, "0:X4"
        /// becomes "{0:X4}", which replaces the DecimalPlaces formatting.
        /// </summary>
        public string NumericStringFormat { get; set; }
        #endregion

        #region Events
        private static void OnValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {

            var numTextBox = o as NumericTextBox;
            if (numTextBox == null) return;

            if (e.NewValue == null)
            {
                numTextBox.Text = "";
                numTextBox.Value = null;
            }
            else
            {
                // Reassigning through the CLR setter records the runtime type of a bound value,
                // because bindings call SetValue directly and bypass that setter. SetValue with an
                // equal value raises no new change, so this does not loop.
                numTextBox.Value = e.NewValue;
                var txt = numTextBox.Value.ToString();
                // A NaN value maps to empty text rather than the string "NaN".
                if (numTextBox.Value.Equals(double.NaN) || numTextBox.Value.Equals(float.NaN)) txt= "";
                if (numTextBox.Text != txt)
                {
                    if (numTextBox._startedEditing)
                    {
                        // While the user is typing, a trailing separator, or a value that has no
                        // fraction part, leaves the text alone. For example, typing "12," parses
                        // to 12, whose text "12" has no separator, so the comma is kept.
                        if (numTextBox.Text.EndsWith(DecimalSeparator) || !txt.Contains(DecimalSeparator))
                        {
                            return;
                        }
                    }
                    numTextBox.Text = string.Format(numTextBox.StringFormat, numTextBox.Value);
                }
            }
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            _startedEditing = false;
            // NumericStringFormat, when set, overrides the DecimalPlaces formatting that was
            // applied just before.
            Text = string.Format(StringFormat, Value);
            if (!string.IsNullOrEmpty(NumericStringFormat))
            {
                Text = string.Format("{" + NumericStringFormat + "}", Value);
            }
            base.OnLostFocus(e);
        }

        private void CanPasteCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            // Paste is enabled only when the clipboard holds text that would still be valid after
            // being merged at the caret. Marking the event handled stops further CanExecute
            // routing.
            e.CanExecute = false;
            if (Clipboard.ContainsText())
            {
                if (IsValidNumericText(Clipboard.GetText()))
                    e.CanExecute = true;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Builds the text that would result from the input: the placeholder "n. def." counts as
        /// empty, any selection is removed, and the input is inserted at the caret. That candidate
        /// is then matched against the numeric pattern.
        /// </summary>
        private bool IsValidNumericText(string insertText)
        {
            var newTxt = Text;
            if (newTxt == "n. def." || newTxt == "n, def,") newTxt = "";
            if (SelectionLength > 0)
            {
                if (SelectionLength <= Text.Length)
                    newTxt = newTxt.Remove(SelectionStart, SelectionLength);
                else
                    Text = "";
            }

            if (SelectionStart <= newTxt.Length)
            {
                newTxt = newTxt.Insert(SelectionStart, insertText);
            }
            else
            {
                newTxt = newTxt + insertText;
            }

            // At least one digit is required before an optional '.' or ','. So ",5" and empty text
            // fail, while "12," passes.
            var regex = new System.Text.RegularExpressions.Regex(@"^-?(\d+)(\.|,)?(\d*)$");
            if (regex.IsMatch(newTxt))
            {
                var komma = regex.Match(newTxt).Groups[3].Value;
                // Group 3 holds the fraction digits. With DecimalPlaces 3, "1,234" passes and
                // "1,2345" fails.
                if (komma.Length > DecimalPlaces) return false;
            }
            else
            {
                // A lone minus is accepted as an intermediate state only when negatives are
                // allowed.
                if (newTxt == "-" && AllowNegative) return true;
                return false;
            }
            return true;
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            if (IsValidNumericText(e.Text))
            {
                base.OnPreviewTextInput(e);
            }
            else
                e.Handled = true;
        }

        private static bool IsValidKey(Key k, bool hasDecimalPoint)
        {
            // Allow: backspace, delete, tab amd escape
            //
            if (k == Key.Back || k == Key.Left || k == Key.Right ||
                k == Key.Tab || k == Key.Return || k == Key.Escape || k == Key.Delete || k == Key.End || k == Key.Home
                )
                return true;
            // Allow one decimal point
            //
            if (k == Key.OemPeriod || k == Key.OemComma || k == Key.Decimal)
                return (!hasDecimalPoint);

            // Top-row digits and numpad digits are both accepted, and modifier state is not
            // checked here.
            if (k >= Key.D0 && k <= Key.D9)
                return true;

            if (k >= Key.NumPad0 && k <= Key.NumPad9)
                return true;

            if (k == Key.OemMinus || k == Key.Subtract)
                return true;

            // No other keys allowed
            //
            return false;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Only Ctrl on its own or Shift on its own bypasses the filter. Any other key goes
            // through IsValidKey.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control) // allow ctrl-c, etc
            {
                base.OnPreviewKeyDown(e);
            }
            else if (e.KeyboardDevice.Modifiers == ModifierKeys.Shift && (e.Key == Key.Insert || e.Key == Key.Delete)) // allow shift-insert and shift-delete
            {
                base.OnPreviewKeyDown(e);
            }
            else if (e.Key == Key.Return)
            {
                this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                
                // Leaving the event unhandled lets Return continue to the base TextBox and any
                // other handlers after focus moves down.
                e.Handled = false;
            } 
            else
            {
                var k = e.Key;
                if (k == Key.Return)
                {
                    MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    return;
                }

                // Whether a separator is already present is judged from the current culture's
                // separator in the full text, regardless of selection.
                if (!IsValidKey(k, this.Text.Contains(DecimalSeparator)))
                {
                    // Signal error
                    //
                    e.Handled = true;
                }
                else
                {
                    if (k == Key.OemMinus || k == Key.Subtract)
                    {
                        if (!AllowNegative)
                        {
                            e.Handled = true;
                            return;
                        }
                    }

                    if (k == Key.OemPeriod || k == Key.OemComma || k == Key.Decimal)
                    {
                        // Period, comma and numpad decimal are all treated as one separator key.
                        k = Key.OemPeriod;
                    }

                    if (k == Key.OemPeriod && DecimalPlaces == 0)
                        e.Handled = true;
                    else if (k == Key.OemPeriod)
                    {
                        // The key is swallowed and the culture separator is inserted directly, so
                        // a '.' typed under a comma culture still produces ','. For example, "12"
                        // with the caret at 2 becomes "12," with the caret at 3.
                        e.Handled = true;
                        var cursorPos = this.CaretIndex;
                        if (cursorPos <= Text.Length)
                            Text = Text.Insert(cursorPos, DecimalSeparator);
                        CaretIndex = cursorPos + 1;
                    }
                    else
                    {
                        // Only keys that reach this branch, such as digits, minus and navigation
                        // keys, switch on editing mode.
                        _startedEditing = true;
                        base.OnPreviewKeyDown(e);
                    }
                }
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == TextProperty)
            {
                // Assigning Text here re-enters this handler, but the replacement gives the same
                // string the second time, so no further change is raised. Normalising first lets
                // TryParse succeed under the current culture.
                Text = Text.Replace(".", DecimalSeparator);
                Text = Text.Replace(",", DecimalSeparator);
                if (Text == "n. def." || Text == "n, def,") Text = "";
                if (Value == null)
                {
                    double doubleValue;
                    if (double.TryParse(Text, out doubleValue))
                    {
                        // While Value is null, any parseable text is stored as a double.
                        if (!doubleValue.Equals(Value)) Value = doubleValue;
                    }
                }
                else
                {
                    if (ValueType == typeof(double))
                    {
                        // Empty text maps per type: NaN for double, null for float, 0 for int,
                        // uint and ushort. Unparseable text such as "-" leaves Value unchanged.
                        if (string.IsNullOrEmpty(Text)) Value = double.NaN;
                        double doubleValue;
                        if (double.TryParse(Text, out doubleValue))
                        {
                            // Assigning only when the parsed value differs keeps the Value
                            // callback from reformatting the text on every keystroke.
                            if (!doubleValue.Equals(Value)) Value = doubleValue;
                        }
                    }
                    else if (ValueType == typeof(float))
                    {
                        if (string.IsNullOrEmpty(Text)) Value = null;
                        float floatValue;
                        if (float.TryParse(Text, out floatValue))
                        {
                            if (!floatValue.Equals(Value)) Value = floatValue;
                        }
                    }
                    else if (ValueType == typeof(int))
                    {
                        if (string.IsNullOrEmpty(Text)) Value = 0;
                        int intValue;
                        if (int.TryParse(Text, out intValue))
                        {
                            if (!intValue.Equals(Value)) Value = intValue;
                        }
                    }
                    else if (ValueType == typeof(uint))
                    {
                        if (string.IsNullOrEmpty(Text)) Value = (uint)0;
                        uint intValue;
                        if (uint.TryParse(Text, out intValue))
                        {
                            if (!intValue.Equals(Value)) Value = intValue;
                        }
                    }
                    else if (ValueType == typeof(ushort))
                    {
                        if (string.IsNullOrEmpty(Text)) Value = (ushort)0;
                        ushort intValue;
                        if (ushort.TryParse(Text, out intValue))
                        {
                            if (!intValue.Equals(Value)) Value = intValue;
                        }

                        // Only the ushort branch reapplies NumericStringFormat on text change, and
                        // only while the user is not typing.
                        if (!_startedEditing && !string.IsNullOrEmpty(NumericStringFormat))
                        {
                            Text = string.Format("{" + NumericStringFormat + "}", Value);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
