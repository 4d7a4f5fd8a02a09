/*
 * Reads a PMV parameter table from an XML file or an embedded resource and turns it into a
 * ParamDataSectionDescription that carries default bytes for each parameter. Loading only records
 * raw entries (id, type string, default string) in document order. While loading, it sizes each
 * entry to keep a running byte offset and inserts a zero padding array before any definition block
 * marked EXIL_OFFSET. BuildSectionDescription then parses every type string into a
 * ParameterDescription and derives its default bytes by trying gc.TryMapping, then numeric
 * parsing, then gc.TryHardMapping. The static builders assemble the fixed device and member
 * headers the same way from hard-coded entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;


namespace ParamData
{
	/// <summary>
	/// Instances come only from the static loaders and builders, since the constructor is private.
	/// _entries keeps insertion order, and ExtractEntries accumulates tableOffset in that same
	/// order.
	/// </summary>
	class PmvTable
	{
		private readonly List<Entry> _entries = new List<Entry>();

		private PmvTable()
		{
		}

		public static PmvTable LoadFromFile(string filePath, string pmvClassId, string deviceLabel, GeneratedCodes gc)
		{
			var doc = new XmlDocument();
			doc.Load(filePath);

			var table = new PmvTable();
			table.ExtractEntries(doc, pmvClassId, deviceLabel, gc);
			return table;
		}

		/// <summary>
		/// resourcePath must name an embedded manifest resource of this assembly.
		/// </summary>
		public static PmvTable LoadFromResource(string resourcePath, string pmvClassId, string deviceLabel, GeneratedCodes gc)
		{
			var doc = new XmlDocument();
			doc.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath));

			var table = new PmvTable();
			table.ExtractEntries(doc, pmvClassId, deviceLabel, gc);
			return table;
		}

		private void ExtractEntries(XmlDocument pmvDoc, string pmvClassId, string deviceLabel, GeneratedCodes gc)
		{
			var nsm = HCDC.XmlNSMFactory.Build(pmvDoc);

			// The device label selects the global Def attribute. That value is used for every
			// parameter without a Default element for the same label, and loading aborts if it is
			// missing.
			string globalDefault_xpath = "ns0:Globals/ns0:Structure/ns0:Default[@IF='" + deviceLabel + "']/@Def";
			var globalDefaultNode = pmvDoc.DocumentElement.SelectSingleNode(globalDefault_xpath, nsm);
			var globalDefaultString = globalDefaultNode?.InnerText;
			if (globalDefaultString == null)
			{
				throw new Exception(string.Format("Keinen Def-Attribut für Default-Spalte gefunden in {0}", pmvDoc));
			}

			// Matches every element under DataSet, at any depth, whose ClassId child equals
			// pmvClassId, and takes their Definitions children in document order.
			string definitions_xpath = "ns0:DataSet/descendant::*[ns0:ClassId='" + pmvClassId + "']";
			var definitionNodes = pmvDoc.DocumentElement.SelectNodes(definitions_xpath + "/ns0:Definitions", nsm);
			// Counts the bytes of all entries added so far, padding included. It is used only to
			// size the EXIL padding.
			uint tableOffset = 0;
			foreach (XmlNode definitionsNode in definitionNodes)
			{
				string exilOffset_xpath = "ns0:ParameterStructId";
				var exilOffsetNode = definitionsNode.SelectSingleNode(exilOffset_xpath, nsm);
				var exilOffsetString = exilOffsetNode?.InnerText;
				if (exilOffsetString == "EXIL_OFFSET")
				{
					// The padding fills the gap so that the following parameters start at the EXIL
					// offset. With 1900 bytes already added, the entry is D_U8[148] and
					// tableOffset becomes 2048 (2950 for P_UNI).
					uint paddingUntilExilOffsetByteSize = HCDC.EXIL_OFFSET - tableOffset;
					// P_UNI hat gesetzte Extra Informationen, die sonst in PARAM.DATA schon gefüllt wären.
					if (pmvClassId == "P_UNI")
						paddingUntilExilOffsetByteSize = HCDC.EXIL_OFFSET_UNI - tableOffset;

					string parameterId = "PADDING_UNTIL_EXIL_ARRAY";
					string paddingByteEntry = $"D_U8[{paddingUntilExilOffsetByteSize}]";
					// Parsed later as hex zero and copied into every padding byte.
					string zeroDefaultString = "0x00";
					tableOffset += BuildAndAddEntry(parameterId, paddingByteEntry, zeroDefaultString, gc);
				}

				string parameter_xpath = "ns0:Parameter";
				var parameterNodes = definitionsNode.SelectNodes(parameter_xpath, nsm);
				foreach (XmlNode parameterNode in parameterNodes)
				{
					string parameterId_xpath = "ns0:ParameterId";
					var parameterIdNode = parameterNode?.SelectSingleNode(parameterId_xpath, nsm);
					var parameterId	= parameterIdNode?.InnerText;
					
					string type_xpath = "ns0:Type";
					var typeNode = parameterNode?.SelectSingleNode(type_xpath, nsm);
					var typeString = typeNode?.InnerText;
					
					// A Default element for this device label takes precedence over the global
					// default, so defaultString is never null here.
					string default_xpath = "ns0:Default[@IF='" + deviceLabel + "']";
					var defaultNode = parameterNode?.SelectSingleNode(default_xpath, nsm);
					var nodeIsLocal = defaultNode != null;
					var defaultString = (nodeIsLocal ? defaultNode.InnerText : globalDefaultString);

					// ParameterId and Type must both be present, while Default may be absent.
					if (parameterId == null || typeString == null)
					{
						throw new Exception("Fehlerhafter Eintrag gefunden beim PMV-Parsen");
					}

					// BuildAndAddEntry also parses the type string, so an unknown or unimplemented
					// type throws during loading already.
					tableOffset += BuildAndAddEntry(parameterId, typeString, defaultString, gc);
				}
			}
		}

		/// <summary>
		/// Legt eine Entry in einer interen Liste an
		/// </summary>
		/// <param name="parameterId"></param>
		/// <param name="typeString"></param>
		/// <param name="defaultString"></param>
		/// <param name="gc"></param>
		/// <returns>Anzahl der Tabellenbytes, die das Tablellenobjekt repräsentiert</returns>
		private uint BuildAndAddEntry(string parameterId, string typeString, string defaultString, GeneratedCodes gc)
		{
			var entry = new Entry
			{
				ParameterId = parameterId,
				TypeString = typeString,
				DefaultString = defaultString
			};
			this._entries.Add(entry);

			// The description is built here only to learn its size. BuildSectionDescription builds
			// it again and attaches the default bytes there.
			var description = ParameterDescriptionFromTypeString(entry.TypeString);
			return (description?.NumOfBytes ?? 0);
		}


		/// <summary>
		/// Splits an optional "[n]" suffix off the type name, then picks the description class by
		/// comparing the remaining name with the HCDC.ParameterId member names. "D_U16" gives a U16
		/// description, "D_U8[3]" a ParameterDescriptionArray of three U8, and "D_ASCII[7]" a
		/// single ASCII description of length 7.
		/// </summary>
		private ParameterDescription ParameterDescriptionFromTypeString(string type)
		{
			ParameterDescription retDescription;


			// Extract Arraydefinition:
			bool isArray = false;
			uint arraySize = 0;
			int pos1 = type.IndexOf('[');
			int pos2 = type.IndexOf(']');
			// At least one character must lie between the brackets. "D_U8[]" keeps its brackets in
			// the name and then fails the lookup below.
			if (pos1 >= 0 && pos2 > pos1 + 1)
			{
				string arraySizeString = type.Substring(pos1 + 1, pos2 - pos1 - 1);
				int arraySizeUnsafe;
				int.TryParse(arraySizeString, out arraySizeUnsafe);
				// A negative size such as "[-1]" also leaves the brackets in place, so the type is
				// rejected below.
				if (arraySizeUnsafe >= 0)
				{
					isArray = true;
					arraySize = (uint)arraySizeUnsafe;
					type = type.Substring(0, pos1);
				}
			}

			// Build fitting paramdescription for component:
			if (type == HCDC.ParameterId.D_BITFIELD.ToString())
			{
				retDescription = new ParameterDescriptionBitfield();
			}
			else if (type == HCDC.ParameterId.D_U8.ToString())
			{
				retDescription = new ParameterDescriptionU8();
			}
			else if (type == HCDC.ParameterId.D_I8.ToString())
			{
				retDescription = new ParameterDescriptionI8();
			}
			else if (type == HCDC.ParameterId.D_U16.ToString())
			{
				retDescription = new ParameterDescriptionU16();
			}
			else if (type == HCDC.ParameterId.D_I16.ToString())
			{
				retDescription = new ParameterDescriptionI16();
			}
			else if (type == HCDC.ParameterId.D_U32.ToString())
			{
				retDescription = new ParameterDescriptionU32();
			}
			else if (type == HCDC.ParameterId.D_I32.ToString())
			{
				retDescription = new ParameterDescriptionI32();
			}
			else if (type == HCDC.ParameterId.D_F32.ToString())
			{
				retDescription = new ParameterDescriptionF32();
			}
			else if (type == HCDC.ParameterId.D_BLOB.ToString())
			{
				throw new NotImplementedException("Behandlung von D_BLOB in PMV-Tabelle nicht implementiert");
			}
			else if (type == HCDC.ParameterId.D_ARRAY.ToString())
			{
				throw new NotImplementedException("Behandlung von D_ARRAY in PMV-Tabelle nicht implementiert");
			}
			else if (type == HCDC.ParameterId.D_ASCII.ToString())
			{
				// For D_ASCII the bracket number is the string length, not an array count. Without
				// brackets the assertion fires only in debug builds, and the length stays 0.
				Debug.Assert(isArray, "D_ASCII wurde ohne Arrayklammern '[]' deklariert");
				retDescription = new ParameterDescriptionASCII(arraySize);
				isArray = false; // array ist hier für den String gar nicht gewollt
			}
			else if (type == HCDC.ParameterId.D_TYPMASK.ToString())
			{
				throw new NotImplementedException("Behandlung von D_TYPMASK in PMV-Tabelle nicht implementiert");
			}
			else
			{
				// Any other name ends here, including D_ENDE and names that still carry brackets.
				throw new Exception("Typ '" + type + "' ist keine gültige ParameterId");
			}



			// Assemble returnparamdescription from component and possible array-size:
			if (isArray)
			{
				// Only non-ASCII types with brackets get wrapped, so an array's component is
				// always a scalar description.
				retDescription = new ParameterDescriptionArray(retDescription, arraySize);
			}



			return retDescription;
		}

		// Komponenteneintrag ist entweder:
		// 1. Kommazahl, die in Typ-spezifischen Bytes geschrieben werden kann
		// 2. String, der ein Mapping enthält
		//		a) welches vorgehardcodet ist (GeneratedCodes.xml)
		//		b) welches im Programm selber abgefragt wird (SYS_HW1_ANALOG_IN1...0)
		private byte[] BytesFromDefaultString(string defaultString, ParameterDescription description, GeneratedCodes gc)
		{
			// Every entry in PARAM.DATA is an array, but the PMV-Table is oblivious to the fact, that the underlying
			//	parameter is that of an array.
			// Description-Members:
			// * wird zunächst so behandelt, alse sei es keine Array (bestimmt auch erstmal componentBytesToWrite)
			// * wird im Anschluss behandelt (kriegt componentBytesToWrite mitgegeben)
			ParameterDescriptionArray arrayDescription = null;
			// An array is unwrapped so that the default is first encoded for one component.
			// arrayDescription keeps the array for the replication at the end.
			if (description is ParameterDescriptionArray)
			{
				arrayDescription = (ParameterDescriptionArray)description;
				description = ((ParameterDescriptionArray)description).ComponentDescription;
			}

			System.Diagnostics.Debug.Assert(!(description is ParameterDescriptionArray));

			// Starts zero-filled. If no step below produces bytes, the component keeps all zeros
			// and the default string is only recorded as unknown.
			byte[] componentBytesToWrite = new byte[description.NumOfBytes];

			// Behandle Textkodierungen als einzltne ArrayEinträge im uU als Array kodierten String.
			if (arrayDescription is ParameterDescriptionASCII)
			{
				// For an ASCII description taken as an array above, the whole string is encoded at
				// once. Clearing arrayDescription skips the replication step.
				componentBytesToWrite = arrayDescription.Encode(defaultString);
				arrayDescription = null;
			}
			else
			{
				// 1. Zunächst mappe, was mappbar ist:
				string newDefaultString;
				// gc may replace the default string with another text, which then goes through the
				// numeric parsing below.
				if (gc.TryMapping(defaultString, out newDefaultString))
				{
					defaultString = newDefaultString;
				}

				// 2. Versuche nun Kommazahlen zu parsen
				byte[] newComponentBytesToWrite;
				if (TryParseAsValue(defaultString, description, out newComponentBytesToWrite))
				{
					componentBytesToWrite = newComponentBytesToWrite;
				}
				else
				{
					// 3. Da Bytes folgern wir, son sind "# hartkodierte Einträge":
					if (gc.TryHardMapping(defaultString, out newComponentBytesToWrite))
					{
						// wenn wir die Bytes haben, schnippeln wir das ganze auf eine passende Länge:
						if ((long)newComponentBytesToWrite.Length > arrayDescription?.Length)
						{
							// Hard-mapped bytes longer than the array's Length are cut to it; for
							// example, 10 bytes for an array of Length 8 keeps the first 8.
							// Shorter results, and results for non-array descriptions (where the
							// comparison with null is false), are used unchanged.
							newComponentBytesToWrite = new System.Collections.Generic.List<byte>(newComponentBytesToWrite).GetRange(0, (int)arrayDescription.Length).ToArray();
						}

						componentBytesToWrite = newComponentBytesToWrite;
						// Hard-mapped bytes already stand for the whole entry, so they are not
						// replicated.
						arrayDescription = null;
					}
					else
					{
						// The entry keeps its zero bytes, and the unresolved text is collected in
						// DeviceCompositionWrapper.EncounteredUnknownDefaultStrings.
						DeviceCompositionWrapper.EncounteredUnknownDefaultStrings.Add(defaultString);
					}
				}
			}


			// Array-Sonderbehandlung:
			// Die bisher ermittelten Daten sagen aus, dass es um einen Eintrag geht
			// Anforderung sagt aus, das es um ein Array geht.
			if (arrayDescription != null)
			{
				byte[] buffer = (componentBytesToWrite ?? new byte[1]);
				// Copies the component bytes into each slot at i times the component size. For
				// D_U16[3] with "0x0102", the same 2-byte encoding lands at offsets 0, 2 and 4.
				componentBytesToWrite = new byte[arrayDescription.NumOfBytes];
				for (uint i=0; i < arrayDescription.Length; i++)
				{
					uint offset = i * description.NumOfBytes;
					System.Array.Copy(buffer, 0, componentBytesToWrite, offset, buffer.Length);
				}
			}

			Debug.Assert(componentBytesToWrite != null);
			return componentBytesToWrite;
		}

		/// <summary>
		/// Encodes defaultStr with the description's own Encode when the text parses as that type.
		/// Otherwise it returns false with null bytes, so the caller can try hard mappings. Text
		/// without "0x" is parsed in Number style with the current culture, because the provider is
		/// null.
		/// </summary>
		private bool TryParseAsValue(string defaultStr, ParameterDescription description, out byte[] defaultBytes)
		{
			// Prüfe ob HEX-Wert:
			System.Globalization.NumberStyles numberStyle = System.Globalization.NumberStyles.Number;
			// A leading "0x" switches the integer types to hex: "0xFEFEFEFE" becomes "FEFEFEFE"
			// and parses as UInt32 4278124286.
			if (defaultStr.Length >= "0x".Length && defaultStr.Substring(0, "0x".Length) == "0x")
			{
				defaultStr = defaultStr.Substring("0x".Length);
				numberStyle = System.Globalization.NumberStyles.HexNumber;
			}

			switch (description)
			{
#pragma warning disable 168
				// Achtung: Diese Methode akzeptert versteckte Zahlkonstrukte wie z.B. 1,0 (wird erkannt als 10).
				//		Das wird fehlschlagen, falls Liste dieser überspringt.
				case ParameterDescriptionBitfield bitfield:
					if (byte.TryParse(defaultStr, numberStyle, null, out byte i1))      { defaultBytes = bitfield.Encode(i1); return true; }
					break;
				case ParameterDescriptionI8 i8:
					// The signed 8-bit type is parsed as an unsigned byte first. A negative text is
					// then parsed as a signed byte and stored in two's complement.
					if (byte.TryParse(defaultStr, numberStyle, null, out byte i2))        { defaultBytes = i8.Encode(i2); return true; }
					if (sbyte.TryParse(defaultStr, numberStyle, null, out sbyte i2s))     { defaultBytes = i8.Encode(unchecked((byte)i2s)); return true; }
					break;
				case ParameterDescriptionI16 i16:
					// In hex style, signed parsing reads the digits as two's complement, so
					// "0xFFFF" yields -1 here.
					if (short.TryParse(defaultStr, numberStyle, null, out Int16 i4)) { defaultBytes = i16.Encode(i4); return true; }
					break;
				case ParameterDescriptionI32 i32:
					if (int.TryParse(defaultStr, numberStyle, null, out Int32 i32v))   { defaultBytes = i32.Encode(i32v); return true; }
					break;
				case ParameterDescriptionU8 u8:
					if (byte.TryParse(defaultStr, numberStyle, null, out byte u1))       { defaultBytes = u8.Encode(u1); return true; }
					break;
				case ParameterDescriptionU16 u16:
					if (UInt16.TryParse(defaultStr, numberStyle, null, out UInt16 u4)) { defaultBytes = u16.Encode(u4); return true; }
					break;
				case ParameterDescriptionU32 u32: 
					if (uint.TryParse(defaultStr, numberStyle, null, out UInt32 u32v))     { defaultBytes = u32.Encode(u32v); return true; }
					break;
				case ParameterDescriptionF32 f32:
					// F32 ignores numberStyle and parses with en-US and NumberStyles.Any. There
					// ',' is a group separator, so "1,5" would read as 15; the regex below throws
					// for such comma decimals instead.
					var ci = System.Globalization.CultureInfo.GetCultureInfo("en-US"); // oder CultureInfo.InvariantCulture
					// Anscheinend akzeptiert Float.TryParse DE-Schreibweise.
					// (Gibt es Überschneidungen in unseren Commen-Separated-Values?)
					// => Als Gegenmaßname halten wir mal die alte Schreibweise fest (erstmal nur protokolarisch).
					if (Regex.IsMatch(defaultStr, @"^-?[\d.]+,[\d]+(e-?[\d]+)?$")) { throw new Exception("DE-Schreibweise bei Kommazahl vorgefunden"); }
					if (float.TryParse(defaultStr, System.Globalization.NumberStyles.Any, ci, out float f32_))          { defaultBytes = f32.Encode(f32_); return true; }
					break;
#pragma warning restore 168
			}

			// Reached when the text did not parse or the description type has no case above.
			defaultBytes = null;
			return false;
		}






		// Die Namen der Parameter sind hier zufällig gewählt und büßen beim Ändern keinerlei Funktion ein.
		// Der Typ und die Reihenfolge sind jedoch relevant.
		public static ParamDataSectionDescription BuildDeviceHeader(GeneratedCodes gc)
		{
			// Each ASCII default has exactly the character count given in its brackets, such as
			// "Build " for D_ASCII[6]. Hex and decimal integer defaults both parse, as "0" for
			// ExKennung shows.
			var deviceHeaderTable = new PmvTable();
			deviceHeaderTable.BuildAndAddEntry(parameterId: "FirmwareVersion",	typeString: "D_ASCII[7]",	defaultString: "V000000", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "KennID",			typeString: "D_ASCII[1]",	defaultString: " ", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "ProjektID",		typeString: "D_ASCII[8]",	defaultString: "00000000", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "Projekt",			typeString: "D_ASCII[21]",	defaultString: "                     ", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "KennDV",			typeString: "D_ASCII[4]",	defaultString: " DV ", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "DV",				typeString: "D_ASCII[1]",	defaultString: "3", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "KennHW",			typeString: "D_ASCII[4]",	defaultString: " HW ", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "Hardware",			typeString: "D_ASCII[2]",	defaultString: "00", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "KennBuild",		typeString: "D_ASCII[6]",	defaultString: "Build ", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "Build",			typeString: "D_ASCII[10]",	defaultString: "0000000000", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "Name",				typeString: "D_ASCII[6]",	defaultString: "preset", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "Datum",			typeString: "D_ASCII[10]",	defaultString: "0001010000", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "TimeStamp",		typeString: "D_U32",		defaultString: "0x00000000", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "Optionen",			typeString: "D_U32",		defaultString: "0x00000000", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "Versionskennung",	typeString: "D_U16",		defaultString: "0x0000", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "HerstellerID",		typeString: "D_U16",		defaultString: "0x0000", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "ExKennung",		typeString: "D_U16",		defaultString: "0", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "Seriennummer",		typeString: "D_ASCII[24]",	defaultString: "                        ", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "CnUnknown",		typeString: "D_U16",		defaultString: "0x0001", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "CnModule",			typeString: "D_U16",		defaultString: "0x0000", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "CnSensor",			typeString: "D_U16",		defaultString: "0x0000", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "CnCalculus",		typeString: "D_U16",		defaultString: "0x0000", gc);
			deviceHeaderTable.BuildAndAddEntry(parameterId: "CnCybezo",			typeString: "D_U16",		defaultString: "0x0000", gc);

			return deviceHeaderTable.BuildSectionDescription(gc);
		}

		public static ParamDataSectionDescription BuildMemberHeader(GeneratedCodes gc)
		{
			// With 4-byte U32, 2-byte U16 and 1-byte U8 components, these entries add up to 80
			// bytes, the default for Size and both offsets. Both section sizes default to 0.
			var memberHeaderTable = new PmvTable();
			memberHeaderTable.BuildAndAddEntry(parameterId: "Size",					typeString: "D_U32",		defaultString: "80", gc);
			memberHeaderTable.BuildAndAddEntry(parameterId: "OffsetParaA",			typeString: "D_U32",		defaultString: "80", gc);
			memberHeaderTable.BuildAndAddEntry(parameterId: "SizeParaA",			typeString: "D_U16",		defaultString: "0", gc);
			memberHeaderTable.BuildAndAddEntry(parameterId: "OffsetParaB",			typeString: "D_U32",		defaultString: "80", gc);
			memberHeaderTable.BuildAndAddEntry(parameterId: "SizeParaB",			typeString: "D_U16",		defaultString: "0", gc);
			memberHeaderTable.BuildAndAddEntry(parameterId: "InstID",				typeString: "D_U16",		defaultString: "0xFFFF", gc);								//.ndc
			memberHeaderTable.BuildAndAddEntry(parameterId: "ClassID",				typeString: "D_U32",		defaultString: "0xFEFEFEFE", gc);							//.ndc
			memberHeaderTable.BuildAndAddEntry(parameterId: "NodeAddr",				typeString: "D_U32",		defaultString: "0xFFFFFFFF", gc);
			// "0" is parsed once and copied into all 24 slots.
			memberHeaderTable.BuildAndAddEntry(parameterId: "VCard",				typeString: "D_U8[24]",		defaultString: "0", gc);
			memberHeaderTable.BuildAndAddEntry(parameterId: "Seriennummer",			typeString: "D_ASCII[24]",	defaultString: "                        ", gc);
			memberHeaderTable.BuildAndAddEntry(parameterId: "MbrType",				typeString: "D_U8",			defaultString: "0x00", gc);									//.ndc
			memberHeaderTable.BuildAndAddEntry(parameterId: "NvmIdA",				typeString: "D_U8",			defaultString: "0", gc);
			memberHeaderTable.BuildAndAddEntry(parameterId: "NvmIdB",				typeString: "D_U8",			defaultString: "0", gc);
			memberHeaderTable.BuildAndAddEntry(parameterId: "Reserve",				typeString: "D_U8[3]",		defaultString: "0x000000", gc);

			return memberHeaderTable.BuildSectionDescription(gc);
		}

		/// <summary>
		/// Works through the recorded entries in order. Each type string is parsed again, its
		/// default bytes are attached, and the description is stored under its parameter id.
		/// </summary>
		public ParamDataSectionDescription BuildSectionDescription(GeneratedCodes gc)
		{
			Dictionary<string, ParameterDescription> entries = new Dictionary<string, ParameterDescription>();
			uint size = 0;

			for(int i=0; i < _entries.Count; i++)
			{
				var tableEntry = _entries[i];

				ParameterDescription paramDescription = ParameterDescriptionFromTypeString(tableEntry.TypeString);

				paramDescription.DefaultBytes = BytesFromDefaultString(tableEntry.DefaultString, paramDescription, gc);

				// A repeated ParameterId replaces the earlier description in the dictionary.
				entries[tableEntry.ParameterId] = paramDescription;
				size += paramDescription.NumOfBytes;
			}

			return new ParamDataSectionDescription(entries);
		}

		/// <summary>
		/// Holds the raw XML texts. Type and default are interpreted only in
		/// BuildSectionDescription.
		/// </summary>
		public class Entry
		{
			public string ParameterId;
			public string TypeString;
			public string DefaultString;
		}
	}
}
