using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Landezo.Configuration;
using System.Diagnostics;

namespace Landezo.Controls
{
    /* Hilfsklasse für die Parameter-Anzeige */

    //-----------------------------------------------------------------------------------------

    public partial class ParameterContainer : UserControl
    {
        //-----------------------------------------------------------------------------------------

        public ParameterContainer(Parameter parameter)
        {
            // Parameter is assigned first because the condition properties below and
            // InitializeMultiParam both read it.
            Parameter = parameter;

            // diese Parameter MUSSEN vor InitializeComponent() initialisiert werden, da WPF
            // sie direkt behandelt, und von IComponentConnector kommen
            IsVisibleCondition = Parameter.IsVisibleCondition;
            IsEnabledCondition = Parameter.IsEnabledCondition;

            InitializeComponent();
            // Only a parameter with sub-parameters fills the grid. Otherwise the container shows
            // just its label row.
            if( parameter.MultiParam != null ) InitializeMultiParam();
        }
        private void InitializeMultiParam()
        {
            // Each sub-parameter gets its own row in column 1 of the Parameters grid, and column 0
            // stays empty. Three sub-parameters give rows 0, 1 and 2.
            int row = 0;

            // wenn dem MultiParam ein Label verpasst wird, dann muss wieder umgerechnet werden
            Label = Parameter.Label;

            foreach (Parameter param in Parameter.MultiParam)
            {
                UserControl control = null;
                // A sub-parameter with sub-parameters of its own becomes a nested container, so
                // groups can nest to any depth.
                if( param.MultiParam != null )
                {
                    // limit the container so the sub-parameters have a minimum size
                    control = new ParameterContainer(param) { MinWidth = 240 };
                }
                else
                {
                    control = new ParameterControl(param) 
                    {
                        Margin = new Thickness(2,2,0,0)
                    };
                }
                control.SetValue(Grid.ColumnProperty, 1 );
                control.SetValue(Grid.RowProperty, row);
                // The row definition must exist for Grid.Row to take effect. Without it, all
                // children would share the single implicit row.
                Parameters.RowDefinitions.Add(new RowDefinition());
                Parameters.Children.Add(control);
                row++;
            }
        }
        //-----------------------------------------------------------------------------------------

        public Parameter Parameter { get; set; }

        //-----------------------------------------------------------------------------------------

        public Binding IsEnabledCondition { get; set; }
        public Binding IsVisibleCondition { get; set; }

        //-----------------------------------------------------------------------------------------

        /** Der Propterty muss public sein, da er von aussen gesetzt wird. Damit Änderungen am
         *  Label auch angezeigt werden, wird ein groesseres UI-Handling noetig, welches in den
         *  setter versteckt wurde. Wenn das der Setter ist, dann wird zwar der Binding des Labels
         *  geloescht, Änderungen am Label Model kommen auch im Label an, aber nach einem erneuten
         *  Click in den ResultSet der Landezo wird der Label-Binding erneuert und kommt zurueck
         *  auf die Daten aus der Konfigurationsdatei.
         *  
         *  Also ein bischen ein Hack, es koennten auch zwei Properties gesetzt werden, eines fuer
         *  das Model und eines fuer die View, wie es hier schon gemacht wird.
         */
        public string Label { get; set; }

        public void RefreshLabel()
        {
            // wenn das Label geaendert wird, dann auch den Property wechseln
            if (Label != Parameter.Label)
            {
                // es muss der UI aktualisiert werden, die Property kommen sonst nicht in der UI an.
                Label = Parameter.Label;
                // Label is a plain property without change notification, so the label binding has
                // to be told to read it again. The binding is set in the XAML, so the expression
                // exists.
                var binding = ParameterLabel.GetBindingExpression(ContentProperty);
                binding.UpdateTarget();
            }
            // This is logged on every call, also when the label did not change.
            Trace.TraceInformation("RefreshLabel");
        }
        //-----------------------------------------------------------------------------------------
    }
}
