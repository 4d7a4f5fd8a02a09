/*
 * Static XML helpers shared by the generator: loading documents from files, resources or a whole
 * folder, reading and writing element values, and building new documents in the layout namespace.
 * Every load replaces the shared Nsmgr, which binds the "ns0" prefix used by all the select and
 * get helpers, so a document must be loaded before those helpers run. Read values are
 * round-tripped through windows-1252, and XEntry carries a value together with the spreadsheet
 * cell taken from the element's "xls" attribute, for error messages that point at a row.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Diagnostics;
using System.Collections.Generic;

namespace xGenerator
{
    class XmlHelper
    {
        /// <summary>
        /// Overwritten by each LoadXmlFile or LoadXmlResource call; SelectSingleNode, SelectNodes
        /// and the Get helpers all resolve "ns0:" through it.
        /// </summary>
        public static XmlNamespaceManager Nsmgr;
        /// <summary>
        /// Values returned by GetValueOrDefault and GetValueAndXls are limited to this code page.
        /// </summary>
        private static readonly Encoding TargetEncoding = Encoding.GetEncoding("windows-1252");
        /// <summary>
        /// Keyed by the exact path string, so different spellings of the same file are loaded
        /// separately.
        /// </summary>
        private static Dictionary<string, XmlDocument> XmlFileCache = new Dictionary<string, XmlDocument>();

        /// <summary>
        /// A cache hit returns the stored document without resetting Nsmgr. Failed loads return
        /// null and are not stored, so they are retried on the next call.
        /// </summary>
        public static XmlDocument LoadCachedXmlFile(string filePath)
        {
            if (XmlFileCache.ContainsKey(filePath))
            {
                if (XmlFileCache[filePath] != null)
                    return XmlFileCache[filePath];
            }
            XmlDocument doc = LoadXmlFile(filePath);
            if (doc != null)
                XmlFileCache.Add(filePath, doc);
            return doc;
        }

        public static XmlDocument LoadXmlResource(string resKey)
        {
            // Resource names use dots, so path separators are mapped to dots before the lookup.
            resKey = resKey.Replace("/", ".");
            resKey = resKey.Replace("\\", ".");
            
            XmlDocument doc = new XmlDocument();
            StreamReader stream = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(resKey));
            doc.Load(stream);
            Nsmgr = new XmlNamespaceManager(doc.NameTable);
            Nsmgr.AddNamespace("ns0", "http://vendor.example/ModbusLayout");

            return doc;
        }


        /// <summary>
        /// Any failure is written to the trace and turned into a null result rather than an
        /// exception.
        /// </summary>
        public static XmlDocument LoadXmlFile(string filePath)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                XmlTextReader reader = new XmlTextReader(filePath);
                // With no resolver, external DTDs and entities are not fetched while loading.
                reader.XmlResolver = null;
                doc.Load(reader);

                Nsmgr = new XmlNamespaceManager(doc.NameTable);
                Nsmgr.AddNamespace("ns0", "http://vendor.example/ModbusLayout");
            }
            catch (FileNotFoundException fNF)
            {
                Trace.TraceError("Datei nicht gefunden: " + fNF.FileName);
                return null;
            }
            catch (XmlException xE)
            {
                Trace.TraceError(xE.Message);
                return null;
            }
            catch (Exception e)
            {
                Trace.TraceError(e.Message);
                return null;
            }

            return doc;
        }

        /// <summary>
        /// Merges every ParameterClass under DataSet from each *.xml file in path into one new
        /// DataSet. If any file fails to load, the null document makes the loop throw, and the
        /// whole merge returns null.
        /// </summary>
        public static XmlDocument LoadXmlMultipleFiles(string path)
        {
            XmlDocument xdoc = CreateDoc();
            try
            {
                // ChildNodes[1] is the root element, because CreateDoc puts the XML declaration at
                // index 0.
                XmlNode nSet = CreateXml(xdoc.ChildNodes[1], "DataSet");               
                foreach (var xmlfile in Directory.GetFiles(path, "*.xml"))
                {
                    XmlDocument inputDocument = LoadXmlFile(xmlfile);
                    // Nsmgr was just reset by LoadXmlFile for this file; after the loop it belongs
                    // to the last file loaded.
                    foreach (XmlNode node in SelectNodes(inputDocument.DocumentElement, "ns0:DataSet/ns0:ParameterClass"))
                    {
                        XmlNode importNode = xdoc.ImportNode(node, true);
                        nSet.AppendChild(importNode);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError(e.Message);
                return null;
            }
            return xdoc;
        }

        internal static string GetDocumentPath(XmlDocument xmlDocument)
        {
            if (xmlDocument == null)
                return null;
            return new Uri(xmlDocument.BaseURI).LocalPath;
        }

        internal static string GetDocumentFileName(XmlDocument xmlDocument)
        {
            if (xmlDocument == null)
                return null;
            return Path.GetFileName(new Uri(xmlDocument.BaseURI).LocalPath);
        }

        public static XmlNode SelectSingleNode(XmlNode element, string xpath)
        {
            return element.SelectSingleNode(xpath, Nsmgr);
        }

        public static XmlNodeList SelectNodes(XmlNode element, string xpath)
        {
            return element.SelectNodes(xpath, Nsmgr);
        }

        public static string GetValueOrDefault(XmlNode xml, string key)
        {
            if (xml == null)
                return null;

            XmlNode node = xml.SelectSingleNode(key, Nsmgr);
            if (node == null)
            {
                // Falls der Wert nicht im PID vorhanden ist, dann wird versucht ihn im Default zu finden.
                XmlNode struc = SelectSingleNode(xml.OwnerDocument.DocumentElement, "ns0:Globals/ns0:Structure");
                if (struc == null)
                    return null;
                if (key.Contains("/"))
                {
                    key = key.Substring(key.LastIndexOf("/") + 1);
                }
                string result = GetValue(struc, String.Format("{0}/@Def", key));
                return result;
            }

            // Round-trips the text through windows-1252, so characters that code page lacks are
            // replaced by the encoding's fallback.
            byte[] utf8String = Encoding.UTF8.GetBytes(node.InnerText);
            byte[] convertedString = Encoding.Convert(Encoding.UTF8, TargetEncoding, utf8String);

            string value = TargetEncoding.GetString(convertedString);
            return value;

        }

        public static string GetValue(XmlNode xml, string key)
        {
            if (xml == null)
                return null;

            XmlNode node = xml.SelectSingleNode(key, Nsmgr);
            if (node == null)
                return null;

            return node.InnerText;
        }

        public static void SetValue(XmlNode xml, string key, string value)
        {
            if (xml == null)
                return;

            // The key is a plain name: the element is looked up in the description's namespace,
            // where it is created too.
            XmlNode node = xml.SelectSingleNode("ns0:" + key, Nsmgr);
            if (node == null)
            {
                // The new element takes the namespace of the document's second child, which
                // CreateDoc makes the root element.
                node = xml.AppendChild(xml.OwnerDocument.CreateElement("ns0", key, xml.OwnerDocument.ChildNodes[1].NamespaceURI));
            }

            node.InnerText = value;
        }

        /// <summary>
        /// The row reported in the trace comes from the xls attribute of xml itself, not of the
        /// missing child.
        /// </summary>
        public static string GetValue(XmlNode xml, string key, bool isMandatory)
        {
            XEntry entry = XmlHelper.GetValueAndXls(xml, ".");
            string result = XmlHelper.GetValue(xml, key);
            if (isMandatory && result == null)
            {
                Trace.TraceError("{0} fehlt. (Zeile: {1})", key.Replace("ns0:", ""), entry.XlsRow);
            }
            return result;
        }

        public static string GetValueOrDefault(XmlNode xml, string key, bool isMandatory)
        {
            XEntry entry = XmlHelper.GetValueAndXls(xml, ".");
            string result = XmlHelper.GetValueOrDefault(xml, key);
            if (isMandatory && result == null)
            {
                Trace.TraceError("{0} fehlt und auch kein Default vorhanden. (Zeile: {1})", key.Replace("ns0:", ""), entry.XlsRow);
            }
            return result;
        }

        /// <summary>
        /// Returns the converted text plus the "xls" attribute with "$" removed, e.g. "$B$12"
        /// becomes "B12"; a missing node or attribute gives null parts.
        /// </summary>
        public static XEntry GetValueAndXls(XmlNode xml, string key)
        {
            if (xml == null)
                return new XEntry(null, null);

            XmlNode node = xml.SelectSingleNode(key, Nsmgr);
            if (node == null)
                return new XEntry(null, null);

            byte[] utf8String = Encoding.UTF8.GetBytes(node.InnerText);
            byte[] convertedString = Encoding.Convert(Encoding.UTF8, TargetEncoding, utf8String);
            string value = TargetEncoding.GetString(convertedString);

            XmlAttribute xls = node.Attributes["xls"];
            if (xls == null)
                return new XEntry(value, null);

            return new XEntry(value, xls.InnerText.Replace("$", ""));

        }

        /// <summary>
        /// Unlike GetValue, a missing attribute gives an empty string rather than null.
        /// </summary>
        public static string GetAttribute(XmlNode xml, string attr)
        {
            XmlAttribute attribute = xml.Attributes[attr];
            if (attribute != null)
                return attribute.Value;
            else
                return "";
        }

        public static XmlAttribute AddAttribute(XmlNode node, string name, string value)
        {
            XmlAttribute xa = node.Attributes.Append(node.OwnerDocument.CreateAttribute(name));
            xa.InnerText = value;
            return xa;
        }

        public static XmlNode CreateXml(XmlNode node, string name)
        {
            return CreateXml(node, name, null);
        }

        public static XmlNode CreateXml(XmlNode node, string name, string value)
        {
            // Like SetValue, this relies on the root being the document's second child.
            XmlNode n = node.AppendChild(node.OwnerDocument.CreateElement("ns0", name, node.OwnerDocument.ChildNodes[1].NamespaceURI));
            if (value != null)
                n.InnerText = value;
            return n;
        }

        /// <summary>
        /// The root is "ns0:root" in the layout namespace, preceded by the declaration, which fixes
        /// the ChildNodes[1] indexing used above.
        /// </summary>
        public static XmlDocument CreateDoc()
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(@"<?xml version='1.0' encoding=""UTF-8"" standalone=""yes""?><ns0:root xmlns:ns0=""http://vendor.example/ModbusLayout"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""/>");
            return xdoc;
        }
    }

    /// <summary>
    /// Holds a value read by GetValueAndXls together with its spreadsheet cell reference.
    /// </summary>
    public class XEntry
    {
        public XEntry(string value, string xls)
        {
            Value = value;
            Xls = xls;

            if (xls != null)
            {
                // The cell is split after its first character, e.g. "B12" gives column "B" and row
                // "12".
                XlsCol = xls.Substring(0, 1);
                XlsRow = xls.Substring(1);
            }
               
        }

        public String Value { get; private set; }
        public String Xls { get; private set; }
        public String XlsRow { get; private set; }
        public String XlsCol { get; private set; }
    }
    
}
