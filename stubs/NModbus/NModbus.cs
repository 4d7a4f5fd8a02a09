// Stand-in for the NModbus and NModbus.Serial libraries, which no package registry serves here.
// Only the members that ModbusTransmitter calls: a small working Modbus RTU master (functions 3 and 16,
// CRC-16, exception replies as SlaveException) over the stream of a SerialPortAdapter.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using NModbus.Serial;

namespace NModbus
{
    public interface IModbusTransport
    {
        int Retries { get; set; }
    }

    public interface IModbusSerialMaster
    {
        IModbusTransport Transport { get; }
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    public interface IModbusFactory
    {
        IModbusSerialMaster CreateRtuMaster(SerialPortAdapter adapter);
    }

    public class ModbusFactory : IModbusFactory
    {
        public IModbusSerialMaster CreateRtuMaster(SerialPortAdapter adapter)
        {
            return new RtuMaster(adapter.Stream);
        }
    }

    /// <summary>The slave answered with an exception code (function code | 0x80).</summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte functionCode, byte exceptionCode)
            : base(string.Format("Modbus slave exception {0} on function {1}.", exceptionCode, functionCode))
        {
        }
    }

    /// <summary>A Modbus RTU master: each request is framed with the slave address and CRC-16, the reply checked the same way.</summary>
    internal class RtuMaster : IModbusSerialMaster, IModbusTransport
    {
        private readonly Stream _stream;

        public RtuMaster(Stream stream)
        {
            _stream = stream;
        }

        public IModbusTransport Transport => this;

        public int Retries { get; set; } = 3;

        /// <summary>
        /// Unlike NModbus, there is no range check here: NModbus throws an ArgumentException when
        /// numberOfPoints is 0 or above 125, while this stub sends any count as it stands.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            var reply = Transact(slaveAddress, 3, new[] { Hi(startAddress), Lo(startAddress), Hi(numberOfPoints), Lo(numberOfPoints) },
                                 count => count, 1);
            var regs = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                regs[i] = (ushort)((reply[3 + 2 * i] << 8) | reply[4 + 2 * i]);
            return regs;
        }

        /// <summary>
        /// Unlike NModbus, data is not checked here: NModbus throws on a null array or on more than
        /// 123 registers.
        /// </summary>
        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            var pdu = new List<byte> { Hi(startAddress), Lo(startAddress), Hi((ushort)data.Length), Lo((ushort)data.Length), (byte)(data.Length * 2) };
            foreach (var value in data)
            {
                pdu.Add(Hi(value));
                pdu.Add(Lo(value));
            }
            Transact(slaveAddress, 16, pdu.ToArray(), _ => 4, 0);
        }

        /// <summary>
        /// Sends one request and reads its reply: address, function, the data (whose length comes from
        /// dataLength, given the byte at lengthOffset after the function code) and the CRC.
        /// </summary>
        private byte[] Transact(byte slave, byte function, byte[] pdu, Func<int, int> dataLength, int lengthOffset)
        {
            // Only an IOException (a wrong CRC, or a reply from another slave or function) is
            // retried, at once and up to Retries more times. NModbus also retries a
            // TimeoutException and waits 250 ms between tries by default.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    var frame = new List<byte> { slave, function };
                    frame.AddRange(pdu);
                    var crc = Crc16(frame.ToArray(), frame.Count);
                    frame.Add((byte)(crc & 0xFF));
                    frame.Add((byte)(crc >> 8));
                    _stream.Write(frame.ToArray(), 0, frame.Count);

                    var head = ReadExactly(3);
                    byte[] reply;
                    if ((head[1] & 0x80) != 0)
                    {
                        reply = Concat(head, ReadExactly(2));
                        CheckCrc(reply);
                        throw new SlaveException(function, head[2]);
                    }
                    int length = lengthOffset == 1 ? dataLength(head[2]) + 1 : dataLength(0);
                    reply = Concat(head, ReadExactly(length - 1 + 2));
                    CheckCrc(reply);
                    if (reply[0] != slave || reply[1] != function)
                        throw new IOException("Modbus reply from another slave or function.");
                    return reply;
                }
                catch (IOException) when (attempt < Retries)
                {
                }
            }
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0) throw new TimeoutException("Modbus reply incomplete.");
                read += n;
            }
            return buffer;
        }

        private static void CheckCrc(byte[] reply)
        {
            var crc = Crc16(reply, reply.Length - 2);
            if (reply[reply.Length - 2] != (byte)(crc & 0xFF) || reply[reply.Length - 1] != (byte)(crc >> 8))
                throw new IOException("Modbus reply with a wrong CRC.");
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            var result = new byte[a.Length + b.Length];
            a.CopyTo(result, 0);
            b.CopyTo(result, a.Length);
            return result;
        }

        /// <summary>Modbus CRC-16: polynomial 0xA001 (reflected 0x8005), start value 0xFFFF.</summary>
        private static ushort Crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        private static byte Hi(ushort value) => (byte)(value >> 8);
        private static byte Lo(ushort value) => (byte)(value & 0xFF);
    }
}

namespace NModbus.Serial
{
    /// <summary>Hands the serial port's stream to the RTU master.</summary>
    public class SerialPortAdapter
    {
        private readonly SerialPort _port;

        public SerialPortAdapter(SerialPort port)
        {
            _port = port;
        }

        public Stream Stream => _port.BaseStream;
    }
}
