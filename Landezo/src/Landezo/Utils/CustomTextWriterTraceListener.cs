/*
 * Writes trace output as timestamped lines with an optional category and the calling method. The
 * one-argument WriteLine looks up the stack to see whether the call came through TraceError, and
 * if so passes the category ERROR. The two-argument WriteLine then lets ERROR and uncategorised
 * lines through, and uses any other category as the name of a BooleanSwitch that must be enabled.
 * When the listener was built from a path, every line opens the existing file for append and
 * closes it again afterwards. The file is never held open between lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Landezo.Utils
{
    class CustomTextWriterTraceListener : TextWriterTraceListener
    {
        #region Constructors
        /// <summary>
        /// Computed once, when the type is first used, from the main module's file name.
        /// </summary>
        readonly static string ProcessName = Process.GetCurrentProcess().MainModule.ModuleName;
        /// <summary>
        /// Set only by the path constructor, and cleared after an I/O or access failure. A non-null
        /// value makes each line open and close the file.
        /// </summary>
        string _path;

        public CustomTextWriterTraceListener(TextWriter writer) : base(writer)
        {            
        }
        public CustomTextWriterTraceListener(string path)
        {
            _path = path;
        }

        #endregion

        #region Overrides
        public override void Write(string message)
        {
            // Strips the header text made from the process module name and " Error: 0 : ", so only
            // the message is written.
            message = message.Replace(string.Format("{0} Error: 0 : ", ProcessName), "");
            base.Write(message);
        }

        public override void WriteLine(string message)
        {
            StackTrace stacktrace = new StackTrace();

            if (stacktrace.FrameCount >= 3)
            {
                // Frame 3 is read as the Trace method that led here. For TraceError the category
                // becomes ERROR, so the line bypasses the BooleanSwitch check in the two-argument
                // overload.
                switch (stacktrace.GetFrame(3).GetMethod().Name)
                {
                    case "TraceError":
                        WriteLine(message, stacktrace.GetFrame(3).GetMethod().Name.Equals("TraceError") ? "ERROR" : "");
                        break;

                    case "TraceWarning":
                        WriteLine(message, stacktrace.GetFrame(3).GetMethod().Name.Equals("TraceError") ? "WARNING" : "");
                        break;

                    case "TraceInformation":
                        WriteLine(message, "");
                        break;

                    default:
                        WriteLine(message, "");
                        break;
                }

            }
            else WriteLine(message, "");
        }

        public override void WriteLine(string message, string category)
        {
            if (!string.IsNullOrEmpty(category))
            {
                // Filter traceline starting with given category (Beta tag)
                if (category != "ERROR")
                {
                    BooleanSwitch bsTrace = new BooleanSwitch(category, "Enables Tracing of commands send to the device");
                    if (!bsTrace.Enabled) return;
                }
            }

            try
            {
                if (Writer == null)
                {
                    if (_path != null)
                    {
                        // A missing file is not created: the line is dropped and nothing is
                        // written.
                        if (System.IO.File.Exists(_path))
                            Writer = new StreamWriter(new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                        else return;
                    }
                }
            }
            catch (IOException)
            {
                // Clearing _path stops later calls from trying to reopen the file, and it also
                // skips the close at the end of this call.
                _path = null;
            }
            catch (UnauthorizedAccessException)
            {
                _path = null;
            }

            // The header is written at indent 0 and the message at indent 1, then the caller's
            // indent level is restored. An example header is "<time>-ERROR-Some.Type.Method---".
            int old = IndentLevel;
            StackFrame caller = GetCaller();
            IndentLevel = 0;

            base.Write(DateTime.Now.ToString() + "-");
            if (!string.IsNullOrEmpty(category)) {base.Write(category + "-"); }
            base.Write(caller.GetMethod().DeclaringType + "." + caller.GetMethod().Name + "---");

            IndentLevel = 1;
            base.WriteLine(message);

            IndentLevel = old;
            if (Writer != null) Writer.Flush();

            // Closing after each line releases the file between writes, and the next line reopens
            // it in append mode.
            if (_path != null && Writer != null)
            {
                Writer.Close();
                Writer = null;
            }
        } 
        #endregion

        #region Helper

        static StackFrame GetCaller()
        {
            // The offset counts from GetCaller's own frame. Starting at 5 skips the listener's
            // frames, and the loop then steps over any remaining System.Diagnostics.Trace frames.
            // If it runs past the stack, an empty frame is returned.
            var offset = 5; 
            while (true)
            {
                var frames = new StackTrace();
                if (offset >= frames.FrameCount) return new StackFrame(); // c# is really missing a TryGetItem method like python dicts

                var stackFrame = new StackTrace(offset).GetFrame(0);
                if (stackFrame.GetMethod().DeclaringType != typeof(Trace)) return stackFrame;
                offset++;


            }

        } 
        #endregion
    }
}
