/*
 * Tests the configuration file round trip and the meter connect, both through the shared
 * DeviceModel.Instance and DeviceManager.Instance singletons. Configuration builds a
 * PortavoConfiguration after switching the shared model to multi-channel, so each configuration
 * has a Second part. Connect is the common path for every connect: it installs a PostedWork
 * context and records the raised connection states. It then sets CurrentDevice and blocks until
 * the connect worker posts its completion, restoring the context and handler afterwards. The
 * connect tests run against the device emulator or a loopback TCP peer that gives every request
 * one fixed reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DeviceEmulator;
using Landezo.Configuration;
using Landezo.DeviceCommunication;
using Landezo.Devices;
using Landezo.Models;
using Xunit;

namespace Landezo.Tests
{
    /// <summary>
    /// The program's foundation as the pages and the device manager call it: the configuration file
    /// of DeviceConfigurationPage and the connect of DeviceManager.CurrentDevice.
    /// DeviceModel.Instance is shared by the whole program, hence the collection.
    /// </summary>
    [Collection("DeviceModel")]
    public class FoundationTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so the Guid gives every test its own temporary
        /// file.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "found-" + Guid.NewGuid() + ".xml");

        public void Dispose()
        {
            // File.Delete does not throw when the file is missing, so a test that never wrote the
            // file still disposes cleanly.
            File.Delete(_file);
        }

        private static PortavoConfiguration Configuration(string deviceType)
        {
            // Set on the shared model before the configuration is built; every test here then uses
            // its Second part.
            DeviceModel.Instance.IsMultiChannel = true;
            return new PortavoConfiguration(deviceType, 11000);
        }

        [Fact]
        public void ConfigurationFile_WrittenThenRead_HoldsTheSameValues()
        {
            var written = Configuration("Portavo 907");
            written["TemperatureUnit"].Value = 1;
            written["PinConfiguration"].Value = (ushort)1234;
            written["UserAuthorization"].MultiParam[0].Value = "Ann";
            // The buffer set holds a NaN; Assert.Equal compares doubles with Equals, under which
            // NaN equals NaN, so the round trip must keep it.
            written.Second["PhUserBufferSet"].Value = new[] { new[] { 4.01, 4.0, double.NaN }, new[] { 7.0 } };
            written.WriteConfigurationToFile(_file);

            var read = Configuration("Portavo 907");
            read.ReadConfigurationFromFile(_file);

            Assert.Equal(1, read["TemperatureUnit"].Value);
            Assert.Equal((ushort)1234, read["PinConfiguration"].Value);
            Assert.Equal("Ann", read["UserAuthorization"].MultiParam[0].Value);
            Assert.Equal(new[] { new[] { 4.01, 4.0, double.NaN }, new[] { 7.0 } }, (double[][])read.Second["PhUserBufferSet"].Value);
            // Only the Second entry was set, so the same name on the first part stays null after
            // reading.
            Assert.Null(read["PhUserBufferSet"].Value);
            // The devices count a value set from a file as a change of the configuration.
            Assert.Equal("ReadConfigurationFromFile", read["TemperatureUnit"].PropertyChangedSource);
            // The PIN 1234 must not appear in the file as plain text.
            Assert.DoesNotContain("1234", File.ReadAllText(_file));
        }

        [Fact]
        public void ConfigurationFile_OfAnotherDeviceType_IsRefused()
        {
            var written = Configuration("Portavo 907");
            written["TemperatureUnit"].Value = 1;
            written.WriteConfigurationToFile(_file);

            var other = Configuration("Portavo 904");
            Assert.Throws<InvalidDeviceTypeException>(() => other.ReadConfigurationFromFile(_file));
            // Nothing of the refused file is applied: TemperatureUnit keeps -1, its value in this
            // fresh configuration.
            Assert.Equal(-1, other["TemperatureUnit"].Value);
        }

        /// <summary>
        /// Runs what is sent at once and keeps what is posted: the connect worker posts its
        /// completion, which touches the main window (WPF), here; the test waits for that post.
        /// </summary>
        private sealed class PostedWork : SynchronizationContext
        {
            public readonly SemaphoreSlim Posted = new SemaphoreSlim(0);

            public override void Send(SendOrPostCallback d, object state)
            {
                // Sent work runs at once on the calling thread.
                d(state);
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                // The posted callback is dropped and only counted, so the completion that touches
                // the main window never runs.
                Posted.Release();
            }
        }

        /// <summary>
        /// Sets the current device as DeviceListDialog does and waits for the connect worker; returns
        /// the states it raised.
        /// </summary>
        internal static List<DeviceConnectionState> Connect(IMeasurementDevice device)
        {
            // Saved and restored in finally so later code on this thread gets its original context
            // back.
            var previous = SynchronizationContext.Current;
            var context = new PostedWork();
            var states = new List<DeviceConnectionState>();
            // The event can be raised from the connect worker's thread, hence the lock.
            EventHandler<DeviceConnectionEventArgs> handler = (s, e) => { lock (states) states.Add(e.State); };
            SynchronizationContext.SetSynchronizationContext(context);
            DeviceManager.Instance.DeviceConnectionStateChanged += handler;
            try
            {
                DeviceManager.Instance.CurrentDevice = device;
                // Waits for the completion post, up to 30 seconds; the assert fails the test if it
                // never comes.
                Assert.True(context.Posted.Wait(TimeSpan.FromSeconds(30)));
                return states;
            }
            finally
            {
                // Unsubscribed so later connects don't add to a list already returned.
                DeviceManager.Instance.DeviceConnectionStateChanged -= handler;
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void Connect_OverTcpToTheMeter_ReadsItsIdentity()
        {
            // The test reads the port it listens on back from emulator.Port.
            var emulator = new Emulator(Path.Combine(AppContext.BaseDirectory, "KbusCommands.xml")).Start(0);
            try
            {
                var device = new PortavoMeasurementDevice { Communication = new TcpTransmitter("localhost:" + emulator.Port) };
                var states = Connect(device);

                Assert.Same(device, DeviceManager.Instance.CurrentDevice);
                Assert.True(device.Communication.IsConnected);
                Assert.Contains(DeviceConnectionState.CONNECTING, states);
                Assert.DoesNotContain(DeviceConnectionState.FAILED, states);
                Assert.DoesNotContain(DeviceConnectionState.UNSUPPORTED, states);
                Assert.Equal("Portavo 907", DeviceModel.Instance.DeviceType);
                Assert.Equal(11000u, DeviceModel.Instance.FirmwareVersionNumber);
                Assert.Equal("EMU0001", DeviceModel.Instance.SerialNumber);
                Assert.True(DeviceModel.Instance.IsMultiChannel);
                Assert.NotNull(DeviceModel.Instance.Configuration.Second);

                // Switching to the NullDevice disconnects the meter.
                Connect(DeviceManager.Instance.NullDevice);
                Assert.False(device.Communication.IsConnected);
            }
            finally
            {
                emulator.Stop();
            }
        }

        [Fact]
        public void Connect_ToAMeterOfAnotherType_Fails()
        {
            // A peer that answers every request with the type code 000300 (neither 907 nor 904).
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the OS pick a free port, read back from LocalEndpoint when the
            // transmitter is built.
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    // Ends when listener.Stop in the finally makes AcceptTcpClient throw a
                    // SocketException.
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        new Thread(() =>
                        {
                            try
                            {
                                var stream = client.GetStream();
                                var reply = Encoding.ASCII.GetBytes("000300000000000000000000\n");
                                // Reads byte by byte; each newline ends one request and is
                                // answered with the fixed reply, until ReadByte gives -1 when the
                                // client closes.
                                for (int b; (b = stream.ReadByte()) >= 0;)
                                    if (b == '\n') stream.Write(reply, 0, reply.Length);
                            }
                            catch (IOException) { }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
            try
            {
                DeviceModel.Instance.Is907 = true;  // as left by an earlier meter
                var device = new PortavoMeasurementDevice { Communication = new TcpTransmitter("localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port) };
                var states = Connect(device);

                Assert.Contains(DeviceConnectionState.FAILED, states);
                Assert.Same(DeviceManager.Instance.NullDevice, DeviceManager.Instance.CurrentDevice);
                // The failed connect clears the Is907 flag left set before it.
                Assert.False(DeviceModel.Instance.Is907);
                Assert.False(device.Communication.IsConnected);  // a failed device is disconnected
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
