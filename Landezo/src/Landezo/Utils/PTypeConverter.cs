/*
 * Converts values between hex text, byte arrays and .NET types for Modbus register data. The
 * hex-string methods build on SwapRegisterValues, which swaps the two bytes inside each four-digit
 * word; the 32- and 64-bit variants can also reverse the word order. The byte-array methods read
 * and write numbers in the host's byte order through BitConverter. ToModbusByteArray and
 * ModbusToTargetType exchange the 32-bit halves of a UInt64, so each undoes the other. StringParse
 * reads text with an optional 0x prefix, the version helpers move between dotted, packed and
 * numeric forms, and ModbusToMemberRecords cuts a byte block into fixed 14-byte records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Landezo.Configuration;
using Landezo.Models;
using System.Globalization;

namespace Landezo.Utils
{

    public static class PTypeConverter
    {
        /// <summary>
        /// Fields of one 14-byte record as ModbusToMemberRecords reads them: NodeAddress at offset
        /// 0, ClassId at 4, ModuleId at 8, SensorType at 10 and StsSensorKreis at 12.
        /// </summary>
        public struct MemberRecord
        {
            public uint NodeAddress;
            public uint ClassId;
            public UInt16 ModuleId;
            public UInt16 SensorType;
            public UInt16 StsSensorKreis;          
        }

        #region String conversion

        /// <summary>
        /// Reads two hex digits at a time and turns each pair into the character with that code, so
        /// six digits give three characters. Null gives null, and an odd-length input throws when
        /// the last pair is cut out.
        /// </summary>
        public static string HexStringToAscii(string input, bool littleEndian)
        {
            if (input == null) return null;

            string result = "";
            for (int i = 0; i < input.Length; i = i + 2)
            {
                string subStr = input.Substring(i, 2);
                result += Convert.ToChar(Convert.ToUInt32(subStr, 16)).ToString();
            }

            return result;
        }

        /// <summary>
        /// Decodes the first eight hex digits as a float into a new MeasValue, with the same byte
        /// handling as HexStringToFloat. The input must hold at least ten digits, because a second
        /// Substring reads digits 8 and 9 and throws on shorter text.
        /// </summary>
        public static object HexStringToMeasValue(string input, bool littleEndian)
        {
            if (littleEndian == false)
            {
                input = SwapRegisterValues(input);
            }


            MeasValue val = new MeasValue();

            string temp = input.Substring(0, 8);
            UInt32 uintVal = UInt32.Parse(temp, System.Globalization.NumberStyles.AllowHexSpecifier);
            byte[] arrByte = BitConverter.GetBytes(uintVal);
            if (littleEndian) Array.Reverse(arrByte);
            val.Value = BitConverter.ToSingle(arrByte, 0);

            temp = input.Substring(8, 2);

            return val;
        }
        /// <summary>
        /// For big-endian data the words are byte-swapped first and the digits are read as a
        /// UInt32; for little-endian data the UInt32's bytes are reversed instead. On a
        /// little-endian host, "803F0000" with littleEndian false becomes "3F800000" and then 1.0f,
        /// and "0000803F" with littleEndian true also gives 1.0f.
        /// </summary>
        public static float HexStringToFloat(string input, bool littleEndian)
        {
            if (littleEndian == false)
            {
                input = SwapRegisterValues(input);
            }


            UInt32 uintValue = UInt32.Parse(input, System.Globalization.NumberStyles.AllowHexSpecifier);
            byte[] arrFloat = BitConverter.GetBytes(uintValue);
            if (littleEndian) Array.Reverse(arrFloat);
            return BitConverter.ToSingle(arrFloat, 0);
        }

        /// <summary>
        /// The bytes inside each four-digit word are always swapped; with littleEndian and exactly
        /// eight digits the two words also trade places. For example, "34127856" gives 0x12345678,
        /// or 0x56781234 with littleEndian. Text under four digits is parsed unswapped, and other
        /// lengths that are not a multiple of four get trailing zeros from the swap.
        /// </summary>
        public static UInt32 HexStringToUInt(string input, bool littleEndian)
        {
            string leInput = input;

            leInput = SwapRegisterValues(input);
            if (littleEndian && input.Length == 8)
            {
                leInput = leInput.Substring(4, 4) + leInput.Substring(0, 4);
            }

            UInt32 uintValue = UInt32.Parse(leInput, System.Globalization.NumberStyles.AllowHexSpecifier);


            return uintValue;
        }


        /// <summary>
        /// Removes every "0x" in the text, not only a leading one, then parses two digits per byte,
        /// so "0x0A0B" gives {0x0A, 0x0B}. An odd number of remaining digits throws on the last
        /// pair.
        /// </summary>
        public static byte[] HexStringToByteArray(this string input)
        {
            input = input.Replace("0x", "");

            char[] charArray = input.ToCharArray();

            List<byte> bytes = new List<byte>();

            for (int i = 0; i < input.Length; i = i + 2)
            {
                string subStr = input.Substring(i, 2);
                bytes.Add(byte.Parse(subStr.ToString(), NumberStyles.AllowHexSpecifier));
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Same scheme as HexStringToUInt for sixteen digits: after the byte swap inside each word,
        /// littleEndian also reverses the order of all four words, so words W0 W1 W2 W3 are parsed
        /// as W3 W2 W1 W0.
        /// </summary>
        public static UInt64 HexStringToUInt64(string input, bool littleEndian)
        {
            string leInput = input;
            leInput = SwapRegisterValues(input);
            if (littleEndian && input.Length == 16)
            {
                leInput = leInput.Substring(12, 4) + leInput.Substring(8, 4) + leInput.Substring(4, 4) + leInput.Substring(0, 4);
            }

            UInt64 uintValue = UInt64.Parse(leInput, System.Globalization.NumberStyles.AllowHexSpecifier);


            return uintValue;
        }
        /// <summary>
        /// Convert a hex string to an even length hex string in little-endian format (byte swapped)
        /// </summary>
        /// <param name="input"></param>
        /// <param name="littleEndian"></param>
        /// <returns></returns>
        public static string HexStringToHex(string input, bool littleEndian)
        {
            // SwapRegisterValues pads text whose length is not a multiple of four with '0', and
            // leaves text under four characters as it is.
            input = SwapRegisterValues(input);

            return input;
        }





        #endregion

        #region From C# to Modbus


        /// <summary>
        /// Walks the text two characters at a time, encodes each pair with Encoding.Default and
        /// appends the bytes as uppercase hex without separators, so "AB" gives "4142". An
        /// odd-length string throws on the missing second character, and a character that the code
        /// page encodes in more than one byte adds more than two digits.
        /// </summary>
        public static string AsciiToHexString(string val, bool littleEndian)
        {           
            string newStr = "";
            for (int i = 0; i < val.Length; i = i + 2)
            {
                byte[] byteValue = System.Text.Encoding.Default.GetBytes(new char[2] { val[i], val[i + 1] });
                newStr += BitConverter.ToString(byteValue);
            }


            return newStr.Replace("-", "");
        }

        /// <summary>
        /// len 2 formats at least four digits and len 1 at least two; any other len gives an empty
        /// string. These widths are minimums, so 0x12345 with len 2 gives "12345". With
        /// littleEndian each four-digit word has its bytes swapped, so 0x1234 with len 2 gives
        /// "3412", while two-digit output is too short to swap.
        /// </summary>
        public static string UIntToHexString(UInt32 val, bool littleEndian, int len)
        {
            string str1 = "";

            if (len == 2)
                str1 = val.ToString("X4");
            if (len == 1)
                str1 = val.ToString("X2");


            if (littleEndian)
                str1 = SwapRegisterValues(str1);

            return str1;

        }
        /// <summary>
        /// Works like UIntToHexString, but a negative value is formatted as its 32-bit two's
        /// complement: -10 with len 2 gives "FFFFFFF6", or "FFFFF6FF" with littleEndian.
        /// </summary>
        public static string IntToHexString(Int32 val, bool littleEndian, int len)
        {
            string str1 = "";

            if (len == 2)
                str1 = val.ToString("X4");
            if (len == 1)
                str1 = val.ToString("X2");


            if (littleEndian)
                str1 = SwapRegisterValues(str1);

            return str1;
        }
        /// <summary>
        /// With littleEndian the bytes in each word are swapped and the words are then read back
        /// from last to first, which reverses all four bytes: 0x12345678 gives "78563412".
        /// Otherwise the eight formatted digits are returned as they are.
        /// </summary>
        public static string UInt32ToHexString(UInt32 val, bool littleEndian)
        {
            var str1 = val.ToString("X8");
            if (littleEndian)
            {
                var temp_str = "";
                str1 = SwapRegisterValues(str1);

                for (int i = str1.Length; i >= 4; i = i - 4)
                {
                    temp_str += str1.Substring(i - 4, 4); ;
                }
                return temp_str;
            }
            else
                return str1;
        }
        /// <summary>
        /// Same as UInt32ToHexString over sixteen digits; with littleEndian all eight bytes come
        /// out in reverse order.
        /// </summary>
        public static string UInt64ToHexString(UInt64 val, bool littleEndian)
        {
            var str1 = val.ToString("X16");
            if (littleEndian)
            {
                var temp_str = "";
                str1 = SwapRegisterValues(str1);

                for (int i = str1.Length; i >= 4; i = i - 4)
                {
                    temp_str += str1.Substring(i - 4, 4); ;
                }
                return temp_str;            
            }
            else
                return str1;
        }


        /// <summary>
        /// BitConverter yields the bytes in host order, so on a little-endian host 1.0f gives
        /// "0000803f" with littleEndian and "3f800000" without. The digits are lowercase, unlike
        /// the other hex writers here.
        /// </summary>
        public static string FloatToHexString(float val, bool littleEndian)
        {
            byte[] bytes = BitConverter.GetBytes(val);

            if (littleEndian == false)
                Array.Reverse(bytes);

            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.AppendFormat("{0:x2}", bytes[i]);
            }
            return sb.ToString();
        }



        #endregion

        /// <summary>
        /// Null gives null, and text under four characters is returned unchanged. Longer text is
        /// padded with '0' to a multiple of four, then the two 2-character halves of each group
        /// trade places: "ABCDEF" becomes "ABCDEF00" and then "CDAB00EF".
        /// </summary>
        public static string SwapRegisterValues(string inString)
        {
            if (inString == null) 
                return null;
            if (inString.Length < 4)
                return inString;

            string outString = "";

            int remainder = inString.Length % 4;
            if (remainder > 0)
            {
                inString = inString.PadRight(inString.Length + 4 - remainder, '0');
            }

            for (int i = 0; i < inString.Length; i += 4)
            {
                outString += inString[i + 2];
                outString += inString[i + 3];
                outString += inString[i + 0];
                outString += inString[i + 1];
            }
            return outString;

        }
        /// <summary>
        /// Parses text into the type T, chosen by the type's name. It returns false and leaves
        /// value untouched for an unsupported T or for text that does not parse. A leading "0x" or
        /// "0X" is cut off and switches the integer cases to hex digits. Without it the integer
        /// cases use NumberStyles.None, so only plain digits pass, with no sign, spaces or
        /// separators. Null text throws.
        /// </summary>
        public static bool StringParse<T>(string valueStr, ref T value)
        {
            bool hex = valueStr.ToUpper().StartsWith("0X");
            System.Globalization.NumberStyles numberStyles = System.Globalization.NumberStyles.None;

            if (hex)
            {
                valueStr = valueStr.Substring(2);
                numberStyles = System.Globalization.NumberStyles.AllowHexSpecifier;
            }

            var name = typeof(T).Name;
            switch (name)
            {
                case "Double":
                    double doubleValue = 0;
                    // The floating-point cases replace the style with Float and always parse with
                    // en-US rules, so the decimal separator is a dot. A cut-off "0x" prefix leaves
                    // the rest to be read as a decimal number, so "0x10" gives 10.
                    numberStyles = NumberStyles.Float;

                    // Try to convert the number to a double.

                    if (Double.TryParse(valueStr, numberStyles, (System.Globalization.CultureInfo)System.Globalization.CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out doubleValue))
                    {
                        value = (T)Convert.ChangeType(doubleValue, typeof(T));

                        return true;
                    }
                    else return false;

                case "Single":
                    float floatValue = 0;
                    numberStyles = NumberStyles.Float;

                    if (Single.TryParse(valueStr, numberStyles, (System.Globalization.CultureInfo)System.Globalization.CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out floatValue))
                    {
                        value = (T)Convert.ChangeType(floatValue, typeof(T));

                        return true;
                    }
                    else return false;


                case "UInt64":
                    UInt64 uint64Value = 0;

                    if (UInt64.TryParse(valueStr, numberStyles, null, out uint64Value))
                    {
                        value = (T)Convert.ChangeType(uint64Value, typeof(T));


                        return true;
                    }
                    else
                        return false;



                case "UInt32":
                    UInt32 uintValue = 0;

                    if (UInt32.TryParse(valueStr, numberStyles, null, out uintValue))
                    {
                        value = (T)Convert.ChangeType(uintValue, typeof(T));


                        return true;
                    }
                    else
                        return false;


                case "UInt16":
                    UInt16 ushortValue = 0;

                    if (UInt16.TryParse(valueStr, numberStyles, null, out ushortValue))
                    {
                        value = (T)Convert.ChangeType(ushortValue, typeof(T));


                        return true;
                    }
                    else
                        return false;
                case "Int32":
                    int intValue = 0;

                    if (Int32.TryParse(valueStr, numberStyles, null, out intValue))
                    {
                        value = (T)Convert.ChangeType(intValue, typeof(T));
                        return true;
                    }
                    else
                        return false;


                case "Int16":
                    // As the other integers: no sign; hex "0xFFF6" gives -10.
                    Int16 shortValue = 0;

                    if (Int16.TryParse(valueStr, numberStyles, null, out shortValue))
                    {
                        value = (T)Convert.ChangeType(shortValue, typeof(T));
                        return true;
                    }
                    else
                        return false;


                case "Byte":
                    byte byteValue = 0;

                    if (Byte.TryParse(valueStr, numberStyles, null, out byteValue))
                    {
                        value = (T)Convert.ChangeType(byteValue, typeof(T));


                        return true;
                    }
                    else
                        return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Turns a value into bytes for the given type, writing numbers in host byte order through
        /// BitConverter. The numeric cases unbox value, so it must be boxed as exactly that type or
        /// the cast throws; only Byte goes through Convert.
        /// </summary>
        public static byte[] ToModbusByteArray(object value, Type type, int byteCount)
        {
            var typeName = type.Name;
            switch (typeName)
            {
                case "Byte":
                    return new byte[1] { Convert.ToByte(value) };
                case "UInt16":
                    return BitConverter.GetBytes((UInt16)value);
                case "Int16":
                    return BitConverter.GetBytes((Int16)value);
                case "UInt32":
                    return BitConverter.GetBytes((UInt32)value);
                case "Int32":
                    return BitConverter.GetBytes((Int32)value);
                case "Single":
                case "float":
                    return BitConverter.GetBytes((float)value);
                // The two 32-bit halves trade places, high half first: on a little-endian host
                // 0x1122334455667788 gives 44 33 22 11 88 77 66 55. ModbusToTargetType undoes
                // this.
                case "UInt64":
                    var x = BitConverter.GetBytes((UInt64)value);
                    byte[] xx = new byte[8];
                    Array.Copy(x, 0, xx, 4, 4);
                    Array.Copy(x, 4, xx, 0, 4);
                    return xx;
                // A string is padded with spaces up to byteCount characters and encoded as UTF-8,
                // but it is not shortened when longer. A char array is ASCII-encoded over its
                // first byteCount characters and throws if it is shorter. Any other runtime type
                // gives null.
                case "Char[]":
                case "String":
                    if (value.GetType() == typeof(string))
                    {
                        Object[] charArray = ToObjectArray((string)value, byteCount);
                        byte[] ret = ToByteArray(charArray);
                        return ret;
                    }
                    else if (value.GetType() == typeof(Char[]))
                        return Encoding.ASCII.GetBytes((Char[])value, 0, byteCount);
                    return null;
                case "Byte[]":
                    return (byte[])value;
                case "Object[]":
                    return ToByteArray(value);
                // Unknown type names call Dbg.DebugHold and return null.
                default:
                    Dbg.DebugHold();
                    return null;

            }
        }

        /// <summary>
        /// Reads one value of the named type from byteArr at startIndex. length is used only by the
        /// string, byte-array and object-array cases. Numbers are read in host byte order and need
        /// enough bytes after startIndex, or the read throws.
        /// </summary>
        public static object ModbusToTargetType(byte[] byteArr, int startIndex, int length, Type type)
        {
            byte[] byteArrTemp4 = new byte[4];
            byte[] byteArrTemp8 = new byte[8];

            var typeName = type.Name;
            switch (typeName)
            {
                case "Byte":
                    return byteArr[startIndex];

                case "Int16":
                    return BitConverter.ToInt16(byteArr, startIndex);
                case "UInt16":
                    return BitConverter.ToUInt16(byteArr, startIndex);
                case "UInt32":
                case "Int32":
                    byteArrTemp4[0] = byteArr[startIndex];
                    byteArrTemp4[1] = byteArr[startIndex + 1];
                    byteArrTemp4[2] = byteArr[startIndex + 2];
                    byteArrTemp4[3] = byteArr[startIndex + 3];
                    if (typeName == "UInt32")
                        return BitConverter.ToUInt32(byteArrTemp4, 0);
                    else if (typeName == "Int32")
                        return BitConverter.ToInt32(byteArrTemp4, 0);
                    return null;

                // Rebuilds the value from two 32-bit halves stored high half first, reversing the
                // swap done by ToModbusByteArray.
                case "UInt64":
                    Array.Copy(byteArr, startIndex, byteArrTemp8, 4, 4);
                    Array.Copy(byteArr, startIndex + 4, byteArrTemp8, 0, 4);

                    return BitConverter.ToUInt64(byteArrTemp8, 0);
                // Double, Single and float all read four bytes and return a boxed float.
                case "Double":
                case "Single":
                case "float":
                    byteArrTemp4[0] = byteArr[startIndex];
                    byteArrTemp4[1] = byteArr[startIndex + 1];
                    byteArrTemp4[2] = byteArr[startIndex + 2];
                    byteArrTemp4[3] = byteArr[startIndex + 3];

                    return BitConverter.ToSingle(byteArrTemp4, 0);
                // Decodes length bytes as UTF-8 and drops NUL characters and surrounding white
                // space, so the space padding added by ToObjectArray is removed again.
                case "Char[]":
                case "String":
                    return Encoding.UTF8.GetString(byteArr, startIndex, length).Replace("\0", "").Trim();
                case "xxxxChar[]":
                    return Encoding.UTF8.GetString(byteArr).ToCharArray();
                case "Byte[]":
                    byte[] byteArrTemp = new byte[length];
                    Array.Copy(byteArr, startIndex, byteArrTemp, 0, length);
                    return byteArrTemp;
                // Each byte is boxed into a new object array of length elements.
                case "Object[]":
                    object[] objArr = new object[length];
                    Array.Copy(byteArr, startIndex, objArr, 0, length);
                    return objArr;
                default:
                    Dbg.DebugHold();
                    return null;

            }
        }

        /// <summary>
        /// In extension form, null gives null; otherwise the runtime type picks the conversion.
        /// </summary>
        public static byte[] ToByteArray(this object value)
        {
            if (value == null) return null;
            return ToByteArray(value, value.GetType());
        }

        /// <summary>
        /// Converts by type in host byte order; unlike ToModbusByteArray, a UInt64 keeps
        /// BitConverter's order without swapping halves. A byte array comes back as the same
        /// instance, and an object array must hold only boxed bytes or the cast throws.
        /// </summary>
        public static byte[] ToByteArray(object value, Type type)
        {
            if (type == typeof(byte[]))
                return (byte[])value;
            if (type == typeof(object[]))
                return ((object[])value).Cast<byte>().ToArray();
            // Only a boxed Int32 zero equals 0; it gives four bytes like any other Int32. Other
            // zero types go through the switch.
            if (value.Equals(0))
                return new byte[4];
            var typeName = type.Name;
            switch (typeName)
            {
                case "Byte":
                    return new byte[1] { Convert.ToByte(value) };
                case "UInt16":
                    return BitConverter.GetBytes((UInt16)value);
                case "UInt32":
                    return BitConverter.GetBytes((UInt32)value);
                case "UInt64":
                    return BitConverter.GetBytes((UInt64)value);
                case "Int16":
                    return BitConverter.GetBytes((Int16)value);
                case "Int32":
                    return BitConverter.GetBytes((Int32)value);
                case "Single":
                case "float":
                    return BitConverter.GetBytes((float)value);
                case "Double":
                    return BitConverter.GetBytes((double)value);
                case "String":

                    return Encoding.UTF8.GetBytes((string)value);
                default:
                    Dbg.DebugHold();
                    return null;

            }
        }
        /// <summary>
        /// Reads a value of the named type at startIndex in host byte order; it is the counterpart
        /// of ToByteArray.
        /// </summary>
        public static object ToTargetType(byte[] byteArr, int startIndex, Type type)
        {
            var typeName = type.Name;
            switch (typeName)
            {
                case "Byte":
                    return byteArr[startIndex];
                case "UInt16":
                    return BitConverter.ToUInt16(byteArr, startIndex);
                case "UInt32":
                    return BitConverter.ToUInt32(byteArr, startIndex);
                case "UInt64":
                    return BitConverter.ToUInt64(byteArr, startIndex);
                case "Int16":
                    return BitConverter.ToInt16(byteArr, startIndex);
                case "Int32":
                    return BitConverter.ToInt32(byteArr, startIndex);
                case "Single":
                case "float":
                    return BitConverter.ToSingle(byteArr, startIndex);
                case "Double":
                    return BitConverter.ToDouble(byteArr, startIndex);
                // String gives BitConverter's dash-separated hex text of all bytes from startIndex
                // on, such as "01-0A-FF", not decoded characters. Char[] decodes the whole array
                // as UTF-8 and ignores startIndex, and Byte[] returns the given array itself.
                case "String":
                    return BitConverter.ToString(byteArr, startIndex);
                case "Char[]":
                    return Encoding.UTF8.GetString(byteArr).ToCharArray();
                case "Byte[]":
                    return byteArr;
                default:
                    Dbg.DebugHold();
                    return null;

            }
        }
        /// <summary>
        /// Boxes each byte into an object array; ToByteArray turns such an array back into bytes.
        /// </summary>
        public static object[] ToObjectArray(this byte[] bytes)
        {
            object[] objArr = Array.ConvertAll(bytes, c => (object)c);
            return objArr;
        }
        /// <summary>
        /// Appends spaces until the string has length characters, never cutting it, then boxes each
        /// UTF-8 byte: "AB" with length 4 gives four elements, the last two being spaces.
        /// Characters above ASCII take more than one byte, so the element count can exceed length.
        /// </summary>
        public static object[] ToObjectArray(string value, int length)
        {
            for (int i = value.Length; i < length; i++)
                value = value + " ";
            var bytes = Encoding.UTF8.GetBytes(value);
            var objArr = Array.ConvertAll(bytes, c => (object)c);
            return objArr;
        }
        /// <summary>
        /// Null gives 0. A UInt32 array or an object array is read as two 32-bit words, element 0
        /// high and element 1 low, so {1, 2} gives 4294967298. Such arrays need at least two
        /// elements; any other value goes through Convert.ToUInt64.
        /// </summary>
        public static UInt64 ToUInt64(object value)
        {
            if (value == null)
                return 0;
            var typeName = value.GetType();
            if (typeName == typeof(UInt32[]))
            {
                var ui_arr = (UInt32[])value;
                UInt64 valMSB = Convert.ToUInt64(ui_arr[0]);
                UInt64 valLSB = Convert.ToUInt64(ui_arr[1]);
                return (valMSB << 32) + valLSB;
            }
            if (typeName == typeof(object[]))
            {
                var ui_arr = (object[])value;
                UInt64 valMSB = Convert.ToUInt64(ui_arr[0]);
                UInt64 valLSB = Convert.ToUInt64(ui_arr[1]);
                return (valMSB << 32) + valLSB;
            }
            else
            {
                return Convert.ToUInt64(value);
            }
        }
        /// <summary>
        /// Inverse of ToUInt64 for arrays: returns the high 32 bits first and the low 32 bits
        /// second, boxed as UInt32.
        /// </summary>
        public static object[] ToUint32Arr(UInt64 value)
        {
            UInt32 valMSB = (UInt32)(value >> 32);
            UInt32 valLSB = (UInt32)(value);
            return new Object[2] { valMSB, valLSB };
        }
        #region conversion

        /// <summary>
        /// Only an object array of boxed bytes is decoded, as UTF-8 without NULs or outer white
        /// space. Any other value, including a string, gives an empty string.
        /// </summary>
        internal static string ToString(object v)
        {
            if (v is object[])
            {
                var odx = ToByteArray(v);
                return Encoding.UTF8.GetString(odx, 0, odx.Length).Replace("\0", "").Trim();
            }
            return "";
        }

        /// <summary>
        /// Each part is written with at least two digits and the parts are joined with dots, so 1,
        /// 2, 3 gives "01.02.03"; a part of 100 or more keeps all its digits.
        /// </summary>
        public static string ToVersion(byte Hauptversion, byte Subversion, byte SubSubversion)
        {
            string vStr = string.Join(".", string.Format("{0:00}", Hauptversion), string.Format("{0:00}", Subversion), string.Format("{0:00}", SubSubversion));
            return vStr;
        }

        /// <summary>
        /// Takes text from an object array of bytes or from a string, and uses an empty string for
        /// anything else.
        /// </summary>
        internal static string ToVersion(object v)
        {
            string vStr = "";
            if (v is object[])
            {
                var odx = ToByteArray(v);
                vStr = Encoding.UTF8.GetString(odx, 0, odx.Length).Replace("\0", "").Trim();
            }
            else if (v is string)
            {
                vStr = v.ToString();
            }

            vStr = vStr.Replace("V", "");  // remove "V
            // Every 'V' is dropped. Text without dots gets one inserted after the fourth character
            // and then one after the second, so "010203" becomes "0102.03" and then "01.02.03".
            // Text of two characters or fewer stays as it is.
            if (vStr.Contains(".") == false)
            {
                //00000.01.02
                if (vStr.Length > 4) vStr = vStr.Insert(4, ".");
                if (vStr.Length > 2) vStr = vStr.Insert(2, ".");
            }

            return vStr;
        }

        /// <summary>
        /// Packs a version into one number with the weights 10000, 100 and 1, so "V01.02.03" gives
        /// 10203. 'x' and 'X' count as 0, and dots are added as in ToVersion. Null, or any part
        /// that is not an integer, gives 0. From the fourth part on the weight is 0, so extra parts
        /// add nothing but must still parse.
        /// </summary>
        public static UInt32 VersionToVersionNumber(string vStr)
        {
            if (vStr == null)
                return 0;

            vStr = vStr.Replace("V", "");
            vStr = vStr.Replace("x", "0");
            vStr = vStr.Replace("X", "0");
            if (vStr.Contains(".") == false)
            {
                //00000.01.02
                if (vStr.Length > 4) vStr = vStr.Insert(4, ".");
                if (vStr.Length > 2) vStr = vStr.Insert(2, ".");
            }

            int res = 0;
            int f = 10000;
            foreach (var num in vStr.Split('.'))
            {
                int i;
                if (int.TryParse(num, out i) == false)
                    return 0;
                res += f * i;
                f /= 100;
            }
            return (uint)res;
        }

        /// <summary>
        /// Prefixes 'V' when it is missing, removes the dots, turns lowercase 'x' into 0 and pads
        /// with spaces to at least seven characters: "01.02.03" gives "V010203" and "1.2.x" gives
        /// "V120   ". Null throws.
        /// </summary>
        public static string ToIndentVersion(string vStr)
        {
            if (vStr.StartsWith("V") == false)
                vStr = vStr.Insert(0, "V");
            return vStr.Replace(".", "").Replace("x", "0").PadRight(7,' ');
        }

        /// <summary>
        /// Always returns 15 records read from 14-byte blocks, with record i starting at byte 14 *
        /// i, so readBytes must hold at least 210 bytes or a read throws. Each field is read in
        /// host byte order through ModbusToTargetType.
        /// </summary>
        public static MemberRecord[] ModbusToMemberRecords(byte[] readBytes)
        {
            MemberRecord[] recs = new MemberRecord[15];

            for (int i = 0; i < 15; i++)//bei 33 Adressen max sind 15 Member in einem String
            {                
                recs[i].NodeAddress = (UInt32)ModbusToTargetType(readBytes, 14 * i, 4, typeof(UInt32));
                recs[i].ClassId = (UInt32)ModbusToTargetType(readBytes, 14 * i + 4, 4, typeof(UInt32));
                recs[i].ModuleId = (UInt16)ModbusToTargetType(readBytes, 14 * i + 8, 2, typeof(UInt16));
                recs[i].SensorType = (UInt16)ModbusToTargetType(readBytes, 14 * i + 10, 2, typeof(UInt16));
                recs[i].StsSensorKreis = (UInt16)ModbusToTargetType(readBytes, 14 * i + 12, 2, typeof(UInt16));
            }
            return recs;
        }


        #endregion
    }


}
