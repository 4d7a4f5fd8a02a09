/*
 * Drives USB devices through a static TransmissionQueue, created by the first instance built with
 * the public constructor, whose items are handled by KbusHidFactory, so requests to all devices
 * run one at a time on one thread. Connect opens a named event for the device path and queues a
 * connect request; Command splits slot, index and subindex off the argument bytes and queues the
 * rest; Disconnect clears the queue and queues a disconnect request. Each blocks until its item is
 * processed. Because the queue is shared, Cleanup and Disconnect also drop other devices' pending
 * requests.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Landezo.DeviceCommunication
{
  public class UsbTransmitter : ITransmitter
  {
    protected static TransmissionQueue<KbusParms> TransmissionQueue;

    protected UsbTransmitter(){}

    public UsbTransmitter(string path, string serial, string product, uint vid, uint pid, string manufacturer)
      :base()
    {
      #region Singleton

      if (TransmissionQueue == null)
      {
        TransmissionQueue = new TransmissionQueue<KbusParms>("kbus_USB_Common");
        TransmissionQueue.DoWork += KbusHidFactory.CommandHandler;
        TransmissionQueue.WorkException += KbusHidFactory.CommandExceptionHandler;
      }

      #endregion Singleton

      // Path doubles as Id.
      Path = Id = path;
      UsbSerial = serial;
      UsbProduct = product;
      UsbProductName = HidConnectionInfo.ProductNameFromVidPid(vid, pid);
      UsbManufacturer = manufacturer;

      Trace.WriteLine(String.Format("new USB: Handle {0}, Serial {1}, Path {2}.", Handle, UsbSerial, Path));
    }

    protected byte Handle { get; set; }
    public bool IsConnected { get; protected set; }
    public bool IsConnecting { get; protected set; }
    public string Id { get; protected set; }
    public string Path { get; protected set; }
    public string UsbSerial { get; private set; }
    public string UsbProduct { get; private set; }
    public string UsbProductName { get; private set; }
    public string UsbManufacturer { get; private set; }

    /// <summary>
    /// Named event opened in Connect from the device path and closed by Disconnect.
    /// </summary>
    protected EventWaitHandle EvOpened;

    public static System.Collections.Generic.Dictionary<String, HidConnectionInfo> Scan()
    {
      return KbusHidFactory.Scan();
    }
    

    public void Cleanup()
    {
      if (TransmissionQueue != null) TransmissionQueue.Clear();
      Trace.WriteLine("Queue cleared.");
    }

    public bool Disconnect()
    {
      if (EvOpened != null)
      {
        EvOpened.Close();
        EvOpened = null;
      }
      // The event is closed regardless, but only a connected device queues the disconnect request.
      if (!IsConnected) return false;
      
      IsConnected = false;
      if (TransmissionQueue == null)
      {
        return false;
      }
      // Clearing releases callers still waiting on queued commands, of this and other devices,
      // before the disconnect request is queued.
      TransmissionQueue.Clear();

      // Disconnect request: slot 0x0f, index and subindex 0x63, no payload; the caller blocks
      // until it has been handled.
      var disconnect = new KbusParms(Path, Handle, 0x0f, 0x63, 0x63, new byte[] { });
      var disconnectTask = TransmissionQueue.QueueForWork(disconnect);
      disconnectTask.WaitOne();

      Trace.WriteLine(String.Format("USB device Handle {0} disconnected.",Handle));
      return false;
    }

    public bool Connect()
    {
      try
      {
        string safePath = Path.Replace("\\", ""); //fix: backslashs result in incorrect event-id!
        // A named EventWaitHandle, so instances using the same path after backslash removal open
        // the same system event.
        EvOpened = new EventWaitHandle(false, EventResetMode.AutoReset, safePath);
      }
      catch (Exception e)
      {
        Trace.TraceError(e.Message);
        return false;
      }
      IsConnecting = true;
      // Connect request with slot 0x0f and index and subindex 0x62; success is judged only by its
      // ReturnCode once the handle is set.
      var connect = new KbusParms(Path, Handle, 0x0f, 0x62, 0x62, new byte[] { });
      var connectTask = TransmissionQueue.QueueForWork(connect);
      connectTask.WaitOne();
      IsConnecting = false;
      if (connect.ReturnCode == KbusTypes.KbusReturnCodes.KBUS_SUCCESS)
      {
        IsConnected = true;
        Trace.WriteLine(String.Format("USB device connnected: Handle {0}, Serial {1}.", Handle, UsbSerial));
      }
      else
      {
        Trace.TraceError(String.Format("USB device connection failed: Handle {0}, Serial {1}.", Handle, UsbSerial));
        // IsConnected is still false here, so Disconnect only closes the event and queues nothing.
        Disconnect();
        IsConnected = false;
      }
      return IsConnected;
    }

    /// <summary>
    /// Argument layout is slot, index, subindex, then payload. Example: {2, 5, 1, 0xAA, 0xBB} gives
    /// slot 2, index 5, subindex 1 and payload {0xAA, 0xBB}.
    /// </summary>
    public byte[] Command(byte[] args, bool writeAccess)
    {
      if (!IsConnected)
        throw new CommandException(String.Format("Kbus command (Slot={0}, Index={1}) failed.", args[0], args[1]));
      if (IsConnecting) return null;
      if (args == null) return new byte[0];
      if (args.Length < 3) return new byte[0];
      ushort slot = args[0];
      ushort index = args[1];
      ushort subIndex = args[2];
      // The shift writes into the caller's array, then Resize gives args a new, shorter array; in
      // the example the caller's array becomes {0xAA, 0xBB, 1, 0xAA, 0xBB}.
      Array.Copy(args, 3, args, 0, args.Length - 3);
      Array.Resize(ref args, args.Length - 3);
      var command = new KbusParms(Path, Handle, slot, index, subIndex, args) { WriteAccess = writeAccess };
      var resWaiter = TransmissionQueue.QueueForWork(command);
      // Exceptions from waiting are swallowed and the return code alone decides the outcome.
      try
      {
        resWaiter.WaitOne();
      }
      catch (Exception)
      {
      }
      
      // Any nonzero return code raises CommandException, so only code 0 returns OutParms.
      if (command.ReturnCode != 0)
        throw new CommandException(String.Format("Kbus command (Slot={0}, Index={1}) failed.",
          slot, index));
      return command.ReturnCode != 0 ? null : command.OutParms;
    }
  }
}
