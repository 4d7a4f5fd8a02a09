/*
 * Builds register read and write requests as raw byte frames and sends them through an
 * ITransmitter's Command call. A frame is one slave-address byte, then two bytes of register
 * address and two bytes of quantity, followed on writes by the output bytes.
 */
using System;
using System.Collections.Generic;

namespace Landezo.DeviceCommunication
{
    public static class ModbusCommandExecutor
    {
        public static byte[] Read(ITransmitter communication, byte SlaveAddress, ushort RegisterAddress,
            ushort Quantity, out bool successful)
        {
            // Returns null with successful=false when communication is null or Command gives no data
            // (a closed port).
            successful = false;
            if (communication == null)
                return null;


            var commandList = new List<byte>();
            commandList.Add(SlaveAddress);
            // BitConverter uses the machine's byte order; on a little-endian machine register
            // 0x1234 is sent as 0x34, 0x12.
            commandList.AddRange(BitConverter.GetBytes(RegisterAddress));
            commandList.AddRange(BitConverter.GetBytes(Quantity));


            byte[] result = communication.Command(commandList.ToArray(), false);

            // Success simply means Command returned a non-null array; the contents are not
            // checked.
            successful = result != null;
            return result;
        }


        public static void Write(ITransmitter communication, byte SlaveAddress, ushort RegisterAddress,
            ushort Quantity, byte[] Output, out bool successful)
        {
            successful = false;
            if (communication == null)
                return;

            var commandList = new List<byte>();
            commandList.Add(SlaveAddress);
            commandList.AddRange(BitConverter.GetBytes(RegisterAddress));
            commandList.AddRange(BitConverter.GetBytes(Quantity));
            // A null Output makes AddRange throw ArgumentNullException.
            commandList.AddRange(Output);

            // The reply is discarded, so successful becomes true whenever communication is
            // non-null and Command does not throw.
            communication.Command(commandList.ToArray(), false);
            successful = true;
        }
    }

    class ModbusParms
    {
        public byte[] InParms { get; set; }
        public byte[] OutParms { get; set; }
        public byte SlaveAddress { get; set; }
        public ushort RegisterAddress { get; set; }
        public ushort Quantity { get; set; }

        public bool Successful { get; set; }
    }

    public class CommandException : Exception
    {
        public CommandException(string message) : base(message) { }
    }
}
