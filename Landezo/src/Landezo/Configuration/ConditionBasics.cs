/*
 * Gathers constants and device-state queries under one class: constants for module identifiers and
 * flags, plus properties and methods that read the singleton Models.DeviceModel.Instance for
 * device type, variant, options, parameter values and member counts. Most members query the live
 * model on each call, so their results follow whichever device is loaded at that moment. The
 * Conditions, Config and ParamSet fields are set by callers, and gg_bHasAnotherModuleCybeZoOrClean
 * needs Config before it runs. The static CurrentEditingProgPmvId is shared by every instance.
 * ConditionHolder keeps a code string beside a CodeDom compiler-results field.
 */
using System;

namespace Landezo.Configuration
{
    public class ConditionBasics
    {
        public object Conditions;
        public Member Config;
        public ParameterSet ParamSet;
        public const bool FALSE = false;
        public const bool TRUE = true;
        public const ulong GL_SYSVAR_OFF = 0xFFFFFFFF00000000;
        public const ulong GL_SYSVAR_INITIAL = 0;
        public const int GG_COMPA = 1;
        public const int GG_COMFF = 1;
        public const int GG_OFF = 0;
        public static string CurrentEditingProgPmvId;
        /// <summary>
        /// UNDEFINED and UNKNOWN share 255, so a comparison against either one matches both.
        /// </summary>
        public const uint KBM_MODID_UNDEFINED = 255;
        public const uint KBM_MODID_UNKNOWN = 255;
        public const uint KBM_MODID_BASE_021 = 0;
        public const uint KBM_MODID_BASE_025 = 1;
        public const uint KBM_MODID_BASE_026 = 2;
        public const uint KBM_MODID_BASE_029 = 3;
        public const uint KBM_MODID_PH_031 = 8;
        public const uint KBM_MODID_PH_032 = 9;
        public const uint KBM_MODID_PH_033 = 10;
        public const uint KBM_MODID_CC_041 = 16;
        public const uint KBM_MODID_TC_051 = 24;
        public const uint KBM_MODID_OXY_062 = 33;
        public const uint KBM_MODID_OXY_063 = 34;
        public const uint KBM_MODID_CO2_130 = 40;
        public const uint KBM_MODID_OXY_065 = 48;
        public const uint KBM_MODID_OXY_066 = 49;
        public const uint KBM_MODID_OXY_067 = 50;
        public const uint KBM_MODID_PH_035 = 104;
        public const uint KBM_MODID_PHU_110 = 112;
        public const uint KBM_MODID_OUT_071 = 128;
        public const uint KBM_MODID_PID_121 = 152;
        public const uint KBM_MODID_COMPA_081 = 200;
        public const uint KBM_MODID_COMFF_085 = 208;
        public const uint KBM_MODID_PN_095 = 216;
        public const uint KBM_MODID_MS4_160 = 224;
        public const uint KBM_MODID_LDO4_170 = 225;
        public const uint KBM_MODID_MSU_180 = 226;
        public const uint KBM_MODID_FIU_14X = 252;
        public const uint KBM_MODID_MS_160 = 253;
        public const uint KBM_MODID_LDO_170 = 254;
        /// <summary>
        /// The GG_MODULE_ values repeat KBM_MODID_ values: 104 as PH_035, 50 as OXY_067, 224 as
        /// MS4_160, 253 as MS_160 and 226 as MSU_180.
        /// </summary>
        public const uint GG_MODULE_PH35 = 104;
        public const uint GG_MODULE_OXY67 = 50;
        public const uint GG_MODULE_M4160 = 224;
        public const uint GG_MODULE_M3160 = 253;
        public const uint GG_MODULE_MSU180 = 226;
        /// <summary>
        /// Picks the module code by device type. A Stratos reads the PSEL_MK_MODUL_PH entry of
        /// DeviceCodes, a Protos reads the KBM_MODID_PH_033 entry, and any other type gets 0. The
        /// Protos value comes from the model's table, not from the KBM_MODID_PH_033 constant above.
        /// </summary>
        public uint GG_MODULE_MILATIX
        {
            get
            {
                if (ConditionBasics.gg_bStratos())
                    return Models.DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_MK_MODUL_PH"];
                else if (ConditionBasics.gg_bProtos())
                    return Models.DeviceModel.Instance.DeviceParameters.DeviceCodes["KBM_MODID_PH_033"];
                else
                    return 0;
            }
        }

        /// <summary>
        /// Matches a parameter id against the three device-wide properties below. Because nameof
        /// keeps the strings equal to the property names, renaming a property also changes the id
        /// it answers to.
        /// </summary>
        public static bool IsConditionGlobal(string paramId)
        {
            return paramId == nameof(ParamStratosOK1Mode) || paramId == nameof(ParamEipUsage) || paramId == nameof(ParamPnsUsage);
        }

        /// <summary>
        /// Reads P_SYS_U8_SEL_OK from the member at node address 0xFFFFFF65. If the member or the
        /// parameter is absent, the null-conditional chain yields null and Convert.ToUInt32 turns
        /// that into 0, so a missing parameter reads the same as a stored 0.
        /// </summary>
        public uint ParamStratosOK1Mode
        {
            get
            {
                return Convert.ToUInt32(
                    Models.DeviceModel.Instance
                        .DeviceParameters
                        .GetMemberByNodeAddr(0xFFFFFF65)?
                        .GetByParameterId("P_SYS_U8_SEL_OK")?
                        .ParameterSetValue
                );
            }
        }

        /// <summary>
        /// Uses the same null-to-0 pattern as ParamStratosOK1Mode, on the member at 0xFFFFFF71.
        /// ParamPnsUsage reads a different parameter of that same member.
        /// </summary>
        public uint ParamEipUsage
        {
            get
            {
                return Convert.ToUInt32(
                    Models.DeviceModel.Instance
                        .DeviceParameters
                        .GetMemberByNodeAddr(0xFFFFFF71)?
                        .GetByParameterId("P_ENET_U8_ETHERNET_SEL_ON_OFF")?
                        .ParameterSetValue
                );
            }
        }

        public uint ParamPnsUsage
        {
            get
            {
                return Convert.ToUInt32(
                    Models.DeviceModel.Instance
                        .DeviceParameters
                        .GetMemberByNodeAddr(0xFFFFFF71)?
                        .GetByParameterId("P_PNET_U8_PROFINET_SEL_ON_OFF")?
                        .ParameterSetValue
                );
            }
        }

        public bool HAS_FLOW
        {
            get
            {
                return gg_bStratos();
            }
        }

        /// <summary>
        /// Returns true only if every bit of the option's mask is set in TanOptions. Example: mask
        /// 0b0100 with TanOptions 0b0110 gives 0b0100, which equals the mask, so the result is
        /// true. TanOptions 0b0010 gives 0, so the result is false. A zero mask always yields true.
        /// </summary>
        public bool bTanOpt(uint bit)
        {
            uint bitMask = Models.DeviceModel.Instance.DeviceParameters.DeviceOptions.GetBitmask(bit);

            return (Models.DeviceModel.Instance.TanOptions & bitMask) == bitMask;
        }

        /// <summary>
        /// This is an exact, case-sensitive string comparison. HAS_FLOW and GG_MODULE_MILATIX
        /// depend on it.
        /// </summary>
        public static bool gg_bStratos()
        {
            return Models.DeviceModel.Instance.DeviceType == "Stratos";
        }

        public static bool gg_bProtos()
        {
            return Models.DeviceModel.Instance.DeviceType == "Protos";
        }

        /// <summary>
        /// Stratos variants are told apart by DeviceVariant: 1, 2 and 3 select the IF4000, EIP and
        /// PNS checks, and any other variant matches none of them.
        /// </summary>
        public bool gg_bStratosIF4000()
        {
            return Models.DeviceModel.Instance.DeviceType == "Stratos" && Models.DeviceModel.Instance.DeviceVariant == 1;
        }

        public bool gg_bStratosEip()
        {
            return Models.DeviceModel.Instance.DeviceType == "Stratos" && Models.DeviceModel.Instance.DeviceVariant == 2;
        }

        public bool gg_bStratosPns()
        {
            return Models.DeviceModel.Instance.DeviceType == "Stratos" && Models.DeviceModel.Instance.DeviceVariant == 3;
        }


        /// <summary>
        /// If either class id yields a null list, the lifted ?. comparison treats it as not greater
        /// than 0. That class then counts as absent instead of throwing.
        /// </summary>
        public bool gg_bHasBusDO2()
        {
            if (Models.DeviceModel.Instance.DeviceParameters.GetMembersByClassId(0x010A)?.Count > 0 ||
                Models.DeviceModel.Instance.DeviceParameters.GetMembersByClassId(0x010B)?.Count > 0)
                return true;

            return false;
        }

        public bool gg_bHasCybeZoOrClean()
        {
            return Models.DeviceModel.Instance.DeviceParameters.GetMembersByClassId(0x0201)?.Count > 0;
        }

        public bool bIsFrontEx()
        {
            return Models.DeviceModel.Instance.IsEx;
        }

        /// <summary>
        /// Scans members of class 0x010E and skips the one whose InstanceId equals Config's, so
        /// Config must be set first. Returns true as soon as another member's
        /// P_MSU180_U8_SEL_C_FUNCTION equals the PSEL_CHA_FCT_CONTROL code.
        /// </summary>
        public bool gg_bHasAnotherModuleCybeZoOrClean(object o)
        {
            var members = Models.DeviceModel.Instance.DeviceParameters.GetMembersByClassId(0x010E);

            foreach (Member member in members)
            {
                if (Config.InstanceId == member.InstanceId)
                    continue;

                uint testValue = Convert.ToUInt32(member.GetByParameterId("P_MSU180_U8_SEL_C_FUNCTION").ParameterSetValue);

                if (testValue == Models.DeviceModel.Instance.DeviceParameters.DeviceCodes["PSEL_CHA_FCT_CONTROL"])
                    return true;
            }

            return false;
        }

        public bool gg_bHasBus()
        {
            return true;
        }
        public bool gg_bHasBusTemp()
        {
            return false;
        }
        public bool gg_bHasBusPressure()
        {
            return false;
        }

        public bool gg_bHasMeasType(int i)
        {
            return true;
        }
        public bool bIsFalse()
        {
            return false;
        }
        public bool gg_bHasDcard()
        {
            return true;
        }
        public bool gg_bHasMultiChannelModule()
        {
            return false;
        }
        public bool gg_bIsComInactive(int i)
        {
            return true;
        }
        public bool cgh_bGuiPreviousCalExist(int i)
        {
            return false;
        }
        public bool cfc_bBackupExists()
        {
            return false;
        }
        public bool cfc_bNewBackupPossible()
        {
            return false;
        }
        public int cn_u8GetActiveParaBank()
        {
            return 0;
        }
        public bool i8IfCardTypeUCard()
        {
            return false;
        }
        public bool i8IfCardTypeRCard()
        {
            return false;
        }
        public bool i8IfCardTypeDCard()
        {
            return false;
        }
        public bool gl_bUniProgStepCondition(object o)
        {
            return true;
        }
        public bool gl_bUniDayEventCondition(object o)
        {
            return true;
        }

        /// <summary>
        /// The explicit null check stops a null ProgPmvId from matching when nothing is being
        /// edited. Without it, null == null would return true.
        /// </summary>
        public bool gl_bUniIsEditingProg(string ProgPmvId)
        {
            if (CurrentEditingProgPmvId is null)
                return false;

            return CurrentEditingProgPmvId == ProgPmvId;
        }
    }

    /// <summary>
    /// Holds a source string next to a CodeDom CompilerResults field. The string starts empty
    /// rather than null.
    /// </summary>
    class ConditionHolder
    {
        public System.CodeDom.Compiler.CompilerResults CompilerResults;
        public string Code = "";
    }
}
