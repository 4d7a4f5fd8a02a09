/*
 * Formats a parameter's measured value as display text for a WPF binding, parses edited text back
 * into the parameter's numeric type, and can convert units along the way. A unit converter is a
 * delegate stored in a public static field of ParamUnitConverter and is looked up by name through
 * reflection each time it is used. In derived mode, every GetRange, Convert and ConvertBack call
 * first asks ParamFormatFetcher to refresh the format, unit, converter name and range. Format,
 * converter name, unit and the shared ConverterConfig's Direction and isDelta are mutable state,
 * so each call can change what the next one uses.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NativeCLibrary;

namespace Landezo.Configuration {
  /// <summary>
  /// Implements IValueConverter so a binding can call Convert and ConvertBack. The one-argument
  /// overloads let code outside a binding convert units without formatting.
  /// </summary>
  public class MeasValueParameterFormatter : System.Windows.Data.IValueConverter {

    /// <summary>
    /// Unit the converter is asked to produce. If it is still null when Convert gets a unit back
    /// from the converter, it is set to that unit, so later conversions keep that target.
    /// </summary>
    public string TargetUnitCodeId {
      get; set;
    }
    /// <summary>
    /// Unit of the displayed value. Both the derived-format fetch and the converter's result can
    /// overwrite it.
    /// </summary>
    public string UnitCodeId {
      get; private set;
    }

    readonly Parameter _Parameter;
    /// <summary>
    /// printf-style format passed to stdio.sprintf. In derived mode it stays null until the fetcher
    /// fills it, and Convert stores back whatever format the converter returns.
    /// </summary>
    public string _PrintFormatString;
    /// <summary>
    /// Name of a static field on ParamUnitConverter that holds a ConverterFunc. It can be replaced
    /// by the derived-format fetch.
    /// </summary>
    string _ConverterFunction;
    /// <summary>
    /// One config object serves all directions. Each caller sets Direction, and some also set
    /// isDelta, immediately before invoking the converter.
    /// </summary>
    readonly global::ParamConverter.ConverterConfig _ConverterConfig;
    readonly ParamConverter.ParamFormatFetcher _FormatFetcher;
    readonly string _derivedFunc;
    readonly string _derivedParameterId;
    readonly Configuration.Member _memberParam;
    readonly Configuration.DeviceFormats _deviceFormats;

    /// <summary>
    /// Derived-mode constructor. Format, unit and converter name start null and are filled in by
    /// the fetcher on first use. _FormatFetcher is created only here, and that field decides
    /// whether the fetch runs.
    /// </summary>
    public MeasValueParameterFormatter(Parameter param, string derivedFunc, string derivedParameterId, Member memberParam, DeviceFormats deviceFormats, global::ParamConverter.ConverterConfig convConfig) {
      _Parameter = param;
      _derivedFunc = derivedFunc;
      _derivedParameterId = derivedParameterId;
      _FormatFetcher = new ParamConverter.ParamFormatFetcher(derivedParameterId);
      _memberParam = memberParam;
      _deviceFormats = deviceFormats;
      _ConverterConfig = convConfig;
    }

    /// <summary>
    /// Fixed-format constructor. An unknown converter name only produces a trace warning here;
    /// later lookups find no field and skip conversion.
    /// </summary>
    public MeasValueParameterFormatter(Parameter param, string printFormatString, string unitCode, string convFunc, global::ParamConverter.ConverterConfig convConfig) {
      _Parameter = param;
      _PrintFormatString = printFormatString;
      UnitCodeId = unitCode;
      _ConverterConfig = convConfig;
      _ConverterFunction = convFunc;
      if (_ConverterFunction != null) {
        var converterFunc = typeof(global::ParamConverter.ParamUnitConverter).GetField(_ConverterFunction);
        if (converterFunc == null)
          System.Diagnostics.Trace.TraceWarning("Not implemented converter: " + _ConverterFunction);
      }
    }

    public string DerivedFromParameterId {
      get {
        return _derivedParameterId;
      }
    }
    public bool IsDerivedFromParameterId(string derivedParameterId) {
      return derivedParameterId == _derivedParameterId;
    }

    public bool IsDerivedFormatter { get { return _derivedParameterId != null; } }
    public bool IsAutoRanger { get; internal set; }

    /// <summary>
    /// Returns the range string. In derived mode it first refreshes the format, converter name and
    /// range, and writes the range back to the parameter. The fetched unit goes into a throwaway
    /// local, so UnitCodeId is not updated here.
    /// </summary>
    public string GetRange() {
      string parameterRangeString = _Parameter.Range; string tmpStr2 = "";
      if (_FormatFetcher != null) {
        // Only these two function names are recognised; any other name, or a derived value
        // without a format, keeps the range, as Convert and ConvertBack do.
        if (_derivedFunc == "gg_bDerivedFormat")
          _FormatFetcher.gg_bDerivedFormat(_memberParam, _deviceFormats, ref _PrintFormatString, ref tmpStr2, ref _ConverterFunction, ref parameterRangeString);
        else if (_derivedFunc == "gl_bUniDerivedFormat")
          _FormatFetcher.gl_bUniDerivedFormat(_memberParam, _deviceFormats, ref _PrintFormatString, ref tmpStr2, ref _ConverterFunction, ref parameterRangeString);
        // When neither function name matches, the local still holds the old range, so this write
        // leaves the parameter's range unchanged.
        _Parameter.Range = parameterRangeString;
      }
      return _Parameter.Range;
    }

    /// <summary>
    /// Asks the converter, in GET_UNIT_SCALE mode, for its list of unit names. Returns null if
    /// there is no converter or config, the name does not resolve, the call returns false, or it
    /// throws.
    /// </summary>
    public string[] GetUnitScale() {
      if (_ConverterFunction != null && _ConverterConfig != null) {
        var converterFunc = typeof(global::ParamConverter.ParamUnitConverter).GetField(_ConverterFunction);
        if (converterFunc != null) {
          var theConverterFunc = (global::ParamConverter.ConverterFunc)converterFunc.GetValue(null);
          var rtn = new global::ParamConverter.ConverterData();
          _ConverterConfig.Direction = global::ParamConverter.ConverterDirection.GET_UNIT_SCALE;
          try {
            if (theConverterFunc?.Invoke(rtn, _ConverterConfig) == true) {
              return rtn.UnitEnumStrings;
            }
          } catch (Exception) { }
        }
      }
      return null;
    }

    /// <summary>
    /// Rounds by printing with the current format and parsing the text back with en-US rules, which
    /// use a period as the decimal point. For example, "%.1f" turns 3.14159 into "3.1" and then
    /// 3.1f. The input is returned unchanged if the format is null or the text does not parse.
    /// </summary>
    public float GetRoundingValue(float floatValue) {
      if (_PrintFormatString == null)
        return floatValue;

      var formatted = stdio.sprintf(_PrintFormatString, floatValue);
      if (float.TryParse(formatted, NumberStyles.Float, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out var convFloat))
        return convFloat;
      return floatValue;
    }

    /// <summary>
    /// Order matters: the derived fetch supplies the converter name and format, the converter may
    /// then change the value, unit and format, and only then is the text produced. Non-float inputs
    /// go through System.Convert.ToSingle.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
      if (value == null) return value;
      float floatValue = float.NaN;
      if (value.GetType() == typeof(float)) {
        floatValue = (float)value;
      } else {
        floatValue = System.Convert.ToSingle(value);
      }

      if (_FormatFetcher != null) {
        string parameterRangeString = _Parameter.Range;
        string unitDefineString = UnitCodeId;
        if (_derivedFunc == "gg_bDerivedFormat")
          _FormatFetcher.gg_bDerivedFormat(_memberParam, _deviceFormats, ref _PrintFormatString, ref unitDefineString, ref _ConverterFunction, ref parameterRangeString);
        else if (_derivedFunc == "gl_bUniDerivedFormat")
          _FormatFetcher.gl_bUniDerivedFormat(_memberParam, _deviceFormats, ref _PrintFormatString, ref unitDefineString, ref _ConverterFunction, ref parameterRangeString);
        _Parameter.Range = parameterRangeString;
        UnitCodeId = unitDefineString;
      }

      if (_ConverterFunction != null && _ConverterConfig != null) {
        var converterFunc = typeof(global::ParamConverter.ParamUnitConverter).GetField(_ConverterFunction);
        if (converterFunc != null) {
          var theConverterFunc = (global::ParamConverter.ConverterFunc)converterFunc.GetValue(null);
          // The format is passed in so the converter can replace it, for example to suit the
          // precision of the target unit.
          var rtn = new global::ParamConverter.ConverterData { Value = floatValue, TargetUnitDefineString = TargetUnitCodeId, FormatString = _PrintFormatString };
          _ConverterConfig.Direction = global::ParamConverter.ConverterDirection.FORWARD;
          _ConverterConfig.isDelta = _Parameter.IsDelta;
          try { theConverterFunc?.Invoke(rtn, _ConverterConfig); } catch (Exception) { }
          floatValue = rtn.Value;
          if (rtn.UnitDefineString != null) {
            UnitCodeId = rtn.UnitDefineString;
            // The first unit the converter reports becomes the target for all later conversions,
            // unless a target was already set.
            if (TargetUnitCodeId == null)
              TargetUnitCodeId = UnitCodeId;
          }
          _PrintFormatString = rtn.FormatString;
        }
      }
      string retVal;
      // Integer-typed parameters get integer output. A format containing "u" prints the value
      // truncated toward zero, so 12.7 becomes "12". A format without "%" falls back to "%.0f".
      if ((_Parameter != null) && ((_Parameter.ValueType == typeof(uint)) || (_Parameter.ValueType == typeof(ushort)) || (_Parameter.ValueType == typeof(byte)))) {
        if (_Parameter.IsCrypt) {
          retVal = stdio.sprintf(_PrintFormatString, floatValue);
          // Protected values keep their length and layout but every digit is masked.
          retVal = System.Text.RegularExpressions.Regex.Replace(retVal, "[0-9]", "*");
        } else if (_PrintFormatString.Contains("u")) {
          // The cast to uint drops the fraction before printing.
          retVal = stdio.sprintf("%u", (uint)floatValue);
        } else if (_PrintFormatString.Contains("%"))
          retVal = stdio.sprintf(_PrintFormatString, floatValue);
        else
          retVal = stdio.sprintf("%.0f", floatValue);
      } else if (_PrintFormatString != null)
        retVal = stdio.sprintf(_PrintFormatString, (float)floatValue);
      else
        retVal = stdio.sprintf("%.2f", (float)floatValue);
      // Every period in the text is replaced, for example "3.14" becomes "3,14" for a culture
      // whose decimal separator is a comma. No period is added for cultures that already use one.
      if (culture != null)
        retVal = retVal.Replace(".", culture.NumberFormat.NumberDecimalSeparator);
      return retVal;
    }

    /// <summary>
    /// Parses with the binding's culture, or the current culture if none is given, and allows group
    /// separators. Text that does not parse returns DependencyProperty.UnsetValue, which tells the
    /// binding there is no value to write back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
      float floatValue = float.NaN;

      // der parametexwert muss erst ins Feld übernommen werden bevor das format gelesen werden kann (u% Formatierung)
      if (float.TryParse(value.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, culture ?? CultureInfo.CurrentCulture, out floatValue)) {
        if (_FormatFetcher != null) {
          string parameterRangeString = _Parameter.Range;
          string unitDefineString = UnitCodeId;
          if (_derivedFunc == "gg_bDerivedFormat")
            _FormatFetcher.gg_bDerivedFormat(_memberParam, _deviceFormats, ref _PrintFormatString, ref unitDefineString, ref _ConverterFunction, ref parameterRangeString);
          else if (_derivedFunc == "gl_bUniDerivedFormat")
            _FormatFetcher.gl_bUniDerivedFormat(_memberParam, _deviceFormats, ref _PrintFormatString, ref unitDefineString, ref _ConverterFunction, ref parameterRangeString);
          _Parameter.Range = parameterRangeString;
          UnitCodeId = unitDefineString;
        }

        if (_ConverterFunction != null && _ConverterConfig != null) {
          var converterFunc = typeof(global::ParamConverter.ParamUnitConverter).GetField(_ConverterFunction);
          if (converterFunc != null) {
            var theConverterFunc = (global::ParamConverter.ConverterFunc)converterFunc.GetValue(null);
            // Unlike the forward direction, no format string is passed, so a backward conversion
            // cannot change _PrintFormatString.
            var rtn = new global::ParamConverter.ConverterData { Value = floatValue, TargetUnitDefineString = TargetUnitCodeId };
            _ConverterConfig.Direction = global::ParamConverter.ConverterDirection.BACKWARD;
            _ConverterConfig.isDelta = _Parameter.IsDelta;
            try { theConverterFunc?.Invoke(rtn, _ConverterConfig); } catch (Exception) { }
            floatValue = rtn.Value;
          }
        }
      } else
        return DependencyProperty.UnsetValue;

      // Narrowing casts truncate toward zero, so 3.7 becomes 3 for ushort, uint or short.
      // Convert.ToInt32 rounds half to even, so 3.7 becomes 4 and 2.5 becomes 2. Any other value
      // type, or a null parameter, returns the original input rather than the parsed number.
      if (_Parameter != null && _Parameter.ValueType == typeof(float)) {
        return floatValue;
      } else if (_Parameter != null && _Parameter.ValueType == typeof(ushort)) {
        return (ushort)floatValue;
      } else if (_Parameter != null && _Parameter.ValueType == typeof(uint)) {
        return (uint)floatValue;
      } else if (_Parameter != null && _Parameter.ValueType == typeof(short)) {
        return (short)floatValue;
      } else if (_Parameter != null && _Parameter.ValueType == typeof(int)) {
        return System.Convert.ToInt32(floatValue);
      }
      return value;
    }

    /// <summary>
    /// Unit conversion only, with no derived fetch and no formatting. isDelta is not set, so the
    /// converter sees whatever the last binding call left on the shared config. The result keeps
    /// the input's type for float, byte, ushort and uint; any other type gets its original value
    /// back.
    /// </summary>
    public object Convert(object value) {
      if (_ConverterFunction != null && _ConverterConfig != null) {
        if (value == null) return value;
        float floatValue = float.NaN;
        if (value.GetType() == typeof(float)) {
          floatValue = (float)value;
        } else {
          floatValue = System.Convert.ToSingle(value);
        }
        var converterFunc = typeof(global::ParamConverter.ParamUnitConverter).GetField(_ConverterFunction);
        if (converterFunc != null) {
          var theConverterFunc = (global::ParamConverter.ConverterFunc)converterFunc.GetValue(null);
          var rtn = new global::ParamConverter.ConverterData { Value = floatValue, TargetUnitDefineString = TargetUnitCodeId };
          _ConverterConfig.Direction = global::ParamConverter.ConverterDirection.FORWARD;
          try { theConverterFunc?.Invoke(rtn, _ConverterConfig); } catch (Exception) { }
          floatValue = rtn.Value;
          if (rtn.UnitDefineString != null)
            UnitCodeId = rtn.UnitDefineString;
        }

        if (value.GetType() == typeof(float))
          return floatValue;
        else if (value.GetType() == typeof(byte))
          return (byte)floatValue;
        else if (value.GetType() == typeof(ushort))
          return (ushort)floatValue;
        else if (value.GetType() == typeof(uint))
          return (uint)floatValue;
      }
      return value;
    }
    /// <summary>
    /// Mirror of the one-argument Convert in the BACKWARD direction, with the same type rules. It
    /// does not touch UnitCodeId.
    /// </summary>
    public object ConvertBack(object value) {
      if (_ConverterFunction != null && _ConverterConfig != null) {
        if (value == null) return value;
        float floatValue = float.NaN;
        if (value.GetType() == typeof(float)) {
          floatValue = (float)value;
        } else {
          floatValue = System.Convert.ToSingle(value);
        }
        var converterFunc = typeof(global::ParamConverter.ParamUnitConverter).GetField(_ConverterFunction);
        if (converterFunc != null) {
          var theConverterFunc = (global::ParamConverter.ConverterFunc)converterFunc.GetValue(null);
          var rtn = new global::ParamConverter.ConverterData { Value = floatValue, TargetUnitDefineString = TargetUnitCodeId };
          _ConverterConfig.Direction = global::ParamConverter.ConverterDirection.BACKWARD;
          try { theConverterFunc?.Invoke(rtn, _ConverterConfig); } catch (Exception) { }
          floatValue = rtn.Value;
        }

        if (value.GetType() == typeof(float))
          return floatValue;
        else if (value.GetType() == typeof(byte))
          return (byte)floatValue;
        else if (value.GetType() == typeof(ushort))
          return (ushort)floatValue;
        else if (value.GetType() == typeof(uint))
          return (uint)floatValue;
      }
      return value;
    }

    /// <summary>
    /// PropertyChanged handler for the parameter this formatter derives from. When that parameter's
    /// Value changes, the own set value is cleared and restored. The intermediate null makes the
    /// second assignment a real change even though the value is equal. Senders that are not a
    /// Parameter are ignored.
    /// </summary>
    public void DerivedChanged(object sender, PropertyChangedEventArgs e) {
      var derivedParameter = sender as Parameter;
      if (derivedParameter == null)
        return;
      if (e.PropertyName == nameof(Parameter.Value)) {
        var valueBuffer = _Parameter.ParameterSetValue;
        _Parameter.ParameterSetValue = null;
        _Parameter.ParameterSetValue = valueBuffer;
      }
    }
  }
}
