/*
 * Collects cell values, column widths and row heights in memory; the NPOI library is used only in
 * Save. Save builds an HSSFWorkbook with one sheet and writes the cells in row-then-column order.
 * Cells with the same alignment, format and wrapping share one cell style. Save then applies the
 * sizes, writes the workbook to the stream and closes it. Cell returns the same ExcelCell for the
 * same coordinates, so callers set Value, Alignment and Format on it before Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Landezo.XLS
{
    /// <summary>
    /// A workbook of one sheet in the native spreadsheet format (.xls). Cells are addressed by row and
    /// column from 0; ColumnWidth and RowHeight take device-independent pixels. Save writes the file
    /// and closes the stream.
    /// </summary>
    public class ExcelDocument
    {
        /// <summary>
        /// Keyed by (row, column) and sorted, so Save visits the cells row by row and, within a
        /// row, by column.
        /// </summary>
        private readonly SortedDictionary<(int Row, int Column), ExcelCell> _cells = new SortedDictionary<(int, int), ExcelCell>();
        private readonly Dictionary<int, int> _columnWidths = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _rowHeights = new Dictionary<int, int>();

        public ExcelCell Cell(int row, int column)
        {
            // A second call with the same coordinates returns the existing cell, so later settings
            // overwrite earlier ones.
            if (!_cells.TryGetValue((row, column), out var cell))
                _cells[(row, column)] = cell = new ExcelCell();
            return cell;
        }

        public void ColumnWidth(int column, int width) => _columnWidths[column] = width;

        public void RowHeight(int row, int height) => _rowHeights[row] = height;

        public void Save(Stream stream)
        {
            var workbook = new HSSFWorkbook();
            var sheet = workbook.CreateSheet("Sheet1");
            // The .xls format limits how many cell styles a workbook may hold, so styles are
            // cached by key instead of created for every cell.
            var styles = new Dictionary<(Alignment, string, bool), ICellStyle>();
            foreach (var entry in _cells)
            {
                // Several cells can share a row, so an existing row is reused and not created
                // again.
                var row = sheet.GetRow(entry.Key.Row) ?? sheet.CreateRow(entry.Key.Row);
                var cell = row.CreateCell(entry.Key.Column);
                var value = entry.Value.Value;
                switch (value)
                {
                    // null and DBNull leave the cell empty, but the cell still exists and gets a
                    // style.
                    case null:
                    case DBNull _:
                        break;
                    case DateTime date:
                        cell.SetCellValue(date);
                        break;
                    case bool flag:
                        cell.SetCellValue(flag);
                        break;
                    case string text:
                        cell.SetCellValue(text);
                        break;
                    // The type codes SByte through Decimal cover every built-in numeric type, and
                    // an enum reports its underlying type's code, so enums are written as numbers.
                    // Char comes before SByte and falls to the text case below.
                    case IConvertible number when number.GetTypeCode() >= TypeCode.SByte && number.GetTypeCode() <= TypeCode.Decimal:
                        cell.SetCellValue(Convert.ToDouble(number));
                        break;
                    default:
                        // Any other type, for example a TimeSpan or a char, is written as its
                        // ToString text.
                        cell.SetCellValue(value.ToString());
                        break;
                }

                // Text with line breaks wraps, so that every line of a header cell shows.
                var key = (entry.Value.Alignment, entry.Value.Format, (value as string)?.Contains("\n") == true);
                // The key is the cell's alignment, its format, and whether its value is text with
                // a line break.
                if (!styles.TryGetValue(key, out var style))
                {
                    styles[key] = style = workbook.CreateCellStyle();
                    style.Alignment = Align(key.Item1);
                    style.WrapText = key.Item3;
                    // A null format keeps the default format; a DateTime without one shows as a
                    // plain serial number.
                    if (key.Item2 != null)
                        style.DataFormat = workbook.CreateDataFormat().GetFormat(key.Item2);
                }
                // One style object is shared by every cell with the same key.
                cell.CellStyle = style;
            }

            // Widths are in 1/256 of a character of about 7 pixels; heights in points of 4/3 pixels.
            foreach (var width in _columnWidths)
                sheet.SetColumnWidth(width.Key, Math.Min(255 * 256, width.Value * 256 / 7));
            // With the width conversion above, a 70-pixel column becomes 70 * 256 / 7 = 2560
            // units, ten characters, and no width may exceed 255 * 256 units. A 20-pixel row
            // becomes 15 points, and a row with no cells is created just to hold its height.
            foreach (var height in _rowHeights)
                (sheet.GetRow(height.Key) ?? sheet.CreateRow(height.Key)).HeightInPoints = height.Value * 0.75f;

            workbook.Write(stream);
            // The caller's stream is closed here, so it cannot be written to again afterwards.
            stream.Close();
        }

        private static HorizontalAlignment Align(Alignment alignment)
        {
            // Any Alignment value not listed maps to General.
            switch (alignment)
            {
                case Alignment.Left: return HorizontalAlignment.Left;
                case Alignment.Centered: return HorizontalAlignment.Center;
                case Alignment.Right: return HorizontalAlignment.Right;
                case Alignment.Filled: return HorizontalAlignment.Fill;
                default: return HorizontalAlignment.General;
            }
        }
    }

    /// <summary>One cell of an ExcelDocument: its value, alignment and number format.</summary>
    public class ExcelCell
    {
        /// <summary>
        /// Save writes DateTime, bool, string and numeric values as typed cells, and any other
        /// object as its ToString text.
        /// </summary>
        public object Value { get; set; }
        public Alignment Alignment { get; set; }
        /// <summary>
        /// A number format string for the cell's data format; null keeps the default format.
        /// </summary>
        public string Format { get; set; }
    }
}
