/*
 * Loads a measurement-value specification into static lookup tables and uses them to fill
 * Enumeration instances with channel and measurement-value choices. LoadFromFile must run before
 * the providers, because it maps parameter ids to numeric values and records which parameter ids
 * each sensor type offers for which possibilities. The channel and measurement-value providers
 * walk the device members, match each member's sensor type against those tables and add items. An
 * item's value is either a plain number or a 64-bit sysVar that packs a node address above a
 * measurement value. The label helpers combine node text from the device with the stored labels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using DORRIRIO.KeyModul;

using Landezo.Devices;
using Landezo.Models;
using xGenerator;

namespace Landezo.Configuration
{
    public class MeasValueEnumerationProvider
    {
        /// <summary>
        /// Root of the most recently loaded specification; it is assigned before the null check, so
        /// a load without a root sets it to null and leaves the tables unchanged.
        /// </summary>
        private static XmlElement xml = null;
        /// <summary>
        /// Maps a sensor type name to (parameter id → possibility string); the providers search the
        /// possibility string by substring.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> _SensorTypes = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Maps a parameter id to the translated label of its object id; ToLabel(ulong) reads it.
        /// </summary>
        static Dictionary<string, string> _WrvTypes = new Dictionary<string, string>();
        /// <summary>
        /// Maps a parameter id to its range text with every '*' removed; GetFormatId reads it.
        /// </summary>
        static Dictionary<string, string> _FormatTypes = new Dictionary<string, string>();
        /// <summary>
        /// Maps a short id to a numeric parameter value; only short ids that parse as uint are
        /// stored.
        /// </summary>
        static Dictionary<uint, uint> _ShortIds = new Dictionary<uint, uint>();
        /// <summary>
        /// Two-way mapping between parameter id strings and numeric values, filled from the Pmv and
        /// Wrv folders next to the specification file.
        /// </summary>
        static ParamData.ParameterIdValues _ParamIdMappings = new ParamData.ParameterIdValues();

        public static uint GetParamValue(string paramId)
        {
            return _ParamIdMappings.GetValueById(paramId);
        }

        /// <summary>
        /// Goes from the measurement id to a parameter id and then to its range text; it returns
        /// null when either lookup fails.
        /// </summary>
        public static string GetFormatId(uint measId)
        {
            string id = _ParamIdMappings.GetIdByValue(measId);
            if (id == null) return null;
            if (!_FormatTypes.ContainsKey(id)) return null;
            return _FormatTypes[id];
        }

        /// <summary>
        /// Returns the first non-empty text for the node in brackets, for example "[A]". It returns
        /// an empty string when the node is unknown or has only empty text.
        /// </summary>
        public static string GetNodeText(uint nodeAddr)
        {
            foreach (var i in MatmosDevice.NodeAddr2Txt)
            {
                if (i.Key == nodeAddr)
                {
                    if (i.Value != "")
                        return "[" + i.Value + "]";
                }
            }
            return "";
        }

        public static string ToLabel(uint nodeAddr, DeviceMemberInfo memberInfo)
        {
            // The invalid node address gets the translated WRVOFF text in place of a node label.
            if (nodeAddr == MatmosDevice.CN_INVALID_NODE_ADDR)
            {
                return DeviceModel.Instance.DeviceParameters.DeviceLanguage["WRVOFF"];
            }
            else
            {
                string nodeText = GetNodeText(nodeAddr);
                if (string.IsNullOrEmpty(nodeText)) return memberInfo.Label;
                return nodeText + " " + memberInfo.Label;
            }
        }

        public static string ToLabel(ulong sysVar)
        {
            uint nodeAddr = ToNodeAddr(sysVar);
            string nodeText = "";
            // There is no break here, so the last entry for the node wins, and an empty text is
            // kept as it is.
            foreach (var i in MatmosDevice.NodeAddr2Txt)
            {
                if (i.Key == nodeAddr) nodeText = i.Value;
            }
            uint measValue = ToMeasValue(sysVar);
            string paramId = _ParamIdMappings.GetIdByValue(measValue);
            string wrvText = paramId != null && _WrvTypes.ContainsKey(paramId) ? _WrvTypes[paramId] : "";
            // Node text "A" with label "B" gives "[A] B"; without node text the result is just
            // "B"; with neither it is an empty string.
            string labelText = string.IsNullOrEmpty(nodeText) ? wrvText : "[" + nodeText + "] " + wrvText;
            return labelText;
        }

        public static ulong ToSysVar(uint nodeAddr, uint measValue)
        {
            // The node goes into the upper 32 bits and the measurement value into the lower 32:
            // node 3 with value 7 gives 0x0000000300000007, that is 12884901895.
            ulong value = (((ulong)nodeAddr) << 32) + measValue;
            return value;
        }

        public static uint ToNodeAddr(ulong sysVar)
        {
            // Reverses ToSysVar: 0x0000000300000007 gives node 3.
            uint value = (uint)(sysVar >> 32);
            return value;
        }

        public static uint ToMeasValue(ulong sysVar)
        {
            // Keeps the lower 32 bits: 0x0000000300000007 gives 7.
            uint value = (uint)(sysVar & 0xFFFFFFFF);
            return value;
        }

        /// <summary>
        /// Fills the enumeration with the pH buffer table chosen by another parameter; the first
        /// element of parameters is the id of that parameter.
        /// </summary>
        public static void gl_bBufferOfSet(Enumeration enumeration, int instanceId, object parameters, Type valueType)
        {
            enumeration.Clear();

            string[] block = parameters as string[];
            if (block == null) return;

            string paramId = block[0];

            Member member = DeviceModel.Instance.DeviceParameters.GetMember(instanceId);
            if (member == null) return;

            Parameter param = member.GetByParameterId(paramId);
            // The set value is a device code that is compared with each buffer code in the table
            // below.
            uint value = Convert.ToUInt32(param.ParameterSetValue);

            Enumeration list = null;
            Dictionary<string, string> bufferPossibilities = new Dictionary<string, string>()
            {
                {"PH_PUF_KCM", "CalPhBuffersKCM"}, 
                {"PH_PUF_INGOLD", "CalPhBuffersIngold"},
                {"PH_PUF_MERCK","CalPhBuffersMerck"},
                {"PH_PUF_DIN19267","CalPhBuffersDIN19267"},
                {"PH_PUF_NIST","CalPhBuffersNIST"},
                {"PH_PUF_TOLUSA","CalPhBuffersTolUSA"},
                {"PH_PUF_HAMILTON","CalPhBuffersHamilton"},
                {"PH_PUF_INFRASERV","CalPhBuffersInfraServ"},
                {"PH_PUF_HAMILTON_A","CalPhBuffersHamiltonA"},
                {"PH_PUF_HAMILTON_B","CalPhBuffersHamiltonB"},
                {"PH_PUF_HACH","CalPhBuffersHach"},
                {"PH_PUF_CIBA94","CalPhBuffersCiba94"},
                {"PH_PUF_WTW","CalPhBuffersWTW"},
                {"PH_PUF_REAGECON","CalPhBuffersReagecon"},
                {"PH_PUF_USER_TABLE","CalPhBuffersUser"}
            };

            // The first device code equal to the set value picks the member enumeration paired
            // with it. If no code is equal, the target stays empty after the Clear above.
            foreach (var possibility in bufferPossibilities)
            {
                if (Convert.ToUInt32(DeviceModel.Instance.DeviceParameters.DeviceCodes[possibility.Key]) == value)
                {
                    list = member.MemberEnumerations[possibility.Value];
                    break;
                }
            }
            if (list != null)
            {
                // The same EnumItem objects are added to the target, so both lists refer to the
                // same items.
                foreach (EnumItem item in list)
                {
                    enumeration.Add(item);
                }
            }
        }

        /// <summary>
        /// Lists the measurement values of the one channel selected by another parameter. block[0]
        /// is the possibility text to search for and block[1] is the id of the parameter that holds
        /// the selection.
        /// </summary>
        public static void gl_bMwOfChannelList(Enumeration enumeration, int instanceId, object parameters, Type valueType)
        {
            enumeration.Clear();

            string[] block = parameters as string[];
            if (block == null) return;
            if (block.Length < 2) return;
            string src1 = block[0];
            string src2 = block[1];

            if (src2 == null) return;

            Member member = DeviceModel.Instance.DeviceParameters.GetMember(instanceId);
            if (member == null) return;

            var param = member.GetByParameterId(src2);
            object paramSetVal = param.ParameterSetValue;

            if (paramSetVal == null) return;
            // A ulong selection is a sysVar, so its upper 32 bits are the node, for example
            // 0x0000000300000007 selects node 3. A value of any other type is taken as the node
            // address itself.
            uint selNode = UInt32.MaxValue;
            if (paramSetVal.GetType() == typeof(ulong))
                selNode = (uint)(Convert.ToUInt64(paramSetVal) >> 32);
            else
                selNode = Convert.ToUInt32(paramSetVal);

            List<Member> nodes = DeviceModel.Instance.DeviceParameters.GetMembers();
            // A pseudo member with the GLOBAL sensor type is placed first at the selected address,
            // so global measurement values are listed under that node before its own values.
            nodes.Insert(0, new Member { NodeAddress = selNode, MemberInfo = new DeviceMemberInfo { MeasValuesSensorType = "GLOBAL" } });
            foreach (var i in nodes)
            {
                foreach (var possibility in _SensorTypes)
                {
                    // Only members at the selected address count, and sensor types must match by
                    // exact name.
                    if (i.MemberInfo.MeasValuesSensorType == possibility.Key && i.NodeAddress == selNode)
                    {
                        foreach (var k in possibility.Value)
                        {
                            // Substring match against the padded possibility string built in
                            // LoadFromFile.
                            if (k.Value.Contains(src1))
                            {
                                uint measVal = _ParamIdMappings.GetValueById(k.Key);
                                ulong sysVar = ToSysVar(i.NodeAddress, measVal);
                                string label = ToLabel(sysVar);

                                // A ulong target stores the sysVar; any other target stores only
                                // the measurement value. In both cases ContainsValue skips a value
                                // that is already listed.
                                if (valueType == typeof(ulong))
                                {
                                    if (!enumeration.ContainsValue(sysVar))
                                        enumeration.Add(new EnumItem(sysVar, null, instanceId, label));
                                }
                                else
                                {
                                    if (!enumeration.ContainsValue(measVal))
                                        enumeration.Add(new EnumItem(measVal, null, instanceId, label));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists the channels usable by one calculation block. The block's measuring class is read
        /// from the member at a fixed node address, and every channel whose sensor type falls in
        /// that class's group is added with its node address. The enumeration is not cleared here;
        /// gl_bChannelList clears it before calling.
        /// </summary>
        public static void gl_bChannelListOfCalc(Enumeration enumeration, int instanceId, string possibility, Type valueType)
        {
            Member globalNode = DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(4294967141u);
            if (globalNode == null) return;

            List<Member> channelNodes = DeviceModel.Instance.DeviceParameters.GetMembersSortedByNodeAddress2();

            // A possibility other than GG_CALC1 or GG_CALC2 gives class 0, and then a channel
            // appears only if one of the group device codes equals 0.
            uint classOfCalc = (possibility == "GG_CALC1")
                ? Convert.ToUInt32(globalNode.GetByParameterId("P_SYS_U8_CB1_SEL_MEASURING_CLASS").ParameterSetValue)
                : (possibility == "GG_CALC2")
                ? Convert.ToUInt32(globalNode.GetByParameterId("P_SYS_U8_CB2_SEL_MEASURING_CLASS").ParameterSetValue)
                : 0;

            foreach (Member i in channelNodes)
            {
                bool show = false;
                // Sensor types are grouped into pH/ORP, oxygen and conductivity groups, and a
                // channel is shown only when its group's device code equals the selected class.
                // Types not listed here are never shown.
                switch (i.MemberInfo.MeasValuesSensorType)
                {
                    case "MS_PH_A9":
                    case "MS_PH_V1":
                    case "MS_PHORP":
                    case "MS_ISF":
                    case "MS_ISF_V1":
                    case "MS_ORP":
                    case "MS_ORP_V1":
                    case "PH030":
                    case "PHI_035":
                    case "PHI_035_ISM":
                    case "KI_PH":
                    case "KI_PH_ISM":
                        if (classOfCalc == DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_CB_PH_PH"])
                        {
                            show = true;
                        }
                        break;
                    case "MS_OXY":
                    case "MS_OXY_V1":
                    case "OXY067":
                    case "OXY067_ISM":
                    case "KI_OXY":
                    case "KI_OXY_ISM":
                    case "MB_DO":
                        if (classOfCalc == DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_CB_OXY_OXY"])
                        {
                            show = true;
                        }
                        break;
                    case "MS_COND":
                    case "MS_CONDI":
                    case "CC_041":
                    case "KI_COND":
                    case "TC_051":
                    case "KI_CONDI":
                        if (classOfCalc == DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_CB_CC_CC"])
                        {
                            show = true;
                        }
                        break;
                    default:
                        break;
                }
                if (show)
                {
                    string label = ToLabel(i.NodeAddress, i.MemberInfo);
                    // An empty label falls back to the translated WRVOFF text.
                    if (label == "") label = DeviceModel.Instance.DeviceParameters.DeviceLanguage["WRVOFF"];
                    // The value is the bare uint node address, whatever valueType asks for.
                    enumeration.Add(new EnumItem(i.NodeAddress, null, instanceId, label));
                }
            }
        }

        /// <summary>
        /// Sized once, at static initialisation, from the count of NodeAddr2Txt, and refilled from
        /// that list on each comparison.
        /// </summary>
        static uint[] NodeAddrArr = new uint[MatmosDevice.NodeAddr2Txt.Count];

        /// <summary>
        /// Orders sysVar items. A left item with measurement value 0 sorts first, even against
        /// another zero, and then a right item with 0. All other items follow the position of their
        /// node address in NodeAddr2Txt; an address missing from that list gets index -1 and sorts
        /// before every listed address.
        /// </summary>
        private static int CompareByNodeAddr(EnumItem x, EnumItem y)
        {
            uint lMeas = ToMeasValue(Convert.ToUInt64(x.Value));
            if (lMeas == 0) return -1;

            uint rMeas = ToMeasValue(Convert.ToUInt64(y.Value));
            if (rMeas == 0) return 1;

            uint lNodeAddr = ToNodeAddr(Convert.ToUInt64(x.Value));
            uint rNodeAddr = ToNodeAddr(Convert.ToUInt64(y.Value));

            for (int i = 0; i < MatmosDevice.NodeAddr2Txt.Count; i++)
                NodeAddrArr[i] = MatmosDevice.NodeAddr2Txt[i].Key;

            int idxl = Array.IndexOf<uint>(NodeAddrArr, lNodeAddr);
            int idxr = Array.IndexOf<uint>(NodeAddrArr, rNodeAddr);
            if (idxl > idxr)
                return 1;
            else if (idxl == idxr)
                return 0;
            else
                return -1;
        }

        /// <summary>
        /// Returns 0 for a short id that is not known.
        /// </summary>
        public static uint GetWrvIdByShortId(uint shortId)
        {
            if (_ShortIds.ContainsKey(shortId)) return _ShortIds[shortId];
            return 0;
        }

        /// <summary>
        /// Reverse lookup by linear search; if no short id maps to wrvId, wrvId itself is returned.
        /// </summary>
        public static uint GetShortIdByWrvId(uint wrvId)
        {
            foreach (uint shortId in _ShortIds.Keys)
            {
                if (_ShortIds[shortId] == wrvId)
                    return shortId;
            }
            return wrvId;
        }

        /// <summary>
        /// Lists channels rather than measurement values, and parameters must be a non-empty
        /// string[]. GG_CALC1 and GG_CALC2 are handed to gl_bChannelListOfCalc. For any other
        /// value, a member is listed when its sensor type has a parameter id whose possibility
        /// string contains param0.
        /// </summary>
        public static void gl_bChannelList(Enumeration enumeration, int instanceId, object parameters, Type valueType)
        {
            enumeration.Clear();
            var param0 = ((String[])parameters)[0];

            if (param0 == "GG_CALC1" || param0 == "GG_CALC2")
            {
                gl_bChannelListOfCalc(enumeration, instanceId, param0, valueType);
            }
            else
            {
                List<Member> nodes = DeviceModel.Instance.DeviceParameters.GetMembersSortedByNodeAddress2();
                // A pseudo GLOBAL member at UInt32.MaxValue comes first, so global values get a
                // channel entry ahead of the sorted members.
                nodes.Insert(0, new Member { NodeAddress = UInt32.MaxValue, MemberInfo = new DeviceMemberInfo { MeasValuesSensorType = "GLOBAL" } });

                foreach (var i in nodes)
                {
                    foreach (var possibility in _SensorTypes)
                    {
                        if (i.MemberInfo.MeasValuesSensorType == possibility.Key)
                        {
                            foreach (var k in possibility.Value)
                            {
                                if (k.Value.Contains(param0))
                                {
                                    string label = ToLabel(i.NodeAddress, i.MemberInfo);
                                    if (label == "") label = DeviceModel.Instance.DeviceParameters.DeviceLanguage["WRVOFF"];

                                    if (valueType == typeof(ulong))
                                    {
                                        // With a ulong target the node is packed as a sysVar with
                                        // measurement value 0, so node 3 gives 0x0000000300000000;
                                        // otherwise the bare node address is stored.
                                        ulong sysVar = ToSysVar(i.NodeAddress, 0);
                                        if (!enumeration.ContainsValue(sysVar))
                                            enumeration.Add(new EnumItem(sysVar, null, instanceId, label));
                                    }
                                    else
                                    {
                                        if (!enumeration.ContainsValue(i.NodeAddress))
                                            enumeration.Add(new EnumItem(i.NodeAddress, null, instanceId, label));
                                    }
                                    // One hit per member and sensor type entry is enough, so the
                                    // search over its parameter ids stops at the first match.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists measurement values for all channels rather than one selected channel. The values
        /// are always sysVars, whatever valueType asks for, and the pseudo GLOBAL member sits at
        /// node address 0 here.
        /// </summary>
        public static void gl_bMwList(Enumeration enumeration, int instanceId, object parameters, Type valueType)
        {
            enumeration.Clear();
            var param0 = ((String[])parameters)[0];
            
            List<Member> nodes = DeviceModel.Instance.DeviceParameters.GetMembersSortedByNodeAddress2();
            nodes.Insert(0, new Member { NodeAddress = 0, MemberInfo = new DeviceMemberInfo { MeasValuesSensorType = "GLOBAL" } });

            foreach (var i in nodes)
            {
                foreach (var possibility in _SensorTypes)
                {
                    if (i.MemberInfo.MeasValuesSensorType == possibility.Key)
                    {
                        foreach (var k in possibility.Value)
                        {
                            if (k.Value.Contains(param0))
                            {
                                // The parameter id becomes its numeric measurement value, which is
                                // packed with the member's node address and labelled through
                                // ToLabel(ulong).
                                uint measVal = _ParamIdMappings.GetValueById(k.Key);
                                ulong sysVar = ToSysVar(i.NodeAddress, measVal);
                                string label = ToLabel(sysVar);

                                if (!enumeration.ContainsValue(sysVar))
                                    enumeration.Add(new EnumItem(sysVar, null, instanceId, label));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds all static tables from a specification file and must run before any provider.
        /// Parameter id mappings are added from the Pmv and Wrv folders next to the file.
        /// </summary>
        public static void LoadFromFile(string xmlSpecFilePath)
        {
            XmlDocument doc = XmlHelper.LoadCachedXmlFile(xmlSpecFilePath);
            xml = doc.DocumentElement;
            // If the document has no root element, the tables from an earlier load are left as
            // they are.
            if (xml == null) return;

            _FormatTypes.Clear();
            _ShortIds.Clear();
            _SensorTypes.Clear();
            _WrvTypes.Clear();
            
            _ParamIdMappings.AddFromDirectory(Path.Combine(Path.GetDirectoryName(xmlSpecFilePath), "Pmv"));
            _ParamIdMappings.AddFromDirectory(Path.Combine(Path.GetDirectoryName(xmlSpecFilePath), "Wrv"));

            List<string> possibilities = new List<string>();
            // The F attribute of each OZ element names one possibility, and this order sets the
            // field order of every possibility string.
            foreach (XmlNode possibility in XmlHelper.SelectNodes(xml, "ns0:Globals/ns0:Structure/ns0:OZ"))
            {
                possibilities.Add(possibility.Attributes["F"].Value);
            }

            Dictionary<string, string> shortIdDefault = new Dictionary<string, string>();
            foreach (XmlNode measurementValue in XmlHelper.SelectNodes(xml, "ns0:DataSet/ns0:MeasurementValue"))
            {
                string objectId = XmlHelper.GetValue(measurementValue, "ns0:ObjectId");
                string paramId = XmlHelper.GetValue(measurementValue, "ns0:Parameter/ns0:ParameterId");
                string shortId = XmlHelper.GetValue(measurementValue, "ns0:Parameter/ns0:ShortId");
                string range = XmlHelper.GetValue(measurementValue, "ns0:Parameter/ns0:Range")?.Replace("*", "");
                string label = XmlHelper.GetValue(measurementValue, "ns0:Label");

                if (_WrvTypes.ContainsKey(paramId))
                {
                }
                else
                {
                    // The label is found in the device language table by object id, not by
                    // parameter id.
                    _WrvTypes.Add(paramId, DeviceModel.Instance.DeviceParameters.DeviceLanguage[objectId]);
                }
                // The first range for a parameter id wins, as with the labels.
                if (!_FormatTypes.ContainsKey(paramId))
                    _FormatTypes.Add(paramId, range);
                if (shortId != null)
                {
                    // A short id that does not parse as uint is skipped, and the first parameter
                    // value stored for a short id is kept.
                    uint sid = 0;
                    uint val = _ParamIdMappings.GetValueById(paramId);
                    if (UInt32.TryParse(shortId, out sid))
                        if (!_ShortIds.ContainsKey(sid))
                            _ShortIds.Add(sid, val);
                }

                List<string> useInPossibility = new List<string>();
                foreach (string possibility in possibilities)
                {
                    string oz = XmlHelper.GetValue(measurementValue, "ns0:Possibility/ns0:OZ[@F='" + possibility + "']");
                    // Each field is right-aligned to its possibility name's width. With
                    // possibilities "AB" and "XYZ", a measurement value offered only for XYZ gives
                    // " 0 + XYZ". A search text that is part of a longer possibility name matches
                    // as well.
                    string format = string.Format("{{0,{0}}}", possibility.Length);
                    if (!string.IsNullOrEmpty(oz))
                    {
                        useInPossibility.Add(string.Format(format, possibility));
                    }
                    else
                    {
                        useInPossibility.Add(string.Format(format, "0"));
                    }
                }
                // Each child of SensorType with non-empty text registers this parameter id under
                // the element name with "ns0:" removed, and the first possibility string kept for
                // a sensor type and id wins.
                XmlNodeList sensorTypes = XmlHelper.SelectNodes(measurementValue, "ns0:SensorType/*");
                foreach (XmlNode sensorType in sensorTypes)
                {
                    string sensorTypeName = sensorType.Name.Replace("ns0:", "");
                    string sensorTypeValue = sensorType.InnerText;
                    if (!string.IsNullOrEmpty(sensorTypeValue))
                    {
                        if (!_SensorTypes.ContainsKey(sensorTypeName))
                        {
                            _SensorTypes.Add(sensorTypeName, new Dictionary<string, string>());
                        }
                        if (!_SensorTypes[sensorTypeName].ContainsKey(paramId))
                            _SensorTypes[sensorTypeName].Add(paramId, string.Join(" + ", useInPossibility.ToArray()));
                    }
                }
            }
        }
    }
}
