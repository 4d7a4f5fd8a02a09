// Stand-in for Microsoft.Office.Interop.Excel: Excel is a host program that cannot be had here, so this is a plain
// stand-in with the members DataGridExcelPresenter and ParameterReport call. Starting Excel fails as it does on a
// machine where Excel is not installed (class not registered): the Excel report of ParameterReport fails (its caller
// traces it); grids are exported by the program's own XLS writer.
using System.Collections;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Application()
        {
            throw new COMException("Excel is not installed (stand-in of the Excel interop).", unchecked((int)0x80040154));
        }

        public bool Visible { get; set; }
        public bool UserControl { get; set; }
        public bool EditDirectlyInCell { get; set; }
        public object ActiveWindow { get; }
        public Workbooks Workbooks { get; }
    }

    // The types below are reached only through an Application, which cannot be created here.
    public class Workbooks
    {
        public Workbook Add(object template = null) => null;
    }

    public class Workbook
    {
        public Sheets Sheets { get; }
        public object ActiveSheet { get; }
    }

    public class Sheets : IEnumerable
    {
        public int Count { get; }
        public dynamic this[object index] => null;
        public object Add(object Before = null, object After = null) => null;
        public IEnumerator GetEnumerator() => null;
    }

    public interface _Worksheet
    {
        Range Cells { get; }
        Range Range { get; }
        Range Columns { get; }
    }

    public class Worksheet : _Worksheet
    {
        public string Name { get; set; }
        public Range Cells { get; }
        public Range Range { get; }
        public Range Columns { get; }
        public int Index { get; }
        public void Delete() { }
        public void Activate() { }
    }

    public class Range
    {
        public dynamic this[object row, object column = null] { get => null; set { } }
        public void AutoFit() { }
    }

    public enum XlHAlign
    {
        xlHAlignCenter = -4108
    }
}
