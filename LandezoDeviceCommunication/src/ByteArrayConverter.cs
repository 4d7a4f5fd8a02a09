using System;
using System.Text;

namespace Landezo.DeviceCommunication
{
    /// <summary>
    /// Packs a command argument into the bytes of a KBUS field: the mirror of KbusCommandResult.GetValueAs.
    /// Integers little-endian, float as IEEE single, DateTime as uint seconds since 2000-01-01, strings
    /// as UTF-8 padded with zeros; the result is cut or zero-padded to length.
    /// </summary>
    public static class ByteArrayConverter
    {
        public static byte[] GetBytes(object value, int length)
        {
            byte[] bytes;
            switch (value)
            {
                case byte[] raw: bytes = raw; break;
                case byte b: bytes = new[] { b }; break;
                case sbyte sb: bytes = new[] { (byte)sb }; break;
                case bool flag: bytes = BitConverter.GetBytes(flag ? 1 : 0); break;
                case short s: bytes = BitConverter.GetBytes(s); break;
                case ushort us: bytes = BitConverter.GetBytes(us); break;
                case int i: bytes = BitConverter.GetBytes(i); break;
                case uint ui: bytes = BitConverter.GetBytes(ui); break;
                case long l: bytes = BitConverter.GetBytes(l); break;
                case ulong ul: bytes = BitConverter.GetBytes(ul); break;
                case float f: bytes = BitConverter.GetBytes(f); break;
                case double d: bytes = BitConverter.GetBytes((float)d); break;
                case Enum e: bytes = BitConverter.GetBytes(Convert.ToInt64(e)); break;
                case string str: bytes = Encoding.UTF8.GetBytes(str); break;
                case DateTime dt: bytes = BitConverter.GetBytes((uint)(dt - new DateTime(2000, 1, 1)).TotalSeconds); break;
                default:
                    throw new ArgumentException(string.Format("Cannot pack a value of type {0}.", value == null ? "null" : value.GetType().Name));
            }

            var result = new byte[length];
            Array.Copy(bytes, result, Math.Min(length, bytes.Length));
            return result;
        }
    }
}
