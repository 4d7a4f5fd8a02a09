/*
 * Connection stages with explicit integer values, so casts to and from int stay fixed even if
 * members are reordered.
 */
namespace Landezo.Devices
{
    public enum DeviceConnectionState: int
    {
        IDLE = 0,
        DISCOVERED = 1,
        FOUND_DEVICES = 2,
        CONNECTING = 3,
        FAILED = 4,
        UNSUPPORTED = 5,
        CONNECTED = 6,
        DISCONNECTED = 7,
        CHANGED = 8
    }
}
