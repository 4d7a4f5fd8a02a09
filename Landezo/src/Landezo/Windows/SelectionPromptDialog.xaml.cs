/*
 * Asks whether an action applies to all rows of a DataGridEx or only to the selected ones. Prompt
 * decides without showing anything when the grid is missing or empty, or when every row or no row
 * is selected. Otherwise it labels the buttons with row counts and shows itself modally, with the
 * main window as the default owner. It then returns the choice that the pressed button's handler
 * stored in SelectionType.
 */
using System;
using System.Windows;
using Landezo.Controls;

namespace Landezo.Windows
{
    /// <summary>
    /// Interaction logic for SelectionPromptDialog.xaml
    /// </summary>
    public partial class SelectionPromptDialog
    {
        public enum SelectionTypes { ALL, SELECTED_ONLY, NOTHING }

        public SelectionPromptDialog()
        {
            InitializeComponent();
            Focus();
        }

        public SelectionTypes Prompt()
        {
            if (DataGrid == null) return SelectionTypes.NOTHING;
            if (DataGrid.Items == null) return SelectionTypes.NOTHING;
            if (DataGrid.Items.Count == 0) return SelectionTypes.NOTHING;
            if (DataGrid.Items.Count == DataGrid.SelectedItems.Count) return SelectionTypes.ALL;

            AllBt.Content = string.Format(Localization.Translate.Get("ALL_ROWS"), DataGrid.Items.Count);

            switch (DataGrid.SelectedItems.Count)
            {
                // No selection counts as all rows, just like a full selection.
                case 0: return SelectionTypes.ALL;

                case 1:
                    SelectedBt.Content = string.Format(Localization.Translate.Get("SELECTED_ROW"), DataGrid.SelectedItems.Count);
                    break;

                default:
                    SelectedBt.Content = string.Format(Localization.Translate.Get("SELECTED_ROWS"), DataGrid.SelectedItems.Count);
                    break;
            }

            if (Owner == null)
            {
                Owner = Application.Current.MainWindow;
            }

            ShowDialog();

            // A false dialog result, as set by Close, gives NOTHING. Otherwise the SelectionType
            // stored by the pressed button is returned; it starts as ALL, the enum's first member.
            if (!(DialogResult ?? true)) return SelectionTypes.NOTHING;

            return SelectionType;
        }

        public DataGridEx DataGrid { get; set; }
        public SelectionTypes SelectionType { get; private set; }

        private void CloseBt_Click(object sender, RoutedEventArgs e)
        {
            SelectionType = SelectionTypes.NOTHING;
            DialogResult = false;
            Close();
        }

        private void SelectedBt_Click(object sender, RoutedEventArgs e)
        {
            SelectionType = SelectionTypes.SELECTED_ONLY;
            DialogResult = true;
            Close();
        }

        private void AllBt_Click(object sender, RoutedEventArgs e)
        {
            SelectionType = SelectionTypes.ALL;
            DialogResult = true;
            Close();
        }
    }
}
