/*
 * Code-behind for a logging properties panel that only loads its XAML layout and adds no behaviour
 * of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Landezo.Panels
{
    /// <summary>
    /// Interaction logic for IntervalDifferenceLoggingPropsPanel.xaml
    /// </summary>
    public partial class IntervalDifferenceLoggingPropsPanel
    {
        public IntervalDifferenceLoggingPropsPanel()
            : base()
        {
            this.InitializeComponent();
        }
    }
}
