/*
 * Maps Portamess model codes to display names. Lookup compares keys while ignoring spaces and
 * letter case.
 */
using System.Collections.Generic;

namespace Landezo.Types {
	public class PortamessDeviceTypes {
		public static Dictionary<string, string> DeviceModels
			= new Dictionary<string, string> { { "UNKNOWN", "Portamess" }, { "913PH", "Portamess 913 pH" }, { "913COND", "Portamess 913 Cond" }, { "913OXY", "Portamess 913 Oxy" } };

		public static string Lookup(Dictionary<string, string> dict, string matchKey) {
			if (matchKey == null) return null;
			matchKey = matchKey.Replace(" ", string.Empty);
			matchKey = matchKey.ToUpper();
			string k;
			foreach (var key in dict.Keys) {
				k = key.Replace(" ", string.Empty);
				k = k.ToUpper();
				// "913 ph" normalizes to "913PH" and returns "Portamess 913 pH". A miss or a null
				// key returns null.
				if (k.Equals(matchKey)) return dict[key];
			}
			return null;
		}
	}
}
