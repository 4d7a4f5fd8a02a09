/*
 * Converts measured values into one logger unit for each kind of measurement, so that values of
 * the same kind share a unit in the log. StandardLoggerUnit picks the target unit from the
 * measurement name, and for temperature and conductance it follows DeviceModel's settings.
 * Convert(meas, toUnit) handles °C/°F and µS/m itself and sends everything else to Convert(meas).
 * Convert(meas) strips "I-" and "II-" from the name and scales conductivity and oxygen values to a
 * base unit. It returns NaN when a value's unit is not one it knows.
 */
using System;
using Landezo.Models;
using Landezo.Types;

namespace Landezo.Utils
{
    /// <summary>
    /// All members are static and keep no state; the only outside state read is
    /// DeviceModel.Instance in StandardLoggerUnit. In Convert(meas, toUnit), 25 °C asked for in °F
    /// gives 25 * 9 / 5 + 32 = 77.
    /// </summary>
    class UnitToStandardLoggerUnitConverter
    {
        // special conversions
        public static double Convert(MeasValue meas, MeasValueTypes.UnitCodes toUnit)
        {
            // °F <-> °C
            if (toUnit == MeasValueTypes.UnitCodes.LIA_UNIT_DEG_F && meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C)
                return Celsius2Fahrenheit(meas);
            // The temperature branches fire only when the source and target units differ. A
            // temperature already in the target unit falls through to Convert(meas), which returns
            // it unchanged because temperature names are not in its switch.
            if (toUnit == MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C && meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_DEG_F)
                return Fahrenheit2Celsius(meas);

            // µS/m <-> µS/cm
            if (toUnit == MeasValueTypes.UnitCodes.LIA_UNIT_USM)
                return Convert(meas) * 100;

            // Any other target ignores toUnit and gets the standard unit. The µS/m branch above
            // scales that µS/cm result by 100, so 2 mS/cm becomes 2000 µS/cm and then 200000 µS/m.
            return Convert(meas);
        }
            
        public static double Celsius2Fahrenheit(double celsius)
        {
            // For example 100 °C becomes 100 * 9 / 5 + 32 = 212 °F.
            return celsius * 9 / 5 + 32;
        }

        /// <summary>
        /// Reads only meas.Value and never checks meas.Unit, so the caller must already know the
        /// value is in °C.
        /// </summary>
        public static double Celsius2Fahrenheit(MeasValue meas)
        {
            return Celsius2Fahrenheit(meas.Value);
        }

        public static double Fahrenheit2Celsius(double fahrenheit)
        {
            // For example 212 °F becomes (212 - 32) * 5 / 9 = 100 °C.
            return (fahrenheit - 32) * 5 / 9;
        }

        /// <summary>
        /// Like the Celsius overload, this never checks meas.Unit; the value is taken to be in °F.
        /// </summary>
        public static double Fahrenheit2Celsius(MeasValue meas)
        {
            return Fahrenheit2Celsius(meas.Value);
        }

        // standard conversions
        public static double Convert(MeasValue meas)
        {
            // meas.Name must not be null, since string.Replace on it would throw.
            string name = meas.Name;
            // "II-" is removed before "I-". In the reverse order, "II-" would leave a stray "I".
            name = name.Replace("II-", "");
            // Replace removes the text wherever it occurs, not just at the start, so "I-CondPsi"
            // and "II-CondPsi" both become "CondPsi".
            name = name.Replace("I-", "");

            // Only these five names are scaled. Every other name returns meas.Value as it is,
            // whatever unit it carries.
            switch (name)
            {
                // conductivity
                case "CondPsi":
                    return GetPsi(meas);
                case "CondConductance":
                    return GetCond(meas);
                case "CondConductanceTk":
                    return GetCond(meas);

                // oxygen
                case "OxyConcentration":
                    return GetOxyConcentration(meas);
                case "OxyConcentrationGas":
                    return GetOxyConcentrationGas(meas);
            }

            // standard unit
            return meas.Value;
        }

        private static double GetPsi(MeasValue meas)
        {
            // Resistivity is brought to MΩ·cm. 1 Ω·m is 100 Ω·cm, which is 0.0001 MΩ·cm, so 5000
            // Ω·m becomes 0.5 MΩ·cm.
            if (meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_MOHM_CM)
                return meas.Value;
            if (meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_OHM_M)
                return meas.Value / 10000.0;

            // landezo 0 = 0 MOHM_CM
            return Double.NaN;
        }

        private static double GetCond(MeasValue meas)
        {
                // Conductance is brought to µS/cm, and a unit not listed gives NaN instead of a
                // raw number in the wrong unit.
                if (meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_US_CM)
                return meas.Value;
            if (meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_MS_CM)
                return meas.Value * 1000.0;
            // 1 S/m is 0.01 S/cm, which is 10000 µS/cm, so 0.5 S/m becomes 5000 µS/cm.
            if (meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_SM)
                return meas.Value * 10000;
            // 1 mS/m is 0.01 mS/cm, which is 10 µS/cm, so 3 mS/m becomes 30 µS/cm.
            if (meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_MSM)
                return meas.Value * 10;
            // This is the reverse of the µS/m case in Convert, so 500 µS/m becomes 5 µS/cm.
            if (meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_USM)
                return meas.Value / 100.0;

            // landezo 0 = 0 US_CM
            return Double.NaN;
        }

        private static double GetOxyConcentration(MeasValue meas)
        {
            // The target is µg/l; 7.5 mg/l becomes 7500 µg/l.
            if (meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_UG_L)
                return meas.Value;
            if (meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_MG_L)
                return meas.Value * 1000;
            // For oxygen in water, ppm is treated like mg/l, so 1 ppm becomes 1000 µg/l.
            if (meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_PPM)
                return meas.Value * 1000;

            // landezo 0 = 0 UG_L
            return Double.NaN;
        }

        private static double GetOxyConcentrationGas(MeasValue meas)
        {
            // % and %vol both pass through unchanged as the standard percent.
            if (meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_PERCENT)
                return meas.Value;
            if (meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_PERCENT_VOL)
                return meas.Value;
            // 10,000 ppm equals 1 %, so 2000 ppm becomes 0.2 %.
            if (meas.Unit == MeasValueTypes.UnitCodes.LIA_UNIT_PPM)
                return meas.Value / 10000;

            // landezo 0 = 0 PERCENT
            return Double.NaN;
        }


        // Gets the standard logger unit (as enabled in settings) for a measure value
        public static MeasValueTypes.UnitCodes StandardLoggerUnit(MeasValue meas)
        {
            // Matches meas.Name exactly as given, without removing "I-" or "II-".
            switch (meas.Name)
            {
                // temperature
                case "TemperatureCelsius":
                case "TemperatureFahrenheit":
                    // Both temperature names resolve from the same device setting, so the target
                    // unit does not depend on which name the value carries.
                    return DeviceModel.Instance.IsTemperatureUnitCelsius ? MeasValueTypes.UnitCodes.LIA_UNIT_DEG_C : MeasValueTypes.UnitCodes.LIA_UNIT_DEG_F;

                // conductivity
                case "CondConductance":
                case "CondConductanceTk":
                    // A µS/m target sends the value through the ×100 branch of Convert(meas,
                    // toUnit).
                    return DeviceModel.Instance.IsConductanceCm ? MeasValueTypes.UnitCodes.LIA_UNIT_US_CM : MeasValueTypes.UnitCodes.LIA_UNIT_USM;
                case "CondPsi":
                    // Always MΩ·cm, which is the unit GetPsi produces.
                    return MeasValueTypes.UnitCodes.LIA_UNIT_MOHM_CM; 
                case "CondSalinity":
                    return MeasValueTypes.UnitCodes.LIA_UNIT_G_KG; // no other setting available
                case "CondTds":
                    return MeasValueTypes.UnitCodes.LIA_UNIT_MG_L; // tds in mg/l
                case "CondConcentration":
                    return MeasValueTypes.UnitCodes.LIA_UNIT_GEW_PROZ; // no other setting available
                case "PhPh":
                    return MeasValueTypes.UnitCodes.LIA_UNIT_PH;
                case "PhRh":
                    return MeasValueTypes.UnitCodes.LIA_UNIT_RH;
                case "PhVoltage":
                    return MeasValueTypes.UnitCodes.LIA_UNIT_MV;
                case "OrpVoltage":
                    return MeasValueTypes.UnitCodes.LIA_UNIT_MV;

                // oxygen
                case "OxyPartialPressure":
                    return MeasValueTypes.UnitCodes.LIA_UNIT_MBAR;
                case "OxySaturation":
                    return MeasValueTypes.UnitCodes.LIA_UNIT_PERCENT_AIR;
                case "OxyConcentration":
                    // µg/l and %, the units that GetOxyConcentration and GetOxyConcentrationGas
                    // produce.
                    return MeasValueTypes.UnitCodes.LIA_UNIT_UG_L;
                case "OxyConcentrationGas":
                    return MeasValueTypes.UnitCodes.LIA_UNIT_PERCENT;
                case "OxyAirPressure":
                    return MeasValueTypes.UnitCodes.LIA_UNIT_MBAR;

                default:
                    // For any other name, Convert(meas, NOTHING) then comes down to Convert(meas).
                    return MeasValueTypes.UnitCodes.NOTHING;
            }
        }
    }

}
