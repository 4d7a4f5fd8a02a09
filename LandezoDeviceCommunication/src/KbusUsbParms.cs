using System;

namespace Landezo.DeviceCommunication
{
    /// <summary>
    /// Internal class that holds required information to upload data to Kbus instance of First KbusUsb class that handles COM service
    /// </summary>
    internal class KbusUsbParms
    {
        /// <summary>
        /// USB path (used only for USB Specific arguments)
        /// </summary>
        private string usbPath;
        /// <summary>
        /// Handle assigned to specific USB configuration (used only for USB Specific arguments)
        /// </summary>
        private byte usbHandle;
        /// <summary>
        /// ARRAY OF 128 BYTES - input data (header at command plus data)
        /// </summary>
        private byte[] inParms;
        /// <summary>
        /// =0 to do reading
        ///=1 to do writing
        /// </summary>
        private bool writeAccess;
        /// <summary>
        /// Used to return data after Reading (Array of 128 bytes)
        /// </summary>
        private byte[] outParms;
        /// <summary>
        /// Result of reading or writing operation
        /// </summary>
        private KbusTypes.KbusReturnCodes returnCode;

        /// <summary>
        /// Ctor - initializes
        /// </summary>
        public KbusUsbParms(string path, byte handle, byte[] inParms) 
        {
            // The constructor stores the path, handle and input array without any null or length
            // check; a caller passing an array shorter than 128 bytes is not rejected here.
            this.UsbPath = path;
            this.UsbHandle = handle;
            // The array reference is kept as given, so later changes by the caller to that array
            // are seen through InParms.
            this.InParms = inParms;
        }

        /// <summary>
        /// USB path (used only for USB Specific arguments)
        /// </summary>
        public string UsbPath
        {
            get { return this.usbPath; }
            private set { this.usbPath = value; }
        }
        /// <summary>
        /// Handle assigned to specific USB configuration (used only for USB Specific arguments)
        /// </summary>
        public byte UsbHandle
        {
            get { return this.usbHandle; }
            private set { this.usbHandle = value; }
        }
        /// <summary>
        /// ARRAY OF 128 BYTES - input data (header at command plus data)
        /// </summary>
        public byte[] InParms
        {
            get { return this.inParms; }
            // Path, handle and input data are fixed once constructed; only the direction, output
            // and result stay writable.
            private set { this.inParms = value; }
        }
        /// <summary>
        /// =0 to do reading
        ///=1 to do writing
        /// </summary>
        public bool WriteAccess
        {
            get { return this.writeAccess; }
            // WriteAccess defaults to false, so a new instance is a read request until set
            // otherwise.
            set { this.writeAccess = value; }
        }
        /// <summary>
        /// Used to return data after Reading (Array of 128 bytes)
        /// </summary>
        public byte[] OutParms
        {
            get { return this.outParms; }
            // OutParms stays null until assigned after a read.
            set { this.outParms = value; }
        }
        /// <summary>
        /// Result of reading or writing operation
        /// </summary>
        public KbusTypes.KbusReturnCodes ReturnCode
        {
            get { return this.returnCode; }
            // ReturnCode holds the enum's default value until the operation sets it.
            set { this.returnCode = value; }
        }
    }
}
