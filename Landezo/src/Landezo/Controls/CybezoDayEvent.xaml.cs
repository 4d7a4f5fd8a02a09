/*
 * Edits one day-event slot (slot = EventNumber − 1) inside the byte array of a
 * Configuration.Parameter taken from the owning day-program control's DataContext. The change
 * callback fills the combo boxes and copies the slot's 14 bytes into the bound DayEvent. UI edits
 * write that DayEvent back into the slot. The insert and delete buttons shift slots 0–9 within the
 * array and then reassign ParameterSetValue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Landezo.Controls
{
    /// <summary>
    /// Interaction logic for CybezoDayEvent.xaml
    /// </summary>
    public partial class CybezoDayEvent : UserControl
    {
        public static readonly DependencyProperty ParameterProperty =
            DependencyProperty.Register("Parameter", typeof(Configuration.Parameter), typeof(CybezoDayEvent), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnValueChanged)) { BindsTwoWayByDefault = true });

        private int _EventIndex = 0;

        /// <summary>
        /// Shown before a parameter arrives; later loads keep this same instance, because
        /// GetUniDayEvent only sets its properties, so XAML bindings to DayEvent stay attached.
        /// </summary>
        public DayEvent _DayEvent = new DayEvent() { Mode = 1, StartTime = DayEvent.UNI_DEFAULT_START_TIME, EndTime = DayEvent.UNI_DEFAULT_END_TIME, Interval = DayEvent.UNI_DEFAULT_INTERVAL };

        public CybezoDayEvent(int eventIndex, UserControl cybezoDayProgram)
        {
            _EventIndex = eventIndex;
            DataContext = this;
            InitializeComponent();

            // Set after InitializeComponent because the callback uses ProgramCb and ModeCb;
            // DataContext was set to this first so the XAML binds to this control's own
            // properties.
            SetBinding(ParameterProperty, new System.Windows.Data.Binding("DataContext") { Source = cybezoDayProgram });
        }
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CybezoDayEvent cybezoDayEvent = d as CybezoDayEvent;
            if (cybezoDayEvent == null)
                return;

            if (e.Property == ParameterProperty)
            {
                // Parameter is a plain property, not a wrapper of the dependency property, so the
                // value is copied here for the button and update handlers.
                cybezoDayEvent.Parameter = e.NewValue as Configuration.Parameter;
                if (cybezoDayEvent.Parameter == null)
                    return;

                Configuration.Member member = Models.DeviceModel.Instance.DeviceParameters.GetMember(cybezoDayEvent.Parameter.InstanceId);

                // Example: index 2 gives EventNumber 3 and ByteIndex 28, and ByteIndex / 14 below
                // turns that back into slot 2.
                cybezoDayEvent.ByteIndex = (cybezoDayEvent.EventNumber - 1) * 14; // 14 bytes für jede DayEvent

                cybezoDayEvent.ProgramCb.ItemsSource = member.MemberEnumerations["UniProg2"];
                cybezoDayEvent.ModeCb.ItemsSource = member.MemberEnumerations["UniWeekDayMode"];

                Configuration.Format format = Models.DeviceModel.Instance.DeviceParameters.DeviceFormats["GL_MW_TYPE_HH_MM_SS"];
                format = Models.DeviceModel.Instance.DeviceParameters.DeviceFormats["GL_MW_TYPE_HH_MM_SS"];
                format = Models.DeviceModel.Instance.DeviceParameters.DeviceFormats["GL_MW_TYPE_HH_MM_SS"];

                byte[] paramValue = cybezoDayEvent.Parameter.ParameterSetValue as byte[];
                if (paramValue != null)
                {
                    DayEvent.GetUniDayEvent(paramValue, cybezoDayEvent.ByteIndex / 14, ref cybezoDayEvent._DayEvent);
                }
            }
        }

        public int EventNumber { get { return _EventIndex + 1; } }
        public int ByteIndex { get; set; }

        public Configuration.Parameter Parameter { get; set; }

        public DayEvent DayEvent { get { return _DayEvent; } }

        /// <summary>
        /// Writes the edited DayEvent into its slot in place and assigns the returned array back to
        /// the parameter.
        /// </summary>
        private void FunctionCb_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            byte[] paramValue = Parameter.ParameterSetValue as byte[];
            if (paramValue != null)
            {
                Parameter.ParameterSetValue = DayEvent.SetUniDayEvent(paramValue,ByteIndex/14, this.DayEvent);
            }
        }

        private void InsertBeforeBt_Click(object sender, RoutedEventArgs e)
        {
            // Inserting before event 9 or 10 is ignored. Otherwise the loop copies from the end,
            // e.g. EventNumber 3 copies 8→9, 7→8 … 2→3, so no slot is overwritten before it is
            // read, and slot 9's old contents are lost.
            if (EventNumber >= 9)
                return;

            DayEvent devent = new DayEvent();
            // die events rücken um 14 Bytes herunter
            // letztes Event fällt somit heraus, jedes wird mit den Daten vom Vorgänger belegt
            for (int i = 9; i > EventNumber - 1; i--)
            {
                DayEvent.GetUniDayEvent(Parameter.ParameterSetValue as byte[], i - 1, ref devent);
                DayEvent.SetUniDayEvent(Parameter.ParameterSetValue as byte[], i, devent);
            }
             
            DayEvent.GetUniDayEvent(Parameter.ParameterSetValue as byte[], EventNumber - 1, ref devent);
            devent.Mode       = 1;    
            devent.ProgramNumber = 7;
            devent.StartTime     = Landezo.Controls.DayEvent.UNI_DEFAULT_START_TIME;
            devent.EndTime       = Landezo.Controls.DayEvent.UNI_DEFAULT_END_TIME;
            devent.Interval      = Landezo.Controls.DayEvent.UNI_DEFAULT_INTERVAL;

            DayEvent.SetUniDayEvent(Parameter.ParameterSetValue as byte[], EventNumber - 1, devent);

            // The edits above changed the array in place without the setter; reassigning runs it
            // so listeners such as CybezoDayProgram can react.
            Parameter.ParameterSetValue = Parameter.ParameterSetValue;
        }

        private void DeleteBt_Click(object sender, RoutedEventArgs e)
        {
            // die events rücken um 14 Bytes hinauf
            // letzter Event wird mit Programmnummer 0 gelöscht
            DayEvent devent = new DayEvent();
            // Each slot from this one to 8 takes its successor's data, e.g. deleting event 4
            // copies 4→3 … 9→8, leaving devent holding slot 9.
            for (int i = EventNumber - 1; i < 9; i++)
            {
                DayEvent.GetUniDayEvent(Parameter.ParameterSetValue as byte[], i + 1, ref devent);
                DayEvent.SetUniDayEvent(Parameter.ParameterSetValue as byte[], i, devent);
            }

            // Program number 0 marks slot 9 free; its other fields keep the copied values.
            devent.ProgramNumber = 0;
            DayEvent.SetUniDayEvent(Parameter.ParameterSetValue as byte[], 9, devent);

            Parameter.ParameterSetValue = Parameter.ParameterSetValue;
        }
        public void Refresh()
        {
            // Same old and new value forces the reload that the property system skips when the
            // bound value itself is unchanged.
            OnValueChanged(this, new DependencyPropertyChangedEventArgs(ParameterProperty, Parameter, Parameter));
        }
    }
}
