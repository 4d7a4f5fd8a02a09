/*
 * Holds a sensor's order and serial codes as settable strings.
 */
namespace Landezo
{
    public class SensorInfo
    {
        public string OrderCode { get; set; }

        public string SerialCode { get; set; }
    }
}
