/*
 * Sends ASCII text commands over a serial port and returns each reply as bytes. Command hands the
 * request to a private queue and blocks until CommandExecutor, running as that queue's work
 * handler, writes the text, reads the answer and marks the work item as successful or not. Connect
 * applies the baud rate, 7 data bits, even parity and one stop bit before opening the port. After
 * opening it sets the timeouts and a carriage-return line ending, which ReadLine uses. A read
 * timeout closes the port, so later commands return null until Connect is called again.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;

namespace Landezo.DeviceCommunication
{
    public sealed class ComTransmitter : ITransmitter, IDisposable
    {
        /// <summary>
        /// Parsed with Enum.Parse in Connect: the numeric string "2" gives Parity.Even, and
        /// StopBits "1" gives StopBits.One.
        /// </summary>
        private const string Parity = "2";
        private const string StopBits = "1";
        private const int DataBits = 7;

        private readonly SerialPort _comPort;
        private readonly TransmissionQueue<CliComParms> _processQueue;

        private readonly int _baudRate = 4800;
        private readonly string _portName = string.Empty;

        public ComTransmitter(string port, int baud)
        {
            _portName = port;
            _baudRate = baud;
            IsConnecting = false;

            _comPort = new SerialPort();

            // Each instance gets its own queue, named from its hash code, with CommandExecutor as
            // the work handler.
            _processQueue = new TransmissionQueue<CliComParms>(string.Format("{0}[{1}]", "COM", GetHashCode()));
            _processQueue.DoWork += CommandExecutor;
            _processQueue.WorkException += CommandExceptionHandler;
        }


        public bool IsConnected
        {
            get {
                if (_comPort == null) return false;
                // A NullReferenceException from IsOpen is treated as not connected.
                try
                {
                    return _comPort.IsOpen;
                }
                catch (NullReferenceException)
                {
                    return false;
                }
            }
        }

        public bool IsConnecting { get; private set; }


        public string Id
        {
            // Reads the SerialPort's own name, which equals the constructor's port only after
            // Connect has assigned it.
            get { return _comPort.PortName; }
        }


        public bool Connect()
        {
            try
            {
                // A port that is already open is left untouched and reported as connected.
                if (_comPort.IsOpen) return true;

                _comPort.BaudRate = _baudRate;
                _comPort.DataBits = DataBits;
                _comPort.StopBits = (System.IO.Ports.StopBits)Enum.Parse(typeof(System.IO.Ports.StopBits), StopBits);
                _comPort.Parity = (System.IO.Ports.Parity)Enum.Parse(typeof(System.IO.Ports.Parity), Parity);
                _comPort.PortName = _portName;

                _comPort.Open();

                // Timeouts are in milliseconds and are set after Open; ReadLine and ReadTo give up
                // after 1.5 s and throw TimeoutException.
                _comPort.ReadTimeout = 1500;
                _comPort.WriteTimeout = 500;
                // Replies are expected to end in a carriage return, while commands are sent with a
                // line feed.
                _comPort.NewLine = "\r";

                _comPort.DiscardNull = true;

                return true;
            }
            catch (UnauthorizedAccessException e)
            {
                Trace.TraceError("Connect failed: " + e.Message);
                return false;
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
                return false;
            }
        }


        /// <summary>
        /// Always returns false, whether or not the port was open.
        /// </summary>
        public bool Disconnect()
        {
            if (_comPort == null) return false;

            if (!_comPort.IsOpen) return false;

            _comPort.Close();

            return false;
        }


        public byte[] Command(byte[] args, bool writeAccess)
        {
            // A closed port gives null, while a null or one-byte request gives an empty array
            // without touching the queue.
            if (!IsConnected) return null;

            if (args == null) return new byte[0];

            if (args.Length < 2) return new byte[0];

            var workObject = new CliComParms {InParms = args, WriteAccess = writeAccess};

            var mre = _processQueue.QueueForWork(workObject);

            // Blocks until the queue has run CommandExecutor on this work item.
            mre.WaitOne();

            // Successful stays false whenever the executor returned early or timed out, so these
            // cases surface as a CommandException that names the command text.
            if (!workObject.Successful)
                throw new CommandException(string.Format("Serial command ({0}) failed.", new System.Text.ASCIIEncoding().GetString(args)));

            return workObject.OutParms;
        }


        public void Cleanup()
        {
        }


        #region IDispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed;

        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                }

                // The queue is stopped even when disposing is false, but the port is disposed only
                // on the Dispose() path; the flag makes repeat calls do nothing.
                if (_processQueue != null) _processQueue.Stop();

                if (disposing && _comPort != null) _comPort.Dispose();

                _disposed = true;
            }
        }
        #endregion


        /// <summary>
        /// Collects a multi-line reply by reading carriage-return-terminated parts, pausing 200 ms
        /// after each, until exactly one unread byte remains. That byte stays in the buffer and is
        /// discarded before the next command. If this end condition never arrives, ReadTo times out
        /// and the caller handles the exception.
        /// </summary>
        private string ReadMultiLine()
        {
            var input = "";

            while (true)
            {
                string inputPart;
                input += inputPart = _comPort.ReadTo("\r");

                Thread.Sleep(200);
                Trace.WriteLine(inputPart);

                if (_comPort.BytesToRead == 1)
                {
                    break;
                }
            }

            return input;
        }

        private void CommandExecutor(object sender, TransmissionQueueEventArgs<CliComParms> eventArgs)
        {
            var args = eventArgs.Work.InParms;
            if (args == null) return;

            if (!IsConnected) return;

            var command = new System.Text.ASCIIEncoding().GetString(args);

            // Stale bytes from earlier exchanges are dropped, so the reply read below belongs to
            // this command.
            _comPort.DiscardInBuffer();
            _comPort.DiscardOutBuffer();

            // The write is outside the try, so a write exception is not caught here and goes to
            // the queue's exception handling.
            _comPort.Write(command + "\n");

            try
            {
                // Only the exact command "RC~R" is read as a multi-line reply; every other command
                // reads a single line.
                var output = command.Equals("RC~R") ? ReadMultiLine() : _comPort.ReadLine();

                eventArgs.Work.OutParms = new System.Text.ASCIIEncoding().GetBytes(output);
                eventArgs.Work.Successful = true;
            }
            catch (TimeoutException e)
            {
                // Closing the port makes IsConnected false, so Command returns null until the next
                // Connect.
                Disconnect();

                Trace.TraceError(command + ": " + e.Message);
                eventArgs.Work.Successful = false;
            }
        }


        private static void CommandExceptionHandler(object sender, TransmissionQueueExceptionEventArgs args)
        {
            Trace.TraceError("Exception during CommandExecution (Queue): " + args.Exception.Message);
        }
    }
    // class
}
// namespace
