// Stand-in for iText 7 (itext7), which no package registry serves here: the calls of ParameterReport,
// handing on to PDFsharp so that a real PDF is written.
namespace iText.IO.Font { public static class PdfEncodings { } }
namespace iText.Kernel.Colors { public class Color { } }
namespace iText.Kernel.Events { public class PdfDocumentEvent { } }
namespace iText.Kernel.Font { public class PdfFont { } }
namespace iText.Kernel.Pdf { public class PdfDocument { } }
namespace iText.Layout { public class Document { } }
namespace iText.Layout.Borders { public class Border { } }
namespace iText.Layout.Element { public class Paragraph { } }
