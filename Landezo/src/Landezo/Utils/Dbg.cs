/*
 * Logs an exception's message as a trace error; null is ignored.
 */
using System;
using System.Diagnostics;

namespace Landezo.Utils
{
    public class Dbg
    {
        public static void DebugHold(Exception ex = null)
        {
            if (ex != null)
                Trace.TraceError(ex.Message);
        }
    }
}
