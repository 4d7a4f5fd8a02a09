/*
 * Shows a list of strings for the user to pick from, with the dialog itself as data context so its
 * XAML binds to ItemList and SelectedItem. The caller fills ItemList and may preset SelectedItem
 * before showing the dialog. OK, Selected and All all close with a true result; Close closes with
 * false.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Landezo.Windows
{
    /// <summary>
    /// Interaction logic for SelectionDialog.xaml
    /// </summary>
    public partial class SelectionDialog
    {
        public SelectionDialog()
        {
            Owner = Application.Current.MainWindow;
            ItemList = new List<string>();
            DataContext = this;
            InitializeComponent();
            Focus();
        }

        public List<string> ItemList { get; private set; }
        public string SelectedItem { get; set; }

        private void CloseBt_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OkBt_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void SelectedBt_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void AllBt_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Applies the preset once the window source exists, which happens after the caller has
            // had the chance to set SelectedItem.
            SelectionCb.SelectedItem = SelectedItem;
        }
    }
}
