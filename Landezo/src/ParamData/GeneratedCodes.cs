/*
 * Builds a lookup from define IDs to values out of an XML file whose relative path comes from the
 * DefinedCodes attribute of a device-composition document. The file is read from disk or from an
 * embedded resource, and both ways parse it with the same extraction steps. TryMapping answers
 * from those loaded entries, while TryHardMapping answers from the separate
 * GeneratedCodesHardEntries table pulled in by the static using.
 */
using static ParamData.HCDC;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.IO;

namespace ParamData
{
  internal class GeneratedCodes
  {
    /// <summary>
    /// Instances come only from the two Load methods, which fill _entries after construction.
    /// </summary>
    private GeneratedCodes() {  }

    private Dictionary<string, string> _entries = new Dictionary<string, string>();

    public static GeneratedCodes LoadFromFile(XmlDocument dcDoc, string baseDirPath)
    {
      var relPath = ExtractRelPath(dcDoc);
      var absPath = Path.Combine(baseDirPath, relPath);
      var gcDoc = new XmlDocument();
      gcDoc.Load(absPath);
      var generatedCodes = new GeneratedCodes();
      generatedCodes._entries = ExtractEntries(gcDoc);
      return generatedCodes;
    }

    public static GeneratedCodes LoadFromResource(XmlDocument dcDoc, string baseDirPath)
    {
      var relPath = ExtractRelPath(dcDoc);
      // The relative path is turned into a manifest resource name with dots as separators, e.g.
      // baseDirPath "Res" and "codes/gc.xml" give "Res.codes.gc.xml".
      var resName = baseDirPath + "." + relPath.Replace('/', '.').Replace('\\', '.');
      Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName);
      var gcDoc = new XmlDocument();
      gcDoc.Load(stream);
      var generatedCodes = new GeneratedCodes();
      generatedCodes._entries = ExtractEntries(gcDoc);
      return generatedCodes;  
    }    

    private static string ExtractRelPath(XmlDocument dcDoc)
    {
      var nsm = XmlNSMFactory.Build(dcDoc);
      string xpath = @"ns0:Globals/ns0:Structure/ns0:DeviceComposition/@DefinedCodes";
      // If the attribute or any element on the path is absent, the ?. yields null and the next
      // check throws.
      var relPath = dcDoc.DocumentElement.SelectSingleNode(xpath, nsm)?.InnerText;
      if (relPath == null)
        throw new Exception("Kein Pfad zu GeneratedCodes.xml in '" + dcDoc.BaseURI + "' gefunden");
      return relPath;
    }

    private static Dictionary<string, string> ExtractEntries(XmlDocument gcDoc)
    {
      var nsm = XmlNSMFactory.Build(gcDoc);
      string xpath = @"ns0:DataSet/ns0:Define";
      var nodList = gcDoc.DocumentElement.SelectNodes(xpath, nsm);
      var entries = new Dictionary<string, string>();
      foreach (XmlNode node in nodList)
      {
        var defineId = node.SelectSingleNode(@"ns0:DefineId", nsm)?.InnerText;
        var value = node.SelectSingleNode(@"ns0:Value", nsm)?.InnerText;
        if (defineId == null || value == null)
          throw new Exception("Unvollständiger Define-Eintrag in '" + gcDoc.BaseURI + "'");
        // The indexer is used instead of Add, so a repeated DefineId keeps the value of its last
        // Define element.
        entries[defineId] = value;
      }
      return entries;
    }

    public bool TryMapping(string defineId, out string value)
    {
      if (_entries.ContainsKey(defineId))
      {
        value = _entries[defineId];
        return true;
      }
      value = null;
      return false;
    }

    /// <summary>
    /// Consults only the static table, never the entries loaded from XML, and yields byte arrays
    /// rather than strings.
    /// </summary>
    public bool TryHardMapping(string defineId, out byte[] value)
    {
      if (GeneratedCodesHardEntries.ContainsKey(defineId))
      {
        value = GeneratedCodesHardEntries[defineId];
        return true;
      }
      value = null;
      return false;
    }
  }
}
