/*
 * Reads delimited text files into tabular data, splitting each line on the first character of the
 * installed UI culture's list separator. One method overwrites cells of a DataView-backed grid in
 * place, filling only double columns by position; the other clears a DataTable and appends new
 * rows, matching fields to columns by header name. Before a double is parsed, the installed UI
 * culture's decimal separator is swapped for the current culture's.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows.Controls;

namespace Landezo.Utils
{
    internal class DataGridFileImporter
    {
        /// <summary>
        /// File line n after the header fills table row n-1 and field j fills column j; no rows are
        /// added.
        /// </summary>
        public void CsvImportToDataGrid(DataGrid grid, string fileName)
        {
            // Grids not bound to a DataView are left untouched and the file is never opened.
            var source = grid.ItemsSource as DataView;
            if (source == null)
                return;

            var sr = new StreamReader(fileName);

            var rowCounter = -1;

            // Every cell, including non-double columns, becomes DBNull here, and non-double
            // columns are never refilled below.
            for (var i = 0; i < source.Table.Rows.Count; i++)
            {
                for (int j = 0; j < source.Table.Columns.Count; j++)
                    source.Table.Rows[i][j] = DBNull.Value;
            }

            while (true)
            {
                var line = sr.ReadLine();
                if (line == null)
                {
                    break;
                }
                // Counter 0 is the header line; for example counter 2 (the third file line) writes
                // row index 1.
                rowCounter++;
                if (rowCounter == 0)
                {
                    continue;
                }
                // Lines after the 21st data line are still read but ignored.
                if (rowCounter > 21)   // limit to 21 values
                {
                    continue;
                }
                // A table with 10 rows ignores counter 11 onward.
                if (source.Table.Rows.Count < rowCounter)
                {
                    continue;
                }

                var colCounter = -1;
                foreach (var value in line.Split(new[] { CultureInfo.InstalledUICulture.TextInfo.ListSeparator[0] }))
                {
                    colCounter++;
                    // Fields beyond the last column are dropped.
                    if (source.Table.Columns.Count < (colCounter + 1))
                    {
                        continue;
                    }
                    var columnType = source.Table.Columns[colCounter].DataType;

                    if (typeof(double) != columnType)
                    {
                        continue;
                    }
                    if (string.IsNullOrEmpty(value))
                    {
                        source.Table.Rows[rowCounter - 1][colCounter] = DBNull.Value;
                        continue;
                    }
                    // With an installed separator of "," and a current one of ".", "1,5" becomes
                    // "1.5"; a field that still fails to parse leaves the cell DBNull.
                    var newValue = value.Replace(CultureInfo.InstalledUICulture.NumberFormat.NumberDecimalSeparator,
                                        CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

                    if (double.TryParse(newValue, out var dValue))
                    {
                        source.Table.Rows[rowCounter - 1][colCounter] = dValue;
                    }
                }
            }
            sr.Close();
        }

        /// <summary>
        /// Field names come from the first line and data rows start on the third line; every
        /// existing row is replaced.
        /// </summary>
        public void CsvImportToDataTable(DataTable table, string fileName)
        {
            var sr = new StreamReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            var headerText = sr.ReadLine();
            var xUnitText = sr.ReadLine();
            // An empty file returns before the table is cleared, so its rows survive.
            if (headerText == null)
                return;

            var headerNames = headerText.Split(new[] { CultureInfo.InstalledUICulture.TextInfo.ListSeparator[0] });

            try
            {
                table.Rows.Clear();

                while (true)
                {
                    var line = sr.ReadLine();
                    if (line == null)
                    {
                        break;
                    }
                    var colCounter = -1;
                    var newRow = table.NewRow();

                    foreach (var value in line.Split(new[] { CultureInfo.InstalledUICulture.TextInfo.ListSeparator[0] }))
                    {
                        colCounter++;
                        if (table.Columns.Count < (colCounter + 1))
                        {
                            continue;
                        }

                        var columnName = headerNames[colCounter];
                        var column = table.Columns[columnName];
                        // A header "Temp" falls back to a column "I-Temp" when no "Temp" column
                        // exists; fields matching neither are skipped.
                        if (column == null)
                        {
                            columnName = "I-" + columnName;
                            column = table.Columns[columnName];
                            if (column == null)
                            {
                                continue;
                            }
                        }
                        var columnType = column.DataType;
                        if (string.IsNullOrEmpty(value))
                        {
                            newRow[columnName] = DBNull.Value;
                            continue;
                        }
                        // DateTime.Parse throws on unreadable text, ending the import through the
                        // catch below, while failed int or double parses just leave the field at
                        // its default.
                        if (columnType == typeof(DateTime))
                        {
                            var dateTime = DateTime.Parse(value);
                            newRow[columnName] = dateTime;
                        }

                        if (columnType == typeof(int))
                        {
                            if (int.TryParse(value, out var ivalue))
                            {
                                newRow[columnName] = ivalue;
                            }
                        }
                        if (columnType == typeof(double))
                        {
                            string newValue = value.Replace(CultureInfo.InstalledUICulture.NumberFormat.NumberDecimalSeparator,
                                                CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

                            if (double.TryParse(newValue, out var iNewValue))
                            {
                                newRow[columnName] = iNewValue;
                            }
                        }
                        if (columnType == typeof(string))
                        {
                            newRow[columnName] = value;
                        }
                    }
                    // Rows whose Timestamp field was empty or never set are discarded.
                    if(!newRow.IsNull("Timestamp"))
                        table.Rows.Add(newRow);

                }
            }
            catch (Exception)
            {
                // The reader is closed before rethrowing; rows added before the failure stay in
                // the table.
                sr.Close();
                throw;
            }
                
            sr.Close();
        }
    }
}
