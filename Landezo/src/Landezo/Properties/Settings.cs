/*
 * Gives typed access to per-user values kept by ApplicationSettingsBase, which stores them by name
 * in its indexer. Each property reads and writes the entry named like itself and casts it to the
 * property's type. When no user value is stored, the DefaultSettingValue text is parsed into that
 * type. Everyone shares the single Default instance, and values set here stay in memory until the
 * base class's Save is called.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace Landezo.Properties
{
    /// <summary>
    /// The user settings of the program (kept per user by the settings provider); the defaults
    /// here are those of App.config. MainWindow_* = -1 means "never saved"; Add*Versions are
    /// "firmware,model" lines, a "Debug:" prefix for entries shown in debug mode only.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that the shared indexer can be used from several
        /// threads; callers should use Default rather than create their own Settings.
        /// </summary>
        private static readonly Settings DefaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return DefaultInstance; }
        }

        /// <summary>
        /// Defaults to false. The key string in the getter and setter must equal the property name,
        /// because the base indexer looks the setting up by that name and throws
        /// SettingsPropertyNotFoundException for an unknown one.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Debug
        {
            get { return (bool)this["Debug"]; }
            set { this["Debug"] = value; }
        }

        /// <summary>
        /// An empty string is the value when no culture has been stored.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastSelectedCulture
        {
            get { return (string)this["LastSelectedCulture"]; }
            set { this["LastSelectedCulture"] = value; }
        }

        /// <summary>
        /// An empty string is the value when no device id has been stored.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastSelectedDeviceId
        {
            get { return (string)this["LastSelectedDeviceId"]; }
            set { this["LastSelectedDeviceId"] = value; }
        }

        /// <summary>
        /// The default text "1000" is parsed as an int.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1000")]
        public int UpdateIntervall
        {
            get { return (int)this["UpdateIntervall"]; }
            set { this["UpdateIntervall"] = value; }
        }

        /// <summary>
        /// Stored as a double, so fractional window positions keep their value.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public double MainWindow_Left
        {
            get { return (double)this["MainWindow_Left"]; }
            set { this["MainWindow_Left"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public double MainWindow_Top
        {
            get { return (double)this["MainWindow_Top"]; }
            set { this["MainWindow_Top"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public double MainWindow_Height
        {
            get { return (double)this["MainWindow_Height"]; }
            set { this["MainWindow_Height"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public double MainWindow_Width
        {
            get { return (double)this["MainWindow_Width"]; }
            set { this["MainWindow_Width"] = value; }
        }

        /// <summary>
        /// Declared as int rather than an enum type, so the -1 default fits.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int MainWindow_WindowState
        {
            get { return (int)this["MainWindow_WindowState"]; }
            set { this["MainWindow_WindowState"] = value; }
        }

        /// <summary>
        /// An empty string is the value when no printer has been stored.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SelectedPrinterName
        {
            get { return (string)this["SelectedPrinterName"]; }
            set { this["SelectedPrinterName"] = value; }
        }

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsLinePrinting
        {
            get { return (bool)this["IsLinePrinting"]; }
            set { this["IsLinePrinting"] = value; }
        }

        /// <summary>
        /// The default is a StringCollection in the XML form the settings serializer writes, an
        /// ArrayOfString, and it holds two lines, "02.01.00,1" and "02.02.00,2". Once a user value
        /// is stored, that value is used instead of this list.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue(@"<?xml version=""1.0"" encoding=""utf-16""?><ArrayOfString xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""><string>02.01.00,1</string><string>02.02.00,2</string></ArrayOfString>")]
        public StringCollection AddProtosVersions
        {
            get { return (StringCollection)this["AddProtosVersions"]; }
            set { this["AddProtosVersions"] = value; }
        }

        /// <summary>
        /// Same XML format as AddProtosVersions; two lines by default.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue(@"<?xml version=""1.0"" encoding=""utf-16""?><ArrayOfString xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""><string>01.00.00,1</string><string>01.01.00,2</string></ArrayOfString>")]
        public StringCollection AddStratosIfVersions
        {
            get { return (StringCollection)this["AddStratosIfVersions"]; }
            set { this["AddStratosIfVersions"] = value; }
        }

        /// <summary>
        /// Same XML format; one line, "01.00.00,1", by default.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue(@"<?xml version=""1.0"" encoding=""utf-16""?><ArrayOfString xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""><string>01.00.00,1</string></ArrayOfString>")]
        public StringCollection AddStratosEipVersions
        {
            get { return (StringCollection)this["AddStratosEipVersions"]; }
            set { this["AddStratosEipVersions"] = value; }
        }

        /// <summary>
        /// Same XML format; one line, "01.00.00,1", by default, like AddStratosEipVersions.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue(@"<?xml version=""1.0"" encoding=""utf-16""?><ArrayOfString xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""><string>01.00.00,1</string></ArrayOfString>")]
        public StringCollection AddStratosPnVersions
        {
            get { return (StringCollection)this["AddStratosPnVersions"]; }
            set { this["AddStratosPnVersions"] = value; }
        }

        /// <summary>
        /// Defaults to 9600.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("9600")]
        public int BaudRate
        {
            get { return (int)this["BaudRate"]; }
            set { this["BaudRate"] = value; }
        }

        /// <summary>
        /// An empty string is the value when no port has been stored.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ComPort
        {
            get { return (string)this["ComPort"]; }
            set { this["ComPort"] = value; }
        }

        /// <summary>
        /// Defaults to true.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsUsbSelected
        {
            get { return (bool)this["IsUsbSelected"]; }
            set { this["IsUsbSelected"] = value; }
        }

        /// <summary>
        /// An empty string is the value when no login has been stored.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastLogin
        {
            get { return (string)this["LastLogin"]; }
            set { this["LastLogin"] = value; }
        }

        /// <summary>
        /// An empty string is the value when nothing has been stored.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastSelectedDCard
        {
            get { return (string)this["LastSelectedDCard"]; }
            set { this["LastSelectedDCard"] = value; }
        }

        /// <summary>
        /// Unlike every other property here, this one has no DefaultSettingValue attribute. Its
        /// value goes through the settings serializer as a SerializableStringDictionary.
        /// </summary>
        [UserScopedSetting]
        public Localization.SerializableStringDictionary DiagramSettings
        {
            get { return (Localization.SerializableStringDictionary)this["DiagramSettings"]; }
            set { this["DiagramSettings"] = value; }
        }
    }
}
