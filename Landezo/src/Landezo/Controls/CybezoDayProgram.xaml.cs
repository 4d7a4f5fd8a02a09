/*
 * Keeps one CybezoDayEvent child per used day-event slot of the bound parameter's array, plus the
 * first free slot as an entry for a new event. Whenever the DataContext parameter is set or
 * reports a new ParameterSetValue, the handler scans the ten slots, writes defaults into the first
 * free one, refreshes each child and trims the list.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace Landezo.Controls
{
    /// <summary>
    /// Interaction logic for CybezoDayProgram.xaml
    /// </summary>
    public partial class CybezoDayProgram : UserControl
    {
        public CybezoDayProgram()
        {
            InitializeComponent();
            DataContextChanged += CybezoProgramm_DataContextChanged;
        }

        void CybezoProgramm_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Configuration.Parameter p = DataContext as Configuration.Parameter;
            if (p == null) return;
            p.PropertyChanged += Parameter_PropertyChanged;

            // Runs the handler once now so the list matches the value already present.
            Parameter_PropertyChanged(p, new PropertyChangedEventArgs("ParameterSetValue"));
        }

        void Parameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ParameterSetValue")
            {
                App.GuiInvoke(() =>
                {
                    Configuration.Parameter p = sender as Configuration.Parameter;
                    if (p == null) return;

                    DayEvent devent = new DayEvent();
                    int availableIndex = -1;
                    int i;

                    for (i = 0; i < 10; i++)
                    {
                        DayEvent.GetUniDayEvent(p.ParameterSetValue as byte[], i, ref devent);

                        // Only the first slot with program number 0 counts as free; its defaults
                        // go straight into the array, which does not raise ParameterSetValue
                        // again.
                        if (devent.ProgramNumber == 0 && availableIndex == -1)
                        {
                            availableIndex = i;

                            // Defaults eintragen
                            devent.SetDefaults();
                            DayEvent.SetUniDayEvent(p.ParameterSetValue as byte[], i, devent);

                        }
                        // With no free slot all ten controls stay, since availableIndex becomes 9.
                        if (i==9 && availableIndex == -1)
                        { 
                            availableIndex = i;
                        }
                        // Children are added one per index as needed, so Children[i] shows slot i.
                        if (Events.Children.Count <= i)
                        {
                            CybezoDayEvent cybezoDayEvent = new CybezoDayEvent(i, this);
                            Events.Children.Add(cybezoDayEvent);
                        }
                        (Events.Children[i] as CybezoDayEvent)?.Refresh();

                    }

                    // remove free uniEvents
                    for (i = Events.Children.Count; i > availableIndex; i--)
                    {
                        // Removes each child past availableIndex, e.g. slots 0–2 used and slot 3
                        // free leaves four controls, while a free slot 0 leaves one.
                        if (Events.Children.Count > i)
                            Events.Children.RemoveAt(i);
                    }

                    // mindestens ein event sollte immer vorhanden sein
                    if (Events.Children.Count == 0)
                    {   // Programm auf OFF setzen
                        devent.ProgramNumber = 0;

                        CybezoDayEvent cybezoDayEvent = new CybezoDayEvent(0, this);
                        Events.Children.Add(cybezoDayEvent);
                    }
                });
            }

        }
    }
}
