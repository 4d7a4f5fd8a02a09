/*
 * Adds a background and a page counter to each PDF page through an iText page event. HandleEvent
 * runs once per page: it copies the first page of the file given to the constructor beneath the
 * page content, then writes "n/" at the lower right, followed by the shared placeholder.
 * WriteTotal must run once after the last page is added and before the document is closed. It
 * writes the page count into that placeholder, so every page then reads "n/total".
 */
namespace Landezo.Utils
{
    using iText.Kernel.Events;
    using iText.Kernel.Geom;
    using iText.Kernel.Pdf;
    using iText.Kernel.Pdf.Canvas;
    using iText.Kernel.Pdf.Xobject;
    using iText.Layout;     

    public class Footer : IEventHandler
    {
        private string _inFile;
        /// <summary>
        /// One 50 by 50 point form is drawn on every page, so filling it once in WriteTotal updates
        /// all pages.
        /// </summary>
        protected PdfFormXObject placeholder = new PdfFormXObject(new Rectangle(0, 0, 50, 50));
        public Footer(string inFile)
        {
            _inFile = inFile;
        }

        public void HandleEvent(Event e)
        {
            PdfDocumentEvent docEvent = (PdfDocumentEvent)e;
            PdfDocument pdfDoc = docEvent.GetDocument();
            PdfPage page = docEvent.GetPage();
            PdfCanvas pdfCanvas = new PdfCanvas(page.NewContentStreamBefore(), page.GetResources(), pdfDoc);
            // The external file is opened, copied and closed again for each page.
            PdfDocument externalPdfDoc = new PdfDocument(new PdfReader(_inFile));
            PdfPage externalPage = externalPdfDoc.GetFirstPage();
            PdfFormXObject formXObject = externalPage.CopyAsFormXObject(pdfDoc);
            externalPdfDoc.Close();
            pdfCanvas.AddXObject(formXObject, 0, 0);
            Canvas canvas = new Canvas(pdfCanvas, pdfDoc, page.GetPageSize());
            canvas.SetFontSize(10);
            int pageNumber = pdfDoc.GetPageNumber(page);
            float coordX = page.GetPageSize().GetWidth() - 70;
            float coordY = 30;
            canvas.ShowTextAligned(pageNumber.ToString() + "/", coordX, coordY, iText.Layout.Properties.TextAlignment.RIGHT);
            pdfCanvas.AddXObject(placeholder, coordX, coordY);
            pdfCanvas.Release();
        }

        public void WriteTotal(PdfDocument pdfDoc)
        {
            Canvas canvas = new Canvas(placeholder, pdfDoc);
            canvas.SetFontSize(10);
            canvas.ShowTextAligned(pdfDoc.GetNumberOfPages().ToString(), 0, 0, iText.Layout.Properties.TextAlignment.LEFT);
            canvas.Close();
        }
    }

}
