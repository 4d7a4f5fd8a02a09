/*
 * Shows one editor for a single configuration Parameter and picks that editor from the parameter's
 * value type. There are two ways to supply the parameter. The parameter constructor sets it
 * directly. The parameterless constructor waits for Loaded and then reads it from a DataGridCell
 * held in Tag. In both paths, ParameterName is assigned last, so its setter finds Parameter
 * already set and sets ParameterType from Parameter.ValueType. That setter binds every matching
 * editor to the parameter and makes it visible. The event handlers then revalidate all device
 * parameters after edits, repair the enum combo box binding, build its error tooltip and limit
 * string input to an allowed character set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Markup;
using System.Windows.Automation.Peers;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using Landezo.Models;
using Landezo.Configuration;

namespace Landezo.Controls
{
    /* Hilfsklasse für die Parameter-Anzeige */

    public partial class ParameterControl : UserControl
    {
        #region private variables

        /// <summary>
        /// Holds the parameter's ObjectId. Only a non-null value triggers editor setup.
        /// </summary>
        private string _parameterName;
        /// <summary>
        /// When this is null, ParameterControl_PropertyChanged does nothing. Otherwise its Source
        /// receives Parameter.Value through reflection.
        /// </summary>
        public Binding _binding = null;
        /// <summary>
        /// Backing value for ParameterType. Null leaves all editors as the setter last left them.
        /// </summary>
        private Type _parameterType;

        #endregion // private variables

        /// <summary>
        /// Used when the control is created without a parameter, for example inside a grid cell.
        /// Parameter stays null until Loaded finds one.
        /// </summary>
        public ParameterControl()
        {
            InitializeComponent();
            // The cell in Tag is read only after loading, so whoever creates the control can set
            // Tag after construction.
            Loaded += ParameterControl_Loaded;
        }
        //ParameterControl is used by measurements almost, not by device settings
        private void ParameterControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Tag must hold the hosting DataGridCell. With any other Tag the control stays empty.
            System.Windows.Controls.DataGridCell dataGridCell = this.Tag as System.Windows.Controls.DataGridCell;
            if (dataGridCell == null) return;

            DataRowView dataRowView = dataGridCell.DataContext as DataRowView;
            if (dataRowView != null)
            {
                // The column header text is used as the row's column name. For example, a header
                // "Speed" reads dataRowView["Speed"]. A cell that holds no Parameter is ignored.
                Landezo.Configuration.Parameter param = dataRowView[dataGridCell.Column.Header as string] as Parameter;
                if (param != null)
                {
                    this.Parameter = param;
                    DataContext = Parameter;

                    IsVisibleCondition = param.IsVisibleCondition;
                    IsEnabledCondition = param.IsEnabledCondition;
                    // Set after Parameter, because the ParameterName setter only builds the
                    // editors when Parameter is non-null.
                    ParameterName = param.ObjectId;
                }
            }
        }

        public ParameterControl(Parameter parameter)
        {
            // Assigned first because the ParameterName assignment at the end of the constructor
            // depends on it.
            Parameter = parameter;

            // diese Parameter MUSSEN vor InitializeComponent() initialisiert werden, da WPF
            // sie direkt behandelt, und von IComponentConnector kommen
            IsVisibleCondition = parameter.IsVisibleCondition;
            IsEnabledCondition = parameter.IsEnabledCondition;

            InitializeComponent();

            // Der Set-Caller aktualisiert danach die UI.
            ParameterName = parameter.ObjectId;
        }
        //-----------------------------------------------------------------------------------------

        public Parameter Parameter { get; private set; }

        public string ParameterName
        {
            get { return _parameterName; }
            set
            {
                _parameterName = value;
                // A null name changes nothing else, so the DataContext and editors stay as they
                // were.
                if (_parameterName == null) return;

                if (Parameter != null)
                {
                    InitializeParameter();
                }
                else
                {
                    // A name without a parameter clears the DataContext, so the bound editors show
                    // no data.
                    DataContext = null;
                }
            }
        }
        /// <summary>
        /// Passes Parameter.ValueType into the ParameterType setter, which does all the editor
        /// work.
        /// </summary>
        private void InitializeParameter()
        {
            //ParameterType includes Enum and many others, its preferred to use parameter.ValueType
            ParameterType = Parameter.ValueType;
        }

        //-----------------------------------------------------------------------------------------

        public Type ParameterType
        {
            get { return _parameterType; }
            set
            {
                _parameterType = value;
                // A null type is stored but no editor is touched.
                if (_parameterType == null) return;

                // Every editor below shares this DataContext, the Parameter itself.
                DataContext = Parameter;
                // The two banked indicator images bind to the device-wide parameter set rather
                // than to this parameter.
                IsBankedAImg.DataContext = DeviceModel.Instance.DeviceParameters;
                IsBankedBImg.DataContext = DeviceModel.Instance.DeviceParameters;
                

                // Each type check is independent and only makes an editor visible. Editors shown
                // by an earlier call with another type are not hidden here.
                if (_parameterType == typeof(Boolean))
                {
                    CheckBoxBox.DataContext = DataContext;
                    CheckBoxBox.Visibility = Visibility.Visible;
                }

                // TanOptionBox is the only editor whose DataContext is cleared when the type does
                // not match.
                if (_parameterType == typeof(Landezo.Configuration.TanOption))
                {
                    TanOptionBox.DataContext = DataContext;
                    TanOptionBox.Visibility = Visibility.Visible;
                }
                else
                    TanOptionBox.DataContext = null;

                // Compares with System.Enum itself, so a concrete enum type stored in ValueType
                // does not match this branch.
                if (_parameterType == typeof(Enum))
                {
                    // Any exception from assigning the DataContext is discarded, and the box is
                    // shown anyway.
                    try
                    {
                        EnumBox.DataContext = DataContext;
                    }
                    catch (Exception e)
                    {

                    }
                    EnumBox.Visibility = Visibility.Visible;
                }

                // Duration is excluded so that a duration gets only the time editor below and not
                // also the numeric box.
                if (DeviceParameters.IsNumeric(_parameterType) && _parameterType != typeof(Duration))
                {
                    MeasValueTextBox.Parameter = this.Parameter;
                    MeasValueTextBox.DataContext = DataContext;
                    MeasValueTextBox.Visibility = Visibility.Visible;
                }

                if (_parameterType == typeof(Duration))
                {
                    // The null-conditional gives a null TimeFormat when the parameter has no
                    // Formatter.
                    TimeTextBox.TimeFormat = Parameter.Formatter?._PrintFormatString;
                    TimeTextBox.Parameter = this.Parameter;
                    TimeTextBox.DataContext = DataContext;
                    TimeTextBox.Visibility = Visibility.Visible;
                }

                if (_parameterType == typeof(String))
                {
                    // ByteCount limits the length. Tag carries the Range string that
                    // StringBox_PreviewTextInput uses as the allowed character set.
                    StringBox.MaxLength = this.Parameter.ByteCount;
                    StringBox.Tag = this.Parameter.Range;
                    StringBox.DataContext = DataContext;
                    StringBox.Visibility = Visibility.Visible;
                }

                if (_parameterType == typeof(DateTime))
                {
                    DateTimeBox.DataContext = DataContext;
                    DateTimeBox.Visibility = Visibility.Visible;
                }
                // The program editors are created in code, so any left from an earlier call are
                // removed first. ToList copies the matches so that Children is not modified while
                // it is being enumerated.
                foreach (UIElement oldEditor in LayoutRoot.Children.OfType<UIElement>().Where(c => c is CybezoProgramm || c is CybezoDayProgram).ToList())
                    LayoutRoot.Children.Remove(oldEditor);
                if (_parameterType == typeof(CybezoProgramm))
                {
                    // Placed in grid column 1, with a negative left margin that shifts it 200
                    // units to the left.
                    CybezoProgramm cybezoProgramm = new CybezoProgramm()
                    {
                        DataContext = DataContext,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                        Margin = new Thickness(-200, 0, 0, 0),
                        Visibility = Visibility.Visible,
                  
                    };
                 
                    // Any edit pushed to the source by this editor triggers ValidateAll through
                    // ParameterSourceUpdated.
                    cybezoProgramm.SourceUpdated+= ParameterSourceUpdated;
                    cybezoProgramm.SetValue(Grid.ColumnProperty, 1);
                    LayoutRoot.Children.Add(cybezoProgramm);
                }
                if (_parameterType == typeof(CybezoDayProgram))
                {
                    CybezoDayProgram CybezoDayProgram = new CybezoDayProgram()
                    {
                        DataContext = DataContext,

                        Visibility = Visibility.Visible,
                        Margin= new Thickness(-200, 0, 0, 0)
                    };
                    CybezoDayProgram.SourceUpdated += ParameterSourceUpdated;
                    CybezoDayProgram.SetValue(Grid.ColumnProperty, 1);
                    LayoutRoot.Children.Add(CybezoDayProgram);
                }
            }
        }
        //-----------------------------------------------------------------------------------------

        private void UserControl_TargetUpdated(object sender, DataTransferEventArgs e)
        {
        }

        /// <summary>
        /// Writes Parameter.Value into the property of _binding.Source named by the second
        /// dot-separated part of ParameterName. For example, "Settings.Speed" sets Speed. The name
        /// needs at least one dot, and the property must exist on the source.
        /// </summary>
        private void ParameterControl_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // einen Wert im Binding Source Objekt aktualisieren, geht nicht wenn
            // die Gültigkeit ungültig ist.

            if (_binding == null) return;
            object source = _binding.Source;

            PropertyInfo pi = source.GetType().GetProperty(_parameterName.Split('.')[1]);
            pi.SetValue(source, Parameter.Value, null);
        }

        //-----------------------------------------------------------------------------------------

        public Binding IsEnabledCondition { get; set; }
        public Binding IsVisibleCondition { get; set; }

        //-----------------------------------------------------------------------------------------

        // "Landezo.BindingConverter.Calc,/^/^/^,5/^/^,100/^,Factor/^/_,1000/^/_,1000,km/^/h"
        // wird jetzt als Resource eingegeben
        public string Converter
        {
            // Write-only. The expected format is "Name,param". For example, "Calc,5" gives
            // converter Calc and parameter "5". Only the first two comma-separated fields are
            // used.
            set
            {
                // A null or empty value leaves the current binding unchanged.
                if (string.IsNullOrEmpty(value)) return;

                // falls keine weiteren Parameter zum Converter kommen, einen schliessenden
                // Komma anhaengen.
                if (!value.Contains(",")) value += ",";

                // Der restliche String wird nach dem ersten Komma aufgesplittet. Dann kommt
                // als erstes die Condition teil, die den Typ des Converters bestimmt, und dann
                // der Converter-Parameter, als ConverterParameter zum Binding admin/control.
                string converter = value.Split(',')[0];
                // Because of the appended comma, "Calc" becomes "Calc," and yields an empty
                // converterParam instead of an index error.
                string converterParam = value.Split(',')[1];

                // Without an existing Value binding on MeasValueTextBox nothing happens. This
                // property therefore has an effect only once that binding exists.
                BindingExpression be = MeasValueTextBox.GetBindingExpression(NumericTextBox.ValueProperty);
                if (be == null) return;

                // den Typ des Converter Objektes bestimmen. Die Pfad wurde schon mitgegeben und
                // muss auf den API Converter verweisen.
                Type convType = Type.GetType("Landezo.BindingConverter." + converter);
                // Type.GetType without an assembly name searches only the calling assembly and the
                // core library, so the converter class must live there.
                if (convType == null)
                {
                    Trace.TraceError("Converter '{0}' does not exist.", converter);
                    return;
                }
                // binding vorher kopieren, und Converter und Parameter setzen
                Binding b = Landezo.Utils.BindingHelper.CloneBinding(be.ParentBinding);
                try
                {
                    object c = System.Activator.CreateInstance(convType);
                    // A type that does not implement IValueConverter yields a null Converter here
                    // and no error.
                    b.Converter = c as IValueConverter;
                    b.ConverterParameter = converterParam;
                }
                catch (Exception e)
                {
                    // Creation failures are only traced, and the old binding stays in place.
                    Trace.TraceError("Faild to create Converter instance from '{0}'.", convType.ToString());
                    return;
                }
                // auf den 'Value' Wert des Controls posten, der Converter sorgt dafuer das die
                // Einheitentaxten angepasst werden.
                MeasValueTextBox.SetBinding(NumericTextBox.ValueProperty, b);
            }
        }
        //-----------------------------------------------------------------------------------------


        private void ParameterSourceUpdated(object sender, DataTransferEventArgs e)
        {

            // Validates the whole device parameter set, not just this parameter, because one value
            // can affect the validity of others.
            DeviceModel.Instance.DeviceParameters.ValidateAll();
        }


        private void StringBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Strings are validated when focus leaves the box, not on every keystroke.
            DeviceModel.Instance.DeviceParameters.ValidateAll();
        }

        private void MeasValueTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = e.OriginalSource as TextBox;
            // OriginalSource is the inner TextBox. Selecting everything lets the first typed
            // character replace the old value.
            if (tb != null) tb.SelectAll();
        }

        private void EnumBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            ComboBox cb = sender as ComboBox;
            if (cb == null) return;

            // After any selection the box stops accepting free text.
            cb.IsEditable = false;

            // Picking an item clears the error flag that EnumBoxLoaded may have set.
            Parameter.HasError = false;
        }

        private void EnumBox_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            // WPF Binding Bug? Wuerde gern wie folgt arbeiten:
            //
            //   <ComboBox ItemsSource="{StaticResource AppSettings}"
            //             SelectedValue="{Binding Path=ParameterSetValue, IsAsync=False, Mode=TwoWay}"
            //             TargetUpdated="EnumBox_TargetUpdated"
            //             SelectionChanged="EnumBox_SelectionChanged"
            //             SourceUpdated="ParameterSourceUpdated" >
            //
            // Die Converter auf die Enum-Daten bilden auch gerade. Wenn das Model neu aktualisiert
            // wird, z.B. bei der Auswahl von "Knoten" (Kumuliert, periodisch, normal), dann wird
            // der Converter aufgerufen, um den SelectedValue aufzufinden, aber der Converter
            // liefert als Ergebnis "" anstatt den Wert zu suchen. Der Converter wurde getestet, das
            // Leerergebnis ist aus dem Converter.
            ComboBox cb = sender as ComboBox;;
            if (cb == null)
                return;

            if (cb.ItemsSource == null)
                return;

            // SelectedValue neu initialisieren, weil die alte Bindung zum ItemsSource
            // laest den gueltigen Wert nicht finden.
            BindingExpression be = cb.GetBindingExpression(ComboBox.SelectedValueProperty);
            // Removing the binding and reapplying the same ParentBinding makes WPF resolve
            // SelectedValue again against the current ItemsSource.
            BindingOperations.ClearBinding(cb, ComboBox.SelectedValueProperty);
            // Assumes a SelectedValue binding existed. be comes from the box and is not checked
            // for null.
            cb.SetBinding(ComboBox.SelectedValueProperty, be.ParentBinding);  
        }

        private void EnumBox_DropDownOpened(object sender, EventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            if (cb == null) return;
            if (cb.ItemsSource == null) return;

            // Assigning the same object again would raise no change, so the DataContext is nulled
            // first to force every binding to re-evaluate before the list opens.
            cb.DataContext = null;
            cb.DataContext = DataContext;
        }

        private void EnumBoxLoaded(object sender, RoutedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            if (cb == null) return;
            if (cb.DataContext == null) return;

            var param = Parameter;
            var value = param.ParameterSetValue;
            var enumeration = param.Enumeration;
            if (enumeration != null && enumeration.DynamicEnumProvider != null)
            {
                // Dynamic enumerations are refreshed first, so the value is validated against the
                // current item list.
                DeviceParameters.RefreshEnum(param);
            }

            // The tooltip below is set only for an invalid ParameterSetValue and explains which
            // value failed.
            param.HasError = !DeviceParameters.Validate(param, value);
            if (param.HasError)
            {
                if (enumeration != null && enumeration.DynamicEnumProvider == MeasValueEnumerationProvider.gl_bMwList)
                {
                    // Measurement-value lists show the label for the numeric value, converted with
                    // Convert.ToUInt64.
                    ToolTip = MeasValueEnumerationProvider.ToLabel(Convert.ToUInt64(value));
                }
                else if (enumeration != null && enumeration.DynamicEnumProvider == MeasValueEnumerationProvider.gl_bMwOfChannelList)
                {
                    ToolTip = MeasValueEnumerationProvider.ToLabel(Convert.ToUInt64(value));
                }
                else if (enumeration != null && enumeration.DynamicEnumProvider == MeasValueEnumerationProvider.gl_bChannelList)
                {
                    // Channel lists get a fixed placeholder text.
                    ToolTip = "???";
                }
                else
                {
                    if (value != null) {
                        try
                        {
                            if (cb.SelectedValue != null)
                            {
                                // Static enums use the device-language text of the selected item's
                                // LabelKey. Any exception, including a failed cast, falls back to
                                // the raw value text.
                                string x = ((Landezo.Configuration.EnumItem)cb.SelectedItem).LabelKey;
                                ToolTip = DeviceModel.Instance.DeviceParameters.DeviceLanguage[x];
                            }
                            else
                                ToolTip = value.ToString();
                        }
                        catch (Exception)
                        {
                            ToolTip = value.ToString();
                        }
                    }
                    else {
                        // A missing value is shown literally as "<null>".
                        ToolTip = "<null>";
                    }
                }
            }
            else
            {
                // A valid value removes any earlier error tooltip.
                ToolTip = null;
            }
        }

        private void EnumBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
  
        /** Passt das Verhalten der StringBox mit dem Treiber zusammen. Der erwartet Wertebereiche AZ,
         *  az und 0-9. Andere Eingaben nicht moeglich, und die eingegebenen Buchstabe ggf. konvertieren.
         */
        private void StringBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb == null) return;

            string range = tb.Tag as string;
            // Without a range string in Tag, every character is accepted.
            if (range == null) return;

            // Characters already in the range pass through unchanged.
            if (range.Contains(e.Text)) return;

            // A lowercase letter whose uppercase form is allowed is inserted as uppercase by hand.
            // For example, with "A-Z" letters allowed, typing "a" inserts "A". Anything else is
            // rejected.
            if(range.Contains(e.Text.ToUpper()))
            {
                int caretIndex = tb.CaretIndex;
                // The manual insert bypasses MaxLength, so the limit is checked here. For example,
                // with MaxLength 8, eight characters and no selection, the input is dropped.
                if (tb.MaxLength > 0 && tb.Text.Length - tb.SelectionLength >= tb.MaxLength)
                {
                    e.Handled = true;
                    return;
                }
                // The selected text is removed first, so the uppercase character replaces it.
                tb.Text = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength);
                tb.Text = tb.Text.Insert(caretIndex, e.Text.ToUpper());
                // Places the caret just after the inserted character. Marking the event handled
                // stops the original lowercase text from also being inserted.
                tb.CaretIndex = caretIndex + 1;
                e.Handled = true;
            }
            else
            {
                e.Handled = true;
            }
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter moves focus to the next element like Tab does, and is marked handled so it
            // goes no further.
            if (e.Key == Key.Return)
            {
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                IInputElement oldFocus = FocusManager.GetFocusedElement(this);
                
                ((FrameworkElement)e.OriginalSource)?.MoveFocus(tRequest);  

                e.Handled = true;
            }
        }
    }
}
