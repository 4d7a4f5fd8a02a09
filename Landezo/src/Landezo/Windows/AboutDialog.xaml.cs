using System.Windows;
using System.Windows.Controls;

namespace Landezo.Windows
{
    public partial class AboutDialog
    {
        public AboutDialog()
        {
            InitializeComponent();
            // Focus is taken at once so the dialog gets keyboard input as soon as it opens.
            Focus();
        }

        /// <summary>
        /// Close the window when the Close button is pressed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseBt_Click(object sender, RoutedEventArgs e)
        {
            // This closes the dialog and does nothing else.
            Close();
        }
    }
}
