using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Ports;

namespace Landezo.Utils
{
    internal class AsciiPrint
    {

        private readonly Font _printFont = new Font("Arial", 8);
        private readonly Font _printCourierFont = new Font("Courier New", 12);
        private readonly Font _printFontBold = new Font("Arial", 8, FontStyle.Bold);
        private readonly Font _printFontLarge = new Font("Arial", 10);
        private readonly Font _printFontLargeBold = new Font("Arial", 10, FontStyle.Bold);
        private string _printOut;
        private string[] _printOutLines = null;
        /// <summary>
        /// Persists across PrintPage calls so each new page starts at the first line not yet
        /// printed.
        /// </summary>
        private int _lineCounter = 0;

        public bool UseCourierFont { get; set; }
        public bool IsLinePrint { get; set; }

        public void DoLinePrint(string printOut)
        {
            _printOut = printOut;
            var lines = printOut.Split(new[] { "\r\n" }, StringSplitOptions.None);
            foreach (var line in lines)
            {
                var columns = line.Split(new[] { "\t" }, StringSplitOptions.None);
                for (int i = 0; i < columns.Length; i++)
                {
                    columns[i] = (columns[i]).Replace("\u0008", "");
                    RawPrinterHelper.SendStringToPrinter(Properties.Settings.Default.SelectedPrinterName, columns[i] + "\r\n");
                    Console.Write(columns[i] + "\n");
                }
            }
        }

        public void DoFormattedPrint(string printOut)
        {
            _printOut = printOut;
            var pd = new PrintDocument
            {
                DocumentName = "LandezoPrintout",
                PrinterSettings = { PrinterName = Properties.Settings.Default.SelectedPrinterName }
            };

            _printOutLines = _printOut.Split(new[] { "\r\n" }, StringSplitOptions.None);

            pd.PrintPage += PdPrintPageAscii;
            pd.Print();
        }

        private void PdPrintPageAscii(object sender, PrintPageEventArgs ev)
        {
            int c = 0;
            var x = 10f;
            var y = 10f;
            var h = 150f;
            var fnt = _printFont;
            var bold = _printFontBold;

            if (_printOutLines == null)
                return;

            // Pages wider than 320 units get a 50-unit margin, 220-unit column spacing and the
            // 10-point fonts, instead of 10, 150 and the 8-point fonts.
            if(ev.PageBounds.Width > 320)
            {
                h = 220f;
                x = y = 50f;
                fnt = _printFontLarge;
                bold = _printFontLargeBold;
            }

            // Courier replaces only the regular font and moves columns to the left edge; bold
            // columns keep the Arial bold font.
            if (UseCourierFont)
            {
                fnt = _printCourierFont;
                x = 0f;
            }
            // Lines are counted in the font they are printed in.
            float linesPerPage = (ev.MarginBounds.Height - 2 * y) / fnt.GetHeight(ev.Graphics);

            // With a margin height of 1000, y of 50 and a line height of 20, linesPerPage is (1000
            // - 100) / 20 = 45, so at most 45 lines go on this page.
            while (_lineCounter < _printOutLines.Length && c < linesPerPage)
            {
                var line = _printOutLines[_lineCounter];

                float lineTop = y + (c * fnt.GetHeight(ev.Graphics)); ;

                var columns = line.Split(new[] { "\t" }, StringSplitOptions.None);
                for (int i = 0; i < columns.Length; i++)
                {
                    var currentFont = fnt;
                    if (columns[i].StartsWith("\u0008") || columns[i].StartsWith("\u000C"))
                    {
                        columns[i] = (columns[i]).Replace("\u0008", "").Replace("\u000C", "");
                        currentFont = bold;
                    }

                    ev.Graphics.DrawString(columns[i],
                        currentFont, Brushes.Black,
                        new PointF(x + (i * h), lineTop),
                        new StringFormat());
                }
                c++;
                _lineCounter++;
            }
            // HasMorePages makes the PrintDocument raise PrintPage again, which resumes at
            // _lineCounter.
            if (_lineCounter < _printOutLines.Length)
                ev.HasMorePages = true;
        }
    }
}
