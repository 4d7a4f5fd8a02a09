// Stand-in for the Localization library's translation front (Translate, TranslationManager, TranslationProvider),
// which no package registry serves. Written from the program's callers: texts come from the dictionary of the
// current culture (LanguageContext); a key without a text gives the key itself, so it shows up visibly.
// No WPF type here: the device layer calls Translate.Get.
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Localization.Dictionary;

namespace Localization
{
    public static class Translate
    {
        public static string Get(string key)
        {
            return Get(key, "Text");
        }

        public static string Get(string key, string property)
        {
            return TranslationManager.Instance.Translate(key, property) as string;
        }
    }

    public class TranslationProvider
    {
        /// <summary>Name of the application the texts belong to (named in the language check's report).</summary>
        public string Application { get; set; }

        public object Translate(string key, string property)
        {
            return LanguageDictionary.Current.Translate<object>(key, property);
        }
    }

    public class TranslationManager
    {
        public static TranslationManager Instance { get; } = new TranslationManager();

        public TranslationProvider TranslationProvider { get; set; } = new TranslationProvider();

        public object Translate(string key, string property)
        {
            return TranslationProvider.Translate(key, property) ?? key;
        }

        /// <summary>Texts are looked up in the current dictionary at every call, so there is nothing kept to renew.</summary>
        public void Refresh(string key, string property)
        {
        }

        /// <summary>
        /// Checks every other registered language against the one of <paramref name="culture"/>: each text it holds
        /// and another language lacks is traced as a warning and returned as "culture: key (property)".
        /// </summary>
        public List<string> ValidateLanguages(string culture)
        {
            var missing = new List<string>();
            var reference = LanguageDictionary.GetDictionary(CultureInfo.GetCultureInfo(culture));
            if (reference == LanguageDictionary.Null)
            {
                Trace.TraceError(TranslationProvider.Application + ": no dictionary for culture '" + culture + "'");
                return missing;
            }
            foreach (var other in LanguageDictionary.RegisteredCultures)
            {
                if (other == reference)
                    continue;
                foreach (var entry in reference.Entries)
                    foreach (var property in entry.Value.Keys)
                        if (string.IsNullOrEmpty(other.Translate<string>(entry.Key, property)))
                            missing.Add(other.Culture.Name + ": " + entry.Key + " (" + property + ")");
            }
            foreach (var line in missing)
                Trace.TraceWarning(TranslationProvider.Application + ": text missing in " + line);
            Trace.TraceInformation(TranslationProvider.Application + ": languages checked against " + culture + ", "
                                   + missing.Count + " texts missing.");
            return missing;
        }
    }
}
