/*
 * Loads one device's composition from an XML description, either from disk or from embedded
 * resources, and answers class-id based lookups on it. Loading first builds the generated-code
 * mapping, the TAN option wrapper and the parameter-id table, and only then extracts the member
 * entries, because extracting a member's PMV table needs the generated codes. Entries keep
 * document order and are searched linearly; most lookups take the first entry whose class id
 * matches. TAN option queries are passed straight to the TAN option wrapper, and parameter ids are
 * mapped back to define strings through the tables loaded from the Pmv and Wrv folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

namespace ParamData
{
    public class DeviceCompositionWrapper
    {
        /// <summary>
        /// One Member element of the selected device composition; PmvTable and MenuRootParam stay
        /// null when the XML omits them.
        /// </summary>
        private class Entry
        {
            public uint ClassId { get; set; }
            public VCard DefaultVCard { get; set; }
            public byte MemberType { get; set; }
            public NvmInfoHolder NvmInfo { get; set; }
            public string Label { get; set; }
            public PmvTable PmvTable { get; set; }
            public string MenuRootParam { get; set; }
        }

        /// <summary>
        /// Byte count and the two NVM ids of a member, parsed as decimal numbers.
        /// </summary>
        public class NvmInfoHolder
        {
            public ushort ByteCount { get; set; }
            public byte NvmIdA { get; set; }
            public byte NvmIdB { get; set; }
        }

        public static HashSet<string> EncounteredUnknownDefaultStrings { get; set; } = new HashSet<string>();

        /// <summary>
        /// Set only by the two Load methods; the instance methods expect them to be filled.
        /// </summary>
        private GeneratedCodes _gc;
        private TanOptionsWrapper _to;
        private ParameterIdValues _parameterIdValues;

        /// <summary>
        /// Two-step lookup: the define id is mapped to a string by the generated codes, which must
        /// then parse as a hex ("0x"-prefixed) or decimal uint; a failure at either step returns
        /// false with value 0.
        /// </summary>
        public bool TryGeneratedCodesMapping(string defineId, out uint value)
        {
            string valueStr;
            if (_gc.TryMapping(defineId, out valueStr))
            {
                if (TryUInt32FromString(valueStr, out value))
                {
                    return true;
                }
            }
            value = 0u;
            return false;
        }

        /// <summary>
        /// Filled by ExtractEntries in document order; duplicate class ids are kept, and
        /// LabelFromClassIdAndVCard tells them apart by module id.
        /// </summary>
        private List<Entry> _entries = new List<Entry>();

        /// <summary>
        /// Private so that instances come only from LoadFromFile or LoadFromResource, which fill
        /// every field.
        /// </summary>
        private DeviceCompositionWrapper()
        { }

        /// <summary>
        /// Companion files are resolved relative to the XML file's directory, with parameter ids
        /// read from its "Pmv" and "Wrv" subfolders.
        /// </summary>
        public static DeviceCompositionWrapper LoadFromFile(string filePath, string deviceLabel)
        {
            string directoryPath = Path.GetDirectoryName(filePath);
            var doc = new System.Xml.XmlDocument();
            doc.Load(filePath);

            var dcw = new DeviceCompositionWrapper();
            // Must run before ExtractEntries, which passes _gc into PmvTable loading.
            dcw._gc = GeneratedCodes.LoadFromFile(doc, directoryPath);
            dcw._to = TanOptionsWrapper.LoadFromFile(doc, directoryPath, deviceLabel);
            dcw._parameterIdValues = new ParameterIdValues();
            dcw._parameterIdValues.AddFromDirectory(Path.Combine(directoryPath, "Pmv"));
            dcw._parameterIdValues.AddFromDirectory(Path.Combine(directoryPath, "Wrv"));
            dcw.ExtractEntries(doc, directoryPath, false, deviceLabel);
            return dcw;
        }

        /// <summary>
        /// Resource names use dots as separators, so the "directory" is the name with its last two
        /// dot segments removed, e.g. "Res.Data.DeviceComposition.xml" gives "Res.Data"; sibling
        /// resources are then addressed as "Res.Data.Pmv" and so on.
        /// </summary>
        public static DeviceCompositionWrapper LoadFromResource(string resourcePath, string deviceLabel)
        {
            if (!resourcePath.EndsWith(".xml"))
            {
                throw new ArgumentException("Ressource muss XML-Datei sein");
            }
            int dotIndex = resourcePath.LastIndexOf('.');
            int directoryDotIndex = resourcePath.Substring(0, dotIndex).LastIndexOf('.');
            var directoryPath = resourcePath.Substring(0, directoryDotIndex); // Remove file name

            var doc = new System.Xml.XmlDocument();
            // The resource is looked up in this assembly only.
            doc.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath));

            var dcw = new DeviceCompositionWrapper();
            dcw._gc = GeneratedCodes.LoadFromResource(doc, directoryPath);
            dcw._to = TanOptionsWrapper.LoadFromResource(doc, directoryPath, deviceLabel);
            dcw._parameterIdValues = new ParameterIdValues();
            dcw._parameterIdValues.AddFromResources(directoryPath + ".Pmv");
            dcw._parameterIdValues.AddFromResources(directoryPath + ".Wrv");
            dcw.ExtractEntries(doc, directoryPath, true, deviceLabel);
            return dcw;
        }

        /// <summary>
        /// Selects every Member of the DeviceComposition whose Device child equals deviceLabel and
        /// turns each into an Entry; any member lacking one of the seven required children aborts
        /// loading with an exception.
        /// </summary>
        private void ExtractEntries(System.Xml.XmlDocument dcDoc, string baseDirPath, bool resourceMode, string deviceLabel)
        {
            var nsmgr = HCDC.XmlNSMFactory.Build(dcDoc);

            // deviceLabel is pasted into the XPath literal between single quotes.
            string path = "ns0:DataSet/ns0:DeviceComposition[ns0:Device='" + deviceLabel + "']/ns0:Member";
            var nodes = dcDoc.DocumentElement.SelectNodes(path, nsmgr);
            if (nodes == null)
            {
                throw new Exception("DeviceComposition.xml fehlerhaft: keine Komposition für Label " + deviceLabel);
            }
            foreach (System.Xml.XmlNode node in nodes)
            {
                string classIdStr = node.SelectSingleNode("ns0:ClassId", nsmgr)?.InnerText;
                string memberType = node.SelectSingleNode("ns0:MemberType", nsmgr)?.InnerText;
                string byteCount = node.SelectSingleNode("ns0:ByteCount", nsmgr)?.InnerText;
                string nvmIdA = node.SelectSingleNode("ns0:NvmIdA", nsmgr)?.InnerText;
                string nvmIdB = node.SelectSingleNode("ns0:NvmIdB", nsmgr)?.InnerText;
                string label = node.SelectSingleNode("ns0:Label", nsmgr)?.InnerText;
                string vCardHexString = node.SelectSingleNode("ns0:VCard", nsmgr)?.InnerText;
                if (classIdStr == null || memberType == null || label == null || vCardHexString == null || byteCount == null || nvmIdA == null || nvmIdB == null)
                {
                    throw new Exception("DeviceComposition.xml fehlerhaft bei " + node.ToString());
                }
                string pmvClassIdStr = node.SelectSingleNode("ns0:PmvClassId", nsmgr)?.InnerText;
                string pmvFileRefPath = node.SelectSingleNode("ns0:pmv-File", nsmgr)?.InnerText;
                string menuRootParam = node.SelectSingleNode("ns0:MenuRootParam", nsmgr)?.InnerText;

                PmvTable pmvTable = null;
                // A PMV table is loaded only when both the pmv-File reference and PmvClassId are
                // present; otherwise the entry has none.
                if (pmvFileRefPath != null && pmvClassIdStr != null)
                {
                    if (resourceMode)
                    {
                        // Turns a relative file reference such as "Sub/File.xml" into the resource
                        // name "<base>.Sub.File.xml".
                        string pmvFileResourcePath = baseDirPath + "." + pmvFileRefPath.Replace('/', '.').Replace('\\', '.');
                        pmvTable = PmvTable.LoadFromResource(pmvFileResourcePath, pmvClassIdStr, deviceLabel, _gc);
                    }
                    else
                    {
                        string pmvFilePath = Path.Combine(baseDirPath, pmvFileRefPath);
                        pmvTable = PmvTable.LoadFromFile(pmvFilePath, pmvClassIdStr, deviceLabel, _gc);
                    }
                }
                // Class id accepts hex with a "0x" prefix or decimal; byte count and NVM ids below
                // accept decimal only.
                uint classId = ReqUInt32FromString(classIdStr);
                byte mt = HCDC.MemberType.FromTypeString(memberType, classId);

                var nvmInfo = new NvmInfoHolder()
                {
                    ByteCount = ReqUShortFromString(byteCount),
                    NvmIdA = ReqByteFromString(nvmIdA),
                    NvmIdB = ReqByteFromString(nvmIdB),
                };

                _entries.Add(new Entry()
                {
                    ClassId = classId,
                    DefaultVCard = VCard.BuildFromHexString(vCardHexString),
                    Label = label,
                    MemberType = mt,
                    NvmInfo = nvmInfo,
                    PmvTable = pmvTable,
                    MenuRootParam = menuRootParam
                });
            }
        }

        /// <summary>
        /// Only a lowercase "0x" prefix selects hex parsing, so "0x1A" yields 26 while "0X1A" goes
        /// to the decimal parser and fails. A bare "0x" leaves an empty string and returns false. A
        /// null str is not accepted, since its Length is read first.
        /// </summary>
        public static bool TryUInt32FromString(string str, out uint result)
        {
            const string hexprefix = @"0x";
            if ((str.Length >= hexprefix.Length) && str.Substring(0, hexprefix.Length) == hexprefix)
            {
                str = str.Substring(hexprefix.Length);
                if (UInt32.TryParse(str, System.Globalization.NumberStyles.HexNumber, null, out uint hexResult))
                {
                    result = hexResult;
                    return true;
                }
            }
            else
            {
                if (UInt32.TryParse(str, out uint decResult))
                {
                    result = decResult;
                    return true;
                }
            }
            result = 0u;
            return false;
        }


        /// <summary>
        /// Both header builders are static on PmvTable and only use this instance's generated
        /// codes.
        /// </summary>
        public ParamDataSectionDescription BuildDeviceHeader()
        {
            return PmvTable.BuildDeviceHeader(_gc);
        }

        public ParamDataSectionDescription BuildMemberHeader()
        {
            return PmvTable.BuildMemberHeader(_gc);
        }
        /// <summary>
        /// Throwing counterpart of TryUInt32FromString, used where a malformed XML value must stop
        /// loading.
        /// </summary>
        internal static uint ReqUInt32FromString(string str)
        {
            if (TryUInt32FromString(str, out uint result))
            {
                return result;
            }
            throw new Exception("String '" + str + "' konnte nicht zu UInt32 geparst werden");
        }
        /// <summary>
        /// Decimal only, range 0 to 65535; a "0x" value throws.
        /// </summary>
        internal static ushort ReqUShortFromString(string str)
        {
            if (UInt16.TryParse(str, out ushort result))
            {
                return result;
            }
            throw new Exception("String '" + str + "' konnte nicht zu UInt32 geparst werden");
        }

        /// <summary>
        /// Decimal only, range 0 to 255.
        /// </summary>
        internal static byte ReqByteFromString(string str)
        {
            if (Byte.TryParse(str, out byte result))
            {
                return result;
            }
            throw new Exception("String '" + str + "' konnte nicht zu byte geparst werden");
        }

        public byte MemberTypeFromClassID(uint classID)
        {
            return GetFirstEntryWithClassId(classID).MemberType;
        }

        public NvmInfoHolder NvmInfoFromClassID(uint classID)
        {
            return GetFirstEntryWithClassId(classID).NvmInfo;
        }

        /// <summary>
        /// Member type 4 marks members whose label depends on the VCard's module id; only the first
        /// entry with the class id is checked.
        /// </summary>
        public bool MemberHasModulId(uint classId)
        {
            var entry = GetFirstEntryWithClassId(classId);
            return entry.MemberType == 4;
        }

        /// <summary>
        /// Returns the first entry with the class id, skipping entries whose default module id
        /// differs when the member type requires a module id. Throws KeyNotFoundException when no
        /// entry matches, including when the class id is unknown, which already throws inside
        /// MemberHasModulId.
        /// </summary>
        public string LabelFromClassIdAndVCard(uint classId, VCard vCard)
        {
            bool hasModuleId = MemberHasModulId(classId);
            foreach (var entry in _entries)
            {
                if (entry.ClassId == classId)
                {
                    if (hasModuleId && entry.DefaultVCard.ModuleID != vCard.ModuleID)
                    {
                        continue;
                    }
                    return entry.Label;
                }
            }
            throw new KeyNotFoundException();
        }

        /// <summary>
        /// Returns null for members that were loaded without a PMV table.
        /// </summary>
        public ParamDataSectionDescription SectionDescriptionFromClassID(uint classID)
        {
            return GetFirstEntryWithClassId(classID).PmvTable?.BuildSectionDescription(_gc);
        }

        public string MenuRootParamFromClassID(uint classID)
        {
            return GetFirstEntryWithClassId(classID).MenuRootParam;
        }

        /// <summary>
        /// Reverse lookup over the ids loaded from the Pmv and Wrv folders; an unknown id throws
        /// instead of returning null.
        /// </summary>
        public string DefineStringFromParameterId(uint parameterId)
        {
            string defineString = _parameterIdValues.GetIdByValue(parameterId);
            if (defineString == null)
            {
                throw new Exception(string.Format("ParameterId {0} konnte nicht in DefineString übersetzt werden.", parameterId));
            }

            return defineString;
        }

        /// <summary>
        /// The TAN option members below delegate unchanged to the wrapper built for the same device
        /// label.
        /// </summary>
        public bool TryGetTanOptionDefinition(string tanId, out uint bitMask)
        {
            return _to.TryGetTanOptionDefinition(tanId, out bitMask);
        }

        public bool? TanOptionDeviceOverride(uint bitMask)
        {
            return _to.DeviceOverrideFromBitMask(bitMask);
        }

        public HashSet<string> GetAllTanIds()
        {
            return _to.GetAllTanIds();
        }

        public string LabelFromTanId(string tanId)
        {
            return _to.LabelFromTanId(tanId);
        }

        public uint OptionMaskFromTanId(string tanId)
        {
            return _to.OptionMaskFromTanId(tanId);
        }

        /// <summary>
        /// Linear search returning the first match; an unknown id throws with the id padded to
        /// eight hex digits, e.g. 255 is shown as "0x000000FF".
        /// </summary>
        private Entry GetFirstEntryWithClassId(uint classID)
        {
            foreach (var entry in _entries)
            {
                if (entry.ClassId == classID)
                {
                    return entry;
                }
            }
            string classIdStr = "0x" + classID.ToString("X8");
            throw new KeyNotFoundException("Keinen Eintrag mit ClassID (" + classIdStr + ") in DeviceComposition gefunden"); ;
        }

    }
}
