using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DeviceEmulator;
using Landezo.DeviceCommunication;
using Landezo.Devices;
using Landezo.Models;
using Landezo.Types;
using Landezo.Utils;
using Xunit;

namespace Landezo.Tests
{
    /// <summary>
    /// The meter's jobs against the device emulator, each through the classes its handler calls. Every test connects a
    /// fresh emulator through DeviceManager.CurrentDevice, as MainWindow and the chooser do; the setter's completion
    /// (RunWorkerCompleted) touches MainWindow, so it cannot run here and CONNECTED is not raised: the tests check what
    /// the connect itself did. DeviceManager and DeviceModel are singletons, so this runs in the DeviceModel collection.
    /// </summary>
    [Collection("DeviceModel")]
    public class MeterJobTests : IDisposable
    {
        private readonly Emulator _emulator;
        private readonly List<DeviceConnectionState> _states = new List<DeviceConnectionState>();
        private readonly PortavoMeasurementDevice _device;

        public MeterJobTests()
        {
            DeviceManager.Instance.DeviceConnectionStateChanged += Record;
            _emulator = new Emulator(Path.Combine(AppContext.BaseDirectory, "KbusCommands.xml")).Start(0);
            _device = Connect("localhost:" + _emulator.Port);
        }

        public void Dispose()
        {
            SetCurrentDevice(DeviceManager.Instance.NullDevice);
            DeviceManager.Instance.DeviceConnectionStateChanged -= Record;
            _emulator.Stop();
        }

        private void Record(object sender, DeviceConnectionEventArgs e)
        {
            lock (_states) _states.Add(e.State);
        }

        private static PortavoMeasurementDevice Connect(string address)
        {
            var device = new PortavoMeasurementDevice { Communication = new TcpTransmitter(address) };
            SetCurrentDevice(device);
            return device;
        }

        /// <summary>Sets CurrentDevice as DeviceListDialog does and waits for the switch.</summary>
        private static void SetCurrentDevice(IMeasurementDevice device)
        {
            if (DeviceManager.Instance.CurrentDevice != device)
                FoundationTests.Connect(device);
        }

        [Fact]
        public void EmulatorStopLosesTheConnection()
        {
            Assert.True(DeviceManager.Instance.HasConnection);

            // The next command fails and the transmitter reports the loss, which the update loop and the TCP scan turn
            // into DISCONNECTED.
            _emulator.Stop();
            Assert.True(KbusCommandExecutor.Exec(_device.Communication, 0x0F, "Ident").IsErrorResult);
            Assert.False(DeviceManager.Instance.HasConnection);
        }

        [Fact]
        public void ManualDisconnectRaisesDisconnected()
        {
            // CONNECTED as the connect's completion raises it on the UI thread (it touches MainWindow, so not here).
            typeof(DeviceManager).GetMethod("OnDeviceConnectionStateChanged", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(DeviceManager.Instance, new object[] { new DeviceConnectionEventArgs(DeviceConnectionState.CONNECTED, _device) });

            // DeviceListDialog's Disconnect.
            SetCurrentDevice(DeviceManager.Instance.NullDevice);

            Assert.Contains(DeviceConnectionState.DISCONNECTED, _states);
            Assert.False(_device.Communication.IsConnected);
        }

        [Fact]
        public void DeviceTimeSetReadsBack()
        {
            var time = new DateTime(2025, 6, 1, 8, 30, 0);
            _device.SetDeviceTime(time);
            Assert.InRange((_device.GetDeviceTime() - time).TotalSeconds, 0, 2);
        }

        [Fact]
        public void ConfigurationWriteReadResetAndFile()
        {
            var configuration = DeviceModel.Instance.Configuration;
            _device.ReadConfiguration();
            Assert.Equal((ushort)60, configuration["LoggerInterval"].Value);

            // Values as the panels' bindings store them: an integer TextBox's text, a SelectedIndex, a Tag string (channel
            // II), a CheckBox's bool and NumberConverter's "float" text (with a '.' it stays text).
            configuration["LoggerInterval"].Value = "120";
            configuration["TimeFormat"].Value = 1;
            configuration.Second["OxyMeasMedium"].Value = "1";
            configuration["MemoTag"].Value = true;
            configuration["LoggerDiffValue"].Value = "1.5";
            _device.WriteConfiguration();
            foreach (var item in new[] { configuration["LoggerInterval"], configuration["TimeFormat"],
                         configuration.Second["OxyMeasMedium"], configuration["MemoTag"], configuration["LoggerDiffValue"] })
                item.Value = null;
            _device.ReadConfiguration();
            Assert.Equal((ushort)120, configuration["LoggerInterval"].Value);
            Assert.Equal(1, configuration["TimeFormat"].Value);
            Assert.Equal(1, configuration.Second["OxyMeasMedium"].Value);
            Assert.Equal(1, configuration["MemoTag"].Value);
            Assert.Equal(1.5f, configuration["LoggerDiffValue"].Value);

            var file = Path.GetTempFileName();
            try
            {
                configuration.WriteConfigurationToFile(file);
                _device.ResetConfiguration();
                Assert.Equal(60, KbusCommandExecutor.Exec(_device.Communication, 0x0F, "LoggerInterval").GetValueAsInt32("Time"));

                configuration.ReadConfigurationFromFile(file);
                Assert.Equal((ushort)120, configuration["LoggerInterval"].Value);
            }
            finally
            {
                File.Delete(file);
            }
        }

        private int LoggerUsed()
        {
            return KbusCommandExecutor.Exec(_device.Communication, 0x0F, "MeasurementLoggerSpace").GetValueAsInt32("Used");
        }

        [Fact]
        public void TagListWriteWithDeletedTagDeletesItsEntries()
        {
            var tags = _device.ReadIndexList("ReadLoggerTag");
            Assert.Equal(new[] { "0 Line A", "1 Line B" }, tags.Select(t => t.Index + " " + t.Value));

            // What ListEditor hands on when "Line B" is deleted and "Zähler Süd" added; then ModifyList's write worker.
            var delList = new IndexList(100) { new IndexEntry { Index = 1, Value = "" } };
            var newList = new IndexList(100) { tags[0], new IndexEntry { Index = 2, Value = "Zähler Süd" } };
            DeviceLoggerModel.Instance.LoggerMeasType = DeviceConstants.LoggerType.ALL;
            DeviceLoggerModel.Instance.UseTimeFilter = false;
            DeviceLoggerModel.Instance.SelectedLoggerTagList = delList;
            DeviceLoggerModel.Instance.FilterAndGo(FilterAction.FilteredDelete);
            _device.WriteIndexList(delList, "WriteLoggerTag");
            _device.WriteIndexList(newList, "WriteLoggerTag");

            Assert.Equal(new[] { "0 Line A", "2 Zähler Süd" }, _device.ReadIndexList("ReadLoggerTag").Select(t => t.Index + " " + t.Value));
            Assert.Equal(3, LoggerUsed());
        }

        [Fact]
        public void DeviceLoggerRetrievesFilteredDeletesFilteredAndAll()
        {
            var logger = DeviceLoggerModel.Instance;
            var entries = new List<LogEntry>();
            EventHandler<LoggerRetrievalEventArgs> add = (o, e) => entries.Add(e.LogEntry);
            logger.LoggerValueRetrieved += add;
            try
            {
                // As DeviceLoggerPage after LogFilterDialog: tag "Line A" (device tag 1), pH entries, no time filter.
                logger.LoggerMeasType = (int)PortavoDeviceTypes.LoggerTypes.PH__Ph_Voltage_TemperatureCelsius;
                logger.UseTimeFilter = false;
                logger.SelectedLoggerTagList = new IndexList(100) { new IndexEntry { Index = 0, Value = "Line A" } };
                logger.FilterAndGo(FilterAction.FilteredRetrieve);
            }
            finally
            {
                logger.LoggerValueRetrieved -= add;
            }

            Assert.Equal(new[] { 1, 2, 3 }, entries.Select(e => e.LogNumber));
            Assert.Equal(3, _device.LoggerGetFilterStatus().GetValueAsInt32("FilteredItems"));
            var third = entries[2];
            Assert.Equal("Line A", third.LoggerTagName);
            Assert.Equal("Sample taken", third.AnnotationText);
            Assert.Equal(PortavoDeviceTypes.SensoFace.Good, third.SensoFaceSensor1);
            Assert.Equal(7.03, third.MeasValues.Single(v => v.Name == "I-PhPh").Value, 3);
            Assert.Equal(1403.0, third.MeasValues.Single(v => v.Name == "II-CondConductance").Value, 3);

            logger.FilterAndGo(FilterAction.FilteredDelete);
            Assert.Equal(3, LoggerUsed());
            _device.LoggerDeleteAll();
            Assert.Equal(0, LoggerUsed());
        }

        [Fact]
        public void MemoLogReadsAndDeletesAll()
        {
            // The update cycle reads the memo log's size into the model; MemoLogDialog sizes its array from it.
            DeviceModel.Instance.MemoLogSpaceUsed = KbusCommandExecutor.Exec(_device.Communication, 0x0F, "MemoLogSpace").GetValueAsInt32("Used");
            var entries = new object[DeviceModel.Instance.MemoLogSpaceUsed];
            _device.MemoLogReadData(entries);

            var memos = entries.Cast<MemoLogEntry>().ToList();
            Assert.Equal(new[] { "P100231", "P100232", "P100233" }, memos.Select(m => m.SensorSerialNumber));
            Assert.Equal("TANK-2", memos[1].SensorTag);
            Assert.Equal(7.1f, memos[1].Value1, 3);

            _device.MemoLogDeleteAll();
            Assert.Equal(0, KbusCommandExecutor.Exec(_device.Communication, 0x0F, "MemoLogSpace").GetValueAsInt32("Used"));
        }

        [Fact]
        public void Login907ChecksUserAndPin()
        {
            var model = DeviceModel.Instance;
            Assert.False(_device.CheckLogin("Admin", 4321, false));
            Assert.True(_device.CheckLogin("Service", 4321, false));
            Assert.False(model.AccessRightConf);
            Assert.True(model.AccessRightLog);
            Assert.True(_device.CheckLogin("Admin", 1234, false));
            Assert.True(model.AccessRightConf);
        }

        [Fact]
        public void Login904ReadsThePins()
        {
            // The emulator made a 904 (firmware 1.04) with a configuration PIN and no logging PIN, then connected anew.
            var communication = _device.Communication;
            KbusCommandExecutor.Exec(communication, 0x0F, "Ident", new object[] { "000200", "010400", "0017" }, true);
            KbusCommandExecutor.Exec(communication, 0x0F, "PinConfiguration", new object[] { (ushort)2468 }, true);
            Connect("localhost:" + _emulator.Port);

            var model = DeviceModel.Instance;
            Assert.True(model.Is904);
            Assert.Equal((ushort)2468, model.Configuration["PinConfiguration"].Value);
            Assert.True(model.IsSecureConf);
            Assert.False(model.IsSecureLog);
            Assert.False(model.AccessRightConf);
            Assert.True(model.AccessRightLog);
        }

        /// <summary>What the update cycle (ReadMeasurementValues) makes of a value command of the meter.</summary>
        private MeasValue Measured(byte address, string name, string channel)
        {
            var result = KbusCommandExecutor.Exec(_device.Communication, address, name);
            return new MeasValue
            {
                Name = name, Channel = channel, IsPresent = true, Value = result.GetValueAsFloat(name),
                Unit = (MeasValueTypes.UnitCodes)result.GetValueAsInt32("Unit")
            };
        }

        [Fact]
        public void PcLoggerRaisesByIntervalThresholdAndDifference()
        {
            var conductance = Measured(0x0E, "CondConductance", "II");
            DeviceModel.Instance.MeasValueCollection = new MeasValueCollection { Measured(0x0F, "PhPh", "I"), conductance };
            var logger = PcLoggerModel.Instance;
            logger.IntervalSec = 1;
            logger.SelectedMeasType = conductance;
            Func<bool> raised = () => SpinWait.SpinUntil(() => logger.RaiseCount > 0, 3000);
            try
            {
                logger.Reset();
                logger.LoggerMode = 0;
                logger.Start();
                Assert.True(raised());
                logger.Stop();

                // 1413 µS/cm is over the maximum.
                logger.Reset();
                logger.LoggerMode = 1;
                logger.MaxThreshold = 1000;
                logger.Start();
                Assert.True(raised());
                logger.Stop();

                // The first value is the baseline; a change by more than Diff raises.
                logger.Reset();
                logger.LoggerMode = 2;
                logger.Diff = 100;
                logger.Start();
                Thread.Sleep(1300);
                Assert.Equal(0, logger.RaiseCount);
                conductance.Value += 200;
                Assert.True(raised());
            }
            finally
            {
                logger.Stop();
                logger.Reset();
            }
        }

        [Fact]
        public void PcLoggerPerMetreUnitTakesTheConductanceInEveryUnitTheMeterReports()
        {
            // 1413 µS/cm is 141300 µS/m, the unit of the limits when conductance is set to per metre.
            foreach (var (unit, value) in new[] { (MeasValueTypes.UnitCodes.LIA_UNIT_US_CM, 1413.0), (MeasValueTypes.UnitCodes.LIA_UNIT_MS_CM, 1.413), (MeasValueTypes.UnitCodes.LIA_UNIT_USM, 141300.0) })
                Assert.Equal(141300.0, UnitToStandardLoggerUnitConverter.Convert(new MeasValue { Name = "CondConductance", Unit = unit, Value = value }, MeasValueTypes.UnitCodes.LIA_UNIT_USM), 6);
        }

        [Fact]
        public void SensorInformationExportTakesTheSensorsData()
        {
            // The update cycle on channel I's pH Memosens sensor (mode 4); Update itself calls App, so its WPF-free
            // steps run here.
            var sensor = DeviceModel.Instance.Sensor1;
            sensor.OperatingMode = 4;
            sensor.IsOperatingModePh = sensor.IsPhSensorGlas = true;
            foreach (var step in new[] { "ReadSensorStaticData", "ReadSensorDynamicData" })
                typeof(PortavoMeasurementDevice).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_device, new object[] { sensor });

            // SensorInformationPanel's save: the exporter takes its text from these tables (ExportTxt adds the
            // program's title from App and resets MainWindow's cursor).
            SensorInfoFileExporter._sensor = sensor;
            var exporter = new SensorInfoFileExporter();
            Func<string, IEnumerable<string>> table = name => ((Dictionary<string, string>)typeof(SensorInfoFileExporter)
                .GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(exporter)).Values;
            Assert.Equal(new[] { "PH-MS-120", "P100231", "Emulator", "TANK-1" }, table("_SensorInfo").Skip(1));
            Assert.Contains("7.05", table("_CalibrationInfoPh"));
            Assert.Contains("EMU0001", table("_DeviceInfo"));
        }

        [Fact]
        public void SensorSwitchFromOpticalToMemosensOxygenClearsIsLdo()
        {
            var sensor = DeviceModel.Instance.Sensor1;
            var readStaticData = typeof(PortavoMeasurementDevice).GetMethod("ReadSensorStaticData", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var mode in new[] { 3, 6 })
            {
                sensor.OperatingMode = mode;
                readStaticData.Invoke(_device, new object[] { sensor });
            }
            Assert.False(sensor.IsLdo);
        }
    }
}
