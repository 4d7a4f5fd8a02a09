/*
 * Wraps the native kbus.dll through P/Invoke and uses it to find USB HID converters and to run
 * queued bus commands. Scan searches for three fixed vendor/product ID pairs and keeps a static
 * dictionary keyed by device path: it adds newly seen paths and drops paths that are no longer
 * found. CommandHandler processes one KbusParms work item from a transmission queue. Slot/index
 * pairs that equal the connect or disconnect keys open or close a link; any other pair is sent as
 * a device command with up to seven attempts, and the outcome is written back into the work item.
 * The static state here (a ten-slot handle table, the dll-initialized flag and the device
 * dictionary) is shared by every caller. InitKbus runs before the first device search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Landezo.DeviceCommunication
{
    internal class KbusHidFactory
    {
        //from "kbus_comm.h":

        public const uint KBUS_DEVICE_COMMUNICATION_TYPE_COM = 1;
        /// <summary>
        /// TryConnect opens USB paths with the SLAB type, and the COM connect branch uses the COM
        /// type; the handler in this class passes no other type to Kbus_u32Open.
        /// </summary>
        public const uint KBUS_DEVICE_COMMUNICATION_TYPE_SLAB = 2;
        public const uint KBUS_DEVICE_COMMUNICATION_TYPE_HID = 3;
        public const uint KBUS_DEVICE_COMMUNICATION_TYPE_I2C = 4;

        /// <summary>
        /// Bus address used for the probe reads in TryConnect and for the speed-change commands
        /// during USB connect.
        /// </summary>
        public const byte KBUS_STARTUP_ADDRESS = 15;

        /// <summary>
        /// CommandHandler builds the same 0 (read) / 1 (write) value from WriteAccess, and it can
        /// replace that value with 0x35 when no data is to be sent.
        /// </summary>
        public const UInt16 KBUS_ACCESS_READ = 0;
        public const UInt16 KBUS_ACCESS_WRITE = 1;

        /// <summary>
        /// Kbus_u32Open returns this value on failure and TryConnect reuses it. The connect
        /// branches compare the final handle against it to choose the ReturnCode.
        /// </summary>
        public const uint DEVICE_HANDLE_INVALID = 0xffffffff;

        /// <summary>
        /// A work item is treated as link control only when both Slot and Index equal the same key.
        /// For example, slot 98 with index 98 is a USB connect, while slot 98 with index 99 is sent
        /// to the device as an ordinary command.
        /// </summary>
        public const int COM_CONNECT_KEY = 97;
        public const int CONNECT_KEY = 98;
        public const int DISCONNECT_KEY = 99;

        /// <summary>
        /// One flag per slot. GetNextUsbHandle claims the lowest free index and FreeUsedHandle
        /// clears it, so at most ten slots can be taken at once.
        /// </summary>
        private static readonly Boolean[] UsedHandles = new Boolean[10];
        /// <summary>
        /// Set by InitKbus so that the version trace and the logging switch-off happen only once
        /// per process.
        /// </summary>
        private static Boolean _dllInitialized;

        /// <summary>
        /// Struct for holding USB HID properties. Same struct as "UART_HID_OBJ" in kbus_hid.h
        /// </summary>
        public struct HidIdentification
        {
            public UInt16 Vid;      // Vendor ID
            public UInt16 Pid;      // Product ID

            /// <summary>
            /// Each string is marshalled as an inline 128-character buffer, so the field order and
            /// sizes must match the native structure that the device search fills.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String DevicePath; // Device Path

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String Manufacturer; // HID Manufacturer string

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String Product; // HID Product string

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String SerialNumber; // HID Serial String
        }

        //c# wrappe for kbus_hid dll methods.
        //see kbus_hid.h for descriptions and return values.
        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Kbus_EnableLogging(Byte enabled);

        /// <summary>
        /// The native side writes into the caller's StringBuilder; both callers in this class give
        /// it a capacity of 100.
        /// </summary>
        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Kbus_DllVersion(StringBuilder version);

        /// <summary>
        /// Fills the passed array in place and returns how many entries are valid. Scan passes a
        /// 100-element array and reads only the first count entries.
        /// </summary>
        [DllImport("kbus.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt16 Kbus_u16FindHidDevices(UInt16 vid, UInt16 pid, [Out][In] HidIdentification[] hidIdentification);

        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Kbus_u32Open(String devicePath, uint comType);

        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt16 Temp(uint handle);

        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Kbus_Close(uint handle);

        /// <summary>
        /// The timeout is in milliseconds: USB connects set 2000 and COM connects set 500.
        /// </summary>
        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Kbus_u32SetKbusTimeout(uint handle, UInt16 timeOutMs);

        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Kbus_u32SetBaudrate(uint handle, uint baudrate);

        /// <summary>
        /// The callers pass the request bytes as dataIn with its length, a response buffer as
        /// dataOut, and a two-byte dataOutReceived whose first byte CommandHandler reads as the
        /// response length. The uint result is read as a KbusReturnCodes value.
        /// </summary>
        [DllImport("kbus.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint Kbus_u32Command(uint deviceHandle, UInt16 address, UInt16 slot, UInt16 index, UInt16 u8Access, [MarshalAs(UnmanagedType.LPArray)] byte[] dataIn, UInt16 u16DataInLength, [MarshalAs(UnmanagedType.LPArray)] byte[] dataOut, UInt16 u16DataOutLength, [MarshalAs(UnmanagedType.LPArray)] byte[] dataOutReceived);

        /// <summary>
        /// Calls into the dll on every get and does not go through InitKbus.
        /// </summary>
        public static string KbusDllVersion
        {
            get {

                StringBuilder kbusVersion = new StringBuilder(100);
                Kbus_DllVersion(kbusVersion);
                return kbusVersion.ToString();
            }
        }

        /// <summary>
        /// Linear search for the first unused slot. With flags [true, true, false, …] it marks
        /// index 2 and returns 2. When all ten slots are taken it logs an error and returns 255,
        /// which is not a valid index into the table, so callers must check for it.
        /// </summary>
        internal static byte GetNextUsbHandle()
        {
            
            for (byte i = 0; i < UsedHandles.Length; i++)
            {
                if (!UsedHandles[i])
                {
                    UsedHandles[i] = true;
                    Trace.TraceInformation("Alloc Handle: " + i);
                    return i;
                }
            }

            Trace.TraceError(string.Format("Maximum of {0} Kbus handles exceeded.",UsedHandles.Length));
            return 255;
        }

        /// <summary>
        /// Indexes the table directly, so a handle of 10 or more throws IndexOutOfRangeException.
        /// </summary>
        internal static void FreeUsedHandle(uint handle)
        {
            UsedHandles[handle] = false;
            Trace.TraceInformation("Free Handle: " + handle);
        }

        /// <summary>
        /// Scan returns this same instance on every call, so holders of the returned dictionary see
        /// later additions and removals. An entry is created once per path and kept for as long as
        /// later scans still find that path.
        /// </summary>
        private static readonly Dictionary<String, HidConnectionInfo> CommonList = new Dictionary<String, HidConnectionInfo>();

        /// <summary>
        /// The flag is set before the native calls, so if they throw, initialization is not
        /// attempted again.
        /// </summary>
        internal static void InitKbus()
        {
            if (_dllInitialized) return;

            _dllInitialized = true;
            var kbusVersion = new StringBuilder(100);
            Kbus_DllVersion(kbusVersion);
            Trace.TraceInformation("kbus.dll initilized, version: " + kbusVersion);
            Kbus_EnableLogging(0);
        }

        ///Vendor and Product IDs used by device communication: In the order 
        ///SLAB, KBUS-K2, Entwicklungshaus 
        private static readonly UInt16[][] DeviceIds = new UInt16[][]
        {
            new UInt16[]{(UInt16)KbusTypes.Vids.SILILABS_VID, (UInt16)KbusTypes.Pids.SILILABS_PID},
            new UInt16[]{(UInt16)KbusTypes.Vids.KNICK_VID, (UInt16)KbusTypes.Pids.KNICK_K2_PID},
            new UInt16[]{(UInt16)KbusTypes.Vids.EH_VID, (UInt16)KbusTypes.Pids.EH_PID}
        };

        /// <summary>
        /// Scans for Kbus.Dll compatible USB HID R232 Converters
        /// </summary>
        /// <returns>Dictionary with string (HIDPath) and HIDConnectionInfo</returns>
        public static Dictionary<string, HidConnectionInfo> Scan() 
        {
            // Makes sure the dll has been initialized before the first native device search.
            InitKbus();

            try
            {
                // Collects every path found in this scan; it is used afterwards to prune entries
                // that have disappeared.
                var list = new List<String>();

                foreach (UInt16[] ids in DeviceIds)
                {
                    var informations = new HidIdentification[100];

                    UInt16 dCount = Kbus_u16FindHidDevices(ids[0], ids[1], informations);
                    if (dCount == 0)
                    {
                        continue;
                    }

                    for (int i = 0; i < dCount; i++)
                    {
                        var hidIdentification = informations[i];

                        list.Add(hidIdentification.DevicePath);

                        // A path that is already known keeps its existing HidConnectionInfo, so
                        // only newly found paths get a new entry and a trace line.
                        if (CommonList.ContainsKey(hidIdentification.DevicePath)) continue;
                        // Dictionary holds no key 
                        CommonList.Add(hidIdentification.DevicePath, new HidConnectionInfo(hidIdentification));
                        Trace.TraceInformation("HID-Device added: HID-Product '" + hidIdentification.Product + "', HID-Serial '" + hidIdentification.SerialNumber + "'");
                    }
                }

                //remove dead devices.
                foreach (var key in new List<String>(CommonList.Keys))
                {
                    // Iterates over a copy of the keys, because removing from the dictionary while
                    // enumerating Keys would throw. For example, with {A, B} already stored and
                    // {A, C} found this scan, C is added, B is removed, and the result is {A, C}.
                    if (!list.Contains(key)) CommonList.Remove(key);
                }

            }
            catch (InvalidOperationException exception)
            {
                // Only InvalidOperationException is caught, and anything added or removed before
                // it was thrown stays in the dictionary. Any other exception propagates to the
                // caller.
                Trace.TraceWarning(exception.Message);
            }
            return CommonList;
        }

        /// <summary>
        /// When true, a command that returns KBUS_ERROR_INVALID_DEVICE closes the native handle and
        /// frees its slot.
        /// </summary>
        public static bool DisconnectOnError = true;

        /// <summary>
        /// Execute Kbus Command, implementation for DataEventArgs using KBUS Library p/invoke functions
        /// </summary>
        /// <param name="sender">unused</param>
        /// <param name="eventArgs"></param>
        public static void CommandHandler(Object sender, TransmissionQueueEventArgs<KbusParms> eventArgs)
        {
            //kbus_handle.
            UInt32 thisHandle = eventArgs.Work.UsbHandle;
            //path
            String thisPath = eventArgs.Work.UsbPath;
            //command stuff..
            UInt16 thisAddress = eventArgs.Work.Address;
            UInt16 thisSlot = eventArgs.Work.Slot;
            UInt16 thisIndex = eventArgs.Work.Index;
            Byte[] thisInParms = eventArgs.Work.InParms;
            // Maps WriteAccess to the same 1/0 values as KBUS_ACCESS_WRITE and KBUS_ACCESS_READ.
            Byte thisAccess = eventArgs.Work.WriteAccess ? (Byte)1 : (Byte)0;

            Boolean noDataSend = false;

            // The 500-byte outputBuffer carries the request bytes and inputBuffer receives the
            // reply. readLength receives the reply length, and only its first byte is read later.
            var outputBuffer = new Byte[500];
            UInt16 outputLength = 0;
            var inputBuffer = new Byte[500];
            var readLength = new Byte[sizeof(UInt16)];
            

            // Preset to success so that branches which return without setting it, such as
            // disconnect, report success.
            eventArgs.Work.ReturnCode = KbusTypes.KbusReturnCodes.KBUS_SUCCESS;

            // Closes the native handle and clears its slot without checking any result.
            if (thisSlot == DISCONNECT_KEY && thisIndex == DISCONNECT_KEY)
            {
                //disconnect.
                Trace.WriteLine("disconnect from handle " + thisHandle + ", path: " + thisPath + ", Thread: " + Thread.CurrentThread.ManagedThreadId);

                Kbus_Close(thisHandle);
                FreeUsedHandle(thisHandle);
                return;
            }

            if (thisSlot == CONNECT_KEY && thisIndex == CONNECT_KEY)
            {
                //connect.
                Trace.WriteLine("connect to path " + thisPath + ", Thread: " + Thread.CurrentThread.ManagedThreadId);

                // The link is first opened at LOW_SPEED (19200). If that works, the device is sent
                // a write to slot 1 / index 200 holding the HIGH_SPEED value, and the value is
                // then read back.
                thisHandle = TryConnect(thisPath,KbusTypes.KbusSpeeds.LOW_SPEED);

                if(thisHandle != DEVICE_HANDLE_INVALID)
                {
                    Trace.WriteLine("Trying Upshift to high-speed");

                    // GetBytes of the int 100000 yields 4 bytes. This replaces the 500-byte
                    // buffer, so the Clear and ToInt32 that follow work on those 4 bytes.
                    outputBuffer = BitConverter.GetBytes(100000);
                    var ret = Kbus_u32Command(thisHandle, KBUS_STARTUP_ADDRESS, 1, 200, 1, outputBuffer, (ushort)outputBuffer.Length, inputBuffer, (ushort)inputBuffer.Length, readLength);

                    Array.Clear(outputBuffer,0,outputBuffer.Length);
                    ret = Kbus_u32Command(thisHandle, KBUS_STARTUP_ADDRESS, 1, 200, 0, outputBuffer, 0, inputBuffer, (ushort)inputBuffer.Length, readLength);
                    Int32 validValue = BitConverter.ToInt32(outputBuffer, 0);
                    // A positive read-back value, or result 1010 (KBUS_ERROR_UNKNOWN_SLOT_INDEX),
                    // keeps the low-speed handle, with a trace only when the value is not 100000.
                    // Any other outcome closes the handle and reconnects at HIGH_SPEED.
                    if (validValue > 0 || ret == 1010)
                    {
                        if (validValue != 100000)
                        {
                            //error, use lowspeed.
                            Trace.WriteLine("Upshift impossible, keeping low-speed.");
                        }
                    }
                    else
                    {
                        Trace.WriteLine("Upshift completed.");
                        Kbus_Close(thisHandle);
                        thisHandle = TryConnect(thisPath, KbusTypes.KbusSpeeds.HIGH_SPEED);
                    }
                }
                else
                {
                    // If the low-speed probe fails entirely, a direct high-speed connect is tried
                    // instead.
                    thisHandle = TryConnect(thisPath, KbusTypes.KbusSpeeds.HIGH_SPEED);
                }

                // The result depends only on the last connect attempt, and the 2000 ms timeout is
                // set only when that attempt produced a handle.
                eventArgs.Work.ReturnCode = thisHandle != DEVICE_HANDLE_INVALID ? KbusTypes.KbusReturnCodes.KBUS_SUCCESS : KbusTypes.KbusReturnCodes.KBUS_ERROR_INVALID_DEVICE;
                if(eventArgs.Work.ReturnCode == KbusTypes.KbusReturnCodes.KBUS_SUCCESS) Kbus_u32SetKbusTimeout(thisHandle, 2000);
                
                return;
            }

            // COM link: opened with the COM type, then set to 19200 baud and a 500 ms timeout only
            // if the open succeeded.
            if (thisSlot == COM_CONNECT_KEY && thisIndex == COM_CONNECT_KEY)
            {
                //connect.
                Trace.WriteLine("connect to handle " + thisHandle + ", path: " + thisPath + ", Thread: " + Thread.CurrentThread.ManagedThreadId);
                thisHandle = Kbus_u32Open(thisPath, KBUS_DEVICE_COMMUNICATION_TYPE_COM);
                eventArgs.Work.ReturnCode = thisHandle != DEVICE_HANDLE_INVALID ? KbusTypes.KbusReturnCodes.KBUS_SUCCESS : KbusTypes.KbusReturnCodes.KBUS_ERROR_INVALID_DEVICE;
                if(eventArgs.Work.ReturnCode == KbusTypes.KbusReturnCodes.KBUS_SUCCESS)
                {
                    Kbus_u32SetBaudrate(thisHandle, 19200);
                    Kbus_u32SetKbusTimeout(thisHandle, 500);
                }
                return;
            }

            // InParms must not be null here; an empty array sends no request bytes and leaves the
            // access value unchanged.
            outputLength = (Byte)thisInParms.Length;

            if (outputLength > 0)
            {
                //Build OutputBuffer.
                for (var i = 0; i < outputLength; i++) outputBuffer[i] = thisInParms[i];

                //Check if WriteAccess is need
                if ((thisSlot == 1 && thisIndex == 0xD3) //set date
                    || (thisSlot == 1 && thisIndex == 0x0B) //set rtc
                    || (thisSlot == 1 && thisIndex == 0x6A) // set contact
                    || (thisSlot == 1 && thisIndex == 0x6B)) // set contact2: KBUS 2.1.8: Slot/Index added
                {
                    // For these four slot-1 commands, a second parameter byte of zero marks the
                    // request as carrying no data, so InParms needs at least two bytes. For
                    // example, {0x05, 0x00} at slot 1 / index 0x0B sets noDataSend, while {0x05,
                    // 0x01} does not.
                    var i = thisInParms[1] != 0 ? 0 : 1;
                    noDataSend = i != 0;
                }

                // Slot 0xF0 / index 0x58 is always treated as a no-data request whenever it
                // carries parameter bytes.
                if (thisSlot == 0xF0 && thisIndex == 0x58) noDataSend = true;

                // The access value is replaced only on the no-data path; otherwise the 0/1 value
                // from WriteAccess stays.
                thisAccess = noDataSend ? (byte)0x35 : thisAccess;
                
            }


            //Do command.
            UInt32 errorCode = (UInt32) KbusTypes.KbusReturnCodes.KBUS_SUCCESS;
            // Up to seven attempts: the loop stops at the first success and sleeps 200 ms after
            // each failed call that did not throw. A thrown exception is logged and counts as an
            // attempt without a sleep, and errorCode keeps the result of the last call that
            // returned.
            var cmdTries = 0;
            while (cmdTries < 7)
            {
                try
                {
                    if (cmdTries > 0) Trace.WriteLine("Retrying (" + cmdTries + ") slot: " + thisSlot + ", index: " + thisIndex);

                    errorCode = Kbus_u32Command(thisHandle, thisAddress, thisSlot, thisIndex, thisAccess,
                        outputBuffer, outputLength, inputBuffer, (UInt16)inputBuffer.Length, readLength);
                    if (errorCode == (UInt32)KbusTypes.KbusReturnCodes.KBUS_SUCCESS)
                    {
                        break;
                    }
                    Thread.Sleep(200);
                }
                catch (Exception exception)
                {
                    Trace.TraceError(exception.GetType() + ":" + exception.Message);
                    eventArgs.Work.OutParms = new byte[] {0xFF,0x00,0xFF};
                }
                cmdTries++;
            }

            // OutParms is reset to an empty array, so failures and successful replies without data
            // both give an empty array rather than null.
            eventArgs.Work.ReturnCode = (KbusTypes.KbusReturnCodes) errorCode;
            eventArgs.Work.OutParms = new byte[0];

            if (errorCode == 0)
            {
                //errorCode = 0 --> success
                //Get OutPut length
                Byte thisReceivedLength = readLength[0];
                
                // Only the first byte of readLength is used, so a successful reply reporting
                // length 0 returns with empty OutParms.
                if (thisReceivedLength <= 0)
                {
                    if (readLength[0] > 0)
                        thisReceivedLength = readLength[0];
                    else
                        return; // no data parameters to copy
                }

                // Copies exactly the reported number of bytes from the front of the reply buffer
                // into a right-sized array.
                var response = new Byte[thisReceivedLength];
                for (var i = 0; i < thisReceivedLength; i++) response[i] = inputBuffer[i];

                eventArgs.Work.OutParms = response;
            }
            else
            {
                //errorCode != 0

                //Logging

                Trace.TraceError(String.Format("kbus_command (handle={3}, address={4}, slot={0}, index={1}) returned error: {2}.", 
                    thisSlot, 
                    thisIndex, 
                    (KbusTypes.KbusReturnCodes)errorCode, 
                    thisHandle, 
                    thisAddress));

                // Only KBUS_ERROR_INVALID_DEVICE can trigger the disconnect; every other error is
                // only logged.
                if (errorCode == (uint) KbusTypes.KbusReturnCodes.KBUS_ERROR_INVALID_DEVICE)
                {
                    //device error
                    if (DisconnectOnError)
                    {
                        Kbus_Close(thisHandle);
                        FreeUsedHandle(thisHandle);
                        Trace.WriteLine("device disconnected because of command error.");
                    }
                }
            }

        }

        /// <summary>
        /// Queue exceptions are only traced; nothing is written back to a work item here.
        /// </summary>
        public static void CommandExceptionHandler(Object sender, TransmissionQueueExceptionEventArgs args)
        {
            Trace.TraceError("Exception during CommandExecution (Queue): " + args.Exception.Message);
        }

        /// <summary>
        /// Opens the path with the SLAB type and sets the baud rate to the enum's numeric value
        /// (19200 or 100000). It then probes with a read at slot 0xF0 / index 0 and, if that fails,
        /// at slot 1 / index 0. It returns the open handle when a probe succeeds; otherwise it
        /// closes the handle and returns DEVICE_HANDLE_INVALID. Exceptions are logged and also give
        /// DEVICE_HANDLE_INVALID.
        /// </summary>
        public static UInt32 TryConnect(String path, KbusTypes.KbusSpeeds speed)
        {
            try
            {
                Trace.WriteLine(string.Format("USB TryConnect - path:{0}, speed: {1}.",path,speed));

                var handle = Kbus_u32Open(path, KBUS_DEVICE_COMMUNICATION_TYPE_SLAB);

                if (handle == DEVICE_HANDLE_INVALID)
                {
                    Trace.TraceError("Kbus open failed.");
                    return DEVICE_HANDLE_INVALID;
                }

                Kbus_u32SetBaudrate(handle, (uint)speed);

                //try to read "version string" from Kbus-Device.
                UInt16 slot = 0x00;
                UInt16 index = 0x00;
                UInt16 access = 0x00;

                UInt16 wlen = 0x00;
                var outputBuffer = new Byte[500];
                byte[] inputBuffer = new byte[500];
                var readLength = new Byte[sizeof(UInt16)];
                var ret = (UInt32) KbusTypes.KbusReturnCodes.KBUS_SUCCESS;
                
                slot = 0xF0;
                index = 0;
                // Both probes send zero request bytes (wlen 0) to the startup address with read
                // access.
                ret = Kbus_u32Command(handle, KBUS_STARTUP_ADDRESS, slot, index, access, outputBuffer, wlen, inputBuffer, (ushort)inputBuffer.Length, readLength);

                if (ret != (uint) KbusTypes.KbusReturnCodes.KBUS_SUCCESS)
                {
                    slot = 0x01;
                    index = 0x00;
                    ret = Kbus_u32Command(handle, KBUS_STARTUP_ADDRESS, slot, index, access, outputBuffer, wlen, inputBuffer, (ushort)inputBuffer.Length, readLength);
                }

                if (ret == (uint) KbusTypes.KbusReturnCodes.KBUS_SUCCESS)
                {
                    Trace.WriteLine("USB TryConnect: success.");
                    return handle;
                }
                
                Trace.WriteLine("USB TryConnect: failed.");
                // The handle is closed on a failed probe so the caller only ever receives a
                // working handle or the invalid value.
                Kbus_Close(handle);
                return DEVICE_HANDLE_INVALID;


            }
            catch (Exception exception)
            {
                Trace.TraceError(exception.GetType() + ":" + exception.Message + "\n" + exception.StackTrace);
            }

            return DEVICE_HANDLE_INVALID;
        }
    }
}
