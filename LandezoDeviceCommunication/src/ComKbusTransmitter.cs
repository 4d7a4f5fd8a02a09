/*
 * Opens and closes a serial port through the KBUS factory's handle-based calls, sending the open
 * and close commands as work items on a queue and blocking until each one finishes. The
 * constructor takes a handle from the factory and sets up the queue and its handlers only if no
 * queue exists yet. ComConnect creates a named wait handle, queues the open command and reads its
 * return code. ComDisconnect drops pending work before queuing the close command. The baud rate
 * and timeout setters go straight to the factory with the same handle.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Landezo.DeviceCommunication
{
    public class ComKbusTransmitter : UsbTransmitter
    {

        /// <summary>
        /// Static, so every instance shares it; ComConnect passes on the value from the most
        /// recently constructed instance.
        /// </summary>
        private static bool _disconnectOnError;

		public ComKbusTransmitter(string portName, bool disconnectOnError)
        {
	        Handle = KbusHidFactory.GetNextUsbHandle();
	        Path = portName;
	        Id = Path;
	        IsConnected = false;

            _disconnectOnError = disconnectOnError;

            // The queue and its handler subscriptions are set up only when none exists, so the
            // handlers are not attached to a queue a second time.
            if (TransmissionQueue == null)
            {
                TransmissionQueue = new TransmissionQueue<KbusParms>("kbus_COM_Common");
                TransmissionQueue.DoWork += KbusHidFactory.CommandHandler;
                TransmissionQueue.WorkException += KbusHidFactory.CommandExceptionHandler;
            }

            Trace.WriteLine(string.Format("new COM: Handle {0}, PortName {1}.", Handle, portName));
        }



        public bool ComConnect()
        {
            // ESTABLISH SYNCHRONICITY
            try
            {
                var eventOpenedName = Path;

                // The named event is tied to the port name; if creating it throws, the method
                // reports failure without queuing anything.
                EvOpened = new EventWaitHandle(false, EventResetMode.AutoReset, eventOpenedName);
            }
            catch (Exception e)
            {
                Trace.TraceError(e.Message);
                return false;
            }

            // GO
            KbusHidFactory.DisconnectOnError = _disconnectOnError;

            IsConnecting = true;

            var queueArgs = new KbusParms(Path, Handle,
                (ushort)KbusTypes.KbusTelegramTypes.USB_ESSENTIAL,
                KbusTypes.KbusCommands.USB_CMD_01_OPEN, 
                KbusTypes.KbusCommands.USB_CMD_01_OPEN, new byte[] { });

            // Blocks the caller until the queue signals that the open command has been processed;
            // ReturnCode and Exception are read only after that.
            var mre = TransmissionQueue.QueueForWork(queueArgs);
            mre.WaitOne();

            IsConnecting = false;

            if (queueArgs.ReturnCode == KbusTypes.KbusReturnCodes.KBUS_SUCCESS) {
                IsConnected = true;
                Trace.WriteLine(string.Format("COM device connnected: Handle {0}.", Handle));
            }
            else
            {
                Trace.TraceError(string.Format("COM device connection failed: Handle {0}.", Handle));
                // On failure the connection is torn down, and any exception captured by the work
                // item is rethrown to the caller; otherwise false is returned.
                Disconnect();

                IsConnected = false;

                if (queueArgs.Exception != null)
                    throw queueArgs.Exception;
            }

            return IsConnected;
        }


        public bool ComDisconnect()
        {
            if (EvOpened != null)
            {
                EvOpened.Close();
                EvOpened = null;
            }

            IsConnected = false;

            if (TransmissionQueue == null)
            {
                return false;
            }

            // Pending work is discarded first, so the close command does not wait behind commands
            // that are already queued.
            TransmissionQueue.Clear();

            var queueArgs = new KbusParms(Path, Handle,
                (ushort)KbusTypes.KbusTelegramTypes.USB_ESSENTIAL,
                KbusTypes.KbusCommands.USB_CMD_03_CLOSE, 
                KbusTypes.KbusCommands.USB_CMD_03_CLOSE, new byte[] { });

            var mre = TransmissionQueue.QueueForWork(queueArgs);
            mre.WaitOne();

            Trace.WriteLine(string.Format("Com device Handle {0} disconnected.", Handle));

            // Returns false on every path, including after a successful close.
            return false;
        }


	    public void SetBaudrate(uint baudrate)
	    {
		    KbusHidFactory.Kbus_u32SetBaudrate(Handle, baudrate);
	    }

	    public void SetTimeout(ushort timeOutMs)
	    {
		    KbusHidFactory.Kbus_u32SetKbusTimeout(Handle, timeOutMs);
	    }

	    public void SetLongTimeouts()
	    {
		    // 0 specifies time out for infinite reception or transmission
		    KbusHidFactory.Kbus_u32SetKbusTimeout(Handle, 0);
	    }

	    public void SetShortTimeouts()
	    {
		    // 100 is in milliseconds, matching the timeOutMs parameter of SetTimeout.
		    KbusHidFactory.Kbus_u32SetKbusTimeout(Handle, 100);
	    }
    }
}
