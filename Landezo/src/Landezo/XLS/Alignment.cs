/*
 * Five alignment choices for spreadsheet cells, from General to Filled.
 */
using Microsoft.Office.Interop.Excel;

namespace Landezo.XLS
{
    public enum Alignment
    {
        General,
        Left,
        Centered,
        Right,
        Filled
    }
}
