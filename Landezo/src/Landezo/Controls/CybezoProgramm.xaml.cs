using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Landezo.Controls
{
    /// <summary>
    /// Editor for a "ParamUniProgStep" parameter (30 packed 4-byte program steps). DataContext is the
    /// Parameter. One CybezoProgramStep row per step, up to and including the first free step
    /// (function 0), rebuilt whenever ParameterSetValue changes.
    /// </summary>
    public partial class CybezoProgramm : UserControl
    {
        /// <summary>
        /// Default 120-byte programs by parameter id. No defaults are known, so a new program
        /// starts empty.
        /// </summary>
        public static readonly IDictionary<string, byte[]> Defaults = new Dictionary<string, byte[]>();

        public CybezoProgramm()
        {
            InitializeComponent();
            DataContextChanged += CybezoProgramm_DataContextChanged;
        }

        void CybezoProgramm_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Configuration.Parameter p = DataContext as Configuration.Parameter;
            if (p == null) return;
            p.PropertyChanged += Parameter_PropertyChanged;
            Parameter_PropertyChanged(p, new PropertyChangedEventArgs("ParameterSetValue"));
        }

        void Parameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "ParameterSetValue")
                return;
            App.GuiInvoke(() =>
            {
                Configuration.Parameter p = sender as Configuration.Parameter;
                byte[] value = p?.ParameterSetValue as byte[];
                if (value == null) return;

                ProgStep step = new ProgStep();
                int count = 0;
                while (count < 30)
                {
                    ProgStep.GetUniProgStep(value, count++, ref step);
                    if (step.Function == 0)
                        break;
                }

                for (int i = 0; i < count; i++)
                {
                    if (Steps.Children.Count <= i)
                    {
                        CybezoProgramStep row = new CybezoProgramStep(i + 1);
                        row.SetBinding(CybezoProgramStep.ParameterProperty, new Binding("DataContext") { Source = this, NotifyOnTargetUpdated = true });
                        Steps.Children.Add(row);
                    }
                    else
                        BindingOperations.GetBindingExpression(Steps.Children[i], CybezoProgramStep.ParameterProperty)?.UpdateTarget();
                }
                while (Steps.Children.Count > count)
                    Steps.Children.RemoveAt(count);
            });
        }
    }
}
