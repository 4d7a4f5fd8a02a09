/*
 * Sets up the WPF application at startup: registers code-page encodings and trace configuration,
 * picks a splash image and merges theme resource dictionaries by vendor and product, and keeps the
 * first command-line argument. It then points the working directory and PATH at the install
 * folder, sends trace output to the console and a desktop log file, loads language dictionaries
 * and the license. The culture stored in settings is applied. Whatever CultureInfo.CurrentCulture
 * then reports is kept only if a dictionary is registered for it, otherwise en-US is used. On exit
 * the device manager is stopped, ShutdownImmediate is set and the current culture is saved back to
 * settings.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Localization;
using Localization.Dictionary;
using Landezo.Devices;
using Landezo.Utils;

namespace Landezo
{
    public partial class App
    {
        public const string TrcCom = "TrcCom";

        /// <summary>
        /// Created unsignalled and set only in OnExit, after base.OnExit has run; nothing here
        /// resets it.
        /// </summary>
        public static ManualResetEvent ShutdownImmediate = new ManualResetEvent(false);

        /// <summary>
        /// Every metadata property below reads its attribute from this assembly, the one containing
        /// App.
        /// </summary>
        private static readonly Assembly Asm = Assembly.GetExecutingAssembly();

        public static string OnStartupFileName { get; set; }

        /// <summary>
        /// Runs the delegate synchronously on the UI dispatcher, so the caller blocks until it
        /// finishes; it does nothing when no Application exists or the delegate is null.
        /// </summary>
        public static void GuiInvoke(Delegate method)
        {
            if (Current == null)
                return;

            if (method != null)
                Current.Dispatcher.Invoke(method);
        }

        /// <summary>
        /// Lets lambdas be passed without a cast; the explicit cast selects the Delegate overload
        /// instead of calling this one again.
        /// </summary>
        public static void GuiInvoke(Action method)
        {
            GuiInvoke((Delegate)method);
        }

        public static string Version
        {
            get
            {
                var version = Asm.GetName().Version;
                return $"{version.Major}.{version.Minor}.{version.Build} (Build {version.Revision}) {Configuration}";
            }
        }

        public static string Copyright
        {
            get
            {
                return ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(Asm, typeof(AssemblyCopyrightAttribute))).Copyright;
            }
        }

        public static string Company
        {
            get
            {
                return ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Asm, typeof(AssemblyCompanyAttribute))).Company;
            }
        }

        /// <summary>
        /// Only "\n" is searched, so "Line one\r\nLine two" yields "Line one\r" with the carriage
        /// return kept.
        /// </summary>
        public static string CompanyShort
        {
            get
            {
                // Takes the company text up to the first newline, or all of it.
                return Company.IndexOf("\n") < 0 ? Company : Company.Substring(0, Company.IndexOf("\n"));
            }
        }

        public static string Title
        {
            get
            {
                return ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(Asm, typeof(AssemblyTitleAttribute))).Title;
            }
        }

        public static string Configuration
        {
            get
            {
                return ((AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(Asm, typeof(AssemblyConfigurationAttribute))).Configuration;
            }
        }

        public static string Product
        {
            get
            {
                return ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Asm, typeof(AssemblyProductAttribute))).Product;
            }
        }

        /// <summary>
        /// Fixed value, so IsOem is false and the check against "EH" fails, giving the default
        /// splash, default theme and the full language set.
        /// </summary>
        public static string VendorMnem
        {
            get
            {
                return "CALVINO";
            }
        }

        public static bool IsProgalog
        {
            get
            {
                return false;
            }
        }

        public static bool IsOem
        {
            get
            {
                // Every vendor mnemonic other than "CALVINO" counts as OEM, so switching
                // VendorMnem changes splash, theme and the set of loaded languages.
                return VendorMnem != "CALVINO";
            }
        }

        /// <summary>
        /// Read from user settings on every access, not cached.
        /// </summary>
        public static bool IsDebug
        {
            get
            {
                return Landezo.Properties.Settings.Default.Debug;
            }
        }

        protected override void OnStartup(StartupEventArgs sea)
        {
            // XmlHelper reads windows-1252; the switches (TcpScan, TrcCom) come from App.config.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            TraceConfiguration.Register();
            // Failures in this block are only traced and startup goes on with default styles; the
            // command-line argument is stored last, so it is lost if anything earlier throws.
            try
            {
                ResourceDictionary messageBoxDictionary = new ResourceDictionary();
                messageBoxDictionary.Source = new Uri("/Styles/MessageBox.xaml", UriKind.RelativeOrAbsolute);
                // The "EH" vendor shows no splash; otherwise the default image is swapped when the
                // product or OEM check matches.
                if (VendorMnem != "EH")
                {
                    SplashScreen splash = new SplashScreen("/Images/LandezoSplash.png");
                    if (Product == "ProgaLog4000")
                        splash = new SplashScreen("/Images/ProgaLog4000Splash.png");
                    else if (IsOem)
                        splash = new SplashScreen("/Images/HandyLabPilotSplash.png");
                    // Show(true) makes the splash close on its own once startup has finished
                    // loading.
                    splash.Show(true);
                }

                // Change to OEM Gray Theme for OEM variants
                if (IsOem)
                {
                    ResourceDictionary dictionary = new ResourceDictionary();
                    dictionary.Source = new Uri("/Styles/OemGrayResources.xaml", UriKind.RelativeOrAbsolute);
                    Current.Resources.MergedDictionaries.Add(dictionary);
                }

                // Change to the gray theme of the EH variant
                if (VendorMnem == "EH")
                {
                    ResourceDictionary dictionary = new ResourceDictionary();
                    dictionary.Source = new Uri("/Styles/LandezoDradalioGrayResources.xaml", UriKind.RelativeOrAbsolute);
                    Current.Resources.MergedDictionaries.Add(dictionary);
                }

                // Copies product-specific styles onto the keys the windows use; a missing source
                // key stores null.
                if (Product == "ProgaLog4000")
                {
                    Current.Resources["ApplicationLogoStyle"] = Current.Resources["ProgaLogApplicationLogoStyle"];
                    Current.Resources["MainWindowStyle"] = Current.Resources["ProgaLogMainWindowStyle"];
                }

                // Merged after the theme dictionaries, so on duplicate keys these MessageBox
                // styles take precedence.
                Current.Resources.MergedDictionaries.Add(messageBoxDictionary);

                // Only the first argument is kept; any further arguments are ignored.
                if (sea.Args.Length > 0)
                {
                    Trace.WriteLine("Command Args: " + sea.Args[0]);
                    OnStartupFileName = sea.Args[0];
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Failed to load MessageBox styles: " + e.Message);
            }

            try
            {

                // Makes relative paths such as the Languages folder read by LoadDictionary and the
                // DLLs entry on PATH resolve against FileUtil.BaseDir, so it must run before
                // SetStartupLanguage.
                Directory.SetCurrentDirectory(FileUtil.BaseDir);
                // Prepends the current directory and its DLLs subfolder, for this process only, so
                // libraries loaded later are looked up there first.
                Environment.SetEnvironmentVariable("PATH", ".\\;" + "DLLs\\;" + Environment.GetEnvironmentVariable("PATH"));
                // Drops the default listener before adding console and file listeners; AutoFlush
                // writes each entry at once, so the log survives an abrupt end.
                Trace.Listeners.Clear();
                Trace.Listeners.Add(new CustomTextWriterTraceListener(Console.Out));
                Trace.Listeners.Add(new CustomTextWriterTraceListener(LogFile));
                Trace.AutoFlush = true;

                Trace.WriteLine("Starting Landezo application.");
                // An exception from language setup or the license load is traced and shown in a
                // message box, and startup continues.
                SetStartupLanguage();
                License.Instance.Load();
            }
            catch (Exception e)
            {
                Trace.TraceError("Error handling GUI: \n" + e.Message);
                MessageBox.Show("Error handling GUI: \n" + e.Message);
            }
        }

        public static string LogFile
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\Log.txt"; }
        }

        private static void SetStartupLanguage()
        {
            TranslationManager.Instance.TranslationProvider = new TranslationProvider { Application = Title };

            //prepare dictionaries
            LoadDictionary("de-DE");
            LoadDictionary("en-US");
            LoadDictionary("es-ES");
            LoadDictionary("fr-FR");
            LoadDictionary("it-IT");
            // OEM variants load five dictionaries; otherwise eight are attempted.
            if (!IsOem)
            {
                LoadDictionary("pt-BR");
                LoadDictionary("zh-CN");
                LoadDictionary("ko-KR");
            }

            // A settings read failure leaves culture null, so the stored-culture step below is
            // skipped.
            string culture = null;
            try
            {
                culture = Landezo.Properties.Settings.Default.LastSelectedCulture;
            }
            catch (ConfigurationException e)
            {
                Trace.TraceError("Cannot get last selected device from Settings: " + e.Message);
            }

            if (!string.IsNullOrEmpty(culture))
            {
                try
                {
                    // An unknown tag throws ArgumentException, which is traced and leaves the
                    // previous culture in place.
                    LanguageContext.Instance.Culture = CultureInfo.GetCultureInfoByIetfLanguageTag(culture);
                }
                catch (ArgumentException e)
                {
                    Trace.TraceError(e.Message);
                }
            }

            //if there is no dictionary for selected culture, switch to en_us
            LanguageContext.Instance.Culture = LanguageDictionary.Null != LanguageDictionary.GetDictionary(CultureInfo.CurrentCulture)
                ? CultureInfo.CurrentCulture
                : CultureInfo.GetCultureInfoByIetfLanguageTag("en-US");

            // Sets the default xml:lang of every FrameworkElement to the chosen culture so WPF
            // formats values with it; OverrideMetadata throws if called twice for the same type,
            // so this method must run only once.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            Trace.TraceInformation("Languages completed.");
        }

        /// <summary>
        /// Devices are stopped before the base handler runs and before ShutdownImmediate is set;
        /// the culture saved afterwards is what SetStartupLanguage restores on the next start.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Trace.WriteLine("Normal exiting Landezo application.");
            DeviceManager.Instance.Stop();

            base.OnExit(e);
            ShutdownImmediate.Set();

            //save selected culture to settings
            Landezo.Properties.Settings.Default.LastSelectedCulture = LanguageContext.Instance.Culture.IetfLanguageTag;
            Landezo.Properties.Settings.Default.Save();
            Current.Shutdown();
        }

        /// <summary>
        /// Marks every dispatcher exception as handled after tracing it, so the UI thread keeps
        /// running instead of ending the process; exceptions on other threads do not pass through
        /// here.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Trace.TraceError("Global catched Exception: \n" + e.Exception?.ToString());
            e.Handled = true;
        }

        /// <summary>
        /// Reads Languages/&lt;tag&gt;.xml relative to the current directory, e.g. "fr-FR" gives
        /// Languages/fr-FR.xml; a missing file is only traced, and SetStartupLanguage then falls
        /// back to en-US if that culture was selected.
        /// </summary>
        public static void LoadDictionary(string cultureTag)
        {
            string fileName = string.Format("Languages/{0}.xml", cultureTag);
            if (File.Exists(fileName))
            {
                LanguageDictionary.RegisterDictionary(CultureInfo.GetCultureInfo(cultureTag), new XmlLanguageDictionary(fileName));
            }
            else
            {
                Trace.TraceError(string.Format("unable to load dictionary for culture '{0}'", cultureTag));
            }
        }

        /// <summary>
        /// Both Globals calls run on every write, not only the first, before the message goes to
        /// Console.
        /// </summary>
        public static void WriteToConsole(string message)
        {
            Globals.AllocConsole();
            Globals.InvalidateOutAndError();
            Console.WriteLine(message);
        }
    }
}
