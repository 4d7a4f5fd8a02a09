using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Landezo.XLS
{
    /// <summary>
    /// A sheet of cells written as a native Excel file (the BIFF2 worksheet format, which spreadsheet
    /// programs read): numbers and dates (as OLE automation dates) as numbers, everything else as
    /// text in code page 1252. Cells keep a number format and a horizontal alignment; columns a
    /// width and rows a height, both in screen pixels as the grid gives them.
    /// </summary>
    public class ExcelDocument
    {
        public class ExcelCell
        {
            public object Value { get; set; }
            public Alignment Alignment { get; set; }
            public string Format { get; set; }
        }

        private readonly SortedDictionary<int, SortedDictionary<int, ExcelCell>> _rows = new SortedDictionary<int, SortedDictionary<int, ExcelCell>>();
        private readonly Dictionary<int, int> _columnWidths = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _rowHeights = new Dictionary<int, int>();

        public ExcelCell Cell(int row, int column)
        {
            SortedDictionary<int, ExcelCell> cells;
            if (!_rows.TryGetValue(row, out cells))
                _rows[row] = cells = new SortedDictionary<int, ExcelCell>();
            ExcelCell cell;
            if (!cells.TryGetValue(column, out cell))
                cells[column] = cell = new ExcelCell();
            return cell;
        }

        public void ColumnWidth(int column, int width)
        {
            _columnWidths[column] = width;
        }

        public void RowHeight(int row, int height)
        {
            _rowHeights[row] = height;
        }

        /// <summary>Writes the sheet to the stream and flushes it; the stream stays open.</summary>
        public void Save(Stream stream)
        {
            var encoding = Encoding.GetEncoding(1252);
            var formats = new List<string> { "General" };
            var w = new BinaryWriter(stream, encoding, true);

            Record(w, 0x0009, (ushort)2, (ushort)0x0010);  // BOF: BIFF2 worksheet
            Record(w, 0x0042, (ushort)1252);               // CODEPAGE
            var font = encoding.GetBytes("Arial");
            Record(w, 0x0031, (ushort)200, (ushort)0, (byte)font.Length, font);  // FONT 10 pt

            int lastRow = 0, lastColumn = 0;
            foreach (var row in _rows)
            {
                lastRow = Math.Max(lastRow, row.Key + 1);
                foreach (var column in row.Value.Keys) lastColumn = Math.Max(lastColumn, column + 1);
                foreach (var cell in row.Value.Values)
                    if (cell.Format != null && !formats.Contains(cell.Format)) formats.Add(cell.Format);
            }
            foreach (var format in formats)
            {
                var text = encoding.GetBytes(format);
                Record(w, 0x001E, (byte)text.Length, text);  // FORMAT, referred to by its position
            }
            Record(w, 0x0000, (ushort)0, (ushort)lastRow, (ushort)0, (ushort)lastColumn);  // DIMENSIONS
            foreach (var width in _columnWidths)  // COLWIDTH in 1/256 of a character (about 7 pixels)
                Record(w, 0x0024, (byte)width.Key, (byte)width.Key, (ushort)Math.Min(ushort.MaxValue, width.Value * 256 / 7));

            foreach (var row in _rows)
            {
                int height;
                if (_rowHeights.TryGetValue(row.Key, out height))  // ROW, height in twips (15 per pixel)
                    Record(w, 0x0008, (ushort)row.Key, (ushort)0, (ushort)lastColumn, (ushort)Math.Min(0x7FFF, height * 15), (ushort)0, (byte)0, (ushort)0);
                foreach (var entry in row.Value)
                {
                    var cell = entry.Value;
                    if (cell.Value == null || cell.Value is DBNull) continue;
                    var attributes = new byte[] { 0, (byte)(cell.Format == null ? 0 : formats.IndexOf(cell.Format) & 0x3F), (byte)cell.Alignment };
                    object value = cell.Value is DateTime ? ((DateTime)cell.Value).ToOADate() : cell.Value;
                    if (value is double || value is float || value is int || value is uint || value is short || value is ushort || value is long || value is byte || value is decimal)
                    {
                        Record(w, 0x0003, (ushort)row.Key, (ushort)entry.Key, attributes, Convert.ToDouble(value));  // NUMBER
                    }
                    else
                    {
                        var text = encoding.GetBytes(Convert.ToString(value));
                        if (text.Length > 255) Array.Resize(ref text, 255);
                        Record(w, 0x0004, (ushort)row.Key, (ushort)entry.Key, attributes, (byte)text.Length, text);  // LABEL
                    }
                }
            }
            Record(w, 0x000A);  // EOF
            w.Flush();
        }

        private static void Record(BinaryWriter w, ushort type, params object[] fields)
        {
            var body = new MemoryStream();
            var b = new BinaryWriter(body);
            foreach (var field in fields)
            {
                if (field is byte) b.Write((byte)field);
                else if (field is ushort) b.Write((ushort)field);
                else if (field is double) b.Write((double)field);
                else b.Write((byte[])field);
            }
            b.Flush();
            w.Write(type);
            w.Write((ushort)body.Length);
            w.Write(body.ToArray());
        }
    }
}
