/*
 * Wraps a fixed 24-byte identity record and offers typed fields for several alternative layouts,
 * all backed by the single VCardBytes array. Each property getter calls DecodeParameter, which
 * copies the field's bytes at a fixed offset and hands them to one of the shared static codecs.
 * Each setter calls EncodeParameter, which writes the codec's bytes back at the same offset, so
 * fields of different layouts overwrite each other byte by byte. A record can be built empty, from
 * bytes, from a boxed object array, from another record or from a hex string. It can be turned
 * back into a boxed array or a text dump of every layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace ParamData
{
    /// <summary>
    /// A 24-byte identity record that can be read through several overlapping layouts: sensor,
    /// calculus, cybezo, module and STS module. Every property reads and writes VCardBytes directly
    /// at a fixed offset. Writing through one layout overwrites the fields of the other layouts
    /// that share those bytes.
    /// </summary>
    public class VCard
    {
        /// <summary>
        /// Every constructor copies exactly this many bytes. The hex parser therefore expects "0x"
        /// plus 48 digits, 50 characters in all.
        /// </summary>
        public const UInt32 NumOfBytes = 24;

        //u16: SensorGroup
        public UInt16 SensorGroup
        {
            // Bytes 0-1. The same bytes are used by CalculusNumber, CybezoGroup, ModuleID and
            // StsModuleId. Only one of these meanings is valid for a given record.
            get { return (UInt16)DecodeParameter(TypeU16, 0); }
            set { EncodeParameter(TypeU16, 0, value); }
        }

        //u16: ivSensorType für messing
        public UInt16 SensorType
        {
            // Bytes 2-3. These are also written by CalculusMeasuringClass and ModuleHauptversion
            // (byte 2), ModuleSubversion and CalculusNodeAddr1 (byte 3), and StsModuleSensorKreis
            // (bytes 2-3).
            get { return (UInt16)DecodeParameter(TypeU16, 2); }
            set { EncodeParameter(TypeU16, 2, value); }
        }

        //u16: MeasuringClass für Sensoren
        public UInt16 SensorMeasuringClass
        {
            get { return (UInt16)DecodeParameter(TypeU16, 4); }
            set { EncodeParameter(TypeU16, 4, value); }
        }

        //u16: ivSensorSubType
        public UInt16 SensorSubType
        {
            get { return (UInt16)DecodeParameter(TypeU16, 6); }
            set { EncodeParameter(TypeU16, 6, value); }
        }


        //u16: CalculusNumber für Messgrößen mit gemessen Eingang
        public UInt16 CalculusNumber
        {
            get { return (UInt16)DecodeParameter(TypeU16, 0); }
            set { EncodeParameter(TypeU16, 0, value); }
        }

        //u8: CalculusMeasuringClass für Messgrößen mit gemessen Eingang
        public byte CalculusMeasuringClass
        {
            // A single byte at offset 2, so setting it replaces only one of SensorType's two bytes
            // and leaves byte 3 unchanged.
            get { return (byte)DecodeParameter(TypeU8, 2); }
            set { EncodeParameter(TypeU8, 2, value); }
        }

        //u32: CalculusNodeAddr1 für Messgrößen mit gemessen Eingang
        public UInt32 CalculusNodeAddr1
        {
            // Spans bytes 3-6, so it is not aligned with the two-byte sensor fields. Writing it
            // alters byte 3 of SensorType, all of SensorMeasuringClass and byte 6 of
            // SensorSubType.
            get { return (UInt32)DecodeParameter(TypeU32, 3); }
            set { EncodeParameter(TypeU32, 3, value); }
        }

        //u32: CalculusNodeAddr2 für Messgrößen mit gemessen Eingang
        public UInt32 CalculusNodeAddr2
        {
            get { return (UInt32)DecodeParameter(TypeU32, 7); }
            set { EncodeParameter(TypeU32, 7, value); }
        }


        //u16: CybezoGroup für Cybezo-Messung
        public UInt16 CybezoGroup
        {
            get { return (UInt16)DecodeParameter(TypeU16, 0); }
            set { EncodeParameter(TypeU16, 0, value); }
        }


        //u16: ModuleID für messing
        public UInt16 ModuleID
        {
            get { return (UInt16)DecodeParameter(TypeU16, 0); }
            set { EncodeParameter(TypeU16, 0, value); }
        }

        //u8: z.Zt nicht genutzt bzw. definiert aber unhandlich!
        public byte ModuleHauptversion
        {
            get { return (byte)DecodeParameter(TypeU8, 2); }
            set { EncodeParameter(TypeU8, 2, value); }
        }

        //u8: z.Zt nicht genutzt bzw. definiert aber unhandlich!
        public byte ModuleSubversion
        {
            get { return (byte)DecodeParameter(TypeU8, 3); }
            set { EncodeParameter(TypeU8, 3, value); }
        }

        //u8: z.Zt nicht genutzt bzw. definiert aber unhandlich!
        public byte ModuleSubSubversion
        {
            get { return (byte)DecodeParameter(TypeU8, 4); }
            set { EncodeParameter(TypeU8, 4, value); }
        }

        //u8: z.Zt nicht genutzt bzw. definiert aber unhandlich!
        public byte ModuleHardware
        {
            get { return (byte)DecodeParameter(TypeU8, 5); }
            set { EncodeParameter(TypeU8, 5, value); }
        }

        //u8: z.Zt nicht genutzt bzw. definiert aber unhandlich!
        public byte ModuleExKennung
        {
            get { return (byte)DecodeParameter(TypeU8, 6); }
            set { EncodeParameter(TypeU8, 6, value); }
        }

        //u8: z.Zt nicht genutzt bzw. definiert aber unhandlich!
        public byte ModuleOptionen
        {
            get { return (byte)DecodeParameter(TypeU8, 7); }
            set { EncodeParameter(TypeU8, 7, value); }
        }

        //u8: z.Zt nicht genutzt bzw. definiert aber unhandlich!
        public byte ModuleKBusAddr
        {
            get { return (byte)DecodeParameter(TypeU8, 8); }
            set { EncodeParameter(TypeU8, 8, value); }
        }

        //u8: z.Zt nicht genutzt bzw. definiert aber unhandlich!
        public byte ModuleSlot
        {
            get { return (byte)DecodeParameter(TypeU8, 9); }
            set { EncodeParameter(TypeU8, 9, value); }
        }

        //u8: z.Zt nicht genutzt bzw. definiert aber unhandlich!
        public byte ModuleOEM
        {
            get { return (byte)DecodeParameter(TypeU8, 10); }
            set { EncodeParameter(TypeU8, 10, value); }
        }

        //u32: z.Zt nicht genutzt bzw. definiert aber unhandlich!
        public UInt32 ModuleSeriennummer
        {
            // Bytes 11-14 are the highest any property reaches. Bytes 15-23 have no accessor, but
            // every constructor, ToObjectArray and the hex parser still carry them along.
            get { return (UInt32)DecodeParameter(TypeU32, 11); }
            set { EncodeParameter(TypeU32, 11, value); }
        }

        public UInt16 StsModuleId
        {
            get { return (UInt16)DecodeParameter(TypeU16, 0); }
            set { EncodeParameter(TypeU16, 0, value); }
        }

        //u16: für messing
        public UInt16 StsModuleSensorKreis
        {
            get { return (UInt16)DecodeParameter(TypeU16, 2); }
            set { EncodeParameter(TypeU16, 2, value); }
        }

        /// <summary>
        /// Takes the width from the codec's NumOfBytes and copies that many bytes starting at
        /// offset. The codec decodes them, and the caller casts the boxed result. If offset plus
        /// width passes the array end, Array.Copy throws ArgumentException; the largest use here is
        /// 11 + 4 = 15 of 24.
        /// </summary>
        private object DecodeParameter(ParameterDescription type, UInt32 offset)
        {
            byte[] bytes = new byte[(int)type.NumOfBytes];
            Array.Copy(VCardBytes, offset, bytes, 0, bytes.Length);
            return type.Decode(bytes);
        }

        /// <summary>
        /// Writes exactly as many bytes as the codec returns and leaves every other byte of
        /// VCardBytes untouched.
        /// </summary>
        private void EncodeParameter(ParameterDescription type, UInt32 offset, object value)
        {
            byte[] bytes = type.Encode(value);
            Array.Copy(bytes, 0, VCardBytes, offset, bytes.Length);
        }

        /// <summary>
        /// Public and replaceable: the accessors always use the array held here at the moment. A
        /// shorter replacement makes accessors of fields past its end throw.
        /// </summary>
        public byte[] VCardBytes = new byte[NumOfBytes];



        public VCard()
        {
            for (UInt32 i = 0; i < VCardBytes.Length; i++)
            {
                VCardBytes[i] = 0;
            }
        }

        /// <summary>
        /// Copies the first 24 bytes into the record's own array and ignores any extra bytes. A
        /// shorter array makes Array.Copy throw ArgumentException.
        /// </summary>
        public VCard(byte[] byteArray)
        {
            Array.Copy(byteArray, VCardBytes, NumOfBytes);
        }

        /// <summary>
        /// Accepts the boxed form made by ToObjectArray. A byte[] passed as object is not an
        /// object[], so the cast yields null and the ArgumentException is thrown.
        /// </summary>
        public VCard(object byteArray)
        {
            Object[] objectArray = byteArray as Object[];
            if (objectArray == null)
            {
                throw new ArgumentException("Argument kann nicht in object[] gecastet werden");
            }
            // Array.Copy unboxes each element into a byte and throws InvalidCastException for any
            // element that is not a boxed byte.
            Array.Copy(objectArray, VCardBytes, NumOfBytes);
        }

        /// <summary>
        /// Runs the parameterless constructor first, then overwrites its zero bytes, so the copy
        /// owns a separate array.
        /// </summary>
        public VCard(VCard other)
            : this()
        {
            // Checked only in debug builds. In release a short array surfaces as an
            // ArgumentException from Array.Copy.
            Debug.Assert(other.VCardBytes.Length >= NumOfBytes, "incompatible VCard");

            Array.Copy(other.VCardBytes, VCardBytes, NumOfBytes);
        }

        /// <summary>
        /// Reads two hex digits per byte in record order: "0x0081…" yields byte 0 = 0x00 and byte 1
        /// = 0x81. The asserts vanish in release builds.
        /// </summary>
        public static VCard BuildFromHexString(string hexString)
        {
            Debug.Assert(hexString != null);
            Debug.Assert(hexString.Length == NumOfBytes * 2 + 2);
            Debug.Assert(hexString.StartsWith("0x"));

            // Drops the first two characters whether or not they are "0x". An odd remaining length
            // makes the last Substring throw ArgumentOutOfRangeException.
            hexString = hexString.Substring("0x".Length);
            List<byte> vCardList = new List<byte>();
            for (int i = 0; i < hexString.Length; i += 2)
            {
                string byteString = hexString.Substring(i, 2);
                byte b;
                // HexNumber accepts either letter case and also leading or trailing white space,
                // so a pair like " A" parses.
                bool success = byte.TryParse(byteString, NumberStyles.HexNumber, null, out b);
                if (success)
                {
                    vCardList.Add(b);
                }
                else
                {
                    throw new Exception($"Fehler beim Parsen von '{byteString}' zu byte"); //throw an exception
                }
            }
            // Fewer than 24 parsed bytes make the byte[] constructor throw; bytes past 24 are
            // dropped.
            return new VCard(vCardList.ToArray());
        }



        /// <summary>
        /// Prints all four layouts over the same bytes, one after another, separated by newlines.
        /// </summary>
        public override string ToString()
        {
            string str = "";
            str += $"{ToStringMbrSpecific(1)}\n";
            str += $"{ToStringMbrSpecific(2)}\n";
            str += $"{ToStringMbrSpecific(3)}\n";
            str += $"{ToStringMbrSpecific(4)}";
            return str;
        }

        /// <summary>
        /// 1 gives the sensor view, 2 calculus, 3 cybezo, and 4 the module view followed by the STS
        /// module view. 0 returns an empty string, and any larger value throws ArgumentException.
        /// </summary>
        public string ToStringMbrSpecific(uint mbrType)
        {
            string str = "";
            switch (mbrType)
            {
                case 0:
                    break;

                case 1:
                    str += "VCardSensor:\n";
                    str += $"\tSensorGroup: {SensorGroup}\n";
                    str += $"\tSensorType: {SensorType}\n";
                    str += $"\tMeasuringClass: {SensorMeasuringClass}\n";
                    str += $"\tSensorSubType: {SensorSubType}";
                    break;

                case 2:
                    str += "VCardCalculus:\n";
                    str += $"\tCalculusNumber: {CalculusNumber}\n";
                    str += $"\tCalculusMeasuringClass: {CalculusMeasuringClass}\n";
                    str += $"\tNodeAddr1: {CalculusNodeAddr1}\n";
                    str += $"\tNodeAddr2: {CalculusNodeAddr2}";
                    break;

                case 3:
                    str += $"VCardCybezo:\n";
                    str += $"\tCybezoGroup: {CybezoGroup}";
                    break;

                case 4:
                    str += $"VCardModule:\n";
                    str += $"\tModuleID: {ModuleID}\n";
                    str += $"\tHauptversion: {ModuleHauptversion}\n";
                    str += $"\tSubversion: {ModuleSubversion}\n";
                    str += $"\tSubSubversion: {ModuleSubSubversion}\n";
                    str += $"\tHardware: {ModuleHardware}\n";
                    str += $"\tExKennung: {ModuleExKennung}\n";
                    str += $"\tOptionen: {ModuleOptionen}\n";
                    str += $"\tKBusAddr: {ModuleKBusAddr}\n";
                    str += $"\tSlot: {ModuleSlot}\n";
                    str += $"\tOEM: {ModuleOEM}\n";
                    str += $"\tSeriennummer: {ModuleSeriennummer}\n";
                    str += $"VCardStsModule:\n";
                    str += $"\tStsModuleId: {StsModuleId}\n";
                    str += $"\tSensorKreis: {StsModuleSensorKreis}";
                    break;

                default:
                    throw new ArgumentException("unknown MbrType");
            }
            return str;
        }
        

        /// <summary>
        /// Boxes each byte into a new array of the same length, the form VCard(object) accepts
        /// back.
        /// </summary>
        public object[] ToObjectArray()
        {
            return VCardBytes.Cast<object>().ToArray();
        }

        /// <summary>
        /// A null VCard throws NullReferenceException when ToObjectArray is called on it.
        /// </summary>
        public static explicit operator object[] (VCard vcard)
        {
            return vcard.ToObjectArray();
        }

        private static readonly ParameterDescriptionU8 TypeU8 = new ParameterDescriptionU8();
        private static readonly ParameterDescriptionU16 TypeU16 = new ParameterDescriptionU16();
        private static readonly ParameterDescriptionU32 TypeU32 = new ParameterDescriptionU32();
        /// <summary>
        /// Static initializers run in text order, so TypeU8 must stay declared above this line or a
        /// null element codec would be passed.
        /// </summary>
        private static readonly ParameterDescriptionArray TypeU8Arr3 = new ParameterDescriptionArray(TypeU8, 3);
    }


}
