// Stand-in for iText 7 (itext7), which no package registry serves here: the kernel calls of ParameterReport and
// Footer (documents, pages, canvases, form objects, page events, fonts, colours), handing on to PDFsharp so that a
// real PDF is written. Coordinates are iText's: points, origin at the bottom left of the page.
using System;
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace iText.IO.Font
{
    public static class FontConstants
    {
        public const string HELVETICA = "Helvetica";
    }
}

namespace iText.Kernel.Font
{
    public class PdfFont
    {
        internal PdfFont(string name)
        {
            Name = name;
        }

        internal string Name { get; }
    }

    public static class PdfFontFactory
    {
        /// <summary>The encoding is PDFsharp's own choice; every font name is drawn with the sans serif face below.</summary>
        public static PdfFont CreateFont(string fontName, string encoding) => new PdfFont(fontName);
    }

    /// <summary>Serves the sans serif faces that come with PDFsharp, so that text is drawn on any machine.</summary>
    internal class SansFontResolver : IFontResolver
    {
        private static readonly object Lock = new object();

        internal static void Install()
        {
            lock (Lock)
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new SansFontResolver();
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
            new FontResolverInfo(bold ? "SegoeWPBold" : "SegoeWP", false, italic);

        public byte[] GetFont(string faceName) =>
            faceName == "SegoeWPBold" ? PdfSharp.WPFonts.FontDataHelper.SegoeWPBold : PdfSharp.WPFonts.FontDataHelper.SegoeWP;
    }
}

namespace iText.Kernel.Colors
{
    public class Color
    {
        internal Color(XColor value)
        {
            Value = value;
        }

        internal XColor Value { get; }
    }

    public static class ColorConstants
    {
        public static readonly Color LIGHT_GRAY = new Color(XColor.FromArgb(192, 192, 192));
    }
}

namespace iText.Kernel.Geom
{
    /// <summary>An area of a page; its width is all that is read of it.</summary>
    public class Rectangle
    {
        private readonly float _width;

        public Rectangle(float x, float y, float width, float height)
        {
            _width = width;
        }

        public float GetWidth() => _width;
    }
}

namespace iText.Kernel.Events
{
    using iText.Kernel.Pdf;

    public class Event
    {
    }

    public class PdfDocumentEvent : Event
    {
        public const string END_PAGE = "EndPdfPage";

        private readonly PdfDocument _document;
        private readonly PdfPage _page;

        internal PdfDocumentEvent(PdfDocument document, PdfPage page)
        {
            _document = document;
            _page = page;
        }

        public PdfDocument GetDocument() => _document;
        public PdfPage GetPage() => _page;
    }

    public interface IEventHandler
    {
        void HandleEvent(Event e);
    }
}

namespace iText.Kernel.Pdf
{
    using iText.Kernel.Events;
    using iText.Kernel.Font;
    using iText.Kernel.Geom;
    using iText.Kernel.Pdf.Xobject;

    public class PdfWriter
    {
        public PdfWriter(string fileName)
        {
            FileName = fileName;
        }

        internal string FileName { get; }
    }

    public class PdfReader
    {
        public PdfReader(string fileName)
        {
            FileName = fileName;
        }

        internal string FileName { get; }
    }

    /// <summary>A PDF being written (through a PdfWriter) or read (through a PdfReader).</summary>
    public class PdfDocument
    {
        private readonly PdfWriter _writer;
        private readonly PdfReader _reader;
        private readonly List<PdfPage> _pages = new List<PdfPage>();
        private readonly List<(string Type, IEventHandler Handler)> _handlers = new List<(string, IEventHandler)>();

        public PdfDocument(PdfWriter writer)
        {
            SansFontResolver.Install();
            _writer = writer;
            Output = new PdfSharp.Pdf.PdfDocument();
        }

        public PdfDocument(PdfReader reader)
        {
            _reader = reader;
        }

        internal PdfSharp.Pdf.PdfDocument Output { get; }

        /// <summary>Text drawn into form objects that stand on pages; drawn onto those pages when the document closes.</summary>
        internal List<PdfFormXObject> Placeholders { get; } = new List<PdfFormXObject>();

        public void AddEventHandler(string type, IEventHandler handler) => _handlers.Add((type, handler));

        internal PdfPage AddPage()
        {
            var page = new PdfPage(this, Output.AddPage());
            page.Page.Width = XUnit.FromPoint(595);
            page.Page.Height = XUnit.FromPoint(842);
            _pages.Add(page);
            return page;
        }

        internal void EndPage(PdfPage page)
        {
            foreach (var (type, handler) in _handlers)
                if (type == PdfDocumentEvent.END_PAGE)
                    handler.HandleEvent(new PdfDocumentEvent(this, page));
        }

        public PdfPage GetFirstPage() => new PdfPage(this, null);
        public int GetPageNumber(PdfPage page) => _pages.IndexOf(page) + 1;
        public int GetNumberOfPages() => _pages.Count;

        /// <summary>A written document is saved to its file here; a read one has nothing to release.</summary>
        public void Close()
        {
            if (_writer == null)
                return;
            foreach (var placeholder in Placeholders)
                placeholder.DrawOnPages();
            Output.Save(_writer.FileName);
        }

        internal string SourceFile => _reader?.FileName;
    }

    public class PdfPage
    {
        internal PdfPage(PdfDocument document, PdfSharp.Pdf.PdfPage page)
        {
            Document = document;
            Page = page;
        }

        internal PdfDocument Document { get; }
        internal PdfSharp.Pdf.PdfPage Page { get; }

        public PdfStream NewContentStreamBefore() => new PdfStream(this, true);
        public PdfResources GetResources() => new PdfResources();
        public Rectangle GetPageSize() => new Rectangle(0, 0, (float)Page.Width.Point, (float)Page.Height.Point);

        /// <summary>The first page of a read document as a form object for another document.</summary>
        public PdfFormXObject CopyAsFormXObject(PdfDocument target) => new PdfFormXObject(XPdfForm.FromFile(Document.SourceFile));
    }

    /// <summary>A content stream of a page: drawing on it goes beneath the page's content when Before is set.</summary>
    public class PdfStream
    {
        internal PdfStream(PdfPage page, bool before)
        {
            Page = page;
            Before = before;
        }

        internal PdfPage Page { get; }
        internal bool Before { get; }
    }

    public class PdfResources
    {
    }
}

namespace iText.Kernel.Pdf.Xobject
{
    using iText.Kernel.Geom;
    using iText.Kernel.Pdf;

    public abstract class PdfXObject
    {
    }

    /// <summary>
    /// Either the page of another PDF, or an empty area (a Rectangle) to be filled later: text shown in such an
    /// area appears wherever it was placed, whether it was shown before or after the placing.
    /// </summary>
    public class PdfFormXObject : PdfXObject
    {
        private readonly List<(PdfPage Page, float X, float Y)> _placements = new List<(PdfPage, float, float)>();
        private readonly List<Action<XGraphics, PdfPage, float, float>> _drawings = new List<Action<XGraphics, PdfPage, float, float>>();

        public PdfFormXObject(Rectangle bounds)
        {
        }

        internal PdfFormXObject(XPdfForm form)
        {
            Form = form;
        }

        internal XPdfForm Form { get; }

        internal void Place(PdfPage page, float x, float y)
        {
            if (_placements.Count == 0)
                page.Document.Placeholders.Add(this);
            _placements.Add((page, x, y));
        }

        internal void AddDrawing(Action<XGraphics, PdfPage, float, float> drawing) => _drawings.Add(drawing);

        internal void DrawOnPages()
        {
            foreach (var (page, x, y) in _placements)
                using (var gfx = XGraphics.FromPdfPage(page.Page, XGraphicsPdfPageOptions.Append))
                    foreach (var drawing in _drawings)
                        drawing(gfx, page, x, y);
        }
    }
}

namespace iText.Kernel.Pdf.Canvas
{
    using iText.Kernel.Pdf;
    using iText.Kernel.Pdf.Xobject;

    /// <summary>Drawing on one content stream of a page.</summary>
    public class PdfCanvas
    {
        private XGraphics _graphics;

        public PdfCanvas(PdfStream stream, PdfResources resources, PdfDocument document)
        {
            Stream = stream;
        }

        internal PdfStream Stream { get; }

        internal XGraphics Graphics => _graphics ??= XGraphics.FromPdfPage(Stream.Page.Page,
            Stream.Before ? XGraphicsPdfPageOptions.Prepend : XGraphicsPdfPageOptions.Append);

        /// <summary>Puts the form with its lower left corner at (x, y).</summary>
        public PdfCanvas AddXObject(PdfXObject xObject, float x, float y)
        {
            var form = (PdfFormXObject)xObject;
            if (form.Form != null)
                Graphics.DrawImage(form.Form, x, Stream.Page.Page.Height.Point - y - form.Form.PointHeight);
            else
                form.Place(Stream.Page, x, y);
            return this;
        }

        public void Release()
        {
            _graphics?.Dispose();
            _graphics = null;
        }
    }
}
