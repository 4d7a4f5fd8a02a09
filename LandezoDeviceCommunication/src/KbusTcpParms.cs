/*
 * Holds one TCP command's request bytes, its response bytes and flags while it passes through the
 * queue.
 */
namespace Landezo.DeviceCommunication
{
  public class KbusTcpParms
  {
    public byte[] InParms { get; set; }
    public byte[] OutParms { get; set; }
    public bool WriteAccess {  get; set; }
    public bool Successful { get; set; }
  }
}
