/*
 * Holds unit conversion routines for device parameter values as public static ConverterFunc
 * fields, which ConverterFromFunctionName finds by field name through reflection. Each routine
 * branches on config.Direction: FORWARD turns the stored value into the display unit and sets
 * UnitDefineString, BACKWARD reverses the value change, and the range routines also answer
 * GET_UNIT_SCALE by filling UnitEnumStrings with the selectable units. Unit choice comes from
 * numeric selections in ConverterConfig or, for the range routines, from TargetUnitDefineString or
 * the size of the value. Private float helpers carry the arithmetic shared by several routines.
 */
using System;
using System.Windows;

using Landezo.Models;

namespace ParamConverter
{
  // ====================================================================
  /// <summary>
  /// Static collection of converter functions which handle measuring unit values of device parameters. 
  /// </summary>
  // ====================================================================
  public static class ParamUnitConverter
  {
    /// ++++ STATIC STUFF ++++


    // ====================================================================
    /// <summary>
    /// Temperature convert to gain target units
    /// </summary>
    /// <param name="celsius">Physical unit in Celsius</param>
    /// <returns>Physical unit in Fahrenheit</returns>
    // ====================================================================
    private static float FahrenheitFromCelsius(float celsius)
    {
      // 100 °C gives 100 × 1.8 + 32 = 212 °F; 0 °C gives 32 °F.
      return (celsius * 1.8F) + 32.0F;
    }

    // ====================================================================
    /// <summary>
    /// Temperature convert back to physical units
    /// </summary>
    /// <param name="fahrenheit">Physical unit in Fahrenheit</param>
    /// <returns>Pysical unit in Celsius</returns>
    // ====================================================================
    private static float CelsiusFromFahrenheit(float fahrenheit)
    {
      // 0.5555555 approximates 5/9, so 212 °F gives 180 × 0.5555555 ≈ 99.99999 °C rather than
      // exactly 100.
      return (fahrenheit - 32.0F) * 0.5555555F;
    }


    // ====================================================================
    /// <summary>
    /// Temperature difference convert to gain target units
    /// </summary>
    /// <param name="celsius">Physical unit in Celsius</param>
    /// <returns>Physical unit in Fahrenheit</returns>
    // ====================================================================
    private static float DiffFahrenheitFromCelsius(float celsius)
    {
      // A difference has no offset: a 10 °C rise is an 18 °F rise.
      return celsius * 1.8F;
    }

    // ====================================================================
    /// <summary>
    /// Temperature difference convert back to physical units
    /// </summary>
    /// <param name="fahrenheit">Physical unit in Fahrenheit</param>
    /// <returns>Pysical unit in Celsius</returns>
    // ====================================================================
    private static float DiffCelsiusFromFahrenheit(float fahrenheit)
    {
      // Exact inverse of the scaling above: 18 °F difference / 1.8 = 10 °C.
      return fahrenheit / 1.8F;
    }


    // ====================================================================
    /// <summary>
    /// KPa unit convert to gain target units
    /// </summary>
    /// <param name="mbar">Physical unit in mBar</param>
    /// <returns>Physical unit in KPa</returns>
    // ====================================================================
    private static float KpaFromMbar(float mbar)
    {
      // 1 kPa is 10 mbar, so 1013.25 mbar gives 101.325 kPa.
      return mbar * 0.1F;
    }

    // ====================================================================
    /// <summary>
    /// KPa unit convert back to physical units
    /// </summary>
    /// <param name="kpa">Physical unit in KPa</param>
    /// <returns>Pysical unit in mBar</returns>
    // ====================================================================
    private static float MbarFromKpa(float kpa)
    {
      return kpa * 10.0F;
    }


    // ====================================================================
    /// <summary>
    /// PSI unit convert to gain target units
    /// </summary>
    /// <param name="mbar">Physical unit in mBar</param>
    /// <returns>Physical unit in PSI</returns>
    // ====================================================================
    private static float PsiFromMbar(float mbar)
    {
      // 68.9476 mbar make one psi, so 1013.25 mbar gives about 14.696 psi.
      return mbar / 68.9476F;
    }


    // ====================================================================
    /// <summary>
    /// PSI unit convert back to physical units
    /// </summary>
    /// <param name="psi">Physical unit in PSI</param>
    /// <returns>Pysical unit in milli Bar</returns>
    // ====================================================================
    private static float MbarFromPsi(float psi)
    {
      // Inverse of PsiFromMbar: 1 psi gives 68.9476 mbar.
      return psi * 68.9476F;
    }


    
   
    // ====================================================================
    /// <summary>
    /// Round up Single values to integer
    /// </summary>
    /// <param name="fValue">Single value</param>
    /// <returns>Integer</returns>
    // ====================================================================
    private static int RoundFloat(float fValue)
    {
      // Out-of-range values clamp to the int limits, because a cast from a float outside int's
      // range has no usable result.
      if (fValue > Int32.MaxValue - 0.5)
        return Int32.MaxValue;
      if (fValue < Int32.MinValue + 0.5)
        return Int32.MinValue;
      // Rounds half away from zero: 2.5 gives 3 and -2.5 gives -3, because the cast truncates
      // toward zero after the ±0.5 shift.
      if (fValue < 0.0)
        return (int)(fValue - 0.5);
      return (int)(fValue + 0.5);
    }

    // ====================================================================
    /// <summary>
    /// Look up function pointer of converter by string
    /// </summary>
    /// <param name="converterName">String of the function name. Including "cnv_" or "cnv_range_"</param>
    /// <returns>Function pointer object</returns>
    // ====================================================================
    public static ConverterFunc ConverterFromFunctionName(String converterName) 
    {
      // GetField with default binding finds only public fields, so the private helper methods can
      // never be returned; the name must match a field exactly, such as "cnv_bConvPressure".
      var converterField = typeof(ParamUnitConverter).GetField(converterName);
      if(null == converterField)
        throw new Exception("Kein Converter '" + converterName + "' gefunden in ParamUnitConverter");
      // The fields are static, so no instance is passed to GetValue.
      return (ConverterFunc)converterField.GetValue(null);
    }




    

    #region Converter

    // --------------------------------------------------------------------
    /// <summary>
    /// Convert instances
    /// </summary>
    /// 
    // --------------------------------------------------------------------
    

    public readonly static ConverterFunc cnv_bConvI16Tk = (ConverterData data, ConverterConfig config) =>
     {
       // Converters share one pattern: they change data in place and return true when a direction
       // was handled, or false for any other direction.
       switch (config.Direction)
       {
         // ----------------------------------------------
         case ConverterDirection.FORWARD:
           // The stored value is in hundredths, so 2550 gives 25.5 percent; BACKWARD multiplies by
           // 100 again.
           data.Value = data.Value / 100;
           data.UnitDefineString = "LIB_UNIT_PERCENT";
           return true;
         case ConverterDirection.BACKWARD:
           data.Value = data.Value * 100;
           data.UnitDefineString = "LIB_UNIT_PERCENT";
           return true;
       }
       return false;
     };

    public readonly static ConverterFunc cnv_bConvI16Ph = (ConverterData data, ConverterConfig config) =>
     {
       switch (config.Direction)
       {
         // ----------------------------------------------
         case ConverterDirection.FORWARD:
           // Thousandths of a pH unit: 7020 gives 7.02.
           data.Value = data.Value / 1000;
           data.UnitDefineString = "LIB_UNIT_PH";
           return true;
         case ConverterDirection.BACKWARD:
           data.Value = data.Value * 1000;
           data.UnitDefineString = "LIB_UNIT_PH";
           return true;
       }
       return false;
     };

    public readonly static ConverterFunc cnv_bConvTemperature = (ConverterData data, ConverterConfig config) =>
      {
        switch (config.Direction)
        {
          // ----------------------------------------------
          case ConverterDirection.FORWARD:

            // Only selections 2 and 3 are handled; any other value throws instead of returning
            // false.
            switch (config.SelectedTemperature)
            {
              case 2:
                // ConvTemperatureCelsius
                data.UnitDefineString = "LIB_UNIT_DEG_C";
                return true;
              // With config.isDelta the value is a difference and gets no 32 offset, so 25 °C
              // becomes 77 °F but a 25 °C difference becomes 45 °F.
              case 3:
                // ConvTemperatureFahrenheit
                data.Value = config.isDelta
                  ? DiffFahrenheitFromCelsius(data.Value)
                  : FahrenheitFromCelsius(data.Value);
                data.UnitDefineString = "LIB_UNIT_DEG_F";
                return true;
              default:
                throw new Exception(String.Format("Unbekannter Temperatur-Enum ({0})", config.SelectedTemperature));
            }

          // ----------------------------------------------
          case ConverterDirection.BACKWARD:
            switch (config.SelectedTemperature)
            {
              case 2:
                // ConvTemperatureCelsius
                data.UnitDefineString = "LIB_UNIT_DEG_C";
                // No value change is needed for Celsius, and this branch reports false while the
                // FORWARD branch for the same selection reports true.
                return false;
              case 3:
                // ConvTemperatureFahrenheit
                data.Value = config.isDelta
                  ? DiffCelsiusFromFahrenheit(data.Value)
                  : CelsiusFromFahrenheit(data.Value);
                data.UnitDefineString = "LIB_UNIT_DEG_C";
                return true;
              default:
                throw new Exception(String.Format("Unbekannter Temperatur-Enum ({0})", config.SelectedTemperature));
            }
          default:
            break;
        }
        return false;
      };

    /// <summary>
    /// Same as cnv_bConvTemperature except that config.isDelta is ignored and the offset-free
    /// difference formulas are always used.
    /// </summary>
    public readonly static ConverterFunc cnv_bConvTemperatureDiff = (ConverterData data, ConverterConfig config) =>
    {
      switch (config.Direction)
      {
        // ----------------------------------------------
        case ConverterDirection.FORWARD:

          switch (config.SelectedTemperature)
          {
            case 2:
              // ConvTemperatureCelsius
              data.UnitDefineString = "LIB_UNIT_DEG_C";
              return true;
            case 3:
              // ConvTemperatureFahrenheit
              data.Value = DiffFahrenheitFromCelsius(data.Value);
              data.UnitDefineString = "LIB_UNIT_DEG_F";
              return true;
            default:
              throw new Exception(String.Format("Unbekannter Temperatur-Enum ({0})", config.SelectedTemperature));
          }

        // ----------------------------------------------
        case ConverterDirection.BACKWARD:
          switch (config.SelectedTemperature)
          {
            case 2:
              // ConvTemperatureCelsius
              data.UnitDefineString = "LIB_UNIT_DEG_C";
              return false;
            case 3:
              // ConvTemperatureFahrenheit
              data.Value = DiffCelsiusFromFahrenheit(data.Value);
              data.UnitDefineString = "LIB_UNIT_DEG_C";
              return true;
            default:
              throw new Exception(String.Format("Unbekannter Temperatur-Enum ({0})", config.SelectedTemperature));
          }
        default:
          break;
      }
      return false;
    };

    public readonly static ConverterFunc cnv_bConvPressure = (ConverterData data, ConverterConfig config) =>
    {
      switch (config.Direction)
      {
        // ----------------------------------------------
        case ConverterDirection.FORWARD:

          // Values are held in mbar; selection 2 only labels them, 3 and 4 rescale them.
          switch (config.SelectedPressure)
          {
            case 2:
              // ConvPressureMilliBar
              data.UnitDefineString = "LIB_UNIT_MBAR";
              return true;
            // 1013.25 mbar is shown as 101.325 kPa.
            case 3:
              // ConvPressureKiloPascal
              data.Value = KpaFromMbar(data.Value);
              data.UnitDefineString = "LIB_UNIT_KPA";
              return true;
            // 1013.25 mbar is shown as about 14.696 psi.
            case 4:
              // ConvPressurePsi 
              data.Value = PsiFromMbar(data.Value);
              data.UnitDefineString = "LIB_UNIT_PSI";
              return true;
            default:
              throw new Exception(String.Format("Unbekannter Pressure-Enum ({0})", config.SelectedPressure));
          }

        // ----------------------------------------------
        case ConverterDirection.BACKWARD:
          // Whatever was selected, BACKWARD always returns mbar and labels it so.
          switch (config.SelectedPressure)
          {
            case 2:
              // ConvPressureMilliBar
              data.UnitDefineString = "LIB_UNIT_MBAR";
              return true;
            case 3:
              // ConvPressureKiloPascal
              data.Value = MbarFromKpa(data.Value);
              data.UnitDefineString = "LIB_UNIT_MBAR";
              return true;
            case 4:
              // ConvPressurePsi
              data.Value = MbarFromPsi(data.Value);
              data.UnitDefineString = "LIB_UNIT_MBAR";
              return true;
            default:
              throw new Exception(String.Format("Unbekannter Pressure-Enum ({0})", config.SelectedPressure));
          }
        default:
          break;
      }
      return false;
    };

    /// <summary>
    /// 4700 Ω is shown as 4.7 kΩ; BACKWARD multiplies back and labels the value in Ω.
    /// </summary>
    public readonly static ConverterFunc cnv_bConvKOHm = (ConverterData data, ConverterConfig config) =>
      {
        switch (config.Direction)
        {
          // ----------------------------------------------
          case ConverterDirection.FORWARD:
            data.Value = data.Value / 1000;
            data.UnitDefineString = "LIB_UNIT_KOHM";
            return true;
          case ConverterDirection.BACKWARD:
            data.Value = data.Value * 1000;
            data.UnitDefineString = "LIB_UNIT_OHM";
            return true;
        }
        return false;
      };

    public readonly static ConverterFunc cnv_bConvMOHm = (ConverterData data, ConverterConfig config) =>
      {
        switch (config.Direction)
        {
          // ----------------------------------------------
          case ConverterDirection.FORWARD:
            // 2,500,000 Ω is shown as 2.5 MΩ.
            data.Value = data.Value / 1000000;
            data.UnitDefineString = "LIB_UNIT_MOHM";
            return true;
          case ConverterDirection.BACKWARD:
            data.Value = data.Value * 1000000;
            data.UnitDefineString = "LIB_UNIT_OHM";
            return true;
        }
        return false;
      };

    public readonly static ConverterFunc cnv_bConvPP = (ConverterData data, ConverterConfig config) =>
      {
        switch (config.Direction)
        {
          // ----------------------------------------------
          case ConverterDirection.FORWARD:
            // Selection 7 keeps mbar; 8 rescales the value. Any other selection throws.
            switch (config.SelectedPartialPressure)
            {
              case 7:
                data.UnitDefineString = "LIB_UNIT_MBAR";
                return true;
              case 8:
                // 1 mbar is 0.750062 mmHg, so 200 mbar is shown as about 150.01 mmHg.
                data.Value = data.Value * 0.750062F;
                data.UnitDefineString = "LIB_UNIT_MMHG";
                return true;
              default:
                throw new Exception(String.Format("Unbekannter PartialPressure-Enum ({0})",
                  config.SelectedPressure));
            }

          // ----------------------------------------------
          case ConverterDirection.BACKWARD:
            switch (config.SelectedPartialPressure)
            {
              case 7:
                data.UnitDefineString = "LIB_UNIT_MBAR";
                return true;
              case 8:
                // The NaN check leaves NaN as it is instead of passing it to RoundFloat; the
                // result is a whole mbar count, so 150.01 mmHg gives 200. UnitDefineString is not
                // set in this branch.
                if (!Single.IsNaN(data.Value))
                  data.Value = RoundFloat(data.Value / 0.750062F);
                return true;
              default:
                throw new Exception(String.Format("Unbekannter PartialPressure-Enum ({0})",
                  config.SelectedPressure));
            }
          default:
            break;
        }
        return false;
      };
 
    public readonly static ConverterFunc cnv_bConvOxyLConc = (ConverterData data, ConverterConfig config) =>
      {
        switch (config.Direction)
        {
          // ----------------------------------------------
          case ConverterDirection.FORWARD:
            // Only the label changes, with no rescaling; every direction other than FORWARD falls
            // through and returns false.
            switch (config.SelectedConcentration)
            {
              case 5:
                data.UnitDefineString = "LIB_UNIT_MG_L";
                return true;
              case 6:
                data.UnitDefineString = "LIB_UNIT_PPM";
                return true;
              default:
                throw new Exception(String.Format("Unbekannter OxyLConcentration-Enum ({0})",
                  config.SelectedPressure));
            }
        }
        return false;
      };

    public readonly static ConverterFunc cnv_bConvOxyGConc = (ConverterData data, ConverterConfig config) =>
      {
        switch (config.Direction)
        {
          // ----------------------------------------------

          case ConverterDirection.FORWARD:
            // FORWARD leaves data untouched and reports false.
            return false;
          case ConverterDirection.BACKWARD:
            data.UnitDefineString = "LIB_UNIT_PERCENT_VOL";
            if (data.UnitDefineString == "LIB_UNIT_PPM")
            {
              data.Value *= 0.0001F;
              return true;
            }
            else
              return false;
        }
        return false;
      };

    public readonly static ConverterFunc cnv_bConvPsi = (ConverterData data, ConverterConfig config) =>
      {
        switch (config.Direction)
        {
          // ----------------------------------------------
          case ConverterDirection.FORWARD:
            // The value is divided by one million and labelled LIB_UNIT_MOHM_X_CM; BACKWARD
            // multiplies it back and labels it LIB_UNIT_OHM_X_CM.
            data.Value = data.Value / 1000000;
            data.UnitDefineString = "LIB_UNIT_MOHM_X_CM";
            return true;
          case ConverterDirection.BACKWARD:
            data.Value = data.Value * 1000000;
            data.UnitDefineString = "LIB_UNIT_OHM_X_CM";
            return true;
        }
        return false;
      };

    public readonly static ConverterFunc cnv_bConvHours_1_10 = (ConverterData data, ConverterConfig config) =>
      {
        switch (config.Direction)
        {
          // ----------------------------------------------
          case ConverterDirection.FORWARD:
            // Stored in tenths of an hour: 125 gives 12.5 hours.
            data.Value = data.Value / 10;
            data.UnitDefineString = "LIB_UNIT_HOUR";
            return true;
          case ConverterDirection.BACKWARD:
            data.Value = data.Value * 10;
            data.UnitDefineString = "LIB_UNIT_HOUR";
            return true;
        }
        return false;
      };


       
    #endregion





    #region Range converter


    // --------------------------------------------------------------------
    /// <summary>
    /// Range converter
    /// </summary>
    /// 
    // --------------------------------------------------------------------



    public readonly static ConverterFunc cnv_bRangePressure = (ConverterData data, ConverterConfig config) =>
    {
      // Range handling for pressure is the same as the plain pressure conversion.
      return cnv_bConvPressure(data, config);
    };

    /// <summary>
    /// These range converters accept every call and leave data unchanged.
    /// </summary>
    public readonly static ConverterFunc cnv_bRangeOxySatAir = (ConverterData data, ConverterConfig config) => true;

    public readonly static ConverterFunc cnv_bRangeCurr = (ConverterData data, ConverterConfig config) => true;

    public readonly static ConverterFunc cnv_bRangeOxySatO2 = (ConverterData data, ConverterConfig config) => true;

    public readonly static ConverterFunc cnv_bRangeOxyLConc = (ConverterData data, ConverterConfig config) =>
      {
        switch (config.Direction)
        {
          // ----------------------------------------------
          case ConverterDirection.FORWARD:

            // A requested target from the other unit family is cleared, so the unit is then chosen
            // automatically from the value below.
            if (
              config.SelectedConcentration == 6 && (
              data.TargetUnitDefineString == "LIB_UNIT_MG_L" ||
              data.TargetUnitDefineString == "LIB_UNIT_UG_L"))
              data.TargetUnitDefineString = null;

            if (
              config.SelectedConcentration == 5 && (
              data.TargetUnitDefineString == "LIB_UNIT_PPM" ||
              data.TargetUnitDefineString == "LIB_UNIT_PPB"))
              data.TargetUnitDefineString = null;

            // Automatic choice: with selection 5, 0.42 becomes 420 µg/l and 3.5 stays as mg/l;
            // selection 6 does the same with ppb and ppm. The value is scaled for any selection,
            // but the label is set only for 5 and 6.
            if (data.TargetUnitDefineString == null)
            {
              if (data.Value < 1.0F)
              {
                data.Value *= 1000.0F;
                if (config.SelectedConcentration == 5)
                  data.UnitDefineString = "LIB_UNIT_UG_L";
                else if (config.SelectedConcentration == 6)
                  data.UnitDefineString = "LIB_UNIT_PPB";
              }
              else
              {
                if (config.SelectedConcentration == 5)
                  data.UnitDefineString = "LIB_UNIT_MG_L";
                else if (config.SelectedConcentration == 6)
                  data.UnitDefineString = "LIB_UNIT_PPM";
              }
            }
            else
            {
              // this conversion is related to flexible units

              if (data.TargetUnitDefineString == "LIB_UNIT_PPM")
              {
                // ppm and mg/l are the base units here, so only the label is set.
                data.UnitDefineString = "LIB_UNIT_PPM";
                // ppm remains unchanged
              }
              else if (data.TargetUnitDefineString == "LIB_UNIT_MG_L")
              {
                data.UnitDefineString = "LIB_UNIT_MG_L";
                // mg/l remains unchanged
              }
              else if (data.TargetUnitDefineString == "LIB_UNIT_PPB")
              {
                // 0.42 ppm becomes 420 ppb.
                data.Value *= 1000.0F;
                data.UnitDefineString = "LIB_UNIT_PPB";
                // convert to ppb could cause overflowing text space.
              }
              else if (data.TargetUnitDefineString == "LIB_UNIT_UG_L")
              {
                data.Value *= 1000.0F;
                data.UnitDefineString = "LIB_UNIT_UG_L";
              }
            }
            return true;

          // ----------------------------------------------
          case ConverterDirection.BACKWARD:

            // Only the 1000-fold sub-units are scaled back, so 420 ppb returns 0.42; the label is
            // left untouched.
            if (data.TargetUnitDefineString == "LIB_UNIT_PPM")
            { }
            else if (data.TargetUnitDefineString == "LIB_UNIT_MG_L")
            { }
            else if (data.TargetUnitDefineString == "LIB_UNIT_PPB")
            {
              data.Value /= 1000.0F;
            }
            else if (data.TargetUnitDefineString == "LIB_UNIT_UG_L")
            {
              data.Value /= 1000.0F;
            }

            return true;

          // ----------------------------------------------
          case ConverterDirection.GET_UNIT_SCALE:
            // The list follows the selection; for any other selection UnitEnumStrings is left as
            // it is, and true is still returned.
            if (config.SelectedConcentration == 5)
              data.UnitEnumStrings = new[] {"LIB_UNIT_MG_L", "LIB_UNIT_UG_L"};
            else if (config.SelectedConcentration == 6)
              data.UnitEnumStrings = new[] {"LIB_UNIT_PPM", "LIB_UNIT_PPB"};

            return true;

          // ----------------------------------------------
          default:
            return false;
        }
      };

    public readonly static ConverterFunc cnv_bRangeOxyGConc = (ConverterData data, ConverterConfig config) =>
      {
        switch (config.Direction)
        {
          // ----------------------------------------------
          case ConverterDirection.FORWARD:

            // 1 %vol is 10,000 ppm, so 0.05 %vol becomes 500 ppm, while 2.5 stays in %vol.
            if (data.TargetUnitDefineString == null)
            {
              if (data.Value < 1.0F)
              {
                data.Value *= 10000.0F;
                data.UnitDefineString = "LIB_UNIT_PPM";
              }
              else
              {
                data.UnitDefineString = "LIB_UNIT_PERCENT_VOL";
              }
            }
            else
            {
              // this conversion is related to flexible units
              if (data.TargetUnitDefineString == "LIB_UNIT_PPM")
              {
                // A forced ppm target always scales, so 2.5 %vol becomes 25,000 ppm.
                data.Value *= 10000.0F;
                data.UnitDefineString = "LIB_UNIT_PPM";
              }
              else if (data.TargetUnitDefineString == "LIB_UNIT_PERCENT_VOL")
              {
                data.UnitDefineString = "LIB_UNIT_PERCENT_VOL";
              }
            }
            return true;

          // ----------------------------------------------
          case ConverterDirection.BACKWARD:

            // Only ppm is scaled back: 500 ppm gives 0.05 %vol.
            if (data.TargetUnitDefineString == "LIB_UNIT_PPM")
            {
              data.Value /= 10000.0F;
            }
            else if (data.TargetUnitDefineString == "LIB_UNIT_PERCENT_VOL")
            { }

            return true;

          // ----------------------------------------------
          case ConverterDirection.GET_UNIT_SCALE:
            // The first entry is the base unit, which BACKWARD leaves unscaled.
            data.UnitEnumStrings = new[] {"LIB_UNIT_PERCENT_VOL", "LIB_UNIT_PPM"};

            return true;

          // ----------------------------------------------
          default:
            return false;
        }
      };
         
    public readonly static ConverterFunc cnv_bRangePP = (ConverterData data, ConverterConfig config) =>
    {
      return cnv_bConvPP(data, config);
    };
        
    public readonly static ConverterFunc cnv_bRangeCell = (ConverterData data, ConverterConfig config) =>
      {
        // Precision is adjusted only when DeviceModelVersionInt is above 2; otherwise FormatString
        // stays as set by the caller.
        if (DeviceModel.Instance.DeviceModelVersionInt > 2)
        {
          // The ranges overlap and the first match wins: 9.5 gets "%.5f", 95 gets "%.4f" and 950
          // gets "%.3f". Negative values and values of 1000 or more keep their format.
          if (data.Value >= 0.0f && data.Value < 10.0f)
            data.FormatString = "%.5f";
          else if(data.Value >= 9.0f && data.Value < 100.0f)
            data.FormatString = "%.4f";
          else if (data.Value >= 90.0f && data.Value < 1000.0f)
            data.FormatString = "%.3f";
        }
        // This converter never touches the value or the unit and always reports success, whatever
        // the direction.
        return true;  
      };

    public readonly static ConverterFunc cnv_bRangePsi = (ConverterData data, ConverterConfig config) =>
    {
      return cnv_bConvPsi(data, config);
    };

    /// <summary>
    /// Both the plain and the fixed conductivity ranges use the same µS/cm to mS/cm logic.
    /// </summary>
    public readonly static ConverterFunc cnv_bRangeCond = (ConverterData data, ConverterConfig config) =>
      {
        return cnv_bRangeCondSol(data, config);
      };

    /// <summary>
    /// Accepts every call without changing data.
    /// </summary>
    public readonly static ConverterFunc cnv_bRangeCondLW = (ConverterData data, ConverterConfig config) => true;
         
    public readonly static ConverterFunc cnv_bRangeCondFix = (ConverterData data, ConverterConfig config) =>
    {
      return cnv_bRangeCondSol(data, config);
    };

    public readonly static ConverterFunc cnv_bRangeCondSol = (ConverterData data, ConverterConfig config) =>
    {
      switch (config.Direction)
      {
        // ----------------------------------------------
        case ConverterDirection.FORWARD:


          // Automatic choice: 1500 µS/cm becomes 1.5 mS/cm, while 800 stays in µS/cm.
          if (data.TargetUnitDefineString == null)
          {
            if (data.Value >= 1000.0F)
            {
              data.UnitDefineString = "LIB_UNIT_MS_CM";
              data.Value /= 1000.0F;
            }
            else
              data.UnitDefineString = "LIB_UNIT_US_CM";
          }
          else
          {
            // this conversion is related to scaling

            if (data.TargetUnitDefineString == "LIB_UNIT_MS_CM")
            {
              // A forced mS/cm target scales even small values, so 800 µS/cm becomes 0.8 mS/cm.
              data.Value /= 1000.0F;
              data.UnitDefineString = "LIB_UNIT_MS_CM";
            }
            else
            {
              // Any other non-null target is treated as µS/cm, and the value is left as it is.
              data.UnitDefineString = "LIB_UNIT_US_CM";
            }
          }

          return true;

        // ----------------------------------------------
        case ConverterDirection.BACKWARD:

          // Only mS/cm is scaled back: 1.5 gives 1500 µS/cm.
          if (data.TargetUnitDefineString == "LIB_UNIT_MS_CM")
            data.Value *= 1000.0F;

          return true;

        // ----------------------------------------------
        case ConverterDirection.GET_UNIT_SCALE:
          // µS/cm comes first as the base unit, which BACKWARD leaves unscaled.
          data.UnitEnumStrings = new[] {"LIB_UNIT_US_CM", "LIB_UNIT_MS_CM"};

          return true;

        // ----------------------------------------------
        default:
          return false;
      }
    };

    #endregion
  }
}
