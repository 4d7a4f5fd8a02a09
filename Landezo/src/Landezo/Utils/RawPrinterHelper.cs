/*
 * Sends bytes unchanged to a Windows print queue through the winspool API. SendBytesToPrinter
 * opens the printer, starts a document of data type RAW, starts a page and writes the bytes. It
 * then ends the page, the document and the handle in reverse order, and each closing call runs
 * only when its opening call succeeded. SendStringToPrinter converts a string to an ANSI buffer,
 * hands it to SendBytesToPrinter and frees it afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace Landezo.Utils
{
    class RawPrinterHelper
    {
        /// <summary>
        /// ANSI entry point; SetLastError lets Marshal.GetLastWin32Error report the cause of a
        /// failed call. hPrinter is valid only when the call returns true, and must then be
        /// released with ClosePrinter.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winspool.Drv",
            EntryPoint = "OpenPrinterA",
            SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Ansi,
            ExactSpelling = true,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern Boolean OpenPrinter([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string szPrinter,
            out IntPtr hPrinter, IntPtr pd);

        [System.Runtime.InteropServices.DllImport("winspool.Drv",
            EntryPoint = "ClosePrinter",
            SetLastError = true,
            ExactSpelling = true,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern Boolean ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Level 1 tells the spooler that di has the DOC_INFO_1 layout that DOCINFOA reproduces.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winspool.Drv",
            EntryPoint = "StartDocPrinterA",
            SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Ansi,
            ExactSpelling = true,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern Boolean StartDocPrinter(IntPtr hPrinter, Int32 level,
            [System.Runtime.InteropServices.In(),
            System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)]
        DOCINFOA di);

        [System.Runtime.InteropServices.DllImport("winspool.Drv",
            EntryPoint = "EndDocPrinter",
            SetLastError = true,
            ExactSpelling = true,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern Boolean EndDocPrinter(IntPtr hPrinter);

        [System.Runtime.InteropServices.DllImport("winspool.Drv",
            EntryPoint = "StartPagePrinter",
            SetLastError = true,
            ExactSpelling = true,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern Boolean StartPagePrinter(IntPtr hPrinter);

        [System.Runtime.InteropServices.DllImport("winspool.Drv",
            EntryPoint = "EndPagePrinter",
            SetLastError = true,
            ExactSpelling = true,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern Boolean EndPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// pBytes must point to at least dwCount bytes of unmanaged memory; dwWritten receives how
        /// many of them were accepted.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winspool.Drv",
            EntryPoint = "WritePrinter",
            SetLastError = true,
            ExactSpelling = true,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern Boolean WritePrinter(IntPtr hPrinter, IntPtr pBytes,
            Int32 dwCount, out Int32 dwWritten);

        // SendBytesToPrinter()
        // When the function is given a printer name and an unmanaged array
        // of bytes, the function sends those bytes to the print queue.
        // Returns true on success, false on failure.
        public static bool SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount)
        {
            Int32 dwError = 0, dwWritten = 0;
            IntPtr hPrinter;
            DOCINFOA di = new DOCINFOA();
            bool bSuccess = false;

            // pDocName is the job name shown in the queue. The RAW data type makes the spooler
            // pass the bytes to the printer without rendering them, so they must already be in the
            // printer's own language.
            di.pDocName = "LandezoMeasLog";
            di.pDataType = "RAW";
            di.pOutputFile = "";

            // Open the printer.
            if (OpenPrinter(szPrinterName.Normalize(), out hPrinter, IntPtr.Zero))
            {
                // Start a document.
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    // Start a page.
                    if (StartPagePrinter(hPrinter))
                    {
                        // Write your bytes.
                        bSuccess = WritePrinter(hPrinter, pBytes, dwCount, out dwWritten);
                        // The page and the document are ended even when the write failed, so the
                        // job is not left open.
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                // The handle is closed on every path where OpenPrinter succeeded.
                ClosePrinter(hPrinter);
            }
            // If you did not succeed, GetLastError may give you a clue as to whether or not 
            // the printer is in use, offline, not working, etc.
            if (bSuccess == false)
            {
                dwError = Marshal.GetLastWin32Error();
            }

            return bSuccess;
        }

        /// <summary>
        /// dwCount is the string's character count, which equals the ANSI byte count only while
        /// each character maps to a single byte. The buffer from StringToCoTaskMemAnsi belongs to
        /// this method and is freed after the send whatever the result. A null string throws before
        /// anything is allocated.
        /// </summary>
        public static bool SendStringToPrinter(string szPrinterName, string szString)
        {
            IntPtr pBytes;
            Int32 dwCount;
            // How many characters are in the string?
            dwCount = szString.Length;
            // Assume that the printer is expecting ANSI text, and then convert
            // the string to ANSI text.
            pBytes = Marshal.StringToCoTaskMemAnsi(szString);
            // Send the converted ANSI string to the printer.
            bool bSuccess = SendBytesToPrinter(szPrinterName, pBytes, dwCount);
            Marshal.FreeCoTaskMem(pBytes);
            return bSuccess;
        }

        /// <summary>
        /// The field order must stay pDocName, pOutputFile, pDataType to match DOC_INFO_1. Because
        /// DOCINFOA is a class, StartDocPrinter receives it as a pointer to these three ANSI string
        /// pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        }
    }

}
