/*
 * Builds the table of settings that the configuration views offer for this device, one table per
 * measuring channel. The public constructor fills channel 1 and, when the shared DeviceModel
 * reports more than one channel, builds one more instance for channel 2 and keeps it in _Second.
 * Each entry pairs a lookup key with a DeviceConfigurationItem holding a command name, a parameter
 * name, a starting value, a value type and visibility flags. Visibility is worked out once, at
 * construction, from substrings of the device type, the version number and DeviceModel state. Only
 * channel 1 gets the general and logger settings; every channel gets the memo, sensor-control, pH,
 * conductivity and oxygen settings.
 */
using System;
using System.Linq;
using System.Text;
using Landezo.Models;
using Landezo.Devices;



namespace Landezo.Configuration
{
	/// <summary>
	/// Holds the entries through the keyed Add inherited from ConfigurationItemList. A channel-1
	/// instance may point to a channel-2 sibling, but that sibling never gets one of its own.
	/// </summary>
	class PortavoConfiguration : ConfigurationItemList
	{

		#region Properties

		/// <summary>
		/// Static shortcut to the running WPF application object; nothing in the constructors reads
		/// it.
		/// </summary>
		public static System.Windows.Application CurrentApplication
		{
			get
			{
				return System.Windows.Application.Current;
			}
		}

		/// <summary>
		/// Static shortcut to the shared DeviceModel instance. The constructors read IsMultiChannel
		/// and LanguageVariant from it, so that instance must hold the connected device's data
		/// before a configuration is built, or the channel count and language visibility will
		/// follow stale values.
		/// </summary>
		public static DeviceModel Device
		{
			get
			{
				return DeviceModel.Instance;
			}
		}

		/// <summary>
		/// Static shortcut to the shared DeviceManager instance; nothing in the constructors reads
		/// it.
		/// </summary>
		public static DeviceManager DeviceManager
		{
			get
			{
				return DeviceManager.Instance;
			}
		}

		#endregion






		/// <summary>
		/// Builds the sibling table for another channel with the same device type and version as
		/// this one. It calls the private constructor, which never calls AddChannel, so the chain
		/// stops after one extra level.
		/// </summary>
		private void AddChannel(int channel)
		{
			// Overwrites any earlier sibling; the public constructor calls this only once, for
			// channel 2.
			_Second = new PortavoConfiguration(this.DeviceType, this.Version, channel);

		}

		/// <summary>
		/// Chains to the private constructor as channel 1, so every general and logger entry is in
		/// place before the multi-channel check runs.
		/// </summary>
		public PortavoConfiguration(string deviceType, int nVersion) : this(deviceType, nVersion, 1)
		{
			// For a single-channel device _Second is not set here, so any code that reads it must
			// allow for it being absent.
			if (Device.IsMultiChannel)
				AddChannel(2);
		}




		/// <summary>
		/// Fills one channel's table. The channel number alone decides which groups go in: 1 adds
		/// the general and logger groups, and any other value adds only the per-channel measurement
		/// groups.
		/// </summary>
		private PortavoConfiguration(string deviceType, int nVersion, int channel)
		{
			
			// A null device type becomes an empty string so that every DeviceType.Contains call
			// below returns false instead of throwing. With an empty type, every item gated on
			// "907" or "904" is hidden.
			this.DeviceType = deviceType == null ? "" : deviceType;
			
			
			
			// Stored so that AddChannel can pass the same version on to the channel-2 sibling; the
			// visibility checks below read the parameter nVersion directly.
			this.Version = nVersion;
			this.Channel = channel;

			#region General

			// Device-wide settings go only into the channel-1 table, so a channel-2 table never
			// holds a second copy of them.
			if (channel == 1)
			{
				#region Int

				// Kept invisible but enabled. Like most Int32 entries here, it starts at -1 rather
				// than at a real setting.
				this.Add("OperatingMode", new DeviceConfigurationItem() { CommandName = "OperatingMode", CommandParameterName = "Mode", IsVisible = false, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });



				
				// Temperature and conductivity unit are both shown for every device type.
				this.Add("TemperatureUnit", new DeviceConfigurationItem() { CommandName = "TemperatureUnit", CommandParameterName = "Unit", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
				this.Add("CondUnit", new DeviceConfigurationItem() { CommandName = "CondUnit", CommandParameterName = "Unit", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) }); 
				
				// IsEnabled is not set here, unlike its neighbours, so this entry keeps whatever
				// the item type uses by default.
				this.Add("TemperatureManual", new DeviceConfigurationItem() { CommandName = "TemperatureManual", CommandParameterName = "Temperature", IsVisible = true, Value = -1, ValueType = typeof(float) });


				// DeviceLanguage and DeviceLanguage2 share one command and parameter name and
				// differ only in which LanguageVariant shows them. A "907" device with variant 0
				// shows the first, variant 1 shows the second, and any other variant or device
				// type hides both.
				this.Add("DeviceLanguage", new DeviceConfigurationItem() { CommandName = "DeviceLanguage", CommandParameterName = "Language", IsVisible = DeviceType.Contains("907") && Device.LanguageVariant == 0, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
				this.Add("DeviceLanguage2", new DeviceConfigurationItem() { CommandName = "DeviceLanguage", CommandParameterName = "Language", IsVisible = DeviceType.Contains("907") && Device.LanguageVariant == 1, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });

				// Display look is shown only when the device type contains "907".
				this.Add("DisplayLookAdvanced", new DeviceConfigurationItem() { CommandName = "DisplayLookAdvanced", CommandParameterName = "Look", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });



				
				// The basic date-format key uses the same command as the advanced one below, and
				// the two visibility tests are exact opposites on "907", so exactly one of them is
				// shown. Example: type "904" shows this entry and hides DateFormatAdvanced.
				this.Add("DateFormatBasic", new DeviceConfigurationItem() { CommandName = "DateFormatAdvanced", CommandParameterName = "Format", IsVisible = !DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });


				// The value is held as a DateTime under the parameter name SecondsSince2000; this
				// table only sets the starting value and does no conversion.
				this.Add("DateTime", new DeviceConfigurationItem() { CommandName = "Time", CommandParameterName = "SecondsSince2000", IsVisible = true, IsEnabled = true, Value = new DateTime(2000, 1, 1), ValueType = typeof(DateTime) });

				
				// The "907" counterpart of DateFormatBasic, sharing its command name.
				this.Add("DateFormatAdvanced", new DeviceConfigurationItem() { CommandName = "DateFormatAdvanced", CommandParameterName = "Format", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
				this.Add("TimeFormat", new DeviceConfigurationItem() { CommandName = "TimeFormat", CommandParameterName = "Format", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });

				// The basic and advanced turn-off entries follow the same scheme as the date
				// format: one command name and opposite "907" tests. Unlike most entries, they
				// start at 0 with an unsigned type.
				this.Add("TurnOffTimeBasic", new DeviceConfigurationItem() { CommandName = "TurnOffTimeAdvanced", CommandParameterName = "Time", IsVisible = !DeviceType.Contains("907"), IsEnabled = true, Value = 0, ValueType = typeof(UInt32) });
				this.Add("TurnOffTimeAdvanced", new DeviceConfigurationItem() { CommandName = "TurnOffTimeAdvanced", CommandParameterName = "Time", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = 0, ValueType = typeof(UInt32) });

				// Display timeout and brightness are shown only when the device type contains
				// "907".
				this.Add("TurnOffDisplayTimeAdvanced", new DeviceConfigurationItem() { CommandName = "TurnOffDisplayTimeAdvanced", CommandParameterName = "Time", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });

				this.Add("DisplayBrightnessAdvanced", new DeviceConfigurationItem() { CommandName = "DisplayBrightnessAdvanced", CommandParameterName = "Brightness", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });



				// Printer language and paper size are shown for every device type.
				this.Add("PrinterLanguage", new DeviceConfigurationItem() { CommandName = "PrinterLanguage", CommandParameterName = "PrinterLanguage", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
				this.Add("PrinterPaperSize", new DeviceConfigurationItem() { CommandName = "PrinterPaperSize", CommandParameterName = "PrinterPaperSize", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
				
				// Hidden but enabled; the key and command name are spelt as they stand, and
				// anything that looks up this entry must use the same spelling.
				this.Add("UserManangementEnabled", new DeviceConfigurationItem() { CommandName = "UserManangement", CommandParameterName = "Enabled", IsVisible = false, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });

				// The PIN entries are hidden and marked IsCrypt. Calibration and configuration
				// PINs start as null.
				this.Add("PinCalibration", new DeviceConfigurationItem() { CommandName = "PinCalibration", CommandParameterName = "Pin", IsVisible = false, IsEnabled = true, IsCrypt = true, Value = null, ValueType = typeof(UInt16) });
				this.Add("PinConfiguration", new DeviceConfigurationItem() { CommandName = "PinConfiguration", CommandParameterName = "Pin", IsVisible = false, IsEnabled = true, IsCrypt = true, Value = null, ValueType = typeof(UInt16) });
				// The explicit UInt16 cast makes the boxed value a UInt16, matching ValueType; a
				// bare 0 would box as Int32.
				this.Add("PinLogging", new DeviceConfigurationItem() { CommandName = "PinLogging", CommandParameterName = "Pin", IsVisible = false, IsEnabled = true, IsCrypt = true, Value = (UInt16)0, ValueType = typeof(UInt16) });
				// One command carrying 30 sub-parameters: five user slots, prefixed 00 to 04, with
				// the same six fields in the same order (name, PIN, three rights, reserve). Names
				// are string values typed with UTF8Encoding, and each slot's PIN is marked
				// IsCrypt. LogRight is visible only for "907" at version 11000 or higher; for
				// example, version 10500 hides all five. Keep the slots in step when a field is
				// added.
				this.Add("UserAuthorization", new DeviceConfigurationItem() { CommandName = "UserAuthorization", IsVisible = false, IsEnabled = true, MultiParam = new DeviceConfigurationItem[]{
						new DeviceConfigurationItem(){CommandParameterName = "00-UserName", Value = "", ValueType = typeof(UTF8Encoding)},new DeviceConfigurationItem(){CommandParameterName = "00-UserPin", IsCrypt = true, Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "00-CalRight", Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "00-ConfRight", Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "00-LogRight", IsVisible = DeviceType.Contains("907")&&nVersion >= 11000, Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "00-Reserve", Value = null, ValueType = typeof(byte[])},new DeviceConfigurationItem(){CommandParameterName = "01-UserName", Value = "", ValueType = typeof(UTF8Encoding)},new DeviceConfigurationItem(){CommandParameterName = "01-UserPin", IsCrypt = true, Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "01-CalRight", Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "01-ConfRight", Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "01-LogRight", IsVisible = DeviceType.Contains("907")&&nVersion >= 11000, Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "01-Reserve", Value = null, ValueType = typeof(byte[])},new DeviceConfigurationItem(){CommandParameterName = "02-UserName", Value = "", ValueType = typeof(UTF8Encoding)},new DeviceConfigurationItem(){CommandParameterName = "02-UserPin", IsCrypt = true, Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "02-CalRight", Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "02-ConfRight", Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "02-LogRight", IsVisible = DeviceType.Contains("907")&&nVersion >= 11000, Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "02-Reserve", Value = null, ValueType = typeof(byte[])},new DeviceConfigurationItem(){CommandParameterName = "03-UserName", Value = "", ValueType = typeof(UTF8Encoding)},new DeviceConfigurationItem(){CommandParameterName = "03-UserPin", IsCrypt = true, Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "03-CalRight", Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "03-ConfRight", Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "03-LogRight", IsVisible = DeviceType.Contains("907")&&nVersion >= 11000, Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "03-Reserve", Value = null, ValueType = typeof(byte[])},new DeviceConfigurationItem(){CommandParameterName = "04-UserName", Value = "", ValueType = typeof(UTF8Encoding)},new DeviceConfigurationItem(){CommandParameterName = "04-UserPin", IsCrypt = true, Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "04-CalRight", Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "04-ConfRight", Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "04-LogRight", IsVisible = DeviceType.Contains("907")&&nVersion >= 11000, Value = null, ValueType = typeof(UInt16)},new DeviceConfigurationItem(){CommandParameterName = "04-Reserve", Value = null, ValueType = typeof(byte[])}
					}
				});
				// Second display selection is shown only when the device type contains "904", and
				// it lives only in channel 1, unlike PhDisplay1 below.
				this.Add("Display2", new DeviceConfigurationItem() { CommandName = "Display2", CommandParameterName = "Display2", IsVisible = DeviceType.Contains("904"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
				#endregion

			}

			#endregion

			// From here on, entries are added for every channel, so a channel-2 table gets its own
			// copies under the same keys.
			this.Add("MemoLog", new DeviceConfigurationItem() { CommandName = "MemoLog", CommandParameterName = "Enabled", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
			this.Add("MemoTag", new DeviceConfigurationItem() { CommandName = "MemoTag", CommandParameterName = "Enabled", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
			
			// Each sensor control comes as a pair: a Mode entry and a separate entry, under its
			// own command name, for the type, tag or group value. All six are hidden and start at
			// 0 or an empty string.
			this.Add("SensorTypeControlMode", new DeviceConfigurationItem() { CommandName = "SensorTypeControl", CommandParameterName = "Mode", IsVisible = false, IsEnabled = true, Value = 0, ValueType = typeof(UInt32) });
			// The sensor type is a string value whose ValueType is UTF8Encoding, the same marker
			// used for user names.
			this.Add("SensorTypeControlType", new DeviceConfigurationItem() { CommandName = "SensorTypeControlType", CommandParameterName = "Type", IsVisible = false, IsEnabled = true, Value = "", ValueType = typeof(UTF8Encoding) });

			this.Add("SensorTagControlMode", new DeviceConfigurationItem() { CommandName = "SensorTagControl", CommandParameterName = "Mode", IsVisible = false, IsEnabled = true, Value = 0, ValueType = typeof(UInt32) });
			// The tag is also a string value, but its ValueType is ASCIIEncoding, so code that
			// branches on ValueType treats it differently from the UTF8Encoding entries.
			this.Add("SensorTagControlTag", new DeviceConfigurationItem() { CommandName = "SensorTagControlTag", CommandParameterName = "Tag", IsVisible = false, IsEnabled = true, Value = "", ValueType = typeof(ASCIIEncoding) });

			// Group mode and group value are both UInt32 and start at 0.
			this.Add("SensorGroupControlMode", new DeviceConfigurationItem() { CommandName = "SensorGroupControl", CommandParameterName = "Mode", IsVisible = false, IsEnabled = true, Value = 0, ValueType = typeof(UInt32) });
			this.Add("SensorGroupControlGroup", new DeviceConfigurationItem() { CommandName = "SensorGroupControlGroup", CommandParameterName = "Group", IsVisible = false, IsEnabled = true, Value = 0, ValueType = typeof(UInt32) });

			
			
			#region PH


			// pH display format is shown for "907"; the separate display entry below is shown for
			// "904".
			this.Add("PhDisplayFormat", new DeviceConfigurationItem() { CommandName = "PhDisplayFormat", CommandParameterName = "Format", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
			this.Add("PhDisplay1", new DeviceConfigurationItem() { CommandName = "PhDisplay1", CommandParameterName = "Display", IsVisible = DeviceType.Contains("904"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });


			// pH wastage is shown only when the device type contains "907".
			this.Add("PhWastageEnabled", new DeviceConfigurationItem() { CommandName = "PhWastageEnabled", CommandParameterName = "Enabled", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });

			// The calibration timer switch starts at 0 and is shown everywhere. Its monitoring
			// switch needs "907" at version 11000 or higher, so "907" at 10999 hides it.
			this.Add("PhCalTimerEnabled", new DeviceConfigurationItem() { CommandName = "PhCalTimerEnabled", CommandParameterName = "Enabled", IsVisible = true, IsEnabled = true, Value = 0, ValueType = typeof(Int32) });
			this.Add("PhCalTimerMonitoringEnabled", new DeviceConfigurationItem() { CommandName = "PhCalTimerMonitoringEnabled", CommandParameterName = "Enabled", IsVisible = DeviceType.Contains("907")&&nVersion >= 11000, IsEnabled = true, Value = 0, ValueType = typeof(Int32) });
			
			// Timer, calibration mode and calibration points start at -1 and are shown for every
			// device type.
			this.Add("PhCalTimer", new DeviceConfigurationItem() { CommandName = "PhCalTimer", CommandParameterName = "Timer", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });

			this.Add("PhCalMode", new DeviceConfigurationItem() { CommandName = "PhCalMode", CommandParameterName = "Mode", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
			this.Add("PhCalPoints", new DeviceConfigurationItem() { CommandName = "PhCalPoints", CommandParameterName = "Points", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });

			// The SOP entries are hidden. SopPoints starts at 2 and the check switch at 0, yet the
			// check delta next to them is visible.
			this.Add("PhSopCalPoints", new DeviceConfigurationItem() { CommandName = "PhSopCalPoints", CommandParameterName = "SopPoints", IsVisible = false, IsEnabled = true, Value = 2, ValueType = typeof(Int32) });
			
			this.Add("PhSOPCalCheck", new DeviceConfigurationItem() { CommandName = "PhSOPCalCheck", CommandParameterName = "Enabled", IsVisible = false, IsEnabled = true, Value = 0, ValueType = typeof(Int32) });
			this.Add("PhSOPCalCheckDelta", new DeviceConfigurationItem() { CommandName = "PhSOPCalCheckDelta", CommandParameterName = "CheckDelta", IsVisible = true, IsEnabled = true, Value = 0.05, ValueType = typeof(float) });

			// The buffer set choice is an Int32. The user buffer set holds a jagged double array
			// and starts as null until a value is assigned.
			this.Add("PhBufferSet", new DeviceConfigurationItem() { CommandName = "PhBufferSet", CommandParameterName = "BufferSet", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
			this.Add("PhUserBufferSet", new DeviceConfigurationItem() { CommandName = "PhUserBufferSet", CommandParameterName = "BufferArray", IsEnabled = true, IsVisible = true, Value = null, ValueType = typeof(double[][]) });


			// Each constructor call allocates new four-element arrays, so the channel-1 and
			// channel-2 tables never share SOP buffer storage.
			this.Add("PhSopBufferSets", new DeviceConfigurationItem() { CommandName = "PhSOPCalBufferSet", CommandParameterName = "BufferSets", IsVisible = false, IsEnabled = true, Value = new ushort[4], ValueType = typeof(ushort[]) });
			this.Add("PhSopBufferNominal", new DeviceConfigurationItem() { CommandName = "PhSOPCalBufferNominal", CommandParameterName = "BufferNominals", IsVisible = false, IsEnabled = true, Value = new float[4], ValueType = typeof(float[]) });


			#endregion


			#region Cond

			// Measuring type is shown everywhere. The Psi switch is shown only for "904" and the
			// unit range only for "907".
			this.Add("CondMeasType", new DeviceConfigurationItem() { CommandName = "CondMeasType", CommandParameterName = "MeasType", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
			this.Add("CondPsiEnabled", new DeviceConfigurationItem() { CommandName = "CondPsiEnabled", CommandParameterName = "Enabled", IsVisible = DeviceType.Contains("904"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });

			this.Add("CondUnitRange", new DeviceConfigurationItem() { CommandName = "CondUnitRange", CommandParameterName = "RangeSelection", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
			
			
			// Tk selection is a UInt16 starting at 1. The Tk value, its temperature and the TDS
			// factor also start at 1 and are shown on every device.
			this.Add("CondTkSelection", new DeviceConfigurationItem() { CommandName = "CondTkSelection", CommandParameterName = "Selection", IsVisible = true, IsEnabled = true, Value = 1, ValueType = typeof(UInt16) });
			this.Add("CondTk", new DeviceConfigurationItem() { CommandName = "CondTk", CommandParameterName = "Tk", IsVisible = true, IsEnabled = true, Value = 1, ValueType = typeof(float) });
			this.Add("CondTkTemperature", new DeviceConfigurationItem() { CommandName = "CondTkTemperature", CommandParameterName = "Temperature", IsVisible = true, IsEnabled = true, Value = 1, ValueType = typeof(float) });
			this.Add("CondTdsFactor", new DeviceConfigurationItem() { CommandName = "CondTdsFactor", CommandParameterName = "TdsFactor", IsVisible = true, IsEnabled = true, Value = 1, ValueType = typeof(float) });



			// Two routes make this visible: any "907", or "904" at version 10300 or higher.
			// Example: "904" at 10299 hides it, and at 10300 shows it.
			this.Add("CondSolution", new DeviceConfigurationItem() { CommandName = "CondSolution", CommandParameterName = "Solution", IsVisible = DeviceType.Contains("907")||(DeviceType.Contains("904") && nVersion >= 10300), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });



			// Calibration mode is shown everywhere; the calibration solution is shown only for
			// "907".
			this.Add("CondCalMode", new DeviceConfigurationItem() { CommandName = "CondCalMode", CommandParameterName = "CalMode", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
			this.Add("CondCalSolution", new DeviceConfigurationItem() { CommandName = "CondCalSolution", CommandParameterName = "Solution", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });


	
			#endregion

			
			#region Oxy
			
			// Medium and humidity share one gate: "907" from version 11000 or "904" from version
			// 10400. Example: "904" at 10400 shows both, and "907" at 10400 shows neither.
			this.Add("OxyMeasMedium", new DeviceConfigurationItem() { CommandName = "OxyMeasMedium", CommandParameterName = "Medium", IsVisible = (DeviceType.Contains("907")&&nVersion >= 11000)||(DeviceType.Contains("904")&&nVersion >= 10400), IsEnabled = true, Value = 0, ValueType = typeof(Int32) });
			this.Add("OxyMeasType", new DeviceConfigurationItem() { CommandName = "OxyMeasType", CommandParameterName = "MeasType", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
			this.Add("OxyMeasHumidity", new DeviceConfigurationItem() { CommandName = "OxyMeasHumidity", CommandParameterName = "Humidity", IsVisible = (DeviceType.Contains("907") && nVersion >= 11000) || (DeviceType.Contains("904") && nVersion >= 10400), IsEnabled = true, Value = 0, ValueType = typeof(float) });

			// Calibration method and measuring type are Int32 and start at -1 on every device.
			this.Add("OxyCalMethod", new DeviceConfigurationItem() { CommandName = "OxyCalMethod", CommandParameterName = "CalMethod", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });

			// Oxygen wastage mirrors the pH one but starts at 0 instead of -1.
			this.Add("OxyWastageEnabled", new DeviceConfigurationItem() { CommandName = "OxyWastageEnabled", CommandParameterName = "Enabled", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = 0, ValueType = typeof(Int32) });

			// Same pair as for pH: the enable switch is always shown, and monitoring needs "907"
			// at version 11000 or higher.
			this.Add("OxyCalTimerEnabled", new DeviceConfigurationItem() { CommandName = "OxyCalTimerEnabled", CommandParameterName = "Enabled", IsVisible = true, IsEnabled = true, Value = 0, ValueType = typeof(Int32) });
			this.Add("OxyCalTimerMonitoringEnabled", new DeviceConfigurationItem() { CommandName = "OxyCalTimerMonitoringEnabled", CommandParameterName = "Enabled", IsVisible = DeviceType.Contains("907")&&nVersion >= 11000, IsEnabled = true, Value = 0, ValueType = typeof(Int32) });
			
			// This timer's parameter is named CalTimer, not Timer as in the pH group, so code that
			// reads or writes parameters by name must use it as written.
			this.Add("OxyCalTimer", new DeviceConfigurationItem() { CommandName = "OxyCalTimer", CommandParameterName = "CalTimer", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });

			// Salinity is a float starting at -1 and is shown on every device.
			this.Add("OxySalinity", new DeviceConfigurationItem() { CommandName = "OxySalinity", CommandParameterName = "Salinity", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(float) });

			// Altitude is offered to "904"; pressure correction and manual pressure are offered to
			// "907".
			this.Add("OxyAltitude", new DeviceConfigurationItem() { CommandName = "OxyAltitude", CommandParameterName = "Altitude", IsVisible = DeviceType.Contains("904"), IsEnabled = true, Value = -1, ValueType = typeof(float) });
			this.Add("OxyPressureCorrection", new DeviceConfigurationItem() { CommandName = "OxyPressureCorrection", CommandParameterName = "Correction", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
			this.Add("OxyPressureManual", new DeviceConfigurationItem() { CommandName = "OxyPressureManual", CommandParameterName = "Pressure", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(float) });
			
		
			#endregion

			


			#region Logger

			// Logger entries, like the general ones, exist only in the channel-1 table.
			if (channel == 1)
			{
				// These two keys have no command name and the parameter name "NOTHING"; they are
				// the only top-level entries here without a command. Both are visible only for
				// "907".
				this.Add("LoggerTags", new DeviceConfigurationItem() { CommandName = null, CommandParameterName = "NOTHING", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
				this.Add("LoggerAnnotations", new DeviceConfigurationItem() { CommandName = null, CommandParameterName = "NOTHING", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
			}

			#region Int

			// Reopens the channel-1 check for the logger settings. Any entry that needs a command
			// goes in this block.
			if (channel == 1)
			{
				// Store mode is shown only for "907"; logger type and interval are shown for all
				// device types.
				this.Add("LoggerStoreMode", new DeviceConfigurationItem() { CommandName = "LoggerStoreMode", CommandParameterName = "Mode", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });

				
				this.Add("LoggerType", new DeviceConfigurationItem() { CommandName = "LoggerType", CommandParameterName = "Type", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
			
				// The interval is declared UInt16 but starts at the same -1 as the Int32 entries,
				// so a value read before it is first set is still -1.
				this.Add("LoggerInterval", new DeviceConfigurationItem() { CommandName = "LoggerInterval", CommandParameterName = "Time", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(UInt16) });
				
				// Each difference-logging setting is a pair: an Int32 enable flag and a float
				// threshold, both starting at -1. There is one pair for the measured value and one
				// for temperature.
				this.Add("LoggerDiffValueEnabled", new DeviceConfigurationItem() { CommandName = "LoggerDiffValueEnabled", CommandParameterName = "Enabled", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
				this.Add("LoggerDiffValue", new DeviceConfigurationItem() { CommandName = "LoggerDiffValue", CommandParameterName = "Value", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(float) });


				this.Add("LoggerDiffTemperatureValueEnabled", new DeviceConfigurationItem() { CommandName = "LoggerDiffTemperatureValueEnabled", CommandParameterName = "Enabled", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
				this.Add("LoggerDiffTemperatureValue", new DeviceConfigurationItem() { CommandName = "LoggerDiffTemperatureValue", CommandParameterName = "Value", IsVisible = true, IsEnabled = true, Value = -1, ValueType = typeof(float) });


				// The threshold intervals, minimum and maximum are shown only when the device type
				// contains "907".
				this.Add("LoggerThresholdBasicInterval", new DeviceConfigurationItem() { CommandName = "LoggerThresholdBasicInterval", CommandParameterName = "Time", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
				this.Add("LoggerThresholdEventInterval", new DeviceConfigurationItem() { CommandName = "LoggerThresholdEventInterval", CommandParameterName = "Time", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(Int32) });

				this.Add("LoggerThresholdMinimum", new DeviceConfigurationItem() { CommandName = "LoggerThresholdMinimum", CommandParameterName = "Value", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(float) });
				this.Add("LoggerThresholdMaximum", new DeviceConfigurationItem() { CommandName = "LoggerThresholdMaximum", CommandParameterName = "Value", IsVisible = DeviceType.Contains("907"), IsEnabled = true, Value = -1, ValueType = typeof(float) });

				
				// Soft-key function needs "907" at version 10100 or higher, a lower gate than the
				// 11000 used elsewhere. Example: "907" at 10500 shows it while still hiding
				// LogRight and the monitoring switches.
				this.Add("LoggerSoftKey", new DeviceConfigurationItem() { CommandName = "LoggerSoftKey", CommandParameterName = "Function", IsVisible = DeviceType.Contains("907") && nVersion >= 10100, IsEnabled = true, Value = -1, ValueType = typeof(Int32) });
			}
			#endregion
			#endregion
		}

	}
}
