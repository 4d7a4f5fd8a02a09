// Stand-in for Microsoft.Office.Interop.Excel: Excel is a host program that cannot be had here.
// A plain stand-in with the members the program calls; the program asks DataBinder.IsExcelAvailable first.
namespace Microsoft.Office.Interop.Excel
{
    public class Application { }
}
