/*
 * Gathers the application's singletons, the current WPF Application and the language settings
 * behind static properties of one class. Each getter reads the singleton's Instance on every
 * access instead of caching it.
 */
using System.Collections.Generic;
using System.Windows;
using Landezo.Devices;
using Landezo.Types;
using Landezo.Utils;
using Localization;
using Localization.Dictionary;

namespace Landezo.Models
{
    class DataBinder
    {

        public static DeviceManager DeviceManager => DeviceManager.Instance;

        public static DeviceModel Device => DeviceModel.Instance;
        public static PcLoggerModel PcLoggerModel => PcLoggerModel.Instance;
        public static DeviceLoggerModel DeviceLoggerModel => DeviceLoggerModel.Instance;

        public static FirmwareUpgradeModel FirmwareUpgradeModel => FirmwareUpgradeModel.Instance;

        public static TranslationManager TranslationManager => TranslationManager.Instance;

        public static Application CurrentApplication => Application.Current;
        /// <summary>
        /// Null when the running Application is not of type App, because the as cast does not
        /// throw.
        /// </summary>
        public static App App => Application.Current as App;

        public static LanguageContext LanguageContext => LanguageContext.Instance;

        public static License License => License.Instance;

        /// <summary>
        /// Currently selected Language
        /// </summary>
        public static LanguageDictionary Lang
        {
            get
            {
                // Returns the dictionary for whatever culture LanguageContext currently holds, so
                // it follows the last value set here.
                return LanguageContext.Instance.Dictionary;
            }
            set
            {
                // Changing the culture alone does not update texts that TranslationManager has
                // already resolved, so the Text of the four listed ids is refreshed afterwards.
                // Other ids that were already translated are not refreshed by this setter.
                LanguageContext.Instance.Culture = value.Culture;
                // Refresh already translated Headers, because Translation Manager don't know that.
                foreach (string id in new string[] {"MSG_RESTART_REQUIRED","OK", "CANCEL", "LANGUAGE_DIALOG_TITLE" })
                    TranslationManager.Instance.Refresh(id, "Text");
            }
        
        }

        /// <summary>
        /// List of supported cultures.
        /// </summary>
        public static List<LanguageDictionary> LangList
        {
            get
            {
                return LanguageDictionary.RegisteredCultures;
            }
        }
        /// <summary>
        /// Returns true if excel is installed on this machine
        /// </summary>
        public static bool IsExcelAvailable => DataGridExcelPresenter.IsExcelAvailable();
    }
}
