/*
 * Holds shared enums and constants for the bus layer: return codes, link speeds, the USB vendor
 * and product IDs that Scan searches for, and the slot/index keys for COM link commands.
 */
namespace Landezo.DeviceCommunication
{
    public class KbusTypes
    {
        public enum HidInfoType
        {
            HID_UART_GET_PATH_STR = 3,
            HID_UART_GET_SERIAL_STR = 4,
            HID_UART_GET_MANUFACTURER_STR = 5,
            HID_UART_GET_PRODUCT_STR = 6
        };

        // Kbus error return codes
        public enum KbusReturnCodes
        {
            /// <summary>
            /// CommandHandler casts the native uint result straight to this enum, so a number
            /// missing from this list becomes an unnamed enum value.
            /// </summary>
            KBUS_SUCCESS = 0,
            KBUS_ERROR_DATA_TO_LARGE = 1002,
            KBUS_ERROR_BUFFER_TO_SMALL = 1005,
            KBUS_ERROR_UNKNOWN_SLOT_INDEX = 1010,
            KBUS_ERROR_FRAME_CRC_ERROR = 1011,
            KBUS_ERROR_FRAME_NO_DATA = 1012,
            KBUS_ERROR_INVALID_PARAMETER = 1014,
            KBUS_ERROR_INVALID_DEVICE = 1015,
            KBUS_ERROR_READ = 1016,
            KBUS_ERROR_WRITE = 1017,
            KBUS_ERROR_READ_FRAME_TIMEOUT = 1018
        };

        /// <summary>
        /// Same value, 15, as KbusHidFactory.KBUS_STARTUP_ADDRESS.
        /// </summary>
        public const byte KBUS_STARTUP_ADDRESS = 15;

        /// <summary>Telegram type of the link commands of a COM connection: sent to the KBUS start address.</summary>
        public enum KbusTelegramTypes : ushort
        {
            USB_ESSENTIAL = KBUS_STARTUP_ADDRESS
        }

        /// <summary>Slot/index pairs that KbusHidFactory.CommandHandler dispatches on: COM open (connect) and close (disconnect).</summary>
        public static class KbusCommands
        {
            /// <summary>
            /// Evaluate to 97 and 99. Both Slot and Index of a work item must be set to one of
            /// these for the handler to open or close a link.
            /// </summary>
            public const ushort USB_CMD_01_OPEN = KbusHidFactory.COM_CONNECT_KEY;
            public const ushort USB_CMD_03_CLOSE = KbusHidFactory.DISCONNECT_KEY;
        }

        public enum KbusSpeeds
        {
            /// <summary>
            /// The numeric values are passed directly to the dll as baud rates by TryConnect.
            /// </summary>
            LOW_SPEED = 19200,
            HIGH_SPEED = 100000
        }

        public enum Vids
        {
            /// <summary>
            /// Scan pairs these with the Pids members in a fixed table of three ID pairs.
            /// </summary>
            KNICK_VID = 0x2447,
            SILILABS_VID = 0x10C4,
            EH_VID = 0x174A
        }

        public enum Pids
        {
            KNICK_K2_PID = 0x0004,
            SILILABS_PID = 0xEA60,
            EH_PID = 0x3002
        }
    }
}
