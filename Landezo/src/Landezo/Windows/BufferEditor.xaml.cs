/*
 * Edits up to five pH buffer sets in a grid backed by a 21-row table of double columns. Each
 * column is one set: row 0 holds its nominal pH and rows 1 to TemperaturesCount hold its values
 * per temperature. BufferSetTable converts between the table and jagged arrays, returning the sets
 * ordered by nominal. Cell changes, loading, deleting, OK and Save all call ValidateAll, which
 * runs Validate over every cell one rule level at a time and stops at the first level that finds
 * errors. SetError and ClearErrors share HasErrors, the message panel and the red borders on each
 * cell's NumericTextBox. CSV import and export go through the grid, and the FilePath label keeps
 * the last file name as the next dialog's default.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Landezo.Controls;
using Landezo.Utils;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Landezo.Windows
{
    /// <summary>
    ///     Interaction logic for BufferEditor.xaml
    /// </summary>
    public partial class BufferEditor
    {
        /// <summary>
        /// Members are in check order, and Validate applies every check up to the given member.
        /// AllRules applies all six checks; PhMinMaxDifferenceRule05 leaves out only the
        /// completeness check.
        /// </summary>
        private enum ValidationRules
        {
            PhValueInRangeRule01 = 0,
            PhDifferenceNeighborRule02 = 1,
            PhDifferenceSameTemperatureRule03 = 2,
            PhNominalInRangeRule04 = 3,
            PhMinMaxDifferenceRule05 = 4,
            PhRowCompleteRule06 = 5,
            AllRules = 6
        }

        private readonly DataTable _bufferTable = new DataTable();

        public BufferEditor()
        {
            _bufferTable.Columns.Add("Buffer1", typeof (double));
            _bufferTable.Columns.Add("Buffer2", typeof (double));
            _bufferTable.Columns.Add("Buffer3", typeof (double));
            _bufferTable.Columns.Add("Buffer4", typeof (double));
            _bufferTable.Columns.Add("Buffer5", typeof (double));

            // Row indices 0 to 20 are also the range the keyboard navigation wraps over. Every
            // cell starts as DBNull, which BufferTableValue reads as NaN.
            for (var i = 0; i < 21; i++)
            {
                var row = _bufferTable.NewRow();
                _bufferTable.Rows.Add(row);
            }

            InitializeComponent();
        }

        /// <summary>
        /// The getter returns one 21-value array per set, with empty cells as NaN, ordered by
        /// ascending nominal (row 0). Sets with an empty nominal are left out and the result is
        /// filled from the front, so its tail holds nulls. The setter writes each non-null array
        /// into the column of the same index; a null entry leaves that column unchanged.
        /// </summary>
        public double[][] BufferSetTable
        {
            get
            {
                var table = new double[MvUnitController.MvUnit.BufferSetsCount][];
                for (var i = 0; i < MvUnitController.MvUnit.BufferSetsCount; i++)
                {
                    var temp = new List<double>();

                    for (var j = 0; j < 21; j++)
                    {
                        var value = _bufferTable.Rows[j][i];
                        if (value != null && value != DBNull.Value)
                        {
                            temp.Add((double) value);
                        }
                        else
                        {
                            temp.Add(double.NaN);
                        }
                    }

                    table[i] = temp.ToArray();
                }

                // order ascending first (NaN,1,NaN,2 -> 1,2,NaN,NaN)
                var ph = new List<double>(MvUnitController.MvUnit.BufferSetsCount);
                foreach (var values in table)
                {
                    // Equals, unlike ==, treats NaN as equal to NaN, so an empty nominal becomes
                    // the key 0 here.
                    ph.Add(values[0].Equals(double.NaN) ? 0 : values[0]);
                }

                ph.Sort();

                var ret = new double[MvUnitController.MvUnit.BufferSetsCount][];
                var x = 0;
                // Example: nominals NaN, 7, NaN, 4 sort to keys 0, 0, 4, 7. The second 0 is
                // skipped as a duplicate, and key 0 matches no set. Keys 4 and 7 copy their sets,
                // giving [set 4, set 7, null, null].
                for (var i = 0; i < MvUnitController.MvUnit.BufferSetsCount; i++)
                {
                    if (i > 0 && ph[i].Equals(ph[i - 1])) continue;
                    foreach (var values in table)
                    {
                        // NaN never equals a sorted key, and the Equals test also keeps NaN
                        // nominals out. Sets that share the same nominal are all copied when that
                        // nominal first comes up in the key list, so each set is copied once.
                        if ((values[0] != ph[i]) || (values[0].Equals(double.NaN))) continue;
                        ret[x] = values;
                        x++;
                    }
                }

                return ret;
            }
            set
            {
                for (var i = 0; i < value.Length; i++)
                {
                    if (value[i] == null) continue;
                    for (var j = 0; j < value[i].Length; j++)
                    {
                        _bufferTable.Rows[j][i] = value[i][j];
                    }
                }
            }
        }

        public DataTable BufferTable
        {
            get { return _bufferTable; }
        }

        public bool HasErrors { get; set; }

        private void OkBt_Click(object sender, RoutedEventArgs e)
        {
            ValidateAll(ValidationRules.AllRules);

            // The dialog closes with a true DialogResult only when all rules pass; otherwise it
            // stays open with the failing cells marked.
            if (HasErrors)
            {
                MessageBox.Show(Localization.Translate.Get("MSG_BUFFERSET_HAS_ERRORS"), Localization.Translate.Get("HINT"),
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            DialogResult = true;
            Close();
        }

        private void CloseBt_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void LoadBt_Click(object sender, RoutedEventArgs e)
        {
            // The default file name is the last loaded or saved path, or landezo_buffer when there
            // is none.
            var saveFileDialog = new OpenFileDialog
            {
                Filter = "Character Separated Values (*.CSV)|*.csv",
                FilterIndex = 1,
                RestoreDirectory = true,
                FileName = $"{FilePath.Content ?? "landezo_buffer"}"
            };

            if (saveFileDialog.ShowDialog() == false) return;

            var dataGridFileImporter = new DataGridFileImporter();
            try
            {
                dataGridFileImporter.CsvImportToDataGrid(BufferGrid, saveFileDialog.FileName);
                // The path is remembered only when the import succeeds.
                FilePath.Content = saveFileDialog.FileName;
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show(MainWindow.Wnd, ex.Message, Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (IOException ex)
            {
                MessageBox.Show(MainWindow.Wnd, ex.Message, Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            // Runs whether or not the import succeeded. It leaves out the completeness rule, so
            // blanks in partly filled sets are not flagged here.
            ValidateAll(ValidationRules.PhMinMaxDifferenceRule05);
        }

        private void SaveBt_Click(object sender, RoutedEventArgs e)
        {
            ValidateAll(ValidationRules.AllRules);

            if (HasErrors)
            {
                var result = MessageBox.Show(Localization.Translate.Get("MSG_BUFFERSET_CONFIRM_SAVE_WITH_ERRORS"),
                    Localization.Translate.Get("CONFIRMATION"), MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.Yes);
                // Errors do not block saving: Yes, the default button, continues, and No cancels.
                if (result == MessageBoxResult.No) return;
            }

            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Character Separated Values (*.CSV)|*.csv",
                FilterIndex = 1,
                RestoreDirectory = true,
                FileName = $"{FilePath.Content ?? "landezo_buffer"}"
            };

            if (saveFileDialog.ShowDialog() == false) return;

            var dataGridFileExporter = new DataGridFileExporter();
            try
            {
                dataGridFileExporter.ExportCsv(BufferGrid, saveFileDialog.FileName, false, false);
                // The path is remembered only after a successful export.
                FilePath.Content = saveFileDialog.FileName;
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show(MainWindow.Wnd, ex.Message, Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (IOException ex)
            {
                MessageBox.Show(MainWindow.Wnd, ex.Message, Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void BufferGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            var grid = sender as System.Windows.Controls.DataGrid;
            if (grid == null) return;
            if (BufferGrid.CurrentCell.Column == null)
                return;
            var row = BufferGrid.Items.IndexOf(BufferGrid.CurrentCell.Item);
            var col = BufferGrid.CurrentCell.Column.DisplayIndex;
            // Puts keyboard focus into the new current cell's NumericTextBox; the presenter is
            // null when that cell has no generated content.
            var pre = BufferTableValuePresenter(row, col);
            pre?.Focus();

            // Revalidates on every cell change without the completeness rule, so a set being typed
            // in is not flagged for its still-empty cells.
            ValidateAll(ValidationRules.PhMinMaxDifferenceRule05);
        }

        /// <summary>
        /// Errors are cleared first. Then, for each level up to lastRule, every cell from row 0 to
        /// TemperaturesCount in every set is validated. A level that sets any error ends the run,
        /// so only problems of the lowest failing level are marked. The text shown belongs to the
        /// last failing cell in row-by-row order.
        /// </summary>
        private void ValidateAll(ValidationRules lastRule)
        {
            ClearErrors();

            for (var rule = ValidationRules.PhValueInRangeRule01; rule <= lastRule; rule++)
            {
                for (var row = 0; row <= MvUnitController.MvUnit.TemperaturesCount; row++)
                {
                    for (var col = 0; col < MvUnitController.MvUnit.BufferSetsCount; col++)
                    {
                        Validate(row, col, rule);
                    }
                }
                if (HasErrors) return;
            }
        }

        /// <summary>
        /// Applies the checks in rule order and returns after the first failing one, so each cell
        /// gets at most one error. Empty cells are NaN, and every comparison with NaN is false, so
        /// they pass every check except the completeness one.
        /// </summary>
        private void Validate(int row, int col, ValidationRules rule)
        {
            // value of row,col
            var value = BufferTableValue(row, col);
            // value of upper neighbor
            var rowAbove = row - 1;
            var rowBelow = row + 1;
            // For row 1 the row above is the nominal row 0, which is never compared as a neighbor,
            // so NaN is used instead.
            var neighborA = rowAbove > 0 ? BufferTableValue(rowAbove, col) : double.NaN;
            // value of lower neighbor
            var neighborB = rowAbove <= MvUnitController.MvUnit.TemperaturesCount
                ? BufferTableValue(rowBelow, col)
                : double.NaN;

            // Applies to every row, the nominal included; for example, 14.2 fails.
            if ((0 > value) || (14 < value))
            {
                SetError(Localization.Translate.Get("MSG_BUFFERSET_ERROR_PH_VALUE_RANGE"), row, col);
                return;
            }

            if (rule < ValidationRules.PhDifferenceNeighborRule02) return;

            foreach (var v in new double[] {neighborA, neighborB})
            {
                if (row == 0) continue;
                if (double.IsNaN(v)) continue;
                // Adjacent temperature values in one set may differ by at most 0.25. For example,
                // 7.00 above 7.30 gives 0.30 and fails. Row 0 and empty neighbors are skipped.
                if (Math.Abs(value - v) > 0.25)
                {
                    SetError(Localization.Translate.Get("MSG_BUFFERSET_ERROR_DISTANCE"), row, col);
                    return;
                }
            }

            if (rule < ValidationRules.PhDifferenceSameTemperatureRule03) return;

            for (var x = 0; x < MvUnitController.MvUnit.BufferSetsCount; x++)
            {
                if (row == 0) continue;
                if (x == col) continue;
                var neighborH = BufferTableValue(row, x);
                if (double.IsNaN(neighborH)) continue;

                // Values of different sets in the same temperature row must lie at least 1.5
                // apart. For example, 4.0 beside 5.2 gives 1.2 and fails.
                if (Math.Abs(value - neighborH) < 1.5)
                {
                    SetError(Localization.Translate.Get("MSG_BUFFERSET_ERROR_DISTANCE_TEMP"), row, col);
                    return;
                }
            }

            if (rule < ValidationRules.PhNominalInRangeRule04) return;

            // Only the nominal is checked here, and it must lie within its set's temperature
            // values. With values from 6.98 to 7.12, a nominal of 7.00 passes and 7.20 fails. Any
            // empty temperature cell returns at once, so the later rules then skip this nominal
            // too.
            if (row == 0)
            {
                // nominal values from lowest to highest pH-value
                double min = 15;
                double max = 0;
                for (var i = 1; i <= MvUnitController.MvUnit.TemperaturesCount; i++)
                {
                    var v = BufferTableValue(i, col);
                    if (double.IsNaN(v)) return;
                    if (v < min) min = v;
                    if (v > max) max = v;
                }

                if ((value > max) || (value < min))
                {
                    SetError(Localization.Translate.Get("MSG_BUFFERSET_ERROR_NOMINAL_OUTSIDE"), row, col);
                    return;
                }
            }

            if (rule < ValidationRules.PhMinMaxDifferenceRule05) return;

            // Starting at 15 and 0 means a set with no values gives a negative spread and passes.
            double vMin = 15;
            double vMax = 0;

            // get min and max values from TemperaturesCount.
            for (var i = 1; i <= MvUnitController.MvUnit.TemperaturesCount; i++)
            {
                var v = BufferTableValue(i, col);
                if (double.IsNaN(v)) continue;
                if (v < vMin) vMin = v;
                if (v > vMax) vMax = v;
            }

            // When a set's values span more than 2, every cell equal to the lowest or highest
            // value is marked, the nominal included. For example, values from 4.0 to 6.5 span 2.5,
            // so the 4.0 and 6.5 cells fail.
            if (vMax - vMin > 2)
            {
                if ((value == vMin) || (value == vMax))
                {
                    SetError(Localization.Translate.Get("MSG_BUFFERSET_ERROR_PH_SERIES_RANGE"), row, col);
                    return;
                }
            }

            if (rule < ValidationRules.PhRowCompleteRule06) return;

            // An empty cell is an error as soon as any cell of its set, nominal included, holds a
            // value. A fully empty set passes.
            if (double.IsNaN(value))
            {
                for (var i = 0; i <= MvUnitController.MvUnit.TemperaturesCount; i++)
                {
                    var v = BufferTableValue(i, col);
                    if (double.IsNaN(v)) continue;
                    SetError(Localization.Translate.Get("MSG_BUFFERSET_ERROR_BUFFER_INCOMPLETE"), row, col);
                    return;
                }
            }
        }

        private void ClearErrors()
        {
            // Does nothing while ErrorMessage is not set. Borders are reset only for cells whose
            // presenter exists.
            if (ErrorMessage == null) return;
            ErrorMessage.Content = "";
            ErrorMessagePanel.Visibility = Visibility.Hidden;
            HasErrors = false;
            for (var row = 0; row <= MvUnitController.MvUnit.TemperaturesCount; row++)
            {
                for (var col = 0; col < MvUnitController.MvUnit.BufferSetsCount; col++)
                {
                    var pre = BufferTableValuePresenter(row, col);
                    if (pre != null) pre.BorderBrush = Brushes.Transparent;
                }
            }
        }

        /// <summary>
        /// Overwrites any earlier message, so only the latest one is shown. Every failing cell
        /// keeps its red border until ClearErrors runs.
        /// </summary>
        private void SetError(string message, int row, int column)
        {
            ErrorMessage.Content = message;
            ErrorMessagePanel.Visibility = Visibility.Visible;
            HasErrors = true;
            var pre = BufferTableValuePresenter(row, column);
            if (pre != null) pre.BorderBrush = Brushes.Red;
        }

        /// <summary>
        /// Finds the NumericTextBox named txt in the cell's template. Returns null for indices past
        /// the table, or when the grid has generated no content for that cell.
        /// </summary>
        private NumericTextBox BufferTableValuePresenter(int row, int column)
        {
            if (row >= _bufferTable.Rows.Count) return null;
            if (column >= _bufferTable.Columns.Count) return null;
            var cp = BufferGrid.Columns[column].GetCellContent(BufferGrid.Items[row]) as System.Windows.Controls.ContentPresenter;
            if (cp == null) return null;
            var dt = cp.ContentTemplate;
            var nb = dt.FindName("txt", cp) as NumericTextBox;
            return nb;
        }

        /// <summary>
        /// Returns NaN for indices past the table and for any non-double content such as DBNull, so
        /// callers treat empty and missing cells alike.
        /// </summary>
        private double BufferTableValue(int row, int column)
        {
            if (row >= _bufferTable.Rows.Count) return double.NaN;
            if (column >= _bufferTable.Columns.Count) return double.NaN;
            var value = _bufferTable.Rows[row][column];
            if (value == null) return double.NaN;
            if (value.GetType() != typeof (double)) return double.NaN;

            return (double) value;
        }

        private void BufferGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (BufferGrid.CurrentCell.Column == null) return;
            var row = BufferGrid.Items.IndexOf(BufferGrid.CurrentCell.Item);
            var col = BufferGrid.CurrentCell.Column.DisplayIndex;

            // cursor down
            if (e.Key == Key.Down || e.Key == Key.Return || e.Key == Key.Tab && !(e.KeyboardDevice.Modifiers == ModifierKeys.Shift))
            {
                // Down, Return and Tab move down a row; because && binds tighter than ||, Shift
                // matters only for Tab. Past row 20 the cursor goes to row 0 of the next set, and
                // past the last set it goes back to set 0.
                var r0 = row < 20 ? row + 1 : 0;
                var c0 = r0 == 0 ? col + 1 : col;
                c0 = c0 < MvUnitController.MvUnit.BufferSetsCount ? c0 : 0;
                var cell = new System.Windows.Controls.DataGridCellInfo(BufferGrid.Items[r0], BufferGrid.Columns[c0]);
                BufferGrid.SelectedCells.Clear();
                BufferGrid.SelectedCells.Add(cell);
                BufferGrid.CurrentCell = cell;
                // Marking the key handled keeps the grid from also applying its own movement.
                e.Handled = true;
            }
            // cursor up
            else if (e.Key == Key.Up || e.Key == Key.Tab && e.KeyboardDevice.Modifiers == ModifierKeys.Shift)
            {
                // Up and Shift+Tab move the other way: from row 0 the cursor goes to row 20 of the
                // previous set, and from set 0 to the last set.
                var r0 = row > 0 ? row - 1 : 20;
                var c0 = r0 == 20 ? col - 1 : col;
                c0 = c0 >= 0 ? c0 : MvUnitController.MvUnit.BufferSetsCount - 1;
                var cell = new System.Windows.Controls.DataGridCellInfo(BufferGrid.Items[r0], BufferGrid.Columns[c0]);
                BufferGrid.SelectedCells.Clear();
                BufferGrid.SelectedCells.Add(cell);
                BufferGrid.CurrentCell = cell;
                e.Handled = true;
            }
        }

        private void BufferGrid_LayoutUpdated(object sender, EventArgs e)
        {
            if (BufferGrid == null) return;
            if (BufferGrid.Items == null) return;
            if (BufferGrid.Columns == null) return;
            // Since we're in virtualized mode, we also want to make sure the first row exist before doing this.
            if (BufferGrid.Items.Count < 1) return;

            // Bolds the nominal row in every column, repeating on each layout pass because cell
            // content can be regenerated.
            for (var i = 0; i < BufferGrid.Columns.Count; i++)
            {
                var pre = BufferTableValuePresenter(0, i);
                if (pre != null) pre.FontWeight = FontWeights.Bold;
            }
        }

        private void DeleteBuffer_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            if (button == null) return;
            var v = -1;
            switch (button.Name)
            {
                case "DeleteBuffer0": v = 0; break;
                case "DeleteBuffer1": v = 1; break;
                case "DeleteBuffer2": v = 2; break;
                case "DeleteBuffer3": v = 3; break;
                case "DeleteBuffer4": v = 4; break;
            }
            // Button names DeleteBuffer0 to DeleteBuffer4 select the column to clear. Any other
            // name leaves v at -1 and clears nothing, but validation still runs.
            if (0 <= v && v <= 4)
            {
                foreach (DataRow row in BufferTable.Rows)
                {
                    row[v] = DBNull.Value;
                }
            }
            ValidateAll(ValidationRules.AllRules);
        }
    }
}
