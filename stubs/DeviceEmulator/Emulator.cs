// Stand-in for the measuring device (not its firmware): a two-channel meter of the 907 family with firmware 1.10,
// reached over TCP the way the program's TcpTransmitter talks to it. It answers the commands of KbusCommands.xml (the
// table the program reads) from in-memory state: identity, users, operating mode, sensor data and measured values per
// channel, configuration values, device messages, the clock, the data logger, tag and annotation lists and the memo log.
//
// Framing: a request is [address, slot, index, payload...] + 0x0A, a reply is its data + 0x0A; address 0x0F is channel I,
// 0x0E channel II. Each command's data is laid out by the rows {offset, length, name} of its table entry.
// - A request without payload reads. A payload writes: the command's record takes it, and the reply is the record
//   afterwards. The indexed reads (tag and annotation lists, sensor history, memo log, logger retrieve) take an index.
// - 0x0A inside a request: the client sends one request and waits for the reply, so bytes already waiting after a 0x0A
//   belong to the same request, and reading goes on to the next 0x0A. A request ending in a data 0x0A gets no extra end
//   byte: a write one byte shorter than its record gets that 0x0A back (a one-byte write of 0x0A reads as a read).
// - 0x0A inside a reply cannot be carried: every such byte is sent as 0x0B (that byte of a value reads one step higher).
//   The state the emulator starts with holds no such byte.
// - A slot/index missing from the table closes the connection: the framing has no error code, and TcpTransmitter turns a
//   closed connection into an error result.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Landezo.DeviceCommunication;

namespace DeviceEmulator
{
    public class Emulator
    {
        private const byte ChannelI = 0x0F, ChannelII = 0x0E;
        private const int LoggerCapacity = 1000;

        private readonly Dictionary<int, KbusCommand> _bySlotIndex = new Dictionary<int, KbusCommand>();
        private readonly Dictionary<string, KbusCommand> _byName = new Dictionary<string, KbusCommand>();
        private Dictionary<string, byte[]> _records = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, byte[]> _initialRecords;

        private uint _clockSet;
        private readonly Stopwatch _clockRun = Stopwatch.StartNew();
        private bool _superuser;
        private readonly List<Dictionary<string, object>> _logger = new List<Dictionary<string, object>>();
        private List<Dictionary<string, object>> _filtered = new List<Dictionary<string, object>>();
        private int _filterState;
        private readonly Dictionary<int, string> _tags = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _annotations = new Dictionary<int, string>();
        private readonly List<Dictionary<string, object>> _sensorHistory = new List<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> _memoLog = new List<Dictionary<string, object>>();

        private TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public int Port { get; private set; }

        public Emulator(string commandFile)
        {
            foreach (var command in new KbusCommandList(commandFile).KBusCommandList)
            {
                _bySlotIndex[command.Slot << 8 | command.Index] = command;
                _byName[command.Name] = command;
            }

            _clockSet = Seconds(DateTime.Now);
            var now = DateTime.Now;

            // Identity of a 907 Multi pH with two channels (TAN option 0x8000) and SOP (0x01).
            Set(ChannelI, "Ident", "DeviceType", "000500");
            Set(ChannelI, "Ident", "FirmwareVersion", "011000");
            Set(ChannelI, "Ident", "Build", "0017");
            Set(ChannelI, "BootloaderIdent", "DeviceType", "000500");
            Set(ChannelI, "BootloaderIdent", "BootloaderVersion", "010000");
            Set(ChannelI, "DeviceVendor", "DeviceVendor", 1);
            Set(ChannelI, "DeviceModel", "Model", "907 Multi pH");
            Set(ChannelI, "HardwareVersion", "HardwareVersion", "010200");
            Set(ChannelI, "MeasTypes", "MeasTypes", 1 | 2 | 16 | 32);
            Set(ChannelI, "TANOptions", "Options", 0x8001);
            Set(ChannelI, "Serial", "SerialNumber", "EMU0001");
            SetUser(0, "Admin", 1234, 3, 3, 3);
            SetUser(1, "Service", 4321, 3, 0, 3);
            Set(ChannelI, "DeviceErrors", "Error1", Encoding.ASCII.GetBytes("W015").Reverse().ToArray());
            Set(ChannelI, "DeviceErrors", "Number1", 15);

            // Configuration values (the rest start at 0).
            foreach (var value in new Dictionary<string, object>
            {
                {"TurnOffTimeAdvanced", 30}, {"TurnOffDisplayTimeAdvanced", 60}, {"DisplayBrightnessAdvanced", 3},
                {"PhCalTimer", 30}, {"PhCalPoints", 2}, {"PhSopCalPoints", 2}, {"PhSOPCalCheckDelta", 0.05f},
                // Buffer sets as numbered in the program's BufferSets.xml, each nominal one of its set's buffers.
                {"PhBufferSet", 4}, {"PhSOPCalBufferSet", new byte[] {3, 0, 3, 0, 4, 0, 4, 0}},
                {"PhSOPCalBufferNominal", new[] {4.01f, 7f, 9.21f, 2f}.SelectMany(BitConverter.GetBytes).ToArray()},
                {"PhUserBufferSet", new byte[] {0xAA, 0x0F, 0x58, 0x1B, 0x1A, 0x27, 0xFF, 0xFF}},
                {"CondTk", 2.1f}, {"CondTkTemperature", 25f}, {"CondTdsFactor", 0.5f}, {"OxyCalTimer", 30},
                {"OxyPressureManual", 1013f}, {"LoggerInterval", 60}, {"LoggerDiffValue", 0.5f},
                {"LoggerDiffTemperatureValue", 0.5f}, {"LoggerThresholdMaximum", 14f}, {"MemoLog", 1}, {"LoggerMeasType", 2}
            })
                Set(ChannelI, value.Key, _byName[value.Key].Args[0][2].ToString(), value.Value);

            // Channel I: pH glass Memosens (mode 4); channel II: conductivity Memosens (mode 7).
            Sensor(ChannelI, 4, "PH-MS-120", "P100231", 24.8f, new Dictionary<string, float>
            {
                {"PhPh", 7.02f}, {"PhVoltage", -1.2f}, {"OrpVoltage", 215f}, {"PhRh", 21.1f}
            });
            Sensor(ChannelII, 7, "CD-MS-4E", "C200117", 25.1f, new Dictionary<string, float>
            {
                {"CondConductance", 1413f}, {"CondConductanceTk", 1413f}, {"CondSalinity", 0.7f}, {"CondTds", 707f},
                {"CondConcentration", 0.07f}, {"CondPsi", 707.7f}
            });
            foreach (var address in new[] {ChannelI, ChannelII})
            {
                Set(address, "PhZero", "Zero", 7.05f);
                Set(address, "PhZeroMv", "ZeroMv", -3f);
                Set(address, "PhSlope", "Slope", 58.9f);
                Set(address, "PhSlopePercentage", "Slope", 99.5f);
                Set(address, "PhResponseTime", "Time", 12f);
                Set(address, "PhJustageTime", "Timestamp", now.AddDays(-5));
                Set(address, "PhMemosensWastage", "Wastage", 12f);
                Set(address, "PhMemosensOperationTime", "OperationTime", 1500f);
                Set(address, "PhOrpMemosensSip", "Sip", 3);
                Set(address, "PhOrpMemosensCip", "Cip", 5);
                foreach (var field in new[] {"Slope", "Zero", "Impedance", "ResponseTime", "CalTimer", "Wastage"})
                    Set(address, "PhRadarChartData", field, 0.8f);
                Set(address, "CondMeasType", "MeasType", 1);
                Set(address, "CondCellConstant", "CellConstant", 0.505f);
                Set(address, "CondCellConstantNominal", "CellConstantNominal", 0.5f);
                Set(address, "CondJustageTime", "Timestamp", now.AddDays(-3));
                Set(address, "CondMemosensSip", "Sip", 2);
                Set(address, "CondMemosensCip", "Cip", 1);
                Set(address, "CondMemosensOperationTime", "OperationTime", 800f);
                Set(address, "SensoFace", "Smiley", 0); // SensoFace.Good
            }
            _initialRecords = Copy(_records);

            // Logger: six entries of both channels (LoggerTypes 2 = pH, mV, °C; 7 = conductance, salinity, °C), ten minutes apart, under tags 1 and 2.
            _tags[1] = "Line A";
            _tags[2] = "Line B";
            _annotations[1] = "Sample taken";
            _annotations[2] = "Buffer check";
            for (var i = 1; i <= 6; i++)
            {
                var entry = new Dictionary<string, object>
                {
                    {"Index", i}, {"Timestamp", Seconds(now.AddMinutes(-70 + 10 * i))}, {"Tag", i <= 3 ? 1 : 2},
                    {"Annotation", i == 3 ? _annotations[1] : ""}, {"AnnotationIndex", i == 3 ? 1 : 0}
                };
                LogBlock(entry, "Primary", 2, 1, 7f + i / 100f, -1.2f * i, 24.8f);
                LogBlock(entry, "Secondary", 7, 2, 1400f + i, 0.7f, 25.1f);
                _logger.Add(entry);
            }

            for (var i = 1; i <= 3; i++)
                _memoLog.Add(new Dictionary<string, object>
                {
                    {"MsSensorType", 1}, {"Timestamp", Seconds(now.AddDays(-i))}, {"CalTimestamp", Seconds(now.AddDays(-i - 1))},
                    {"Value1", 7f + i / 20f}, {"Value2", 59f - i / 4f}, {"OrderCode", "PH-MS-120"},
                    {"SerialNumber", "P10023" + i}, {"Tag", "TANK-" + i}
                });
        }

        public Emulator Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint) _listener.LocalEndpoint).Port;
            new Thread(Accept) {IsBackground = true, Name = "DeviceEmulator:" + Port}.Start();
            return this;
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_clients) _clients.ForEach(c => c.Close());
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_clients) _clients.Add(client);
                    new Thread(() => Serve(client)) {IsBackground = true}.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is InvalidOperationException)
            {
                // Stop closed the listener.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var request = new List<byte>();
                    int b;
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        if (b != 0x0A || client.Available > 0)
                        {
                            request.Add((byte) b);
                            continue;
                        }

                        byte[] reply;
                        lock (this) reply = Answer(request.ToArray());
                        request.Clear();
                        if (reply == null) return;
                        reply = reply.Select(x => x == 0x0A ? (byte) 0x0B : x).Concat(new byte[] {0x0A}).ToArray();
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // The client went away, or Stop closed it.
                }
                lock (_clients) _clients.Remove(client);
            }
        }

        private byte[] Answer(byte[] request)
        {
            KbusCommand command;
            if (request.Length < 3 || !_bySlotIndex.TryGetValue(request[1] << 8 | request[2], out command))
                return null;

            var address = request[0];
            var name = command.Name;
            var payload = request.Skip(3).ToArray();
            if (payload.Length > 0 && payload.Length == Length(command) - 1)
                payload = payload.Concat(new byte[] {0x0A}).ToArray();
            var index = payload.Length >= 2 ? BitConverter.ToUInt16(payload, 0) : 0;

            switch (name)
            {
                case "Time":
                    if (payload.Length > 0)
                    {
                        _clockSet = BitConverter.ToUInt32(Record(command, payload), 0);
                        _clockRun.Restart();
                    }
                    return BitConverter.GetBytes(_clockSet + (uint) _clockRun.Elapsed.TotalSeconds);
                case "MeasurementLoggerSpace":
                    return Encode(command, new Dictionary<string, object> {{"Used", _logger.Count}, {"Free", LoggerCapacity - _logger.Count}});
                case "MemoLogSpace":
                    return Encode(command, new Dictionary<string, object> {{"Used", _memoLog.Count}});
                case "LoggerFilterState":
                    return Encode(command, new Dictionary<string, object> {{"State", _filterState}, {"FilteredItems", _filtered.Count}});
                case "ReadLoggerTag":
                case "ReadLoggerAnnotation":
                    string text;
                    (name == "ReadLoggerTag" ? _tags : _annotations).TryGetValue(index, out text);
                    return Encode(command, new Dictionary<string, object> {{"Value", text ?? ""}});
                case "Sensorhistory":
                    return Encode(command, Item(_sensorHistory, index));
                case "MemoLogRetrieve":
                case "MemoLogRetrieveOrderCode":
                case "MemoLogRetrieveSerialNumber":
                case "MemoLogRetrieveTag":
                    return Encode(command, Item(_memoLog, index));
                case "LoggerRetrieveFiltered":
                case "LoggerRetrieveFiltered1.5.0":
                    // Entries index .. index + count - 1 of the filtered set; past its end, empty slots.
                    var count = payload.Length >= 4 ? BitConverter.ToUInt16(payload, 2) : 1;
                    return Enumerable.Range(index - 1, count)
                        .SelectMany(i => Encode(command, i >= 0 && i < _filtered.Count
                            ? _filtered[i] : new Dictionary<string, object> {{"Timestamp", uint.MaxValue}}))
                        .ToArray();
            }

            if (payload.Length == 0)
                return Stored(address, command);

            switch (name)
            {
                case "WriteLoggerTag":
                case "WriteLoggerAnnotation":
                    // Index 0xFFFF ends the list; an empty value deletes the entry.
                    var list = name == "WriteLoggerTag" ? _tags : _annotations;
                    var value = Field(command, Record(command, payload), "Value");
                    if (index == 0xFFFF) break;
                    if (value == "") list.Remove(index);
                    else list[index] = value;
                    break;
                case "LoggerFilterSet":
                    var filter = Record(command, payload);
                    var tag = (int) Number(command, filter, "TagIndex");
                    var measType = (int) Number(command, filter, "MeasType");
                    var start = Number(command, filter, "StartTime");
                    var end = Number(command, filter, "EndTime");
                    _filtered = _logger.Where(e => (tag == 0 || (int) e["Tag"] == tag)
                                                   && (measType == 0xFFFF || (int) e["MeasTypePrimary"] == measType || (int) e["MeasTypeSecondary"] == measType)
                                                   && (uint) e["Timestamp"] >= start && (uint) e["Timestamp"] <= end).ToList();
                    _filterState = 3;
                    break;
                case "LoggerDeleteFiltered":
                    _logger.RemoveAll(_filtered.Contains);
                    _filtered.Clear();
                    break;
                case "LoggerDeleteAll":
                    _logger.Clear();
                    _filtered.Clear();
                    break;
                case "MemoLogDeleteAll":
                    _memoLog.Clear();
                    break;
                case "ResetConfiguration":
                    _records = Copy(_initialRecords);
                    break;
                case "SUDO":
                    // Mode 0 enters superuser mode, 3 leaves it.
                    _superuser = payload[0] == 0;
                    break;
                case "OperatingMode":
                    if (!_superuser) return Stored(address, command);
                    break;
            }

            _records[address + name] = Record(command, payload);
            return Stored(address, command);
        }

        private byte[] Stored(byte address, KbusCommand command)
        {
            byte[] record;
            return _records.TryGetValue(address + command.Name, out record) ? record : new byte[Length(command)];
        }

        private static Dictionary<string, object> Item(List<Dictionary<string, object>> list, int index)
        {
            return index >= 1 && index <= list.Count ? list[index - 1] : new Dictionary<string, object>();
        }

        private static int Length(KbusCommand command)
        {
            return command.Args.Max(row => Convert.ToInt32(row[0]) + Convert.ToInt32(row[1]));
        }

        private static byte[] Record(KbusCommand command, byte[] payload)
        {
            var record = new byte[Length(command)];
            Array.Copy(payload, record, Math.Min(payload.Length, record.Length));
            return record;
        }

        private static void Put(KbusCommand command, byte[] record, string field, object value)
        {
            var row = command.Args.First(r => (string) r[2] == field);
            ByteArrayConverter.GetBytes(value, Convert.ToInt32(row[1])).CopyTo(record, Convert.ToInt32(row[0]));
        }

        private static string Field(KbusCommand command, byte[] record, string field)
        {
            var row = command.Args.First(r => (string) r[2] == field);
            return Encoding.UTF8.GetString(record, Convert.ToInt32(row[0]), Convert.ToInt32(row[1])).TrimEnd('\0');
        }

        private static uint Number(KbusCommand command, byte[] record, string field)
        {
            var row = command.Args.First(r => (string) r[2] == field);
            var bytes = new byte[4];
            Array.Copy(record, Convert.ToInt32(row[0]), bytes, 0, Math.Min(4, Convert.ToInt32(row[1])));
            return BitConverter.ToUInt32(bytes, 0);
        }

        private static byte[] Encode(KbusCommand command, Dictionary<string, object> values)
        {
            var record = new byte[Length(command)];
            foreach (var row in command.Args.Where(r => values.ContainsKey((string) r[2])))
                Put(command, record, (string) row[2], values[(string) row[2]]);
            return record;
        }

        private void Set(byte address, string name, string field, object value)
        {
            var command = _byName[name];
            var record = Stored(address, command);
            Put(command, record, field, value);
            _records[address + name] = record;
        }

        private void SetUser(int user, string name, ushort pin, byte calRight, byte confRight, byte logRight)
        {
            var prefix = user.ToString("00") + "-";
            Set(ChannelI, "UserAuthorization", prefix + "UserName", name);
            Set(ChannelI, "UserAuthorization", prefix + "UserPin", pin);
            Set(ChannelI, "UserAuthorization", prefix + "CalRight", calRight);
            Set(ChannelI, "UserAuthorization", prefix + "ConfRight", confRight);
            Set(ChannelI, "UserAuthorization", prefix + "LogRight", logRight);
        }

        private void Sensor(byte address, int mode, string orderCode, string serial, float celsius, Dictionary<string, float> values)
        {
            Set(address, "OperatingMode", "Mode", mode);
            Set(address, "MemosensVendor", "Vendor", "Emulator");
            Set(address, "MemosensOrderCode", "OrderCode", orderCode);
            Set(address, "MemosensSerial", "Serial", serial);
            Set(address, "MemosensTag", "Tag", "TANK-" + (address == ChannelI ? 1 : 2));
            values["TemperatureCelsius"] = celsius;
            values["TemperatureFahrenheit"] = celsius * 9 / 5 + 32;
            foreach (var value in values)
            {
                Set(address, value.Key, value.Key, value.Value);
                Set(address, value.Key, "DecimalPlaces", value.Key == "PhPh" ? 2 : 1);
                Set(address, value.Key, "Unit", Units[value.Key]);
            }
            _sensorHistory.Add(new Dictionary<string, object> {{"OrderCode", orderCode}, {"SerialCode", serial}});
        }

        // The program's MeasValueTypes.UnitCodes of each measured value: DEG_C 1, DEG_F 2, US_CM 3, MG_L 8, PH 12, RH 13,
        // G_KG 17, MOHM_CM 21, GEW_PROZ 22. MV is 10, the end byte of the framing: the mV values start with NOTHING (0).
        private static readonly Dictionary<string, int> Units = new Dictionary<string, int>
        {
            {"PhPh", 12}, {"PhVoltage", 0}, {"OrpVoltage", 0}, {"PhRh", 13}, {"CondConductance", 3}, {"CondConductanceTk", 3},
            {"CondSalinity", 17}, {"CondTds", 8}, {"CondConcentration", 22}, {"CondPsi", 21}, {"TemperatureCelsius", 1},
            {"TemperatureFahrenheit", 2}
        };

        private static void LogBlock(Dictionary<string, object> entry, string block, int measType, int sensor, float v1, float v2, float v3)
        {
            entry["MeasType" + block] = measType;
            entry["SensorInfoIndex" + block] = sensor;
            entry["StatusFlags" + block] = 0;
            entry["MeasValue1" + block + "Value"] = v1;
            entry["MeasValue2" + block + "Value"] = v2;
            entry["MeasValue3" + block + "Value"] = v3;
        }

        private static Dictionary<string, byte[]> Copy(Dictionary<string, byte[]> records)
        {
            return records.ToDictionary(r => r.Key, r => (byte[]) r.Value.Clone());
        }

        private static uint Seconds(DateTime time)
        {
            return (uint) (time - new DateTime(2000, 1, 1)).TotalSeconds;
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 13118;
            new Emulator(Path.Combine(AppContext.BaseDirectory, "KbusCommands.xml")).Start(port);
            Console.WriteLine("Device emulator (907, two channels) listening on 127.0.0.1:{0}. Ctrl+C ends it.", port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
