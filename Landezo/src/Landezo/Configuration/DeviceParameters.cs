/*
 * Holds the parameter model of one device configuration as a view model: a table of members keyed
 * by instance id, each carrying its parameters, plus the device-wide menu, codes, formats,
 * options, language and access lists that are assigned from outside. A spec is loaded with
 * LoadFromFile or LoadFromResource, which also decides where AddMember later reads each member's
 * PMV class file. AddMember builds the member, its aliases, its access parameters and its parent
 * link. AddParamObject turns one GUI definition into a typed Parameter with a default, an
 * enumeration, a formatter and visibility conditions. ValidateAll refreshes the conditions, then
 * walks the menu tree and checks each visible parameter's value for the current parameter set,
 * counting failures, while the defaulting helpers reset values in place.
 */
using Landezo.ParamConverter;
using Landezo.Controls;
using Landezo.Devices;
using Landezo.Models;
using Landezo.Utils;
using Landezo.ViewModel;
using ParamConverter;
using ParamData;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml;
using xGenerator;

namespace Landezo.Configuration
{

    public class DeviceParameters : ViewModelBase
    {
        /// <summary>
        /// Root element of the spec from the most recent LoadFromFile or LoadFromResource call; it
        /// stays null until one of them runs.
        /// </summary>
        public XmlElement xml = null;
        /// <summary>
        /// Set only by LoadFromFile. AddPmvClass checks it first: when it is not null, PMV files
        /// are read from this folder and loadFromRes is ignored.
        /// </summary>
        private string loadFromDir = null;
        /// <summary>
        /// Resource key with its last two dot-separated parts removed. AddPmvClass uses it as the
        /// prefix for PMV resources when no folder was loaded.
        /// </summary>
        private string loadFromRes = null;

        /// <summary>
        /// Keyed by instance id, while node-address lookups scan the values linearly. AddMember
        /// keeps node addresses unique by first removing any earlier member at the same address.
        /// </summary>
        private ObservableDictionary<int, Member> _ParameterMembers { get; set; }    // For each Member a Node

        public DeviceEnumerations DeviceEnumerations { get { return GetValue() as DeviceEnumerations; } set { SetValue(value); } } // lists of member specific enumerations values (used by gui parameter definition).
        public DeviceCodes DeviceCodes { get; set; }    // lists of global enumeration used for device (using NodeAddr == 0)
        public DeviceMenu DeviceMenu { get; set; }     // provides hierachical tree for parameter and menu and mapping to node addres and parameter id
        public DeviceFormats DeviceFormats { get; set; }        // List of formats used for GUI-Parameter.
        /// <summary>
        /// ActivateTanOptions reaches these options through DeviceModel.Instance rather than
        /// through this object.
        /// </summary>
        public DeviceOptions DeviceOptions { get; set; }
        /// <summary>
        /// AddParamObject looks up "EDIT_" entries here to give string parameters an edit pattern.
        /// </summary>
        public DeviceLanguage DeviceLanguage { get; set; }
        /// <summary>
        /// Both properties share the DeviceAccessMenu type, but only DeviceAccessFav is read in
        /// this class, by AddDeviceAccessParameters.
        /// </summary>
        public DeviceAccessMenu DeviceAccessLock { get; set; }
        public DeviceAccessMenu DeviceAccessFav { get; set; }

        /// <summary>
        /// The static Validate also toggles this flag while an enum refreshes, and
        /// ActivateTanOptions sets it while options change.
        /// </summary>
        private bool _SuppressValidate = false;      // true = ParameterDefault and ValidateAll have no effect

        /// <summary>
        /// Falls back to the current time while nothing is stored, so every read before the first
        /// set returns a fresh DateTime.Now.
        /// </summary>
        public DateTime FileUpdateTimestamp
        {
            get { return (DateTime)(GetValue() ?? DateTime.Now); }
            set { SetValue(value); }
        }

        public string FileLoaded
        {
            get { return (string)(GetValue() ?? ""); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The cast has no null fallback, so it relies on the constructor storing 0 before the
        /// first read.
        /// </summary>
        public int ValidationErrorCount
        {
            get { return (int)GetValue(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Refreshed by CheckSensorCount on every AddMember and RemoveMember call.
        /// </summary>
        public int SensorMemberCount
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Sensor and Cybezo members together count toward the limit; more than 6 sets
        /// ErrorToManySensors. Members are not refused, only flagged.
        /// </summary>
        private void CheckSensorCount()
        {
            // Counts members by MemberInfo.Type using an exact, case-sensitive string compare. For
            // example, 4 Sensor members plus 3 Cybezo members give 7 and raise the flag.
            int sensorMemberCount = 0;
            foreach (Member member in GetMembers())
            {
                if (member.MemberInfo.Type == "Sensor" || member.MemberInfo.Type == "Cybezo")
                    sensorMemberCount++;
            }

            SensorMemberCount = sensorMemberCount;
            ErrorToManySensors = sensorMemberCount > 6;
        }

        /// <summary>
        /// Only CheckSensorCount sets this; it reads false until the first count has run.
        /// </summary>
        public bool ErrorToManySensors
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Unit selections handed to MeasValueParameterFormatter when a format names an auto-ranger
        /// or a converter. Formats with neither get a null config.
        /// </summary>
        public ConverterConfig ConverterConfig = new ConverterConfig
        {
            SelectedTemperature = 2,
            SelectedPartialPressure = 2,
            SelectedPressure = 7,
            SelectedConcentration = 5
        };

        /// <summary>
        /// Starts at A. ValidateRecurse and UpdateConditionsAll use it to pick which banked value
        /// is checked.
        /// </summary>
        private ParameterSet _ParameterSetCurrent = ParameterSet.A;

        public DeviceParameters()
        {
            // Stores 0 through SetValue so that the non-nullable cast in ValidationErrorCount has
            // a value to read.
            ValidationErrorCount = 0;
            _ParameterMembers = new ObservableDictionary<int, Member>();
        }

        public void LoadFromFile(string xmlSpecFilePath)
        {
            // Only the folder is kept; AddPmvClass later combines it with each member's PmvFile
            // name.
            loadFromDir = Path.GetDirectoryName(xmlSpecFilePath);
            xml = XmlHelper.LoadXmlFile(xmlSpecFilePath).DocumentElement;
        }
        public void LoadFromResource(string resKey)
        {
            loadFromRes = resKey;
            // The two Remove calls strip the last two dot-separated parts, so
            // "App.Specs.Device.xml" becomes "App.Specs". The key needs at least two dots, because
            // LastIndexOf returns -1 otherwise and Remove throws.
            loadFromRes = loadFromRes.Remove(loadFromRes.LastIndexOf("."));
            loadFromRes = loadFromRes.Remove(loadFromRes.LastIndexOf("."));
            xml = XmlHelper.LoadXmlResource(resKey).DocumentElement;
        }

        /// <summary>
        /// The setter recomputes both flags and raises notifications for all three names, because
        /// IsParameterSetA and IsParameterSetB are plain auto-properties with no notification of
        /// their own.
        /// </summary>
        public ParameterSet ParameterSetCurrent
        {
            get { return _ParameterSetCurrent; }
            set
            {
                _ParameterSetCurrent = value;
                IsParameterSetA = value == ParameterSet.A;
                IsParameterSetB = value == ParameterSet.B;
                OnPropertyChanged("ParameterSetCurrent");
                OnPropertyChanged("IsParameterSetA");
                OnPropertyChanged("IsParameterSetB");
            }
        }

        /// <summary>
        /// Written only by the ParameterSetCurrent setter, which also raises their change
        /// notifications.
        /// </summary>
        public bool IsParameterSetA { get; set; }
        public bool IsParameterSetB { get; set; }

        /// <summary>
        /// Scans in dictionary enumeration order and returns an empty list when no member has the
        /// class id.
        /// </summary>
        public List<Member> GetMembersByClassId(int classId)
        {
            List<Member> members = new List<Member>();
            foreach (var member in _ParameterMembers)
            {
                if (member.Value.MemberInfo.ClassId == classId)
                    members.Add(member.Value);
            }
            return members;

        }

        /// <summary>
        /// Builds a new list on every read, always holding A followed by B.
        /// </summary>
        public List<ParameterSet> ParameterSets
        {
            get
            {
                return new List<ParameterSet>() { ParameterSet.A, ParameterSet.B };
            }
        }

        /// <summary>
        /// Returns null for an unknown instance instead of throwing.
        /// </summary>
        public Member GetMember(int instance)
        {
            if (!_ParameterMembers.ContainsKey(instance))
                return null;
            return _ParameterMembers[instance] as Member;
        }

        /// <summary>
        /// Returns the first member, in enumeration order, whose NodeAddress matches, or null if
        /// none does.
        /// </summary>
        public Member GetMemberByNodeAddr(UInt32 nodeAddr)
        {
            foreach (var itemval in _ParameterMembers)
            {
                if (itemval.Value.NodeAddress == nodeAddr)
                    return itemval.Value;    // nodeAddr important. Not key!
            }
            return null;
        }

        /// <summary>
        /// Derives the parent address by keeping the low byte and forcing the upper three bytes to
        /// 0xFF. For example, child 0xFFFF0201 gives parent 0xFFFFFF01.
        /// </summary>
        public Member GetParentMemberByNodeAddr(UInt32 childNodeAddr)
        {
            //trivial if node is part of unc daisy
            Member member = GetMemberByNodeAddr(childNodeAddr & 0xFF | 0xFFFFFF00);

            if (   childNodeAddr == 0xFFFF0191
                || childNodeAddr == 0xFFFF0291
                )
            {
                member = GetMemberByNodeAddr(0xFFFFFF91);
            }

            // No member at the derived address means there is no parent.
            if (member == null)
                return null;

            // An address already in the 0xFFFFFFxx form maps to itself, so 0xFFFFFF01 is reported
            // as having no parent rather than being its own parent.
            if (member.NodeAddress == childNodeAddr)
                return null;
            return member;
        }


        /// <summary>
        /// Copies the values into a new list, so callers may add or remove members while iterating
        /// the result.
        /// </summary>
        public List<Member> GetMembers()
        {
            List<Member> members = new List<Member>();
            foreach (var itemval in _ParameterMembers)
            {
                members.Add(itemval.Value);
            }
            return members;
        }

        /// <summary>
        /// Member-Liste nach NodeAddr sortieren.
        /// </summary>
        /// <returns></returns>
        public List<Member> GetMembersSortedForStorage()
        {
            // Used only to compare counts at the end. A member that the fixed address scheme below
            // does not match is dropped from the result and reported by the trace.
            List<Member> members = GetMembers();
            List<Member> items = new List<Member>();
            // System modules
            items.Add(GetMemberByNodeAddr(0xFFFFFF65));
            items.Add(GetMemberByNodeAddr(0xFFFFFF64));
            items.Add(GetMemberByNodeAddr(0xFFFFFF00));
            items.Add(GetMemberByNodeAddr(0xFFFFFF70));
            items.Add(GetMemberByNodeAddr(0xFFFFFF71));
            items.Add(GetMemberByNodeAddr(0xFFFFFF01));
            items.Add(GetMemberByNodeAddr(0xFFFFFF02));
            items.Add(GetMemberByNodeAddr(0xFFFFFF03));
            items.Add(GetMemberByNodeAddr(0xFFFFFF90));
            items.Add(GetMemberByNodeAddr(0xFFFFFF91));

            // Sensors are collected for each base address, with the mask order inside. ANDing with
            // 0xFFFF01FF keeps the low byte and sets the second byte to 01, so 0xFFFFFF02 &
            // 0xFFFF01FF = 0xFFFF0102; the next masks give 02 and 03 in that byte.
            foreach (uint nodeAddr in new uint[] { 0xFFFFFF01, 0xFFFFFF02, 0xFFFFFF03, 0xFFFFFF90, 0xFFFFFF91 })
            {
                foreach (uint cabMask in new uint[] { 0xFFFF01FF, 0xFFFF02FF, 0xFFFF03FF })
                {
                    Member member = GetMemberByNodeAddr(nodeAddr & cabMask);
                    if (member != null && member.MemberInfo.Type == "Sensor")
                    {
                        items.Add(member);
                    }
                }
            }

            // Same pattern for Cybezo members, but over the first three base addresses only.
            foreach (uint nodeAddr in new uint[] { 0xFFFFFF01, 0xFFFFFF02, 0xFFFFFF03 })
            {
                foreach (uint cabMask in new uint[] { 0xFFFF01FF, 0xFFFF02FF, 0xFFFF03FF })
                {
                    Member member = GetMemberByNodeAddr(nodeAddr & cabMask);
                    if (member != null && member.MemberInfo.Type == "Cybezo")
                    {
                        items.Add(member);
                    }
                }
            }

            // These two addresses close the list, after all sensors and Cybezo members.
            items.Add(GetMemberByNodeAddr(0xFFFFFF80));
            items.Add(GetMemberByNodeAddr(0xFFFFFF81));

            // remove null items
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (items[i] == null)
                    items.RemoveAt(i);
            }

            // Only a count mismatch is reported; the list is returned either way.
            if (items.Count != members.Count)
                Trace.TraceError("Sortierfehler: members lost.");

            return items;

        }

        /// <summary>
        /// The order comes from MatmosDevice.GetSortedNodeAddr. Members whose address is not in
        /// that list are left out.
        /// </summary>
        public List<Member> GetMembersSortedByNodeAddress()
        {
            List<Member> items = new List<Member>();
            List<UInt32> nodeAddrSortedList = MatmosDevice.GetSortedNodeAddr();
            foreach (UInt32 nodeAddr in nodeAddrSortedList)
            {
                var member = GetMemberByNodeAddr(nodeAddr);
                if (member != null) items.Add(member);
            }

            return items;
        }

        /// <summary>
        /// Same as above, but ordered by the key enumeration order of MatmosDevice.NodeAddr2Txt.
        /// </summary>
        public List<Member> GetMembersSortedByNodeAddress2()
        {
            List<Member> items = new List<Member>();
            List<UInt32> nodeAddrSortedList = new List<UInt32>();
            foreach (var keyVal in MatmosDevice.NodeAddr2Txt)
            {
                nodeAddrSortedList.Add(keyVal.Key);
            }
            foreach (UInt32 nodeAddr in nodeAddrSortedList)
            {
                var member = GetMemberByNodeAddr(nodeAddr);
                if (member != null) items.Add(member);
            }

            return items;
        }

        /// <summary>
        /// AddAliases turns each id into a banked uint alias parameter on every member, using the
        /// same string as both object id and parameter id.
        /// </summary>
        public static readonly List<string> _Aliases = new List<string>
        {
            "ChMode",
            "ChSensorType",
            "ChMeasType",
            "ChModule", //local value for all channels (not saved to device!)
        };

        /// <summary>
        /// Removes any member at nodeAddr first, then returns the existing member unchanged if the
        /// instance id is already taken. Because removal comes before the instance check, re-adding
        /// the same instance at the same address rebuilds it.
        /// </summary>
        public Member AddMember(DeviceMemberInfo memberInfo, int instance, uint nodeAddr)
        {
            var member = GetMemberByNodeAddr(nodeAddr);
            if (member != null)
            {
                RemoveMember(member.InstanceId);
            }
            if (_ParameterMembers.ContainsKey(instance))
                return GetMember(instance);

            //Members eintragen
            var memberParameters = new Member
            {
                InstanceId = instance,
                NodeAddress = nodeAddr,
                MemberInfo = memberInfo,
                SerialNumber = "",
                Version = "",
                HardwareVersion = "",
            };
            // PMV data must be loaded before AddDeviceAccessParameters, which only adds ids
            // present in PmvParam. Without a PmvClassId, the member gets no enumerations and no
            // PMV parameters.
            if (memberInfo.PmvClassId != null)
            {
                var me = DeviceEnumerations.AddMember(memberInfo, instance);
                memberParameters.MemberEnumerations = me;
                AddPmvClass(memberInfo, memberParameters);
            }

            //parameter für member hinzufügen
            AddAliases(memberParameters);

            AddDeviceAccessParameters(memberParameters);

            // Aliases are added before this point because Get("ChModule") needs the alias
            // parameter to exist. The module id from the VCard then replaces the UInt32.MaxValue
            // placed by AddAliases.
            if (memberInfo.IsRemoveable)
            {
                VCard vCard = new VCard(memberInfo.VCard);
                ushort ModuleNumber = vCard.ModuleID;
                memberParameters.Get("ChModule").ParameterSetValue = ModuleNumber;     // used by channel changing
            }

            // The member enters the table before the parent lookup. The self-address test in
            // GetParentMemberByNodeAddr and the check below stop it from becoming its own parent.
            _ParameterMembers.Add(instance, memberParameters);


            //Abhängigkeiten setzen
            var parent = GetParentMemberByNodeAddr(nodeAddr);
            if (parent != null && parent != memberParameters)
            {
                parent.RegisterChild(instance);
                MemberChildHandler.ChildAliasHandler(parent.MemberInfo.ClassId, nodeAddr);
            }
            // Recounted on every add, including when a member replaces one at an existing address.
            CheckSensorCount();

            return memberParameters;
        }

        /// <summary>
        /// An unknown instance is ignored, but the sensor count is still refreshed.
        /// </summary>
        public void RemoveMember(int instance)
        {
            if (_ParameterMembers.ContainsKey(instance))
            {
                _ParameterMembers.Remove(instance);
            }
            CheckSensorCount();
        }

        /// <summary>
        /// Builds one new Parameter per alias id for this member, so members never share alias
        /// objects.
        /// </summary>
        public void AddAliases(Member paramList)
        {
            foreach (string param in _Aliases)
            {
                var pa = new Parameter
                {
                    ParameterId = param,
                    Range = null,
                    ObjectId = param,
                    ValueType = typeof(uint),
                    IsVisibleString = null,
                    IsEnabledString = null,
                    IsAlias = true,
                    IsBanked = true
                };

                paramList.Add(param, pa);

                pa.Value[ParameterSet.A] = UInt32.MaxValue;   // value has to be set. Otherwise is is used default!
                pa.Value[ParameterSet.B] = UInt32.MaxValue;
            }
        }

        /// <summary>
        /// Only favorite-list ids that the member's PMV class defines are added. Each becomes an
        /// 8-byte parameter whose banking follows the PMV flag.
        /// </summary>
        public void AddDeviceAccessParameters(Member paramList)
        {
            foreach (string param in DeviceAccessFav.ParametersIds)
            {
                if (paramList.PmvParam.ContainsKey(param))
                {
                    var pa = new Parameter
                    {
                        ParameterId = param,
                        Range = null,
                        ObjectId = param,
                        ValueType = typeof(byte[]),
                        ValueRawType = typeof(byte[]),
                        IsVisibleString = null,
                        IsEnabledString = null,
                        IsAlias = false,
                        IsBanked = paramList.PmvParam[param].IsBanked,
                        DefaultValue = new byte[8],
                        ParameterSetValue = new byte[8]
                    };

                    // The PMV default string is used as a key into HCDC.GeneratedCodesHardEntries.
                    // When no entry exists, both the default and the set value stay zero-filled
                    // 8-byte arrays.
                    string value = paramList.PmvParam[param].Default;

                    if (ParamData.HCDC.GeneratedCodesHardEntries.ContainsKey(value))
                    {
                        pa.DefaultValue = ParamData.HCDC.GeneratedCodesHardEntries[value].ToObjectArray();
                        pa.ParameterSetValue = ParamData.HCDC.GeneratedCodesHardEntries[value].ToObjectArray();
                    }

                    paramList.Add(param, pa);

                    // Overwritten on each match, so when several ids match, the last one in
                    // ParametersIds wins.
                    paramList.FavoriteParameterId = param;
                }
            }
        }

        /// <summary>
        /// Returns without changes when neither load path is set or the PMV file yields no
        /// document.
        /// </summary>
        private void AddPmvClass(DeviceMemberInfo memberInfo, Member memberParameters)
        {
            XmlDocument xmlPMV = null;
            // A folder load is checked first and goes through LoadCachedXmlFile. Resources use the
            // trimmed key joined to the file name with a backslash.
            if (loadFromDir != null)
                xmlPMV = XmlHelper.LoadCachedXmlFile(Path.Combine(loadFromDir, memberInfo.PmvFile));
            else if (loadFromRes != null)
                xmlPMV = XmlHelper.LoadXmlResource(loadFromRes + "\\" + memberInfo.PmvFile);
            if (xmlPMV == null)
                return;

            // Uppercased below to select the Default element whose IF attribute names this device
            // type.
            string deviceType = DeviceModel.Instance.DeviceType;

            // Media-Class
            foreach (XmlNode parameterNode in XmlHelper.SelectNodes(xmlPMV.DocumentElement, string.Format("ns0:DataSet/ns0:ParameterClass[ns0:ClassId='{0}']/ns0:Definitions/ns0:Parameter", memberInfo.PmvClassId)))
            {
                // A Parameter node without a ParameterId ends the whole loop, so later nodes of
                // the class are not read.
                string parameterId = XmlHelper.GetValue(parameterNode, "ns0:ParameterId");
                if (parameterId == null)
                    return;

                var pmvParam = new PmvParameter
                {
                    Default = XmlHelper.GetValueOrDefault(parameterNode, "ns0:Default[@IF='" + deviceType.ToUpper() + "']"),
                    RawType = XmlHelper.GetValue(parameterNode, "ns0:Type"),
                    Flags = XmlHelper.GetValue(parameterNode, "ns0:Flags")

                };

                // The flag test is a case-insensitive substring match; otherwise IsBanked keeps
                // its initial value.
                if (pmvParam.Flags != null && pmvParam.Flags.ToUpper().Contains("PMV_BANKED"))
                    pmvParam.IsBanked = true;


                memberParameters.PmvParam.Add(parameterId, pmvParam);
            }
        }

        /// <summary>
        /// Returns null when the object id has no GUI definition, no parameter id or no type, or is
        /// an Enum without a range. Otherwise the new parameter is also added to the member.
        /// </summary>
        public Parameter AddParamObject(string objectId, int instance)
        {
            // The member is used below without a null check, so the instance must already have
            // been created by AddMember.
            var member = GetMember(instance);

            if (!DeviceMenu.GuiParam.ContainsKey(objectId))
                return null;

            GuiParameter guiParam = DeviceMenu.GuiParam[objectId];

            string objectid = objectId;
            string paramId = guiParam.ParamId;
            string source = guiParam.Source;
            string range = guiParam.Range;
            string callback = guiParam.Callback;
            string type = guiParam.Type;
            string attribut = guiParam.Attribute;
            // byteCount stays 0 and the default stays null for type names that the switch does not
            // handle.
            int byteCount = 0;
            bool isBanked = false;
            string value = "";

            string labelKey = objectid;
            Parameter[] multiParam = null;
            DataTable dataTable = null;
            MeasValueParameterFormatter measFormatter = null;
            // Width taken from a "[n]" type suffix; it is 1 when the type has no suffix.
            int clear = 1;

            string isEnabled = guiParam.IsEnabled;
            string isVisible = guiParam.IsVisible;

            if (paramId == null)
                return null;

            //PMV-Classes
            if (source.ToUpper() == "PMV")
            {
                // Only PMV-sourced parameters take their default and banking from the PMV class.
                // Other sources keep an empty default text and stay unbanked.
                if (member.PmvParam.ContainsKey(paramId))
                {
                    PmvParameter pmvParam = member.PmvParam[paramId];
                    value = pmvParam.Default;
                    isBanked = pmvParam.IsBanked;
                }
                else
                {
                    Trace.TraceError("Parameter not found in Pmv: {0}", paramId);
                }
            }

            if (member.NodeAddress == 0xFFFFFF65) isBanked = true; //profibus parameter are used in device directly no buffer is needed

            if (type == null)
            {
                Trace.TraceError("Parameter '{0}' has no type.", objectid);
                return null;
            }

            object defValue = null;
            // Enum types require a range, which names the enumeration or dynamic kind used further
            // down.
            if (type.StartsWith("Enum") && range == null)
            {
                Trace.TraceError("Parameter (Enum) Range missing: {0}", paramId);
                return null;
            }

            // For example, "STRING[16]" sets clear to 16 and type to "STRING". A non-numeric
            // suffix leaves clear at 0, because TryParse writes 0 on failure.
            if (type.Contains("["))
            {
                string tmpClear = type.Substring(type.IndexOf("[") + 1, type.IndexOf("]") - type.IndexOf("[") - 1);
                Int32.TryParse(tmpClear, out clear);
                type = type.Substring(0, type.IndexOf("["));
            }

            // Unknown type names fall through to default and keep string as both the value type
            // and the raw type.
            Type valueType = typeof(string);
            Type valueRawType = valueType;
            switch (type.ToUpper())
            {
                case "HEX":
                case "ASCII":
                case "STRING":
                    valueType = typeof(string);
                    valueRawType = typeof(char[]);
                    // Strings take their byte width from the bracket suffix. Quotes are removed
                    // from the default text and trailing whitespace is trimmed.
                    byteCount = clear;
                    defValue = value?.Replace("\"", "")?.TrimEnd();
                    break;
                case "FLOAT":
                    byteCount = 4;
                    valueType = typeof(float);
                    valueRawType = typeof(float);
                    // If the text does not parse, the default stays null; the NaN seed is never
                    // stored.
                    float tmpfloat = Single.NaN;
                    if (PTypeConverter.StringParse(value, ref tmpfloat))
                        defValue = tmpfloat;
                    break;
                case "I16":
                    byteCount = 2;
                    short i16 = 0;
                    if (PTypeConverter.StringParse(value, ref i16))
                        defValue = i16;
                    valueType = typeof(Int16);
                    valueRawType = typeof(Int16);
                    break;
                case "I32":
                case "INT":
                    byteCount = 4;
                    Int32 i32 = 0;
                    if (PTypeConverter.StringParse(value, ref i32))
                        defValue = i32;
                    valueType = typeof(Int32);
                    valueRawType = typeof(Int32);
                    break;
                case "U8":
                    byteCount = 1;
                    Byte u8 = 0;
                    if (PTypeConverter.StringParse(value, ref u8))
                        defValue = u8;
                    valueType = typeof(Byte);
                    valueRawType = typeof(Byte);
                    break;
                // DUR16 is kept as a plain UInt16, whereas DUR32 below gets the Duration value
                // type over a UInt32 raw value.
                case "DUR16":
                case "U16":
                    byteCount = 2;
                    UInt16 u16 = 0;
                    if (PTypeConverter.StringParse(value, ref u16))
                        defValue = u16;
                    valueType = typeof(UInt16);
                    valueRawType = typeof(UInt16);
                    break;
                case "DUR32":
                    byteCount = 4;
                    UInt32 u32d = 0;
                    if (PTypeConverter.StringParse(value, ref u32d))
                        defValue = u32d;
                    valueType = typeof(Duration);
                    valueRawType = typeof(UInt32);
                    break;
                case "U32":
                case "UINT":
                    byteCount = 4;
                    UInt32 u32 = 0;
                    if (PTypeConverter.StringParse(value, ref u32))
                        defValue = u32;
                    valueType = typeof(UInt32);
                    valueRawType = typeof(UInt32);
                    break;
                case "ENUMU8":
                    byteCount = 1;
                    Byte eu8 = 0;
                    // A symbolic default is resolved through DeviceCodes first; only when no code
                    // matches is the text parsed as a number.
                    if (this.DeviceCodes.ContainsKey(value))
                        defValue = (byte)DeviceCodes[value];
                    else if (PTypeConverter.StringParse(value, ref eu8))
                        defValue = eu8;
                    valueType = typeof(Enum);
                    valueRawType = typeof(Byte);
                    break;
                case "ENUMU16":
                    byteCount = 2;
                    UInt16 eu16 = 0;
                    if (this.DeviceCodes.ContainsKey(value))
                        defValue = (UInt16)DeviceCodes[value];
                    else if (PTypeConverter.StringParse(value, ref eu16))
                        defValue = eu16;
                    valueType = typeof(Enum);
                    valueRawType = typeof(UInt16);
                    break;
                case "ENUMU32":
                    byteCount = 4;
                    UInt32 eu32 = 0;
                    if (this.DeviceCodes.ContainsKey(value))
                        defValue = DeviceCodes[value];
                    else if (PTypeConverter.StringParse(value, ref eu32))
                        defValue = eu32;
                    valueType = typeof(Enum);
                    valueRawType = typeof(UInt32);
                    break;
                case "ENUMU64":
                    byteCount = 8;
                    UInt64 eu64 = 0;
                    if (this.DeviceCodes.ContainsKey(value))
                        defValue = (UInt64)DeviceCodes[value];
                    else if (PTypeConverter.StringParse(value, ref eu64))
                        defValue = eu64;
                    valueType = typeof(Enum);
                    valueRawType = typeof(UInt64);
                    break;
                case "DATETIME":
                    byteCount = 4;
                    valueType = typeof(DateTime);
                    valueRawType = typeof(UInt32);
                    // The raw default is always 0, whatever the PMV text says.
                    defValue = 0u;
                    break;
                case "BOOL":
                    byteCount = 1;
                    valueType = typeof(Boolean);
                    valueRawType = typeof(Boolean);
                    // Only the exact lowercase text "true" gives a true default.
                    defValue = value == "true";
                    break;
                case "LISTENTRY":
                    valueRawType = typeof(Byte[]);

                    // The range selects the list-entry layout. A program step is a 120-byte buffer
                    // seeded from CybezoProgramm.Defaults when present; a day event is a
                    // zero-filled 140-byte buffer.
                    if (range == "ParamUniProgStep")
                    {
                        valueType = typeof(CybezoProgramm);
                        defValue = new byte[120];
                        if (CybezoProgramm.Defaults.ContainsKey(paramId))
                            Array.Copy(CybezoProgramm.Defaults[paramId], (byte[])defValue, 120);


                        // Each item with a visibility expression gets a binding keyed
                        // "DefineId_Value_IsVisible"; items that already hold a condition keep it.
                        var usedEnums = member.MemberEnumerations["UniProgFunc"];
                        foreach (var element in usedEnums)
                        {
                            if (element.IsVisibleString != null && element.IsVisibleCondition == null)
                            {
                                element.IsVisibleCondition = ConditionHelper.GetConditionBinding(usedEnums.DefineId + "_" + element.Value?.ToString() + "_IsVisible", null, member);
                            }
                        }
                    }
                    else if (range == "ParamUniDayEvent")
                    {
                        valueType = typeof(CybezoDayProgram);
                        defValue = new byte[140];

                        var usedEnums = member.MemberEnumerations["UniProg2"];
                        foreach (var element in usedEnums)
                        {
                            if (element.IsVisibleString != null && element.IsVisibleCondition == null)
                            {
                                element.IsVisibleCondition = ConditionHelper.GetConditionBinding(usedEnums.DefineId + "_" + element.Value?.ToString() + "_IsVisible", null, member);
                            }
                        }
                    }
                    // List entries get no label key.
                    labelKey = "";
                    break;
                default:
                    break;
            }

            // Attribute flags are matched as case-insensitive substrings; a null attribute leaves
            // all three flags false.
            var param = new Parameter
            {
                InstanceId = instance,
                ObjectId = objectid,
                LabelKey = labelKey,
                ParameterId = paramId,
                ValueType = valueType, //Type
                ByteCount = byteCount,
                ValueRawType = valueRawType,
                DefaultValue = defValue,
                IsBanked = isBanked,
                IsCrypt = attribut?.ToUpper()?.Contains("GLO_EDITOR_ATTR_ENCRYPT") == true,
                IsReadOnly = attribut?.ToUpper()?.Contains("GLO_EDITOR_ATTR_NO_EDIT") == true,
                IsDelta = attribut?.ToUpper()?.Contains("GLO_EDITOR_ATTR_DELTA") == true,
                HasError = false,
                IsVisibleString = isVisible,
                IsEnabledString = isEnabled,
                MultiParam = multiParam,
                DataTable = dataTable,

            };

            // The bindings are created after construction because they take the parameter itself.
            // The key is the object id plus "_IsVisible" or "_IsEnabled".
            if (param.IsVisibleString != null)
                param.IsVisibleCondition = ConditionHelper.GetConditionBinding(objectid + "_IsVisible", param, member);
            if (param.IsEnabledString != null)
                param.IsEnabledCondition = ConditionHelper.GetConditionBinding(objectid + "_IsEnabled", param, member);

            // Both parameter sets start from the same default value.
            param.Value[ParameterSet.A] = param.DefaultValue;
            param.Value[ParameterSet.B] = param.DefaultValue;

            if (valueType == typeof(Enum) && range != null)
            {

                Enumeration enumeration = null;
                if (range.ToUpper() == "DYNAMIC" && callback != null)
                {
                    // dynamic enum with parameter reference known by param
                    enumeration = CreateDynamicEnum(param.ObjectId, callback, member.MemberEnumerations);
                }
                if (range.ToUpper() == "CALLBACK" && callback != null)
                {
                    // dynamic enum with parameter reference defined by item definition
                    enumeration = CreateDynamicEnum(param.ObjectId, callback, member.MemberEnumerations);
                }
                else if (member.MemberEnumerations.ContainsKey(range))
                {
                    //static enum
                    enumeration = member.MemberEnumerations[range];

                    // Each static item with a visibility expression gets a binding tied to this
                    // parameter, replacing any binding set earlier.
                    foreach (var element in enumeration)
                    {
                        if (element.IsVisibleString != null)
                        {
                            element.IsVisibleCondition = ConditionHelper.GetConditionBinding(enumeration.DefineId + "_" + element.Value?.ToString() + "_IsVisible", param, member);
                        }
                    }
                }
                // Stays null when the range matches neither a dynamic kind nor a member
                // enumeration; Validate then accepts any value.
                param.Enumeration = enumeration;
            }

            // Numeric types, Duration included, get a formatter. A format named by the range
            // supplies the format string, unit and range, and an auto-ranger is preferred over a
            // converter.
            if (IsNumeric(valueType))
            {
                if (range != null && DeviceFormats.ContainsKey(range))
                {
                    var DeviceFormat = DeviceFormats[range];
                    if (DeviceFormat != null)
                    {
                        if (DeviceFormat.AutoRangerName != null)
                        {
                            measFormatter = new MeasValueParameterFormatter(param, DeviceFormat.FormatString, DeviceFormat.UnitKey, DeviceFormat.AutoRangerName, ConverterConfig);
                            measFormatter.IsAutoRanger = true;
                        }
                        else if (DeviceFormat.ConverterName != null)
                        {
                            measFormatter = new MeasValueParameterFormatter(param, DeviceFormat.FormatString, DeviceFormat.UnitKey, DeviceFormat.ConverterName, ConverterConfig);
                            measFormatter.IsAutoRanger = false;
                        }
                        else
                        {
                            measFormatter = new MeasValueParameterFormatter(param, DeviceFormat.FormatString, DeviceFormat.UnitKey, (string)null, (ConverterConfig)null);
                        }
                        param.Range = DeviceFormat.Range;
                    }
                }
                // A DYNAMIC callback replaces any format-based formatter. For example,
                // "Conv(ParamX)" yields type "Conv" and argument "ParamX".
                if (range != null)
                {
                    if (range.ToUpper() == "DYNAMIC" && callback != null)
                    {
                        string[] tmpArray = callback.Split('(');
                        string arguments = tmpArray.Length > 1 ? tmpArray?[1].Replace(")", "") : "";
                        string ctype = tmpArray[0];
                        measFormatter = new MeasValueParameterFormatter(param, ctype, arguments, member, DeviceFormats, ConverterConfig);
                    }
                }


                // Null when the range names no format and is not DYNAMIC.
                param.Formatter = measFormatter;
            }

            // String parameters take an edit pattern from the language table. A lookup that
            // returns its own key, "EDIT_" plus the range, counts as no entry.
            if (valueType == typeof(string))
            {
                if (range != null && DeviceLanguage["EDIT_" + range] != "EDIT_" + range)
                {
                    param.Range = DeviceLanguage["EDIT_" + range];
                }
            }

            member.Add(objectId, param);
            return param;
        }

        /// <summary>
        /// Cached per member under "Enum" plus the object id, so the same object id reuses one
        /// enumeration. A null table gives null.
        /// </summary>
        Enumeration CreateDynamicEnum(string objectId, string paramCallback, MemberEnumerations enumList)
        {

            var enumName = "Enum" + objectId;
            if (enumList == null)
                return null;
            if (enumList.ContainsKey(enumName))
                return enumList[enumName];

            Enumeration enumeration = new Enumeration(enumName);

            //Meas-Enum is providing a callback for dynamic contents.
            if (paramCallback != null)
            {
                // For example, "FillSensors(ParamA, ParamB)" gives the method FillSensors and the
                // parameters ParamA and ParamB, split on commas and spaces with empty parts
                // dropped.
                string[] cbName = paramCallback.Split('(');

                // Get Method of MeasValueEnumerationProvider by name a pass on every update of PmvChannel.Value 
                var methodName = cbName.Length > 0 ? cbName?[0] : "";
                var cbArgs = cbName.Length > 1 ? cbName?[1].Replace(")", "") : "";
                string[] eventParams = cbArgs.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                // Looked up by name on MeasValueEnumerationProvider. The two-argument
                // CreateDelegate binds no target, so the method must be static and match the
                // FillEnumeration signature.
                var method = typeof(MeasValueEnumerationProvider).GetMethod(methodName);
                if (method != null)
                {
                    enumeration.DynamicEnumProvider = (Enumeration.FillEnumeration)Delegate.CreateDelegate(typeof(Enumeration.FillEnumeration), method);
                    enumeration.DynamicEnumProviderParameter = eventParams;
                }
                else
                {
                    // A missing method is only traced, and the enumeration is still cached without
                    // a provider.
                    Trace.TraceError("Event-Callback '" + paramCallback + "' in 'MeasValueEnumerationProvider' nicht implementiert");
                }
            }

            enumList.Add(enumName, enumeration);
            return enumeration;
        }

        /// <summary>
        /// Decides which parameters get a formatter in AddParamObject; Duration counts as numeric
        /// here.
        /// </summary>
        public static bool IsNumeric(Type valueType)
        {
            return (valueType == typeof(float) ||
                    valueType == typeof(int) ||
                    valueType == typeof(UInt32) ||
                    valueType == typeof(Int32) ||
                    valueType == typeof(Byte) ||
                    valueType == typeof(UInt32) ||
                    valueType == typeof(UInt16) ||
                    valueType == typeof(Int16) ||
                    valueType == typeof(Duration)
                    );
        }

        /// <summary>
        /// Parses "min/max", so "-10/50" gives {-10, 50}. Null gives {0, 0}, and text without
        /// exactly one slash gives {0, 1000}.
        /// </summary>
        public static float[] Range(string range)
        {
            if (range == null)
                return new float[2];
            string[] minmax = range.Split('/');
            float[] retval = new float[2] { 0, 1000 };
            if (minmax.Length != 2)
                return retval;
            if (PTypeConverter.StringParse(minmax[0], ref retval[0]) &&
                PTypeConverter.StringParse(minmax[1], ref retval[1]))
                return retval;
            return retval;
        }

        /// <summary>
        /// Returns a new list on each call; RecursedDefault skips these object ids.
        /// </summary>
        public static List<string> GetChannelChangeParams()
        {
            List<string> noDefault = new List<string> {
                "ParamMS160MeasType",
                "ParamMS160Mode",
                "ParamMS160SensorType",
                "ParamPH35Mode",
                "ParamOXY67Mode",
                "ParamMSU180_A_MeasType",
                "ParamMSU180_A_Mode",
                "ParamMSU180_A_SensorType",
                "ParamMSU180_B_MeasType",
                "ParamMSU180_B_Mode",
                "ParamMSU180_B_SensorType",
                "ParamMSU180_C_ChannelType",
                "ParamMSU180_C_MeasType",
                "ParamMSU180_C_Mode",
                "ParamMSU180_C_SensorType",
                "ParamCh1SensorType",
                "ParamCh1SensorMode",
                "ParamCh1SensorSubType",
                "ParamCh2Modul",
                "ParamCh2SensorType",
                "ParamCh2SensorMode",
                "ParamCh2SensorSubType"

            };

            return noDefault;
        }

        /// <summary>
        /// A dynamic provider first refills the enumeration for the parameter's instance, then all
        /// item display values refresh. EnumChanged is raised even when there is no enumeration.
        /// </summary>
        public static void RefreshEnum(Parameter param)
        {
            Enumeration enumeration = param.Enumeration;

            if (enumeration != null && enumeration.DynamicEnumProvider != null)
            {
                //passing actual PmvParameter.Value as parameter for dynamic DelegateProvider.
                enumeration.DynamicEnumProvider(enumeration, param.InstanceId, enumeration.DynamicEnumProviderParameter, param.ValueRawType);
            }

            // update all DisplayValues of all Items of enumeration.
            if (enumeration != null)
                enumeration.Refresh();

            param.EnumChanged();
        }

        /// <summary>
        /// A null default leaves the value untouched. Array values are overwritten in place and
        /// Refresh is called, since an unchanged reference alone would not notify the GUI. The copy
        /// length is the destination length, so Array.Copy throws if the default yields fewer
        /// bytes.
        /// </summary>
        public static void SetParameterDefault(Parameter param)
        {
            if (param.DefaultValue != null)
            {
                if (param.ParameterSetValue is byte[])
                {
                    //array reference stays the same. so no update was sent to gui
                    Array.Copy(param.DefaultValue.ToByteArray(), (byte[])param.ParameterSetValue, ((byte[])param.ParameterSetValue).Length);
                    param.Refresh();
                }
                else if (param.ParameterSetValue is object[])
                {
                    int byteCount = ((object[])param.ParameterSetValue).Length;
                    // The default is copied into the object[] itself, which keeps its reference.
                    Array.Copy(param.DefaultValue.ToByteArray(), (object[])param.ParameterSetValue, byteCount);
                    param.Refresh();
                }
                else param.ParameterSetValue = param.DefaultValue;
                Trace.TraceInformation("Paramerter '" + param.ObjectId + "' set to default.");
            }
        }

        /// <summary>
        /// Defaults every parameter of the item, skipping channel-change ids, then recurses into
        /// the children depth-first.
        /// </summary>
        public void RecursedDefault(ParameterMenuItem item)
        {
            var noDefault = GetChannelChangeParams();

            foreach (Parameter param in item.Parameters)
            {
                if (noDefault.Contains(param.ObjectId)) continue; // no need for default on channel changing
                SetParameterDefault(param);
            }

            // Children are iterated from a copy, so the loop stays valid if defaulting changes
            // item.Items.
            ParameterMenuItem[] items = new ParameterMenuItem[item.Items.Count];
            item.Items.CopyTo(items, 0);
            foreach (var child in items)
            {
                if (child == null)
                {
                    continue;
                }
                RecursedDefault(child);
            }
        }

        /// <summary>
        /// Searches depth-first in pre-order: a child with HasError is returned before its own
        /// descendants and before later siblings. The item passed in is not itself checked.
        /// </summary>
        public ParameterMenuItem FindFirstErrorMenuItem(ParameterMenuItem item)
        {
            foreach (ParameterMenuItem child in item.Items)
            {
                if (child.HasError) return child;
                ParameterMenuItem errorItem = FindFirstErrorMenuItem(child);
                if (errorItem != null) return errorItem;
            }
            return null;
        }

        /// <summary>
        /// Null entries are skipped, and conditions are evaluated for the current parameter set.
        /// </summary>
        public void UpdateConditionsAll()
        {
            foreach (var member in GetMembers())
            {
                if (member != null)
                    ConditionHelper.UpdateConditions(member, ParameterSetCurrent);
            }
        }

        /// <summary>
        /// Does nothing while validation is suppressed or before the device model reports a loaded
        /// configuration.
        /// </summary>
        public void ValidateAll()
        {
            if (_SuppressValidate || !DeviceModel.Instance.IsConfigurationLoaded) return;

            Trace.TraceInformation("==== ValidateAll started. ===");

            // Conditions are refreshed first because ValidateRecurse skips invisible items and
            // parameters, so stale visibility would change what gets checked.
            UpdateConditionsAll();

            ValidationErrorCount = 0;
            ValidateRecurse(DeviceMenu.RootMenu);

            Trace.TraceInformation("==== ValidateAll completed. ===");
        }

        /// <summary>
        /// An invisible item is skipped together with its whole subtree, and the HasError flags
        /// inside keep their old values.
        /// </summary>
        private void ValidateRecurse(ParameterMenuItem item)
        {
            if (!item.IsVisible)
                return; //no need to check if element is invisible

            foreach (ParameterMenuItem child in item.Items)
            {
                bool hasError = false;
                if (!child.IsVisible)
                    continue;

                foreach (Parameter param in child.Parameters)
                {
                    if (!param.IsVisible)
                        continue; //no need to check if element is invisible

                    if (param.Value == null)
                        continue;
                    // Only the value of the current parameter set is checked, and the parameter's
                    // HasError is overwritten on each pass.
                    param.HasError = !Validate(param, param.Value[ParameterSetCurrent]);
                    if (param.HasError)
                    {
                        Trace.TraceWarning(string.Format("Parameterwert ist ungültig: {0}(NodeAddr: 0x{1:X8}): {2}", param.ObjectId, child.NodeAddr, param.Value[ParameterSetCurrent]));
                        ValidationErrorCount++;
                        child.HasError = true;
                        hasError = true;
                    }
                }

                // A child's HasError reflects only its own parameters, not its descendants.
                if (!hasError)
                {
                    child.HasError = false;
                }
                ValidateRecurse(child);
            }
        }

        /// <summary>
        /// Validation is suppressed while every option flag changes, then runs once at the end.
        /// Nothing happens when the option table has no Values.
        /// </summary>
        public void ActivateTanOptions(bool active)
        {
            if (DeviceModel.Instance.DeviceParameters.DeviceOptions.Values == null)
                return;
            _SuppressValidate = true;
            foreach (var option in DeviceModel.Instance.DeviceParameters.DeviceOptions.Values)
            {
                option.BoolValue = active;
            }
            _SuppressValidate = false;
            ValidateAll();
        }

        /// <summary>
        /// Refreshes the range from the formatter first, so format-driven limits apply to the check
        /// below.
        /// </summary>
        public static bool Validate(Parameter param, object value)
        {
            bool valid = false;

            if (param.Formatter != null)
            {
                param.Range = param.Formatter.GetRange();
            }

            switch (param.ValueType.Name)
            {
                case "Enum":
                    DeviceModel.Instance.DeviceParameters._SuppressValidate = true; // No validation for dynamic enums before they are complete
                    DeviceParameters.RefreshEnum(param);
                    DeviceModel.Instance.DeviceParameters._SuppressValidate = false;

                    // Without an enumeration, any value is accepted.
                    if (param.Enumeration == null)
                        return true;

                    foreach (EnumItem item in param.Enumeration)
                    {
                        // Values are compared as UInt64, so a Byte 3 matches an item value of
                        // UInt32 3. A match is valid only if it has no binding, or if its
                        // binding's source dictionary holds true under the binding path. For
                        // example, value 3 with items 1 and 2 stays invalid.
                        if (value != null && PTypeConverter.ToUInt64(value).Equals(PTypeConverter.ToUInt64(item.Value)))
                        {
                            if (item.IsVisibleCondition != null)
                            {
                                var dic = item.IsVisibleCondition.Source as IDictionary<string, object>;
                                var propertyPath = item.IsVisibleCondition.Path;
                                if (dic != null && propertyPath.Path != null && dic.ContainsKey(propertyPath.Path))
                                    valid = (bool)dic[propertyPath.Path];
                            }
                            else
                            {
                                valid = true;
                            }
                            break;
                        }
                    }
                    return valid;
                case "Duration":
                case "uint":
                case "Byte":
                case "UInt8":
                case "UInt16":
                case "UInt32":
                    // With range "0/100", the value 150 fails. A negative or too large value makes
                    // Convert.ToUInt32 throw OverflowException, which is caught and counted as
                    // invalid.
                    if (param.Range != null)
                    {
                        float min = DeviceParameters.Range(param.Range)[0];
                        float max = DeviceParameters.Range(param.Range)[1];
                        try
                        {
                            UInt32 intval = Convert.ToUInt32(value);
                            if (intval < min || intval > max)
                                valid = false;
                            else
                                valid = true;
                        }
                        catch (System.OverflowException)
                        {
                            valid = false;
                        }
                    }
                    else valid = true;
                    return valid;
                case "int":
                case "Int32":
                case "Int16":
                    // Signed values are converted with Convert.ToInt32 and compared against the
                    // float bounds; with no range, the value is valid.
                    if (param.Range != null)
                    {
                        float min = DeviceParameters.Range(param.Range)[0];
                        float max = DeviceParameters.Range(param.Range)[1];
                        Int32 intval = Convert.ToInt32(value);
                        if (intval < min || intval > max)
                        {
                            valid = false;
                        }
                        else
                        {
                            valid = true;
                        }
                    }
                    else valid = true;
                    return valid;
                case "float":
                    try
                    {
                        // A value that is not a boxed float makes the cast throw, and the catch
                        // below accepts it as valid.
                        if (param.Range != null)
                        {
                            float val = (float)value;
                            if (val.Equals(float.NaN))
                                return false;

                            float min = DeviceParameters.Range(param.Range)[0];
                            float max = DeviceParameters.Range(param.Range)[1];
                            if (param.Formatter != null)  // apply rounding 
                                val = param.Formatter.GetRoundingValue(val);
                            if (val < min || val > max)
                            {
                                valid = false;
                            }
                            else
                            {
                                valid = true;
                            }
                        }
                        else valid = true;
                    }
                    catch (Exception)
                    {
                        return true;
                    }
                    return valid;
                // Float parameters arrive here under their CLR name. NaN fails because
                // float.Equals treats NaN as equal to NaN.
                case "Single":
                    try
                    {
                        if (param.Range != null)
                        {
                            float val = Convert.ToSingle(value);
                            if (val.Equals(float.NaN))
                                return false;

                            float min = DeviceParameters.Range(param.Range)[0];
                            float max = DeviceParameters.Range(param.Range)[1];
                            var orig = val;
                            // Rounding happens before the range test, so a value the formatter
                            // rounds onto a bound passes; for example, 100.04 rounded to 100.0
                            // passes with "0/100".
                            if (param.Formatter != null)  // apply rounding 
                                val = param.Formatter.GetRoundingValue(val);
                            if (val < min || val > max)
                            {
                                valid = false;
                            }
                            else
                            {
                                valid = true;
                            }
                        }
                        else valid = true;
                    }
                    catch (Exception)
                    {
                        return true;
                    }
                    return valid;
                // Text, table, byte array, program and date types are never range-checked.
                case "String":
                    return true;
                case "DataTable":
                    return true;
                case "Byte[]":
                    return true;
                case "CybezoProgramm":
                    return true;
                case "CybezoDayProgram":
                    return true;
                case "DateTime":
                    return true;
                // Unknown types are traced, passed to Dbg.DebugHold, and accepted.
                default:
                    Trace.TraceError("Unhandled type: " + param.ValueType.Name);
                    Dbg.DebugHold(null);
                    return true;
            }
        }
    }
}
