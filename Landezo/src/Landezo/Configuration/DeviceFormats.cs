/*
 * Reads format definitions from a FormatTypes.xml file beside the spec file and serves them by
 * object id. LoadFromFile builds the path and loads the document, then InitializeFormats turns
 * each ParameterObject into a Format. The indexer and ContainsKey need a load that produced a
 * document, because _Formats stays null until then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using Landezo.DeviceCommunication;
using Landezo.Utils;

namespace Landezo.Configuration
{
    /// <summary>
    ///     Liefert Formatdefinitionen aus FormatTypes.xml
    /// </summary>
    public class DeviceFormats
    {
        private XmlElement _xmlFormats;
        private Dictionary<string, Format> _Formats { get; set; }
        public Format this[string key]
        {
            get
            {
                // An unknown key throws here rather than returning a sentinel, so callers should
                // test ContainsKey first.
                return _Formats[key];
            }
        }

        public DeviceFormats()   { }

        public void LoadFromFile(string xmlSpecFilePath)
        {
            // The directory of the spec path is kept and only the file name is replaced. Example:
            // "dir\Spec.xml" gives "dir\FormatTypes.xml".
            string filePath = Path.Combine(Path.GetDirectoryName(xmlSpecFilePath), "FormatTypes.xml");
            _xmlFormats = xGenerator.XmlHelper.LoadXmlFile(filePath).DocumentElement;
            InitializeFormats();
        }

        public bool ContainsKey(string key)
        {
            return _Formats.ContainsKey(key);
        }

        private void InitializeFormats()
        {
            if (_xmlFormats == null)
                return;

            // Each load builds a new dictionary, so formats from an earlier load are dropped.
            _Formats = new Dictionary<string, Format>();

            XmlNodeList xmlFormats = xGenerator.XmlHelper.SelectNodes(_xmlFormats, "ns0:DataSet/ns0:ParameterObject");

            foreach (XmlElement xmlDefine in xmlFormats)
            {
                string Id = xGenerator.XmlHelper.GetValue(xmlDefine, "ns0:ObjectId");
                // Range, Format and Unit are read from the nested Parameter element, while
                // Converter and AutoRange are read from the object itself.
                string Range = xGenerator.XmlHelper.GetValue(xmlDefine, "ns0:Parameter/ns0:Range");
                string Format = xGenerator.XmlHelper.GetValue(xmlDefine, "ns0:Parameter/ns0:Format");
                string UnitKey = xGenerator.XmlHelper.GetValue(xmlDefine, "ns0:Parameter/ns0:Unit");
                string ConverterName = xGenerator.XmlHelper.GetValue(xmlDefine, "ns0:Converter");
                string AutoRangerName = xGenerator.XmlHelper.GetValue(xmlDefine, "ns0:AutoRange");

                var format = new Format()
                {
                    FormatId = Id,
                    Range = Range,
                    FormatString = Format,
                    UnitKey = UnitKey,
                    AutoRangerName = AutoRangerName,
                    ConverterName = ConverterName
                };

                // On a duplicate ObjectId the first occurrence wins. A null Id throws in
                // ContainsKey.
                if(!_Formats.ContainsKey(Id))
                    _Formats.Add(Id, format);
            }
        }
    }

    public class Format
    {
        public string FormatId { get; set; }
        public string Range { get; set; }
        public string FormatString { get; set; }
        public string UnitKey { get; set; }
        public string AutoRangerName { get; set; }
        public string ConverterName { get; set; }
    }
}
