/*
 * Runs MatmosDevice on the description in Spec/. LoadType resets the DeviceModel singleton fields
 * the device reads and calls InitializeDeviceType, which fills DeviceParameters with composition,
 * formats, enumerations, codes, favourites and compiled conditions. AddModel then enters members
 * by class id, instance and node address. The tests write a .par file and read it back through
 * ParamDataFile, and they send a node's register block over RegisterLink, which keeps written
 * blocks in memory. They also check member removal, parameter set copying, report export and
 * version checks. The DeviceModel collection keeps these tests from running alongside the others
 * that change the singleton.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landezo.Configuration;
using Landezo.DeviceCommunication;
using Landezo.Devices;
using Landezo.Models;
using Landezo.Utils;
using ParamData;
using Xunit;

namespace Landezo.Tests
{
    /// <summary>
    /// MatmosDevice on the description shipped in Spec/. Building a member's menu and its GUI
    /// parameters (DeviceMenu, AddParamObject) makes WPF bindings, so members are entered here through
    /// DeviceParameters.AddMember, the model half of MatmosDevice.AddMember.
    /// </summary>
    [Collection("DeviceModel")]
    public class MatmosDeviceTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own directory for config.par.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("matmos").FullName;
        private string ParFile => Path.Combine(_dir, "config.par");

        public MatmosDeviceTests()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // as App registers it
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Every singleton field is set here, since the singleton still carries the previous test's
        /// values. Firmware 20100 is what the file header later shows as "V020100".
        /// </summary>
        private static MatmosDevice LoadType(string deviceType, string projectId = "00050001")
        {
            var model = DeviceModel.Instance;
            model.DeviceType = deviceType;
            model.ProjectId = projectId;
            model.FirmwareVersionNumber = 20100;
            model.IsEx = false;
            model.DeviceVariant = 0;
            model.TanOptions = 0;
            var device = new MatmosDevice();
            device.InitializeDeviceType();
            return device;
        }

        /// <summary>
        /// The member info comes from the composition the device loaded; the instance id and node
        /// address are the caller's.
        /// </summary>
        private static Member AddModel(MatmosDevice device, uint classId, int instance, uint nodeAddr)
        {
            return DeviceModel.Instance.DeviceParameters.AddMember(device.GetDeviceComposition().GetMember(classId), instance, nodeAddr);
        }

        [Theory]
        [InlineData("Protos", "Modul", 0x103u, 0x10000103u)]
        public void InitializeDeviceType_LoadsTheDescriptionOfTheType(string deviceType, string moduleType, uint moduleClass, uint sensorClass)
        {
            var device = LoadType(deviceType);
            var parameters = DeviceModel.Instance.DeviceParameters;
            var composition = device.GetDeviceComposition();

            var module = composition.GetMember(moduleClass);
            // The module must be listed under its member type as well as found by class id.
            Assert.Contains(module, (System.Collections.Generic.List<DeviceMemberInfo>)composition[moduleType]);
            Assert.True(module.IsRemoveable && module.MaxOccur > 0);
            Assert.Equal("Sensor", composition.GetMember(sensorClass).Type);
            Assert.Equal(0xFFFFFF00u, composition.GetMember(0x10).NodeAddrRangeMax);   // the front, a fixed member
            Assert.Equal("0.001/50", parameters.DeviceFormats["FmtCellConst"].Range);
            // FroLanguage has the values 0 and 1, in that order.
            Assert.Equal(new[] { 0u, 1u }, parameters.DeviceEnumerations.AddMember(module, 1)["FroLanguage"].Select(i => (uint)i.Value));

            // Single: Protos here has exactly one global parameter, the TAN option.
            var tanOption = device.DeviceGlobalParameters.GetParameters().Single();
            Assert.True(tanOption.IsValid);
            Assert.Equal("TAN_OPT_PID", ((TanOption)tanOption.ParameterSetValue).Id);
            // P_FRO_HERZ appears in the favourites under exactly one object, MenuFrontGeneral.
            Assert.Equal("MenuFrontGeneral", parameters.DeviceAccessFav.GetAccessInfoListByParamId("P_FRO_HERZ").Single().ObjectId);

            // The module's condition is registered and compiled: ParamModAlarm shows in automatic mode only.
            var member = AddModel(device, moduleClass, 0x100, 0xFFFFFF01);
            // ParamModAlarm's condition reads ParamModMeasMode, so that parameter is added before
            // the conditions are instantiated and Config is set.
            member.Add("ParamModMeasMode", new Parameter { ObjectId = "ParamModMeasMode" });
            ConditionHelper.Instantiate(member);
            ((ConditionBasics)member.ConditionsInstance).Config = member;
            var isVisible = member.ConditionsInstance.GetType().GetMethod("Condition_ParamModAlarm_IsVisible_Func");
            member.Get("ParamModMeasMode").ParameterSetValue = (byte)parameters.DeviceCodes["PSEL_MEASURE_AUTO"];
            Assert.True((bool)isVisible.Invoke(member.ConditionsInstance, null));
            member.Get("ParamModMeasMode").ParameterSetValue = (byte)parameters.DeviceCodes["PSEL_MEASURE_CC"];
            Assert.False((bool)isVisible.Invoke(member.ConditionsInstance, null));
        }

        [Fact]
        public void WriteConfiguration_SavesHeaderMembersAndBothParameterSets()
        {
            var device = LoadType("Protos");
            var front = AddModel(device, 0x10, 0x10, 0xFFFFFF00);
            AddModel(device, 0x103, 0x100, 0xFFFFFF01);
            front.Get("P_FRO_HERZ").Value[ParameterSet.A] = new byte[] { 3, 0, 0, 0, 0, 0, 0, 0 };
            front.Get("P_FRO_HERZ").Value[ParameterSet.B] = new byte[] { 5, 0, 0, 0, 0, 0, 0, 7 };

            // WriteConfiguration returns true once the file is written.
            Assert.True(device.WriteConfiguration(ParFile));

            // The file is read back without MatmosDevice, using a composition loaded from the same
            // spec for PROTOS.
            var file = ParamDataFile.Load(ParFile, DeviceCompositionWrapper.LoadFromFile(MatmosDevice.SpecFilePath, "PROTOS"));
            Assert.Equal("00050001", ParameterDescriptionASCII.DecodeString(file.Header["ProjektID"]));
            Assert.Equal("V020100", ParameterDescriptionASCII.DecodeString(file.Header["FirmwareVersion"]));
            var savedFront = file.MemberFromNodeAddr(0xFFFFFF00);
            // InstID keeps the instance 0x10 as a ushort.
            Assert.Equal((ushort)0x10, savedFront.Header["InstID"]);
            // The byte array comes back as an object array of boxed bytes, hence the element list.
            Assert.Equal(new object[] { (byte)3, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0, (byte)0 }, savedFront.ParaSetA["P_FRO_HERZ"]);
            Assert.Equal((byte)7, ((object[])savedFront.ParaSetB["P_FRO_HERZ"])[7]);
            Assert.Equal((byte)50, savedFront.ParaSetA["P_FRO_CONTRAST"]);                    // PMV default of Protos
            Assert.Equal(0x103u, file.MemberFromNodeAddr(0xFFFFFF01).Header["ClassID"]);
            // P_MOD_CELL_CONST is never set by the test, yet set B holds 1.0f from AddMember.
            Assert.Equal(1.0f, file.MemberFromNodeAddr(0xFFFFFF01).ParaSetB["P_MOD_CELL_CONST"]);
        }

        /// <summary>
        /// The device end of the Modbus link: keeps the register blocks written and answers reads from them.
        /// </summary>
        private class RegisterLink : ITransmitter
        {
            /// <summary>
            /// Written blocks are keyed by start register; a later write to the same register
            /// replaces the whole block.
            /// </summary>
            public readonly Dictionary<ushort, byte[]> Registers = new Dictionary<ushort, byte[]>();
            public bool IsConnected => true;
            public bool IsConnecting => false;
            public string Id => "COM9";
            public bool Connect() => true;
            public bool Disconnect() => false;
            public void Cleanup() { }

            public byte[] Command(byte[] args, bool writeAccess)
            {
                // The start register comes from bytes 1 and 2 and the register count from bytes 3
                // and 4, both read with BitConverter, so in the machine's byte order.
                ushort register = BitConverter.ToUInt16(args, 1);
                // Anything after the five header bytes is data to store; a request with nothing
                // more is a read.
                if (args.Length > 5)
                    Registers[register] = args.Skip(5).ToArray();
                // A read returns the block stored at that register whatever count it asks for, or
                // count * 2 zero bytes when nothing was written there. A write returns the block
                // just stored.
                return Registers.TryGetValue(register, out var data) ? data : new byte[BitConverter.ToUInt16(args, 3) * 2];
            }
        }

        [Fact]
        public void WriteConfiguration_OfANode_FillsItsRegisterBlockAndReadsBack()
        {
            var device = LoadType("Protos");
            var link = new RegisterLink();
            // The link must be in place before writing, since the register block goes out through
            // Communication.
            device.Communication = link;
            var front = AddModel(device, 0x10, 0x10, 0xFFFFFF00);
            // The GUI parameters of the register block FrontSettings, as the menu creates them.
            var contrast = new Parameter { ParameterId = "P_FRO_CONTRAST", ObjectId = "ParamFroContrast", ValueType = typeof(byte), ValueRawType = typeof(byte) };
            var timeout = new Parameter { ParameterId = "P_FRO_TIMEOUT", ObjectId = "ParamFroTimeout", ValueType = typeof(uint), ValueRawType = typeof(uint) };
            front.Add(contrast.ObjectId, contrast);
            front.Add(timeout.ObjectId, timeout);
            contrast.ParameterSetValue = (byte)70;
            timeout.ParameterSetValue = 900u;

            // Writing by node address sends the register blocks of that node, here the one the
            // test finds at register 100.
            device.WriteConfiguration(0xFFFFFF00);

            // 70 fills the first register with a zero pad byte. Then 900 = 0x00000384 follows low
            // byte first: 0x84, 0x03, 0, 0.
            Assert.Equal(new byte[] { 70, 0, 0x84, 0x03, 0, 0 }, link.Registers[100]);   // registers 101..103
            // The values are cleared so that the read must bring them back from the link.
            contrast.ParameterSetValue = (byte)0;
            timeout.ParameterSetValue = 0u;
            device.ReadConfiguration();
            Assert.Equal((byte)70, contrast.ParameterSetValue);
            Assert.Equal(900u, timeout.ParameterSetValue);
        }

        [Fact]
        public void RemoveMember_RemovesTheModuleWithItsSensor()
        {
            var device = LoadType("Protos");
            var module = AddModel(device, 0x103, 0x100, 0xFFFFFF01);
            AddModel(device, 0x10000103, 0x101, 0xFFFF0101);      // the sensor channel of module I
            Assert.Equal(1, device.MemberCountByClassId(0x103));
            Assert.Equal(1, device.MemberCountByClassId(0x10000103));

            // Removing the module by its instance id also removes its sensor channel, class
            // 0x10000103.
            device.RemoveMember(module.InstanceId);

            Assert.Equal(0, device.MemberCountByClassId(0x103));
            Assert.Equal(0, device.MemberCountByClassId(0x10000103));
        }

        [Fact]
        public void CopyParset_CopiesEverySetValueOntoTheOtherSet()
        {
            var device = LoadType("Stratos");
            var herz = AddModel(device, 0x10, 0x10, 0xFFFFFF00).Get("P_FRO_HERZ");
            var valueA = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
            herz.Value[ParameterSet.A] = valueA;

            device.CopyParset(ParameterSet.A, ParameterSet.B);

            Assert.Equal(valueA, herz.Value[ParameterSet.B]);
            Assert.NotSame(valueA, herz.Value[ParameterSet.B]);   // editing one set leaves the other
        }

        [Theory]
        [InlineData(".txt", "TAN_OPT_PID")]
        [InlineData(".pdf", "%PDF")]
        public void ExportConfiguration_WritesTheReportOfTheDevice(string extension, string expected)
        {
            var device = LoadType("Stratos");
            // The temp directory's name makes the model name, and so the report file name, unique
            // for this run.
            DeviceModel.Instance.DeviceModelName = "Stratos " + Path.GetFileName(_dir);
            // ExportConfiguration writes into the temp directory under the model name plus
            // "_config" and the extension, the path built here.
            string report = Path.Combine(Path.GetTempPath(), DeviceModel.Instance.DeviceModelName + "_config" + extension);

            device.ExportConfiguration(extension == ".txt" ? ParameterReport.DocType.Txt : ParameterReport.DocType.Pdf);   // false here: no program opens it

            // A PDF file starts with "%PDF", so reading it as text is enough to tell that one was
            // written.
            Assert.Contains(expected, File.ReadAllText(report));
            File.Delete(report);
        }

        [Theory]
        [InlineData("00990001", "WrongProjectId")]
        [InlineData("00050001", "WrongModelVersion")]
        public void ReadConfiguration_FileOfAnotherProjectOrFirmware_ThrowsInvalidDeviceType(string projectId, string reason)
        {
            var device = LoadType("Protos", projectId);
            DeviceModel.Instance.FirmwareVersionNumber = 990000;   // not among the historical versions
            // The .par file carries the given project id and firmware 990000; a new MatmosDevice
            // then reads it back.
            device.WriteConfiguration(ParFile);

            var ex = Assert.Throws<InvalidDeviceTypeException>(() => new MatmosDevice().ReadConfiguration(ParFile));

            Assert.Equal(reason, ex.Reason.ToString());
            // Only WrongModelVersion carries the firmware, formatted from 990000 as "V990000".
            if (ex.Reason == InvalidDeviceTypeException.ReasonType.WrongModelVersion)
                Assert.Equal("V990000", ex.FirmwareVersion);
        }

        [Fact]
        public void GetModelVersion_ExactEntryWinsOverItsBaseVersion()
        {
            // Versions are keyed like "02.01.00". 20105 is 2*10000 + 1*100 + 5, so it finds
            // "02.01.05" and gives "3". 20107 has no entry of its own and falls back to
            // "02.01.00", giving "1".
            var type = new DeviceType { HistoricalVersions = new Dictionary<string, string> { { "02.01.00", "1" }, { "02.01.05", "3" } } };
            Assert.Equal("3", DeviceTypeIndex.GetModelVersion(type, 20105));
            Assert.Equal("1", DeviceTypeIndex.GetModelVersion(type, 20107));
        }
    }
}
