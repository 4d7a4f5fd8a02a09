/*
 * Builds a table from code names to numbers out of a GeneratedCodes.xml document, then adds fixed
 * alias names and extra constants to it. Either load method must run first: it sets _xmlCodes and
 * calls InitializeCodes, which creates the dictionary and reads each Define entry. Only after that
 * does it call AddAliasesAndAddons, which needs the filled dictionary. Until a load has run,
 * _Codes is null, so the indexer, ContainsKey and Add would throw. The indexer answers unknown
 * names with uint.MaxValue instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Xml;

using Landezo.DeviceCommunication;
using Landezo.Utils;

namespace Landezo.Configuration
{
    /// <summary>
    ///     Liefert Gerätecodes aus GeneratedCodes.xml
    /// </summary>
    public class DeviceCodes
    {
        private XmlElement _xmlCodes = null;
        private Dictionary<string, uint> _Codes { get; set; }
        /// <summary>
        /// A missing key yields uint.MaxValue (0xFFFFFFFF), which is also the value _AddOns gives
        /// CN_INVALID_NODE_ADDR, so that entry and a miss return the same number.
        /// </summary>
        public uint this[string key]
        {
            get
            {
                if (!_Codes.ContainsKey(key))
                    return uint.MaxValue;
                return _Codes[key];
            }
        }

        public DeviceCodes()   { }

        public void LoadFromFile(string xmlSpecFilePath)
        {
            // Datei liegt im selben Verzeichnis wie die Spec-Datei drin
            string codesFilePath = Path.Combine(Path.GetDirectoryName(xmlSpecFilePath), "GeneratedCodes.xml");
            // The codes file must sit beside the spec file.
            _xmlCodes = xGenerator.XmlHelper.LoadXmlFile(codesFilePath).DocumentElement;

            // InitializeCodes must run before AddAliasesAndAddons, because aliases copy values
            // that must already be in _Codes.
            InitializeCodes();      // Texte zu Werten aus _xmlCodes lesen
            AddAliasesAndAddons();  // Aliase und Zusatztexte hinzufügen
        }

        public void LoadFromResource(string resKey) {
            // Datei liegt im selben Verzeichnis wie die Spec-Datei drin
            resKey = resKey.Remove(resKey.LastIndexOf("."));
            // The last two dot-separated parts of the key are cut off before the file name is
            // appended; e.g. "A.B.Spec.xml" becomes "A.B" and then "A.B.GeneratedCodes.xml". With
            // fewer than two dots, LastIndexOf returns -1 and Remove throws.
            resKey = resKey.Remove(resKey.LastIndexOf("."));
            resKey += ".GeneratedCodes.xml";
            _xmlCodes = xGenerator.XmlHelper.LoadXmlResource(resKey).DocumentElement;

            InitializeCodes();      // Texte zu Werten aus _xmlCodes lesen
            AddAliasesAndAddons();  // Aliase und Zusatztexte hinzufügen
        }

        public bool ContainsKey(string key)
        {
            return _Codes.ContainsKey(key);
        }

        /// <summary>
        /// The first value for a name is kept; a second Add with the same name is ignored rather
        /// than overwriting it.
        /// </summary>
        public void Add(string key, uint value)
        {
            if (ContainsKey(key))
                return; // Schlüssel schon drin!
            _Codes.Add(key, value);
        }

        private void InitializeCodes()
        {
            // Without a loaded document, the method returns before creating a dictionary, so any
            // earlier table (or null) stays in place.
            if (_xmlCodes == null)
                return;

            // A fresh dictionary on each load drops the codes and aliases of any earlier load.
            _Codes = new Dictionary<string, uint>();

            XmlNodeList xmlDefines = xGenerator.XmlHelper.SelectNodes(_xmlCodes, "ns0:DataSet/ns0:Define");

            //----- Codes einlesen -----

            foreach (XmlElement xDefine in xmlDefines)
            {
                string key = xGenerator.XmlHelper.GetValue(xDefine, "ns0:DefineId");
                string strValue = xGenerator.XmlHelper.GetValue(xDefine, "ns0:Value");

                uint value = 0x00;
                // A Value text that does not parse as uint skips the entry, so the name is absent
                // and the indexer returns uint.MaxValue for it.
                if (!PTypeConverter.StringParse<uint>(strValue, ref value))
                    continue;

                // For duplicate DefineIds the first parsable one wins.
                if (!_Codes.ContainsKey(key))
                    _Codes.Add(key, value);
            }
        }
        /// <summary>
        /// Maps an extra name to an existing code name, and the alias gets the target's number.
        /// Several aliases may share a target; e.g. GG_PH and KBM_MODID_PH_033 both resolve to
        /// PSEL_MEASURE_PH.
        /// </summary>
        private static readonly Dictionary<string, string> _Aliases = new Dictionary<string, string>()
        {
            {"GG_MKMS", "PSEL_MK_MODUL_DIGITAL"},
            {"GG_MKPH", "PSEL_MK_MODUL_PH"},
            {"GG_MKCOND", "PSEL_MK_MODUL_CC"},
            {"GG_MKCONDI", "PSEL_MK_MODUL_TC"},
            {"GG_MKOXY", "PSEL_MK_MODUL_OXY"},
            {"GG_MKDOUBLECOND", "PSEL_MK_MODUL_CC_DOUBLE"},
            {"GG_MEMOSENS", "PSEL_OPERATION_MODE_MEMOSENS"},
            {"GG_DIGI", "PSEL_OPERATION_MODE_DIGITAL"},
            {"GG_ISM", "PSEL_OPERATION_MODE_ISM"},
            {"GG_ANALOG", "PSEL_OPERATION_MODE_ANALOG"},
            {"GG_AUTO", "PSEL_MEASURE_AUTO"},
            {"GG_PH", "PSEL_MEASURE_PH"},
            {"GG_COND", "PSEL_MEASURE_CC"},
            {"GG_CC", "PSEL_MEASURE_CC"},
            {"GG_CONDI", "PSEL_MEASURE_TC"},
            {"GG_TC", "PSEL_MEASURE_TC"},
            {"GG_OXY", "PSEL_MEASURE_OXY"},
            {"KBM_MODID_PH_033", "PSEL_MEASURE_PH"},
            {"PSEL_FS_MS_PH", "PSEL_FS_MS_PH_F10"},
            {"PSEL_FS_MS_PH_0X01", "PSEL_FS_MS_PH_F12"},
            {"PSEL_FS_MS_CC", "PSEL_FS_MS_CC_F10"}, 
            {"PSEL_FS_MS_OXY_AMP", "PSEL_FS_MS_OXY_AMPEROMETRIC" }, 
            {"PSEL_FS_MS_PH_ORP_0X0C", "PSEL_FS_MS_PH_ORP" }, 
            {"PSEL_FS_MS_CC_0X07", "PSEL_FS_MS_CC_F12" },
            {"PSEL_FS_MS_TC_0X0A", "PSEL_FS_MS_TC" },
            {"PSEL_FS_MS_OXY_OPT_0X1B", "PSEL_FS_MS_OXY_OPTICAL" },
        };

        /// <summary>
        /// Constants that are added only when the XML does not already define the name.
        /// </summary>
        private static readonly Dictionary<string, uint> _AddOns = new Dictionary<string, uint>()
        {
            {"CN_INVALID_NODE_ADDR", 0xFFFFFFFF},
        };

        /// <summary>
        /// An alias never replaces a name already read from the XML. An alias whose target is
        /// missing is reported through Trace and left out of the table.
        /// </summary>
        private void AddAliasesAndAddons()
        {
            foreach (string alias in _Aliases.Keys)
            {
                if (_Codes.ContainsKey(alias))
                    continue;
                if (_Codes.ContainsKey(_Aliases[alias]))
                {
                    uint val = _Codes[_Aliases[alias]];
                    if (!_Codes.ContainsKey(alias))
                        _Codes.Add(alias, val);                    // Alias in die Liste aufnehmen
                }
                else
                    Trace.TraceWarning("Definition not found for alias {0}={1}", alias, _Aliases[alias]); // Alias auf unbekannten Text
            }

            // Add-ons run after the aliases and also leave existing names untouched.
            foreach (string addOn in _AddOns.Keys)
            {
                if (!(_Codes.ContainsKey(addOn)))
                    _Codes.Add(addOn, _AddOns[addOn]);
            }
        }
    }
}
