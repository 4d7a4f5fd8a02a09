using System;
using System.IO;
using DeviceEmulator;
using Landezo.DeviceCommunication;
using Xunit;

namespace Landezo.Tests
{
    /// <summary>
    /// KBUS commands of the program's command table, sent through KbusCommandExecutor and a TcpTransmitter to the
    /// device emulator, as DeviceManager connects to it.
    /// </summary>
    public class EmulatorTests : IDisposable
    {
        private readonly Emulator _emulator = new Emulator(Path.Combine(AppContext.BaseDirectory, "KbusCommands.xml")).Start(0);
        private readonly TcpTransmitter _device;

        public EmulatorTests()
        {
            _device = new TcpTransmitter("localhost:" + _emulator.Port);
            Assert.True(_device.Connect());
        }

        public void Dispose()
        {
            _device.Disconnect();
            _device.Dispose();
            _emulator.Stop();
        }

        [Fact]
        public void IdentDecodesToA907WithFirmware110()
        {
            var ident = KbusCommandExecutor.Exec(_device, 0x0F, "Ident");

            Assert.False(ident.IsErrorResult);
            Assert.Equal("Portavo 907", ident.GetValueAsDeviceType("DeviceType"));
            Assert.Equal("1.10.0", ident.GetValueAsVersion("FirmwareVersion"));
            Assert.Equal(11000u, ident.GetValueAsVersionNumber("FirmwareVersion"));
        }

        [Fact]
        public void TimeWrittenReadsBackAndRunsOn()
        {
            var time = new DateTime(2024, 3, 1, 12, 0, 0);

            KbusCommandExecutor.Exec(_device, 0x0F, "Time", new object[] { time }, true);
            var read = KbusCommandExecutor.Exec(_device, 0x0F, "Time").GetValueAsDateTime("SecondsSince2000");

            Assert.InRange((read - time).TotalSeconds, 0, 2);
        }

        [Fact]
        public void UnknownCommandGivesErrorResult()
        {
            // A name missing from the table, and a slot/index the device does not know.
            Assert.True(KbusCommandExecutor.Exec(_device, 0x0F, "NoSuchCommand", new object[0], false).IsErrorResult);
            Assert.True(KbusCommandExecutor.BuildKbusCommandResult(_device.Command(new byte[] { 0x0F, 0xEE, 0xEE }, false), "X").IsErrorResult);
        }
    }
}
