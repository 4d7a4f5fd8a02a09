using System;
using System.Globalization;
using System.IO;
using Localization;
using Localization.Dictionary;
using Xunit;

namespace Landezo.Tests
{
    /// <summary>
    /// The program's texts: App registers Languages/&lt;culture&gt;.xml for each culture and sets LanguageContext.Culture;
    /// every part then translates with Translate.Get (the device layer too, so this runs WPF-free).
    /// </summary>
    public class LocalizationTests : IDisposable
    {
        private static readonly string LanguagesDir = Path.Combine(AppContext.BaseDirectory, "Languages");
        private readonly CultureInfo _culture = LanguageContext.Instance.Culture;

        public LocalizationTests()
        {
            // As App.LoadDictionary does with the shipped files.
            LoadDictionary("de-DE");
            LoadDictionary("en-US");
        }

        public void Dispose()
        {
            LanguageContext.Instance.Culture = _culture;
        }

        private static void LoadDictionary(string cultureTag)
        {
            LanguageDictionary.RegisterDictionary(CultureInfo.GetCultureInfo(cultureTag),
                new XmlLanguageDictionary(Path.Combine(LanguagesDir, cultureTag + ".xml")));
        }

        [Fact]
        public void TranslateGet_GivesTheTextOfTheSelectedLanguage()
        {
            LanguageContext.Instance.Culture = CultureInfo.GetCultureInfoByIetfLanguageTag("en-US");
            Assert.Equal("Error", Translate.Get("ERROR"));
            Assert.Equal("Automatic calibration", Translate.Get("CAL_AUTOMATIC", "Content"));
            Assert.Equal("English", LanguageContext.Instance.Dictionary.EnglishName);

            LanguageContext.Instance.Culture = CultureInfo.GetCultureInfoByIetfLanguageTag("de-DE");
            Assert.Equal("de-DE", CultureInfo.CurrentCulture.Name);
            Assert.Equal("Fehler", Translate.Get("ERROR"));
            Assert.Equal("Kein Sensor", Translate.Get("NO_SENSOR"));
            // DeviceLanguage picks its column of the device texts by this name.
            Assert.Equal("German", LanguageContext.Instance.Dictionary.EnglishName);
        }
    }
}
