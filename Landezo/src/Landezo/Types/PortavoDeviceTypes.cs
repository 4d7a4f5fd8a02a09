namespace Landezo.Types
{
    /// <summary>
    /// Codes of the Portavo meters (907/904). The code names no numbers beyond these: logger types
    /// 1, 33 and 65 (temperature only, no difference logging; a "_1"/"_2" variant is the base code
    /// + 32/+ 64) and 65535 = all types; the other numbers follow that scheme in the order below.
    /// </summary>
    public static class PortavoDeviceTypes
    {
        /// <summary>Sensor state face, the device field "Smiley" (bit 1 neutral, bit 2 bad as in the logger flags).</summary>
        public enum SensoFace
        {
            Good = 0,
            Neutral = 1,
            Bad = 2,
            Unknown = 3,
            Off = 4
        }

        public enum LoggerTypes
        {
            TP__TemperatureCelsius = 1,
            PH__Ph_Voltage_TemperatureCelsius = 2,
            PH__Ph_Voltage_TemperatureCelsius_1 = 34,
            PH__Ph_Voltage_TemperatureCelsius_2 = 66,
            ORP__Na_Voltage_TemperatureCelsius_2 = 67,
            OXY__Concentration_PartialPressure_TemperatureCelsius = 4,
            OXY__Concentration_PartialPressure_TemperatureCelsius_1 = 36,
            OXY__Saturation_PartialPressure_TemperatureCelsius = 5,
            OXY__Saturation_PartialPressure_TemperatureCelsius_2 = 69,
            OXY__PartialPressure_ConcentrationGas_TemperatureCelsius = 6,
            COND__Conductance_Salinity_TemperatureCelsius = 7,
            COND__Conductance_Salinity_TemperatureCelsius_1 = 39,
            COND__Conductance_Salinity_TemperatureCelsius_2 = 71,
            COND__Conductance_Tds_TemperatureCelsius = 8,
            COND__Conductance_Tds_TemperatureCelsius_1 = 40,
            COND__Conductance_ConductanceTk_TemperatureCelsius = 9,
            COND__ConductanceTk_Conductance_TemperatureCelsius = 10,
            COND__ConductanceTk_Conductance_TemperatureCelsius_1 = 42,
            COND__Conductance_Concentration_TemperatureCelsius = 11,
            COND__Conductance_Concentration_TemperatureCelsius_1 = 43,
            COND__Conductance_Psi_TemperatureCelsius = 12,
            COND__Conductance_Psi_TemperatureCelsius_1 = 44,
            OXY__Saturation_AirPressure_TemperatureCelsius = 13,
            OXY__ConcGas_PartialPressure_TemperatureCelsius = 14,
            PH__Rh_Ph_TemperatureCelsius = 15,
            PH__Ph_Rh_TemperatureCelsius = 16,
            PH__904_Ph_Rh_TemperatureCelsius = 17,
            PH__Orp_Rh_TemperatureCelsius = 18,
            PH__Ph_Orp_TemperatureCelsius = 19,
            PH__Orp_Ph_TemperatureCelsius = 20
        }

        /// <summary>The device field "Mode" of OperatingMode, grouped as PortavoMeasurementDevice.Update reads it.</summary>
        public enum OperatingModes
        {
            Ph = 0,
            Cond = 1,
            Off = 2,
            Oxy = 3,
            Ph4 = 4,
            Ph5 = 5,
            Oxy6 = 6,
            Cond7 = 7,
            Orp = 8,
            Temperature = 9,
            Cond10 = 10,
            PhOrp = 11,
            Ph12 = 12,
            Cond13 = 13
        }
    }
}
