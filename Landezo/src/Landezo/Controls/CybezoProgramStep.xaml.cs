/*
 * Shows and edits one step of a device program that is stored as a byte array in a Parameter, with
 * four bytes per step. Assigning Parameter, or a binding target update, runs OnValueChanged. It
 * derives the step's byte offset and builds sub-parameters that point into the same array for the
 * time, line and repeat editors. It also fills the combo boxes and decodes the step into
 * _ProgStep. Edits go back through FunctionCb_SourceUpdated, and the delete and insert buttons
 * shift whole steps among slots 0 to 29, each ending by assigning the array to ParameterSetValue
 * again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Landezo.Configuration;
using Landezo.ViewModel;
using Landezo.Models;
using ParamConverter;

namespace Landezo.Controls
{
  /// <summary>
  /// Interaktionslogik für CybezoProgramStep.xaml
  /// </summary>
  public partial class CybezoProgramStep : UserControl
  {
    /// <summary>
    /// Binds two-way by default, so edits reach the bound source without setting Mode; each change
    /// runs OnValueChanged.
    /// </summary>
    public static readonly DependencyProperty ParameterProperty = DependencyProperty.Register(
    "Parameter", 
    typeof(Parameter), 
    typeof(CybezoProgramStep),
    new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnValueChanged)) { BindsTwoWayByDefault = true });

    /// <summary>
    /// StepNumber is one-based, so step 1 maps to byte 0 of the array.
    /// </summary>
    public CybezoProgramStep(int stepNumber)
    {
      StepNumber = stepNumber;
      // The control is its own DataContext, so XAML bindings resolve against this instance's
      // properties.
      this.DataContext = this;
      InitializeComponent();
      // TargetUpdated bubbles up from bindings inside the control, so the setup in OnValueChanged
      // is also redone when one of them refreshes its target.
      this.TargetUpdated += CybezoProgramStep_TargetUpdated;
    }

    private void CybezoProgramStep_TargetUpdated(object sender, DataTransferEventArgs e)
    {
      // Replays the change with null as the old value and the current Parameter as the new one,
      // which redoes all setup for the present value.
      OnValueChanged(this, new DependencyPropertyChangedEventArgs(ParameterProperty, null, Parameter));
    }

    /// <summary>
    /// Nur der Vollständigkeit wegen, ist nötig, damit über XAML das Control genommen werden kann
    /// </summary>
    public CybezoProgramStep()
    {
      this.DataContext = this;
      InitializeComponent();
    }

    /// <summary>
    /// Copies the dependency property's new value into the plain Parameter property, which the
    /// other handlers read, then rebuilds every editor from it.
    /// </summary>
    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      CybezoProgramStep me = d as CybezoProgramStep;
      if (me == null)
        return;
      if (e.Property == ParameterProperty)
      {
        me.Parameter = e.NewValue as Parameter;
        if (me.Parameter == null)
          return;

        Member member = DeviceModel.Instance.DeviceParameters.GetMember(me.Parameter.InstanceId);

        // Four bytes per step: step 3 gives ByteIndex 8, covering bytes 8 to 11, with the function
        // code at byte 8.
        me.ByteIndex = (me.StepNumber - 1) * 4;

        Format tidFormat = DeviceModel.Instance.DeviceParameters.DeviceFormats["GL_MW_TYPE_HHMMSS"];
        // Time takes the two bytes after the function byte, ByteIndex + 1 and + 2, read as one
        // UInt16 and shown as a duration.
        me.TimeTb.Parameter = new Parameter() { ParameterId = me.Parameter.ParameterId, ByteIndex = me.ByteIndex + 1, ByteCount = 2, ValueRawType = typeof(UInt16), ValueType = typeof(Duration) };
        me.TimeTb.Parameter.Range = tidFormat.Range;
        me.TimeTb.Parameter.Formatter = new MeasValueParameterFormatter(me.TimeTb.Parameter, tidFormat.FormatString, tidFormat.UnitKey, tidFormat.ConverterName, (ConverterConfig)null);

        Format arFormat = DeviceModel.Instance.DeviceParameters.DeviceFormats["GL_MW_TYPE_DIGITS_2"];
        // Line uses the same byte as the low half of Time, matching the overlapping fields in
        // ProgStep; all sub-parameters share ParameterId so they address the same array.
        me.LineTb.Parameter = new Parameter() { ParameterId = me.Parameter.ParameterId, ByteIndex = me.ByteIndex + 1, ByteCount = 1, ValueRawType = typeof(Byte), ValueType = typeof(Byte) };
        me.LineTb.Parameter.Formatter = new MeasValueParameterFormatter(me.LineTb.Parameter, arFormat.FormatString, arFormat.UnitKey, arFormat.ConverterName, (ConverterConfig)null);

        me.RepeatTb.Parameter = new Parameter() { ParameterId = me.Parameter.ParameterId, ByteIndex = me.ByteIndex + 2, ByteCount = 1, ValueRawType = typeof(Byte), ValueType = typeof(Byte) };
        me.RepeatTb.Parameter.Formatter = new MeasValueParameterFormatter(me.RepeatTb.Parameter, arFormat.FormatString, arFormat.UnitKey, arFormat.ConverterName, (ConverterConfig)null);

        // The enumeration is kept in Tag for FunctionCbLoaded, which re-evaluates its items'
        // visibility conditions.
        me.FunctionCb.Tag = member.MemberEnumerations["UniProgFunc"];
        me.FunctionCb.ItemsSource = member.MemberEnumerations["UniProgFunc"].VisibleItems;

        me.MonitoringCb.ItemsSource = member.MemberEnumerations["UniOnOff"];

        if (me.Parameter.ParameterId == "P_UNI_PROG_10")
        {
          me.MonitoringLb.Visibility = Visibility.Collapsed;
          me.MonitoringCb.Visibility = Visibility.Collapsed;
        }

        // initialise me._ProgStep
        byte[] paramValue = me.Parameter.ParameterSetValue as byte[];
        if (paramValue != null)
        {
          // ByteIndex / 4 turns the offset back into the zero-based step index; ref needs a
          // variable, so the field is passed rather than the ProgStep property.
          ProgStep.GetUniProgStep(paramValue, me.ByteIndex / 4, ref me._ProgStep);
        }
      }
    }

    public int StepNumber { get; set; }

    public int ByteIndex { get; set; }

    public Parameter Parameter { get; set; }

    public ProgStep ProgStep 
    { 
      get
      {
        return _ProgStep;
      }    
    }

    public ProgStep _ProgStep = new ProgStep();

    /// <summary>
    /// Sind die Auswahllisten in der richtigen Reihenfolge, dann muss noch herauskriterien werden,
    /// welche Schritte im Programm sind -> bei ausgewähltem Schritt in neue Zeile.
    /// </summary>
    private void FunctionCbLoaded(object sender, RoutedEventArgs e)
    {
      ComboBox cb = sender as ComboBox;
      if (cb == null)
        return;
      // Stop, da es noch ein Loaded gibt, dessen DataContext noch null ist
      if (cb.DataContext == null)
        return;

      // Tag is filled in OnValueChanged; until then the handler does nothing.
      Enumeration e1 = cb.Tag as Enumeration;

      if (e1 == null)
        return;

      Member owner = DeviceModel.Instance.DeviceParameters.GetMember(Parameter.InstanceId);

      // Update der Conditions innerhalb dieser Liste
      foreach (EnumItem i in e1)
      {
        Binding binding = i.IsVisibleCondition;

        if (binding != null)
        {
          // The editing id is static, so the last control to run this leaves its parameter id
          // there.
          ConditionBasics.CurrentEditingProgPmvId = Parameter.ParameterId;
          ConditionHelper.UpdateSingleCondition(owner, binding.Path.Path);
        }
      }

      // Refresh re-reads the items after their conditions have changed.
      e1.Refresh();

      // Setze den Parameterwert zurück
      BindingExpression be = cb.GetBindingExpression(ComboBox.SelectedValueProperty);
      // Clearing and re-applying the same binding makes the ComboBox take the source value again
      // against the refreshed item list.
      BindingOperations.ClearBinding(cb, ComboBox.SelectedValueProperty);
      cb.SetBinding(ComboBox.SelectedValueProperty, be.ParentBinding);
    }

    /// <summary>
    /// Setzt die betreffende Struktur bzw. das Byte-Array des Parameters,
    /// da das Array reference type ist, muss der Set-Aufruf erneut ausgeführt werden
    /// </summary>
    private void FunctionCb_SourceUpdated(object sender, DataTransferEventArgs e)
    {
      if (Parameter == null)
        return;
      byte[] paramValue = Parameter.ParameterSetValue as byte[];
      if (paramValue != null)
      {
        // ByteIndex / 4 is the zero-based step index; SetUniProgStep writes into the same array
        // and returns it.
        Parameter.ParameterSetValue = ProgStep.SetUniProgStep(paramValue, ByteIndex / 4, ProgStep);
      }
    }

    private void DeleteBt_Click(object sender, RoutedEventArgs e)
    {
      ProgStep ps = new ProgStep();
      // Moves each later step down one slot: for step 3 (index 2), slot 3 goes to 2 and so on up
      // to slot 29 going to 28, overwriting this step.
      for (int i = StepNumber - 1; i < 29; i++)
      {
        ProgStep.GetUniProgStep(Parameter.ParameterSetValue as byte[], i + 1, ref ps);
        ProgStep.SetUniProgStep(Parameter.ParameterSetValue as byte[], i, ps);
      }
      // ps still holds the old slot 29, so the last slot keeps its time, line, repeat and
      // monitoring bytes but gets function 0.
      ps.Function = 0u;
      ProgStep.SetUniProgStep(Parameter.ParameterSetValue as byte[], 29, ps);

      // Reassigning the same array runs the setter again for the changed contents.
      Parameter.ParameterSetValue = Parameter.ParameterSetValue;
    }

    private void InsertAfterBt_Click(object sender, RoutedEventArgs e)
    {
      ProgStep ps = new ProgStep();
      // Moves slots StepNumber to 28 up by one and drops slot 29; for step 3, slot 28 goes to 29
      // and so on down to slot 3 going to 4.
      for (int i = 29; i > StepNumber; i--)
      {
        ProgStep.GetUniProgStep(Parameter.ParameterSetValue as byte[], i - 1, ref ps);
        ProgStep.SetUniProgStep(Parameter.ParameterSetValue as byte[], i, ps);
      }
      // Slot StepNumber is the one right after this step; it is read and then overwritten with
      // fixed function, time and monitoring values.
      ProgStep.GetUniProgStep(Parameter.ParameterSetValue as byte[], StepNumber, ref ps);
      ps.Function = 63u;
      // Time spans bytes 1 and 2 of the step, so zeroing it also clears Line and Repeat.
      ps.Time = 0;
      ps.Mon = 2u;
      ProgStep.SetUniProgStep(Parameter.ParameterSetValue as byte[], StepNumber, ps);

      Parameter.ParameterSetValue = Parameter.ParameterSetValue;
    }


    private void InsertBeforeBt_Click(object sender, RoutedEventArgs e)
    {
      ProgStep ps = new ProgStep();
      // Same shift, but starting from this step's own slot, StepNumber - 1, so the new step takes
      // its place and this step moves to the next slot.
      for (int i = 29; i > StepNumber - 1; i--)
      {
        ProgStep.GetUniProgStep(Parameter.ParameterSetValue as byte[], i - 1, ref ps);
        ProgStep.SetUniProgStep(Parameter.ParameterSetValue as byte[], i, ps);
      }
      ProgStep.GetUniProgStep(Parameter.ParameterSetValue as byte[], StepNumber - 1, ref ps);
      ps.Function = 63u;
      ps.Time = 0;
      ps.Mon = 2u;
      ProgStep.SetUniProgStep(Parameter.ParameterSetValue as byte[], StepNumber - 1, ps);

      Parameter.ParameterSetValue = Parameter.ParameterSetValue;
    }

    private void TimeTb_GotFocus(object sender, RoutedEventArgs e)
    {
      // OriginalSource is the element that actually got focus, which may be a TextBox nested
      // inside the sender.
      TextBox tb = e.OriginalSource as TextBox;
      if (tb != null)
        tb.SelectAll();
    }
  }
}
