/*
 * Carries one serial command's request bytes, write flag, reply bytes and success flag through the
 * work queue.
 */
namespace Landezo.DeviceCommunication
{
    internal class CliComParms
    {
        public byte[] InParms { get; set; }
        public byte[] OutParms { get; set; }
        public bool WriteAccess { get; set; }
        public bool Successful { get; set; }
    }
}
