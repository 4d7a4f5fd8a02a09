/*
 * Drives the configuration of a Protos or Stratos device: InitializeDeviceType loads the Spec
 * description into the shared DeviceModel and compiles its conditions, NewDevice builds the fixed
 * members and the slot placeholders, and AddMember and RemoveMember change the member set. A
 * configuration moves to and from .par files through ParamDataFile sections keyed by parameter id,
 * and to and from the device through Modbus register blocks found by DeviceCommands, each member's
 * blocks offset by its slot. Every load path calls NewDevice first, so the model, its menus and
 * the shared condition and menu registries are rebuilt before values are filled in. ValidateAll
 * runs after values change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Landezo.Configuration;
using Landezo.DeviceCommunication;
using Landezo.Models;
using static Landezo.Types.PortavoDeviceTypes;
using Landezo.Utils;
using Landezo.ViewModel;
using ParamData;

namespace Landezo.Devices
{
    /// <summary>
    /// The Protos and Stratos devices: the "new device layer" of IMeasurementDevice. The device is
    /// described by the files in Spec/ (DeviceComposition.xml and the files beside it); its
    /// configuration is a set of members (front, modules, sensors) whose parameters are kept in
    /// DeviceModel.DeviceParameters and its menu tree. A configuration is stored as a .par file
    /// (PARAM.DATA layout, ParamDataFile) and is read from and written to the device over the
    /// Modbus link through the register table of the description (DeviceCommands).
    /// </summary>
    public class MatmosDevice : ViewModelBase, IMeasurementDevice
    {
        public const uint CN_INVALID_NODE_ADDR = 0xFFFFFFFF;

        /// <summary>
        /// Suppresses the automatic adding and removing of child members (MemberChildHandler).
        /// </summary>
        public static bool DontCreateChilds = false;

        /// <summary>
        /// Every node address of the device in display order, with the text shown in brackets
        /// before the member ("[IA]": sensor A of module I, "[CI]": calculation I).
        /// </summary>
        public static readonly List<KeyValuePair<uint, string>> NodeAddr2Txt = new List<KeyValuePair<uint, string>>
        {
            new KeyValuePair<uint, string>(0xFFFFFF65, ""),
            new KeyValuePair<uint, string>(0xFFFFFF64, ""),
            new KeyValuePair<uint, string>(0xFFFFFF00, ""),
            new KeyValuePair<uint, string>(0xFFFFFF70, ""),
            new KeyValuePair<uint, string>(0xFFFFFF71, ""),
            new KeyValuePair<uint, string>(0xFFFFFF01, "I"),
            new KeyValuePair<uint, string>(0xFFFF0101, "IA"),
            new KeyValuePair<uint, string>(0xFFFF0201, "IB"),
            new KeyValuePair<uint, string>(0xFFFF0301, "IC"),
            new KeyValuePair<uint, string>(0xFFFFFF02, "II"),
            new KeyValuePair<uint, string>(0xFFFF0102, "IIA"),
            new KeyValuePair<uint, string>(0xFFFF0202, "IIB"),
            new KeyValuePair<uint, string>(0xFFFF0302, "IIC"),
            new KeyValuePair<uint, string>(0xFFFFFF03, "III"),
            new KeyValuePair<uint, string>(0xFFFF0103, "IIIA"),
            new KeyValuePair<uint, string>(0xFFFF0203, "IIIB"),
            new KeyValuePair<uint, string>(0xFFFF0303, "IIIC"),
            new KeyValuePair<uint, string>(0xFFFFFF90, "I"),
            new KeyValuePair<uint, string>(0xFFFF0190, "I"),
            new KeyValuePair<uint, string>(0xFFFFFF91, "II"),
            new KeyValuePair<uint, string>(0xFFFF0191, "II"),
            new KeyValuePair<uint, string>(0xFFFF0291, "III"),
            new KeyValuePair<uint, string>(0xFFFFFF80, "CI"),
            new KeyValuePair<uint, string>(0xFFFFFF81, "CII"),
        };

        /// <summary>
        /// The list order is the display order of NodeAddr2Txt, which NewDevice uses to place slot
        /// placeholders.
        /// </summary>
        public static List<uint> GetSortedNodeAddr()
        {
            return NodeAddr2Txt.Select(n => n.Key).ToList();
        }

        /// <summary>
        /// The description of every device type: the spec file, with the files it names beside it.
        /// </summary>
        public static string SpecFilePath
        {
            // Every loader in InitializeDeviceType and the Modbus command table read this one
            // file; LanguageDictionary.csv and ReportBackground.pdf are looked up in its folder.
            get { return Path.Combine(FileUtil.BaseDir, "Spec", "DeviceComposition.xml"); }
        }

        /// <summary>
        /// The device answers on the Modbus link as this slave.
        /// </summary>
        private const byte SlaveAddress = 1;
        /// <summary>
        /// Instance ids of members without a constant one start here.
        /// </summary>
        private const int FirstFreeInstanceId = 0x100;

        /// <summary>
        /// The model is the shared DeviceModel.Instance, so every change here is seen by all users
        /// of that instance.
        /// </summary>
        private readonly DeviceModel _model = DeviceModel.Instance;
        private readonly DeviceCommands _commands = new DeviceCommands();
        /// <summary>
        /// Set by InitializeDeviceType for the loaded device type; it gives the .par header and
        /// member layouts to ParamDataFile.
        /// </summary>
        private DeviceCompositionWrapper _dcw;
        /// <summary>
        /// The .par file last read: it keeps the values of the parameters that no menu shows.
        /// </summary>
        private ParamDataFile _loadedFile;
        /// <summary>
        /// Reset to FirstFreeInstanceId by InitializeModel, so instance ids restart with each new
        /// configuration.
        /// </summary>
        private int _nextInstanceId = FirstFreeInstanceId;

        /// <summary>
        /// Parameters of the device as a whole: its TAN options.
        /// </summary>
        public Member DeviceGlobalParameters { get; private set; } = new Member();

        public string Id
        {
            // Null while no transmitter is set.
            get { return Communication == null ? null : Communication.Id; }
        }

        public string Name
        {
            get { return _model.DeviceModelName; }
        }

        public ITransmitter Communication
        {
            get { return (ITransmitter)GetValue(); }
            set { SetValue(value); }
        }

        public bool IsActive
        {
            // A never-set value reads as false.
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        private DeviceParameters Parameters
        {
            get { return _model.DeviceParameters; }
        }

        #region Device type and members

        /// <summary>
        /// An empty model: no device type loaded, no members.
        /// </summary>
        public void InitializeModel()
        {
            // Every part gets a fresh empty container, so nothing from a previous device type
            // survives; the lock and favourite menus differ only by their AccessType.
            _model.DeviceParameters = new DeviceParameters
            {
                DeviceEnumerations = new DeviceEnumerations(),
                DeviceCodes = new DeviceCodes(),
                DeviceMenu = new DeviceMenu(),
                DeviceFormats = new DeviceFormats(),
                DeviceOptions = new DeviceOptions(),
                DeviceLanguage = new DeviceLanguage(),
                DeviceAccessLock = new DeviceAccessMenu(DeviceAccessMenu.AccessType.LOCK),
                DeviceAccessFav = new DeviceAccessMenu(DeviceAccessMenu.AccessType.FAV),
            };
            _model.DeviceComposition = new DeviceComposition();
            _model.IsConfigurationLoaded = false;
            // The root menus of members are held outside this object and must be cleared here, or
            // menus of the old members would remain.
            DeviceMenu.MemberRootMenus.Clear();
            DeviceGlobalParameters = new Member();
            _nextInstanceId = FirstFreeInstanceId;
            // Dropping the loaded file means a following WriteConfiguration has no old bytes to
            // carry over.
            _loadedFile = null;
        }

        /// <summary>
        /// Loads the description of DeviceModel.DeviceType ("Protos", "Stratos") into a new, empty
        /// model and compiles its conditions.
        /// </summary>
        public void InitializeDeviceType()
        {
            // InitializeModel must run first, because the loaders below fill the fresh containers
            // it creates.
            InitializeModel();
            var dp = Parameters;
            string spec = SpecFilePath;
            // The device type must already be set on the model, as NewDevice does before calling
            // here; the options and composition are filtered by it.
            string deviceClass = _model.DeviceType;

            dp.LoadFromFile(spec);
            dp.DeviceCodes.LoadFromFile(spec);
            dp.DeviceLanguage = DeviceLanguage.LoadFromFile(Path.Combine(Path.GetDirectoryName(spec), "LanguageDictionary.csv"));
            dp.DeviceFormats.LoadFromFile(spec);
            dp.DeviceOptions.LoadFromFile(spec, deviceClass);
            dp.DeviceEnumerations.LoadFromFile(spec);
            dp.DeviceMenu.LoadFromFile(spec);
            _model.DeviceComposition.LoadFromFile(spec, deviceClass);
            MeasValueEnumerationProvider.LoadFromFile(spec);
            _commands.LoadFromFile(spec);
            // The wrapper is looked up with the upper-case device type name.
            _dcw = DeviceCompositionWrapper.LoadFromFile(spec, deviceClass.ToUpper());

            // Conditions are registered under the keys their readers ask for, then compiled once.
            ConditionHelper.XmlConditionStrings.Clear();
            foreach (var guiParam in dp.DeviceMenu.GuiParam.Values)
            {
                // Each menu parameter registers two keys, e.g. ObjId "X1" gives "X1_IsVisible" and
                // "X1_IsEnabled".
                ConditionHelper.AddConditionString(guiParam.ObjId + "_IsVisible", guiParam.ObjId, guiParam.IsVisible);
                ConditionHelper.AddConditionString(guiParam.ObjId + "_IsEnabled", guiParam.ObjId, guiParam.IsEnabled);
            }
            var enumerations = new MemberEnumerations();
            dp.DeviceEnumerations.InitializeDefines(enumerations);
            foreach (var enumeration in enumerations.Values)
                foreach (var item in enumeration)
                    ConditionHelper.AddConditionString(enumeration.DefineId + "_" + item.Value + "_IsVisible", null, item.IsVisibleString);
            // Compile runs once, after every key has been registered.
            ConditionHelper.Compile(spec);

            foreach (var option in dp.DeviceOptions.Values)
            {
                // Each TAN option becomes a parameter whose ParameterSetValue is the option
                // itself; ExportConfiguration casts it back to TanOption.
                DeviceGlobalParameters.Add(option.ObjectId, new Parameter
                {
                    ObjectId = option.ObjectId,
                    ParameterId = option.Id,
                    LabelKey = option.Label,
                    ValueType = typeof(TanOption),
                    IsValid = option.IsValid,
                    ParameterSetValue = option,
                });
            }
        }

        /// <summary>
        /// A new configuration of the type: its fixed members with their defaults, and a placeholder
        /// for every free module slot.
        /// </summary>
        public void NewDevice(DeviceType selectedDeviceType, string modelVersion, string fwVersion)
        {
            // The model fields are set before InitializeDeviceType, which reads the device type
            // from the model.
            _model.DeviceType = selectedDeviceType.DeviceTypeName;
            _model.DeviceModelName = selectedDeviceType.DeviceModelName;
            _model.ProjectId = selectedDeviceType.ProjectId;
            _model.Project = selectedDeviceType.Project;
            _model.IsEx = selectedDeviceType.IsEx;
            _model.DeviceVariant = selectedDeviceType.DeviceVariant;
            _model.DeviceModelVersion = modelVersion;
            _model.FirmwareVersion = fwVersion;
            _model.FirmwareVersionNumber = PTypeConverter.VersionToVersionNumber(fwVersion);

            // This wipes the previous configuration, including any loaded .par file.
            InitializeDeviceType();
            Parameters.DeviceMenu.RootMenu.Label = selectedDeviceType.DeviceModelName;

            var composition = _model.DeviceComposition;
            foreach (var memberInfo in composition.Values.SelectMany(list => list))
            {
                // Only members that can't be removed and whose node range is a single address are
                // added automatically, at that address.
                if (!memberInfo.IsRemoveable && memberInfo.NodeAddrRangeMin == memberInfo.NodeAddrRangeMax)
                    AddMember(memberInfo, memberInfo.NodeAddrRangeMin);
            }
            // Walking NodeAddr2Txt puts placeholders in display order; an address not listed there
            // never gets one.
            foreach (uint nodeAddr in GetSortedNodeAddr())
            {
                // An address is a slot when it lies inside the node range of a removable member; a
                // placeholder is added only while no member occupies it.
                bool isSlot = composition.Values.SelectMany(list => list).Any(m => m.IsRemoveable && nodeAddr >= m.NodeAddrRangeMin && nodeAddr <= m.NodeAddrRangeMax);
                if (isSlot && Parameters.GetMemberByNodeAddr(nodeAddr) == null)
                    Parameters.DeviceMenu.RootMenu.Add(DeviceMenu.CreatePlaceholder(nodeAddr));
            }

            _model.IsConfigurationLoaded = true;
            Parameters.ValidateAll();
        }

        /// <summary>
        /// Adds the member at the node address: its parameters with their defaults, its conditions
        /// and its menu (which adds its child members).
        /// </summary>
        public Member AddMember(DeviceMemberInfo memberInfo, uint nodeAddr)
        {
            // A ConstInstanceId of 0xFFFF means the member has no constant id and takes the next
            // free one, counting up from 0x100 in the order members are added.
            int instance = memberInfo.ConstInstanceId != 0xFFFF ? memberInfo.ConstInstanceId : _nextInstanceId++;
            // Parameters come first, so the conditions and the menu added next can refer to the
            // new instance.
            var member = Parameters.AddMember(memberInfo, instance, nodeAddr);
            ConditionHelper.Instantiate(member);
            Parameters.DeviceMenu.AddMember(_model.DeviceType, memberInfo, nodeAddr, member.InstanceId);
            return member;
        }

        public Member GetMemberConfiguration(int instance)
        {
            return Parameters?.GetMember(instance);
        }

        /// <summary>
        /// Removes the member with its child members and their menus.
        /// </summary>
        public void RemoveMember(int instance)
        {
            var member = Parameters.GetMember(instance);
            if (member == null)
                return;
            // Children, found through their parent's node address, are removed first and
            // recursively, so no member outlives its parent.
            foreach (var child in Parameters.GetMembers().Where(m => Parameters.GetParentMemberByNodeAddr(m.NodeAddress) == member))
                RemoveMember(child.InstanceId);
            Parameters.RemoveMember(instance);
            // The menu entry goes by node address, after the parameters are gone.
            Parameters.DeviceMenu.RemoveMember(member.NodeAddress);
        }

        public void RemoveAllMembers()
        {
            foreach (var member in Parameters.GetMembers())
                Parameters.RemoveMember(member.InstanceId);
            Parameters.DeviceMenu.RemoveAll();
        }

        public int MemberCountByClassId(uint classId)
        {
            // The class id is cast to int for the lookup.
            return Parameters.GetMembersByClassId((int)classId).Count;
        }

        public DeviceComposition GetDeviceComposition()
        {
            return _model.DeviceComposition;
        }

        /// <summary>
        /// Copies every parameter value of one set onto the other.
        /// </summary>
        public void CopyParset(ParameterSet sourceSet, ParameterSet targetSet)
        {
            foreach (var member in Parameters.GetMembers())
                foreach (var parameter in member.GetParameters().Where(p => !p.IsAlias))
                    parameter.Value[targetSet] = (parameter.Value[sourceSet] as Array)?.Clone() ?? parameter.Value[sourceSet];
        }

        /// <summary>
        /// A new configuration of the same device for another firmware version: the members and the
        /// values that both versions hold are kept.
        /// </summary>
        public void ChangeFirmwareVersion(string targetFwVersion, string modelVersion)
        {
            // Keys look like "<node address>/<ObjectId>", so a value finds its parameter again
            // only if the new firmware has the same object at the same address.
            var members = Parameters.GetMembersSortedByNodeAddress();
            var values = new Dictionary<string, Parameter>();
            foreach (var member in members)
                foreach (var parameter in member.GetParameters().Where(p => !p.IsAlias))
                    values[member.NodeAddress + "/" + parameter.ObjectId] = parameter;
            uint tanOptions = _model.TanOptions;
            // NewDevice clears _loadedFile through InitializeModel, so it is kept here and put
            // back afterwards.
            var loadedFile = _loadedFile;

            // The device type is looked up again from the project id, Ex flag and variant for the
            // new firmware description.
            NewDevice(new DeviceTypeIndex().GetByProjectId(_model.ProjectId, _model.IsEx, _model.DeviceVariant), modelVersion, targetFwVersion);

            _model.TanOptions = tanOptions;
            _loadedFile = loadedFile;
            foreach (var old in members)
            {
                // Members removed by NewDevice are re-created only if their class still exists and
                // their address is still free (fixed members are already there).
                var memberInfo = _model.DeviceComposition.GetMember(old.MemberInfo.ClassId);
                if (memberInfo != null && Parameters.GetMemberByNodeAddr(old.NodeAddress) == null)
                    AddMember(memberInfo, old.NodeAddress);
            }
            foreach (var member in Parameters.GetMembers())
            {
                foreach (var parameter in member.GetParameters().Where(p => !p.IsAlias))
                {
                    Parameter old;
                    if (!values.TryGetValue(member.NodeAddress + "/" + parameter.ObjectId, out old))
                        continue;
                    // Both parameter sets are taken over; parameters the old version lacks keep
                    // their defaults.
                    parameter.Value[ParameterSet.A] = old.Value[ParameterSet.A];
                    parameter.Value[ParameterSet.B] = old.Value[ParameterSet.B];
                }
            }
            Parameters.ValidateAll();
        }

        /// <summary>
        /// Every parameter of the menu tree back to its default (DeviceParameters.RecursedDefault:
        /// the channel selections, which add and remove members, stay).
        /// </summary>
        public void ResetConfiguration()
        {
            // RecursedDefault starts at the root menu, so only parameters reachable through the
            // menu tree are reset.
            Parameters.RecursedDefault(Parameters.DeviceMenu.RootMenu);
            Parameters.ValidateAll();
        }

        #endregion

        #region Files

        /// <summary>
        /// Loads a .par file: the device type and firmware of its header, then its members and
        /// their values. A file of an unknown project or firmware throws InvalidDeviceTypeException.
        /// </summary>
        public bool ReadConfiguration(string filePath)
        {
            var bytes = File.ReadAllBytes(filePath);
            // The header is read before the device type is known, so without a loaded type the
            // description under HCDC.DEVICE_LABEL_PROTOS gives its layout.
            var dcw = _dcw ?? DeviceCompositionWrapper.LoadFromFile(SpecFilePath, HCDC.DEVICE_LABEL_PROTOS);
            var header = new ParamDataSection(bytes, 0, dcw.BuildDeviceHeader());
            string projectId = ParameterDescriptionASCII.DecodeString(header["ProjektID"]);
            string fwVersion = ParameterDescriptionASCII.DecodeString(header["FirmwareVersion"]);

            // The Ex flag is nonzero for Ex devices; the variant tells devices apart that share
            // one project id.
            var deviceType = new DeviceTypeIndex().GetByProjectId(projectId, (ushort)header["ExKennung"] != 0, (ushort)header["Versionskennung"]);
            if (deviceType == null)
                throw new InvalidDeviceTypeException("Unknown project " + projectId) { Reason = InvalidDeviceTypeException.ReasonType.WrongProjectId };
            // A firmware version that maps to no model version is refused, unlike ReadMasterData,
            // which goes on with "".
            string modelVersion = DeviceTypeIndex.GetModelVersion(deviceType, PTypeConverter.VersionToVersionNumber(fwVersion));
            if (modelVersion == null)
                throw new InvalidDeviceTypeException("Unknown firmware " + fwVersion) { Reason = InvalidDeviceTypeException.ReasonType.WrongModelVersion, FirmwareVersion = fwVersion };

            NewDevice(deviceType, modelVersion, fwVersion);
            // The file is parsed again with the description NewDevice just loaded and kept, so
            // WriteConfiguration can carry over bytes no parameter covers.
            var file = _loadedFile = ParamDataFile.Load(filePath, _dcw);
            // The TAN options come from the header field Optionen.
            _model.TanOptions = (uint)file.Header["Optionen"];
            foreach (var fileMember in file.MemberList)
            {
                uint nodeAddr = (uint)fileMember.Header["NodeAddr"];
                var member = Parameters.GetMemberByNodeAddr(nodeAddr);
                // Members NewDevice did not create are added from their ClassID; a class the
                // description lacks is skipped together with its values.
                if (member == null)
                {
                    var memberInfo = _model.DeviceComposition.GetMember((uint)fileMember.Header["ClassID"]);
                    if (memberInfo == null)
                        continue;
                    member = AddMember(memberInfo, nodeAddr);
                }
                foreach (var parameter in member.GetParameters().Where(p => !p.IsAlias))
                {
                    // Parameters the file lacks keep the defaults NewDevice gave them.
                    ReadValue(fileMember.ParaSetA, parameter, ParameterSet.A);
                    ReadValue(fileMember.ParaSetB, parameter, ParameterSet.B);
                }
            }
            Parameters.FileLoaded = filePath;
            Parameters.ValidateAll();
            return true;
        }

        /// <summary>
        /// Saves the configuration as a .par file: the device header, then every member with both
        /// parameter sets.
        /// </summary>
        public bool WriteConfiguration(string filePath)
        {
            var file = ParamDataFile.Create(_dcw);
            // Example: firmware number 12345 is stored as "V012345".
            file.Header["FirmwareVersion"] = "V" + _model.FirmwareVersionNumber.ToString("D6");
            // Fields are padded with spaces and cut to their fixed width, e.g. project id "AB"
            // becomes "AB" followed by six spaces.
            file.Header["ProjektID"] = (_model.ProjectId ?? "").PadRight(8).Substring(0, 8);
            file.Header["Projekt"] = (_model.Project ?? "").PadRight(21).Substring(0, 21);
            file.Header["Optionen"] = _model.TanOptions;
            file.Header["ExKennung"] = (ushort)(_model.IsEx ? 1 : 0);
            // The Stratos variants share one project id; the variant tells them apart.
            file.Header["Versionskennung"] = _model.DeviceVariant;

            foreach (var member in Parameters.GetMembersSortedForStorage())
            {
                // Every member is stored with both parameter sets A and B.
                var fileMember = file.AddMember(member.MemberInfo.ClassId, MemberConfig.AB);
                fileMember.Header["InstID"] = (ushort)member.InstanceId;
                fileMember.Header["NodeAddr"] = member.NodeAddress;
                fileMember.Header["VCard"] = new VCard(member.MemberInfo.VCard).ToObjectArray();
                // The loaded file is matched by node address.
                var loaded = _loadedFile?.MemberFromNodeAddr(member.NodeAddress);
                // The old bytes are copied only when class and section size are unchanged, so
                // values no parameter covers survive; the parameters below overwrite what they
                // hold.
                if (loaded != null && (uint)loaded.Header["ClassID"] == member.MemberInfo.ClassId && (uint)loaded.Header["Size"] == (uint)fileMember.Header["Size"])
                {
                    loaded.ParaSetA?.Bytes.CopyTo(fileMember.ParaSetA.Bytes, 0);
                    loaded.ParaSetB?.Bytes.CopyTo(fileMember.ParaSetB.Bytes, 0);
                }
                foreach (var parameter in member.GetParameters().Where(p => !p.IsAlias))
                {
                    WriteValue(fileMember.ParaSetA, parameter, ParameterSet.A);
                    WriteValue(fileMember.ParaSetB, parameter, ParameterSet.B);
                }
            }
            file.Write(filePath);
            Parameters.FileLoaded = filePath;
            return true;
        }

        private static void ReadValue(ParamDataSection section, Parameter parameter, ParameterSet set)
        {
            // Parameters without an id, or whose id the section lacks, are left unchanged; a
            // missing section does the same.
            if (section == null || parameter.ParameterId == null || !section.ContainsParameterId(parameter.ParameterId))
                return;
            object raw = section[parameter.ParameterId];
            // Array fields become a string, with trailing NULs and spaces trimmed, when the
            // parameter is text, and a byte array otherwise.
            if (raw is object[] array)
                parameter.Value[set] = parameter.ValueType == typeof(string)
                    ? ParameterDescriptionASCII.DecodeString(array).TrimEnd('\0', ' ')
                    : (object)PTypeConverter.ToByteArray(array);
            else
                parameter.Value[set] = Convert.ChangeType(raw, parameter.ValueRawType ?? parameter.ValueType);
        }

        private static void WriteValue(ParamDataSection section, Parameter parameter, ParameterSet set)
        {
            object value = parameter.Value[set];
            // Null values are not written, so the section keeps whatever it held, e.g. bytes
            // carried over from the loaded file.
            if (section == null || value == null || parameter.ParameterId == null || !section.ContainsParameterId(parameter.ParameterId))
                return;
            var description = section.DescriptionOf(parameter.ParameterId);
            if (description is ParameterDescriptionASCII ascii)
                section[parameter.ParameterId] = value.ToString().PadRight((int)ascii.Length).Substring(0, (int)ascii.Length);
            else if (description is ParameterDescriptionArray array)
            {
                // The field keeps its fixed length: a longer value is cut, a shorter one is
                // zero-filled, e.g. 6 bytes into a 4-byte field keep the first 4.
                var bytes = new byte[array.Length];
                var source = PTypeConverter.ToByteArray(value);
                Array.Copy(source, bytes, Math.Min(source.Length, bytes.Length));
                section[parameter.ParameterId] = PTypeConverter.ToObjectArray(bytes);
            }
            else if (description is ParameterDescriptionF32)
                section[parameter.ParameterId] = Convert.ToSingle(value);
            else if (description is ParameterDescriptionU32)
                section[parameter.ParameterId] = Convert.ToUInt32(value);
            else if (description is ParameterDescriptionI32)
                section[parameter.ParameterId] = Convert.ToInt32(value);
            else if (description is ParameterDescriptionU16)
                section[parameter.ParameterId] = Convert.ToUInt16(value);
            else if (description is ParameterDescriptionI16)
                section[parameter.ParameterId] = Convert.ToInt16(value);
            else
                section[parameter.ParameterId] = Convert.ToByte(value);
        }

        /// <summary>
        /// Writes the configuration as a report into the temporary folder and opens it. A PDF report
        /// is printed on the background page Spec/ReportBackground.pdf.
        /// </summary>
        public bool ExportConfiguration(ParameterReport.DocType docType)
        {
            // Any type other than Txt or Pdf gets ".xls".
            string extension = docType == ParameterReport.DocType.Txt ? ".txt" : docType == ParameterReport.DocType.Pdf ? ".pdf" : ".xls";
            // A report with the same model name overwrites the previous one in the temporary
            // folder.
            string outFile = Path.Combine(Path.GetTempPath(), (_model.DeviceModelName ?? "") + "_config" + extension);
            try
            {
                var report = new ParameterReport(docType, Path.Combine(Path.GetDirectoryName(SpecFilePath), "ReportBackground.pdf"), outFile);
                report.AddGlobalParameter(_model.DeviceModelName, _model.FirmwareVersion);
                // The second header row pairs the project id with the path of the last loaded or
                // saved file.
                report.AddGlobalParameter(_model.ProjectId, Parameters.FileLoaded);
                foreach (var option in DeviceGlobalParameters.GetParameters().Where(p => p.IsValid))
                    report.AddGlobalParameter(option.Label, ((TanOption)option.ParameterSetValue).BoolValue.ToString());
                report.AddEmptyLine();
                // ToList takes a snapshot, so the walk runs over a fixed list of items.
                foreach (var item in Parameters.DeviceMenu.RootMenu.Items.ToList())
                    ExportMenu(report, item, 0);
                report.Open();
                return true;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Export of the configuration failed: " + ex);
                return false;
            }
        }

        private static void ExportMenu(ParameterReport report, ParameterMenuItem item, int level)
        {
            // A placeholder is skipped together with everything below it.
            if (item.IsPlaceholder)
                return;
            // Modules and sensors get a heading with their node text; other items get their menu
            // path, and only when they hold parameters.
            if (item is ModulMenuItem || item is SensorMenuItem)
                report.AddModul(level, item.NodeText + " " + ((item as ModulMenuItem)?.Label ?? item.Label));
            else if (item.Parameters.Count > 0)
                report.AddMenu(item.GetPathToRoot());
            foreach (var parameter in item.Parameters)
                report.AddParameter(parameter.Label, parameter.DisplayValue(), parameter.IsVisible, parameter.ParameterId, Convert.ToString(parameter.ParameterSetValue));
            foreach (var child in item.Items.ToList())
                ExportMenu(report, child, child is SensorMenuItem ? 1 : level);
        }

        #endregion

        #region Device (Modbus)

        /// <summary>
        /// Reads the identity of the device (project and firmware) and then its configuration.
        /// </summary>
        public bool ReadMasterData()
        {
            // The command table is reloaded because this can run before any device type is loaded.
            _commands.LoadFromFile(SpecFilePath);
            var ident = _commands.IsInitialized() ? _commands.FindCommandByName("DeviceIdent") : null;
            if (ident == null)
                return false;
            bool successful;
            // The identity block lies at its start address without a slot offset; a failed read
            // returns false.
            byte[] data = ModbusCommandExecutor.Read(Communication, SlaveAddress, BitConverter.ToUInt16(ident.RegisterStartBytes(0), 0), ident.Quantity, out successful);
            if (data == null)
                return false;
            // Every identity field is turned into text with NULs and spaces trimmed, so numbers
            // such as Versionskennung are parsed from that text.
            var values = ident.ParameterList.ToDictionary(p => p.ParameterId, p => Decode(data, p).ToString().Trim('\0', ' '));
            // ExKennung counts as Ex when its text is not "0"; ushort.Parse throws FormatException
            // on non-numeric text.
            var deviceType = new DeviceTypeIndex().GetByProjectId(values["ProjektID"], values["ExKennung"] != "0", ushort.Parse(values["Versionskennung"]));
            if (deviceType == null)
                throw new UnsupportedDeviceException("Unknown project " + values["ProjektID"], values["ProjektID"]);
            string fwVersion = values["FirmwareVersion"];
            // An unknown firmware gives "" as the model version instead of an error.
            NewDevice(deviceType, DeviceTypeIndex.GetModelVersion(deviceType, PTypeConverter.VersionToVersionNumber(fwVersion)) ?? "", fwVersion);
            ReadConfiguration();
            return true;
        }

        /// <summary>
        /// Reads every readable register block of every member into its parameters.
        /// </summary>
        public void ReadConfiguration()
        {
            foreach (var member in Parameters.GetMembers())
            {
                foreach (var command in MemberCommands(member).Where(c => c.CanRead))
                {
                    bool successful;
                    // Each member's blocks are read at its slot's address; a failed read leaves
                    // those parameters unchanged.
                    byte[] data = ModbusCommandExecutor.Read(Communication, SlaveAddress, RegisterAddress(command, member.NodeAddress), command.Quantity, out successful);
                    if (data == null)
                        continue;
                    foreach (var registerParameter in command.ParameterList)
                    {
                        var parameter = member.GetByParameterId(registerParameter.ParameterId);
                        if (parameter != null)
                            parameter.ParameterSetValue = Convert.ChangeType(Decode(data, registerParameter), parameter.ValueRawType ?? parameter.ValueType);
                    }
                }
            }
            // The flag is set even when some reads failed.
            _model.IsConfigurationLoaded = true;
        }

        public void WriteConfiguration()
        {
            foreach (var member in Parameters.GetMembers())
                WriteConfiguration(member.NodeAddress);
        }

        /// <summary>
        /// Writes the parameters of the member at the node address into its writable register blocks.
        /// </summary>
        public void WriteConfiguration(uint nodeAddr)
        {
            var member = Parameters.GetMemberByNodeAddr(nodeAddr);
            if (member == null)
                return;
            foreach (var command in MemberCommands(member).Where(c => c.CanWrite))
            {
                // Registers are 16 bits, so a block of Quantity registers takes twice as many
                // bytes; parameters without a value leave their bytes zero.
                var data = new byte[command.Quantity * sizeof(ushort)];
                foreach (var registerParameter in command.ParameterList)
                {
                    var value = member.GetByParameterId(registerParameter.ParameterId)?.ParameterSetValue;
                    if (value != null)
                        Encode(value, registerParameter).CopyTo(data, registerParameter.ByteIndex);
                }
                bool successful;
                ModbusCommandExecutor.Write(Communication, SlaveAddress, RegisterAddress(command, nodeAddr), command.Quantity, data, out successful);
            }
        }

        private IEnumerable<ModbusCommand> MemberCommands(Member member)
        {
            if (!_commands.IsInitialized())
                return Enumerable.Empty<ModbusCommand>();
            // Distinct keeps a command once when several of the member's parameters map to it, so
            // each block is read or written once per member.
            return member.GetParameters().Select(p => _commands.FindCommandForParameter(p.ParameterId)).Where(c => c != null).Distinct();
        }

        /// <summary>
        /// The register blocks of a member lie at its slot: 0x100 registers per slot number.
        /// </summary>
        private static ushort RegisterAddress(ModbusCommand command, uint nodeAddr)
        {
            // Only the low byte of the node address counts: 0xFFFF0102 has slot 0x02, so the block
            // is offset by 0x200; the first two bytes returned are taken as the address.
            return BitConverter.ToUInt16(command.RegisterStartBytes((ushort)((nodeAddr & 0xFF) * 0x100)), 0);
        }

        private static object Decode(byte[] data, Parameter registerParameter)
        {
            int i = registerParameter.ByteIndex;
            var type = registerParameter.ValueRawType;
            // Text occupies ByteCount bytes read as ASCII; numbers are read with BitConverter in
            // machine byte order.
            if (type == typeof(string)) return Encoding.ASCII.GetString(data, i, registerParameter.ByteCount);
            if (type == typeof(float)) return BitConverter.ToSingle(data, i);
            if (type == typeof(uint)) return BitConverter.ToUInt32(data, i);
            if (type == typeof(int)) return BitConverter.ToInt32(data, i);
            if (type == typeof(ushort)) return BitConverter.ToUInt16(data, i);
            if (type == typeof(short)) return BitConverter.ToInt16(data, i);
            if (type == typeof(ulong)) return BitConverter.ToUInt64(data, i);
            // Any other raw type is read as the single byte at ByteIndex.
            return data[i];
        }

        private static byte[] Encode(object value, Parameter registerParameter)
        {
            var type = registerParameter.ValueRawType;
            // Text is padded with spaces or cut to ByteCount bytes, so it always fills its field
            // exactly.
            if (type == typeof(string)) return Encoding.ASCII.GetBytes(value.ToString().PadRight(registerParameter.ByteCount).Substring(0, registerParameter.ByteCount));
            if (type == typeof(float)) return BitConverter.GetBytes(Convert.ToSingle(value));
            if (type == typeof(uint)) return BitConverter.GetBytes(Convert.ToUInt32(value));
            if (type == typeof(int)) return BitConverter.GetBytes(Convert.ToInt32(value));
            if (type == typeof(ushort)) return BitConverter.GetBytes(Convert.ToUInt16(value));
            if (type == typeof(short)) return BitConverter.GetBytes(Convert.ToInt16(value));
            if (type == typeof(ulong)) return BitConverter.GetBytes(Convert.ToUInt64(value));
            // Any other raw type is written as one byte.
            return new[] { Convert.ToByte(value) };
        }

        public bool Update()
        {
            // True only while a transmitter is set and connected.
            return Communication != null && Communication.IsConnected;
        }

        public void Reset()
        {
            // Only the loaded flag is cleared; members and values stay.
            _model.IsConfigurationLoaded = false;
        }

        #endregion

        #region Not offered by these devices

        /// <summary>
        /// These devices have no logger, clock or bootloader access here: queries return null or
        /// DateTime.MinValue, and commands do nothing.
        /// </summary>
        public byte[] GetBootloaderIdent()
        {
            return null;
        }

        public void LoggerDeleteAll()
        {
        }

        public IndexList ReadIndexList(string readloggertag)
        {
            return null;
        }

        public void WriteIndexList(IndexList deleteList, string writeCmd)
        {
        }

        public void SetDeviceTime(DateTime dateTime)
        {
        }

        public DateTime GetDeviceTime()
        {
            return DateTime.MinValue;
        }

        public LogEntry[] LoggerGetEntries(int index, int currLoggerTagIndex)
        {
            return null;
        }

        public void LoggerSetFilter(int currLoggerTagIndex, LoggerTypes measType, DateTime startDateTime, DateTime endDateTime)
        {
        }

        public KbusCommandResult LoggerGetFilterStatus()
        {
            return null;
        }

        public void LoggerDeleteFiltered()
        {
        }

        public KbusCommandResult LoggerGetAnnotation(int annotationIndex)
        {
            return null;
        }

        public KbusCommandResult LoggerGetTag(int logTagIndex)
        {
            return null;
        }

        public KbusCommandResult LoggerGetSensorHistory(int sensorHistoryIndex)
        {
            return null;
        }

        #endregion
    }
}
