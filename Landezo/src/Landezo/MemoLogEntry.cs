/*
 * Plain data record for one sensor log entry, holding sensor identity fields, measurement and
 * calibration timestamps, and two float values.
 */
using System;

namespace Landezo
{
    internal class MemoLogEntry
    {
        public UInt32 SensorBaseType { get; set; }
        public DateTime Timestamp { get; set; }
        public DateTime CalTimestamp { get; set; }
        public string SensorSerialNumber { get; set; }
        public string SensorOrderCode { get; set; }
        public string SensorTag { get; set; }
        public float Value1 { get; set; }
        public float Value2 { get; set; }
    }
}
