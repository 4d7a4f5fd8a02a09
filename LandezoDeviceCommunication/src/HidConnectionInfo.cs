/*
 * Describes one HID device found by the factory and turns product strings or vendor/product ids
 * into display names. The constructor copies the identification fields. ProductName looks the
 * product string up in a fixed table, comparing with spaces removed and case ignored, and returns
 * null when nothing matches. ProductNameFromVidPid maps three known id pairs to table entries and
 * anything else to "Unknown".
 */
using System;
using System.Collections.Generic;

namespace Landezo.DeviceCommunication
{
	public class HidConnectionInfo
	{
		/// <summary>
		/// Keys are compared after removing spaces and uppercasing, so "HL 750" and "hl750" hit the
		/// same entry; several keys share one display name.
		/// </summary>
		private static readonly Dictionary<string, string> DeviceModels = new Dictionary<string, string>
		{
			{"", "Portavo"},
			{"PORTAVO", "Portavo"},
			{"UNKNOWN", "Portavo"},

            {"CP2110 HID USB-to-UART Bridge","Portavo"},
            

			{"904 PH", "Portavo 904 pH"},
			{"904X PH", "Portavo 904 X pH"},
			{"904 COND", "Portavo 904 Cond"},
			{"904X COND", "Portavo 904 X Cond"},
			{"904 OXY", "Portavo 904 Oxy"},
			{"904 MULTI", "Portavo 904 Multi"},
			{"904X MULTI", "Portavo 904 X Multi"},

			{"907 MULTI PH", "Portavo 907 Multi pH"},
			{"907 MULTI COND", "Portavo 907 Multi Cond"},
			{"907 MULTI OXY", "Portavo 907 Multi Oxy"},
			{"908 MULTI", "Portavo 908 Multi"},

			{"HANDYLAB", "HandyLab"},
			{"HL 750", "HandyLab 750"},
			{"HL 750 EX", "HandyLab 750 EX"},
			{"HL 780", "HandyLab 780"},


			{"CYM290/1","CYM290/1"},
			{"CYM290","CYM290"},
			{"CYM291","CYM291"},


            {"HL 750 PH", "HandyLab 750"},
            {"HL 750 EX PH", "HandyLab 750 EX"},
            {"HL 780 PH", "HandyLab 780"},
            {"HL 780 MULTI PH", "HandyLab 780"}
		};

        internal HidConnectionInfo(KbusHidFactory.HidIdentification hidIdentification)
        {
            Path = hidIdentification.DevicePath;
            Vid = hidIdentification.Vid;
            Pid = hidIdentification.Pid;
            Serial = hidIdentification.SerialNumber;
            Manufacturer = hidIdentification.Manufacturer;
            Product = hidIdentification.Product;
        }


        public string Path { get; internal set; }
        public int Index  { get; internal set; }
        public uint Vid { get; internal set; }
        public uint Pid { get; internal set; }
        public string Serial { get; internal set; }
        public string Manufacturer { get; internal set; }
        public string Product { get; internal set; }

        public string ProductName { get { return LookupProductName(Product); } }
        /// <summary>
        /// Formats the name, a space and the serial in parentheses; when no product matches, the
        /// null name formats as nothing and only " (serial)" remains.
        /// </summary>
        public string ProductNameWithSerial { get { return string.Format("{0} ({1})", ProductName, Serial); } }

		public static string LookupProductName(string matchKey)
		{
            if (matchKey == null) return null;

			// The input is normalised the same way as each key, so the match ignores spaces and
			// letter case; the first key that matches wins.
			matchKey = matchKey.Replace(" ", string.Empty);
			matchKey = matchKey.ToUpper();

			foreach (var key in DeviceModels.Keys)
			{
				var testKey = key.Replace(" ", string.Empty);
				testKey = testKey.ToUpper();

				if (testKey.Equals(matchKey)) return DeviceModels[key];
			}

			// No match gives null, unlike ProductNameFromVidPid, which returns "Unknown".
			return null;
		}


        public static string ProductNameFromVidPid(uint vid, uint pid)
        {

            if (vid == 9287 && pid == 4) // 0x2447 vid, pid 0x0004
            {
                return DeviceModels["PORTAVO"];
            }

            if (vid == 4292 && pid == 60032) // 0x10C4 vid, pid 0xEA80
            {
                return DeviceModels["PORTAVO"];
            }

            if (vid == 5962 && pid == 12290) // 0x174A vid, pid 0x3002
            {
                return DeviceModels["CYM290/1"];
            }

            return "Unknown";
        }
    }
}
