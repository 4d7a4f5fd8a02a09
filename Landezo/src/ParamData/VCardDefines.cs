/*
 * Collects the numeric codes matching the fields of a VCard record, grouped into blocks: sensor
 * group, sensor type, measuring class, sensor subtype, calculus measuring class, cybezo group,
 * manufacturer, STS module id and sensor circuit. The class holds only constants and no logic, so
 * every comparison against these values is made by callers. Each constant's C# type matches the
 * width it is meant for: UInt16 for the two-byte VCard fields, and byte for the calculus measuring
 * class, whose VCard property is a single byte. The manufacturer codes are also bytes.
 * Measuring-class codes step by 0x0100 from 0x0101 to 0x0701, and the calculus measuring-class
 * codes run 0x41 to 0x43 after 0x00 for undefined.
 */
using System;

namespace ParamData
{
    /// <summary>
    /// Values are unique only within one block. Every subtype block restarts at 0x00 for undefined
    /// and 0x01 for standard, so a SensorSubType value is meaningful only together with the
    /// measuring class read from the same record. Equal values also appear across blocks:
    /// LIB_CYBEZO_GROUP_CYBEZO and ANA_SENSORTYPE_PH are both 0x1001, and STS_MODULE_ID_UNDEFINED
    /// and SENSOR_KREIS_NONE are both 0xFFFF. Several sensor-type blocks define their own unknown
    /// and not-available markers with different values, such as 0xFF and 0x00 in one block and
    /// 0x0FFE and 0x0FFF in another, so a caller must pick the block that fits the record's group.
    /// </summary>
    public class VCardDefines
    {
        //-------------------------------------------------------------------
        // Sensor-Group
        //-------------------------------------------------------------------
        /* LIB_SENSOR_GROUP_UNDEFINED
         */
        public const UInt16 LIB_SENSOR_GROUP_UNDEFINED = 0;

        /* LIB_SENSOR_GROUP_ANALOG
         */
        public const UInt16 LIB_SENSOR_GROUP_ANALOG = 0x81;

        /* LIB_SENSOR_GROUP_CALVINO
        */
        public const UInt16 LIB_SENSOR_GROUP_CALVINO = 0x82;

        /* LIB_SENSOR_GROUP_MEMOSENS
        */
        public const UInt16 LIB_SENSOR_GROUP_MEMOSENS = 0x83;

        /* LIB_SENSOR_GROUP_HAMILTON
        */
        public const UInt16 LIB_SENSOR_GROUP_HAMILTON = 0x84;
        
        /* LIB_SENSOR_GROUP_WTW
        */
        public const UInt16 LIB_SENSOR_GROUP_WTW = 0x85;

        /* LIB_SENSOR_GROUP_ISM
        */
        public const UInt16 LIB_SENSOR_GROUP_ISM = 0x86;


        //-------------------------------------------------------------------
        // SensorType
        //-------------------------------------------------------------------
        // --- --- --- Analog --- --- ---
        /* ANA_SENSORTYPE_PH
         */
        public const UInt16 ANA_SENSORTYPE_PH = 0x1001;

        /* ANA_SENSORTYPE_PH_PFAUDLER
         */
        public const UInt16 ANA_SENSORTYPE_PH_PFAUDLER = 0x1003;

        /* ANA_SENSORTYPE_OXY
        */
        public const UInt16 ANA_SENSORTYPE_OXY = 0x2001;

        /* ANA_SENSORTYPE_CC
        */
        public const UInt16 ANA_SENSORTYPE_CC = 0x3001;

        /* ANA_SENSORTYPE_TC
        */
        public const UInt16 ANA_SENSORTYPE_TC = 0x4001;

        /* ANA_SENSORTYPE_CL
        */
        public const UInt16 ANA_SENSORTYPE_CL = 0x5001;


        // --- --- --- Calvino --- --- ---
        /* KI_SENSORTYPE_NOT_AVAILABLE
         */
        public const UInt16 KI_SENSORTYPE_NOT_AVAILABLE = 0x00;

        /* KI_SENSORTYPE_UNKNOWN
         */
        public const UInt16 KI_SENSORTYPE_UNKNOWN = 0xFF;

        /* KI_SENSORTYPE_PH
        */
        public const UInt16 KI_SENSORTYPE_PH = 0x11;

        /* KI_SENSORTYPE_OXY
        */
        public const UInt16 KI_SENSORTYPE_OXY = 0x12;

        /* KI_SENSORTYPE_CC
        */
        public const UInt16 KI_SENSORTYPE_CC = 0x13;

        /* KI_SENSORTYPE_TC
        */
        public const UInt16 KI_SENSORTYPE_TC = 0x14;

        /* KI_SENSORTYPE_2CC
        */
        public const UInt16 KI_SENSORTYPE_2CC = 0x15;

        /* KI_SENSORTYPE_TC_JUCON
         */
        public const UInt16 KI_SENSORTYPE_TC_JUCON = 0x16;

        // --- --- --- ISM --- --- ---
        /* KI_SENSORTYPE_ISM_PH
         */
        public const UInt16 KI_SENSORTYPE_ISM_PH = 0x20;

        /* KI_SENSORTYPE_ISM_OXY
         */
        public const UInt16 KI_SENSORTYPE_ISM_OXY = 0x21;

        // --- --- --- Memosens --- --- ---
        /* MS_SENSORTYPE_0X01
         */
        public const UInt16 MS_SENSORTYPE_0X01 = 0x01;

        /* MS_SENSORTYPE_0X07
         */
        public const UInt16 MS_SENSORTYPE_0X07 = 0x07;

        /* MS_SENSORTYPE_0X0A
         */
        public const UInt16 MS_SENSORTYPE_0X0A = 0x0A;

        /* MS_SENSORTYPE_0X0B
         */
        public const UInt16 MS_SENSORTYPE_0X0B = 0x0B;

        /* MS_SENSORTYPE_0X0C
         */
        public const UInt16 MS_SENSORTYPE_0X0C = 0x0C;

        /* MS_SENSORTYPE_0X0E
         */
        public const UInt16 MS_SENSORTYPE_0X0E = 0x0E;

        /* MS_SENSORTYPE_0X09
         */
        public const UInt16 MS_SENSORTYPE_0X09 = 0x09;

        /* MS_SENSORTYPE_PH
        */
        public const UInt16 MS_SENSORTYPE_PH = 0xA900;

        /* MS_SENSORTYPE_ISF
        */
        public const UInt16 MS_SENSORTYPE_ISF = 0xA901;

        /* MS_SENSORTYPE_OXY
        */
        public const UInt16 MS_SENSORTYPE_OXY = 0xA902;

        /* MS_SENSORTYPE_CC
        */
        public const UInt16 MS_SENSORTYPE_CC = 0xA903;

        /* MS_SENSORTYPE_ORP
        */
        public const UInt16 MS_SENSORTYPE_ORP = 0xA904;

        /* MS_SENSORTYPE_CL
        */
        public const UInt16 MS_SENSORTYPE_CL = 0xA905;

        /* MS_SENSORTYPE_PRODUCTION
        */
        public const UInt16 MS_SENSORTYPE_PRODUCTION = 0x88; //nur für Produktionszwecke

        // common
        /* MS_SENSORTYPE_UNKNOWN
        */
        public const UInt16 MS_SENSORTYPE_UNKNOWN = 0x0FFE;

        /* MS_SENSORTYPE_NOT_AVAILABLE
        */
        public const UInt16 MS_SENSORTYPE_NOT_AVAILABLE = 0x0FFF;


        // --- --- --- ISM --- --- ---
        /* ISM_SENSORTYPE_PH
         */
        public const UInt16 ISM_SENSORTYPE_PH = 0x1101;

        /* ISM_SENSORTYPE_OXY
         */
        public const UInt16 ISM_SENSORTYPE_OXY = 0x2101;

        //-------------------------------------------------------------------
        // MeasuringClass
        //-------------------------------------------------------------------
        /* LIB_MEASURING_CLASS_UNDEFINED
         */
        public const UInt16 LIB_MEASURING_CLASS_UNDEFINED = 0x0000;

        /* LIB_MEASURING_CLASS_PH
         */
        public const UInt16 LIB_MEASURING_CLASS_PH = 0x0101;

        /* LIB_MEASURING_CLASS_OXY
        */
        public const UInt16 LIB_MEASURING_CLASS_OXY = 0x0201;

        /* LIB_MEASURING_CLASS_CC
        */
        public const UInt16 LIB_MEASURING_CLASS_CC = 0x0301;

        /* LIB_MEASURING_CLASS_TC
        */
        public const UInt16 LIB_MEASURING_CLASS_TC = 0x0401;

        /* LIB_MEASURING_CLASS_ORP
        */
        public const UInt16 LIB_MEASURING_CLASS_ORP = 0x0501;

        /* LIB_MEASURING_CLASS_CL
        */
        public const UInt16 LIB_MEASURING_CLASS_CL = 0x0601;

        /* LIB_MEASURING_CLASS_CO2
        */
        public const UInt16 LIB_MEASURING_CLASS_CO2 = 0x0701;

        //-------------------------------------------------------------------
        // SensorSubType
        //-------------------------------------------------------------------
        // --- --- --- ph --- --- ---
        /* PH_SENSOR_UNDEFINED
         */
        public const UInt16 PH_SENSOR_UNDEFINED = 0x00;

        /* STANDARD
        */
        public const UInt16 PH_SENSOR_STANDARD = 0x01;

        /* ISFET
        */
        public const UInt16 PH_SENSOR_ISFET = 0x02;

        /* PFAUDLER_STANDARD
        */
        public const UInt16 PH_SENSOR_PFAUDLER_STANDARD = 0x03;

        /* PFAUDLER_DIFFERENZ
        */
        public const UInt16 PH_SENSOR_PFAUDLER_DIFFERENZ = 0x04;

        /* PFAUDLER_GLAS_EL_DIFF
        */
        public const UInt16 PH_SENSOR_PFAUDLER_GLAS_EL_DIFF = 0x05;

        /* PFAUDLER_MEMOSENS
        */
        public const UInt16 PH_SENSOR_PFAUDLER_MEMOSENS = 0x06;

        // --- --- --- oxy --- --- ---
        /* OX_SENSOR_UNDEFINED
         */
        public const UInt16 OX_SENSOR_UNDEFINED = 0x00;

        /* OX_SENSOR_STANDARD
        */
        public const UInt16 OX_SENSOR_STANDARD = 0x01;

        /* OX_SENSOR_TRACES_01
        */
        public const UInt16 OX_SENSOR_TRACES_01 = 0x02;

        /* OX_SENSOR_TRACES_001
        */
        public const UInt16 OX_SENSOR_TRACES_001 = 0x03;

        /* OX_SENSOR_OTHER
        */
        public const UInt16 OX_SENSOR_OTHER = 0x04;

        /* OX_SENSOR_LDO
         */
        public const UInt16 OX_SENSOR_LDO = 0x05;

        /* OX_SENSOR_FDO
         */
        public const UInt16 OX_SENSOR_FDO = 0x06;

        // --- --- --- cc --- --- ---
        /* CC_SENSOR_UNDEFINED
         */
        public const UInt16 CC_SENSOR_UNDEFINED = 0x00;

        /* CC_SENSOR_STANDARD
        */
        public const UInt16 CC_SENSOR_STANDARD = 0x01;

        // --- --- --- tc --- --- ---
        /* TC_SENSOR_UNDEFINED
         */
        public const UInt16 TC_SENSOR_UNDEFINED = 0x00;

        /* TC_SENSOR_STANDARD
        */
        public const UInt16 TC_SENSOR_STANDARD = 0x01;

        // --- --- --- orp --- --- ---
        /* ORP_SENSOR_UNDEFINED
         */
        public const UInt16 ORP_SENSOR_UNDEFINED = 0x00;

        /* ORP_SENSOR_STANDARD
        */
        public const UInt16 ORP_SENSOR_STANDARD = 0x01;

        // --- --- --- cl --- --- ---
        /* CL_SENSOR_UNDEFINED
         */
        public const UInt16 CL_SENSOR_UNDEFINED = 0x00;

        /* CL_SENSOR_STANDARD
        */
        public const UInt16 CL_SENSOR_STANDARD = 0x01;

        // --- --- --- co2 --- --- ---
        /* CO2_SENSOR_UNDEFINED
         */
        public const UInt16 CO2_SENSOR_UNDEFINED = 0x00;

        /* CO2_SENSOR_STANDARD
        */
        public const UInt16 CO2_SENSOR_STANDARD = 0x01;

        //-------------------------------------------------------------------
        // CalculusMeasuringClass: byte SensGrp, byte MessGrp
        //-------------------------------------------------------------------
        /* LIB_CALCULUS_MEASURING_CLASS_UNDEFINED
         */
        public const byte LIB_CALCULUS_MEASURING_CLASS_UNDEFINED = 0x00;

        /* LIB_CALCULUS_MEASURING_CLASS_PH_PH
         */
        public const byte LIB_CALCULUS_MEASURING_CLASS_PH_PH = 0x41; //'A'

        /* LIB_CALCULUS_MEASURING_CLASS_OXY_OXY
        */
        public const byte LIB_CALCULUS_MEASURING_CLASS_OXY_OXY = 0x42;

        /* LIB_CALCULUS_MEASURING_CLASS_CC_CC
        */
        public const byte LIB_CALCULUS_MEASURING_CLASS_CC_CC = 0x43;

        //-------------------------------------------------------------------
        // CybezoGroup
        //-------------------------------------------------------------------
        /* LIB_CYBEZO_GROUP_UNDEFINED
         */
        public const UInt16 LIB_CYBEZO_GROUP_UNDEFINED = 0x0000;

        /* LIB_CYBEZO_GROUP_CYBEZO
         */
        public const UInt16 LIB_CYBEZO_GROUP_CYBEZO = 0x1001;

        /* LIB_CYBEZO_GROUP_UNICLEAN
         */
        public const UInt16 LIB_CYBEZO_GROUP_UNICLEAN = 0x1002;

        //-------------------------------------------------------------------
        // Hersteller
        //-------------------------------------------------------------------
        public const byte HER_CALVINO = 0;
        /// <summary>
        /// Continues the byte-sized manufacturer codes, which start at 0 on the line above and run
        /// without gaps up to 9.
        /// </summary>
        public const byte HER_METTLER_TOLEDO = 1;
        public const byte HER_BUERKERT = 2;
        public const byte HER_THERMO = 3;
        public const byte HER_HAMILTON = 4;
        public const byte HER_SCHOTT = 5;
        public const byte HER_ENDESS_HAUSER = 6;
        public const byte HER_SARTORIUS = 7;
        public const byte HER_HACH = 8;
        public const byte HER_DRTHIEDIG = 9;
        /// <summary>
        /// The three special manufacturer codes sit at 253-255, the top of the byte range, leaving
        /// 10-252 unassigned between them and the numbered codes. 255 is the value a byte holds
        /// when all its bits are set.
        /// </summary>
        public const byte HER_UNKNOWN = 253;
        /// <summary>
        /// Unknown, not available and undefined are three distinct codes, so a test against one of
        /// them does not match the other two.
        /// </summary>
        public const byte HER_NOT_AVAILABLE = 254;
        public const byte HER_UNDEF = 255;

        //-------------------------------------------------------------------
        // Sts-Info
        //-------------------------------------------------------------------
        /* Idendifikationen
        */
        public const UInt16 STS_MODULE_ID_UNDEFINED = 0xFFFF; //Nicht initialisiert
        /// <summary>
        /// Sits just below STS_MODULE_ID_UNDEFINED (0xFFFF). A newly built VCard has all bytes
        /// zero, so StsModuleId reads 0, which equals neither marker, until a caller writes one
        /// explicitly.
        /// </summary>
        public const UInt16 STS_MODULE_ID_UNKNOWN = 0xFFFE; //Ungültiger/unsupporteder Wert
        /// <summary>
        /// STS module ids form three separate ranges, all read from VCard bytes 0-1 through
        /// StsModuleId: the base ids 0x0010-0x0012 here, the MK ids 0x0020-0x0025 and the MOD ids
        /// 0x0030-0x0031. Because those bytes are shared with SensorGroup, CalculusNumber,
        /// CybezoGroup and ModuleID, matching one of these ids does not by itself show which layout
        /// the record uses.
        /// </summary>
        public const UInt16 STS_MODULE_ID_BASE_IF4000 = 0x0010;
        public const UInt16 STS_MODULE_ID_BASE_PNET = 0x0011;
        public const UInt16 STS_MODULE_ID_BASE_ENET = 0x0012;
        public const UInt16 STS_MODULE_ID_MOD_PNET = 0x0030;
        public const UInt16 STS_MODULE_ID_MOD_ENET = 0x0031;

        /// <summary>
        /// The MK ids are a run of six consecutive values, 0x0020 to 0x0025, between the base range
        /// and the MOD range, so none of the three ranges overlap.
        /// </summary>
        public const UInt16 STS_MODULE_ID_MK_PH = 0x0020;
        public const UInt16 STS_MODULE_ID_MK_OXY = 0x0021;
        public const UInt16 STS_MODULE_ID_MK_CC = 0x0022;
        public const UInt16 STS_MODULE_ID_MK_CC_DOUBLE = 0x0023;
        public const UInt16 STS_MODULE_ID_MK_TC = 0x0024;
        public const UInt16 STS_MODULE_ID_MK_DIGITAL = 0x0025;

        //Sensor-Kreis
        public const UInt16 SENSOR_KREIS_NONE = 0xFFFF; //für messing
        /// <summary>
        /// These are two-byte values matching the width of StsModuleSensorKreis, VCard bytes 2-3.
        /// SENSOR_KREIS_NONE on the line above is 0xFFFF, so a new all-zero VCard reads 0 in that
        /// field, which is neither none nor circuit 1 or 2 until a value is written.
        /// </summary>
        public const UInt16 SENSOR_KREIS_1 = 1;
        public const UInt16 SENSOR_KREIS_2 = 2;
    }
}
