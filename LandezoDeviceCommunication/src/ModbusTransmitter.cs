/*
 * Sends Modbus RTU register reads and writes over a serial port. Command unpacks a packed byte
 * array into a ModbusParms and queues it on a TransmissionQueue. It then blocks on the returned
 * wait handle until Execute, attached to the queue's DoWork event, has run the request through the
 * NModbus master built in Connect. Results come back in that same ModbusParms object through
 * InParms and Successful. Connect must succeed first, or Command returns null.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using NModbus;
using NModbus.Serial;

namespace Landezo.DeviceCommunication {

    /// <summary>
    /// Handling the communication with the ModBus sensors.
    /// </summary>
    public sealed class ModbusTransmitter : ITransmitter, IDisposable {

        #region Member

        private bool _disposed;

        /// <summary>
        /// Connect turns these strings into enums with Enum.Parse, where a numeric string selects
        /// the member with that value: "2" gives Parity.Even and "1" gives StopBits.One.
        /// </summary>
        private const string Parity = "2";
        private const string StopBits = "1";
        private readonly int _baudRate = 19200;
        private const int DataBits = 8;

        private readonly string _portName = string.Empty;
        private readonly SerialPort _comPort;

        /// <summary>
        /// Null until Connect opens the port, and rebuilt on each successful open.
        /// </summary>
        private IModbusSerialMaster _master;

        private readonly TransmissionQueue<ModbusParms> _processQueue;

        #endregion Member

        #region Ctor

        public ModbusTransmitter (string port, int baud) {
            _portName = ComPort = port;
            _baudRate = baud;
            IsConnecting = false;

            _comPort = new SerialPort {PortName = _portName};

            // The queue is labelled with this instance's hash code, for example
            // "Modbus-COM[1234]".
            _processQueue = new TransmissionQueue<ModbusParms>(string.Format("{0}[{1}]", "Modbus-COM", GetHashCode()));
            _processQueue.DoWork += Execute;
            _processQueue.WorkException += CommandExceptionHandler;
        }

        #endregion Ctor

        #region Properties

        public string ComPort { get; private set; }

        public bool IsConnected {
            get {
                if(_comPort is null) return false;

                try {
                    return _comPort.IsOpen;
                }
                catch(NullReferenceException) {
                    return false;
                }
            }
        }

        public bool IsConnecting { get; private set; }

        public string Id {
            get { return _comPort.PortName; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Schnittstelle öffnen
        /// </summary>
        public bool Connect () {
            try {
                // An already open port returns true at once, so the settings below and the master
                // are applied only when the port is actually opened.
                if(_comPort.IsOpen) return true;

                _comPort.BaudRate = _baudRate;
                _comPort.DataBits = DataBits;
                _comPort.StopBits = (System.IO.Ports.StopBits) Enum.Parse(typeof(System.IO.Ports.StopBits), StopBits);
                _comPort.Parity = (System.IO.Ports.Parity) Enum.Parse(typeof(System.IO.Ports.Parity), Parity);
                _comPort.PortName = _portName;
                _comPort.Open();
                // With Retries set to 0 below, a slave that stays silent for 1500 ms raises a
                // TimeoutException on the first attempt.
                _comPort.ReadTimeout = 1500;
                _comPort.WriteTimeout = 50;
                var serialPortAdapter = new SerialPortAdapter(_comPort);
                IModbusFactory f = new ModbusFactory();
                _master = f.CreateRtuMaster(serialPortAdapter);
                _master.Transport.Retries = 0;
                return true;
            }
            catch(UnauthorizedAccessException ex) {
                Trace.TraceError("Connect failed: " + ex.Message);
                return false;
            }
            catch(Exception ex) {
                Trace.TraceError(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Schnittstelle schließen
        /// </summary>
        public bool Disconnect () {
            if(_comPort is null) return false;
            if(!_comPort.IsOpen) return false;

            // Closing leaves _master in place; a later Connect reopens the port and creates a new
            // master.
            _comPort.Close();
            return false;
        }

        /// <summary>
        /// Execute the specified sensor command for this instruction.
        /// </summary>
        /// <param name="args">Slave address, register address, quantity and optional register data.</param>
        /// <param name="writeAccess">Write access flag.</param>
        public byte[] Command (byte[] args, bool writeAccess) {

            // Bytes 0 to 4 hold the slave address, then the register and quantity as two UInt16
            // values in BitConverter's machine byte order. On a little-endian machine {1, 0x10,
            // 0x00, 0x02, 0x00} means slave 1, register 16, quantity 2.
            if(!IsConnected) return null;
            if(args is null) return new byte[0];
            if(args.Length < 5) return new byte[0];

            var modbusArgs = new ModbusParms
            {
                SlaveAddress = args[0],
                RegisterAddress = BitConverter.ToUInt16(args, 1),
                Quantity = BitConverter.ToUInt16(args, 3),
            };

            if(args.Length > 5) {
                // The write buffer always spans Quantity registers. With quantity 2 it is 4 bytes:
                // fewer data bytes leave zeros at the end, and more make Array.Copy throw.
                modbusArgs.OutParms = new byte[modbusArgs.Quantity * sizeof(UInt16)];
                Array.Copy(args, 5, modbusArgs.OutParms, 0, args.Length - 5);
            }

            var waitHandle = _processQueue.QueueForWork(modbusArgs);
            // Execute fills in modbusArgs, so its fields are read only after the handle is
            // signalled.
            waitHandle.WaitOne();

            // Throws whenever Execute did not set Successful, including when the port closed
            // before the work ran or the slave answered with an exception.
            if(!modbusArgs.Successful)
                throw new CommandException(string.Format("Modbus command (Register: {0}) failed.", modbusArgs.RegisterAddress));

            return modbusArgs.InParms;
        }

        public void Cleanup () {

        }

        public void Dispose () {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose (bool disposing) {
            if(!_disposed) {
                if(_processQueue != null) _processQueue.Stop();
                if(_comPort != null) _comPort.Dispose();
                _disposed = true;
            }

        }

        private void Execute (object sender, TransmissionQueueEventArgs<ModbusParms> eventArgs) {

            if(!IsConnected) return;

            try {

                // A request without OutParms reads Quantity holding registers; otherwise it writes
                // every register in OutParms.
                if(eventArgs.Work.OutParms is null) {
                    var regs = _master.ReadHoldingRegisters(eventArgs.Work.SlaveAddress, eventArgs.Work.RegisterAddress, eventArgs.Work.Quantity);

                    eventArgs.Work.InParms = new byte[regs.Length * sizeof(UInt16)];
                    // Each register is copied as two bytes in machine order, so Quantity 2 yields
                    // a 4-byte InParms.
                    Buffer.BlockCopy(regs, 0, eventArgs.Work.InParms, 0, regs.Length * sizeof(UInt16));
                }
                else {
                    var regs = new UInt16[eventArgs.Work.OutParms.Length / sizeof(UInt16)];
                    Buffer.BlockCopy(eventArgs.Work.OutParms, 0, regs, 0, eventArgs.Work.OutParms.Length);
                    _master.WriteMultipleRegisters(eventArgs.Work.SlaveAddress, eventArgs.Work.RegisterAddress, regs);

                }
                eventArgs.Work.Successful = true;
            }
            catch(SlaveException) {
                // ignore
            }
            catch(TimeoutException) {
                Trace.TraceError(string.Format("TimeoutException ModbusCommand: {0}", eventArgs.Work.RegisterAddress));
                eventArgs.Work.Successful = false;
            }
        }


        /// <summary>
        /// Sensor command process worker exception handler.
        /// If an exception occur, log it to the trace data listener.
        /// </summary>
        /// <param name="sender">Calling object.</param>
        /// <param name="args">Event arguments.</param>
        private static void CommandExceptionHandler (object sender, TransmissionQueueExceptionEventArgs args) {
            Trace.TraceError("Exception during CommandExecution (Queue): " + args.Exception.Message);
        }

        /// <summary>
        /// Joins the pieces into the byte layout that the other Command overload expects. With
        /// 2-byte registerStart and quantity arrays this gives 5 bytes, so no write data is
        /// attached and the request is always a read.
        /// </summary>
        public byte[] Command (byte slaveAddr, byte[] registerStart, byte[] quantity, bool canWrite) {
            var cmdByteArray = new System.Collections.Generic.List<byte>();
            cmdByteArray.Add(slaveAddr);
            cmdByteArray.AddRange(registerStart);
            cmdByteArray.AddRange(quantity);
            byte[] targetArray = new byte[0];

            targetArray = this.Command(cmdByteArray.ToArray(), canWrite);
            return targetArray;
        }

        #endregion Methods
    }
}
