/*
 * Sends byte frames ended by 0x0a over a TCP connection and reads the reply back up to the next
 * 0x0a. Command hands each request to a per-instance TransmissionQueue and blocks the caller until
 * that queue's worker thread has run CommandExecutor, so only one exchange uses the socket at a
 * time. Connect or TcpConnect must succeed first, or Command returns null. The TcpClient is shared
 * between the caller's thread, which connects and disconnects, and the worker thread, which reads
 * and writes.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace Landezo.DeviceCommunication
{
    public sealed class TcpTransmitter : ITransmitter, IDisposable
    {
        private bool _disposed;
        private TcpClient _tcpClient;

        /// <summary>
        /// Created in the constructor only for a parseable address; its single worker thread runs
        /// CommandExecutor for every queued request.
        /// </summary>
        private readonly TransmissionQueue<KbusTcpParms> _processQueue;

        public TcpTransmitter(string address)
        {
            // Expects "host:port": the first colon-separated part becomes Host and the second
            // becomes Port, and any further parts are ignored. A null or empty address leaves
            // Host, Port and the queue unset.
            if (!string.IsNullOrEmpty(address))
            {
                string[] splitted = address.Split(':');
                // A missing port (index error) or a non-numeric port (format error) lands in the
                // catch, which only traces; Host may then be set while Port and the queue are not.
                try
                {
                    Host = splitted[0];
                    Port = Convert.ToInt32(splitted[1]);
                    // Id is built from Host and Port, so both must be assigned before this line;
                    // the hash code is added to the queue's thread name.
                    _processQueue = new TransmissionQueue<KbusTcpParms>(String.Format("{0}[{1}]", Id, GetHashCode()));
                    _processQueue.DoWork += CommandExecutor;
                    _processQueue.WorkException += CommandExceptionHandler;
                }
                catch
                {
                    Trace.TraceError("invalid client address: " + address);
                }
            }
        }

        public bool IsConnecting { get; private set; }

        /// <summary>
        /// checks if the socket is connected
        /// </summary>
        public bool IsConnected
        {
            get {
                if (_tcpClient == null) return false;

                try
                {
                    if (!_tcpClient.Connected) return false;
                }
                catch (NullReferenceException)
                {
                    return false;
                }

                // Reflects TcpClient.Connected, which reports the state as of the last socket
                // operation, so a peer that has gone away can still read as connected until a read
                // or write fails.
                return _tcpClient.Connected;
            }
        }

        public string Host { get; private set; }

        public int Port { get; private set; }

        public string Id
        {
            get { return Host + ":" + Port; }
        }

        public bool Disconnect()
        {
            if (_tcpClient != null)
            {
                _tcpClient.Close();
            }
            return false;
        }

        /// <summary>
        /// Connects to the host and port given in the address.
        /// </summary>
        /// <returns>connected or not</returns>
        public bool TcpConnect()
        {
            // Closes any previous client before a new one is opened.
            Disconnect();

            try
            {
                // The frame and its end byte go out in two writes: without NoDelay the second waits
                // for the peer's delayed acknowledgement, so every command would take 40-200 ms.
                _tcpClient = new TcpClient(Host, Port) { NoDelay = true };
                Trace.WriteLine("communication established.");
            }
            catch (SocketException e)
            {
                // Errors with code 10061 are not logged and any other socket error is traced;
                // either way the result comes from IsConnected.
                if (10061 != e.ErrorCode) Trace.TraceError(e.Message);
            }

            return IsConnected;
        }

        /// <summary>
        /// Connects to the host and port given in the address.
        /// </summary>
        /// <returns>connected or not</returns>
        public bool Connect()
        {
            // Same steps as TcpConnect but without NoDelay, and IsConnecting is raised while the
            // TcpClient constructor blocks on the connection attempt.
            IsConnecting = true;
            Disconnect();
            try
            {
                _tcpClient = new TcpClient(Host, Port);
                Trace.WriteLine("communication established.");
            }
            catch (System.Configuration.ConfigurationException e)
            {
                Trace.WriteLine("Failed to read Settings: " + e.Message);
            }
            catch (SocketException e)
            {
                if (10061 != e.ErrorCode) Trace.TraceError(e.Message);
            }
            IsConnecting = false;
            return IsConnected;
        }
        
        /// <summary>
        /// This function writes a command and waits for its response. 
        /// </summary>
        /// <param name="args">The linearized buffer of the command.</param>
        /// <param name="writeAccess">Specify whether it should be read (false) or write (true)</param>
        /// <returns>The linearized response.</returns>
        public byte[] Command(byte[] args, bool writeAccess)
        {
            // Returns null when not connected, and an empty array for null input or fewer than 2
            // bytes, without touching the queue.
            if (!IsConnected) return null;
            if (args == null) return new byte[0];
            if (args.Length < 2) return new byte[0];

            var command = new KbusTcpParms { InParms = args, WriteAccess = writeAccess };

            // WaitOne blocks until the worker thread has run CommandExecutor, which fills
            // OutParms; OutParms stays null if the exchange failed.
            var resWaiter = _processQueue.QueueForWork(command);
            resWaiter.WaitOne();
            return command.OutParms;
        }

        public void Cleanup()
        {
        }

        /// <summary>
        /// Receives exceptions other than IOException thrown by CommandExecutor on the worker
        /// thread; OutParms is then left null, so the waiting caller gets null.
        /// </summary>
        private static
        void CommandExceptionHandler(object sender, TransmissionQueueExceptionEventArgs args)
        {
            Trace.TraceError("Exception during CommandExecution (Queue): " + args.Exception.Message);
        }

        /// <summary>
        /// Runs on the queue's worker thread. Example: InParms {0x31, 0x32} is written as 0x31 0x32
        /// 0x0a, and a reply 0x41 0x42 0x0a yields OutParms {0x41, 0x42} with the end byte removed.
        /// A frame already ending in 0x0a is sent unchanged.
        /// </summary>
        public
        void CommandExecutor(object sender, TransmissionQueueEventArgs<KbusTcpParms> eventArgs)
        {
            byte[] args = eventArgs.Work.InParms;
            // Returning here leaves OutParms null when there is nothing to send or the link is
            // down.
            if (args == null) return;
            if (!IsConnected) return;
            byte[] returnValue = null;
            try
            {
                NetworkStream stream = _tcpClient.GetStream();
                
                // Discards bytes left over from an earlier reply so they are not taken as this
                // command's answer.
                while (stream.DataAvailable)
                {
                    stream.Read(new byte[1], 0, 1);
                }
                
                stream.Write(args, 0, args.Length);
                if (args[args.Length - 1] != 0x0a)
                    stream.WriteByte(0x0a);

                Collection<byte> ret = new Collection<byte>();
                // No read timeout is set, so this waits until the end byte arrives or the
                // connection closes.
                while (true)
                {
                    int value = stream.ReadByte();
                    // ReadByte returns -1 when the peer closes; turning that into an IOException
                    // sends it to the catch below, giving a null result.
                    if (value < 0)
                        throw new IOException("connection closed by remote host.");
                    byte read = (byte)value;
                    if (read == 0x0a)
                    {
                        break;
                    }
                    ret.Add(read);
                }
                returnValue = new byte[ret.Count];
                ret.CopyTo(returnValue,0);
            }
            catch (IOException e)
            {
                Trace.TraceError(e.Message);
            }
            // Assigned after both success and IOException, so a failed exchange yields null.
            eventArgs.Work.OutParms = returnValue;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// From the finalizer (disposing false) the socket is not closed, but the queue thread is
        /// told to stop on both paths.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                Disconnect();
            }

            // Indicate that the instance has been disposed.
            if (_processQueue != null) _processQueue.Stop();
            _disposed = true;
        }

        ~TcpTransmitter()
        {
            Dispose(false);
        }
    }
}
