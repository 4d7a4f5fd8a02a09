/*
 * Exports the visible text columns of a DataGridEx into a new, visible Excel workbook through COM
 * interop. The constructor runs first and builds a snapshot of each exported column: its header
 * text, Excel number format, DataRow column name, binding converter and converter parameter. Open
 * then writes those headers into row 1 and applies each format to the whole sheet column. It
 * writes either every grid item or only the selected ones from row 2 down, skipping any item that
 * is not a DataRowView. Finally it centres the header, autofits the columns and hands the Excel
 * window to the user.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Data;
using Microsoft.Office.Interop.Excel;
using System.Windows.Controls;
using Landezo.Controls;
using TextBlock = System.Windows.Controls.TextBlock;
using Visibility = System.Windows.Visibility;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace Landezo.Utils
{


    class DataGridExcelPresenter
    {
        /// <summary>
        /// Grid whose Columns, Items and SelectedItems are read; Open does nothing when it is null.
        /// </summary>
        private readonly DataGridEx _grid;
        /// <summary>
        /// Exported columns in grid order; the index i here maps to sheet column i + 1 in Open.
        /// </summary>
        private readonly List<ColumnEx> _columns;

        /// <summary>
        /// Only DataGridTextColumnEx columns that are Visible are kept, so sheet columns can be
        /// fewer than grid columns and their positions can differ.
        /// </summary>
        public DataGridExcelPresenter(DataGridEx grid)
        {
            _grid = grid;
            _columns = new List<ColumnEx>();
            

            // create header
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                var col = grid.Columns[i] as DataGridTextColumnEx;
                if (col == null)
                    continue;

                if (col.Visibility != Visibility.Visible)
                    continue;

                string cellFormat = "";
                // A header of type DataGridTextColumnEx gives channel, translated title and unit,
                // e.g. channel "A", title "Level", unit "m" give "(A)\nLevel\n[m]"; any other
                // header is used through ToString with no unit.
                var cEx = col.Header as DataGridTextColumnEx;
                string columnHeader = "";
                string combinedUnit = "";
                if (cEx == null)
                {
                    columnHeader = col.Header.ToString();
                }
                else 
                {
                    if(!string.IsNullOrEmpty(cEx.Channel))
                        columnHeader += "(" + cEx.Channel + ")\n";
                    columnHeader += Localization.Translate.Get(cEx.Title);
                    combinedUnit = Localization.Translate.Get(col.UnitKey);
                }

                if (!string.IsNullOrEmpty(combinedUnit))
                {
                    columnHeader += "\n[" + combinedUnit + "]";
                }

                if (col.ExcelFormat != null)
                    cellFormat = col.ExcelFormat;

                // That literal format is replaced by the installed UI culture's pattern, e.g.
                // "M/d/yyyy" + " " + "h:mm:ss tt" under en-US.
                if (col.ExcelFormat != null && col.ExcelFormat.Equals("TT.MM.JJJJ hh:mm:ss"))
                {
                    // normally excel has a localized number format but this numer format wouldn't work yet
                    // we have to integrate this structure in the format string:
                    cellFormat = CultureInfo.InstalledUICulture.DateTimeFormat.ShortDatePattern + " "
                                                     + CultureInfo.InstalledUICulture.DateTimeFormat.LongTimePattern;
                }
                // SortMemberPath is used as the DataRow column name, so a column whose sort path
                // does not match a table column is skipped for every row in Open.
                string bindingPath = ((DataGridColumn) col).SortMemberPath;

                // retrieve the current column converter we need to set the culture info
                // for the bounded values of the Columns:
                IValueConverter converter = ((Binding)((DataGridBoundColumn)col).Binding).Converter;
                // The column's Binding is cast to Binding; its converter and parameter are cached
                // so rows are converted later without reading the column again.
                var converterParam = ((Binding)((DataGridBoundColumn)col).Binding).ConverterParameter;

                // add all necessary informations to the column collection that will be processed later
                _columns.Add(new ColumnEx
                {
                    ExcelFormat = cellFormat,
                    Header = columnHeader,
                    TableColumnName = bindingPath,
                    Column = grid.Columns[i],
                    Converter = converter,
                    ConverterParameter = converterParam != null ? converterParam.ToString() : null
                    
                });
            }
        }
        /// <summary>
        /// Checks only that the Excel ProgID is registered; with throwOnError set,
        /// GetTypeFromProgID throws COMException otherwise, and Excel itself is not started.
        /// </summary>
        public static bool IsExcelAvailable()
        {
            try
            {
                Type.GetTypeFromProgID("Excel.Application", true);
            }
            catch (COMException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the cached headers and formats, then the rows, into a new workbook; selectedOnly
        /// limits the export to the grid's SelectedItems.
        /// </summary>
        public void Open(bool selectedOnly)
        {
            if (_grid == null)
                return;

            Application excel = new Application { Visible = true };

            // The calling thread keeps this en-US culture after Open returns.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US", true);

            Workbook wb = excel.Workbooks.Add(Missing.Value);
            _Worksheet sheet = (_Worksheet)wb.ActiveSheet;

            // header
            for (int i = 0; i < _columns.Count; i++)
            {
                sheet.Cells[1, i + 1] = _columns[i].Header;

                var format = _columns[i].ExcelFormat;
                if (format != null)
                {
                    try
                    {
                        var range = sheet.Range[sheet.Cells[1, i + 1], sheet.Cells[1, i + 1]];

                        // NumberFormat is set late-bound with LCID 1033 on EntireColumn, so the
                        // format covers the header cell and all data cells below it; a failure
                        // leaves that column unformatted.
                        typeof(Range).InvokeMember("NumberFormat",
                                                   BindingFlags.SetProperty | BindingFlags.Public | BindingFlags.Instance,
                                                   null,
                                                   range.EntireColumn,
                                                   new object[] {format},
                                                   CultureInfo.GetCultureInfo(1033));
                    }
                    catch (Exception e)
                    {
                        
                    }
                        
                }
            }

            // loop through all lines in the DataGrid
            IList selectedItems = null;
            if (selectedOnly) App.GuiInvoke(() => selectedItems = _grid.SelectedItems);

            var columnItems = !selectedOnly ? _grid.Items : selectedItems;
            // Excel cells are 1-based and row 1 holds the headers.
            int nRow = 2; // skip header
            // Saved so the Excel setting can be restored after the rows are written.
            var oldEditDirectlyInCell = excel.EditDirectlyInCell;
            foreach (var oRow in columnItems)
            {
                // Items that are not DataRowView are skipped without advancing nRow, so no blank
                // rows appear.
                var drview = oRow as DataRowView;
                if(drview == null)
                    continue;
                DataRow dr = drview.Row;

                // each line has to be split by delimiters, so loop through the table
                for (int i = 0; i < _columns.Count; i++)
                {
                    // user interface could be updated meanwhile
                    if(!dr.Table.Columns.Contains(_columns[i].TableColumnName))
                        continue;

                    try
                    {
                        // this is absolutely necessarily (LEVELSENSOR). format the content of the datagrid with the
                        // required number format by the cope of the application.
                        // if not every number would be exported in current system culture folmat!
                        var dataValue = dr[_columns[i].TableColumnName];
                        var value = dataValue;
                        var converter = _columns[i].Converter;
                        var converterParameter = _columns[i].ConverterParameter;

                        // prevent storing a NaN-Value into excel file
                        if (value.Equals(double.NaN) || value.Equals(float.NaN)) value = "---";

                        if (value is string)
                        {
                            DataRowView view = drview;
                            var value1 = value;
                            int i1 = i;
                            App.GuiInvoke(() =>
                            {
                                value1 = (_columns[i1].Column.GetCellContent(view) as TextBlock)?.Text ?? value1;
                            });
                        }
                        
                        // The converter gets the cell value, or "---" for NaN, and null for target
                        // type and culture.
                        if (converter != null)
                        {
                            value = converter.Convert(value, null, converterParameter, null);
                        }

                        // don't use edit directly in the cell
                        excel.EditDirectlyInCell = false;

                        // The type is checked on the raw cell value, so a DateTime is written as
                        // an OLE Automation serial (e.g. 2000-01-01 gives 36526) even after
                        // conversion, and the column's date format then shows it.
                        if(dataValue.GetType()== typeof(DateTime))
                            value = ((DateTime)dataValue).ToOADate();

                        sheet.Cells[nRow, i + 1]  = value;
                    }
                    catch (COMException e)
                    {
                        Trace.TraceError(e.Message);
                        // A COMException skips only this cell, unless Excel has no active window
                        // any more; then Open stops and the remaining rows are not written.
                        if (excel.ActiveWindow == null) return; // this is sign that this window is closed
                    }
                    
                }

                nRow++;
            }

            try
            {
                // Only the first 26 header cells, A to Z, are centred.
                sheet.Range["A1", "Z1"].HorizontalAlignment = XlHAlign.xlHAlignCenter;

                // autofit the colom width.
                sheet.Columns.AutoFit();

                excel.Visible = true;
                // UserControl leaves the Excel instance under the user's control after Open
                // returns.
                excel.UserControl = true;

                // restore the edit mode of excel file.
                excel.EditDirectlyInCell = oldEditDirectlyInCell;
            }
            catch (COMException e)
            {
                Trace.TraceError(e.Message); if (excel.ActiveWindow == null) return; // this is sign that this window is closed
            }
        }
    }

    /// <summary>
    /// Per-column snapshot built by the DataGridExcelPresenter constructor and read by Open for
    /// each row.
    /// </summary>
    class ColumnEx
    {
        public String Header
        {
            get;
            set;
        }
        public String ExcelFormat
        {
            get;
            set;
        }
        public string TableColumnName { get; set; }

        public DataGridColumn Column { get; set; }

        public IValueConverter Converter { get; set; }

        public String ConverterParameter { get; set; }
    }
}
