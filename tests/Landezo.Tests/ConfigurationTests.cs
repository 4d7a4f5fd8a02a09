/*
 * Builds a small Protos device description in a temporary directory and checks how the
 * configuration classes read it: codes and aliases, TAN options, composition lookup, enumerations,
 * member parameters across parameter sets, and compiled visibility conditions. The constructor
 * writes four XML files through Write, each inside the same root and DataSet. It points the shared
 * DeviceModel.Instance at a fresh DeviceParameters and loads codes, parameters, enumerations and
 * menu from Spec.xml, which names Pmv.xml by file name. Most tests then add the pH module through
 * AddPhModule and assert on the loaded state; Dispose removes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landezo.Configuration;
using Landezo.Models;
using Xunit;

namespace Landezo.Tests
{
    /// <summary>
    /// The device description model as the loader and DeviceParameters use it, on small description files
    /// written here (spec beside GeneratedCodes.xml, TanOptions.xml and a PMV file). DeviceModel.Instance is
    /// shared by the whole program, hence the collection.
    /// </summary>
    [Collection("DeviceModel")]
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own directory
        /// and files, and Dispose deletes them.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("config").FullName;
        private readonly DeviceParameters _parameters;
        /// <summary>
        /// The one path given to every loader call and to ConditionHelper.Compile.
        /// </summary>
        private string Spec => Path.Combine(_dir, "Spec.xml");

        // A module VCard (module id 0x0021) and a sensor VCard (sensor type 5), 24 bytes each.
        private static readonly string ModuleVCard = "0x2100" + new string('0', 44);
        private static readonly string SensorVCard = "0x21000500" + new string('0', 40);

        public ConfigurationTests()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // XmlHelper reads windows-1252, as App registers it
            // The three codes the tests rely on: 3 is read back as PSEL_MEASURE_PH and through the
            // GG_PH alias, 7 through GG_AUTO, and 4 is the mode value that turns the ParamLevel
            // condition off.
            Write("GeneratedCodes.xml",
                Define("PSEL_MEASURE_PH", "3") + Define("PSEL_MEASURE_AUTO", "7") + Define("PSEL_MEASURE_CC", "4"));
            // The two options differ in their PROTOS entry, x for TanPid and 1 for TanBase; the
            // options test shows the first following the TanOptions bits and the second staying on
            // whatever is set.
            Write("TanOptions.xml", @"
  <ns0:TanOptions><ns0:ObjectId>TanPid</ns0:ObjectId><ns0:TanId>TAN_PID</ns0:TanId><ns0:Bit>5</ns0:Bit><ns0:Label>PID</ns0:Label>
    <ns0:Devices><ns0:PROTOS>x</ns0:PROTOS></ns0:Devices></ns0:TanOptions>
  <ns0:TanOptions><ns0:ObjectId>TanBase</ns0:ObjectId><ns0:TanId>TAN_BASE</ns0:TanId><ns0:Bit>2</ns0:Bit><ns0:Label>Base</ns0:Label>
    <ns0:Devices><ns0:PROTOS>1</ns0:PROTOS></ns0:Devices></ns0:TanOptions>");
            // P_MODE is flagged PMV_BANKED and has a code name as its PROTOS default; P_PH_HERZ
            // has a default beginning with &, which the AddMember test shows becoming the member's
            // favourite parameter.
            Write("Pmv.xml", @"
  <ns0:ParameterClass><ns0:ClassId>PH</ns0:ClassId><ns0:Definitions>
    <ns0:Parameter><ns0:ParameterId>P_MODE</ns0:ParameterId><ns0:Type>ENUMU8</ns0:Type><ns0:Flags>PMV_BANKED</ns0:Flags>
      <ns0:Default IF='PROTOS'>PSEL_MEASURE_PH</ns0:Default></ns0:Parameter>
    <ns0:Parameter><ns0:ParameterId>P_PH_HERZ</ns0:ParameterId><ns0:Type>U8</ns0:Type>
      <ns0:Default IF='PROTOS'>&amp;FRO_ARRAY_HERZ</ns0:Default></ns0:Parameter>
  </ns0:Definitions></ns0:ParameterClass>");
            // ModeEnum has one item named by code and one by number with its own IsVisible; MOD_PH
            // and SENSOR_PH share class id 0x0102; ParamLevel's IsVisible combines the other two
            // GuiObjects, the condition the compile test evaluates (&amp; and &gt; are XML escapes
            // for && and >).
            Write("Spec.xml",
                Define("ModeEnum", null,
                    "<ns0:EnumDefinition><ns0:Value>PSEL_MEASURE_PH</ns0:Value><ns0:Label>pH</ns0:Label></ns0:EnumDefinition>" +
                    "<ns0:EnumDefinition><ns0:Value>9</ns0:Value><ns0:Label>x</ns0:Label><ns0:IsVisible>ParamCount &gt; 2</ns0:IsVisible></ns0:EnumDefinition>") + @"
  <ns0:DeviceComposition><ns0:Device>PROTOS</ns0:Device>
    <ns0:Member><ns0:Label>MOD_PH</ns0:Label><ns0:ClassId>0x0102</ns0:ClassId><ns0:MemberType>Modul</ns0:MemberType>
      <ns0:PmvClassId>PH</ns0:PmvClassId><ns0:pmv-File>Pmv.xml</ns0:pmv-File><ns0:VCard>" + ModuleVCard + @"</ns0:VCard></ns0:Member>
    <ns0:Member><ns0:Label>SENSOR_PH</ns0:Label><ns0:ClassId>0x0102</ns0:ClassId><ns0:MemberType>Sensor</ns0:MemberType>
      <ns0:VCard>" + SensorVCard + @"</ns0:VCard></ns0:Member>
    <ns0:Member><ns0:Label>SYSTEM</ns0:Label><ns0:ClassId>0x0001</ns0:ClassId><ns0:MemberType>Modul</ns0:MemberType><ns0:VCard>0x00</ns0:VCard></ns0:Member>
  </ns0:DeviceComposition>
  <ns0:Gui>
    <ns0:GuiObject><ns0:ObjectId>ParamMode</ns0:ObjectId><ns0:Label Level='1'>m</ns0:Label><ns0:ParameterId>P_MODE</ns0:ParameterId>
      <ns0:Source>PMV</ns0:Source><ns0:Type>EnumU8</ns0:Type><ns0:Range>ModeEnum</ns0:Range></ns0:GuiObject>
    <ns0:GuiObject><ns0:ObjectId>ParamCount</ns0:ObjectId><ns0:Label Level='1'>c</ns0:Label><ns0:ParameterId>P_COUNT</ns0:ParameterId>
      <ns0:Source>PMV</ns0:Source><ns0:Type>U8</ns0:Type></ns0:GuiObject>
    <ns0:GuiObject><ns0:ObjectId>ParamLevel</ns0:ObjectId><ns0:Label Level='1'>l</ns0:Label><ns0:ParameterId>P_LEVEL</ns0:ParameterId>
      <ns0:Source>PMV</ns0:Source><ns0:Type>U8</ns0:Type><ns0:IsVisible>ParamMode == GG_PH &amp;&amp; ParamCount &gt; 2</ns0:IsVisible></ns0:GuiObject>
  </ns0:Gui>");

            // As the device loader sets up a Protos description.
            _parameters = new DeviceParameters
            {
                DeviceCodes = new DeviceCodes(),
                DeviceEnumerations = new DeviceEnumerations(),
                DeviceMenu = new DeviceMenu(),
                DeviceOptions = new DeviceOptions(),
                DeviceAccessFav = new DeviceAccessMenu(DeviceAccessMenu.AccessType.FAV),
                DeviceAccessLock = new DeviceAccessMenu(DeviceAccessMenu.AccessType.LOCK),
            };
            // DeviceModel.Instance outlives each test, so its parameters, device type and TAN bits
            // are reset here before anything is loaded; the options test relies on TanOptions
            // starting at 0.
            DeviceModel.Instance.DeviceParameters = _parameters;
            DeviceModel.Instance.DeviceType = "Protos";
            DeviceModel.Instance.TanOptions = 0;
            // Codes are loaded before the other sections, which contain code names such as
            // PSEL_MEASURE_PH that turn into numbers (3u in the enumeration test).
            _parameters.DeviceCodes.LoadFromFile(Spec);
            _parameters.LoadFromFile(Spec);
            _parameters.DeviceEnumerations.LoadFromFile(Spec);
            _parameters.DeviceMenu.LoadFromFile(Spec);
        }

        public void Dispose()
        {
            // Recursive, because the directory still holds the four written files.
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Builds one Define element; a null value leaves out the Value element, as ModeEnum does,
        /// whose content is its EnumDefinitions. Example: Define("A", "3") gives
        /// &lt;ns0:Define&gt;&lt;ns0:DefineId&gt;A&lt;/ns0:DefineId&gt;&lt;ns0:Value&gt;3&lt;/ns0:Value&gt;&lt;/ns0:Define&gt;.
        /// </summary>
        private static string Define(string id, string value, string enumDefinitions = "")
        {
            return "<ns0:Define><ns0:DefineId>" + id + "</ns0:DefineId>" +
                   (value != null ? "<ns0:Value>" + value + "</ns0:Value>" : "") + enumDefinitions + "</ns0:Define>";
        }

        /// <summary>
        /// Wraps the given elements in the ns0-prefixed root and a single DataSet, declared as
        /// utf-8, and writes them under name in the test directory.
        /// </summary>
        private void Write(string name, string dataSet)
        {
            File.WriteAllText(Path.Combine(_dir, name),
                "<?xml version='1.0' encoding='utf-8'?><ns0:root xmlns:ns0='http://vendor.example/ModbusLayout'><ns0:DataSet>" +
                dataSet + "</ns0:DataSet></ns0:root>");
        }

        /// <summary>
        /// A fresh composition on each call, read from Spec.xml for the Protos device.
        /// </summary>
        private DeviceComposition LoadComposition()
        {
            var composition = new DeviceComposition();
            composition.LoadFromFile(Spec, "Protos");
            return composition;
        }

        /// <summary>
        /// Adds MOD_PH, the member the 0x0102 lookup returns, with 1 as the second argument and
        /// node address 0xFFFFFF01, the address GetMemberByNodeAddr later finds it by.
        /// </summary>
        private Member AddPhModule()
        {
            return _parameters.AddMember(LoadComposition().GetMember(0x0102), 1, 0xFFFFFF01);
        }

        [Fact]
        public void DeviceCodes_ReadsCodesAndAliases_UnknownCodeIsMaxValue()
        {
            var codes = _parameters.DeviceCodes;

            Assert.Equal(3u, codes["PSEL_MEASURE_PH"]);
            Assert.Equal(3u, codes["GG_PH"]);               // alias of PSEL_MEASURE_PH
            Assert.Equal(7u, codes["GG_AUTO"]);             // a condition token names it so
            // CN_INVALID_NODE_ADDR is defined in none of the written files.
            Assert.Equal(0xFFFFFFFFu, codes["CN_INVALID_NODE_ADDR"]);
            Assert.False(codes.ContainsKey("GG_OXY"));      // alias whose target the file lacks
            Assert.Equal(uint.MaxValue, codes["NO_SUCH_CODE"]);
        }

        [Fact]
        public void DeviceOptions_TanBitSwitchesTheOptionOnAndOff()
        {
            var options = _parameters.DeviceOptions;
            // The constructor does not load options, so each test loads them itself, for one
            // device type.
            options.LoadFromFile(Spec, "Protos");

            Assert.Equal(5u, _parameters.DeviceCodes["TAN_PID"]);     // TanId gives the bit index to conditions
            // Bit index 5 gives the mask 1 << 5 = 0x20.
            Assert.Equal(0x20u, options.GetBitmask(5));
            Assert.True(options["TAN_PID"].IsValid);
            Assert.False(options["TAN_PID"].BoolValue);

            // Setting the option ORs its mask into the shared TanOptions (0 | 0x20 = 0x20), and
            // clearing it takes the bit out again.
            options["TAN_PID"].BoolValue = true;
            Assert.Equal(0x20u, DeviceModel.Instance.TanOptions);
            Assert.True(options["TAN_PID"].BoolValue);
            options["TAN_PID"].BoolValue = false;
            Assert.Equal(0u, DeviceModel.Instance.TanOptions);

            // "1" for the device class: the option is always on, whatever is set.
            options["TAN_BASE"].BoolValue = false;
            Assert.True(options["TAN_BASE"].BoolValue);
            // Neither loaded option uses bit 7, and its mask reads 0 where bit 5 gave 0x20.
            Assert.Equal(0u, options.GetBitmask(7));
        }

        [Fact]
        public void DeviceComposition_FindsMembersByClassIdAndVCard()
        {
            var composition = LoadComposition();

            // MOD_PH and SYSTEM are the two members of type Modul; SENSOR_PH is of type Sensor.
            Assert.Equal(2, ((List<DeviceMemberInfo>)composition["Modul"]).Count);
            // Two members carry class id 0x0102; the lookup gives MOD_PH, the one listed first and
            // of type Modul.
            Assert.Equal("MOD_PH", composition.GetMember(0x0102).LabelKey);
            Assert.Null(composition.GetMember(0x0999));

            // The card is built from the same 24 bytes written into MOD_PH's VCard element.
            var card = new ParamData.VCard(Utils.PTypeConverter.HexStringToByteArray(ModuleVCard));
            // The card's module id and the class id must both match; members with a short VCard are passed over.
            Assert.Equal("MOD_PH", composition.GetMemberByVCard(card, 0x0102, "Protos").LabelKey);
            // Same card, different class id: no member matches.
            Assert.Null(composition.GetMemberByVCard(card, 0x0103, "Protos"));
            // The module id read from the card is enough to find the member without a class id.
            Assert.Equal("MOD_PH", composition.GetMemberByModuleId(card.ModuleID).LabelKey);
        }

        [Fact]
        public void DeviceComposition_MemberWithoutNodeAddrRange_KeepsTheDefaultRange()
        {
            var module = LoadComposition().GetMember(0x0102);

            // MOD_PH has no range in the spec, so these defaults apply: 0xFFFFFF00 to 0xFFFFFFFF,
            // which includes AddPhModule's 0xFFFFFF01.
            Assert.Equal(0xFFFFFF00u, module.NodeAddrRangeMin);
            Assert.Equal(0xFFFFFFFFu, module.NodeAddrRangeMax);
        }

        [Fact]
        public void DeviceEnumerations_GiveTheMembersEnumItemsWithTheirConditions()
        {
            // The enumerations are stored under key 4, the key GetMember(4) later uses to find the
            // same object.
            var enumerations = _parameters.DeviceEnumerations.AddMember(LoadComposition().GetMember(0x0102), 4);

            Enumeration modes = enumerations["ModeEnum"];
            // Items keep file order: PSEL_MEASURE_PH becomes 3 through GeneratedCodes.xml, and 9
            // is taken as written, both as uint.
            Assert.Equal(new object[] { 3u, 9u }, modes.Select(i => i.Value).ToArray());  // code name and number
            // The label key joins the define id and the item's value text with an underscore.
            Assert.Equal("ModeEnum_PSEL_MEASURE_PH", modes[0].LabelKey);
            Assert.Same(modes, _parameters.DeviceEnumerations.GetMember(4)["ModeEnum"]);
            // The condition text is kept as a string, with the file's &gt; already turned into >
            // by the XML parser.
            Assert.Equal("ParamCount > 2", modes[1].IsVisibleString);
        }

        [Fact]
        public void AddMember_LoadsPmvClassAliasesAndFavouriteMarker()
        {
            Member member = AddPhModule();

            Assert.Same(member, _parameters.GetMemberByNodeAddr(0xFFFFFF01));
            // The PMV_BANKED flag from Pmv.xml marks P_MODE as banked.
            Assert.True(member.PmvParam["P_MODE"].IsBanked);
            // The default is kept as the code name chosen for the device type, not resolved to its
            // number.
            Assert.Equal("PSEL_MEASURE_PH", member.PmvParam["P_MODE"].Default);   // default of the device type
            // ChMode is not defined in the written files, yet the member has it, and it reads
            // uint.MaxValue until it is set.
            Assert.Equal(uint.MaxValue, member.GetParameterSetValue("ChMode"));
            Assert.Null(member.Get("NoSuchObject"));

            // P_PH_HERZ is the parameter whose PMV default begins with &; it becomes
            // FavoriteParameterId, and its value holds the bytes the hard entry table gives for
            // that name.
            Parameter favourite = member.GetByParameterId("P_PH_HERZ");
            Assert.Equal("P_PH_HERZ", member.FavoriteParameterId);
            Assert.Equal(ParamData.HCDC.GeneratedCodesHardEntries["&FRO_ARRAY_HERZ"], Utils.PTypeConverter.ToByteArray(favourite.ParameterSetValue));
            Assert.Equal(new byte[4], Utils.PTypeConverter.ToByteArray((object)0));   // an Int32 is four bytes, zero too

            // Back to the default: the marker bytes are restored in place.
            var value = (object[])favourite.ParameterSetValue;
            // One marker byte is overwritten so the reset to the default has something to restore.
            value[0] = (byte)0;
            DeviceParameters.SetParameterDefault(favourite);
            Assert.Same(value, favourite.ParameterSetValue);
            Assert.Equal((byte)1, value[0]);
        }

        [Fact]
        public void ParameterSetValue_FollowsTheCurrentSetForBankedParametersOnly()
        {
            Member member = AddPhModule();
            Parameter banked = member.Get("ChMode");
            // A Parameter made here has no PMV definition and so is not banked: its value goes to
            // set A whatever set is current.
            var unbanked = new Parameter { ObjectId = "ParamCount" };
            member.Add("ParamCount", unbanked);
            unbanked.ParameterSetValue = (byte)1;

            // With set B current, the banked write lands in B and leaves A at uint.MaxValue, while
            // the unbanked write lands in A and leaves B null.
            _parameters.ParameterSetCurrent = ParameterSet.B;
            banked.ParameterSetValue = 3u;
            unbanked.ParameterSetValue = (byte)2;

            Assert.Equal(3u, banked.Value[ParameterSet.B]);
            Assert.Equal(uint.MaxValue, banked.Value[ParameterSet.A]);
            Assert.Equal((byte)2, unbanked.Value[ParameterSet.A]);
            Assert.Null(unbanked.Value[ParameterSet.B]);

            // Reads follow the current set as well: A gives back uint.MaxValue, and B gives back
            // the 3u written there.
            _parameters.ParameterSetCurrent = ParameterSet.A;
            Assert.Equal(uint.MaxValue, member.GetParameterSetValue("ChMode"));
            _parameters.ParameterSetCurrent = ParameterSet.B;
            Assert.Equal(3u, member.GetParameterSetValue("ChMode"));
        }

        [Fact]
        public void ParameterSetValue_AssigningTheSameArrayNotifies()
        {
            // A program step edits the byte[] in place and assigns it again so that the views redraw.
            var program = new Parameter { ObjectId = "P_UNI_PROG_1" };
            var bytes = new byte[120];
            program.ParameterSetValue = bytes;
            var raised = new List<string>();
            program.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            bytes[3] = 7;
            // The reference is unchanged, yet the assignment still raises Value and then
            // ParameterSetValue, in that order.
            program.ParameterSetValue = program.ParameterSetValue;

            Assert.Equal(new[] { "Value", "ParameterSetValue" }, raised);
        }

        [Fact]
        public void Conditions_CompiledAndEvaluatedAgainstTheMembersValues()
        {
            Member member = AddPhModule();
            var mode = new Parameter { ObjectId = "ParamMode" };
            var count = new Parameter { ObjectId = "ParamCount" };
            member.Add("ParamMode", mode);
            member.Add("ParamCount", count);

            // As MatmosDevice registers the menu's conditions and compiles them once per description.
            foreach (GuiParameter guiParam in _parameters.DeviceMenu.GuiParam.Values)
                ConditionHelper.AddConditionString(guiParam.ObjId + "_IsVisible", guiParam.ObjId, guiParam.IsVisible);
            // Compile builds one conditions class from everything registered, Instantiate gives
            // the member an instance of it, and Config points that instance at the member whose
            // values the conditions read.
            ConditionHelper.Compile(Spec);
            ConditionHelper.Instantiate(member);
            var conditions = (ConditionBasics)member.ConditionsInstance;
            conditions.Config = member;
            // The method exists only in the type compiled at run time, so it is looked up and
            // invoked by reflection.
            Func<bool> isVisible = () => (bool)conditions.GetType().GetMethod("Condition_ParamLevel_IsVisible_Func").Invoke(conditions, null);

            // 3 is GG_PH and 5 > 2, so the condition is true; count 2 fails the second test, and
            // mode 4 (PSEL_MEASURE_CC) fails the first.
            mode.ParameterSetValue = (byte)3;       // GG_PH
            count.ParameterSetValue = (byte)5;
            Assert.True(isVisible());
            count.ParameterSetValue = (byte)2;
            Assert.False(isVisible());
            count.ParameterSetValue = (byte)5;
            mode.ParameterSetValue = (byte)4;
            Assert.False(isVisible());
        }

        [Fact]
        public void Conditions_OnAParameterWithoutType_AreDroppedAndTheOthersStillCompile()
        {
            Member member = AddPhModule();
            var count = new Parameter { ObjectId = "ParamCount" };
            member.Add("ParamCount", count);
            // Added straight to the menu with no type, so a condition that refers to it has
            // nothing to type its value with.
            _parameters.DeviceMenu.GuiParam["MenuUntyped"] = new GuiParameter { ObjId = "MenuUntyped" };   // a GuiObject without Type

            ConditionHelper.AddConditionString("ParamOnUntyped_IsVisible", "ParamOnUntyped", "MenuUntyped > 2");
            ConditionHelper.AddConditionString("ParamOnCount_IsVisible", "ParamOnCount", "ParamCount > 2");
            ConditionHelper.Compile(Spec);
            ConditionHelper.Instantiate(member);
            var conditions = (ConditionBasics)member.ConditionsInstance;
            conditions.Config = member;

            // The condition on the untyped object has no compiled method, while the condition on
            // ParamCount from the same Compile call still evaluates.
            Assert.Null(conditions.GetType().GetMethod("Condition_ParamOnUntyped_IsVisible_Func"));
            count.ParameterSetValue = (byte)5;
            Assert.True((bool)conditions.GetType().GetMethod("Condition_ParamOnCount_IsVisible_Func").Invoke(conditions, null));
        }
    }
}
