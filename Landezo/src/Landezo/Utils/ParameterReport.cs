/*
 * Builds a parameter report in one of three forms picked when the object is constructed: plain
 * text collected in a string, a PDF laid out with iText, or a live Excel workbook driven through
 * COM interop. Callers construct the report, make any number of AddMenu, AddModul, AddModulLight,
 * AddParameter, AddGlobalParameter and AddEmptyLine calls in reading order, and then call Open
 * once. Each Add method switches on the chosen type and appends to that output. In Excel mode,
 * AddModul starts a new sheet and resets the shared row counter, and the other Add methods write
 * to the rows after it on the active sheet.
 */
using iText.IO.Font;
using iText.Kernel.Colors;
using iText.Kernel.Events;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using Microsoft.Office.Interop.Excel;
using Tab = iText.Layout.Element.Tab; // Excel also has a Tab
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace Landezo.Utils
{
    public class ParameterReport
    {
        /// <summary>
        /// Xls_Debug produces the same workbook as Xls, plus two extra columns per parameter
        /// holding the debug id and value.
        /// </summary>
        public enum DocType { Txt, Pdf, Xls, Xls_Debug };
        private DocType _DocType;

        // Text
        private string _Txt;

        // PDF
        private Document _document;
        private string _inFile;
        private string _outFile;

        [DllImport("user32.dll", EntryPoint = "FindWindowEx")]
        public static extern IntPtr _FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern Int32 _SendMessage(IntPtr hWnd, Int32 uMsg, Int32 wParam, string lParam);

        // PDF Define your font
        private PdfFont _font
        {
            get
            {
                // A new font object is created on every access, so each paragraph below gets its
                // own.
                return PdfFontFactory.CreateFont(FontConstants.HELVETICA, "Windows-1252");
            }
        }
        // PDF Define your paragraph
        private Paragraph _PdfParagraphModule
        {
            get
            {
                // Each of these paragraph properties returns a fresh Paragraph, so tab stops,
                // padding and text that one call adds never carry over to the next.
                return new Paragraph().SetFont(_font).SetFontSize(10).SetBold();
            }
        }
        private Paragraph _PdfParagraphMenu
        {
            get
            {
                return new Paragraph().SetMarginLeft(10).SetFont(_font).SetFontSize(10).SetBold();
            }
        }
        private Paragraph _PdfParagraphParameter
        {
            get
            {
                // With the left margin of 10 and the tab stop at 200, the parameter value column
                // lines up for both AddParameter and AddGlobalParameter.
                return new Paragraph().SetMarginLeft(10).SetFont(_font).SetFontSize(10).SetFixedLeading(5).AddTabStops(new TabStop(200));
            }
        }
        private Paragraph _PdfParagraphParameterGray
        {
            get
            {
                return new Paragraph().SetMarginLeft(10).SetFontColor(ColorConstants.LIGHT_GRAY).SetFont(_font).SetFontSize(10).SetFixedLeading(5).AddTabStops(new TabStop(200));
            }
        }
        private Footer _xlsFooter;

        // Excel
        private Workbook _xlsWorkbook;
        /// <summary>
        /// Holds the 1-based Excel row that was written last. Most Add methods pre-increment it,
        /// and AddModul sets it to 1 for the heading of a new sheet.
        /// </summary>
        private int _xlsCurrentRow = 0;

        public ParameterReport(DocType docType, string inFile, string outFile)
        { 
            _DocType = docType;

            if (docType == DocType.Pdf)
            {
                _outFile = outFile;
                _inFile = inFile;
                PdfDocument pdfDoc = new PdfDocument(new PdfWriter(outFile));
                _document = new Document(pdfDoc);
                // Sets the top, right, bottom and left margins in points.
                _document.SetMargins(60, 45, 60, 60);

                // Add footer eventhandler to PDF
                _xlsFooter = new Footer(_inFile);
                // The footer handler runs at the end of every page. Open later asks it to write
                // its total before the document closes.
                pdfDoc.AddEventHandler(PdfDocumentEvent.END_PAGE, _xlsFooter);
            }
            else if (docType == DocType.Xls || docType == DocType.Xls_Debug)
            {
                Microsoft.Office.Interop.Excel.Application _xlsApplication = new Microsoft.Office.Interop.Excel.Application();
                // Excel is shown while the report is filled, so rows appear as they are written.
                _xlsApplication.Visible = true;
                _xlsWorkbook = _xlsApplication.Workbooks.Add();
            }
            else if (docType == DocType.Txt)
            {
                // The text form only needs the output path. Its content builds up in _Txt until
                // Open writes it.
                _outFile = outFile;
            }
        }

        public void AddMenu(List<string> menuPath)
        {
            switch (_DocType)
            {
                case DocType.Txt:
                    // _Txt starts out null. String concatenation treats it as empty, so the first
                    // += needs no initialisation.
                    _Txt += "\r\n";
                    _Txt += "   " + string.Join(" >> ", menuPath) + "\r\n";
                    break;
                case DocType.Pdf:
                    Paragraph menuP = _PdfParagraphMenu;
                    // The tab stop at 20 plus the paragraph's left margin of 10 indents the menu
                    // path past module headings.
                    menuP.AddTabStops(new TabStop(20));
                    menuP.Add(new Tab());
                    menuP.Add(string.Join(" >> ", menuPath));
                    _document.Add(menuP);
                    break;
                case DocType.Xls:
                case DocType.Xls_Debug:
                    // Set Worksheet name so that we know where we are in the menu
                    Worksheet xlsWorksheet = _xlsWorkbook.ActiveSheet as Worksheet;
                    _xlsCurrentRow++;
                    xlsWorksheet.Cells[_xlsCurrentRow, 1] = string.Join(" >> ", menuPath);

                    // Merge columns for sheet heading
                    xlsWorksheet.Range[xlsWorksheet.Cells[_xlsCurrentRow, 1], xlsWorksheet.Cells[_xlsCurrentRow, 3]].Merge();
                    break;
            }
        }

        public void AddModul(int level, string txt)
        {
            switch (_DocType)
            {
                case DocType.Txt:
                    string s = "";
                    if (level == 1) s = "   ";
                    _Txt += "\r\n";
                    // The rule is 80 characters wide. At level 1 it starts with the three-space
                    // indent, giving 3 spaces and 77 dashes, so the rule lines up with the
                    // indented title.
                    _Txt += (s ?? "").PadRight(80, '-') + "\r\n";
                    _Txt += s + " " + txt + "\r\n";
                    _Txt += (s ?? "").PadRight(80, '-') + "\r\n";
                    break;
                case DocType.Pdf:
                    Paragraph modulP = _PdfParagraphModule;
                    modulP.SetBorder(new SolidBorder(0.5f));
                    // Top-level modules get padding of 10 inside their border. Level 1 overrides
                    // this with padding 3 and a left margin of 20, giving a smaller, indented box.
                    modulP.SetPadding(10);
                    if (level == 1)
                    {
                        modulP.SetPadding(3);
                        modulP.SetMarginLeft(20);
                    }
                    modulP.Add(txt);
                    _document.Add(modulP);
                    break;
                case DocType.Xls:
                case DocType.Xls_Debug:
                    // Add a new sheet for every module
                    Worksheet xlsWorksheet = _xlsWorkbook.Sheets.Add(After: _xlsWorkbook.Sheets[_xlsWorkbook.Sheets.Count]) as Worksheet;
                    _xlsCurrentRow = 1;
                    xlsWorksheet.Cells[_xlsCurrentRow, 1] = txt;
                    xlsWorksheet.Columns[1].Font.Bold = true;
                    // Columns 2 and 3 are set to text format so that parameter names and values
                    // stay as written and are not turned into numbers or dates.
                    xlsWorksheet.Columns[2].NumberFormat = "@";
                    xlsWorksheet.Columns[3].NumberFormat = "@";
                    // Square brackets and "/" are swapped out because Excel rejects them in sheet
                    // names. The other rules Excel has for names, such as length and uniqueness,
                    // are applied by SheetName.
                    xlsWorksheet.Name = SheetName(xlsWorksheet, txt.Replace("[", "(").Replace("]", ")").Replace("/", "|"));
                    break;
            }
        }

        /// <summary>
        /// Writes a module title without the rule lines, border or new sheet that AddModul adds. In
        /// Excel it is just another row on the current sheet.
        /// </summary>
        public void AddModulLight(int level, string txt)
        {
            string s = "";
            switch (_DocType)
            {
                case DocType.Txt:
                    if (level == 1) s = "   ";
                    _Txt += s + " " + txt + "\r\n";
                    break;
                case DocType.Pdf:
                    Paragraph modulP = _PdfParagraphModule;
                    if (level == 1)
                    {
                        modulP.AddTabStops(new TabStop(20));
                        modulP.Add(new Tab());
                    }
                    modulP.Add(txt);
                    _document.Add(modulP);
                    break;
                case DocType.Xls:
                case DocType.Xls_Debug:
                    Worksheet xlsWorksheet = _xlsWorkbook.ActiveSheet as Worksheet;
                    _xlsCurrentRow++;
                    if (level == 1) s = "   ";
                    xlsWorksheet.Cells[_xlsCurrentRow, 1] = s + " " + txt;
                    break;
            }
        }

        public void AddParameter(string left, string right, bool isEnabled, string debugParamId, string debugValue)
        {
            // A null value becomes empty so every output form can write it.
            if (right == null) right = "";
            switch (_DocType)
            {
                case DocType.Txt:
                    // Six spaces plus a 36-wide left-aligned name put the value at column 42,
                    // matching AddGlobalParameter's 42-wide name field. A name longer than 36 is
                    // not cut and pushes its value further right.
                    _Txt += string.Format("      {0,-36}{1}\r\n", left, right);
                    break;
                case DocType.Pdf:
                    // Disabled parameters use the light-gray paragraph, so they stay listed but
                    // look greyed out.
                    Paragraph parameterP = isEnabled ? _PdfParagraphParameter : _PdfParagraphParameterGray;
                    // The left text starts at the tab stop at 40 and the value at the inherited
                    // stop at 200.
                    parameterP.AddTabStops(new TabStop(40));
                    parameterP.Add(new Tab());
                    parameterP.Add(left);
                    parameterP.Add(new Tab());
                    parameterP.Add(right);
                    _document.Add(parameterP);
                    break;
                case DocType.Xls:
                case DocType.Xls_Debug:
                    Worksheet xlsWorksheet = _xlsWorkbook.ActiveSheet as Worksheet;
                    _xlsCurrentRow++;
                    xlsWorksheet.Cells[_xlsCurrentRow, 2] = left;
                    if (isEnabled)
                    {
                        xlsWorksheet.Cells[_xlsCurrentRow, 3] = right;
                    }
                    else
                    {
                        // A disabled parameter still shows its value, but both cells are greyed to
                        // match the PDF look.
                        xlsWorksheet.Cells[_xlsCurrentRow, 2].Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightGray);
                        xlsWorksheet.Cells[_xlsCurrentRow, 3] = right;
                        xlsWorksheet.Cells[_xlsCurrentRow, 3].Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightGray);
                    }
                    if (_DocType == DocType.Xls_Debug)
                    {
                        // Columns 4 and 5 are filled only in debug mode. They are tinted so they
                        // stand apart from the report columns.
                        xlsWorksheet.Cells[_xlsCurrentRow, 4] = debugParamId;
                        xlsWorksheet.Cells[_xlsCurrentRow, 5] = debugValue;
                        xlsWorksheet.Cells[_xlsCurrentRow, 4].Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightSteelBlue);
                        xlsWorksheet.Cells[_xlsCurrentRow, 5].Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightSteelBlue);
                    }
                    break;
            }
        }

        public void AddGlobalParameter(string left, string right)
        {
            if (right == null) right = "";
            switch (_DocType)
            {
                case DocType.Txt:
                    _Txt += string.Format("{0,-42}{1}\r\n", left, right);
                    break;
                case DocType.Pdf:
                    // Without the tab at 40 that AddParameter uses, the global name starts at the
                    // paragraph margin while its value still lines up at 200.
                    Paragraph parameterP = _PdfParagraphParameter;
                    parameterP.Add(left);
                    parameterP.Add(new Tab());
                    parameterP.Add(right);
                    _document.Add(parameterP);
                    break;
                case DocType.Xls:
                case DocType.Xls_Debug:
                    Worksheet xlsWorksheet = _xlsWorkbook.ActiveSheet as Worksheet;
                    _xlsCurrentRow++;
                    xlsWorksheet.Cells[_xlsCurrentRow, 1] = left;
                    xlsWorksheet.Cells[_xlsCurrentRow, 2] = right;
                    break;
            }
        }

        /// <summary>
        /// Only the text form gets a blank line. In PDF and Excel the call does nothing.
        /// </summary>
        public void AddEmptyLine()
        {
            switch (_DocType)
            {
                case DocType.Txt:
                    _Txt += "\r\n";
                    break;
            }
        }

        public void Open()
        {
            switch (_DocType)
            {
                case DocType.Txt:
                    // The false argument overwrites any existing file. If nothing was added, _Txt
                    // is still null and an empty file is written.
                    StreamWriter outputText = new StreamWriter(_outFile, false);
                    outputText.Write(_Txt);
                    outputText.Close();
                    System.Diagnostics.Process.Start("notepad.exe", _outFile);
                    break;
                case DocType.Pdf:
                    // The footer total must be written before Close, because a closed PdfDocument
                    // accepts no more content.
                    _xlsFooter.WriteTotal(_document.GetPdfDocument());
                    _document.Close();
                    // UseShellExecute opens the PDF in whatever viewer the system has registered
                    // for that file type.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_outFile) { UseShellExecute = true });
                    break;
                case DocType.Xls:
                case DocType.Xls_Debug:
                    // Autofit runs once at the end, after all rows exist, so column widths fit the
                    // final content.
                    foreach (Worksheet ws in _xlsWorkbook.Sheets) ws.Columns.AutoFit();
                    (_xlsWorkbook.Sheets[1] as Worksheet).Delete();
                    (_xlsWorkbook.Sheets[1] as Worksheet).Activate();
                    break;
            }
        }

        private string SheetName(Worksheet sheet, string name)
        {
            // Backslash, ?, * and : are not allowed in sheet names. Apostrophes are trimmed from
            // both ends because a name may not start or end with one.
            name = name.Replace("\\", "|").Replace("?", "").Replace("*", "").Replace(":", "").Trim('\'');
            // Names are limited to 31 characters. Trailing apostrophes exposed by the cut are
            // trimmed again.
            if (name.Length > 31) name = name.Substring(0, 31).TrimEnd('\'');
            // If nothing is left after cleaning, the sheet keeps the name Excel gave it.
            if (name.Length == 0) return sheet.Name;
            string candidate = name;
            // Other sheets are compared without regard to case, and the sheet being renamed is
            // skipped by its index. Numbering starts at 2, so the second "Motor" sheet becomes
            // "Motor (2)" and a third becomes "Motor (3)".
            for (int n = 2; _xlsWorkbook.Sheets.Cast<Worksheet>().Any(ws => ws.Index != sheet.Index && string.Equals(ws.Name, candidate, StringComparison.OrdinalIgnoreCase)); n++)
            {
                string suffix = " (" + n + ")";
                // The base is shortened so the suffix still fits in 31 characters. For example, a
                // 31-character name with " (2)" keeps its first 27 characters plus the 4-character
                // suffix.
                candidate = (name.Length + suffix.Length > 31 ? name.Substring(0, 31 - suffix.Length) : name) + suffix;
            }
            return candidate;
        }

    }
}
