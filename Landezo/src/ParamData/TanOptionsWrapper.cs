/*
 * Loads TAN option definitions referenced by a device composition document and indexes each one by
 * TanId and by bit mask. The path to the options XML comes from the composition's TanOptions
 * attribute. It is resolved either against a directory or against an embedded-resource prefix. For
 * the chosen device label, each option's device cell becomes a three-state override: true, false
 * or null. The lookup methods then answer queries by id or by mask from the two maps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;


namespace ParamData
{
	class TanOptionsWrapper
	{
		private readonly Dictionary<uint, Entry> _entriesViaMask = new Dictionary<uint, Entry>();
		private readonly Dictionary<string, Entry> _entriesViaId = new Dictionary<string, Entry>();

		/// <summary>
		/// Lädt TanOptions nach Offset, Default und Label mit gegebenem Devicelabel
		/// </summary>
		private TanOptionsWrapper()
		{ }

		public static TanOptionsWrapper LoadFromFile(XmlDocument dcDoc, string baseDirPath, string deviceLabel)
		{
			var relPath = TanOptionsWrapper.ExtractRelPath(dcDoc);

			var tanOptionsFilePath = Path.Combine(baseDirPath, relPath);
			var doc = new XmlDocument();
			doc.Load(tanOptionsFilePath);

			var wrapper = new TanOptionsWrapper();
			wrapper.ExtractEntries(doc, deviceLabel);
			return wrapper;
		}

		public static TanOptionsWrapper LoadFromResource(XmlDocument dcDoc, string baseDirPath, string deviceLabel)
		{
			var relPath = TanOptionsWrapper.ExtractRelPath(dcDoc);

			// Resource names use dots, so base "ParamData.Res" with "Sub/TanOptions.xml" gives
			// "ParamData.Res.Sub.TanOptions.xml".
			var tanOptionsFilePath = baseDirPath + "." + relPath.Replace('/', '.').Replace('\\', '.');
			var doc = new XmlDocument();
			doc.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream(tanOptionsFilePath));

			var wrapper = new TanOptionsWrapper();
			wrapper.ExtractEntries(doc, deviceLabel);
			return wrapper;
		}

		private static string ExtractRelPath(XmlDocument dcDoc)
		{
			var nsm = HCDC.XmlNSMFactory.Build(dcDoc);
			
			string relPath_xpath = "ns0:Globals/ns0:Structure/ns0:DeviceComposition/@TanOptions";
			var relPathNode = dcDoc.DocumentElement.SelectSingleNode(relPath_xpath, nsm);
			var relPathString = relPathNode?.InnerText;
			if (relPathString == null)
			{
				throw new Exception("Kein Pfad zu TanOptinos.xml in '" + dcDoc.BaseURI + "' gefunden");
			}

			return relPathString;
		}

		private void ExtractEntries(XmlDocument toDoc, string dLabel)
		{
			// Only PROTOS and STRATOS are accepted, because the label becomes an element name
			// below; any other label throws before parsing.
			if ((dLabel != HCDC.DEVICE_LABEL_PROTOS) && (dLabel != HCDC.DEVICE_LABEL_STRATOS))
				throw new ArgumentException($"Device-Label an dieser Stelle '{dLabel}' nicht unterstützt");

			var nsm = HCDC.XmlNSMFactory.Build(toDoc);

			string xPath = "ns0:DataSet/ns0:TanOptions";
			var optionNodes = toDoc.DocumentElement.SelectNodes(xPath, nsm);
			foreach (XmlNode optionNode in optionNodes)
			{
				string tanId_xpath = "ns0:TanId";
				var tanNode = optionNode?.SelectSingleNode(tanId_xpath, nsm);
				var tanIdString = tanNode?.InnerText;

				string bitMask_xpath = "ns0:BitMask";
				var bitMaskNode = optionNode?.SelectSingleNode(bitMask_xpath, nsm);
				var bitMaskString = bitMaskNode?.InnerText ;

				// The label selects the device element, for example "ns0:Devices/ns0:PROTOS".
				string default_xpath = "ns0:Devices/ns0:" + dLabel;
				var defaultNode = optionNode?.SelectSingleNode(default_xpath, nsm);
				var ns0_Default = defaultNode?.InnerText;

				string label_xpath = "ns0:Label";
				var labelNode = optionNode?.SelectSingleNode(label_xpath, nsm);
				var labelString = labelNode?.InnerText;

				Debug.Assert(tanIdString != null && bitMaskString != null && labelString != null);

				uint outBitmask;
				if (!DeviceCompositionWrapper.TryUInt32FromString(bitMaskString, out outBitmask))
				{
					throw new Exception("Bit-Position konnte nicht geparst werden");
				}

				bool? device_override;
				// "x" gives null, a missing device element gives false and "1" gives true. Any
				// other text, an empty element included, throws.
				switch (ns0_Default)
				{
					case "x": device_override = null; break;
					case null: device_override = false; break;
					case "1": device_override = true; break;
					default: throw new Exception($"String für Defaultwert '{ns0_Default}' nicht unterstützt");
				}

				var entry = new Entry
				{
					TanId = tanIdString,
					BitMask = outBitmask,
					DeviceOverride = device_override,
					Label = labelString
				};
				// Both maps share the same Entry. A repeated TanId or BitMask overwrites the
				// earlier entry in that map only.
				_entriesViaId[entry.TanId] = entry;
				_entriesViaMask[entry.BitMask] = entry;
			}
		}

		/// <summary>
		/// An unknown id returns false with mask 0 instead of throwing.
		/// </summary>
		public bool TryGetTanOptionDefinition(string tanId, out uint bitMask)
		{
			if (_entriesViaId.ContainsKey(tanId))
			{
				bitMask = _entriesViaId[tanId].BitMask;
				return true;
			}

			bitMask = 0;
			return false;
		}

		public bool? DeviceOverrideFromBitMask(uint bitMask)
		{
			// Throws KeyNotFoundException for an unknown mask, as the indexers below do for
			// unknown ids.
			return _entriesViaMask[bitMask].DeviceOverride;
		}




		public HashSet<string> GetAllTanIds()
		{
			// Returns a copy, so changing the set leaves the wrapper's maps unchanged.
			return new HashSet<string>(_entriesViaId.Keys);
		}

		public string LabelFromTanId(string tanId)
		{
			return _entriesViaId[tanId].Label;
		}

		public uint OptionMaskFromTanId(string tanId)
		{
			return _entriesViaId[tanId].BitMask;
		}

		public class Entry
		{
			public string TanId;
			public uint BitMask;
			public bool? DeviceOverride;
			public string Label;
		}
	}
}
