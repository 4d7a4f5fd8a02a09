// Stand-in for the Localization library's dictionaries (Localization.Dictionary), which no package registry serves.
// Written from the program's callers: App registers one dictionary per culture from Languages/<culture>.xml, and
// LanguageContext.Culture picks the current one. A key or property without a text translates to null.
// No WPF type here: the device layer reaches these classes through Translate.Get.
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Localization.Dictionary
{
    public class LanguageContext
    {
        public static LanguageContext Instance { get; } = new LanguageContext();

        private CultureInfo _culture;

        /// <summary>The language of the program; setting it also makes it the current (UI) culture.</summary>
        public CultureInfo Culture
        {
            get { return _culture ?? CultureInfo.CurrentUICulture; }
            set
            {
                _culture = value;
                CultureInfo.CurrentCulture = value;
                CultureInfo.CurrentUICulture = value;
            }
        }

        public LanguageDictionary Dictionary
        {
            get { return LanguageDictionary.GetDictionary(Culture); }
        }
    }

    public class LanguageDictionary
    {
        private static readonly List<LanguageDictionary> Registered = new List<LanguageDictionary>();

        /// <summary>The empty dictionary, given for a culture that has none.</summary>
        public static readonly LanguageDictionary Null = new LanguageDictionary();

        public static LanguageDictionary Current
        {
            get { return LanguageContext.Instance.Dictionary; }
        }

        public static List<LanguageDictionary> RegisteredCultures
        {
            get { return Registered; }
        }

        public static LanguageDictionary GetDictionary(CultureInfo culture)
        {
            return Registered.Find(d => d.Culture.Name == culture.Name) ?? Null;
        }

        public static void RegisterDictionary(CultureInfo culture, LanguageDictionary dictionary)
        {
            dictionary.Culture = culture;
            Registered.RemoveAll(d => d.Culture.Name == culture.Name);
            Registered.Add(dictionary);
        }

        /// <summary>key -> property (Text, Content, ...) -> text</summary>
        internal readonly Dictionary<string, Dictionary<string, string>> Entries =
            new Dictionary<string, Dictionary<string, string>>();

        private string _englishName;

        public CultureInfo Culture { get; private set; } = CultureInfo.InvariantCulture;

        public string EnglishName
        {
            get { return _englishName ?? Culture.EnglishName; }
            protected set { _englishName = value; }
        }

        public T Translate<T>(string key, string property)
        {
            if (key == null || property == null || !Entries.TryGetValue(key, out var properties)
                || !properties.TryGetValue(property, out var text))
                return default(T);
            return (T)(object)text;
        }
    }

    /// <summary>
    /// A dictionary read from an XML file: the root's EnglishName attribute names the language, and each
    /// &lt;Value Id="KEY" Text="..."/&gt; element holds the texts of one key, one attribute per property.
    /// </summary>
    public class XmlLanguageDictionary : LanguageDictionary
    {
        public XmlLanguageDictionary(string xmlFile)
        {
            var root = XDocument.Load(xmlFile).Root;
            EnglishName = (string)root.Attribute("EnglishName");
            foreach (var value in root.Elements("Value"))
            {
                var properties = new Dictionary<string, string>();
                foreach (var attribute in value.Attributes())
                    if (attribute.Name.LocalName != "Id")
                        properties[attribute.Name.LocalName] = attribute.Value;
                Entries[(string)value.Attribute("Id")] = properties;
            }
        }
    }
}
