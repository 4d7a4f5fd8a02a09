namespace Landezo.Types
{
    /// <summary>
    /// Unit and status codes of a measured value: UnitCodes is the device field "Unit" (the names
    /// are translation keys), StatusCodes byte 0 of the field "Status". TemperatureCelsius,
    /// TemperatureFahrenheit and ConductanceUsCm are the codes UnitConverter takes as parameter
    /// ("1002,1001" = Fahrenheit to Celsius).
    /// </summary>
    public static class MeasValueTypes
    {
        public enum UnitCodes
        {
            NOTHING = 0,
            LIA_UNIT_DEG_C,
            LIA_UNIT_DEG_F,
            LIA_UNIT_US_CM,
            LIA_UNIT_USM,
            LIA_UNIT_MS_CM,
            LIA_UNIT_SM,
            LIA_UNIT_MSM,
            LIA_UNIT_MG_L,
            LIA_UNIT_UG_L,
            LIA_UNIT_MV,
            LIA_UNIT_MBAR,
            LIA_UNIT_PH,
            LIA_UNIT_RH,
            LIA_UNIT_PERCENT,
            LIA_UNIT_PERCENT_AIR,
            LIA_UNIT_PERCENT_VOL,
            LIA_UNIT_G_KG,
            LIA_UNIT_PPM,
            LIA_UNIT_PPB,
            LIA_UNIT_OHM_M,
            LIA_UNIT_MOHM_CM,
            LIA_UNIT_GEW_PROZ,

            TemperatureCelsius = 1001,
            TemperatureFahrenheit = 1002,
            ConductanceUsCm = 1003
        }

        public enum StatusCodes
        {
            MWSTATUS_OK = 0,
            MWSTATUS_OK_CONST = 1,
            MWSTATUS_BAD = 2
        }
    }
}
