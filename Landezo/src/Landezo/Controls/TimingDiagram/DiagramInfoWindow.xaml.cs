using System.Windows;

namespace Landezo.Controls.TimingDiagram
{
    /// <summary>
    /// Explains the mouse and button functions of the timing diagrams.
    /// </summary>
    public partial class DiagramInfoWindow : Window
    {
        public DiagramInfoWindow()
        {
            InitializeComponent();
        }
    }
}
