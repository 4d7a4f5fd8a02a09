// Stand-in for iText 7 (itext7), which no package registry serves here: the layout calls of ParameterReport and
// Footer (a document of paragraphs with tabs, borders and colours, and text placed on a canvas), handing on to
// PDFsharp so that a real PDF is written. Paragraphs flow down A4 pages between the margins and break onto a new
// page when one is full.
using System;
using System.Collections.Generic;
using System.Linq;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Xobject;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using PdfSharp.Drawing;

namespace iText.Layout.Properties
{
    public enum TextAlignment
    {
        LEFT,
        RIGHT
    }
}

namespace iText.Layout.Borders
{
    public abstract class Border
    {
        protected Border(float width)
        {
            Width = width;
        }

        internal float Width { get; }
    }

    public class SolidBorder : Border
    {
        public SolidBorder(float width) : base(width)
        {
        }
    }
}

namespace iText.Layout.Element
{
    public class TabStop
    {
        public TabStop(float position)
        {
            Position = position;
        }

        internal float Position { get; }
    }

    /// <summary>Moves the text on to the paragraph's next tab stop.</summary>
    public class Tab
    {
    }

    public class Paragraph
    {
        internal List<object> Parts { get; } = new List<object>();
        internal List<float> TabStops { get; } = new List<float>();
        internal PdfFont Font { get; private set; }
        internal float FontSize { get; private set; } = 12;
        internal bool Bold { get; private set; }
        internal Color FontColor { get; private set; }
        internal float MarginLeft { get; private set; }
        internal float? FixedLeading { get; private set; }
        internal Border Border { get; private set; }
        internal float Padding { get; private set; }

        public Paragraph SetFont(PdfFont font) { Font = font; return this; }
        public Paragraph SetFontSize(float size) { FontSize = size; return this; }
        public Paragraph SetBold() { Bold = true; return this; }
        public Paragraph SetFontColor(Color color) { FontColor = color; return this; }
        public Paragraph SetMarginLeft(float margin) { MarginLeft = margin; return this; }
        public Paragraph SetFixedLeading(float leading) { FixedLeading = leading; return this; }
        public Paragraph SetBorder(Border border) { Border = border; return this; }
        public Paragraph SetPadding(float padding) { Padding = padding; return this; }
        public Paragraph AddTabStops(params TabStop[] tabStops) { TabStops.AddRange(tabStops.Select(t => t.Position)); return this; }
        public Paragraph Add(string text) { Parts.Add(text); return this; }
        public Paragraph Add(Tab tab) { Parts.Add(tab); return this; }
    }
}

namespace iText.Layout
{
    /// <summary>Lays paragraphs out from the top of the page down; a full page ends (END_PAGE) and a new one begins.</summary>
    public class Document
    {
        private const float ParagraphSpacing = 4;
        private readonly PdfDocument _pdfDocument;
        private float _top = 36, _right = 36, _bottom = 36, _left = 36;
        private PdfPage _page;
        private XGraphics _graphics;
        private float _y;

        public Document(PdfDocument pdfDocument)
        {
            _pdfDocument = pdfDocument;
        }

        public PdfDocument GetPdfDocument() => _pdfDocument;

        public void SetMargins(float top, float right, float bottom, float left)
        {
            _top = top;
            _right = right;
            _bottom = bottom;
            _left = left;
        }

        /// <summary>
        /// A paragraph is never split here. When it does not fit below the last one, it moves whole
        /// onto a new page, and one taller than a fresh page runs past the bottom margin; iText
        /// instead splits paragraphs across pages.
        /// </summary>
        public Document Add(Paragraph paragraph)
        {
            if (_page == null)
                NewPage();
            var font = new XFont(paragraph.Font?.Name ?? "Helvetica", paragraph.FontSize, paragraph.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            var inset = (paragraph.Border?.Width ?? 0) + paragraph.Padding;
            var boxLeft = _left + paragraph.MarginLeft;
            var boxWidth = (float)_page.Page.Width.Point - _right - boxLeft;
            var lines = Lines(paragraph, font, boxWidth - 2 * inset);
            // Without a fixed leading, lines are 1.2 times the font size apart, while iText's
            // default multiplier is 1.35, so a page here holds somewhat more lines.
            var leading = paragraph.FixedLeading ?? paragraph.FontSize * 1.2f;
            var firstBaseline = paragraph.FixedLeading ?? paragraph.FontSize;
            var boxHeight = 2 * inset + (lines.Count - 1) * leading + firstBaseline + paragraph.FontSize * 0.3f;
            if (_y + ParagraphSpacing + boxHeight > _page.Page.Height.Point - _bottom && _y > _top)
                NewPage();

            var boxTop = _y + ParagraphSpacing;
            if (paragraph.Border != null)
                _graphics.DrawRectangle(new XPen(XColors.Black, paragraph.Border.Width), boxLeft, boxTop, boxWidth, boxHeight);
            var brush = new XSolidBrush(paragraph.FontColor?.Value ?? XColors.Black);
            for (var i = 0; i < lines.Count; i++)
                foreach (var (x, text) in lines[i])
                    _graphics.DrawString(text, font, brush, boxLeft + inset + x, boxTop + inset + firstBaseline + i * leading);
            _y = boxTop + boxHeight + ParagraphSpacing;
            return this;
        }

        /// <summary>Places the parts of a paragraph: a tab goes on to the next tab stop, words wrap at the right edge.</summary>
        private List<List<(float X, string Text)>> Lines(Paragraph paragraph, XFont font, float width)
        {
            var stops = paragraph.TabStops.OrderBy(s => s).ToList();
            var lines = new List<List<(float, string)>> { new List<(float, string)>() };
            var x = 0f;
            var space = (float)_graphics.MeasureString(" ", font).Width;
            foreach (var part in paragraph.Parts)
            {
                if (part is Tab)
                {
                    x = stops.Where(s => s > x).DefaultIfEmpty((float)Math.Floor(x / 50 + 1) * 50).First();
                    continue;
                }
                foreach (var word in ((string)part).Split(' '))
                {
                    var wordWidth = (float)_graphics.MeasureString(word, font).Width;
                    // A single word wider than the box stays on its line and runs past the right
                    // edge, whereas iText breaks such a word.
                    if (x > 0 && x + wordWidth > width)
                    {
                        lines.Add(new List<(float, string)>());
                        x = 0;
                    }
                    lines[lines.Count - 1].Add((x, word));
                    x += wordWidth + space;
                }
                x -= space;
            }
            return lines;
        }

        private void NewPage()
        {
            EndPage();
            _page = _pdfDocument.AddPage();
            _graphics = XGraphics.FromPdfPage(_page.Page);
            _y = _top;
        }

        private void EndPage()
        {
            if (_page == null)
                return;
            _graphics.Dispose();
            _pdfDocument.EndPage(_page);
        }

        /// <summary>Ends the last page and writes the file.</summary>
        public void Close()
        {
            // A document closed with no paragraphs is written here with one empty page, whereas
            // iText fails with a "Document has no pages" error.
            if (_page == null)
                NewPage();
            EndPage();
            _pdfDocument.Close();
        }
    }

    /// <summary>Text placed at a point of a page canvas, or of a form object that stands on pages.</summary>
    public class Canvas
    {
        private readonly iText.Kernel.Pdf.Canvas.PdfCanvas _pdfCanvas;
        private readonly PdfFormXObject _form;
        private float _fontSize = 12;

        public Canvas(iText.Kernel.Pdf.Canvas.PdfCanvas pdfCanvas, PdfDocument document, Rectangle area)
        {
            _pdfCanvas = pdfCanvas;
        }

        public Canvas(PdfFormXObject form, PdfDocument document)
        {
            _form = form;
        }

        public Canvas SetFontSize(float size)
        {
            _fontSize = size;
            return this;
        }

        /// <summary>Shows text on the baseline through (x, y), starting there (LEFT) or ending there (RIGHT).</summary>
        public Canvas ShowTextAligned(string text, float x, float y, TextAlignment alignment)
        {
            var font = new XFont("Helvetica", _fontSize);
            Action<XGraphics, PdfPage, float, float> draw = (gfx, page, dx, dy) =>
            {
                var left = dx + x - (alignment == TextAlignment.RIGHT ? gfx.MeasureString(text, font).Width : 0);
                gfx.DrawString(text, font, XBrushes.Black, left, page.Page.Height.Point - dy - y);
            };
            if (_form != null)
                _form.AddDrawing(draw);
            else
                draw(_pdfCanvas.Graphics, _pdfCanvas.Stream.Page, 0, 0);
            return this;
        }

        public void Close()
        {
        }
    }
}
