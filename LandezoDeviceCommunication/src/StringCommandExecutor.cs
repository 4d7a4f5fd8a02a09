/*
 * Sends ASCII command strings over a ComTransmitter and parses the ASCII replies as text, float or
 * int, returning a fallback value when no reply comes back or parsing fails. It also turns
 * separate compact date and time strings into one DateTime value.
 */
using System;
using System.Globalization;
using System.Text;

namespace Landezo.DeviceCommunication
{
  public class StringCommandExecutor
  {
    public static string ExecString(ComTransmitter com, string args)
    {
      byte[] result = com.Command(new ASCIIEncoding().GetBytes(args), true);
      // A null reply gives an empty string, so callers cannot tell a missing reply from an empty
      // one.
      if (result == null) return "";
      return Encoding.ASCII.GetString(result);
    }

    public static float ExecFloat(ComTransmitter com, string args)
    {
      // Parses with en-US rules, so "7.25" gives 7.25f. A null reply or an unparsable one gives
      // NaN.
      byte[] result = com.Command(Encoding.ASCII.GetBytes(args), true);
      if (result == null) return Single.NaN;
      string s = Encoding.ASCII.GetString(result);
      float f;
      return Single.TryParse(s, NumberStyles.Float, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"),
                              out f)
               ? f
               : Single.NaN;
    }

    public static int ExecInt(ComTransmitter com, string args)
    {
      byte[] result = com.Command(Encoding.ASCII.GetBytes(args), true);
      // Returns -1 both for a missing reply and for a parse failure, so a genuine reply of "-1"
      // looks the same. NumberStyles.Number accepts thousands separators, so "1,024" gives 1024.
      if (result == null) return -1;
      var s = Encoding.ASCII.GetString(result);
      int f;
      return Int32.TryParse(s, NumberStyles.Number, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out f)
               ? f
               : -1;
    }

    /// <summary>
    /// Time strings of 4 characters are read as 24-hour "HHmm". Strings of 5 characters are read as
    /// 12-hour: a leading 'p' means PM and a leading '1' means AM. For example, "p0230" becomes
    /// "02:30 PM", which is 14:30. Any other length, or a failed parse, leaves the time at 0 ticks.
    /// </summary>
    public static DateTime PortamessDateTimeToDateTime(string dateString, string timeString)
    {
      bool overrideDot = false;
      var time = DateTime.MinValue;
      if (timeString.Length == 4)
      {
        //just insert a separator
        timeString = timeString.Insert(2, ":");
        DateTime.TryParse(timeString, CultureInfo.GetCultureInfoByIetfLanguageTag("de-DE"),
                           DateTimeStyles.NoCurrentDateDefault, out time);
      }
      else if (timeString.Length == 5)
      {
        //day indicator bit is set.
        if (timeString.StartsWith("p"))
        {
          //pm
          overrideDot = true;
          timeString = timeString.Remove(0, 1);
          timeString = timeString.Insert(2, ":");
          timeString += " PM";
          DateTime.TryParse(timeString, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"),
                             DateTimeStyles.NoCurrentDateDefault, out time);
        }
        else if (timeString.StartsWith("1"))
        {
          //am
          overrideDot = true;
          timeString = timeString.Remove(0, 1);
          timeString = timeString.Insert(2, ":") + " AM";
          DateTime.TryParse(timeString, CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"),
                             DateTimeStyles.NoCurrentDateDefault, out time);
        }
      }

      var date = DateTime.MinValue;
      // A 6-character date such as "240315" becomes "24.03.15"; with de-DE rules that is 24 March
      // 2015. Any other length, or a failed parse, leaves DateTime.MinValue.
      if (dateString.Length == 6)
      {
        dateString = dateString.Insert(2, ".");
        dateString = dateString.Insert(5, ".");

        //set this to CurrentCulture so the DateTimeStyles.AssumeLocal knows how to treat this.
        DateTime.TryParse(dateString,
                          overrideDot
                            ? CultureInfo.GetCultureInfoByIetfLanguageTag("en-US")
                            : CultureInfo.GetCultureInfoByIetfLanguageTag("de-DE"),
                          DateTimeStyles.None, out date);
      }

      //create datetime of date and time
      return new DateTime(date.Ticks + time.Ticks);
    }
  }
}
