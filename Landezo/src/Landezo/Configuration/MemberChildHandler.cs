/*
 * Keeps a device's child members in step with the channel parameters held by their parent members.
 * AddChildHandler reacts to a changed parent parameter by adding or removing members at node
 * addresses derived from the parent's. Sensor channels go through AddMemosensMember and
 * RemoveMemosensMember, which compare the node's current occupant with the requested measure type,
 * mode and sensor type. ChildAliasHandler copies the parent's module, measure type, mode and
 * sensor type into the child's ChModule, ChMeasType, ChMode and ChSensorType parameters, and uses
 * the three ...ByVClass mappings when the parent asks for automatic detection.
 * AddCalculationHandler adds or removes one calculation member. All methods share the
 * DeviceModel.Instance and DeviceManager.Instance singletons, and AddChildHandler and
 * AddCalculationHandler do nothing while MatmosDevice.DontCreateChilds is set.
 */
namespace Landezo.Configuration
{
    using System;
    using Devices;
    using Models;

    /// <summary>
    /// Every method is static and the class declares no fields. All state these methods read or
    /// change lives in DeviceModel.Instance.DeviceParameters and
    /// DeviceManager.Instance.CurrentDevice, so calls for one parent can affect nodes that another
    /// call later inspects.
    /// </summary>
    internal class MemberChildHandler
    {
        /// <summary>
        /// Removes the member at the node if one exists. An empty node is a no-op.
        /// </summary>
        static void RemoveMemosensMember(uint nodeAddr)
        {
            // The member is found by its node address, but RemoveMember takes the member's
            // InstanceId, so this lookup is needed to turn the address into an instance.
            // AddChildHandler calls this with fixed or derived channel addresses, and
            // AddMemosensMember calls it with a menu item's NodeAddr.
            Member m = DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(nodeAddr);
            if (m != null) DeviceManager.Instance.CurrentDevice.RemoveMember(m.InstanceId);
        }

        /// <summary>
        /// Maps channel measure type, mode and sensor type to a sensor member, then places it at
        /// nodeAddr. Only the Memosens mode yields a member, except for digital TC.
        /// </summary>
        static void AddMemosensMember(uint chMeasType, uint chMode, uint chSensorType, uint nodeAddr)
        {
            // mi stays null unless one branch below resolves member info. The final if uses that
            // null as the only signal for whether the node is touched at all, so a member id that
            // the composition cannot resolve behaves like an unknown combination.
            DeviceMemberInfo mi = null;
            // Every comparison below uses the numeric values looked up under these symbolic names,
            // never literal numbers. A channel parameter therefore has to hold exactly the value
            // that DeviceCodes gives for the name.
            var deviceCodes = DeviceModel.Instance.DeviceParameters.DeviceCodes;
            // The tests run in a fixed order: measure type, then mode, then sensor type. Example:
            // measure type PSEL_MEASURE_PH with mode PSEL_OPERATION_MODE_MEMOSENS and sensor type
            // PSEL_FS_MS_ORP resolves to composition member 0x10000206. The same measure type and
            // mode with PSEL_FS_MS_ORP_0X02 resolves to 0x10000306.
            if (chMeasType == deviceCodes["PSEL_MEASURE_PH"])
            {
                if (chMode == deviceCodes["PSEL_OPERATION_MODE_MEMOSENS"])
                {
                    if (chSensorType == deviceCodes["PSEL_FS_MS_PH"])
                    {
                        // GetMember is given a fixed member id from the current device's
                        // composition. Each sensor-type code in this pH block maps to its own id.
                        mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000201);
                    }
                    else if (chSensorType == deviceCodes["PSEL_FS_MS_PH_0X01"])
                    {
                        mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000301);
                    }
                    else if (chSensorType == deviceCodes["PSEL_FS_MS_PH_ISFET"])
                    {
                        mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000202);
                    }
                    else if (chSensorType == deviceCodes["PSEL_FS_MS_PH_ISFET_0X03"])
                    {
                        mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000309);
                    }
                    else if (chSensorType == deviceCodes["PSEL_FS_MS_ORP"])
                    {
                        mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000206);
                    }
                    else if (chSensorType == deviceCodes["PSEL_FS_MS_ORP_0X02"])
                    {
                        mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000306);
                    }
                    else if (chSensorType == deviceCodes["PSEL_FS_MS_PH_ORP_0X0C"])
                    {
                        mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000302);
                    }
                }
            }
            else if (chMeasType == deviceCodes["PSEL_MEASURE_CC"])
            {
                // For conductivity, only these three sensor-type codes resolve. Any other
                // conductivity sensor type leaves mi null, so the node is not changed.
                if (chMode == deviceCodes["PSEL_OPERATION_MODE_MEMOSENS"])
                {
                    if (chSensorType == deviceCodes["PSEL_FS_MS_CC"])
                    {
                        mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000204);
                    }
                    else if (chSensorType == deviceCodes["PSEL_FS_MS_CC_0X07"])
                    {
                        // PSEL_FS_MS_CC_0X07 and PSEL_FS_MS_CC_0X07_IV2 resolve to the same member
                        // id 0x10000304. They are still different codes in the old-versus-new
                        // comparison below, so switching between them removes the member and adds
                        // it again.
                        mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000304);
                    }
                    else if (chSensorType == deviceCodes["PSEL_FS_MS_CC_0X07_IV2"])
                    {
                        mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000304);
                    }
                }
            }
            else if (chMeasType == deviceCodes["PSEL_MEASURE_TC"])
            {
                // TC is the only measure type with a branch outside Memosens mode, so this method
                // can also add a member when the mode is PSEL_OPERATION_MODE_DIGITAL.
                if (chMode == deviceCodes["PSEL_OPERATION_MODE_MEMOSENS"])
                {
                    if (chSensorType == deviceCodes["PSEL_FS_MS_TC_0X0A"])
                    {
                        mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000305);
                    }
                }
                else if (chMode == deviceCodes["PSEL_OPERATION_MODE_DIGITAL"])
                {
                    // Digital TC has no sensor-type code here, so the member is looked up by a
                    // fixed identity card instead.
                    ParamData.VCard vc = new ParamData.VCard(Landezo.Utils.PTypeConverter.HexStringToByteArray("0x8200160001040100CCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCC"));
                    // GetMemberByVCard receives the parsed card, the member id 0x10000104 and the
                    // platform string "Protos". AddChildHandler passes the same card and member id
                    // with "Stratos" instead.
                    mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMemberByVCard(vc, 0x10000104, "Protos");
                }
            }
            else if (chMeasType == deviceCodes["PSEL_MEASURE_OXY"])
            {
                if (chMode == deviceCodes["PSEL_OPERATION_MODE_MEMOSENS"])
                {
                    // Both oxygen sensor-type codes resolve with the same member id 0x10000303 but
                    // with different identity cards.
                    if (chSensorType == deviceCodes["PSEL_FS_MS_OXY_AMP"])
                    {
                        ParamData.VCard vc = new ParamData.VCard(Landezo.Utils.PTypeConverter.HexStringToByteArray("0x830002A901020100CCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCC"));
                        mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMemberByVCard(vc, 0x10000303, "Protos");
                    }
                    // This is a plain if, not an else-if. If both oxygen tests matched, this
                    // result would replace the one from the test above.
                    if (chSensorType == deviceCodes["PSEL_FS_MS_OXY_AMP_0X1E"])
                    {
                        ParamData.VCard vc = new ParamData.VCard(Landezo.Utils.PTypeConverter.HexStringToByteArray("0x83001E0001020100CCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCC"));
                        mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMemberByVCard(vc, 0x10000303, "Protos");
                    }
                }
            }

            // Nothing happens when the combination of measure type, mode and sensor type matches
            // no branch above (mi stays null). In that case any member already at the node is left
            // untouched.
            if (mi != null)
            {
                // The node's current occupant decides whether it is kept as it is, removed and
                // replaced, or whether the new member is simply added to an empty node.
                Member memosensMember = DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(nodeAddr);
                if (memosensMember != null)
                {
                    ParameterMenuItem mim;
                    // The old-versus-new comparison runs only when DeviceMenu has a menu item for
                    // the node. Without one, execution skips to the AddMember call below.
                    mim = DeviceMenu.GetMemberMenuByNodeAddr(memosensMember.NodeAddress);
                    if (mim != null)
                    {
                        uint oldChMeasType, oldChMode, oldChSensorType;
                        // The stored values are read as objects and converted. Convert.ToUInt32
                        // turns a null value into 0, which does not match the incoming codes
                        // unless one of them is 0.
                        oldChMeasType = Convert.ToUInt32(memosensMember.Get("ChMeasType").ParameterSetValue);
                        oldChMode = Convert.ToUInt32(memosensMember.Get("ChMode").ParameterSetValue);
                        oldChSensorType = Convert.ToUInt32(memosensMember.Get("ChSensorType").ParameterSetValue);
                        // A control-function member (class 0x00000201) at this node is always
                        // removed, whatever the old channel values were. This is how switching
                        // channel C from control back to sensor gets rid of the control entry.
                        // Execution then falls through, so the node is cleared again and the new
                        // sensor member is added.
                        if (memosensMember.MemberInfo.ClassId == 0x00000201)
                        {
                            DeviceManager.Instance.CurrentDevice.RemoveMember(memosensMember.InstanceId);
                        }
                        else if (oldChMeasType == chMeasType && oldChMode == chMode && oldChSensorType == chSensorType)
                        {
                            // This branch runs only when all three stored values already equal the
                            // requested ones, so writing them back changes nothing. The return
                            // keeps the existing member and its InstanceId, and no second member
                            // is added. Example: old and new both hold PSEL_MEASURE_PH, Memosens
                            // mode and PSEL_FS_MS_PH, so the member stays as it is.
                            memosensMember.Get("ChMeasType").ParameterSetValue = Convert.ToUInt32(chMeasType);
                            memosensMember.Get("ChMode").ParameterSetValue = Convert.ToUInt32(chMode);
                            memosensMember.Get("ChSensorType").ParameterSetValue = Convert.ToUInt32(chSensorType);
                            return;
                        }
                        // The removal uses the menu item's NodeAddr, which was looked up from
                        // memosensMember.NodeAddress. RemoveMemosensMember looks the member up
                        // again by that address.
                        RemoveMemosensMember(mim.NodeAddr);
                    }
                }
                // Reached when the node was empty, when it had no menu item, or after its old
                // occupant was removed. The new member goes at the caller's nodeAddr.
                DeviceManager.Instance.CurrentDevice.AddMember(mi, nodeAddr);
            }
        }

        /// <summary>
        /// Copies the parent's channel settings into the child at childNodeAddr. Nothing happens
        /// unless both parent and child exist. Unlisted parent classes leave the child unchanged.
        /// </summary>
        public static void ChildAliasHandler(uint parentClassId, uint childNodeAddr)
        {
            // The parent is found from the child's node address. The switch below tests the
            // caller's parentClassId, not the class of the member found here, so the two must
            // describe the same parent.
            Member parent = DeviceModel.Instance.DeviceParameters.GetParentMemberByNodeAddr(childNodeAddr);
            if (parent == null) return;
            Member child = DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(childNodeAddr);
            if (child == null) return;

            // As in the other methods, the symbolic names here give the numeric codes that are
            // written into the child parameters.
            var deviceCodes = DeviceModel.Instance.DeviceParameters.DeviceCodes;
            switch (parentClassId)
            {
                // The values are held as object because ParameterSetValue values are read and
                // written as objects. Convert.ToUInt32 turns them into uint before they are
                // written into the child.
                case 0x00000010: // Stratos
                    // chModule stays uint.MaxValue for channel 1 and for unknown nodes. Only the
                    // channel 2 and 3 entries get a real module value from ParamCh2Modul.
                    object chModule = uint.MaxValue, parMeasType, parMode, parSensorType;
                    // The switch matches the whole node address, so only these three exact
                    // addresses read parent parameters.
                    switch (childNodeAddr)
                    {
                        // Nodes 0xffff0191 and 0xffff0291 both read the channel 2 parameters. They
                        // are the two channels that sit on the same second module.
                        case 0xffff0190:
                            chModule = uint.MaxValue;
                            // Channel 1 takes the parent's ParamCh1* values. It leaves ChModule at
                            // uint.MaxValue because the parent has no module parameter read for
                            // this channel.
                            parMeasType = parent.Get("ParamCh1SensorType").ParameterSetValue;
                            parMode = parent.Get("ParamCh1SensorMode").ParameterSetValue;
                            parSensorType = parent.Get("ParamCh1SensorSubType").ParameterSetValue;
                            break;
                        case 0xffff0191:
                            chModule = parent.Get("ParamCh2Modul").ParameterSetValue;
                            parMeasType = parent.Get("ParamCh2SensorType").ParameterSetValue;
                            parMode = parent.Get("ParamCh2SensorMode").ParameterSetValue;
                            parSensorType = parent.Get("ParamCh2SensorSubType").ParameterSetValue;
                            break;
                        case 0xffff0291:
                            chModule = parent.Get("ParamCh2Modul").ParameterSetValue;
                            parMeasType = parent.Get("ParamCh2SensorType").ParameterSetValue;
                            parMode = parent.Get("ParamCh2SensorMode").ParameterSetValue;
                            parSensorType = parent.Get("ParamCh2SensorSubType").ParameterSetValue;
                            break;
                        default:
                            // An unknown node takes uint.MaxValue for the measure type, mode and
                            // sensor type, and also for the module. These values then go through
                            // the automatic test and, if they do not match, are written into the
                            // child unchanged.
                            parMeasType = uint.MaxValue;
                            parMode = uint.MaxValue;
                            parSensorType = uint.MaxValue;
                            break;
                    };
                    // ChModule is written before the automatic test, so it is set the same way in
                    // both branches.
                    child.Get("ChModule").ParameterSetValue = Convert.ToUInt32(chModule);
                    // Only the measure type is tested for automatic. When it is automatic, mode
                    // and sensor type are also taken from the child's identity card, and the
                    // parent's mode and sensor type are ignored.
                    if (Convert.ToUInt32(parMeasType) == deviceCodes["PSEL_MEASURE_AUTO"])
                    {
                        // Example: a child whose card has SensorMeasuringClass 0x0301, SensorGroup
                        // 0x83 and SensorType 0xA903 gets PSEL_MEASURE_CC,
                        // PSEL_OPERATION_MODE_MEMOSENS and PSEL_FS_MS_CC. A class, group or type
                        // missing from the mappings writes uint.MaxValue.
                        child.Get("ChMeasType").ParameterSetValue = ChMeasTypeByVClass(child.MemberInfo.VCard);
                        child.Get("ChMode").ParameterSetValue = ChMeasModeByVClass(child.MemberInfo.VCard);
                        child.Get("ChSensorType").ParameterSetValue = ChSensorTypeByVClass(child.MemberInfo.VCard);
                    }
                    else
                    {
                        // The explicit path copies the parent's three values as they are. The
                        // parent's mode and sensor type are used even if the child's card would
                        // describe something else.
                        child.Get("ChMeasType").ParameterSetValue = Convert.ToUInt32(parMeasType);
                        child.Get("ChMode").ParameterSetValue = Convert.ToUInt32(parMode);
                        child.Get("ChSensorType").ParameterSetValue = Convert.ToUInt32(parSensorType);
                    }
                    break;
                case 0x0000010E:  // Stratos_MSU180
                    // The module comes from the parent's own ChModule and is the same for all
                    // three MSU180 slots. The other three values depend on the slot.
                    object parChModule = parent.GetParameterSetValue("ChModule");
                    object chMeasType, chMode, chSensorType;
                    // The slot byte picks the parent parameter set. For example, 0xffff0291 &
                    // 0xff00 is 0x200, which selects the B parameters. Any other slot yields
                    // uint.MaxValue for all three values, and that never matches
                    // PSEL_MEASURE_AUTO, so the MaxValue sentinels are copied into the child as
                    // they are.
                    switch (childNodeAddr & 0xff00)
                    {
                        case 0x100:
                            chMeasType = parent.GetParameterSetValue("ParamMSU180_A_MeasType");
                            chMode = parent.GetParameterSetValue("ParamMSU180_A_Mode");
                            chSensorType = parent.GetParameterSetValue("ParamMSU180_A_SensorType");
                            break;
                        case 0x200:
                            chMeasType = parent.GetParameterSetValue("ParamMSU180_B_MeasType");
                            chMode = parent.GetParameterSetValue("ParamMSU180_B_Mode");
                            chSensorType = parent.GetParameterSetValue("ParamMSU180_B_SensorType");
                            break;
                        case 0x300:
                            chMeasType = parent.GetParameterSetValue("ParamMSU180_C_MeasType");
                            chMode = parent.GetParameterSetValue("ParamMSU180_C_Mode");
                            chSensorType = parent.GetParameterSetValue("ParamMSU180_C_SensorType");
                            break;
                        default:
                            chMeasType = uint.MaxValue;
                            chMode = uint.MaxValue;
                            chSensorType = uint.MaxValue;
                            break;
                    }
                    if (Convert.ToUInt32(chMeasType) == deviceCodes["PSEL_MEASURE_AUTO"])
                    {
                        // ChModule is written in both branches from the same parent value. Only
                        // the other three parameters depend on the automatic test.
                        child.Get("ChModule").ParameterSetValue = Convert.ToUInt32(parChModule);
                        child.Get("ChMeasType").ParameterSetValue = ChMeasTypeByVClass(child.MemberInfo.VCard);
                        child.Get("ChMode").ParameterSetValue = ChMeasModeByVClass(child.MemberInfo.VCard);
                        child.Get("ChSensorType").ParameterSetValue = ChSensorTypeByVClass(child.MemberInfo.VCard);
                    }
                    else
                    {
                        child.Get("ChModule").ParameterSetValue = Convert.ToUInt32(parChModule);
                        child.Get("ChMeasType").ParameterSetValue = Convert.ToUInt32(chMeasType);
                        child.Get("ChMode").ParameterSetValue = Convert.ToUInt32(chMode);
                        child.Get("ChSensorType").ParameterSetValue = Convert.ToUInt32(chSensorType);
                    }
                    break;
                case 0x00000010C: // Stratos_MS160
                    if (parent != null)
                    {
                        // The module is taken from the parent's ChModule. The other three values
                        // come from the parent's ParamMS160* parameters.
                        object modul = parent.GetParameterSetValue("ChModule");
                        object measType = parent.Get("ParamMS160MeasType").ParameterSetValue;
                        object mode = parent.Get("ParamMS160Mode").ParameterSetValue;
                        object sensorType = parent.Get("ParamMS160SensorType").ParameterSetValue;
                        // The MS160 parent also mirrors its own Param* selection into its Ch*
                        // parameters. AddChildHandler does the same, so both paths leave the
                        // parent's Ch* values identical.
                        parent.Get("ChMeasType").ParameterSetValue = Convert.ToUInt32(measType);
                        parent.Get("ChMode").ParameterSetValue = Convert.ToUInt32(mode);
                        parent.Get("ChSensorType").ParameterSetValue = Convert.ToUInt32(sensorType);
                        // The automatic test uses the value just read from ParamMS160MeasType. The
                        // parent's Ch* values written above hold the raw selection even when it is
                        // automatic.
                        if (Convert.ToUInt32(measType) == deviceCodes["PSEL_MEASURE_AUTO"])
                        {
                            child.Get("ChModule").ParameterSetValue = Convert.ToUInt32(modul);
                            child.Get("ChMeasType").ParameterSetValue = ChMeasTypeByVClass(child.MemberInfo.VCard);
                            child.Get("ChMode").ParameterSetValue = ChMeasModeByVClass(child.MemberInfo.VCard);
                            child.Get("ChSensorType").ParameterSetValue = ChSensorTypeByVClass(child.MemberInfo.VCard);
                        }
                        else
                        {
                            // In the explicit case the child receives the same four values that
                            // were mirrored into the parent's Ch* parameters.
                            child.Get("ChModule").ParameterSetValue = Convert.ToUInt32(modul);
                            child.Get("ChMeasType").ParameterSetValue = Convert.ToUInt32(measType);
                            child.Get("ChMode").ParameterSetValue = Convert.ToUInt32(mode);
                            child.Get("ChSensorType").ParameterSetValue = Convert.ToUInt32(sensorType);
                        }
                    }
                    break;
                // PH35, OXY67 and the Protos analog channels set only module and mode, or fixed
                // codes. They never derive values from the identity card.
                case 0x00000106: // Stratos_PH35
                    // Only ChModule and ChMode are written for PH35. The child's ChMeasType and
                    // ChSensorType keep whatever they already hold.
                    object phModul = parent.GetParameterSetValue("ChModule");
                    object phMode = parent.GetParameterSetValue("ParamPH35Mode");
                    child.Get("ChModule").ParameterSetValue = Convert.ToUInt32(phModul);
                    child.Get("ChMode").ParameterSetValue = Convert.ToUInt32(phMode);

                    break;
                case 0x00000105: // Stratos_OXY67
                    // OXY67 follows PH35, but its mode is read through Get(...).ParameterSetValue
                    // rather than GetParameterSetValue.
                    object oxyModul = parent.GetParameterSetValue("ChModule");
                    object oxyMode = parent.Get("ParamOXY67Mode").ParameterSetValue;
                    child.Get("ChModule").ParameterSetValue = Convert.ToUInt32(oxyModul);
                    child.Get("ChMode").ParameterSetValue = Convert.ToUInt32(oxyMode);
                    break;
                case 0x00000102: // Protos_PH010031_INSTANTIATION
                    // The pH channel takes the parent's module and the fixed pH and analog codes.
                    // ChSensorType is not written.
                    object mod = parent.GetParameterSetValue("ChModule");
                    child.Get("ChModule").ParameterSetValue = Convert.ToUInt32(mod);
                    child.Get("ChMeasType").ParameterSetValue = deviceCodes["PSEL_MEASURE_PH"];
                    child.Get("ChMode").ParameterSetValue = deviceCodes["PSEL_OPERATION_MODE_ANALOG"];
                    break;
                case 0x00000103: // Protos_CC010034_INSTANTIATION
                    // The conductivity channel works like the pH case above, with the
                    // PSEL_MEASURE_CC code. ChSensorType is not written.
                    object modCC = parent.GetParameterSetValue("ChModule");
                    child.Get("ChModule").ParameterSetValue = Convert.ToUInt32(modCC);
                    child.Get("ChMeasType").ParameterSetValue = deviceCodes["PSEL_MEASURE_CC"];
                    child.Get("ChMode").ParameterSetValue = deviceCodes["PSEL_OPERATION_MODE_ANALOG"];
                    break;
                case 0x00000104: // Protos_TC00015_INSTANTIATION
                    // The same class id is handled per platform. On Protos it is a fixed analog TC
                    // channel. On Stratos the values are read from the member at 0xffffff64, keyed
                    // by the channel 1 or channel 2/3 node address.
                    if (ConditionBasics.gg_bProtos())
                    {
                        // On Protos, ChModule comes from the parent and the measure type and mode
                        // are fixed. On Stratos the parent's parameters are not read at all.
                        object modTC = parent.GetParameterSetValue("ChModule");
                        child.Get("ChModule").ParameterSetValue = Convert.ToUInt32(modTC);
                        child.Get("ChMeasType").ParameterSetValue = deviceCodes["PSEL_MEASURE_TC"];
                        child.Get("ChMode").ParameterSetValue = deviceCodes["PSEL_OPERATION_MODE_ANALOG"];
                    }
                    else if (ConditionBasics.gg_bStratos())
                    {
                        // Only the three known channel addresses are handled. Any other node on
                        // Stratos, or any platform that is neither Protos nor Stratos, writes
                        // nothing.
                        if (childNodeAddr == 0xffff0190)
                        {
                            // ch1 NodeAdresse ist schon unabhängig von Kanal 1/2/3, deshalb muss nicht unterschieden werden
                            Member devComSet = DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(0xffffff64);
                            // Each value is read with ?. so that a parameter the member lacks
                            // gives null. Convert.ToUInt32 then turns null into 0, for example a
                            // missing ParamCh1Modul writes ChModule 0.
                            object chModulCh1 = devComSet.Get("ParamCh1Modul")?.ParameterSetValue;
                            object chMeasTypeCh1 = devComSet.Get("ParamCh1SensorType")?.ParameterSetValue;
                            object chModeCh1 = devComSet.Get("ParamCh1SensorMode")?.ParameterSetValue;
                            object chSensorTypeTypeCh1 = devComSet.Get("ParamCh1SensorSubType")?.ParameterSetValue;
                            child.Get("ChModule").ParameterSetValue = Convert.ToUInt32(chModulCh1);
                            // Here the automatic test uses the value from the member at
                            // 0xffffff64, not from the parent found at the start of the method.
                            if (Convert.ToUInt32(chMeasTypeCh1) == deviceCodes["PSEL_MEASURE_AUTO"])
                            {
                                child.Get("ChMeasType").ParameterSetValue = ChMeasTypeByVClass(child.MemberInfo.VCard);
                                child.Get("ChMode").ParameterSetValue = ChMeasModeByVClass(child.MemberInfo.VCard);
                                child.Get("ChSensorType").ParameterSetValue = ChSensorTypeByVClass(child.MemberInfo.VCard);
                            }
                            else
                            {
                                child.Get("ChMeasType").ParameterSetValue = Convert.ToUInt32(chMeasTypeCh1);
                                child.Get("ChMode").ParameterSetValue = Convert.ToUInt32(chModeCh1);
                                child.Get("ChSensorType").ParameterSetValue = Convert.ToUInt32(chSensorTypeTypeCh1);
                            }
                        }
                        else if (childNodeAddr == 0xffff0191 || childNodeAddr == 0xffff0291)
                        {
                            Member devComSet = DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(0xffffff64);
                            // Convert.ToUInt32 returns 0 for null, so a parameter that the member
                            // does not have is written as 0, not skipped.
                            uint ch2Modul = Convert.ToUInt32(devComSet.Get("ParamCh2Modul")?.ParameterSetValue);
                            uint ch2MeasType = Convert.ToUInt32(devComSet.Get("ParamCh2SensorType")?.ParameterSetValue);
                            uint ch2Mode = Convert.ToUInt32(devComSet.Get("ParamCh2SensorMode")?.ParameterSetValue);
                            uint ch2SensorType = Convert.ToUInt32(devComSet.Get("ParamCh2SensorSubType")?.ParameterSetValue);
                            // A double conductivity module always gives conductivity with sensor
                            // type 0 on both of its nodes, whatever the channel 2 sensor
                            // parameters say.
                            if (ch2Modul == deviceCodes["PSEL_MK_MODUL_CC_DOUBLE"])
                            {
                                ch2MeasType = deviceCodes["PSEL_MEASURE_CC"];
                                ch2SensorType = 0x00;
                            }
                            child.Get("ChModule").ParameterSetValue = Convert.ToUInt32(ch2Modul);
                            child.Get("ChMeasType").ParameterSetValue = Convert.ToUInt32(ch2MeasType);
                            child.Get("ChMode").ParameterSetValue = Convert.ToUInt32(ch2Mode);
                            child.Get("ChSensorType").ParameterSetValue = Convert.ToUInt32(ch2SensorType);
                        }
                    }
                    break;
                // This class always writes fixed digital LDO740 oxygen settings, whatever the
                // parent parameters hold.
                case 0x0000010D: // Stratos_MB010047_INSTANTIATION
                    // The module is still copied from the parent. Only the measure type, mode and
                    // sensor type are fixed.
                    object mod10D = parent.GetParameterSetValue("ChModule");
                    child.Get("ChModule").ParameterSetValue = Convert.ToUInt32(mod10D);
                    child.Get("ChMeasType").ParameterSetValue = deviceCodes["PSEL_MEASURE_OXY"];
                    child.Get("ChMode").ParameterSetValue = deviceCodes["PSEL_OPERATION_MODE_DIGITAL"];
                    child.Get("ChSensorType").ParameterSetValue = deviceCodes["PSEL_FS_MB_OXY_LDO740"];
                    break;
                // These five classes are listed with empty bodies. The switch has no default, so
                // any other class id also leaves the child unchanged.
                case 0x00000107: // Protos_PROZ_STATRTUP
                    break;
                case 0x00000108: // Protos_PROZ_CTRLVAR
                    break;
                case 0x00000109: // Protos_SUM_CO2_calc
                    break;
                case 0x0000010a: // Protos_TNT_PID_format
                    break;
                case 0x0000010b: // Protos_Ready_Outs
                    break;
            }
        }

        /// <summary>
        /// Maps the identity card's measuring class to a measure-type code. Both 0x0101 and 0x0501
        /// give pH. Any unlisted class returns uint.MaxValue.
        /// </summary>
        static uint ChMeasTypeByVClass(byte[] vCard)
        {
            // The card is parsed from the raw bytes on each call. Callers pass
            // child.MemberInfo.VCard, so the result depends only on the child member's definition,
            // not on its parameter values.
            ParamData.VCard vc = new ParamData.VCard(vCard);
            switch (vc.SensorMeasuringClass)
            {
                case 0x0101:
                case 0x0501:
                    // Example: a card with SensorMeasuringClass 0x0501 returns the same
                    // PSEL_MEASURE_PH code as 0x0101.
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_MEASURE_PH"];
                case 0x0201:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_MEASURE_OXY"];
                case 0x0301:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_MEASURE_CC"];
                case 0x0401:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_MEASURE_TC"];
            }
            return uint.MaxValue;
        }

        /// <summary>
        /// Maps the sensor group to an operation mode. Group 0x84 is treated as digital like 0x82.
        /// Any unlisted group returns uint.MaxValue.
        /// </summary>
        static uint ChMeasModeByVClass(byte[] vCard)
        {
            // Like ChMeasTypeByVClass, this parses a fresh card from the given bytes on each call
            // and uses only its SensorGroup field.
            ParamData.VCard vc = new ParamData.VCard(vCard);
            switch (vc.SensorGroup)
            {
                case 0x81:
                    // Example: group 0x81 gives analog, 0x83 gives Memosens, and 0x82 and 0x84
                    // give the same digital code.
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_OPERATION_MODE_ANALOG"];
                case 0x82:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_OPERATION_MODE_DIGITAL"];
                case 0x83:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_OPERATION_MODE_MEMOSENS"];
                case 0x84:  // AMP
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_OPERATION_MODE_DIGITAL"];
            }
            return uint.MaxValue;

        }

        /// <summary>
        /// Maps the card's sensor type to a sensor-type code. Any unlisted type returns
        /// uint.MaxValue, which is stored in the child unchanged.
        /// </summary>
        static uint ChSensorTypeByVClass(byte[] vCard)
        {
            // Only SensorType is read. It is matched against two separate numbering ranges: small
            // values from 0x0001 to 0x001E and values from 0xA900 to 0xA904.
            ParamData.VCard vc = new ParamData.VCard(vCard);
            switch (vc.SensorType)
            {
                case 0xA900:
                    // Example: 0xA900 gives PSEL_FS_MS_PH, while 0x0001 gives the separate
                    // PSEL_FS_MS_PH_0X01 code. AddMemosensMember maps these two codes to different
                    // member ids.
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_FS_MS_PH"];
                case 0x0001:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_FS_MS_PH_0X01"];
                case 0x0002:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_FS_MS_ORP_0X02"];
                case 0x0003:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_FS_MS_PH_ISFET_0X03"];

                case 0x0007:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_FS_MS_CC_0X07"];
                case 0x000A:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_FS_MS_TC_0X0A"];
                case 0x000C:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_FS_MS_PH_ORP_0X0C"];
                case 0x001B:
                    // 0x001B gives PSEL_FS_MS_OXY_OPT_0X1B, a code that AddMemosensMember has no
                    // branch for, so passing it there adds nothing.
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_FS_MS_OXY_OPT_0X1B"];
                case 0x001E:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_FS_MS_OXY_AMP_0X1E"];
                case 0xA901:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_FS_MS_PH_ISFET"];
                case 0xA902:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_FS_MS_OXY_AMP"];
                case 0xA903:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_FS_MS_CC"];
                case 0xA904:
                    return DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_FS_MS_ORP"];
            }
            return uint.MaxValue;
        }

        /// <summary>
        /// Rebuilds child members after a parent parameter changes. For Stratos, parameterObjectId
        /// selects which channel is rebuilt; the other classes rebuild all their children.
        /// </summary>
        public static void AddChildHandler(string parameterObjectId,        uint classId, uint parentNodeAddr, 
            int parentInstanceId)
        {
            // When DontCreateChilds is set, no member is added or removed for any class.
            if (MatmosDevice.DontCreateChilds) return;
            // Inside each case, the code names below are compared with the parent's current
            // parameter values to decide which child members exist.
            var deviceCodes = DeviceModel.Instance.DeviceParameters.DeviceCodes;
            // classId is the parent's class. For Stratos, parameterObjectId then selects the
            // channel. The other listed classes ignore it and rebuild from the parent's current
            // values.
            switch (classId)
            {
                // Stratos
                case 0x00000010:
                    Member parent;
                    // The parent is looked up by instance id here, whereas ChildAliasHandler finds
                    // it from the child's node address.
                    parent = DeviceModel.Instance.DeviceParameters.GetMember(parentInstanceId);
                    if (parent != null)
                    {
                        // Channel 1
                        if (parameterObjectId == "ParamCh1SensorType" || parameterObjectId == "ParamCh1SensorMode" || parameterObjectId == "ParamCh1SensorSubType")
                        {
                            Member devComSet = DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(0xffffff90);
                            // Channel 1 always lives at this fixed node address, whatever the
                            // parent's own node address is.
                            uint chNodeAddr = 0xffff0190;
                            // The values are read from the parent each time. parameterObjectId
                            // only selects the channel and does not supply the new value.
                            object chMeasType = parent.Get("ParamCh1SensorType")?.ParameterSetValue;
                            object chMode = parent.Get("ParamCh1SensorMode")?.ParameterSetValue;
                            object chSensorType = parent.Get("ParamCh1SensorSubType")?.ParameterSetValue;

                            // All three parameters must exist on the parent. If any is missing,
                            // channel 1 is left as it is.
                            if (chMeasType != null && chMode != null && chSensorType != null)
                            {
                                // A channel measure type of off removes the channel entry,
                                // whatever the mode and sensor type are.
                                if (Convert.ToUInt32(chMeasType) == deviceCodes["PSEL_AUS"])
                                {
                                    RemoveMemosensMember(chNodeAddr);
                                }
                                else
                                {
                                    // Memosens mode goes to AddMemosensMember. Digital mode is
                                    // handled by the two cases below. Any other mode neither adds
                                    // nor removes a member at the channel 1 node.
                                    if (Convert.ToUInt32(chMode) == deviceCodes["PSEL_OPERATION_MODE_MEMOSENS"])
                                    {
                                        AddMemosensMember(Convert.ToUInt32(chMeasType), Convert.ToUInt32(chMode), Convert.ToUInt32(chSensorType), chNodeAddr);
                                    }
                                    else if (Convert.ToUInt32(chMode) == deviceCodes["PSEL_OPERATION_MODE_DIGITAL"])
                                    {
                                        // The LDO740 test comes first and does not look at the
                                        // measure type. Any digital selection with that sensor
                                        // type adds composition member 0x10000403.
                                        if (Convert.ToUInt32(chSensorType) == deviceCodes["PSEL_FS_MB_OXY_LDO740"])
                                        {
                                            DeviceManager.Instance.CurrentDevice.AddMember(
                                                DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000403), chNodeAddr);
                                        }
                                        else if (Convert.ToUInt32(chMeasType) == deviceCodes["PSEL_MEASURE_TC"] && Convert.ToUInt32(chSensorType) == deviceCodes["PSEL_FS_OTHER"])
                                        {
                                            // A digital TC with sensor type PSEL_FS_OTHER is
                                            // resolved from a fixed card together with member id
                                            // 0x10000104 and "Stratos". Other digital combinations
                                            // add nothing.
                                            ParamData.VCard vc = new ParamData.VCard(Landezo.Utils.PTypeConverter.HexStringToByteArray("0x8200160001040100CCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCC"));
                                            DeviceManager.Instance.CurrentDevice.AddMember(
                                                DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMemberByVCard(vc, 0x10000104, "Stratos"), chNodeAddr);
                                        }
                                    }
                                }

                            }
                        }
                        // Channel 2
                        if (parameterObjectId == "ParamCh2Modul" || parameterObjectId == "ParamCh2SensorType" || parameterObjectId == "ParamCh2SensorMode" || parameterObjectId == "ParamCh2SensorSubType")
                        {
                            // devComSet is the module member at 0xffffff91 as it was before this
                            // call. Later null checks on this variable therefore do not see a
                            // module member that this call creates.
                            Member devComSet = DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(0xffffff91);
                            uint ch2NodeAddr = 0xffff0191;
                            uint ch3NodeAddr = 0xffff0291;
                            // A parameter missing on the parent gives null here. The module
                            // comparisons convert it to 0, while the digital-module branch also
                            // tests the other three values for null.
                            object chModul = parent.Get("ParamCh2Modul")?.ParameterSetValue;
                            object chMeasType = parent.Get("ParamCh2SensorType")?.ParameterSetValue;
                            object chMode = parent.Get("ParamCh2SensorMode")?.ParameterSetValue;
                            object chSensorType = parent.Get("ParamCh2SensorSubType")?.ParameterSetValue;
                            // The module member at 0xffffff91 is created on demand when a module
                            // is selected. It is removed again below when the module is switched
                            // off.
                            if (devComSet == null && !(Convert.ToUInt32(chModul) == deviceCodes["PSEL_AUS"]))
                            {
                                // The module member is resolved from this fixed card with member
                                // id 0x00000104 and "Stratos", and placed at the module node
                                // 0xffffff91.
                                ParamData.VCard vc2 = new ParamData.VCard(Landezo.Utils.PTypeConverter.HexStringToByteArray("0x25000200CCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCC"));
                                DeviceManager.Instance.CurrentDevice.AddMember(
                                    DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMemberByVCard(vc2, 0x00000104, "Stratos"), 0xffffff91);
                            }
                            // A third channel node exists only with a double conductivity module.
                            // It is removed as soon as the module is anything else, and this
                            // happens before the branches below, which then rebuild channel 2.
                            if (Convert.ToUInt32(chModul) != deviceCodes["PSEL_MK_MODUL_CC_DOUBLE"])
                            {
                                // The channel 3 node is looked up fresh, so any member that a
                                // previous double-conductivity selection created there is found.
                                Member ms = DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(ch3NodeAddr);
                                if (ms != null) // Kanal 3 löschen, falls vorhanden
                                {
                                    DeviceManager.Instance.CurrentDevice.RemoveMember(ms.InstanceId);
                                }
                            }

                            // When the module is switched off, the channel 2 entry and the module
                            // member are removed. Per the comment below, a channel whose mode
                            // matches the current channel 2 mode is kept.
                            if (Convert.ToUInt32(chModul) == deviceCodes["PSEL_AUS"])
                            {
                                // ch2 is looked up by the channel 2 node address. The test below
                                // compares its stored ChMode with the parent's current channel 2
                                // mode.
                                Member ch2 = DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(ch2NodeAddr);
                                if (ch2 != null)
                                {
                                    // Memosens-Child nicht löschen, wenn dieser wegen Modulwechsel eingefügt wird.
                                    if (Convert.ToUInt32(ch2.Get("ChMode").ParameterSetValue) != Convert.ToUInt32(chMode)) DeviceManager.Instance.CurrentDevice.RemoveMember(ch2.InstanceId);
                                }
                                // The module member is removed only if it existed before this
                                // call, as captured in devComSet.
                                if (devComSet != null)
                                    DeviceManager.Instance.CurrentDevice.RemoveMember(devComSet.InstanceId);
                            }
                            else if (Convert.ToUInt32(chModul) == deviceCodes["PSEL_MK_MODUL_PH"])     // pH-Modul
                            {
                                // The parent's channel 2 measure type is forced to match the
                                // fitted module before the channel entry is created, so the two
                                // stay consistent.
                                chMeasType = deviceCodes["GG_PH"];
                                // The parent's ParamCh2SensorType is given the GG_PH code. The
                                // same value is then written into the new channel's ChMeasType.
                                parent.Get("ParamCh2SensorType").ParameterSetValue = chMeasType;
                                DeviceMemberInfo mi = null;
                                // Only ISM and analog modes create a channel entry. Any other mode
                                // adds neither the module member nor the channel.
                                if (Convert.ToUInt32(chMode) == deviceCodes["PSEL_OPERATION_MODE_ISM"])
                                {
                                    // ISM mode uses composition member 0x10000501 and analog mode
                                    // uses 0x10000101. The PH35 case further down uses the same
                                    // pair.
                                    mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000501);
                                }
                                else if (Convert.ToUInt32(chMode) == deviceCodes["PSEL_OPERATION_MODE_ANALOG"])
                                {
                                    mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000101);
                                }

                                if (mi != null)
                                {
                                    // The pH module is added at 0xffffff91 from module id
                                    // 0x00000020. Each module type uses its own id, from
                                    // 0x00000020 to 0x00000024.
                                    Member modul = DeviceManager.Instance.CurrentDevice.AddMember(
                                        DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMemberByModuleId(0x00000020), 0xffffff91);
                                    // AddMember returns the new member, so its channel parameters
                                    // can be set at once. Only ChMeasType and ChMode are written.
                                    // ChModule and ChSensorType are not set here.
                                    Member ch = DeviceManager.Instance.CurrentDevice.AddMember(mi, ch2NodeAddr);
                                    ch.Get("ChMeasType").ParameterSetValue = Convert.ToUInt32(chMeasType);
                                    ch.Get("ChMode").ParameterSetValue = Convert.ToUInt32(chMode);
                                }
                            }
                            else if (Convert.ToUInt32(chModul) == deviceCodes["PSEL_MK_MODUL_OXY"])    // Oxy-Modul
                            {
                                DeviceMemberInfo mi = null;
                                chMeasType = deviceCodes["GG_OXY"];
                                parent.Get("ParamCh2SensorType").ParameterSetValue = chMeasType;
                                if (Convert.ToUInt32(chMode) == deviceCodes["PSEL_OPERATION_MODE_ISM"])
                                {
                                    // Oxygen follows the pH branch with member ids 0x10000502 and
                                    // 0x10000102, module id 0x00000021 and the GG_OXY code.
                                    mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000502);
                                }
                                else if (Convert.ToUInt32(chMode) == deviceCodes["PSEL_OPERATION_MODE_ANALOG"])
                                {
                                    mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000102);
                                }
                                if (mi != null)
                                {
                                    DeviceManager.Instance.CurrentDevice.AddMember(
                                        DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMemberByModuleId(0x00000021), 0xffffff91);
                                    Member ch = DeviceManager.Instance.CurrentDevice.AddMember(mi, ch2NodeAddr);
                                    ch.Get("ChMeasType").ParameterSetValue = Convert.ToUInt32(chMeasType);
                                    ch.Get("ChMode").ParameterSetValue = Convert.ToUInt32(chMode);
                                }

                            }
                            else if (Convert.ToUInt32(chModul) == deviceCodes["PSEL_MK_MODUL_CC"])   // CC-Modul
                            {
                                // The conductivity module always adds its module member and a
                                // channel entry, regardless of mode. Only the measure type is set
                                // on the new channel.
                                DeviceMemberInfo mi;
                                chMeasType = deviceCodes["GG_COND"];
                                parent.Get("ParamCh2SensorType").ParameterSetValue = chMeasType;
                                // Member id 0x10000103 is used regardless of the channel 2 mode,
                                // and the new channel's ChMode is not written.
                                mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000103);
                                DeviceManager.Instance.CurrentDevice.AddMember(
                                    DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMemberByModuleId(0x00000022), 0xffffff91);
                                Member ch = DeviceManager.Instance.CurrentDevice.AddMember(mi, ch2NodeAddr);
                                ch.Get("ChMeasType").ParameterSetValue = chMeasType;
                            }
                            else if (Convert.ToUInt32(chModul) == deviceCodes["PSEL_MK_MODUL_CC_DOUBLE"])  // 2xCC
                            {
                                // Both channel nodes get the same member info, resolved from a
                                // fixed identity card, and the same measure type and mode.
                                chMeasType = deviceCodes["GG_COND"];
                                parent.Get("ParamCh2SensorType").ParameterSetValue = chMeasType;
                                // One member info is resolved from this fixed card and reused for
                                // both channel nodes, so channels 2 and 3 start from the same
                                // definition.
                                ParamData.VCard vc = new ParamData.VCard(Landezo.Utils.PTypeConverter.HexStringToByteArray("0x8200150001030100CCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCC"));
                                DeviceMemberInfo mi =
                                    DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMemberByVCard(vc, 0x10000103, "Stratos");
                                DeviceManager.Instance.CurrentDevice.AddMember(
                                    DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMemberByModuleId(0x00000023), 0xffffff91);
                                Member ch2 = DeviceManager.Instance.CurrentDevice.AddMember(mi, ch2NodeAddr);
                                ch2.Get("ChMeasType").ParameterSetValue = chMeasType;
                                ch2.Get("ChMode").ParameterSetValue = Convert.ToUInt32(chMode);

                                // Channel 3 is created only in this branch. Every other module
                                // value removes it earlier in this block.
                                Member ch3 = DeviceManager.Instance.CurrentDevice.AddMember(mi, ch3NodeAddr);
                                ch3.Get("ChMeasType").ParameterSetValue = chMeasType;
                                ch3.Get("ChMode").ParameterSetValue = Convert.ToUInt32(chMode);
                            }
                            else if (Convert.ToUInt32(chModul) == deviceCodes["PSEL_MK_MODUL_TC"])   // TC-Modul
                            {
                                DeviceMemberInfo mi;
                                // The TC module stores the GG_CONDI code in ParamCh2SensorType and
                                // in the channel's ChMeasType. It uses member id 0x10000104 and
                                // module id 0x00000024.
                                chMeasType = deviceCodes["GG_CONDI"];
                                parent.Get("ParamCh2SensorType").ParameterSetValue = chMeasType;
                                mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000104);
                                DeviceManager.Instance.CurrentDevice.AddMember(
                                    DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMemberByModuleId(0x00000024), 0xffffff91);
                                Member ch = DeviceManager.Instance.CurrentDevice.AddMember(mi, ch2NodeAddr);
                                ch.Get("ChMeasType").ParameterSetValue = chMeasType;
                                ch.Get("ChMode").ParameterSetValue = Convert.ToUInt32(chMode);

                            }
                            else if (Convert.ToUInt32(chModul) == deviceCodes["PSEL_MK_MODUL_DIGITAL"] && chMeasType != null && chMode != null && chSensorType != null)     // Digital-Modul
                            {
                                // Off removes only the channel 2 entry. The module member at
                                // 0xffffff91 is kept because the module itself is still selected.
                                if (Convert.ToUInt32(chMeasType) == deviceCodes["PSEL_AUS"])
                                {
                                    RemoveMemosensMember(ch2NodeAddr);
                                }
                                else
                                {
                                    // A digital TC sensor is resolved from a fixed identity card.
                                    // Memosens goes through AddMemosensMember, and other modes add
                                    // nothing.
                                    if (Convert.ToUInt32(chMode) == deviceCodes["PSEL_OPERATION_MODE_DIGITAL"] && Convert.ToUInt32(chMeasType) == deviceCodes["PSEL_MEASURE_TC"])
                                    {
                                        // This uses the same card and member id as the digital TC
                                        // on channel 1. The member is added at the channel 2 node.
                                        ParamData.VCard vc = new ParamData.VCard(Landezo.Utils.PTypeConverter.HexStringToByteArray("0x8200160001040100CCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCC"));
                                        DeviceManager.Instance.CurrentDevice.AddMember(
                                            DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMemberByVCard(vc, 0x10000104, "Stratos"), ch2NodeAddr);
                                    }
                                    else if (Convert.ToUInt32(chMode) == deviceCodes["PSEL_OPERATION_MODE_MEMOSENS"])
                                    {
                                        // The Memosens path compares the node's current occupant
                                        // with the requested values, so an unchanged selection
                                        // keeps the existing member.
                                        AddMemosensMember(Convert.ToUInt32(chMeasType), Convert.ToUInt32(chMode), Convert.ToUInt32(chSensorType), ch2NodeAddr);
                                    }
                                }
                            }
                        }
                    }
                    break;
                case 0x0000010E:  // Stratos_MSU180
                    Member parentMsu;
                    // Like the Stratos case, the parent is found by instance id. A missing parent
                    // leaves all three channels unchanged.
                    parentMsu = DeviceModel.Instance.DeviceParameters.GetMember(parentInstanceId);
                    if (parentMsu != null)
                    {
                        // Channel A is rebuilt first from the ParamMSU180_A_* values. Channels B
                        // and C follow in the same call, whichever parameter changed.
                        object chMeasType = parentMsu.Get("ParamMSU180_A_MeasType")?.ParameterSetValue;
                        object chMode = parentMsu.Get("ParamMSU180_A_Mode")?.ParameterSetValue;
                        object chSensorType = parentMsu.Get("ParamMSU180_A_SensorType")?.ParameterSetValue;
                        // Byte 1 of the parent address is replaced by the channel slot. For
                        // example, a parent at 0xffff0290 masks to 0xffff0090, and adding 0x100
                        // gives 0xffff0190 for channel A. Channel B adds 0x200 (0xffff0290) and
                        // channel C adds 0x300 (0xffff0390). ChildAliasHandler reads the slot back
                        // with childNodeAddr & 0xff00.
                        uint nextNodeAddr = (parentNodeAddr & 0xffff00ff) + 0x00000100;
                        // A missing A parameter skips only channel A. The B and C blocks below are
                        // still processed.
                        if (chMeasType != null && chMode != null && chSensorType != null)
                        {
                            if (Convert.ToUInt32(chMeasType) == deviceCodes["PSEL_AUS"])
                            {
                                RemoveMemosensMember(nextNodeAddr);
                            }
                            else
                            {
                                AddMemosensMember(Convert.ToUInt32(chMeasType), Convert.ToUInt32(chMode), Convert.ToUInt32(chSensorType), nextNodeAddr);
                            }

                        }
                        chMeasType = parentMsu.Get("ParamMSU180_B_MeasType")?.ParameterSetValue;
                        chMode = parentMsu.Get("ParamMSU180_B_Mode")?.ParameterSetValue;
                        chSensorType = parentMsu.Get("ParamMSU180_B_SensorType")?.ParameterSetValue;
                        // Example: a parent at 0xffff0290 gives 0xffff0290 here for channel B, the
                        // same value as its own address.
                        uint nextNextNodeAddr = (parentNodeAddr & 0xffff00ff) + 0x00000200;
                        if (chMeasType != null && chMode != null && chSensorType != null)
                        {
                            if (Convert.ToUInt32(chMeasType) == deviceCodes["PSEL_AUS"])
                            {
                                RemoveMemosensMember(nextNextNodeAddr);
                            }
                            else
                            {
                                AddMemosensMember(Convert.ToUInt32(chMeasType), Convert.ToUInt32(chMode), Convert.ToUInt32(chSensorType), nextNextNodeAddr);
                            }
                        }
                        uint channelNodeAddr = (parentNodeAddr & 0xffff00ff) + 0x00000300;
                        // The channel C function is read with ?.. A missing value converts to 0
                        // and then matches at most one of the three function codes.
                        object button = parentMsu.Get("ParamMSU180_C_ChannelType")?.ParameterSetValue;
                        // The occupant of the channel C node is read before any change in this
                        // call. The control branch uses it to avoid adding a second control
                        // member.
                        Member ch = DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(channelNodeAddr);
                        // The channel C function decides the entry type: sensor goes through the
                        // memosens path, off removes the entry, and control adds a class
                        // 0x00000201 member.
                        if (Convert.ToUInt32(button) == deviceCodes["PSEL_CHA_FCT_SENSOR"])
                        {
                            // For the sensor function, the C values are read with Get(...) without
                            // ?.. Only after they are read are they tested for null.
                            chMeasType = parentMsu.Get("ParamMSU180_C_MeasType").ParameterSetValue;
                            chMode = parentMsu.Get("ParamMSU180_C_Mode").ParameterSetValue;
                            chSensorType = parentMsu.Get("ParamMSU180_C_SensorType").ParameterSetValue;
                            if (chMeasType != null && chMode != null && chSensorType != null)
                            {
                                if (Convert.ToUInt32(chMeasType) == deviceCodes["PSEL_AUS"])
                                {
                                    RemoveMemosensMember(channelNodeAddr);
                                }
                                else
                                {
                                    AddMemosensMember(Convert.ToUInt32(chMeasType), Convert.ToUInt32(chMode), Convert.ToUInt32(chSensorType), channelNodeAddr);
                                }
                            }

                        }
                        else if (Convert.ToUInt32(button) == deviceCodes["PSEL_AUS"])
                        {
                            RemoveMemosensMember(channelNodeAddr);

                        }
                        else if (Convert.ToUInt32(button) == deviceCodes["PSEL_CHA_FCT_CONTROL"])
                        {
                            // The control member comes from composition member 0x00000201.
                            // AddMemosensMember later removes a member of that class when channel
                            // C switches back to sensor.
                            DeviceMemberInfo m = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x00000201);
                            // The control member is added only when the node is empty or holds a
                            // member of another class, so repeated calls do not add a second one.
                            if (m != null && (ch != null ? ch.MemberInfo.ClassId != 0x00000201 : true))
                            {
                                // A node that holds a sensor member gets the control member added
                                // without removing the sensor member first.
                                DeviceManager.Instance.CurrentDevice.AddMember(m, channelNodeAddr);
                            }
                            // Leaves the switch directly, the same as the break after this block.
                            break;
                        }
                    }
                    break;
                case 0x0000010C:  // Stratos_MS160
                    Member ms160;
                    ms160 = DeviceModel.Instance.DeviceParameters.GetMember(parentInstanceId);
                    if (ms160 != null)
                    {
                        // The MS160 child sits in slot 0x100 of the parent's address. Example: a
                        // parent at 0xffff0390 gives 0xffff0190.
                        uint nextNodeAddr = (parentNodeAddr & 0xffff00ff) + 0x00000100;
                        // These reads use ?., so a missing parameter gives null, which converts to
                        // 0 when mirrored into the parent's Ch* parameters below.
                        object chMeasType = ms160.Get("ParamMS160MeasType")?.ParameterSetValue;
                        object chMode = ms160.Get("ParamMS160Mode")?.ParameterSetValue;
                        object chSensorType = ms160.Get("ParamMS160SensorType")?.ParameterSetValue;
                        // The parent's Ch* values are updated before the child is added or
                        // removed, so they always reflect the current selection.
                        ms160.Get("ChMeasType").ParameterSetValue = Convert.ToUInt32(chMeasType);
                        ms160.Get("ChMode").ParameterSetValue = Convert.ToUInt32(chMode);
                        ms160.Get("ChSensorType").ParameterSetValue = Convert.ToUInt32(chSensorType);
                        // Off removes the child. Every other measure type goes to
                        // AddMemosensMember, which adds nothing when the combination is not a
                        // known Memosens sensor.
                        if (Convert.ToUInt32(chMeasType) == deviceCodes["PSEL_AUS"])
                        {
                            // Off removes the child at the derived node. The parent's Ch*
                            // parameters already hold the off selection from the writes above.
                            RemoveMemosensMember(nextNodeAddr);
                        }
                        else
                        {
                            AddMemosensMember(Convert.ToUInt32(chMeasType), Convert.ToUInt32(chMode), Convert.ToUInt32(chSensorType), nextNodeAddr);
                        }
                    }
                    break;
                case 0x00000106:  // Stratos_PH35
                    // PH35 reads its single mode parameter. The child is placed in slot 0x100 of
                    // the parent's node address.
                    Member ph35 = DeviceModel.Instance.DeviceParameters.GetMember(parentInstanceId);
                    object phMode = ph35.Get("ParamPH35Mode").ParameterSetValue;
                    uint phNextNodeAddr = (parentNodeAddr & 0xffff00ff) + 0x00000100;
                    // The existing child is looked up before any change. Its stored ChMode decides
                    // whether it is kept.
                    Member phChild = DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(phNextNodeAddr);
                    if (phChild != null)
                    {
                        // If the existing child already has the selected mode it is kept and
                        // nothing more is done. Otherwise it is removed, and a new one is created
                        // only for ISM or analog mode.
                        if (Convert.ToUInt32(phChild.Get("ChMode").ParameterSetValue) != Convert.ToUInt32(phMode))
                            DeviceManager.Instance.CurrentDevice.RemoveMember(phChild.InstanceId);
                        else
                            break;
                    }
                    // A new child is added only after an occupant with a different mode was
                    // removed or the node was empty.
                    if (ph35 != null)
                    {
                        DeviceMemberInfo mi = null;
                        // ISM mode gives member 0x10000501 and analog mode gives 0x10000101. Any
                        // other mode leaves the node empty after the removal above.
                        if (Convert.ToUInt32(phMode) == deviceCodes["PSEL_OPERATION_MODE_ISM"])
                        {
                            mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000501);
                        }
                        else if (Convert.ToUInt32(phMode) == deviceCodes["PSEL_OPERATION_MODE_ANALOG"])
                        {
                            mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000101);
                        }
                        if (mi != null)
                        {
                            // The new child's parameters are not set here. ChildAliasHandler's
                            // case for class 0x00000106 writes ChModule and ChMode.
                            DeviceManager.Instance.CurrentDevice.AddMember(mi, phNextNodeAddr);
                        }
                    }
                    break;
                case 0x00000105:  // Stratos_OXY67
                    Member oxy67 = DeviceModel.Instance.DeviceParameters.GetMember(parentInstanceId);
                    // OXY67 follows PH35 with member ids 0x10000502 for ISM and 0x10000102 for
                    // analog, and reads ParamOXY67Mode.
                    object oxyMode = oxy67.Get("ParamOXY67Mode").ParameterSetValue;
                    uint oxyNextNodeAddr = (parentNodeAddr & 0xffff00ff) + 0x00000100;
                    // As with PH35, an existing child whose ChMode already equals the selected
                    // mode ends the case early.
                    Member oxyChild = DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(oxyNextNodeAddr);
                    if (oxyChild != null)
                    {
                        // If the existing child already has the selected mode it is kept.
                        // Otherwise it is removed and recreated only for ISM or analog mode.
                        if (Convert.ToUInt32(oxyChild.Get("ChMode").ParameterSetValue) != Convert.ToUInt32(oxyMode))
                            DeviceManager.Instance.CurrentDevice.RemoveMember(oxyChild.InstanceId);
                        else
                            break;
                    }
                    if (oxy67 != null)
                    {
                        DeviceMemberInfo mi = null;
                        if (Convert.ToUInt32(oxyMode) == deviceCodes["PSEL_OPERATION_MODE_ISM"])
                        {
                            mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000502);
                        }
                        else if (Convert.ToUInt32(oxyMode) == deviceCodes["PSEL_OPERATION_MODE_ANALOG"])
                        {
                            mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000102);
                        }
                        if (mi != null)
                        {
                            // Only the member is added here. ChildAliasHandler's case for class
                            // 0x00000105 copies the module and mode into it.
                            DeviceManager.Instance.CurrentDevice.AddMember(mi, oxyNextNodeAddr);
                        }
                    }
                    break;
                case 0x00000102: // Protos_PH010031_INSTANTIATION
                    // The channel goes into slot 0x100 of the parent's address. Example: a parent
                    // at 0xffff0590 gives 0xffff0190.
                    uint protNextNodeAddr = (parentNodeAddr & 0xffff00ff) + 0x00000100;
                    // The pH channel is resolved from a fixed identity card, and its module is
                    // always set to KBM_MODID_PH_033.
                    ParamData.VCard vcProtPh = new ParamData.VCard(Landezo.Utils.PTypeConverter.HexStringToByteArray("0x8100031001010100CCCCCCCCCCCCCCCCCCCCCCCCCCCCCCCC"));
                    DeviceMemberInfo mim = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMemberByVCard(vcProtPh, 0x10000101, "Protos");
                    Member prNewMem = DeviceManager.Instance.CurrentDevice.AddMember(mim, protNextNodeAddr);
                    prNewMem.Get("ChModule").ParameterSetValue = deviceCodes["KBM_MODID_PH_033"];
                    break;
                case 0x00000103: // Protos_CC010034_INSTANTIATION
                    uint protNextNodeAddrcc = (parentNodeAddr & 0xffff00ff) + 0x00000100;
                    // CC and TC channels are added from fixed member ids without reading any
                    // parent parameter. ChildAliasHandler's matching cases write their module,
                    // measure type and mode.
                    DeviceMemberInfo minm = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000103);
                    DeviceManager.Instance.CurrentDevice.AddMember(minm, protNextNodeAddrcc);
                    break;
                case 0x00000104: // Protos_TC00015_INSTANTIATION
                    uint protNextNodeAddrtc = (parentNodeAddr & 0xffff00ff) + 0x00000100;
                    DeviceMemberInfo mitc = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000104);
                    DeviceManager.Instance.CurrentDevice.AddMember(mitc, protNextNodeAddrtc);
                    break;
                case 0x0000010D: // Stratos_MB010047_INSTANTIATION
                    // This class's child is always composition member 0x10000403, the same member
                    // that channel 1 uses for a digital LDO740 selection.
                    uint stringNextNodeAddr = (parentNodeAddr & 0xffff00ff) + 0x00000100;
                    DeviceMemberInfo mit = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(0x10000403);
                    DeviceManager.Instance.CurrentDevice.AddMember(mit, stringNextNodeAddr);
                    break;
                // These five classes create no children. The switch has no default, so any other
                // class id is also a no-op.
                case 0x00000107:  // Protos_PROZ_STATRTUP
                    break;
                case 0x00000108:  // Protos_PROZ_CTRLVAR
                    break;
                case 0x00000109:  // Protos_SUM_CO2_calc
                    break;
                case 0x0000010a:  // Protos_TNT_PID_format
                    break;
                case 0x0000010b:  // Protos_Ready_Outs
                    break;
            }
        }

        /// <summary>
        /// Adds or removes a calculation member at nodeAddr, depending on classId.
        /// </summary>
        public static void AddCalculationHandler(uint classId, uint nodeAddr)
        {
            // The same DontCreateChilds guard as in AddChildHandler stops both the add and the
            // remove path.
            if (MatmosDevice.DontCreateChilds) return;
            // Class id 0 means the calculation at this node is removed; any other id adds a member
            // of that class at the node.
            if (classId == 0x00000000)
            {
                // Removal finds the member by node address and removes it by its InstanceId. An
                // empty node does nothing.
                Member mem = DeviceModel.Instance.DeviceParameters.GetMemberByNodeAddr(nodeAddr);
                if (mem != null) DeviceManager.Instance.CurrentDevice.RemoveMember(mem.InstanceId);
            }
            else
            {
                // classId is used directly as the composition member id. Example: classId
                // 0x00000201 would add the same member that the MSU180 control branch adds, here
                // at nodeAddr.
                DeviceMemberInfo mi = DeviceManager.Instance.CurrentDevice.GetDeviceComposition().GetMember(classId);
                DeviceManager.Instance.CurrentDevice.AddMember(mi, nodeAddr);
            }
        }
    }
}
