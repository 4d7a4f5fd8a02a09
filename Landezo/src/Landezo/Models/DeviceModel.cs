/*
 * Holds the state of the connected measuring device as one lazily created shared instance. Nearly
 * every property is stored through the ViewModelBase GetValue/SetValue pair, so bound views are
 * notified, and each getter supplies a default while nothing is stored. InitializeProperties wipes
 * those stored values, so every such property falls back to its default. A few setters also push
 * their value into the static UnitConverter, and IsConfigurationModified keeps its inverse in
 * step. The logger filter run reads DeviceLoggerSpaceUsed as its stop count and DeviceType to
 * decide whether annotations and tag names are fetched.
 */
using Landezo.Configuration;
using Landezo.Devices;
using Landezo.Types;
using Landezo.Utils;
using Landezo.ViewModel;
using PortavoDeviceTypes = Landezo.Types.PortavoDeviceTypes;
using Landezo.BindingConverter;

namespace Landezo.Models
{
    internal class DeviceModel : ViewModelBase
    {
        #region instance and properties

        /// <summary>
        /// Stays null until Instance is first read; from then on every caller shares the same
        /// object.
        /// </summary>
        private static DeviceModel _instance;

        public static DeviceModel Instance
        {
            // The ?? assignment creates the instance only on the first read and returns the stored
            // one afterwards.
            get { return _instance ?? (_instance = new DeviceModel()); }
        }

        /// <summary>
        /// Resets the state of the device before a connect: every property reads its unset
        /// default again, so nothing of a previous device (Is907, IsInBootloader, ...) remains.
        /// </summary>
        public void InitializeProperties()
        {
            ClearValues();
        }

        public DeviceComposition DeviceComposition
        {
            get { return GetValue() as DeviceComposition; }
            set { SetValue(value); }
        }

        /// <summary>
        /// Kept in a plain field rather than the GetValue store, so this property raises its own
        /// PropertyChanged by name on every set, even when the value is unchanged.
        /// </summary>
        private DeviceParameters _DeviceParameters;
        public DeviceParameters DeviceParameters
        {
            get { return _DeviceParameters; }
            set { _DeviceParameters = value; OnPropertyChanged("DeviceParameters"); }
        }

        /// <summary>
        /// These three are plain auto-properties with internal setters, so changing them raises no
        /// change notification.
        /// </summary>
        public string ProjectId { get; internal set; }
        public string Project { get; internal set; }
        public string DeviceModelVersion { get; internal set; }
        /// <summary>
        /// Maps the version string to a number. An empty string gives 999, "12" gives 12, and null
        /// or a non-numeric text such as "1.2" gives 0, because int.TryParse fails on both.
        /// </summary>
        public int DeviceModelVersionInt
        {
            get
            {
                int retVal = 0;
                if (DeviceModelVersion == "") return 999;
                else if (int.TryParse(DeviceModelVersion, out retVal)) return retVal;
                else return 0;
            }
        }

        public string CurrentUser
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public bool IsLoggedIn
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsSecureConf
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsSecureLog
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool AccessRightConf
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool AccessRightLog
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }


        public bool IsInBootloader
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsBusy
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsConfigurationLoaded
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Setting this also writes the inverse into IsConfigurationUnModified. Both unset defaults
        /// (false here, true there) already agree, so the pair stays consistent.
        /// </summary>
        public bool IsConfigurationModified
        {
            get { return (bool)(GetValue() ?? false); }
            set
            {
                SetValue(value);
                IsConfigurationUnModified = !value;
            }
        }

        /// <summary>
        /// The setter is private, so only IsConfigurationModified can change this value.
        /// </summary>
        public bool IsConfigurationUnModified
        {
            get { return (bool)(GetValue() ?? true); }
            private set { SetValue(value); }
        }

        public ConfigurationItemList Configuration
        {
            get { return GetValue() as ConfigurationItemList; }
            set { SetValue(value); }
        }

        /// <summary>
        /// A single shared empty configuration, returned whenever none is stored, so readers of
        /// PortavoConfiguration never get null.
        /// </summary>
        private static readonly PortavoConfiguration EmptyPortavoConfiguration = new PortavoConfiguration("",0);
        public ConfigurationItemList PortavoConfiguration
        {
            get { return GetValue() as ConfigurationItemList ?? EmptyPortavoConfiguration; }
            set { SetValue(value); }
        }

        /// <summary>
        /// While nothing is stored, each read returns a fresh list that is not passed to SetValue.
        /// Items added to it are therefore lost on the next read; assign a list to keep it.
        /// </summary>
        public DeviceMessageList DeviceMessageList
        {
            get { return (DeviceMessageList)GetValue() ?? new DeviceMessageList(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Defaults to true, so a device counts as having no sensor until a value is set.
        /// </summary>
        public bool IsNoSensor
        {
            get { return (bool)(GetValue() ?? true); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Same pattern as DeviceMessageList: while unset, each read returns a new, unstored
        /// collection.
        /// </summary>
        public MeasValueCollection MeasValueCollection
        {
            get { return (MeasValueCollection)GetValue() ?? new MeasValueCollection(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The unset default is -1, which lies outside the non-negative values a type index would
        /// normally take.
        /// </summary>
        public int MeasValueCollectionType
        {
            get { return (int)(GetValue() ?? -1); }
            set { SetValue(value); }
        }

        public bool UseTurnOffTimeBasic
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public string SerialNumber
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public string FirmwareVersion
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        /// <summary>
        /// The default is written as 0u because unboxing needs the exact stored type. A boxed int 0
        /// cast to uint would throw InvalidCastException, so any value stored here must also be a
        /// uint.
        /// </summary>
        public uint FirmwareVersionNumber
        {
            get { return (uint)(GetValue() ?? 0u); }
            set { SetValue(value); }
        }

        public string FirmwareBuild
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public string HardwareVersion
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        /// <summary>
        /// The logger retrieval checks whether this text contains "907" before it fetches
        /// annotation texts and tag names for each entry.
        /// </summary>
        public string DeviceType
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public string DeviceModelId
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        public string DeviceModelName
        {
            get { return GetValue() as string; }
            set { SetValue(value); }
        }

        /// <summary>
        /// The default is cast to ushort for the same unboxing reason as the uint defaults.
        /// </summary>
        public ushort DeviceVariant
        {
            get { return (ushort)(GetValue() ?? (ushort)0); }
            set { SetValue(value); }
        }

        public int BatteryType
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }


        public bool HasLoggerFilter
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool HasFreeCal
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool HasModelName
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool HasRadarCharts
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool HasDeviceLoggerStatus
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }
        
        /// <summary>
        /// Unlike the other Has flags, this one defaults to true while unset.
        /// </summary>
        public bool HasConfigurationReset
        {
            get { return (bool)(GetValue() ?? true); }
            set { SetValue(value); }
        }

        public bool CanPh
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanCond
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanOxy
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanOrp
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanMemosens
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanFirmwareUpgrade
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanRussian
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanChinese
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanKorean
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanTripleLogs
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanAirPressure
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanPhSlopeAbsolute
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanPhZeroMv
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanSensorTag
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }


        public bool CanSop
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanPrint
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool CanTemperatureCal
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool Is907
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool Is904
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsInTap
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsMultiChannel
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public bool IsEx
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public uint TanOptions
        {
            get { return (uint)(GetValue() ?? 0u); }
            set { SetValue(value); }
        }

        public ushort LanguageVariant
        {
            get { return (ushort)(GetValue() ?? (ushort)0); }
            set { SetValue(value); }
        }

        public SensorModel Sensor1
        {
            get { return GetValue() as SensorModel; }
            set { SetValue(value); }
        }

        public SensorModel Sensor2
        {
            get { return GetValue() as SensorModel; }
            set { SetValue(value); }
        }

        public int MemoLogSpaceFree
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public int MemoLogSpaceUsed
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public double MemoLogSpacePercentage
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        public int CurrentLoggerMeasType
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public bool DeviceLoggerRunning
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        public int DeviceLoggerSpaceFree
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The logger filter run copies this into its MaxCount and returns early once ReadCount
        /// reaches it. At the default 0, that check already holds after the first filter pass.
        /// </summary>
        public int DeviceLoggerSpaceUsed
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public int DeviceLoggerSpaceMax
        {
            get { return (int)(GetValue() ?? 0); }
            set { SetValue(value); }
        }

        public double DeviceLoggerSpacePercentage
        {
            get { return (double)(GetValue() ?? 0.0); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Returns null while unset; there is no empty-list default as on other list properties.
        /// </summary>
        public IndexList LoggerTagsList
        {
            get { return GetValue() as IndexList; }
            set { SetValue(value); }
        }

        public IndexList LoggerAnnotationsList
        {
            get { return GetValue() as IndexList; }
            set { SetValue(value); }
        }

        public bool IsLogNumberSupported
        {
            get { return (bool)(GetValue() ?? false); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Writes the negation into UnitConverter.IsTemperatureUnitFahrenheit before storing. The
        /// stored IsTemperatureUnitFahrenheit value is not touched, so setting Celsius to false
        /// leaves the Fahrenheit property reading its own stored value or false.
        /// </summary>
        public bool IsTemperatureUnitCelsius
        {
            get { return (bool)(GetValue() ?? true); }
            set
            {
                UnitConverter.IsTemperatureUnitFahrenheit = !value;
                SetValue(value); 
            }
        }

        /// <summary>
        /// Sets the same converter flag directly. Whichever of the two temperature setters ran last
        /// decides what UnitConverter uses.
        /// </summary>
        public bool IsTemperatureUnitFahrenheit
        {
            get { return (bool)(GetValue() ?? false); }
            set
            {
                UnitConverter.IsTemperatureUnitFahrenheit = value;
                SetValue(value);
            }
        }

        /// <summary>
        /// The unset default of true is not pushed into UnitConverter. The converter follows this
        /// property only after the setter has run at least once.
        /// </summary>
        public bool IsConductanceCm
        {
            get { return (bool)(GetValue() ?? true); }
            set
            {
                UnitConverter.IsConductanceCm = value;
                SetValue(value);
            }
        }

        public bool IsPsiOn904
        {
            get { return (bool)(GetValue() ?? false); }
            set 
            { 
                SetValue(value); 
            }
        }

        /// <summary>
        /// A plain stored value: unlike the unit properties, setting it does not touch
        /// UnitConverter.
        /// </summary>
        public int CondTkSelection
        {
            get { return (int)(GetValue() ?? 0); }

            set
            {
                SetValue(value);
            }
        }


        #endregion
    }
}
