/*
 * Builds a plain-text sensor report (application header, sensor identity, calibration values for
 * the sensor's kind, and measuring-device data) and either writes it to a UTF-8 file or hands it
 * to AsciiPrint. The static _sensor must be assigned before an instance is constructed, because
 * every row dictionary is filled by field initializers that read _sensor and DeviceModel.Instance
 * at that moment. The report therefore shows values as they stood at construction, and
 * GetFormattedText only arranges these prepared rows with one of two line formats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Localization;
using Landezo.Models;

namespace Landezo.Utils
{
    internal class SensorInfoFileExporter
    {
        /// <summary>
        /// Shared by all instances; if it is null when an exporter is created, the first
        /// initializer that reads it throws NullReferenceException.
        /// </summary>
        public static SensorModel _sensor { get; set; }
        /// <summary>
        /// Indents three spaces and pads the label to 30 characters, so a label Model gives three
        /// spaces, Model and 25 spaces before the value.
        /// </summary>
        private const string ItemFormatSave = "   {0,-30}{1}\r\n";
        /// <summary>
        /// Separates label and value with a tab for printing.
        /// </summary>
        private const string ItemFormatPrint = "{0}\t{1}\r\n";

        public void ExportTxt(string fileName)
        {
            // FileMode.Create replaces an existing file; StreamWriter with Encoding.UTF8 writes a
            // byte-order mark first.
            var sw = new StreamWriter(new FileStream(fileName, FileMode.Create), Encoding.UTF8);
            // Form feeds mark the section starts in the shared text; the file copy drops them,
            // while the print path passes them on to AsciiPrint.
            var rs = GetFormattedText(ItemFormatSave).Replace("\x0C", "");

            sw.Write(rs);
            sw.Close();
            // Both output paths end by setting the main window cursor to null, which clears any
            // cursor set on it.
            MainWindow.Wnd.Cursor = null;
        }

        public void PrintTxt()
        {
            var printer = new AsciiPrint();
            printer.DoFormattedPrint(GetFormattedText(ItemFormatPrint));
            MainWindow.Wnd.Cursor = null;
        }

        private string GetFormattedText(string itemFormat)
        {
            var rs = "";
            // The header holds title with version, the short company name, and the current local
            // time in the current culture's format, followed by a blank line.
            rs += App.Title + "   Ver. " + App.Version + "\r\n";
            rs += App.CompanyShort + "\r\n";
            rs += DateTime.Now + "\r\n\r\n";

            rs += "\x0C" + Translate.Get("SENSOR") + "\r\n";
            // Rows are written in the dictionary's enumeration order, label as argument 0 and
            // value as argument 1 of itemFormat.
            foreach (var item in _SensorInfo)
            {
                rs += string.Format(itemFormat, item.Key, item.Value);
            }
            rs += "\r\n";

            rs += "\x0C" + Translate.Get("JUSTAGE_TIME") + "\r\n";
            // Exactly one calibration table is chosen, and the first match wins in this order:
            // glass pH (with ORP or plain), ISFET, oxygen without LDO, oxygen with LDO,
            // conductivity, ORP. A sensor that fits none gets the section heading and a blank line
            // only.
            if (_sensor.IsPhSensorGlas)
            {
                // A combined pH/ORP glass sensor gets the table that adds the ORP calibration time
                // and offset.
                if (_sensor.IsPhOrp)
                {
                    foreach (var item in _CalibrationInfoPhOrp)
                    {
                        rs += string.Format(itemFormat, item.Key, item.Value);
                    }
                }
                else
                {
                    foreach (var item in _CalibrationInfoPh)
                    {
                        rs += string.Format(itemFormat, item.Key, item.Value);
                    }
                }
            }
            else if (_sensor.IsPhSensorIsfet)
            {
                foreach (var item in _CalibrationInfoIsfet)
                {
                    rs += string.Format(itemFormat, item.Key, item.Value);
                }
            }

            else if (_sensor.IsOperatingModeOxy && !_sensor.IsLdo)
            {
                foreach (var item in _CalibrationInfoOxy)
                {
                    rs += string.Format(itemFormat, item.Key, item.Value);
                }
            }
            else if (_sensor.IsOperatingModeOxy && _sensor.IsLdo)
            {
                foreach (var item in _CalibrationInfoLdo)
                {
                    rs += string.Format(itemFormat, item.Key, item.Value);
                }
            }
            else if (_sensor.IsOperatingModeCond)
            {
                foreach (var item in _CalibrationInfoCond)
                {
                    rs += string.Format(itemFormat, item.Key, item.Value);
                }
            }
            else if (_sensor.IsOperatingModeOrp)
            {
                foreach (var item in _CalibrationInfoOrp)
                {
                    rs += string.Format(itemFormat, item.Key, item.Value);
                }
            }
            // Every section ends with a blank line before the next form-feed heading.
            rs += "\r\n";

            rs += "\x0C" + Translate.Get("MEASUREMENT_DEVICE") + "\r\n";
            foreach (var item in _DeviceInfo)
            {
                rs += string.Format(itemFormat, item.Key, item.Value);
            }
            rs += "\r\n\r\r \r\n";

            return rs;
        }

        /// <summary>
        /// Like all row tables, keys come from Translate.Get and are added through the collection
        /// initializer, so two labels translating to the same text throw ArgumentException when the
        /// exporter is constructed. The software version joins firmware version and build with a
        /// space.
        /// </summary>
        private readonly Dictionary<string, string> _DeviceInfo = new Dictionary<string, string>
        {
            {Translate.Get("MODEL"), Translate.Get(DeviceModel.Instance.DeviceModelName)},
            {Translate.Get("SERIAL_NO"), DeviceModel.Instance.SerialNumber},
            {Translate.Get("HARDWARE_VERSION"), DeviceModel.Instance.HardwareVersion},
            {Translate.Get("SOFTWARE_VERSION"), DeviceModel.Instance.FirmwareVersion + " " + DeviceModel.Instance.FirmwareBuild}
        };

        /// <summary>
        /// The serial is trimmed of surrounding whitespace, and the tag row shows --- when the
        /// device reports it cannot supply a sensor tag.
        /// </summary>
        private readonly Dictionary<string, string> _SensorInfo = new Dictionary<string, string>
        {
            {Translate.Get("SENSOR_TYPE"), Translate.Get(_sensor.SensorTypeString)},
            {Translate.Get("ORDER_NO"), _sensor.SensorOrderCode},
            {Translate.Get("SERIAL_NO"), _sensor.SensorSerial.Trim()},
            {Translate.Get("VENDOR"), _sensor.SensorVendor},
            {Translate.Get("SENSOR_TAG"), DeviceModel.Instance.CanSensorTag ? _sensor.SensorTag : "---"}
        };

        /// <summary>
        /// Rows show --- instead of a number when temperature offset or operating time is NaN, when
        /// the SIP counter is -1, when PhRadarChartWastage exceeds 100, or when the device lacks
        /// the zero-mV or absolute-slope capability. Numbers use culture-dependent ToString
        /// formats; for example a slope of 98.46 with format 0.0 prints 98.5 in a culture with a
        /// point as decimal separator.
        /// </summary>
        private readonly Dictionary<string, string> _CalibrationInfoPh = new Dictionary<string, string>
        {
            {Translate.Get("SENSOFACE"), Translate.Get(_sensor.SensoFace.ToString())},
            {Translate.Get("CAL_DATETIME"), _sensor.PhJustageTime.ToString()},
            {Translate.Get("PH_ZERO"), _sensor.PhZeroPh.ToString("0.00")},
            {Translate.Get("PH_ZERO_MV"), DeviceModel.Instance.CanPhZeroMv ? _sensor.PhZeroMv.ToString("0.0") : "---"},
            {Translate.Get("PH_SLOPE"), _sensor.PhSlopePercentage.ToString("0.0")},
            {Translate.Get("PH_SLOPE_MV"), DeviceModel.Instance.CanPhSlopeAbsolute ? _sensor.PhSlope.ToString("0.0") : "---"},
            {Translate.Get("TEMPERATURE_OFFSET"), double.IsNaN(_sensor.TemperatureOffset)? "---": _sensor.TemperatureOffset.ToString("0.0")},
            {Translate.Get("OPERATING_TIME"), double.IsNaN(_sensor.PhMemosensOperationTime)? "---": _sensor.PhMemosensOperationTime.ToString("0.00")},
            {Translate.Get("WASTAGE") + " [%]:", (_sensor.PhRadarChartWastage > 100)? "---": _sensor.PhMemosensWastage.ToString("0")},
            {Translate.Get("SIP_COUNTER"), (_sensor.PhMemosensSip == -1)? "---": _sensor.PhMemosensSip.ToString("0")}
        };

        /// <summary>
        /// Holds the rows of the plain glass pH table plus the ORP calibration time and ORP offset,
        /// placed before the temperature offset.
        /// </summary>
        private readonly Dictionary<string, string> _CalibrationInfoPhOrp = new Dictionary<string, string>
        {
            {Translate.Get("SENSOFACE"), Translate.Get(_sensor.SensoFace.ToString())},
            {Translate.Get("CAL_DATETIME"), _sensor.PhJustageTime.ToString()},
            {Translate.Get("PH_ZERO"), _sensor.PhZeroPh.ToString("0.00")},
            {Translate.Get("PH_ZERO_MV"), DeviceModel.Instance.CanPhZeroMv ? _sensor.PhZeroMv.ToString("0.0") : "---"},
            {Translate.Get("PH_SLOPE"), _sensor.PhSlopePercentage.ToString("0.0")},
            {Translate.Get("PH_SLOPE_MV"), DeviceModel.Instance.CanPhSlopeAbsolute ? _sensor.PhSlope.ToString("0.0") : "---"},
            {Translate.Get("CAL_DATETIME_ORP"), _sensor.OrpJustageTime.ToString()},
            {Translate.Get("ORP_OFFSET"), _sensor.OrpZero.ToString("0.00")},
            {Translate.Get("TEMPERATURE_OFFSET"), double.IsNaN(_sensor.TemperatureOffset) ? "---" : _sensor.TemperatureOffset.ToString("0.0")},
            {Translate.Get("OPERATING_TIME"), double.IsNaN(_sensor.PhMemosensOperationTime) ? "---" : _sensor.PhMemosensOperationTime.ToString("0.00")},
            {Translate.Get("WASTAGE") + " [%]:", (_sensor.PhRadarChartWastage > 100) ? "---" : _sensor.PhMemosensWastage.ToString("0")},
            {Translate.Get("SIP_COUNTER"), (_sensor.PhMemosensSip == -1) ? "---" : _sensor.PhMemosensSip.ToString("0")}
        };

        /// <summary>
        /// ISFET sensors show an ISFET offset in place of pH zero and have no mV rows; the ---
        /// rules match the glass pH table.
        /// </summary>
        private readonly Dictionary<string, string> _CalibrationInfoIsfet = new Dictionary<string, string>
        {
            {Translate.Get("SENSOFACE"), Translate.Get(_sensor.SensoFace.ToString())},
            {Translate.Get("CAL_DATETIME"), _sensor.PhJustageTime.ToString()},
            {Translate.Get("ISFET_OFFSET"), _sensor.PhIsfetZero.ToString("0.00")},
            {Translate.Get("PH_SLOPE"), _sensor.PhSlopePercentage.ToString("0.0")},
            {Translate.Get("TEMPERATURE_OFFSET"), double.IsNaN(_sensor.TemperatureOffset)? "---": _sensor.TemperatureOffset.ToString("0.0")},
            {Translate.Get("OPERATING_TIME"), double.IsNaN(_sensor.PhMemosensOperationTime)? "---": _sensor.PhMemosensOperationTime.ToString("0.00")},
            {Translate.Get("WASTAGE") + " [%]:", (_sensor.PhRadarChartWastage > 100)? "---": _sensor.PhMemosensWastage.ToString("0")},
            {Translate.Get("SIP_COUNTER"), (_sensor.PhMemosensSip == -1)? "---": _sensor.PhMemosensSip.ToString("0")}
        };

        /// <summary>
        /// Reads the oxygen-specific time, zero, slope, operating time, wastage and SIP values,
        /// with the same --- rules as the pH tables.
        /// </summary>
        private readonly Dictionary<string, string> _CalibrationInfoOxy = new Dictionary<string, string>
        {
            {Translate.Get("SENSOFACE"), Translate.Get(_sensor.SensoFace.ToString())},
            {Translate.Get("CAL_DATETIME"), _sensor.OxyJustageTime.ToString()},
            {Translate.Get("OXY_ZERO"), _sensor.OxyZero.ToString("0.00")},
            {Translate.Get("OXY_SLOPE"), _sensor.OxySlope.ToString("0.0")},
            {Translate.Get("TEMPERATURE_OFFSET"), double.IsNaN(_sensor.TemperatureOffset)? "---": _sensor.TemperatureOffset.ToString("0.0")},
            {Translate.Get("OPERATING_TIME"), double.IsNaN(_sensor.OxyMemosensOperationTime)? "---": _sensor.OxyMemosensOperationTime.ToString("0.00")},
            {Translate.Get("WASTAGE") + " [%]:", (_sensor.OxyRadarChartWastage > 100)? "---": _sensor.OxyMemosensWastage.ToString("0")},
            {Translate.Get("SIP_COUNTER"), (_sensor.OxyMemosensSip == -1)? "---": _sensor.OxyMemosensSip.ToString("0")}
        };

        /// <summary>
        /// The LDO table has no temperature offset, wastage or SIP rows; it adds the cap serial and
        /// cap operating time, each operating time showing --- when NaN.
        /// </summary>
        private readonly Dictionary<string, string> _CalibrationInfoLdo = new Dictionary<string, string>
        {
            {Translate.Get("SENSOFACE"), Translate.Get(_sensor.SensoFace.ToString())},
            {Translate.Get("CAL_DATETIME"), _sensor.OxyJustageTime.ToString()},
            {Translate.Get("OXY_LDO_ZERO"), _sensor.OxyZero.ToString("0.00")},
            {Translate.Get("OXY_LDO_SLOPE"), _sensor.OxySlope.ToString("0.0")},
            {Translate.Get("OXY_LDO_OPERATING_TIME"), double.IsNaN(_sensor.OxyLdoOperationTime)? "---": _sensor.OxyLdoOperationTime.ToString("0.00")},
            {Translate.Get("SERIAL_NO_CAP"), _sensor.SensorSerialCap},
            {Translate.Get("OXY_LDO_OPERATING_TIME_CAP"), double.IsNaN(_sensor.OxyLdoOperationTimeCap)? "---": _sensor.OxyLdoOperationTimeCap.ToString("0.00")}
        };


        /// <summary>
        /// Cell constants and install factor print with three decimals, and a CIP counter row is
        /// added, also --- when -1; there is no wastage row.
        /// </summary>
        private readonly Dictionary<string, string> _CalibrationInfoCond = new Dictionary<string, string>
        {
            {Translate.Get("SENSOFACE"), Translate.Get(_sensor.SensoFace.ToString())},
            {Translate.Get("CAL_DATETIME"), _sensor.CondJustageTime.ToString()},
            {Translate.Get("CELL_CONSTANT_NOMINAL"), _sensor.CondCellConstantNominal.ToString("0.000")},
            {Translate.Get("CELL_CONSTANT"), _sensor.CondCellConstant.ToString("0.000")},
            {Translate.Get("CONDI_ZERO"), _sensor.CondiZero.ToString("0.00")},
            {Translate.Get("CONDI_INSTALL_FACTOR"), _sensor.CondInstallFactor.ToString("0.000")},
            {Translate.Get("TEMPERATURE_OFFSET"), double.IsNaN(_sensor.TemperatureOffset)? "---": _sensor.TemperatureOffset.ToString("0.0")},
            {Translate.Get("OPERATING_TIME"), double.IsNaN(_sensor.CondMemosensOperationTime)? "---": _sensor.CondMemosensOperationTime.ToString("0.00")},
            {Translate.Get("SIP_COUNTER"), (_sensor.CondMemosensSip == -1)? "---": _sensor.CondMemosensSip.ToString("0")},
            {Translate.Get("CIP_COUNTER"), (_sensor.CondMemosensCip == -1)? "---": _sensor.CondMemosensCip.ToString("0")}
        };

        /// <summary>
        /// The ORP table prints the offset with two decimals and blanks the operating time when NaN
        /// and the SIP count when -1.
        /// </summary>
        private readonly Dictionary<string, string> _CalibrationInfoOrp = new Dictionary<string, string>
        {
            {Translate.Get("SENSOFACE"), Translate.Get(_sensor.SensoFace.ToString())},
            {Translate.Get("CAL_DATETIME"), _sensor.PhJustageTime.ToString()},
            {Translate.Get("ORP_OFFSET"), _sensor.OrpZero.ToString("0.00")},
            {Translate.Get("TEMPERATURE_OFFSET"), double.IsNaN(_sensor.TemperatureOffset)? "---": _sensor.TemperatureOffset.ToString("0.0")},
            {Translate.Get("OPERATING_TIME"), double.IsNaN(_sensor.OrpMemosensOperationTime)? "---": _sensor.OrpMemosensOperationTime.ToString("0.00")},
            {Translate.Get("SIP_COUNTER"), (_sensor.OrpMemosensSip == -1)? "---": _sensor.OrpMemosensSip.ToString("0")}
        };
    }
}
