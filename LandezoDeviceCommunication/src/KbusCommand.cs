/*
 * Describes one KBUS command: its slot and index, its name, and parameter rows of offset, byte
 * length and field name. GetByteLengthOfParameter returns a row's length, or -1 when the row is
 * out of range or has no length.
 */
using System.Diagnostics;
namespace Landezo.DeviceCommunication
{
    public class KbusCommand
    {
        public byte Slot=1, Index=1;
        public string Name = "GetTime";
        public object[][] Args = {
            new object[] {0, 1, "Second"},
            new object[] {1, 1, "Minute"}
        };

        public int GetByteLengthOfParameter(int index)
        {
            if (index > Args.Length-1) return -1;
            if (Args[index].Length < 2)
            {
                Trace.TraceError("Missing byte length of defined KBUS command parameter: " + Name);
                return -1;
            }

            return (int) Args[index][1];
        }
    }
}
