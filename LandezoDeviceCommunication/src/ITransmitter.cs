/*
 * Common contract for device transmitters: connection state, connect, disconnect, byte-array
 * commands and cleanup.
 */
namespace Landezo.DeviceCommunication
{
  public interface ITransmitter
  {
    bool IsConnected { get; }
    bool IsConnecting { get; }
    string Id { get; }
    bool Connect();
    bool Disconnect();
    byte[] Command(byte[] args, bool writeAccess);
    void Cleanup();
  }
}
