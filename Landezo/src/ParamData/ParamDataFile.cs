/*
 * Reads, builds and writes a binary parameter file laid out as a device header followed by
 * members, each with its own member header and up to two parameter sets, A and B. Load parses the
 * device header, rejects files that fail a format check, then walks the members by their Size
 * field; Create starts from an empty header built by DCW. DCW supplies the member layout, type and
 * NVM sizing for each ClassID. Members that have no section description keep their set bytes in
 * _rawSets, so Write can emit them unchanged. Write stamps the header and concatenates everything
 * in list order.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ParamData
{
	public class ParamDataFile
	{
		public String FilePath { get; }
		/// <summary>
		/// Wraps the live list, so later AddMember calls show up through it.
		/// </summary>
		public ReadOnlyCollection<ParamDataMember> MemberList { get { return _memberList.AsReadOnly(); } }
		public ParamDataSection Header { get; }
		public DeviceCompositionWrapper DCW { get; }

		public static ParamDataFile Create (DeviceCompositionWrapper dcw)
		{
			return new ParamDataFile(dcw);
		}

		private List<ParamDataMember> _memberList = new List<ParamDataMember>();
		/// <summary>
		/// Raw set bytes for loaded members that have no section description; index 0 holds set A
		/// and index 1 holds set B, with an empty array for a zero-size set.
		/// </summary>
		private Dictionary<ParamDataMember, Byte[][]> _rawSets = new Dictionary<ParamDataMember, Byte[][]>();
		private ParamDataFile (DeviceCompositionWrapper dc)
		{
			DCW = dc;
			Header = ParamDataSection.Build(DCW.BuildDeviceHeader());
		}

		public static ParamDataFile Load (String filePath, DeviceCompositionWrapper dcw)
		{
			var fileBytes = File.ReadAllBytes(filePath);
			return new ParamDataFile(filePath, fileBytes, dcw);
		}

		private ParamDataFile (String filePath, Byte[] fileBytes, DeviceCompositionWrapper dc)
		{
			FilePath = filePath;
			DCW = dc;
			Header = new ParamDataSection(fileBytes, 0, DCW.BuildDeviceHeader());
			if (!CheckFileFormatHeuristik(Header)) throw new ArgumentException("Datei bestand nicht die Format-Heuristik und kann nicht geparst werden");
			// Each member advances the cursor by its header's Size. A zero size or a size that
			// runs past the end throws, which stops an endless loop or an overrun. For example, a
			// 64-byte device header followed by a member of Size 100 puts the next member at 164.
			for (UInt32 m = Header.NumOfBytes; m < fileBytes.Length; )
			{
				var mbr = AddMember(fileBytes, m);
				var mbrSize = (UInt32)mbr.Header["Size"];
				if (mbrSize == 0 || mbrSize > (UInt32)(fileBytes.Length - m))
					throw new ArgumentException("Datei enthält eine ungültige Elementgröße und kann nicht geparst werden");
				m += mbrSize;
			}
		}

		bool CheckFileFormatHeuristik (ParamDataSection deviceHeader)
		{
			var swVersDec = ParameterDescriptionASCII.DecodeString (deviceHeader ["FirmwareVersion"]);
			var kennDvDec = ParameterDescriptionASCII.DecodeString (deviceHeader ["KennDV"]);
			var kennHwDec = ParameterDescriptionASCII.DecodeString (deviceHeader ["KennHW"]);

			// Accepts the file only when the firmware version starts with "V" and both identifier
			// fields decode to exactly these padded strings.
			if (swVersDec.StartsWith ("V") && kennDvDec == " DV " && kennHwDec == " HW ")
				return true;
			else
				return false;
		}

		/// <summary>
		/// INPUT-!! DER EXPLIZITE-!! ClassID-WERT MUSS SEIN 
		/// UND WIRD NICHT KORRIGIERT.
		/// 
		/// Fügt der Paramdatei ein ausgewähltes Element hinzu. Gibt das hinzugefügte Element zurück.
		/// </summary>
		/// <param name="classID">Explizite ClassID</param>
		/// <param name="config">Konfiguration</param>
		public ParamDataMember AddMember (UInt32 classID, MemberConfig config)
		{
			var mbrType = DCW.MemberTypeFromClassID (classID);
			var nvm = DCW.NvmInfoFromClassID (classID);
			var memberHeader = ParamDataSection.Build(DCW.BuildMemberHeader());
			switch (config)
			{
				// AB falls through to A, so both set sizes become nvm.ByteCount; NONE zeroes both.
				case MemberConfig.AB:
					memberHeader["SizeParaB"] = nvm.ByteCount; goto case MemberConfig.A;
				case MemberConfig.A:
					memberHeader["SizeParaA"] = nvm.ByteCount; break;
				case MemberConfig.NONE:
					memberHeader["SizeParaA"] = (UInt16)0;
					memberHeader["SizeParaB"] = (UInt16)0;
					break;
				default:
					throw new ArgumentOutOfRangeException (nameof(config));
			}
			// For example, a 32-byte member header with ByteCount 256 and config AB gives Size
			// 544.
			memberHeader["Size"] = memberHeader.NumOfBytes + (UInt16)memberHeader["SizeParaA"] + (UInt16)memberHeader["SizeParaB"];
			// Set A starts right after this member's header, which begins where the previous last
			// member's set B ends. This runs before the insert, so ComputeNextMemberOffset still
			// sees the previous member.
			memberHeader["OffsetParaA"] = ComputeNextMemberOffset() + memberHeader.NumOfBytes;
			memberHeader["OffsetParaB"] = (UInt32)memberHeader["OffsetParaA"] + (UInt16)memberHeader["SizeParaA"];
			memberHeader["ClassID"] = classID;
			memberHeader["MbrType"] = mbrType;
			memberHeader["NvmIdA"] = nvm.NvmIdA;
			memberHeader["NvmIdB"] = nvm.NvmIdB;

			ParamDataSection pdsA = null;
			ParamDataSection pdsB = null;
			var sd = DCW.SectionDescriptionFromClassID ((UInt32)memberHeader["ClassID"]);
			if (sd != null)
			{
				if (sd.NumOfDescriptionBytes > nvm.ByteCount)
					throw new Exception ("PMV-Tabelle passt nicht in Sektion nach Nvm-Konfektionsgröße");
				// Padding fills the gap between the description and the NVM size, e.g. 200
				// description bytes in a 256-byte set give 56 padding bytes; it is set before
				// Build is called.
				sd.NumOfPaddingBytes = nvm.ByteCount - sd.NumOfDescriptionBytes;
				if ((UInt16)memberHeader ["SizeParaA"] > 0)
					pdsA = ParamDataSection.Build (sd);
				if ((UInt16)memberHeader["SizeParaB"] > 0)
					pdsB = ParamDataSection.Build (sd);
			}

			// "Einfügen" statt "Hinteranhängen"
			var mbrIdx = _memberList.Count;
			_memberList.Insert(mbrIdx, new ParamDataMember(memberHeader, pdsA, pdsB));

			// Member types outside 0–4 leave every counter unchanged.
			IncrementMemberCounterInHeader(mbrType);
			return _memberList[mbrIdx];
		}

		private ParamDataMember AddMember (Byte[] fileBytes, UInt32 memberOffset)
		{
			// The loading counterpart: it reads the header in place at memberOffset.
			var memberHeader = new ParamDataSection (fileBytes, memberOffset, DCW.BuildMemberHeader());

			// When ClassID holds this marker and InstID is 16 or 18, InstID is taken as the
			// ClassID; any other InstID keeps the marker.
			if ((UInt32)memberHeader ["ClassID"] == 0xFEFEFEFE)
			{
				var instid = (UInt16)memberHeader ["InstID"];
				switch (instid)
				{
					case 16: 
					case 18: 
						memberHeader ["ClassID"] = (UInt32)instid;
						break;
					default: break;
				}
			}

			var sd = DCW.SectionDescriptionFromClassID ((UInt32)memberHeader["ClassID"]);
			if (sd != null)
				sd.NumOfPaddingBytes = (UInt16)memberHeader ["SizeParaA"] - sd.NumOfDescriptionBytes;

			// Returns null for an empty set or a missing description. The bounds check widens to
			// 64 bits so that offset + size cannot wrap.
			ParamDataSection cr (UInt16 size, UInt32 offset)
			{
				// Without a section description no section is built; the raw set bytes are kept
				// separately so Write can still emit them.
				if (size == 0) return null;
				else if (sd == null) return null;
				else if ((UInt64)offset + size > (UInt64)fileBytes.Length)
					throw new ArgumentException("Datei enthält einen ungültigen Parameter-Offset und kann nicht geparst werden");
				else return new ParamDataSection (fileBytes, offset, sd);
			}

			ParamDataSection pdsA = cr((UInt16)memberHeader["SizeParaA"], (UInt32)memberHeader["OffsetParaA"]);
			ParamDataSection pdsB = cr((UInt16)memberHeader["SizeParaB"], (UInt32)memberHeader["OffsetParaB"]);

			// "Einfügen" statt "Hinteranhängen"
			var mbrIdx = _memberList.Count;
			_memberList.Insert(mbrIdx, new ParamDataMember(memberHeader, pdsA, pdsB));
			// These members have null ParaSetA/ParaSetB, so their bytes survive only through
			// _rawSets.
			if (sd == null)
				_rawSets[_memberList[mbrIdx]] = new[] {
					RawSet(fileBytes, (UInt16)memberHeader["SizeParaA"], (UInt32)memberHeader["OffsetParaA"]),
					RawSet(fileBytes, (UInt16)memberHeader["SizeParaB"], (UInt32)memberHeader["OffsetParaB"]) };

			return _memberList[mbrIdx];
		}

		/// <summary>
		/// Copies one set's bytes out of the file, with the same bounds check as cr.
		/// </summary>
		private static Byte[] RawSet (Byte[] fileBytes, UInt16 size, UInt32 offset)
		{
			if (size == 0) return new Byte[0];
			if ((UInt64)offset + size > (UInt64)fileBytes.Length)
				throw new ArgumentException("Datei enthält einen ungültigen Parameter-Offset und kann nicht geparst werden");
			var raw = new Byte[size];
			Array.Copy(fileBytes, offset, raw, 0, size);
			return raw;
		}

		private UInt32 ComputeNextMemberOffset ()
		{
			// With no members, the first one goes right after the device header; otherwise it goes
			// after the last member's set B, which the layout places after set A.
			var MemberOffset = Header.NumOfBytes;
			if (MemberList.Count > 0)
			{
				var lastMbr = MemberList[MemberList.Count - 1];
				MemberOffset = (UInt32)lastMbr.Header["OffsetParaB"] + (UInt16)lastMbr.Header["SizeParaB"];
			}
			return MemberOffset;
		}

		private void IncrementMemberCounterInHeader (Byte mbrType)
		{
			switch (mbrType)
			{
				case 0: Header["CnUnknown"] = (UInt16)((UInt16)Header["CnUnknown"] + 1); break;
				case 1: Header["CnSensor"] = (UInt16)((UInt16)Header["CnSensor"] + 1); break;
				case 2: Header["CnCalculus"] = (UInt16)((UInt16)Header["CnCalculus"] + 1); break;
				case 3: Header["CnCybezo"] = (UInt16)((UInt16)Header["CnCybezo"] + 1); break;
				case 4: Header["CnModule"] = (UInt16)((UInt16)Header["CnModule"] + 1); break;
				default: break;
			}
		}

		public ParamDataMember MemberFromNodeAddr (UInt32 nodeAddr)
		{
			foreach (var mbr in MemberList)
				if ((UInt32)mbr.Header["NodeAddr"] == nodeAddr)
					return mbr;
			return null;
		}

		public Boolean IsTanOptionActive (UInt32 optionMask)
		{
			// A non-null device override takes precedence over the header bits.
			var devOverride = DCW.TanOptionDeviceOverride (optionMask);
			if (devOverride != null)
				return (Boolean)devOverride;

			var Optionen = (UInt32)Header ["Optionen"];
			// True when any masked bit is set, e.g. mask 0x4 against Optionen 0x6.
			return Convert.ToBoolean (Optionen & optionMask);
		}

		public Boolean ContainsParaSet (ParaSet selectedParaSet)
		{
			foreach (var member in MemberList)
			{
				if (selectedParaSet == ParaSet.A && member.ParaSetA != null) return true;
				if (selectedParaSet == ParaSet.B && member.ParaSetB != null) return true;
			}
			return false;
		}

		public Boolean ContainsMember (UInt32 classID)
		{
			foreach (var member in MemberList)
				if ((UInt32)member.Header["ClassID"] == classID) return true;
			return false;
		}

		public void Write (String filePath)
		{
			// Seconds since the fixed epoch used here, in local time, truncated to UInt32.
			Header["TimeStamp"] = (UInt32)DateTime.Now.Subtract(new DateTime(2000, 1, 1)).TotalSeconds;
			var allBytes = new List<Byte>();
			allBytes.InsertRange(allBytes.Count, Header.Bytes);
			foreach (var mbr in MemberList)
			{
				allBytes.InsertRange(allBytes.Count, mbr.Header.Bytes);
				if (mbr.ParaSetA != null) allBytes.InsertRange(allBytes.Count, mbr.ParaSetA.Bytes);
				if (mbr.ParaSetB != null) allBytes.InsertRange(allBytes.Count, mbr.ParaSetB.Bytes);
				// Raw sets are written after the header in A-then-B order, matching where the
				// loader read them.
				if (_rawSets.TryGetValue(mbr, out var raw))
				{
					allBytes.InsertRange(allBytes.Count, raw[0]);
					allBytes.InsertRange(allBytes.Count, raw[1]);
				}
			}
			File.WriteAllBytes(filePath, allBytes.ToArray());
		}
	}
}
