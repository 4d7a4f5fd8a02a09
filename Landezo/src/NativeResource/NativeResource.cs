/*
 * Interop structures and delegate signatures for native Windows calls. These are a notification
 * header, a point, a rectangle, and an open-file notification that embeds the header and is
 * followed by two pointers. There are also two callbacks: one taking a window handle and an
 * lParam, and a hook procedure.
 */
namespace NativeResource
{
    using System.Runtime.InteropServices;

    internal delegate bool CallBack(int hwnd, int lParam);

    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Auto)]
    internal struct NMHDR
    {
        [FieldOffset(0)]
        public System.IntPtr hWndFrom;

        [FieldOffset(4)]
        public ushort idFrom;

        [FieldOffset(8)]
        public ushort code;
    }

    /// <summary>
    /// Like RECT, this has no attribute and so uses the default sequential layout. The fields
    /// therefore keep their declared order in memory.
    /// </summary>
    internal struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Auto)]
    internal struct OfNotify
    {
        [FieldOffset(0)]
        public NMHDR hdr;

        /// <summary>
        /// These offsets assume a 4-byte IntPtr. The header fields sit at 0, 4 and 8, which puts
        /// ipOfn at 12 and ipFile at 16.
        /// </summary>
        [FieldOffset(12)]
        public System.IntPtr ipOfn;

        [FieldOffset(16)]
        public System.IntPtr ipFile;
    }

    internal struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    internal delegate System.IntPtr OfnHookProc(System.IntPtr hWnd, ushort msg, int wParam, int lParam);
}
