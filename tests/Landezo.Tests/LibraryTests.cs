/*
 * Tests the communication layer and two helper libraries against peers the tests run themselves:
 * TcpTransmitter against a loopback listener, KBUS reply decoding and argument packing on
 * hand-built byte arrays, TransmissionQueue ordering, failure and clearing, ModbusTransmitter
 * against a slave played on a pseudo-terminal, and the key module's key check and checksum. Peers
 * run as long-running tasks, and the tests wait on them and on queued work with a ten-second
 * limit, so a protocol mismatch fails a test instead of hanging it. KBUS frames end with LF
 * (0x0A); Modbus frames end with a CRC-16 computed here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DORRIRIO.KeyModul;
using Landezo.DeviceCommunication;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace Landezo.Tests
{
    /// <summary>KBUS over TCP: TcpTransmitter against a loopback peer run by the test.</summary>
    public class TcpTransmitterTests
    {
        /// <summary>
        /// Upper bound for waiting on peers and queued work; reaching it fails the test.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>Listens on a free loopback port; the peer runs on the first accepted connection.</summary>
        private static (int port, Task peer) StartPeer(Action<NetworkStream> peer)
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint after
            // Start.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // LongRunning gives the peer its own thread, since AcceptTcpClient and the peer's
            // reads block; the finally block stops the listener even if the peer throws.
            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    // Only the first connection is accepted, and disposing the client closes it
                    // once the peer returns; the peer-closing test relies on this.
                    using (var client = listener.AcceptTcpClient())
                        peer(client.GetStream());
                }
                finally { listener.Stop(); }
            }, TaskCreationOptions.LongRunning);
            return (port, task);
        }

        /// <summary>
        /// Collects bytes up to LF and drops the LF; end of stream (-1) also ends the frame and
        /// returns whatever was read.
        /// </summary>
        private static byte[] ReadFrame(NetworkStream stream)
        {
            var frame = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != 0x0A) frame.Add((byte)b);
            return frame.ToArray();
        }

        private static void Write(NetworkStream stream, params byte[] bytes) => stream.Write(bytes, 0, bytes.Length);

        [Fact]
        public void Command_AppendsLf_AndReturnsReplyUpToLf()
        {
            byte[] request = null;
            var (port, peer) = StartPeer(s =>
            {
                // Captured on the peer thread and compared only after peer.Wait has returned, so
                // the peer has finished writing it.
                request = ReadFrame(s);
                Write(s, 0x4F, 0x4B, 0x0A);
            });
            using (var tr = new TcpTransmitter("localhost:" + port))
            {
                Assert.True(tr.Connect());
                var reply = tr.Command(new byte[] { 0x0F, 0x01, 0x02, 0x03 }, false);
                // The reply is returned without its terminating LF, just as the request was sent
                // with one that ReadFrame strips.
                Assert.Equal(new byte[] { 0x4F, 0x4B }, reply);
            }
            Assert.True(peer.Wait(Timeout));
            Assert.Equal(new byte[] { 0x0F, 0x01, 0x02, 0x03 }, request);
        }

        [Fact]
        public void Command_DrainsStaleBytes_BeforeTheNextRequest()
        {
            var (port, peer) = StartPeer(s =>
            {
                ReadFrame(s);
                // Both frames go out in one write, so the stale 0x42 sits in the client's receive
                // buffer after the first reply is taken.
                Write(s, 0x41, 0x0A, 0x42, 0x0A); // the reply and a late, stale one
                ReadFrame(s);
                Write(s, 0x43, 0x0A);
            });
            using (var tr = new TcpTransmitter("localhost:" + port))
            {
                Assert.True(tr.Connect());
                Assert.Equal(new byte[] { 0x41 }, tr.Command(new byte[] { 0x0F, 0x01, 0x01 }, false));
                // Gives the stale frame time to arrive; the second command must discard it and
                // return 0x43, not 0x42.
                Thread.Sleep(200);
                Assert.Equal(new byte[] { 0x43 }, tr.Command(new byte[] { 0x0F, 0x01, 0x02 }, false));
            }
            Assert.True(peer.Wait(Timeout));
        }

        [Fact]
        public void Command_PeerClosing_GivesNull_WithoutHanging()
        {
            // The peer reads one request and returns, which closes the connection without any
            // reply.
            var (port, peer) = StartPeer(s => ReadFrame(s));
            using (var tr = new TcpTransmitter("localhost:" + port))
            {
                Assert.True(tr.Connect());
                // Run on a task so that a blocking Command shows up as a timed-out Wait instead of
                // a hung test.
                var command = Task.Run(() => tr.Command(new byte[] { 0x0F, 0x01, 0x01 }, false));
                Assert.True(command.Wait(Timeout));
                Assert.Null(command.Result);
            }
            Assert.True(peer.Wait(Timeout));
        }

        [Fact]
        public void Connect_NothingListening_GivesFalse_AndCommandNull()
        {
            // Takes a free port and releases it again, so that nothing listens on it when the
            // transmitter connects.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var tr = new TcpTransmitter("localhost:" + port))
            {
                Assert.False(tr.Connect());
                Assert.Null(tr.Command(new byte[] { 0x0F, 0x01, 0x01 }, false));
            }
        }
    }

    /// <summary>Reply decoding (KbusCommandResult) and argument packing (ByteArrayConverter).</summary>
    public class KbusCommandResultTests
    {
        /// <summary>
        /// The collection initializer adds one entry under key, so each test decodes exactly the
        /// bytes it lists.
        /// </summary>
        private static KbusCommandResult Result(string key, params byte[] bytes)
        {
            return new KbusCommandResult(false, "Test") { { key, bytes } };
        }

        [Fact]
        public void Integers_AreLittleEndian_TwoBytesSigned_OneAndThreeUnsigned()
        {
            // By length: 1 byte is unsigned (0xFF = 255), 2 bytes are signed (0xFFFF = -1), 3
            // bytes little-endian give 0x123456, and 4 bytes unsigned give 0x80000001.
            Assert.Equal(255, Result("v", 0xFF).GetValueAsInt32("v"));
            Assert.Equal(-1, Result("v", 0xFF, 0xFF).GetValueAsInt32("v"));
            Assert.Equal(0x00123456, Result("v", 0x56, 0x34, 0x12).GetValueAsInt32("v"));
            Assert.Equal(0x80000001u, Result("v", 0x01, 0x00, 0x00, 0x80).GetValueAsUInt32("v"));
            // The 16-bit read takes only the first two bytes, 0x12 and 0x34, giving 0x3412; a
            // 5-byte value read as Int32 gives 0.
            Assert.Equal((ushort)0x3412, Result("v", 0x12, 0x34, 0x56, 0x78).GetValueAsUInt16("v"));
            Assert.Equal(0, Result("v", 1, 2, 3, 4, 5).GetValueAsInt32("v"));
        }

        [Fact]
        public void Float_NeedsFourBytes()
        {
            // Little-endian 0x3FC00000 is the IEEE single 1.5; three bytes, or a missing key, give
            // NaN instead of an exception.
            Assert.Equal(1.5f, Result("v", 0x00, 0x00, 0xC0, 0x3F).GetValueAsFloat("v"));
            Assert.True(float.IsNaN(Result("v", 0x00, 0xC0, 0x3F).GetValueAsFloat("v")));
            Assert.True(float.IsNaN(Result("v", 0x00).GetValueAsFloat("other")));
        }

        [Fact]
        public void Version_SixDigits_BecomeDottedAndNumber()
        {
            // The digits "021105" are read as pairs 02, 11, 05 and shown without leading zeros as
            // 2.11.5; the number is 2*10000 + 11*100 + 5 = 21105.
            var result = Result("v", (byte)'0', (byte)'2', (byte)'1', (byte)'1', (byte)'0', (byte)'5');
            Assert.Equal("2.11.5", result.GetValueAsVersion("v"));
            Assert.Equal(21105u, result.GetValueAsVersionNumber("v"));
            // Values that are not six digits are not converted: a single byte 7 gives "7", and the
            // four digits "0042" are kept as they are.
            Assert.Equal("7", Result("v", 7).GetValueAsVersion("v"));
            Assert.Equal("0042", Result("v", (byte)'0', (byte)'0', (byte)'4', (byte)'2').GetValueAsVersion("v"));
        }

        [Fact]
        public void DateTime_IsSecondsSince2000()
        {
            // 0x81, 0x51, 0x01, 0x00 little-endian is 0x00015181 = 86401 seconds, one day and one
            // second after the starting point.
            Assert.Equal(new DateTime(2000, 1, 2, 0, 0, 1), Result("t", 0x81, 0x51, 0x01, 0x00).GetValueAsDateTime("t"));
        }

        [Fact]
        public void NullReply_AndUnknownCommand_GiveErrorResult()
        {
            // A null reply gives an error result with no entries.
            var result = KbusCommandExecutor.BuildKbusCommandResult(null, "Ident");
            Assert.True(result.IsErrorResult);
            Assert.Empty(result);
            // An unknown command name gives an error result rather than an exception, even with a
            // null transmitter.
            Assert.True(KbusCommandExecutor.Exec(null, 0x0F, "NoSuchCommand", new object[0], false).IsErrorResult);
        }

        [Fact]
        public void ByteArrayConverter_PacksWhatGetValueAsReads()
        {
            var time = new DateTime(2024, 5, 6, 7, 8, 9);
            // Each value is packed into its stated byte length and must read back equal by its own
            // type; "AB" takes 8 bytes yet reads back as "AB".
            var cases = new (object value, int length)[]
            {
                (-2, 4), (0xDEADBEEFu, 4), ((ushort)0xBEEF, 2), (3.25f, 4), (time, 4), ("AB", 8)
            };
            foreach (var (value, length) in cases)
            {
                var bytes = ByteArrayConverter.GetBytes(value, length);
                Assert.Equal(length, bytes.Length);
                Assert.Equal(value, Result("v", bytes).GetValueAs("v", value.GetType()));
            }
            // A type the converter does not handle throws instead of producing bytes.
            Assert.Throws<ArgumentException>(() => ByteArrayConverter.GetBytes(new object(), 4));
        }
    }

    /// <summary>The worker queue every transmitter runs its commands on.</summary>
    public class TransmissionQueueTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        [Fact]
        public void Work_IsDoneInOrder()
        {
            var queue = new TransmissionQueue<int>("order");
            var done = new List<int>();
            // The short sleep gives later items time to overtake earlier ones if the queue did not
            // keep order.
            queue.DoWork += (s, e) => { Thread.Sleep(5); done.Add(e.Work); };
            EventWaitHandle last = null;
            for (var i = 1; i <= 5; i++) last = queue.QueueForWork(i);
            // Waiting on the last handle is enough because the items run one after another.
            Assert.True(last.WaitOne(Timeout));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, done);
            queue.Stop();
        }

        [Fact]
        public void FailingWork_RaisesWorkException_AndTheQueueGoesOn()
        {
            var queue = new TransmissionQueue<int>("exception");
            var done = new List<int>();
            Exception raised = null;
            queue.DoWork += (s, e) => { if (e.Work == 2) throw new InvalidOperationException("two"); done.Add(e.Work); };
            queue.WorkException += (s, e) => raised = e.Exception;
            var failing = queue.QueueForWork(2);
            var next = queue.QueueForWork(3);
            // The handle of the failing item is set too, so its caller is not left waiting.
            Assert.True(failing.WaitOne(Timeout));
            Assert.True(next.WaitOne(Timeout));
            Assert.Equal("two", raised.Message);
            Assert.Equal(new[] { 3 }, done);
            queue.Stop();
        }

        [Fact]
        public void Clear_ReleasesCallersOfDroppedWork()
        {
            var queue = new TransmissionQueue<int>("clear");
            var started = new ManualResetEventSlim();
            var gate = new ManualResetEventSlim();
            var done = new List<int>();
            // The handler blocks on gate, which keeps item 1 running while item 2 waits in the
            // queue.
            queue.DoWork += (s, e) => { started.Set(); gate.Wait(); done.Add(e.Work); };
            queue.QueueForWork(1);
            // Item 1 has started, so Clear can drop only item 2.
            Assert.True(started.Wait(Timeout));
            var dropped = queue.QueueForWork(2);
            // Clear removes item 2 and sets its handle, which releases any caller waiting on it;
            // item 2 never runs.
            queue.Clear();
            Assert.True(dropped.WaitOne(Timeout));
            gate.Set();
            // The queue still accepts and runs work after Clear, and once the gate opens it
            // finishes 1 and then 3.
            Assert.True(queue.QueueForWork(3).WaitOne(Timeout));
            Assert.Equal(new[] { 1, 3 }, done);
            queue.Stop();
        }
    }

    /// <summary>
    /// Modbus RTU over a pseudo-terminal: ModbusTransmitter opens the pty's slave side as its serial port,
    /// the test plays a slave with 16 holding registers on the master side.
    /// </summary>
    public class ModbusTransmitterTests
    {
        /// <summary>
        /// libc pseudo-terminal calls; the test can only run where libc provides them.
        /// </summary>
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);

        /// <summary>
        /// The address the slave answers from; requests carry it as their first byte.
        /// </summary>
        private const byte Slave = 7;

        /// <summary>
        /// Modbus CRC-16: starts at 0xFFFF, is reflected with polynomial 0xA001, and covers the
        /// first count bytes; frames carry it low byte first.
        /// </summary>
        private static ushort Crc16(IList<byte> data, int count)
        {
            ushort crc = 0xFFFF;
            for (var i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked for.
        /// </summary>
        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;) read += stream.Read(buffer, read, count - read);
            return buffer;
        }

        /// <summary>Answers function 3 and 16 requests until the port closes; a register outside 0..15 gives exception 2.</summary>
        private static void RunSlave(Stream stream, ushort[] registers)
        {
            try
            {
                while (true)
                {
                    // Six bytes are address, function, start and quantity (both big-endian);
                    // function 16 follows them with a byte count and that many data bytes, and
                    // every frame ends with two CRC bytes.
                    var frame = new List<byte>(Read(stream, 6));
                    if (frame[1] == 16) frame.AddRange(Read(stream, 1));
                    if (frame[1] == 16) frame.AddRange(Read(stream, frame[6]));
                    frame.AddRange(Read(stream, 2));
                    // The received CRC, low byte first, must match the one computed over the rest
                    // of the frame.
                    Assert.Equal(Crc16(frame, frame.Count - 2), frame[frame.Count - 2] | frame[frame.Count - 1] << 8);
                    int start = frame[2] << 8 | frame[3], quantity = frame[4] << 8 | frame[5];
                    var reply = new List<byte> { Slave, frame[1] };
                    // Out of range means start + quantity > 16; the reply sets bit 0x80 in the
                    // function code and carries exception code 2.
                    if (start + quantity > registers.Length)
                    {
                        reply[1] |= 0x80;
                        reply.Add(2);
                    }
                    else if (frame[1] == 3)
                    {
                        // A read reply gives the byte count and then each register high byte
                        // first.
                        reply.Add((byte)(2 * quantity));
                        for (var i = 0; i < quantity; i++) reply.AddRange(new[] { (byte)(registers[start + i] >> 8), (byte)registers[start + i] });
                    }
                    else
                    {
                        // A write reply echoes start and quantity after the registers have been
                        // stored.
                        for (var i = 0; i < quantity; i++) registers[start + i] = (ushort)(frame[7 + 2 * i] << 8 | frame[8 + 2 * i]);
                        reply.AddRange(frame.GetRange(2, 4));
                    }
                    var crc = Crc16(reply, reply.Count);
                    reply.AddRange(new[] { (byte)crc, (byte)(crc >> 8) });
                    stream.Write(reply.ToArray(), 0, reply.Count);
                    stream.Flush();
                }
            }
            catch (IOException)
            {
                // the transmitter closed the port
            }
        }

        [Fact]
        public void WrittenRegisters_ReadBack_AndSlaveException_FailsTheCommand()
        {
            var fd = posix_openpt(2 | 0x100); // O_RDWR | O_NOCTTY
            // grantpt and unlockpt must succeed before ptsname gives a slave device the
            // transmitter can open.
            Assert.True(fd >= 0 && grantpt(fd) == 0 && unlockpt(fd) == 0);
            var portName = Marshal.PtrToStringAnsi(ptsname(fd));
            // A buffer size of 1 stops the FileStream from holding back the slave's replies.
            using (var master = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 1))
            using (var tr = new ModbusTransmitter(portName, 19200))
            {
                Assert.True(tr.Connect());
                var registers = new ushort[16];
                // The registers array is shared: the slave thread writes into it, and the test
                // reads it after each command.
                var slave = Task.Factory.StartNew(() => RunSlave(master, registers), TaskCreationOptions.LongRunning);

                // [slave, register LE16, quantity LE16, data], registers in machine order, as ModbusCommandExecutor frames it
                tr.Command(new byte[] { Slave, 2, 0, 2, 0, 0x34, 0x12, 0x78, 0x56 }, true);
                // The little-endian words 0x1234 and 0x5678 land in registers 2 and 3, and
                // registers 0 and 1 stay zero.
                Assert.Equal(new ushort[] { 0, 0, 0x1234, 0x5678 }, registers[..4]);
                // Reading the same two registers returns their bytes in the same machine order in
                // which they were written.
                Assert.Equal(new byte[] { 0x34, 0x12, 0x78, 0x56 }, tr.Command(new byte[] { Slave, 2, 0, 2, 0 }, false));
                // Register 15 plus quantity 2 reaches 17 > 16, so the slave answers with exception
                // 2, and the transmitter throws CommandException.
                Assert.Throws<CommandException>(() => tr.Command(new byte[] { Slave, 15, 0, 2, 0 }, false));

                // Closing the port makes the slave's next read throw IOException, which ends
                // RunSlave.
                tr.Disconnect();
                Assert.True(slave.Wait(TimeSpan.FromSeconds(10)));

                // a closed port gives no data, and the read says so
                Assert.Null(ModbusCommandExecutor.Read(tr, Slave, 2, 2, out var successful));
                Assert.False(successful);
            }
        }
    }

    /// <summary>The licence key check of the key module.</summary>
    public class KeyModulTests
    {
        [Fact]
        public void VerifyKey_RefusesMalformedKeys()
        {
            var helper = new KeyHelper();
            Assert.False(helper.VerifyKey(KeyHelper.Target.LANDEZO, "ABCDE-FGHJK-LMNPQ-RSTU"));   // 19 digits
            Assert.False(helper.VerifyKey(KeyHelper.Target.LANDEZO, "ABCDE-FGHJK-LMNPQ-RSTUO"));  // O is no digit
            Assert.False(helper.VerifyKey(KeyHelper.Target.LANDEZO, ""));
        }

        /// <summary>CRC-8, polynomial 0xD5, most significant bit first, bit by bit.</summary>
        private static byte ReferenceCrc8(byte start, byte[] data)
        {
            int crc = start;
            foreach (var d in data)
            {
                crc ^= d;
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 0x80) != 0 ? ((crc << 1) ^ 0xD5) & 0xFF : (crc << 1) & 0xFF;
            }
            return (byte)crc;
        }

        [Fact]
        public void Checksum_IsCrc8WithPolynomialD5()
        {
            var data = new byte[] { 0xEE, 0x01, 0x13, 0x01, 0x06, 0x1C, 0x00, 0x20, 0x1D, 0x00, 0x00 };
            // The production checksum must equal the bit-by-bit reference for two start values,
            // and the two results must differ, so the start value affects the result.
            Assert.Equal(ReferenceCrc8(0, data), CalcCrc.Checksum(0, data));
            Assert.Equal(ReferenceCrc8(1, data), CalcCrc.Checksum(1, data));
            Assert.NotEqual(CalcCrc.Checksum(0, data), CalcCrc.Checksum(1, data));
        }
    }
}
