/*
 * Builds the settings list for a Portamess meter. Each entry pairs a key with a device command
 * name, a default value and a value type. Visibility is decided once, in the constructor, from the
 * ending of the model id ("pH", "Cond" or "Oxy"), so the list exposes only the settings that apply
 * to that model. Entries are added to the inherited list in the order written here, grouped as
 * general, pH/calibration, conductivity, oxygen and logger settings.
 */
using System;
using Landezo.Models;

namespace Landezo.Configuration {
	internal class PortamessConfiguration : ConfigurationItemList {
		public PortamessConfiguration(string deviceModelId) {
			// Null becomes an empty string so the EndsWith checks below cannot throw. With an
			// empty id no suffix test matches, so only the unconditional entries and the negated
			// ones (TemperatureManual, TemperatureSensor, Calimatic) end up visible.
			DeviceModelId = deviceModelId ?? "";

			Add("TemperatureUnit", new DeviceConfigurationItem { CommandName = "PTOA", IsVisible = true, IsEnabled = true, Value = "0", ValueType = typeof(string) });
			// Hidden only for ids ending in "Oxy". For "Portamess 913 Oxy" this entry and
			// TemperatureSensor are hidden, while the Oxy entries and Calimatic are visible.
			Add("TemperatureManual", new DeviceConfigurationItem { CommandName = "PTMMV", IsVisible = !DeviceModelId.EndsWith("Oxy"), IsEnabled = true, Value = -1, ValueType = typeof(float) });
			Add("TurnOffTime", new DeviceConfigurationItem { CommandName = "POMT", IsVisible = true, IsEnabled = true, Value = "0", ValueType = typeof(string) });
			Add("DateTimeFormat", new DeviceConfigurationItem { CommandName = "PRTF", IsVisible = true, IsEnabled = true, Value = "0", ValueType = typeof(string) });
			// The only entry with an empty CommandName and the only one typed as DateTime.
			Add("DateTime", new DeviceConfigurationItem { CommandName = "", IsVisible = true, IsEnabled = true, Value = new DateTime(2000, 1, 1), ValueType = typeof(DateTime) });
			Add("TemperatureSensor", new DeviceConfigurationItem { CommandName = "PTOT", IsVisible = !DeviceModelId.EndsWith("Oxy"), IsEnabled = true, Value = "0", ValueType = typeof(string) });
			Add("PrinterEnabled", new DeviceConfigurationItem { CommandName = "PINP", IsVisible = true, IsEnabled = true, Value = "0", ValueType = typeof(int) });

			Add("CalTimer", new DeviceConfigurationItem { CommandName = "PCATI", IsVisible = DeviceModelId.EndsWith("pH"), IsEnabled = true, Value = 0, ValueType = typeof(int) });
			// Calimatic and CondCalMethod share PCAA but have opposite visibility tests (not Cond
			// versus Cond), so exactly one of them is visible for any id.
			Add("Calimatic", new DeviceConfigurationItem { CommandName = "PCAA", IsVisible = !DeviceModelId.EndsWith("Cond"), IsEnabled = true, Value = "0", ValueType = typeof(string) });
			// Shares PCASA with CondCalSolution. An id cannot end in both "pH" and "Cond", so at
			// most one of the two is visible.
			Add("BufferSet", new DeviceConfigurationItem { CommandName = "PCASA", IsVisible = DeviceModelId.EndsWith("pH"), IsEnabled = true, Value = "0", ValueType = typeof(string) });

			// POMA is also used by OxyMeasType, and PCATI by both CalTimer and OxyCalTimer. In
			// each pair the suffix tests exclude each other.
			Add("CondMeasType", new DeviceConfigurationItem { CommandName = "POMA", IsVisible = DeviceModelId.EndsWith("Cond"), IsEnabled = true, Value = "0", ValueType = typeof(string) });
			Add("CondTemperatureComp", new DeviceConfigurationItem { CommandName = "PTCVR", IsVisible = DeviceModelId.EndsWith("Cond"), IsEnabled = true, Value = "OFF", ValueType = typeof(string) });
			// Shares PTCVR with CondTemperatureComp, and both are visible for Cond models. A
			// command name therefore does not identify a single entry; the key does.
			Add("CondTempCompFactor", new DeviceConfigurationItem { CommandName = "PTCVR", IsVisible = DeviceModelId.EndsWith("Cond"), IsEnabled = true, Value = 0.0, ValueType = typeof(float) });
			Add("CondTdsFactor", new DeviceConfigurationItem { CommandName = "PTDSFV", IsVisible = DeviceModelId.EndsWith("Cond"), IsEnabled = true, Value = 0.0, ValueType = typeof(float) });
			Add("CondCalMethod", new DeviceConfigurationItem { CommandName = "PCAA", IsVisible = DeviceModelId.EndsWith("Cond"), IsEnabled = true, Value = "0", ValueType = typeof(string) });
			Add("CondCalSolution", new DeviceConfigurationItem { CommandName = "PCASA", IsVisible = DeviceModelId.EndsWith("Cond"), IsEnabled = true, Value = "10", ValueType = typeof(string) });
			Add("CondCellConstant", new DeviceConfigurationItem { CommandName = "PCAC", IsVisible = DeviceModelId.EndsWith("Cond"), IsEnabled = true, Value = 1.0, ValueType = typeof(float) });

			Add("OxyMeasType", new DeviceConfigurationItem { CommandName = "POMA", IsVisible = DeviceModelId.EndsWith("Oxy"), IsEnabled = true, Value = "-1", ValueType = typeof(string) });
			// IsInTap is read from the DeviceModel singleton only here, when the list is built. A
			// later change to it does not update this entry's visibility.
			Add("OxySalinity", new DeviceConfigurationItem { CommandName = "PSAV", IsVisible = DeviceModelId.EndsWith("Oxy") && !DeviceModel.Instance.IsInTap, IsEnabled = true, Value = 0, ValueType = typeof(float) });
			Add("OxyCalTimer", new DeviceConfigurationItem { CommandName = "PCATI", IsVisible = DeviceModelId.EndsWith("Oxy"), IsEnabled = true, Value = 0, ValueType = typeof(int) });

			// Mode and interval apply to every model. Each difference value below is shown only
			// for the model suffix its measurement belongs to.
			Add("DeviceLoggerMode", new DeviceConfigurationItem { CommandName = "PRCS", IsVisible = true, IsEnabled = true, Value = "0", ValueType = typeof(string) });
			Add("LoggerInterval", new DeviceConfigurationItem { CommandName = "PRCTI", IsVisible = true, IsEnabled = true, Value = 5, ValueType = typeof(int) });
			Add("LoggerDifferenceValuePh", new DeviceConfigurationItem { CommandName = "PRCD0", IsVisible = DeviceModelId.EndsWith("pH"), IsEnabled = true, Value = 0, ValueType = typeof(float) });
			Add("LoggerDifferenceValueVoltage", new DeviceConfigurationItem { CommandName = "PRCD1", IsVisible = DeviceModelId.EndsWith("pH"), IsEnabled = true, Value = 0, ValueType = typeof(float) });
			Add("LoggerDifferenceValueConductance", new DeviceConfigurationItem { CommandName = "PRCD3", IsVisible = DeviceModelId.EndsWith("Cond"), IsEnabled = true, Value = 0, ValueType = typeof(float) });
			Add("LoggerDifferenceValueSalinity", new DeviceConfigurationItem { CommandName = "PRCDSAL", IsVisible = DeviceModelId.EndsWith("Cond"), IsEnabled = true, Value = 1, ValueType = typeof(float) });
			Add("LoggerDifferenceValueTds", new DeviceConfigurationItem { CommandName = "PRCDTDS", IsVisible = DeviceModelId.EndsWith("Cond"), IsEnabled = true, Value = 0.1, ValueType = typeof(float) });
			Add("LoggerDifferenceValueConcentration", new DeviceConfigurationItem { CommandName = "PRCD4", IsVisible = DeviceModelId.EndsWith("Oxy"), IsEnabled = true, Value = 1, ValueType = typeof(float) });
			Add("LoggerDifferenceValueSaturation", new DeviceConfigurationItem { CommandName = "PRCD7", IsVisible = DeviceModelId.EndsWith("Oxy"), IsEnabled = true, Value = 0.1, ValueType = typeof(float) });
		}

	}
}
