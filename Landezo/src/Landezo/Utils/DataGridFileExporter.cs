using System;
using System.Collections;
using System.Data;
using System.Windows;
using System.Linq;
using System.Windows.Data;
using System.IO;
using System.Text;
using System.Windows.Input;
using System.Globalization;
using System.Windows.Controls;
using Landezo.Controls;
using Landezo.XLS;

namespace Landezo.Utils
{
    /// <summary>
    /// helper class has the task to export the given datagrid as xls file or csv depending
    /// on the call of <see cref="ExportCsv"/> or <see cref="ExportXls"/>
    /// </summary>
    internal class DataGridFileExporter
    {
        /// <summary>
        /// writes all columns and rows of the DataGrid as a csv file. this file could be imported
        /// in excel.
        /// </summary>
        /// <param name="grid">The table which content should be exported</param>
        /// <param name="fileName">Name of the Excel file</param>
        /// <param name="useHeaderIds">indicates whether the name should be exported from the header id of the DataGridColumn or supplementary text.
        /// the header id contains an underscore as style and a header identifier. the header identifier is returned here. Currently
        /// there are after header identifiers available yet.</param>
        public void ExportCsv(DataGridEx grid, string fileName, bool selectedOnly, bool useHeaderIds)
        {
            // create file and open it for writing in UTF-8 file format
            var sw = new StreamWriter(new FileStream(fileName, FileMode.Create), Encoding.UTF8);
            // here we need the ListSeparator that is by fault the ';'-character in
            // germany whereby the CsvExportFormatProvider overrides the list separator as ','-character
            // it will be set into the current culture but the thread is still using the wrong culture we need 
            // to get the characters from the current culture by calling the CultureInfo.InstalledUICulture property:
            string sSeparator = System.Globalization.CultureInfo.InstalledUICulture.TextInfo.ListSeparator;
            // The id line and the header line are built in the same pass, so both list the visible
            // text columns in the same order.
            var sbIds = "";
            var sbHeader = "";
            foreach (DataGridColumn o in grid.Columns)
            {
                var c = o as DataGridTextColumnEx;
                if (c == null)
                    continue;

                if (c.Visibility != Visibility.Visible)
                    continue;

                var id = c.Identifier;
                sbIds += id + sSeparator;

                // A header is treated as a column description only when it is itself a
                // DataGridTextColumnEx; any other header falls back to its ToString text.
                var cEx = c.Header as DataGridTextColumnEx;
                // The header text is wrapped in double quotes so that a separator inside a title
                // or a unit does not split the column.
                sbHeader += '\"';
                if (cEx != null)
                {
                    var unit = Localization.Translate.Get(c.UnitKey);

                    if (!string.IsNullOrEmpty(cEx.Channel))
                        sbHeader += "(" + cEx.Channel + ") ";
                    // Line breaks in titles are replaced by spaces because a CSV header has to
                    // stay on one line.
                    sbHeader += Localization.Translate.Get(cEx.Title).Replace("\n", " ");
                    if (!string.IsNullOrEmpty(cEx.Unit))
                    {
                        // The unit is printed when the header column has a Unit, but the text
                        // comes from the translated UnitKey of the data column.
                        sbHeader += " [" + unit + "]";
                    }
                }
                else
                {
                    sbHeader += c.Header.ToString();
                }
                sbHeader += '\"' + sSeparator;
            }

            if (useHeaderIds)
                sw.WriteLine(sbIds);
            sw.WriteLine(sbHeader);

            IList selectedItems = null;
            // SelectedItems is read through App.GuiInvoke because the grid belongs to the UI
            // thread and the export may run on another thread.
            if(selectedOnly) App.GuiInvoke(() => selectedItems = grid.SelectedItems);

            // loop through all lines in the DataGrid
            var columnsItems = !selectedOnly ? grid.Items : selectedItems;
            // Rows that are not DataRowView, such as a placeholder for a new row, are skipped
            // entirely.
            foreach (var oRow in columnsItems)
            {
                var drview = oRow as DataRowView;
                if (drview == null)
                    continue;

                // each line has to be split by delimiters, so loop through the table
                for (int x = 0; x < grid.Columns.Count; x++)
                {
                    // check if this column is visible
                    var currentColumn = grid.Columns[x];
                    if (currentColumn == null)
                        continue;

                    if (currentColumn.Visibility != Visibility.Visible)
                        continue;

                    // this is absolutely necessarily (LEVELSENSOR). format the content of the datagrid with the
                    // required number format by the cope of the application.
                    // if not every number would be exported in current system culture folmat!
                    var col = currentColumn as DataGridBoundColumn;
                    string colBindingPath = null;
                    IValueConverter converter = null;
                    object converterParameter = null;
                    string cnvFormat = null;
                    if (col != null)
                    {
                        // A bound column without a Binding is skipped, and so is its separator, so
                        // the row gets fewer fields than the header.
                        var binding = ((DataGridBoundColumn)currentColumn).Binding as Binding;
                        if (binding == null)
                            continue;

                        colBindingPath = binding.Path.Path;
                        converter = binding.Converter;
                        converterParameter = binding.ConverterParameter;
                        cnvFormat = col.Binding.StringFormat;
                    }

                    // Without a binding path the value is read by column position, which only
                    // matches when grid columns and table columns line up.
                    var value = colBindingPath != null ? drview[colBindingPath] : drview[x];

                    if (converter != null)
                    {
                        value = converter.Convert(value, null, converterParameter, null);
                    }

                    if (value is double)
                    {
                        // NaN cells stay empty, but the separator is still written so the columns
                        // keep their places.
                        if (!double.NaN.Equals((double)value))
                        {
                            // The column's StringFormat is applied with the thread culture, and
                            // its decimal separator is then swapped for the installed UI
                            // culture's. For example, "3.5" becomes "3,5" on a German system,
                            // matching the separator ';'.
                            var cellContent = ((double) value).ToString(cnvFormat);
                            //figure out, what decimal character we are using on client machine
                            //and correct it in received string
                            //overrides number format in sql queries with charactes from client machine
                            cellContent = cellContent.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator,
                                CultureInfo.InstalledUICulture.NumberFormat.NumberDecimalSeparator);
                            sw.Write(cellContent);
                        }
                    }
                    else
                    {
                        // Non-double values are written unquoted, so text holding the separator or
                        // a quote shifts the columns on import.
                        var cellContent = value.ToString();
                        sw.Write(cellContent); // write content in DataGrid together with current separator
                    }

                    // write no separator behind the last column
                    if (x < drview.Row.ItemArray.Length - 1)
                    {
                        sw.Write(sSeparator);
                    }
                }

                // after all columns of one row have been written, write the row separator
                sw.Write("\r\n");
            }

            // commit all writings, close the file
            sw.Close();
        }

        /// <summary>
        /// Writes the visible text columns and rows in the native spreadsheet format. The header
        /// goes in row 0 and the data starts in row 1.
        /// </summary>
        public void ExportXls(DataGridEx grid, string fileName, bool selectedOnly)
        {
            // create new excel file
            var doc = new ExcelDocument();
            // The wait cursor is only reset at the very end, so an exception leaves it set.
            MainWindow.Wnd.Cursor = Cursors.Wait;

            // create header
            var nColumn = 0;
            foreach (DataGridColumn o in grid.Columns)
            {
                var c = o as DataGridTextColumnEx;
                if (c == null)
                    continue;

                if (c.Visibility != Visibility.Visible)
                    continue;

                var cEx = c.Header as DataGridTextColumnEx;
                var headerText = "";
                var combinedUnit = "";
                if (cEx != null)
                {
                    if (!string.IsNullOrEmpty(cEx.Channel))
                        headerText += "(" + cEx.Channel + ")\n";
                    headerText += Localization.Translate.Get(cEx.Title);
                    combinedUnit = Localization.Translate.Get(c.UnitKey);
                }
                else
                {
                    headerText = c.Header.ToString();
                }

                // Header cells hold the channel, the title and the unit on separate lines. Row 0
                // is given a height of 200 so all three lines show.
                if (!string.IsNullOrEmpty(combinedUnit))
                {
                    headerText += "\n[" + combinedUnit + "]";
                }

                doc.Cell(0, nColumn).Value = headerText;
                doc.Cell(0, nColumn).Alignment = Alignment.Centered;


                // add 15% to the desired width of the column
                doc.ColumnWidth(nColumn, (int)(c.Width.DesiredValue * 1.15));




                nColumn++;
            }

            doc.RowHeight(0, 200);

            IList selectedItems = null;
            if (selectedOnly) App.GuiInvoke(() => selectedItems = grid.SelectedItems);

            // loop through all lines in the DataGrid
            var columnsItems = !selectedOnly ? grid.Items : selectedItems;
            int nRow = 0;

            foreach (var oRow in columnsItems)
            {
                var drview = oRow as DataRowView;
                if(drview == null)
                    continue;
                // The row counter is advanced only for real data rows, so skipped rows leave no
                // gaps.
                nRow++;
                
                nColumn = 0;
                // each line has to be split by delimiters, so loop through the table
                for (int x = 0; x < grid.Columns.Count; x++)
                {
                    var currColumn = grid.Columns[x] as DataGridTextColumnEx;
                    if(currColumn == null)
                        continue;

                    if (currColumn.Visibility != Visibility.Visible)
                        continue;

                    // this is absolutely necessarily (LEVELSENSOR). format the content of the datagrid with the
                    // required number format by the cope of the application.
                    // if not every number would be exported in current system culture folmat!
                    var col = currColumn;
                    string colBindingPath = null;
                    IValueConverter converter = null;
                    object converterParameter = null;

                    if (col != null)
                    {
                        var binding = currColumn.Binding as Binding;
                        if(binding == null)
                            continue;

                        colBindingPath = binding.Path.Path;
                        converter = binding.Converter;
                        converterParameter = binding.ConverterParameter;
                    }

                    var value = colBindingPath != null ? drview[colBindingPath] : drview[x];

                    // DateTime values bypass the converter so they can be stored as dates below.
                    if (converter != null && !(value is DateTime))
                    {
                        value = converter.Convert(value, null, converterParameter, null);
                    }


                    doc.Cell(nRow, nColumn).Value = value;

                    // add the format string for the current column
                    if (currColumn.ExcelFormat != null)
                    {
                        // This German date pattern is a marker, not a real format. The value is
                        // stored as an OLE Automation date and gets the installed culture's short
                        // date and long time pattern. The cast needs the value to be a DateTime.
                        if (currColumn.ExcelFormat.Equals("TT.MM.JJJJ hh:mm:ss"))
                        {
                            if (value is DateTime)
                                doc.Cell(nRow, nColumn).Value = ((DateTime)value).ToOADate();
                            doc.Cell(nRow, nColumn).Format = CultureInfo.InstalledUICulture.DateTimeFormat.ShortDatePattern + " "
                                                             + CultureInfo.InstalledUICulture.DateTimeFormat.LongTimePattern;
                        }
                            
                        else
                        {
                            doc.Cell(nRow, nColumn).Format = currColumn.ExcelFormat;
                        }

                    }
                    nColumn++;
                }
            }

            // save the xls file
            FileStream oFile;
            // ExcelDocument.Save closes the stream.
            oFile = new FileStream(fileName, System.IO.FileMode.Create);
            doc.Save(oFile);
            MainWindow.Wnd.Cursor = null;
        }
    }
}
