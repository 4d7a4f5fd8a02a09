using System.Windows;
using Landezo.Models;
using Localization.Dictionary;

namespace Landezo.Windows
{
    /// <summary>
    /// Lists the registered language dictionaries. OK sets the culture of the chosen one; the
    /// caller saves it and restarts.
    /// </summary>
    public partial class LanguageSelectionDialog : Window
    {
        public LanguageSelectionDialog()
        {
            InitializeComponent();
            LanguageList.SelectedItem = DataBinder.Lang;
        }

        private void OkBt_Click(object sender, RoutedEventArgs e)
        {
            var selected = LanguageList.SelectedItem as LanguageDictionary;
            if (selected == null)
                return;
            DataBinder.Lang = selected;
            DialogResult = true;
        }
    }
}
