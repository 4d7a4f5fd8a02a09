/*
 * WPF user control whose constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Landezo.Controls
{
    public partial class BackgroundPanel : UserControl
    {
        public BackgroundPanel()
        {
            InitializeComponent();
        }
    }
}
