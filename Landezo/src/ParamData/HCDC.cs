/*
 * Collects shared constants and helpers for parameter data. It holds the type codes whose names
 * PmvTable matches against type strings, the EXIL padding targets, class and instance ids, the two
 * supported device labels and a table of fixed byte values keyed by name. It also builds the ns0
 * namespace manager that PmvTable and TanOptionsWrapper both use for XPath. MemberType turns a
 * member's type string and class id into a one-byte member type code.
 */
using System;
using System.Collections.Generic;
using System.Xml;



namespace ParamData
{
	public static class HCDC
	{
		/// <summary>
		/// PmvTable compares type strings with these member names through ToString, so renaming a
		/// member changes which PMV type strings are accepted. D_ENDE is not among the names it
		/// handles, so a "D_ENDE" type is rejected there as invalid.
		/// </summary>
		public enum ParameterId
		{
			D_BITFIELD		= 0x01,
			D_U8			= 0x02,
			D_I8			= 0x03,
			D_U16			= 0x04,
			D_I16			= 0x05,
			D_U32			= 0x06,
			D_I32			= 0x07,
			D_F32			= 0x08,
			D_BLOB			= 0x09,
			D_ARRAY			= 0x020,	// !!/    // Ist nicht mit EXIL kodierbar, wenn in der
			D_ENDE			= 0x010,	// !!(	 // Struktur ein dynamisches Array vorkommt !!!!!
			D_ASCII			= 0x20+2,	//		// Ist !DAS! EXIL-Array und muss beachtet werden, wenn überschrieben wird.
			D_TYPMASK		= 0x00F,
		}

		// Konstante STS Des EXIL-Stack
		// Die nachfolgenden Strukturen (Arrays bzw. Einträge) sind nicht im RESET enthalten
		// und werden bei der Testcenter-Parametrierung (PARAM.NDC) mitübertragen.
		public const uint EXIL_OFFSET = 2048u;
		/// <summary>
		/// PmvTable pads up to this offset instead of EXIL_OFFSET when the class id is "P_UNI".
		/// </summary>
		public const uint EXIL_OFFSET_UNI = 2950u;

		public static class MemberType
		{
			// untere Typdefinition entspricht Maschine Dialog Messberichte 4710-Typen
			public const byte MBR_TYPE_UNKNOWN			= 0x00;
			public const byte MBR_TYPE_SENSOR			= 0x01;
			public const byte MBR_TYPE_CALCULUS			= 0x02;
			public const byte MBR_TYPE_CYBEZO			= 0x03;
			public const byte MBR_TYPE_MODULE			= 0x04;

			/// <summary>
			/// Both module spellings give MBR_TYPE_MODULE unless the class id is the front, system
			/// or admin id, which give MBR_TYPE_UNKNOWN. For example, ("Modul", 0x11) gives 0x00
			/// and ("Modul", 0x20) gives 0x04. Any other string, null included, throws
			/// ArgumentException.
			/// </summary>
			public static byte FromTypeString(string typeString, uint classID)
			{
				switch (typeString)
				{
					case "STS_Modul":
					case "Modul":
						switch (classID)
						{
							case CLASS_ID_FRONT: case CLASS_ID_SYSTEM: case CLASS_ID_ADMIN:
								return MBR_TYPE_UNKNOWN;
						}
						return MBR_TYPE_MODULE;
					case "Sensor":  return MBR_TYPE_SENSOR;
					case "Calc":    return MBR_TYPE_CALCULUS;
					case "Cybezo":  return MBR_TYPE_CYBEZO;
				}

				throw new ArgumentException("unbekannter MemberType '" + typeString + "'");
			}
		}
		// CLASSID
		public const uint CLASS_ID_FRONT = 0x00000010;
		public const uint CLASS_ID_SYSTEM = 0x00000012;
		public const uint CLASS_ID_ADMIN = 0x00000011;

		// INSTANCEID
		public const ushort INST_ID_FRONT = 0x0010;
		public const ushort INST_ID_SYSTEM = 0x0012;

		// DevLabel-Strings für Forcierung:
		public const string DEVICE_LABEL_PROTOS = "PROTOS";
		public const string DEVICE_LABEL_STRATOS = "STRATOS";

		/// <summary>
		/// Produces one byte per character, so the array length equals the string length: "Admin
		/// " gives 8 bytes.
		/// </summary>
		private static byte[] ByteArrayFromString(string str)
		{
			byte[] arr = new byte[str.Length];
			for(int i=0; i < arr.Length; i++)
			{
				arr[i] = (byte)str[i];
			}
			return arr;
		}
		/// <summary>
		/// Maps an entry name to fixed bytes. Each text entry keeps the exact length of its
		/// literal, trailing spaces included.
		/// </summary>
		public static Dictionary<string, byte[]> GeneratedCodesHardEntries = new Dictionary<string, byte[]> {
			{ "CN_INVALID_NODE_ADDR",		new byte[] { 0xFF, 0xFF, 0xFF, 0xFF } },
			{ "&FRO_ARRAY_HERZ",			new byte[] { 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 } },
			{ "&FRO_TXT_HT_DESCRIPTOR",		ByteArrayFromString("                ") },
			{ "&FRO_TXT_HT_DEVICE_LONG_TAG",ByteArrayFromString("Calvino-Hart-Long Address         ") },
			{ "&FRO_TXT_HT_DEVICE_MESSAGE", ByteArrayFromString("                                ") },
			{ "&FRO_TXT_HT_PROCESS_TAG",	ByteArrayFromString("                                ") },
			{ "&FRO_TXT_HT_DEVICE_TAG",		ByteArrayFromString("CALVINO_ST") },
			{ "&SYS_TXT_MESSSTELLE",		ByteArrayFromString("                                ") },
			{ "&SYS_TXT_NOTIZ",				ByteArrayFromString("                                ") },
			{ "&SYS_TXT_BLANKS",			ByteArrayFromString("                                ") },
			{ "&ADM_TXT_ADMIN",				ByteArrayFromString("Admin   ") },
			{ "&ADM_TXT_USER",				ByteArrayFromString("        ") },
			{ "&TC_TXT_SENSOR_CODE",		ByteArrayFromString("F0031") }
		};






		public static class XmlNSMFactory
		{
			/// <summary>
			/// Binds the prefix ns0 to the root element's namespace so that XPath steps like
			/// "ns0:DataSet" resolve. The document must already be loaded, because DocumentElement
			/// is read.
			/// </summary>
			public static XmlNamespaceManager Build(XmlDocument doc)
			{
				var nsm = new XmlNamespaceManager(doc.NameTable);
				nsm.AddNamespace("ns0", doc.DocumentElement.NamespaceURI);
				return nsm;
			}
		}
	}
}
