/*
 * Builds, for one device class, a dictionary from member type to the list of members described in
 * a spec XML, and finds members again by class id, by VCard or by module id. A load method reads
 * the document, then InitializeDeviceComposition clears the dictionary. It parses each Member of
 * the matching DeviceComposition entries into a DeviceMemberInfo, turning hex text fields into
 * numbers. The lookups walk all member lists in key order and return the first hit.
 * DeviceMemberInfo holds the parsed fields, plus Label, image and module id properties computed on
 * each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Windows.Media.Imaging;

using Landezo.Utils;

namespace Landezo.Configuration
{
    /// <summary>
    ///     Stellt die Eigenschaften eines Gerätes in Abhängigkeit von CanDeviceCId/CanInstId bereit.
    /// </summary>
    public class DeviceComposition : ObservableDictionary<string, List<DeviceMemberInfo>>
    {
        private XmlElement xml = null;


        public DeviceComposition()   { }
        
        public void LoadFromFile(string xmlSpecFilePath, String deviceClass)
        {
            xml = xGenerator.XmlHelper.LoadXmlFile(xmlSpecFilePath).DocumentElement;
            InitializeDeviceComposition(deviceClass);
        }

        public void LoadFromResource(string resKey, String deviceClass)
        {
            xml = xGenerator.XmlHelper.LoadXmlResource(resKey).DocumentElement;
            InitializeDeviceComposition(deviceClass);
        }


        private void InitializeDeviceComposition(String deviceClass)
        {
            // Clearing comes before the null check, so a reload without a document leaves the
            // dictionary empty.
            Clear();

            if (xml == null)
                return;

            // The XPath compares Device with the upper-cased class name, so class "Stratos"
            // selects only entries whose Device text is exactly "STRATOS".
            XmlNodeList xmlDefines = xGenerator.XmlHelper.SelectNodes(xml, "ns0:DataSet/ns0:DeviceComposition[ns0:Device='" + deviceClass.ToUpper() + "']");
            foreach (XmlElement xmlDefine in xmlDefines)
            {
                string Device = xGenerator.XmlHelper.GetValue(xmlDefine, "ns0:Device");
                // Skips the entry when the stored name does not match the device class, ignoring
                // case. Example: "Stratos" reads both "Stratos" and "STRATOS".
                if (!String.Equals(Device, deviceClass, StringComparison.OrdinalIgnoreCase))
                    continue;
                XmlNodeList xmlMemberDefines = xGenerator.XmlHelper.SelectNodes(xmlDefine, "ns0:Member");
                foreach (XmlNode xmlMember in xmlMemberDefines)
                {
                    string LabelKey = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:Label");
                    string Image = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:Image");
                    string ClassId = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:ClassId");
                    string ConstInstId = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:ConstInstId");
                    string SupportsChildren = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:SupportsChildren");
                    string PmvClassId = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:PmvClassId");
                    string MeasValuesSensorType = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:MeasValuesSensorType");
                    string pmvFile = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:pmv-File");
                    string MenuRootParam = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:MenuRootParam");

                    string MemberType = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:MemberType");
                    string ModulId = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:ModulId");
                    string VCard = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:VCard");
                    string NvmIdA = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:NvmIdA");
                    string NvmIdB = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:NvmIdB");
                    string byteCount = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:ByteCount");
                    // A missing MaxOccur defaults to "255", and missing flags and ranges become
                    // empty text, so the ToLower and Split calls below always get a string.
                    string sMaxOccur = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:MaxOccur") ?? "255";
                    string sExVariant = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:ExVariant") ?? "";
                    string sRemoveable = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:Removeable") ?? "";
                    string sNodeAddrRange = xGenerator.XmlHelper.GetValue(xmlMember, "ns0:NodeAddrRange") ?? "";

                    // Each MemberType gets a list on first use. The list is created before the
                    // ClassId check, so a type whose members are all skipped keeps an empty list.
                    if (!ContainsKey(MemberType))
                        this[MemberType] = new List<DeviceMemberInfo>();

                    // Hex prefixes in either case are removed so that HexNumber parsing accepts
                    // the text; e.g. "0x104" becomes "104" and parses to 0x104.
                    ClassId        = ClassId?.Replace("0x", "")?.Replace("0X", "");
                    ConstInstId    = ConstInstId?.Replace("0x", "")?.Replace("0X", "");
                    ModulId        = ModulId?.Replace("0x", "")?.Replace("0X", "");
                    VCard          = VCard?.Replace("0x", "")?.Replace("0X", "");
                    sNodeAddrRange = sNodeAddrRange?.Replace("0x", "")?.Replace("0X", "");

                    UInt32 classId = 0x00;
                    // A member whose ClassId is missing or not hex is left out entirely.
                    if (!UInt32.TryParse(ClassId, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out classId))
                        continue;

                    // 0xFFFF stands for no fixed instance id. Only a present but unparsable
                    // ConstInstId skips the member.
                    UInt16 constInstId = 0xFFFF;
                    if (ConstInstId != null)
                        if (!UInt16.TryParse(ConstInstId, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out constInstId))
                            continue;

                    byte moduleId = 0x00;
                    byte.TryParse(ModulId, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out moduleId);

                    byte[] vcard = VCard.HexStringToByteArray();

                    byte NmvIdAByte = 0x00;
                    byte NmvIdBByte = 0x00;
                    // NvmIdA and NvmIdB are parsed as decimal, unlike the hex fields above; a
                    // failed parse gives 0.
                    byte.TryParse(NvmIdA, out NmvIdAByte);
                    byte.TryParse(NvmIdB, out NmvIdBByte);
                    int maxOccur = 255;
                    // A MaxOccur that is present but not numeric becomes 0, not 255, because
                    // TryParse writes 0 on failure.
                    int.TryParse(sMaxOccur, out maxOccur);

                    // Default range when none is given: 0xFFFFFF00 to 0xFFFFFFFF. A single value
                    // gives min = max; "A-B" gives two bounds. In the "A-B" form a failed TryParse
                    // resets its bound to 0.
                    UInt32 nodeAddrRangeMin = 0xFFFFFF00;
                    UInt32 nodeAddrRangeMax = 0xFFFFFFFF;
                    // Example: "10-1F" gives min 0x10 and max 0x1F. An empty range splits into one
                    // empty part, fails to parse and keeps the defaults. Three or more parts also
                    // keep the defaults.
                    string[] nodeAddr = sNodeAddrRange.Split('-');
                    if (nodeAddr.Length == 1)
                    {
                        UInt32 nodeAddrSingle;
                        if(UInt32.TryParse(nodeAddr[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out nodeAddrSingle ))
                            nodeAddrRangeMin = nodeAddrRangeMax = nodeAddrSingle;
                    }
                    else if(nodeAddr.Length == 2)
                    {
                        UInt32.TryParse(nodeAddr[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out nodeAddrRangeMin);
                        UInt32.TryParse(nodeAddr[1], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out nodeAddrRangeMax);
                    }

                    UInt32 ByteCountUint = 0x00;
                    // ByteCount is decimal and gives 0 when missing or unparsable.
                    UInt32.TryParse(byteCount, out ByteCountUint);

                    List<DeviceMemberInfo> members = this[MemberType] as List<DeviceMemberInfo>;
                    // ExVariant and IsRemoveable are true when their text contains an x in either
                    // case, e.g. "X". SupportsChilds is true for any non-empty text.
                    members.Add(new DeviceMemberInfo()
                    {
                        Type = MemberType,
                        LabelKey = LabelKey,
                        Image = Image,
                        ClassId = classId,
                        ConstInstanceId = constInstId,
                        VCard = vcard,
                        MeasValuesSensorType = MeasValuesSensorType,
                        SupportsChilds = !String.IsNullOrEmpty(SupportsChildren),
                        MenuRootParam = MenuRootParam,
                        PmvClassId = PmvClassId,
                        PmvFile = pmvFile,
                        NmvIdA = NmvIdAByte,
                        NmvIdB = NmvIdBByte,
                        ByteCount = ByteCountUint,
                        MaxOccur = maxOccur,
                        ExVariant = ((sExVariant.ToLower().Contains("x")) ? true : false),
                        IsRemoveable = ((sRemoveable.ToLower().Contains("x")) ? true : false),
                        NodeAddrRangeMin = nodeAddrRangeMin,
                        NodeAddrRangeMax = nodeAddrRangeMax
                    });
                }
            }
        }

        /// <summary>
        /// Returns the first member with this class id across all types, or null if there is none.
        /// </summary>
        public DeviceMemberInfo GetMember(UInt32 classId)
        {
            foreach(string key in Keys)
            {
                foreach (DeviceMemberInfo memberInfo in this[key] as List<DeviceMemberInfo>)
                {
                    if (memberInfo.ClassId == classId)
                        return memberInfo;
                }
            }

            return null;
        }

        /// <summary>
        /// Shows each VCard field as four-digit upper-case hex, for trace output.
        /// </summary>
        public static String VCardTraceString(ParamData.VCard vcard)
        {
            return  string.Format("ModuleID: 0x{0:X4}, SensorMeasuringClass: 0x{1:X4}, SensorGroup: 0x{2:X4}, SensorType: 0x{3:X4}, SensorSubType: 0x{4:X4}",
                                vcard.ModuleID,
                                vcard.SensorMeasuringClass,
                                vcard.SensorGroup,
                                vcard.SensorType,
                                vcard.SensorSubType);

        }

        /// <summary>
        /// Matches a reported VCard against the stored ones. Members whose stored VCard is shorter
        /// than 24 bytes are skipped, because it cannot be decoded. For each member, one of three
        /// rules is chosen from the device class and the incoming values. The first match in
        /// dictionary order wins, and a miss is traced as an error and returns null.
        /// </summary>
        public DeviceMemberInfo GetMemberByVCard(ParamData.VCard vcard, UInt32 classId, String deviceClass)
        {
            foreach (string key in Keys)
            {
                foreach (DeviceMemberInfo memberInfo in this[key] as List<DeviceMemberInfo>)
                {
                    if (memberInfo.VCard.Length < 24)
                        continue;
                    ParamData.VCard cardInfo = new ParamData.VCard(memberInfo.VCard);

                    // Bei Stratos inline sensor Modul0 kommt kein Modul-Vcard wenn der Sensor geklemmt ist
                    if ((deviceClass.ToUpper() == "STRATOS") && (classId == 0x104))
                    {
                        // Module id and sensor circuit must match together with the class id; the
                        // sensor type is not compared here.
                        if ((cardInfo.ModuleID == vcard.ModuleID) &&
                            (cardInfo.StsModuleSensorKreis == vcard.StsModuleSensorKreis) &&
                            memberInfo.ClassId == classId)
                            return memberInfo;
                    }
                    // Bei Stratos inline sensor Modul1 kommt immer eine falsche ModulId = 0xFFFF 
                    else if ((deviceClass.ToUpper() == "STRATOS") &&
                            (vcard.ModuleID == 65535))
                    {
                        // With an incoming module id of 0xFFFF, the module id is not compared;
                        // class id and sensor type decide.
                        if (memberInfo.ClassId == classId && cardInfo.SensorType == vcard.SensorType)
                            return memberInfo;
                    }
                    else
                    {
                        // ClassId der Karte ist ModulId
                        if (cardInfo.ModuleID == vcard.ModuleID &&
                            memberInfo.ClassId == classId &&
                            memberInfo.Type != "Sensor") // Nicht bei kaskadiertzem Gerät
                            return memberInfo;

                        // This second check reaches members of type Sensor, which the check above
                        // excludes; for them the sensor type must match as well.
                        if (cardInfo.ModuleID == vcard.ModuleID &&
                            memberInfo.ClassId == classId &&
                            cardInfo.SensorType == vcard.SensorType)
                            return memberInfo;
                    }
                }
            }

            Trace.TraceError(String.Format("MemberInfo nicht gefunden. ClassId={0}, ModulId={1}", classId, vcard.ModuleID) );
            return null;
        }

        /// <summary>
        /// Finds the first member whose stored VCard carries this module id, whatever its class id;
        /// VCards shorter than 24 bytes are skipped.
        /// </summary>
        public DeviceMemberInfo GetMemberByModuleId(UInt16 moduleId)
        {
            foreach (string key in Keys)
            {
                foreach (DeviceMemberInfo memberInfo in this[key] as List<DeviceMemberInfo>)
                {
                    if (memberInfo.VCard.Length < 24)
                        continue;

                    ParamData.VCard cardInfo = new ParamData.VCard(memberInfo.VCard);
                    if (cardInfo.ModuleID == moduleId)
                        return memberInfo;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// One member of a device composition as parsed from the spec. Most setters are internal, so
    /// the parsing above fills them.
    /// </summary>
    public class DeviceMemberInfo
    {
        /// <summary>
        /// Translated on each read with instance id 255. On an Ex device the label is then
        /// rewritten: "400-011" becomes "400-015", and any other "400-" becomes "400X-". "400-011"
        /// gives "400-015", not "400X-011", because the first branch wins.
        /// </summary>
        public string Label        { get { var label = DeviceLanguage.LabelTranslate(LabelKey, 255);
                                            if (Models.DeviceModel.Instance.IsEx  &&  label.Contains("400-011"))  label = label.Replace("400-011", "400-015"); 
                                            else if (Models.DeviceModel.Instance.IsEx  &&  label.Contains("400-"))  label = label.Replace("400-", "400X-");
                                            return label; }  }
        public string LabelKey     { get; set; }
        public string Image        { get; internal set; }
        /// <summary>
        /// Builds a new image from the relative /Devices/ path each time it is read.
        /// </summary>
        public BitmapImage MemberImage { get { return new BitmapImage(new Uri(@"/Devices/" + Image, UriKind.RelativeOrAbsolute)); } }
        public string MenuRootParam { get; set; }
        public UInt32 ClassId      { get; set; }
        public string Type         { get; internal set; }
        public string PmvClassId   { get; set; }
        public bool SupportsChilds { get; internal set; }
        public string PmvFile      { get; internal set; }
        public string MeasValuesSensorType { get; internal set; }
        public byte[] VCard        { get; internal set; }
        public byte NmvIdA         { get; internal set; }
        public byte NmvIdB         { get; internal set; }
        public UInt16 ConstInstanceId { get; internal set; }
        public int MaxOccur        { get; internal set; }
        public bool ExVariant      { get; internal set; }
        public UInt32 NodeAddrRangeMin  { get; internal set; }
        public UInt32 NodeAddrRangeMax  { get; internal set; }
        public bool IsRemoveable   { get; internal set; }
        public ushort ModuleId {
            get {
                // Decodes the stored VCard on every read.
                ParamData.VCard cardInfo = new ParamData.VCard(VCard);
                return cardInfo.ModuleID;
            }
        }
        public UInt32 ByteCount { get; internal set; }
    } // DeviceMemberInfo
}
