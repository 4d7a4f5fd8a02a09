using System.Runtime.InteropServices;

namespace Landezo.Types
{
    /// <summary>
    /// Codes and update info of the native firmware flasher KBusFlasher.dll. Its functions return 0
    /// on success (40 is tolerated after loading a hex file); the status values are those that
    /// KBF_GetUpdateStatus reports. The update info block handed to KBF_SetUpdateInfo names the
    /// device family and the flashing baud rate that FirmwareUpgradeModel uses.
    /// </summary>
    public static class KBusFlasherTypes
    {
        public enum ReturnCode
        {
            KBF_OK = 0,
            KBF_HEX_FILE_WARNING = 40,
            KBF_DEVICE_ACCESS_ERROR = 100,
            KBF_STATUS_START_TIMER = 200,
            KBF_STATUS_FLASH_CRC = 201,
            KBF_STATUS_FLASH_ERASE = 202,
            KBF_STATUS_FLASH_WRITE = 203,
            KBF_STATUS_RESET_TRANSMITTER = 204
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct UpdateInfo
        {
            public int DeviceFamily;
            public int Baudrate;
        }

        public static UpdateInfo UpdateInfo907 = new UpdateInfo { DeviceFamily = 907, Baudrate = 100000 };
        public static UpdateInfo UpdateInfo904 = new UpdateInfo { DeviceFamily = 904, Baudrate = 19200 };

        public static byte[] UpdateInfoToBytes(UpdateInfo info)
        {
            var bytes = new byte[Marshal.SizeOf(typeof(UpdateInfo))];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(info, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }
    }
}
