/*
 * Holds a decoded command reply as named byte slices and converts each slice on demand into
 * numbers, strings, versions, arrays, device error fields or a timestamp. Every converter fetches
 * its bytes through GetValue, so a name that is not present is logged and read as a single zero
 * byte, which the integer converters turn into 0. GetValueAs picks a converter from a requested
 * Type, letting callers drive decoding from type information. Multi-byte values are read with
 * BitConverter, so byte order follows the machine, which is little-endian on the usual platforms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Landezo.DeviceCommunication
{
    public class KbusCommandResult : Dictionary<string, byte[]>
    {
        public KbusCommandResult(bool isErrorResult, string commandName)
        {
            IsErrorResult = isErrorResult;
            CommandName = commandName;
        }

        public bool IsErrorResult { get; set; }
        public string CommandName { get; private set; }

        /// <summary>
        /// Set by BuildKbusCommandResult to the full reply; stays null on the error result made for
        /// a null reply.
        /// </summary>
        public byte[] RawData { get; internal set; }


        /// <summary>
        /// A key that is not present is logged and returns a single zero byte, never null, so the
        /// converters below always get some data.
        /// </summary>
        public byte[] GetValue(string key)
        {
            byte[] value;
            if (TryGetValue(key, out value))
                return value;


            Trace.TraceError(string.Format("Command '{0}': no value for argument: '{1}'", CommandName, key));

            return new byte[]{0};
        }


        /// <summary>
        /// Array types are matched exactly first; other types are matched by their simple name, so
        /// passing ASCIIEncoding or UTF8Encoding selects that string decoding. Any other type
        /// returns the raw bytes.
        /// </summary>
        public object GetValueAs(string key, Type type)
        {
            if (type == typeof (double[][]))
                return GetValueAsBufferSetArray(key);

            if (type == typeof (ushort[]))
                return GetValueAsArray(key);

            if (type == typeof (float[]))
                return GetValueAsFloatArray(key);

            switch (type.Name)
            {
                case "Single":
                    return GetValueAsFloat(key);

                case "String":
                case "ASCIIEncoding":
                    return GetValueAsAscii(key);

                case "UTF8Encoding":
                    return GetValueAsUtf8(key);

                case "Int32":
                    return GetValueAsInt32(key);

                case "UInt32":
                    return GetValueAsUInt32(key);

                case "UInt16":
                    return GetValueAsUInt16(key);

                case "DateTime":
                    return GetValueAsDateTime(key);
            }


            return GetValue(key);
        }


        public bool GetValueAsBool(string key)
        {
            var intVal = GetValueAsInt32(key);
            // Any nonzero value, including a negative one, gives true.
            return (intVal == 0 ? 0 : 1) != 0;
        }


        public int GetValueAsInt32(string key)
        {
            byte[] rawData = GetValue(key);

            // The length decides the conversion. One byte is zero-extended (0xFF gives 255), and
            // two bytes are sign-extended as Int16 ({0xFF, 0xFF} gives -1). Three bytes are
            // zero-extended ({0xFF, 0xFF, 0xFF} gives 16777215), and four bytes are read whole;
            // any other length gives 0.
            if (rawData.Length == 1)
                return Convert.ToInt32(BitConverter.ToInt16(new[] {rawData[0], (byte)0}, 0));

            if (rawData.Length == 2)
                return Convert.ToInt32(BitConverter.ToInt16(rawData, 0));

            if (rawData.Length == 3)
                return BitConverter.ToInt32(new[] {rawData[0], rawData[1], rawData[2], (byte)0}, 0);

            if (rawData.Length == 4)
                return BitConverter.ToInt32(rawData, 0);
            
            return 0;
        }


        public uint GetValueAsUInt32(string key)
        {
            byte[] rawData = GetValue(key);

            // Uses the same lengths as GetValueAsInt32, but every case is unsigned, so {0xFF,
            // 0xFF} gives 65535.
            if (rawData.Length == 1)
                return Convert.ToUInt32(BitConverter.ToUInt16(new[] {rawData[0], (byte)0}, 0));

            if (rawData.Length == 2)
                return Convert.ToUInt32(BitConverter.ToUInt16(rawData, 0));


            if (rawData.Length == 3)
                return BitConverter.ToUInt32(new[] {rawData[0], rawData[1], rawData[2], (byte)0}, 0);

            if (rawData.Length == 4)
                return BitConverter.ToUInt32(rawData, 0);
            
            return 0;
        }

        public ushort GetValueAsUInt16(string key)
        {
            byte[] rawData = GetValue(key);

            if (rawData.Length == 1)
                return Convert.ToUInt16(BitConverter.ToUInt16(new[] {rawData[0], (byte)0}, 0));

            if (rawData.Length == 2)
                return Convert.ToUInt16(BitConverter.ToUInt16(rawData, 0));

            // Three- and four-byte values keep only their first two bytes: with little-endian
            // BitConverter, {0x34, 0x12, 0xFF, 0xFF} gives 0x1234 = 4660.
            if (rawData.Length == 3)
                return BitConverter.ToUInt16(new[] {rawData[0], rawData[1], (byte)0, (byte)0}, 0);

            if (rawData.Length == 4)
                return BitConverter.ToUInt16(new byte[] {rawData[0], rawData[1], (byte)0, (byte)0}, 0);

            return 0;
        }

        public float GetValueAsFloat(string key)
        {
            byte[] rawData = GetValue(key);
            // Only an exact 4-byte value is decoded; a key that is not present, or any other
            // length, gives NaN.
            if (rawData.Length == 4)
                return BitConverter.ToSingle(rawData, 0);

            return float.NaN;
        }

        public uint GetValueAsVersionNumber(string key)
        {
            // 1.3.0 -> 10300
            var strVersion = GetValueAsVersion(key);

            if (strVersion == null) return 0;

            uint calculate = 0;
            uint order     = 10000;
            // The weights are 10000, 100, 1 and then 0, so a fourth part adds nothing: "2.15.7"
            // gives 20000 + 1500 + 7 = 21507. Any non-numeric part makes the whole result 0.
            foreach (var element in strVersion.Split('.'))
            {
                uint num;
                if (!UInt32.TryParse(element, out num))
                    return 0;

                calculate += order*num;
                order /= 100;
            }

            return calculate;
        }

        public string GetValueAsVersion(string key)
        {
            byte[] rawData = GetValue(key);
            var strVersion = new UTF8Encoding().GetString(rawData);

            // A single byte is shown as its decimal value, so {7} gives "7".
            if (rawData.Length == 1)
                return rawData[0].ToString();
            
            // Only six-character strings are reshaped; anything else is returned as decoded.
            if (strVersion.Length != 6)
                return strVersion;

            // Traced for "010300": adding dots gives ".01.03.00", replacing ".0" with "." gives
            // ".1.3.0", and dropping the leading dot gives "1.3.0".
            strVersion = strVersion.Insert(0, ".");
            strVersion = strVersion.Insert(3, ".");
            strVersion = strVersion.Insert(6, ".");
            strVersion = strVersion.Replace(".0", ".");
            strVersion = strVersion.Substring(1);

            return strVersion;
        }


        /// <summary>
        /// Always 5 rows of up to 21 signed 16-bit values divided by 1000: {0xE8,0x03} gives 1.0. A
        /// row stops at 0xFFFF or the end of data. At 0xFFFF the index does not move, so
        /// every later row is empty.
        /// </summary>
        public double[][] GetValueAsBufferSetArray(string key)
        {
            byte[] rawData = GetValue(key);

            var rows = new List<double[]>();

            int dataIndex = 0;
            for (var j = 0; j < 5; j++)
            {
                var row = new List<double>();

                for (var i = 0; i < 21; i++)
                {
                    // A value needs two bytes, so an odd trailing byte is ignored.
                    if (dataIndex + 1 >= rawData.Length) break;

                    var raw = new[] {rawData[dataIndex], rawData[dataIndex + 1]};
                    if (raw[0] == 0xFF && raw[1] == 0xFF) break; // invalid result (end mark 0xFFFF; a value such as 9.215 has a low byte 0xFF)

                    short signedShort = BitConverter.ToInt16(raw, 0);
                    // The sign is kept through two's complement: {0x18, 0xFC} is -1000 and gives
                    // -1.0.
                    var result = ((double) signedShort/1000.0);
                    row.Add(result);
                    // The index runs on across rows, so after a full first row of 21 values the
                    // second row starts at byte 42.
                    dataIndex += 2;
                }

                rows.Add(row.ToArray());
            }


            return rows.ToArray();
        }

        public ushort[] GetValueAsArray(string key)
        {
            var rawData = GetValue(key);

            var values = new List<ushort>();
            // Integer division drops an odd trailing byte, so 5 bytes give two values.
            for (var i = 0; i < rawData.Length/2; i++)
            {
                var val = BitConverter.ToUInt16(rawData, i*2);
                values.Add(val);
            }

            return values.ToArray();
        }


        public float[] GetValueAsFloatArray(string key)
        {
            var rawData = GetValue(key);

            var values = new List<float>();
            // Only whole 4-byte groups are read, so 10 bytes give two floats.
            for (var i = 0; i < rawData.Length / 4; i++)
            {
                var val = BitConverter.ToSingle(rawData, i * 4);
                values.Add(val);
            }

            return values.ToArray();
        }


        public string GetValueAsDeviceErrorMnem(string key)
        {
            byte[] rawData = GetValue(key);

            string ret = "";
            foreach (var b in rawData)
            {
                // Inserting at the front reverses the byte order: {0x41, 0x42, 0x43} gives "CBA".
                ret = ret.Insert(0, ((char)b).ToString());
            }

            // No bytes, or only zero bytes in one, two or four places, give null; the single zero
            // byte returned for an absent key therefore also gives null.
            if (string.IsNullOrEmpty(ret)) return null;
            if (ret == "\x0\x0\x0\x0") return null;
            if (ret == "\x0\x0") return null;
            if (ret == "\x0") return null;

            return ret;
        }

        public int GetValueAsDeviceErrorNumber(string key)
        {
            // Keeps the low seven bits, so 0x85 gives 5.
            var val = GetValueAsInt32(key);
            val &= 0x7F;            // 0x80 error status is signalled
            return val;
        }


        public bool GetValueAsDeviceErrorStatus(string key)
        {
            var val = GetValueAsInt32(key);
            // True when bit 0x80 is clear: 0x05 gives true and 0x85 gives false.
            return ((val & 0x80) != 0x80);
        }


        public string GetValueAsDeviceType(string key)
        {
            byte[] rawData = GetValue(key);

            var strType = new UTF8Encoding().GetString(rawData);

            // An empty type string is logged twice, here and again as unknown below, and is
            // returned as it is.
            if (string.IsNullOrEmpty(strType))
            {
                Trace.TraceError("device type not found.");
            }
            else
            {
                // Known codes collapse to a family name; the variant named in each code's comment
                // is not returned.
                if (strType.Equals("000200"))
                {
                    // 000200 904 pH
                    return "Portavo 904";
                }

                if (strType.Equals("000201"))
                {
                    // 000201 904 Cond
                    return "Portavo 904";
                }

                if (strType.Equals("000500"))
                {
                    // 000500 907 Multi pH
                    return "Portavo 907";
                }
                if (strType.Equals("000501"))
                {
                    // 000501 907 Multi Cond
                    return "Portavo 907";
                }
                if (strType.Equals("000502"))
                {
                    // 000502 907 Multi O2
                    return "Portavo 907";
                }
            }

            Trace.TraceError(string.Format("Unknown device type."));

            // Unrecognised codes are logged and returned unchanged.
            return strType;
        }


        public string GetValueAsUtf8(string key)
        {
            byte[] rawData = GetValue(key);

            var result = new UTF8Encoding().GetString(rawData);

            // The text stops at the first NUL: "AB\0CD" gives "AB", and the zero byte returned for
            // an absent key gives an empty string.
            if (result.Contains("\x00"))
            {
                result = result.Substring(0, result.IndexOf("\x00", StringComparison.Ordinal));
            }

            return result.Equals("\x00") ? "" : result;
        }

        public string GetValueAsAscii(string key)
        {
            byte[] rawData = GetValue(key);
            
            var strAscii = new ASCIIEncoding().GetString(rawData);

            if (strAscii.Contains("\x00"))
            {
                strAscii = strAscii.Substring(0, strAscii.IndexOf("\x00", StringComparison.Ordinal));
            }

            // ASCIIEncoding decodes bytes above 0x7F as '?', so any such byte, or a real '?',
            // makes the result empty.
            if (-1 != strAscii.IndexOf(Convert.ToChar(0x3F))) return "";

            return strAscii.Equals("\x00") ? "" : strAscii;
        }

        public DateTime GetValueAsDateTime(string key)
        {
            uint seconds;

            try
            {
                // The value is read as seconds counted from the base moment built on the next
                // line, so 3600 gives one hour after it.
                seconds = GetValueAsUInt32(key);
                var dt = new DateTime(2000, 1, 1, 0, 0, 0);
                return dt.AddSeconds(seconds);
            }
            catch (ArgumentException)
            {
                Trace.TraceError("Got an invalid DateTime");
            }

            // If adding the seconds throws an ArgumentException, the error is logged and the
            // default DateTime value is returned.
            return new DateTime();
        }
    }
}
