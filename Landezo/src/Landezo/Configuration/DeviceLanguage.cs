/*
 * Loads a tab-separated translation table and returns the text for a label key in the current UI
 * language. ExtractEntries reads the header row as language names and then stores each later row's
 * columns under its first-column key, one dictionary per language. It finally registers the
 * Deutsch column under German as well. The indexer upper-cases the key and returns the key itself
 * when the language, the key or a translation is missing. LabelTranslate and GetParamFromLabel use
 * the indexer to fill a {ParameterId} placeholder with that parameter's current display value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

using Landezo.DeviceCommunication;
using Landezo.Utils;

namespace Landezo.Configuration
{
    public class DeviceLanguage
    {
        private Dictionary<string, Dictionary<string, string>> _entries = new Dictionary<string, Dictionary<string, string>>();

        public string this[string key]
        {
            get
            {
                String language = Localization.Dictionary.LanguageContext.Instance.Dictionary.EnglishName;

                if (key == null)
                    return "";

                // Keys are stored exactly as written in the file but upper-cased here, so only
                // keys written in upper case in the file can be found.
                key = key.ToUpper();

                if (!(_entries.ContainsKey(language)))
                {
                    Trace.TraceError("Language '" + language + "' not found in LanguageDictionary.csv");
                    return key;
                }

                var entries = _entries[language];
                if (!(entries.ContainsKey(key)))
                {
                    Trace.TraceError("Language Key '" + key + "' not found in LanguageDictionary.csv");
                    return key;
                }

                // An empty translation counts as missing only when the German text is not empty,
                // and then the key is returned. When both are empty, the empty string is returned.
                if (entries[key] == "" && _entries[CSV_GERMAN_LABEL][key] != "")
                {
                    Trace.TraceError("Language Key '" + key + "' not found in LanguageDictionary.csv ('" + language + "')");
                    return key;
                }

                return entries[key];
            }
        }

        private const char CSV_DELIMITER = '\t';
        private const string CSV_KEY_LABEL = "__KEY__";
        private const string CSV_GERMAN_LABEL = "Deutsch";

        public static DeviceLanguage LoadFromFile(string filePath)
        {
            FileStream ldStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            DeviceLanguage dl = new DeviceLanguage();
            dl.ExtractEntries(ldStream);

            return dl;
        }

        public static DeviceLanguage LoadFromResource(string resourcePath)
        {
            Stream ldStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath);
            DeviceLanguage dl = new DeviceLanguage();
            dl.ExtractEntries(ldStream);

            return dl;
        }

        private void ExtractEntries(Stream ldStream)
        {
            StreamReader ldFile = new StreamReader(ldStream);
            _entries.Clear();

            // Erst die 1. Zeile (Kopfzeile) lesen und analysieren
            string line = ldFile.ReadLine();
            // Every header cell becomes a language dictionary, including the key column's header,
            // which stays empty because column 0 is skipped below. A duplicate header name throws
            // on Add.
            string[] parts = line.Split(CSV_DELIMITER);
            foreach (var langKey in parts)
            {
                _entries.Add(langKey, new Dictionary<string, string>());
            }

            /// Dann die Nutzzeilen aufarbeiten
            while (!ldFile.EndOfStream)
            {
                line = ldFile.ReadLine();
                string[] tabs = line.Split(CSV_DELIMITER);
                string key = tabs[0];
                int idx = 0;
                // idx walks the columns in step with the header; e.g. with header Key, Deutsch,
                // English, column 1 goes to Deutsch and column 2 to English. A row with fewer
                // cells than the header throws at tabs[idx].
                foreach (var langKey in parts)
                {
                    if (idx == 0)
                    {
                        idx++;
                        continue;  // Schlüssel überspringen
                    }

                    string txtValue = tabs[idx];
                    txtValue = ReplaceSpecialChars(txtValue);
                    // For a key that repeats in later rows, the first row's text is kept.
                    if (txtValue != null)
                        if (!(_entries[langKey].ContainsKey(key)))
                            _entries[langKey].Add(key, txtValue);
                    idx++;
                }
            }

            // German als eigenständige Sprache ergänzen
            _entries.Add("German", _entries[CSV_GERMAN_LABEL]);
        }

        /// <summary>
        /// Pairs of a symbol and its bracketed replacement text, applied in order to every cell.
        /// </summary>
        private static readonly string[,] SpecialChars =
                                     {
                                    {"⓳", "[CI]"},
                                    {"⓴", "[CII]"},
                                    {"❶", "[I]"},
                                    {"❷", "[IA]"},
                                    {"❸", "[IB]"},
                                    {"①", "[IC]"},
                                    {"❹", "[II]"},
                                    {"❺", "[IIA]"},
                                    {"❻", "[IIB]"},
                                    {"②", "[IIC]"},
                                    {"❼", "[III]"},
                                    {"❽", "[IIIA]"},
                                    {"❾", "[IIIB]"},
                                    {"③", "[IIIC]"},
									{"⓮", "[X]"}, 
									{"⓰", "[?]"}
                                    };

        private static string ReplaceSpecialChars(string txtValue)
        {
            if (txtValue == null)
                return null;

            // Length divided by Rank gives the number of rows in this two-column array: 16 pairs
            // hold 32 elements, and 32 divided by rank 2 gives 16.
            for (int i = 0; i < SpecialChars.Length / SpecialChars.Rank; i++)
            {
                txtValue = txtValue.Replace(SpecialChars[i, 0], SpecialChars[i, 1]);
            }

            return txtValue;
        }

        /// <summary>
        /// Looks the key up in the device model's language table. If the text names a parameter in
        /// braces, that placeholder is replaced by the parameter's display value; e.g. "Temp {P1}"
        /// with P1 showing 25.0 yields "Temp 25.0". Otherwise the text comes back unchanged.
        /// </summary>
        public static String LabelTranslate( String LabelKey, int InstanceId )
        {
            if (String.IsNullOrEmpty(LabelKey))
                return "";

            String labelValue = Landezo.Models.DeviceModel.Instance.DeviceParameters.DeviceLanguage[LabelKey]; // Wert zum Label
            Parameter paramInLabel = GetParamFromLabel(LabelKey, InstanceId);
            if (paramInLabel != null)
            {
                String labelParamValue = paramInLabel?.DisplayValue();
                if (labelParamValue != null)
                    return labelValue.Replace("{" + paramInLabel.ParameterId + "}", labelParamValue);
            }
            return labelValue;
        }

        /// <summary>
        /// Greedy, so the group runs from the first { to the last }; in "{A} and {B}" it captures
        /// "A} and {B".
        /// </summary>
        private static Regex regex = new Regex(@"{(.+)}");
        public static Parameter GetParamFromLabel(string labelKey, int InstanceId)
        {
            if (String.IsNullOrEmpty(labelKey))
                return null;

            string labelValue = Landezo.Models.DeviceModel.Instance.DeviceParameters.DeviceLanguage[labelKey];
            if (labelValue == null)
                return null;

            if (regex.IsMatch(labelValue))
            {
                string ParameterId = regex.Match(labelValue).Groups[1].Value;
                // The parameter is searched in the member registered for InstanceId, and an
                // unknown instance gives null through ?.
                return Models.DeviceModel.Instance.DeviceParameters.GetMember(InstanceId)?.GetByParameterId(ParameterId);
            }

            return null;
        }
    }
}
