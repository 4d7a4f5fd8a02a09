/*
 * Work item carried through the transmission queue to the command handler. The constructor fixes
 * the target (path, handle, address, slot, index) and the request bytes. The handler then writes
 * ReturnCode and OutParms back.
 */
using System;

namespace Landezo.DeviceCommunication
{
    public class KbusParms
    {
        public KbusParms(String path, Byte handle, UInt16 address, UInt16 slot, UInt16 index, Byte[] inParms)
        {
            UsbPath = path;
            UsbHandle = handle;
            Address = address;
            Slot = slot;
            Index = index;
            InParms = inParms;
        }

        public String UsbPath { get; private set; }
        /// <summary>
        /// Stored as UInt32, but the constructor accepts a Byte, so handles set through it range
        /// from 0 to 255.
        /// </summary>
        public UInt32 UsbHandle { get; private set; }
        public UInt16 Address { get; private set; }
        public UInt16 Slot { get; private set; }
        public UInt16 Index { get; private set; }
        public Byte[] InParms { get; private set; }
        public Boolean WriteAccess { get; set; }

        public byte[] OutParms { get; set; }
        public KbusTypes.KbusReturnCodes ReturnCode { get; set; }
        public Exception Exception { get; set; }
    }
    
}
