/*
 * Unit selector bytes and unit name strings shared by the converters. The selector bytes are
 * grouped by quantity under the TEMP, PRESS, PP and CONC prefixes. Values repeat across groups,
 * for example 2 is both PSEL_TEMP_UNIT_C and PSEL_PRESS_UNIT_MBAR. A selector therefore only means
 * something together with its group. Each name string is spelled exactly like its constant.
 */
namespace ParamConverter
{
    public static class HCDC
    {
        /// <summary>
        /// Temperature selectors start at 2, like pressure, so the two groups share values.
        /// </summary>
        public const byte   PSEL_TEMP_UNIT_C = 2;
        public const byte   PSEL_TEMP_UNIT_F = 3;
        
        public const byte   PSEL_PRESS_UNIT_MBAR = 2;
        public const byte   PSEL_PRESS_UNIT_KPA = 3;
        public const byte   PSEL_PRESS_UNIT_PSI = 4;

        /// <summary>
        /// The PP selectors use 7 and 8, after the CONC values 5 and 6, so these four do not
        /// collide with each other.
        /// </summary>
        public const byte   PSEL_PP_UNIT_MBAR = 7;
        public const byte   PSEL_PP_UNIT_MMHG = 8;
        
        public const byte   PSEL_CONC_UNIT_MGL = 5;
        public const byte   PSEL_CONC_UNIT_PPM = 6;

        /// <summary>
        /// Each value is the constant's own name, so the text and the identifier always match.
        /// </summary>
        public const string LIB_UNIT_DEG_C = "LIB_UNIT_DEG_C";
        public const string LIB_UNIT_DEG_F = "LIB_UNIT_DEG_F";
        public const string LIB_UNIT_OHM = "LIB_UNIT_OHM";
        public const string LIB_UNIT_KOHM = "LIB_UNIT_KOHM";
        public const string LIB_UNIT_MOHM = "LIB_UNIT_MOHM";
        public const string LIB_UNIT_MBAR= "LIB_UNIT_MBAR";
        public const string LIB_UNIT_MMHG= "LIB_UNIT_MMHG";
        public const string LIB_UNIT_KPA = "LIB_UNIT_KPA";
        public const string LIB_UNIT_PSI = "LIB_UNIT_PSI";
        public const string LIB_UNIT_PPM = "LIB_UNIT_PPM";
        public const string LIB_UNIT_MG_L = "LIB_UNIT_MG_L";
        public const string LIB_UNIT_UG_L = "LIB_UNIT_UG_L";
        public const string LIB_UNIT_PPB = "LIB_UNIT_PPB";
        public const string LIB_UNIT_OHM_X_CM = "LIB_UNIT_OHM_X_CM";
        public const string LIB_UNIT_MOHM_X_CM = "LIB_UNIT_MOHM_X_CM";
        public const string LIB_UNIT_PERCENT_VOL = "LIB_UNIT_PERCENT_VOL";
        public const string LIB_UNIT_PH = "LIB_UNIT_PH";
        public const string LIB_UNIT_PERCENT = "LIB_UNIT_PERCENT";
        public const string LIB_UNIT_HOUR="LIB_UNIT_HOUR";
        public const string LIB_UNIT_MS_CM = "LIB_UNIT_MS_CM";
        public const string LIB_UNIT_US_CM = "LIB_UNIT_US_CM";
    }
}
