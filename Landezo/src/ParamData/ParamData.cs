/*
 * Describes fixed-layout binary parameter blocks and maps parameter id strings to numeric
 * addresses. A ParamDataSectionDescription packs its ParameterDescription entries back to back in
 * dictionary enumeration order and adds optional zero padding. A ParamDataSection keeps its own
 * copy of those bytes and reads or writes one named value by summing the sizes of earlier entries
 * to find its offset, then passing that slice to the entry's Decode or Encode. ParamDataMember
 * groups a required header with two optional sets. ParameterIdValues walks XML layout files class
 * by class and stores each id's number, built from a class base value, an extra offset, a block
 * index times 0x100 and a position within the block.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Xml;

namespace ParamData
{
    /// <summary>
    /// Groups one header section with two parameter sets; either set may be null, and only the two
    /// sets are searched for ids.
    /// </summary>
    public class ParamDataMember
    {
        public ParamDataSection Header { get; }
        public ParamDataSection ParaSetA { get; }
        public ParamDataSection ParaSetB { get; }

        public ParamDataMember(ParamDataSection h, ParamDataSection a, ParamDataSection b)
        {
            // A null header throws at construction, while null ParaSetA or ParaSetB are accepted
            // and treated as empty by ContainsParameterId.
            Header = h ?? throw new ArgumentNullException("Header muss immer mindestens vorhanden sein");
            ParaSetA = a;
            ParaSetB = b;
        }
        /// <summary>
        /// Set A is checked before set B, and a null set counts as not containing the id; ids that
        /// exist only in Header give false.
        /// </summary>
        public bool ContainsParameterId(string id)
        { return (ParaSetA?.ContainsParameterId(id) ?? false) || (ParaSetB?.ContainsParameterId(id) ?? false); }
    }

    /// <summary>
    /// Holds one section's raw bytes and interprets them through a description that can be shared
    /// by many sections.
    /// </summary>
    public class ParamDataSection
    {
        public byte[] Bytes { get; }
        /// <summary>
        /// Read live from the description, whereas Bytes is sized once in the constructor, so
        /// changing the description's padding after a section exists makes the two disagree.
        /// </summary>
        public UInt32 NumOfBytes { get { return _description.NumOfBytes; } }
        private ParamDataSectionDescription _description { get; }

        /// <summary>
        /// Fills a new buffer with every entry's default bytes plus zero padding, then wraps it;
        /// the constructor copies it again, so the section owns its own array.
        /// </summary>
        public static ParamDataSection Build(ParamDataSectionDescription sectionDescription)
        {
            var arr = new byte[sectionDescription.NumOfBytes];
            sectionDescription.ResetSectionToDefault(arr);
            return new ParamDataSection(arr, 0, sectionDescription);
        }

        /// <summary>
        /// Copies NumOfBytes bytes starting at startOffset, so later changes to the caller's array
        /// do not reach this section. The asserts only run in debug builds; in release a too-short
        /// array makes Array.Copy throw instead.
        /// </summary>
        public ParamDataSection(Byte[] byteArray, UInt32 startOffset, ParamDataSectionDescription sectionDescription)
        {
            Debug.Assert(sectionDescription != null);
            _description = sectionDescription;
            Debug.Assert(byteArray.Length >= startOffset + sectionDescription.NumOfBytes);
            Bytes = new byte[sectionDescription.NumOfBytes];
            Array.Copy(byteArray, startOffset, Bytes, 0, Bytes.Length);
        }

        /// <summary>
        /// Ids in the description's enumeration order, which is the same order used to compute byte
        /// offsets.
        /// </summary>
        public ReadOnlyDictionary<string, ParameterDescription>.KeyCollection Keys
        { get { return _description.Entries.Keys; } }

        public bool ContainsParameterId(string id)
        {
            return _description.Entries.ContainsKey(id);
        }

        /// <summary>
        /// Each get decodes a fresh object from the current bytes; each set encodes the value and
        /// overwrites that parameter's bytes in place. An unknown id throws KeyNotFoundException,
        /// and a boxed value of the wrong type throws InvalidCastException from Encode.
        /// </summary>
        public object this[string parameterId]
        {
            get { return _description.ReadFromSection(Bytes, parameterId); }
            set { _description.WriteToSection(Bytes, parameterId, value); }
        }

        /// <summary>
        /// Only an unknown id is turned into false; any other exception from decoding propagates to
        /// the caller.
        /// </summary>
        public bool TryGetParameterValue(string parameterId, out object value)
        {
            try
            {
                value = this[parameterId];
                return true;
            }
            catch (KeyNotFoundException)
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Uses the dictionary indexer directly, so an unknown id throws KeyNotFoundException
        /// without the message from GetDescriptionAndOffset.
        /// </summary>
        public ParameterDescription DescriptionOf(string parameterId)
        {
            return _description.Entries[parameterId];
        }
    }

    /// <summary>
    /// Layout of one section: entry bytes packed with no gaps in Entries enumeration order,
    /// followed by NumOfPaddingBytes zero bytes.
    /// </summary>
    public class ParamDataSectionDescription
    {
        /// <summary>
        /// Sum of the entry sizes, computed once when the description is constructed.
        /// </summary>
        public UInt32 NumOfDescriptionBytes { get; } = 0;
        /// <summary>
        /// Only affects sections built after it is set, because ParamDataSection allocates its
        /// buffer once.
        /// </summary>
        public UInt32 NumOfPaddingBytes { get; set; } = 0;
        public UInt32 NumOfBytes { get { return NumOfDescriptionBytes + NumOfPaddingBytes; } }
        public ReadOnlyDictionary<string, ParameterDescription> Entries { get; }

        public ParamDataSectionDescription(Dictionary<string, ParameterDescription> dict)
        {
            // ReadOnlyDictionary wraps the caller's dictionary rather than copying it, so the
            // entries and their order come straight from dict.
            Entries = new ReadOnlyDictionary<string, ParameterDescription>(dict);

            foreach (var entry in Entries.Values)
                NumOfDescriptionBytes += entry.NumOfBytes;
        }

        /// <summary>
        /// Every entry must have DefaultBytes set, otherwise Array.Copy gets null and throws.
        /// Example: a U16 then a U8 with one padding byte gives defaults at offsets 0–1 and 2, and
        /// a zero at offset 3. The final assert holds only when the array length equals NumOfBytes.
        /// </summary>
        public void ResetSectionToDefault(Byte[] sectionBytes)
        {
            UInt32 offset = 0;
            foreach (var entry in Entries.Values)
            {
                Array.Copy(entry.DefaultBytes, 0, sectionBytes, offset, entry.NumOfBytes);
                offset += entry.NumOfBytes;
            }
            Debug.Assert(offset == NumOfDescriptionBytes);
            while (offset < sectionBytes.Length)
            {
                sectionBytes[offset] = 0;
                ++offset;
            }
            Debug.Assert(offset == NumOfBytes);
        }

        /// <summary>
        /// Copies exactly the parameter's slice into a new array, so Decode sees an array of the
        /// size it expects.
        /// </summary>
        public object ReadFromSection(Byte[] sectionBytes, string parameterId)
        {
            var description = GetDescriptionAndOffset(parameterId, out uint byteOffset);
            var rawBytes = new byte[description.NumOfBytes];
            Array.Copy(sectionBytes, byteOffset, rawBytes, 0, rawBytes.Length);
            return description.Decode(rawBytes);
        }
        /// <summary>
        /// Writes as many bytes as Encode returned, starting at the parameter's offset; for the
        /// fixed-size types this equals the entry's NumOfBytes.
        /// </summary>
        public void WriteToSection(Byte[] sectionBytes, string parameterId, object parameterValue)
        {
            var description = GetDescriptionAndOffset(parameterId, out uint byteOffset);
            var rawBytes = description.Encode(parameterValue);
            Array.Copy(rawBytes, 0, sectionBytes, byteOffset, rawBytes.Length);
        }

        /// <summary>
        /// Linear scan that adds up the sizes of the entries before the match. Example: entries A
        /// (U32), B (U16) and C (U8) give C an offset of 4 + 2 = 6. Each indexed read or write
        /// repeats this scan.
        /// </summary>
        private ParameterDescription GetDescriptionAndOffset(string parameterId, out uint byteOffset)
        {
            byteOffset = 0;
            foreach (var id in Entries.Keys)
            {
                if (id == parameterId)
                    return Entries[id];
                byteOffset += Entries[id].NumOfBytes;
            }
            throw new System.Collections.Generic.KeyNotFoundException("Parameter '" + parameterId + "' was not provided by PVM-Table");
        }
    }

    /// <summary>
    /// Base for each value type: a subclass fixes its byte size and converts between a boxed value
    /// and bytes.
    /// </summary>
    public abstract class ParameterDescription
    {
        public abstract UInt32 NumOfBytes { get; }
        public abstract Byte[] Encode(object value);
        public abstract object Decode(Byte[] array);
        private byte[] _defaultBytes;
        /// <summary>
        /// The setter rejects an array whose length differs from NumOfBytes; reading it before any
        /// value has been set returns null.
        /// </summary>
        public byte[] DefaultBytes
        {
            get
            {
                return _defaultBytes;
            }
            set
            {
                if (value.Length != NumOfBytes)
                    throw new System.ArgumentException(String.Format("Argumentenlänge ({0}) != Parameterlänge ({1})", value.Length, NumOfBytes));
                _defaultBytes = value;
            }
        }
        public bool IsCompatibleInSize(Byte[] array)
        { return array.Length == NumOfBytes; }
        /// <summary>
        /// Debug.Assert is compiled only into debug builds, so in release a wrong-sized array is
        /// not caught here.
        /// </summary>
        public void AssertCompatible(Byte[] array)
        {
            var errorMessage = String.Format("Größe des Arrays ({0}) incompatible mit Größe des Parameters ({1})", array.Length, NumOfBytes);
            Debug.Assert(IsCompatibleInSize(array), errorMessage);
        }
    }

    /// <summary>
    /// Same size, encoding and decoding as the U8 type.
    /// </summary>
    public class ParameterDescriptionBitfield : ParameterDescriptionU8
    { }

    /// <summary>
    /// Encode unboxes, so the object must be exactly a boxed Byte; a boxed int, for example, throws
    /// InvalidCastException.
    /// </summary>
    public class ParameterDescriptionU8 : ParameterDescription
    {
        public override Byte[] Encode(object value)
        { return new Byte[] { (Byte)value }; }
        public override object Decode(Byte[] array)
        {
            AssertCompatible(array);
            return array[0];
        }
        /// <summary>
        /// I8 and Bitfield inherit this 1-byte size. Bitfield treats the value as a Byte, while I8
        /// encodes an SByte or a Byte and decodes to an SByte.
        /// </summary>
        public override UInt32 NumOfBytes { get; } = 1;
    }

    /// <summary>
    /// Encode accepts a boxed SByte or Byte, and Decode always returns SByte. Example: (sbyte)-1 is
    /// stored as 0xFF, and 0xFF decodes back to -1.
    /// </summary>
    public class ParameterDescriptionI8 : ParameterDescriptionU8
    {
        public override Byte[] Encode(object value)
        { return new Byte[] { value is SByte signedValue ? unchecked((Byte)signedValue) : (Byte)value }; }
        public override object Decode(Byte[] array)
        {
            AssertCompatible(array);
            return unchecked((SByte)array[0]);
        }
    }

    /// <summary>
    /// BitConverter uses the machine's byte order; on a little-endian machine 0x1234 becomes {0x34,
    /// 0x12}. The value must be a boxed UInt16.
    /// </summary>
    public class ParameterDescriptionU16 : ParameterDescription
    {
        public override Byte[] Encode(object value)
        { return BitConverter.GetBytes((UInt16)value); }
        public override object Decode(Byte[] array)
        {
            AssertCompatible(array);
            return BitConverter.ToUInt16(array, 0);
        }
        public override UInt32 NumOfBytes { get; } = 2;
    }

    /// <summary>
    /// Same scheme as U16, but the value must be a boxed Int16.
    /// </summary>
    public class ParameterDescriptionI16 : ParameterDescription
    {
        public override Byte[] Encode(object value)
        { return BitConverter.GetBytes((Int16)value); }
        public override object Decode(Byte[] array)
        {
            AssertCompatible(array);
            return BitConverter.ToInt16(array, 0);
        }
        public override UInt32 NumOfBytes { get; } = 2;
    }

    /// <summary>
    /// Four bytes in machine byte order; the value must be a boxed UInt32.
    /// </summary>
    public class ParameterDescriptionU32 : ParameterDescription
    {
        public override Byte[] Encode(object value)
        { return BitConverter.GetBytes((UInt32)value); }
        public override object Decode(Byte[] array)
        {
            AssertCompatible(array);
            return BitConverter.ToUInt32(array, 0);
        }
        public override UInt32 NumOfBytes { get; } = 4;
    }

    /// <summary>
    /// Four bytes in machine byte order; the value must be a boxed Int32.
    /// </summary>
    public class ParameterDescriptionI32 : ParameterDescription
    {
        public override Byte[] Encode(object value)
        { return BitConverter.GetBytes((Int32)value); }
        public override object Decode(Byte[] array)
        {
            AssertCompatible(array);
            return BitConverter.ToInt32(array, 0);
        }
        public override UInt32 NumOfBytes { get; } = 4;
    }

    /// <summary>
    /// Needs a boxed Single; a boxed double throws InvalidCastException when unboxed.
    /// </summary>
    public class ParameterDescriptionF32 : ParameterDescription
    {
        public override Byte[] Encode(object value)
        { return BitConverter.GetBytes((Single)value); }
        public override object Decode(Byte[] array)
        {
            AssertCompatible(array);
            return BitConverter.ToSingle(array, 0);
        }
        public override UInt32 NumOfBytes { get; } = 4;
    }

    /// <summary>
    /// A fixed count of components of one type placed back to back; for example, three U16
    /// components take 3 × 2 = 6 bytes.
    /// </summary>
    public class ParameterDescriptionArray : ParameterDescription
    {
        public override UInt32 NumOfBytes { get { return ComponentDescription.NumOfBytes * Length; } }
        public ParameterDescription ComponentDescription { get; }
        public UInt32 Length { get; }

        public ParameterDescriptionArray(ParameterDescription componentDescription, UInt32 length)
        { ComponentDescription = componentDescription; Length = length; }

        /// <summary>
        /// The value must be an object[] with at least Length elements. Element i is written at i
        /// times the component size; extra elements are ignored, and a shorter array throws
        /// IndexOutOfRangeException.
        /// </summary>
        public override Byte[] Encode(object value)
        {
            var arr = new Byte[NumOfBytes];
            for (UInt32 i = 0; i < Length; ++i)
            {
                var offset = i * ComponentDescription.NumOfBytes;
                var rawBytes = ComponentDescription.Encode(((object[])value)[i]);
                Array.Copy(rawBytes, 0, arr, offset, rawBytes.Length);
            }
            return arr;
        }
        /// <summary>
        /// Returns an object[] of boxed component values, each decoded from its own copied slice.
        /// </summary>
        public override object Decode(Byte[] array)
        {
            AssertCompatible(array);
            var values = new object[Length];
            for (UInt32 i = 0; i < values.Length; ++i)
            {
                var offset = i * ComponentDescription.NumOfBytes;
                var rawBytes = new byte[ComponentDescription.NumOfBytes];
                Array.Copy(array, offset, rawBytes, 0, ComponentDescription.NumOfBytes);
                values[i] = ComponentDescription.Decode(rawBytes);
            }
            return values;
        }
    }

    /// <summary>
    /// Encodes from a string but inherits Decode, so reading gives an object[] of Bytes;
    /// DecodeString turns that back into a string.
    /// </summary>
    public class ParameterDescriptionASCII : ParameterDescriptionArray
    {
        public ParameterDescriptionASCII(UInt32 length) : base(new ParameterDescriptionU8(), length) { }
        public override Byte[] Encode(object value)
        {
            var arr = new Byte[NumOfBytes];
            for (UInt32 i = 0; i < Length; ++i)
            {
                var offset = i * ComponentDescription.NumOfBytes;
                // Each character is cast to Byte, one component per character; the string must
                // have at least Length characters or indexing throws.
                var rawBytes = ComponentDescription.Encode((Byte)((string)value).ToCharArray()[i]);
                Array.Copy(rawBytes, 0, arr, offset, rawBytes.Length);
            }
            return arr;
        }
        /// <summary>
        /// Converts each element with Convert.ToChar; an empty array gives "", and a value that is
        /// not an object[] throws.
        /// </summary>
        static public string DecodeString(object value)
        {
            if (!(value is object[] ascii))
                throw new Exception("Objekt muss als Array interpretierbar sein");
            string s = "";
            foreach (var i in ascii)
                s += Convert.ToChar(i).ToString();
            return s;
        }
    }

    // Hilfsklasse, um zu einem beliebigen Parameter-ID-String den entsprechenden Zahlenwert abfragen zu können
    class ParameterIdValues
    {
        /// <summary>
        /// Returned for unknown ids and classes; GL_WRV_INVALID maps to the same number, so the two
        /// cannot be told apart by value.
        /// </summary>
        static public UInt32 UNDEFINED_ID = 0xFFFFFFFF;
        /// <summary>
        /// Added to every address in a class once an EXIL_OFFSET definition has been seen in that
        /// class.
        /// </summary>
        static private UInt32 P_CLASS_EXIL = 0x00300000;

        // Dictionary, welches einer Klasse den entsprechenden Offset-Wert zuweist -- liegt der Wert >64kB, steht in der zugehörigen XML-Datei statt dem eigentlichen Wert "EXIL_OFFSET" drin und muss entsprechend ergänzt werden.
        static Dictionary<string, UInt32> ParamClassValues = new Dictionary<string, UInt32>()
        {
            {  "P_FRO", 0x20800000 }, {  "P_SYS", 0x20400000 }, {  "P_ADM", 0x20000000 }, {  "P_PW",  0x20C00000 },
            {"P_PH035", 0x22000000 }, { "P_OXY067", 0x22200000 }, {  "P_OUT", 0x21000000 }, {  "P_PID", 0x21400000 }, { "P_PA081", 0x22800000 }, { "P_FF085", 0x22C00000 }, { "P_PN095", 0x23400000 },
            { "P_MS160", 0x21800000 }, { "P_MSU180", 0x23000000 }, { "P_LDO170", 0x21C00000 }, {  "P_PH", 0x26000000 }, {  "P_CC", 0x26800000 }, { "P_OXY", 0x26400000 }, { "P_UNI", 0x24C00000 },
            { "P_CB",  0x24800000 }, { "P_PNET", 0x23800000 }, { "P_ENET", 0x23C00000 },

            {  "V_FRO", 0x10000000 }, {  "V_SYS", 0x10400000 }, {  "V_ADM", 0x10000000 }, {  "V_PW",  0x10400000 },
            {"V_PH035", 0x12000000 }, { "V_OXY067", 0x12200000 }, {  "V_OUT", 0x10800000 }, {  "V_PID", 0x10C00000 }, { "V_PA081", 0x12000000 }, { "V_FF085", 0x12400000 }, { "V_PN095", 0x12800000 },
            {  "V_MS",  0x11000000 }, { "V_MSU180", 0x13000000 }, {  "V_LDO", 0x11400000 }, {  "V_PH", 0x16000000 }, { "V_CC",  0x16800000 }, { "V_OXY", 0x16400000 }, { "V_UNI", 0x15000000 },
            { "V_CB_PH", 0x14000000 }, { "V_CB_OXY", 0x14400000 }, { "V_CB_CC", 0x14800000 }, { "V_CB_CO2", 0x14C00000 }, {"V_PNET", 0x12C00000 }, { "V_ENET", 0x13000000 }
        };

        // Dictionary, welches die einzelnen Parameter speichert - führt der Parameter zu keinem gültigen Wert, ist er auf 0xFFFFFFFF gesetzt
        private Dictionary<string, UInt32> _Translation = new Dictionary<string, UInt32>();

        /// <summary>
        /// Reads only the top level of the directory. A file that fails to load or parse is skipped
        /// without notice, and anything Parse added before failing stays. Because the first address
        /// stored for an id is kept, the order in which GetFiles returns files decides which
        /// address wins for an id that appears twice. A null XmlResolver stops the reader from
        /// fetching external resources referenced by the document.
        /// </summary>
        public void AddFromDirectory(string xmlDirectory)
        {
            foreach (string item in System.IO.Directory.GetFiles(xmlDirectory, "*.xml"))
            {
                var xDoc = new XmlDocument();
                try
                {
                    var Xtr = new XmlTextReader(item);
                    Xtr.XmlResolver = null;
                    xDoc.Load(Xtr);
                    // Parse's XPath queries use the ns0 prefix, so the shared manager has to be
                    // replaced for each document before Parse is called.
                    Nsmgr = new XmlNamespaceManager(xDoc.NameTable);
                    Nsmgr.AddNamespace("ns0", "http://vendor.example/ModbusLayout");
                    Parse(xDoc.DocumentElement);
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// The prefix is matched against the raw manifest names, and slashes are turned into dots
        /// only afterwards. If GetManifestResourceStream then finds no resource, StreamReader
        /// throws, and that resource is skipped by the catch.
        /// </summary>
        public void AddFromResources(string xmlResourcePath)
        {
            var xmlResourceStreams = new List<String>();
            var _assembly = Assembly.GetExecutingAssembly();
            foreach (var resource in _assembly.GetManifestResourceNames())
                if (resource.StartsWith(xmlResourcePath) && ((resource.EndsWith(".xml")) || (resource.EndsWith(".XML"))))
                    xmlResourceStreams.Add(resource);

            foreach (var resourceName in xmlResourceStreams)
            {
                var rn = resourceName;
                if (rn is null)
                    continue;       // whatever: this never happens, just NULLrefcheck since it is never the case
                try
                {
                    rn = rn.Replace("/", ".");
                    rn = rn.Replace("\\", ".");
                    var xDoc = new XmlDocument();
                    var sr = new System.IO.StreamReader(_assembly.GetManifestResourceStream(rn));
                    xDoc.Load(sr);
                    Nsmgr = new XmlNamespaceManager(xDoc.NameTable);
                    Nsmgr.AddNamespace("ns0", "http://vendor.example/ModbusLayout");
                    Parse(xDoc.DocumentElement);
                }
                catch (Exception)
                {
                }
            }
        }

        // Wert des ersten Parameters mit Namen ID zurückgeben, falls nicht vorhanden: UNDEFINED_ID zurückgeben
        public UInt32 GetValueById(String id)
        {
            // Stored ids take precedence; the aliases below are consulted only when the id was not
            // loaded. For example, "0x00000000" gives 0.
            if (_Translation.ContainsKey(id))
                return _Translation[id];
            // Mini-Adapter; Parameter wird immer als "0x00000000" angefragt, aber in der offiziellen Parameterliste heißt die Variable GL_WRV_OFF
            else if (id == "GL_WRV_OFF" || id == "0x00000000")
                return 0x00000000;
            else if (id == "GL_WRV_INVALID")
                return 0xFFFFFFFF;
            return UNDEFINED_ID;
        }

        // ID des ersten Parameters mit Wert Value zurückgeben, falls nicht vorhanden: null zurückgeben
        public string GetIdByValue(UInt32 value)
        {
            // Parameter off ist standardkonform nicht im Register vorhanden -> mit out-of-spec Treatment, also als erstes erschlagen
            if (value == 0x00000000)
                return "GL_WRV_OFF";
            // Zero always gives GL_WRV_OFF, even if a loaded id maps to 0. Otherwise the first
            // match in enumeration order is returned. Some classes share a base value in
            // ParamClassValues, so different ids can produce the same number and only one of them
            // is found.
            foreach (string item in _Translation.Keys)
                if (_Translation[item] == value)
                    return item;
            return null;
        }

        /// <summary>
        /// Must be set for the current document before Parse runs.
        /// </summary>
        XmlNamespaceManager Nsmgr;
        // Zugehörige XML-Datei lesen und die ID-Offset-Verknüpfungen für alle Parameter auswerten
        uint Parse(XmlElement xPmv)
        {
            int pmvExcOffsetCounter = 0;
            // A missing root element adds nothing; the return value is UNDEFINED_ID on every path,
            // and callers ignore it.
            if (xPmv == null)
                return UNDEFINED_ID;
            var classes = xPmv.SelectNodes("ns0:DataSet/ns0:ParameterClass", Nsmgr);
            // Jede Parameterklasse hat unterschiedliche Parameter, bspw. Menüs, Mess- und Regelparameter, etc.
            foreach (XmlNode classDef in classes)
            {
                // A class without ClassId, Hub attribute or Definitions ends parsing of the whole
                // document; entries from earlier classes stay, and later classes are not read.
                var className = classDef.SelectSingleNode("ns0:ClassId", Nsmgr)?.InnerText;
                if (className == null)
                    return UNDEFINED_ID;
                var classHub = classDef.SelectSingleNode("ns0:ClassId/@Hub", Nsmgr)?.InnerText;
                if (classHub == null)
                    return UNDEFINED_ID;
                classHub = classHub.ToUpper();

                // Jede Parameterklasse ist in die Bereiche "Definitions" und "Parameter" unterteilt; in Definitions wird entweder einfach nur ein Freiraum für die XData-Parameter gelassen (IDs "EXIL_OFFSET" und "null")
                var Definitions = classDef.SelectNodes("ns0:Definitions", Nsmgr);
                if (Definitions == null || Definitions.Count == 0)
                    return UNDEFINED_ID;
                // Block index and extra offset restart for each class, so the same index can
                // appear in different classes without producing the same address.
                int defCounter = 0;
                int defAddress = 0;
                bool xData = false;
                foreach (XmlNode definition in Definitions)
                {
                    var paramStructId = definition.SelectSingleNode("ns0:ParameterStructId", Nsmgr)?.InnerText;
                    // Resets for each definition: the struct id takes position 0 and its
                    // parameters follow from position 1.
                    int paramStructPos = 0;
                    // Wenn wir Exil_Offset sehen, erhöhen wir den Offset auf den Exil_Offset
                    if (paramStructId == "EXIL_OFFSET")
                    {
                        if (pmvExcOffsetCounter < defCounter)
                        {
                            return UNDEFINED_ID;
                        }
                        // From here to the end of the class every address gets P_CLASS_EXIL added
                        // and block numbering restarts at 0. The continue means the marker itself
                        // uses no block number.
                        xData = true;
                        paramStructPos = 0;
                        defCounter = pmvExcOffsetCounter;
                        defAddress = 0;
                        continue;
                    }
                    UInt32 exclOffset = (UInt32)(xData ? P_CLASS_EXIL : 0);
                    // Bei X-Data-Reservierungen kommen keine Parameterdefinitionen
                    if (paramStructId != "EXIL_OFFSET" && paramStructId != "null" && !String.IsNullOrEmpty(paramStructId))
                    {
                        // Parameterstruct wird mit Offset gelistet; falls schon gesetzt, passiert nichts - sollten zumindest beide das selbe sein
                        if (!_Translation.ContainsKey(paramStructId))
                            _Translation.Add(paramStructId, Calculate(className, exclOffset, 0x00000100, (UInt32)defAddress, (UInt32)paramStructPos));
                    }
                    paramStructPos += 1;

                    // A definition with no Parameter nodes jumps past the defAddress increment, so
                    // it does not use a block number, and the next definition takes the same
                    // index.
                    var parameters = definition.SelectNodes("ns0:Parameter", Nsmgr);
                    if (parameters == null || parameters.Count == 0)
                        continue;
                    // Jeder Parameter wird mit seinem Offset gelistet
                    foreach (XmlNode param in parameters)
                    {
                        // Parameters without a ParameterId are skipped without taking a position,
                        // unlike duplicate ids.
                        var paramId = param.SelectSingleNode("ns0:ParameterId", Nsmgr)?.InnerText;
                        if (paramId == null)
                            continue;
                        // A duplicate id keeps its first address but still takes up a position,
                        // so the parameters after it keep their places.
                        if (_Translation.ContainsKey(paramId))
                        {
                            paramStructPos += 1;
                            continue;
                        }
                        _Translation.Add(paramId, Calculate(className, exclOffset, 0x00000100, (UInt32)defAddress, (UInt32)paramStructPos));
                        paramStructPos += 1;
                    }
                    // Reached only for definitions that contain at least one Parameter node.
                    defAddress += 1; // nächster Addr.Block bei nächster Parameterdef.
                }
            }
            return UNDEFINED_ID;
        }

        // Kern der Berechnung des entsprechenden ID-Offsets, fließt in Parse-Methode ein
        static uint Calculate(string paramClass, uint paramExilOffset, uint v, uint paramStructAddr, uint paramAddr)
        {
            // Both calls in Parse pass 0x100 as v, so each definition block spans 256 addresses
            // within the class.
            if (!ParamClassValues.ContainsKey(paramClass))
                return UNDEFINED_ID;
            UInt32 classOffset = ParamClassValues[paramClass];
            return (classOffset + paramExilOffset + v * paramStructAddr + paramAddr);
        }
    }
}
