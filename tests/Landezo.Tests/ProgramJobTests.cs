using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DeviceEmulator;
using DORRIRIO.KeyModul;
using Landezo.DeviceCommunication;
using Landezo.Devices;
using Landezo.Models;
using Landezo.Types;
using Landezo.XLS;
using NPOI.HSSF.UserModel;
using Xunit;

namespace Landezo.Tests
{
    /// <summary>
    /// Licence: the check of LicenseDialog (KeyHelper.VerifyKey as LANDEZO). No key is made here.
    /// </summary>
    public class LicenceTests
    {
        [Fact]
        public void Licence_WrongKey_IsRefused()
        {
            var keyHelper = new KeyHelper();
            const string typed = "ABCDE-FGHJK-LMNPQ-RSTUW";
            Assert.False(keyHelper.VerifyKey(KeyHelper.Target.LANDEZO, typed));        // OK stores nothing
            // the CRC check fails first, so no field is decoded
            Assert.False(keyHelper.TryExtractKey(KeyHelper.Target.PARALYDIRECT, typed, out var major, out _, out _, out _, out _));
            Assert.Equal(-1, major);
        }
    }

    /// <summary>
    /// Sensor configuration and firmware upgrade against the device emulator, connected as
    /// DeviceListDialog connects a meter.
    /// </summary>
    [Collection("DeviceModel")]
    public class MeterPanelTests : IDisposable
    {
        private readonly Emulator _emulator = new Emulator(Path.Combine(AppContext.BaseDirectory, "KbusCommands.xml")).Start(0);
        private readonly PortavoMeasurementDevice _device;
        private readonly string _hexFile = Path.Combine(Path.GetTempPath(), "landezo-" + Guid.NewGuid() + ".hex");

        public MeterPanelTests()
        {
            _device = new PortavoMeasurementDevice { Communication = new TcpTransmitter("localhost:" + _emulator.Port) };
            FoundationTests.Connect(_device);
            Assert.Same(_device, DeviceManager.Instance.CurrentDevice);
            File.WriteAllText(_hexFile, ":0400000001020304F2\n:00000001FF\n");
        }

        public void Dispose()
        {
            if (DeviceManager.Instance.CurrentDevice != DeviceManager.Instance.NullDevice)
                FoundationTests.Connect(DeviceManager.Instance.NullDevice);
            _emulator.Stop();
            File.Delete(_hexFile);
        }

        /// <summary>One buffer set as BufferEditor.BufferSetTable returns it: the nominal, then 20 temperatures.</summary>
        private static double[] BufferSet(double nominal, double first)
        {
            return new[] { nominal }.Concat(Enumerable.Range(0, 20).Select(i => Math.Round(first + i * 0.003, 3))).ToArray();
        }

        [Fact]
        public void SensorConfiguration_BufferSetsOfTheEditor_WrittenToTheMeterAndReadBack()
        {
            // Sets in ascending order of their nominal, the empty slots left null (BufferEditor.BufferSetTable).
            // 9.215 is 0x23FF: its low byte is 0xFF, the first byte on the wire.
            var table = new[] { BufferSet(4.01, 4.0), BufferSet(9.21, 9.215), null, null, null };
            var item = DeviceModel.Instance.Configuration["PhUserBufferSet"];
            item.Value = table;

            _device.WriteConfiguration();
            item.Value = null;
            _device.ReadConfiguration();

            var read = (double[][])item.Value;
            Assert.Equal(5, read.Length);
            Assert.Equal(table[0], read[0]);
            Assert.Equal(table[1], read[1]);
            Assert.All(read.Skip(2), set => Assert.Empty(set));
        }

        [Fact]
        public void FirmwareUpgrade_LoadImage_ReadsTheBootloaderIdentThenHandsTheFileToTheFlasher()
        {
            var model = FirmwareUpgradeModel.Instance;
            model.Init();
            Assert.Equal("1.10.0", model.FirmwareVersionCurr);

            // The ident and the update info are read from the meter; the native flasher is not here.
            Assert.Throws<DllNotFoundException>(() => model.LoadImageFile(_hexFile));
            Assert.False(model.IsImageLoaded);
        }

        [Fact]
        public void FirmwareUpgrade_RestartWaitPolledTwiceASecond_CountsDown()
        {
            // RefreshStatus's countdown of the restart wait (its status poll needs the native flasher, not here).
            var model = FirmwareUpgradeModel.Instance;
            model.Init();
            var decrease = typeof(FirmwareUpgradeModel).GetMethod("DecreaseTime", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<int, int> poll = secs => (int)decrease.Invoke(model, new object[] { secs, KBusFlasherTypes.ReturnCode.KBF_STATUS_RESET_TRANSMITTER });

            var wait = poll(20);
            for (var i = 0; i < 5; i++)
            {
                Thread.Sleep(500);
                wait = poll(wait);
            }
            Assert.InRange(wait, 16, 17);
        }

        [Fact]
        public void FirmwareUpgrade_WithoutALiveLink_IsRefusedWithAccessError_WithoutAMeter_DoesNothing()
        {
            var model = FirmwareUpgradeModel.Instance;
            model.Init();
            _device.Communication.Disconnect();

            Assert.Equal(KBusFlasherTypes.ReturnCode.KBF_DEVICE_ACCESS_ERROR,
                Assert.Throws<FirmwareUpgradeException>(() => model.LoadImageFile(_hexFile)).KbusFlasherCode);
            Assert.Equal(KBusFlasherTypes.ReturnCode.KBF_DEVICE_ACCESS_ERROR,
                Assert.Throws<FirmwareUpgradeException>(() => model.StartUpdate()).KbusFlasherCode);
            Assert.False(model.IsImageLoaded);

            FoundationTests.Connect(DeviceManager.Instance.NullDevice);
            model.Init();
            model.LoadImageFile(_hexFile);
            Assert.False(model.IsImageLoaded);
            Assert.Null(model.FirmwareVersionNew);
        }
    }

    /// <summary>
    /// XLS export: DataGridFileExporter.ExportXls reads a WPF DataGrid and sets the main window's cursor;
    /// below it, the workbook is written through ExcelDocument with the calls ExportXls makes.
    /// CSV import into a table: DataGridFileImporter.CsvImportToDataTable.
    /// </summary>
    public class XlsExportTests
    {
        [Fact]
        public void XlsExport_WorkbookWritten_OpensWithTheCellsWritten()
        {
            var file = Path.Combine(Path.GetTempPath(), "landezo-" + Guid.NewGuid() + ".xls");
            var time = new DateTime(2024, 3, 1, 12, 30, 15);
            try
            {
                var doc = new ExcelDocument();
                doc.Cell(0, 0).Value = "Time";
                doc.Cell(0, 0).Alignment = Alignment.Centered;
                doc.Cell(0, 1).Value = "(I)\npH\n[pH]";
                doc.Cell(0, 1).Alignment = Alignment.Centered;
                doc.ColumnWidth(0, 120);
                doc.RowHeight(0, 200);
                doc.Cell(1, 0).Value = time.ToOADate();
                doc.Cell(1, 0).Format = "dd.MM.yyyy hh:mm:ss";
                doc.Cell(1, 1).Value = 7.01f;
                doc.Cell(1, 1).Format = "0.00";
                doc.Cell(2, 1).Value = DBNull.Value;
                doc.Save(new FileStream(file, FileMode.Create));

                using (var stream = File.OpenRead(file))
                {
                    var sheet = new HSSFWorkbook(stream).GetSheetAt(0);
                    Assert.Equal("Time", sheet.GetRow(0).GetCell(0).StringCellValue);
                    Assert.Equal("(I)\npH\n[pH]", sheet.GetRow(0).GetCell(1).StringCellValue);
                    Assert.True(sheet.GetRow(0).GetCell(1).CellStyle.WrapText);
                    Assert.Equal(150f, sheet.GetRow(0).HeightInPoints);
                    Assert.Equal(time, sheet.GetRow(1).GetCell(0).DateCellValue);
                    Assert.Equal("dd.MM.yyyy hh:mm:ss", sheet.GetRow(1).GetCell(0).CellStyle.GetDataFormatString());
                    Assert.Equal(7.01, sheet.GetRow(1).GetCell(1).NumericCellValue, 5);
                    Assert.Equal("0.00", sheet.GetRow(1).GetCell(1).CellStyle.GetDataFormatString());
                    Assert.Equal(NPOI.SS.UserModel.CellType.Blank, sheet.GetRow(2).GetCell(1).CellType);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CsvImport_MalformedDate_IsReportedNotDropped()
        {
            var file = Path.Combine(Path.GetTempPath(), "landezo-" + Guid.NewGuid() + ".csv");
            var separator = System.Globalization.CultureInfo.InstalledUICulture.TextInfo.ListSeparator[0];
            File.WriteAllText(file, "Timestamp" + separator + "Value\r\n\r\n2024-03-01 12:30:15" + separator + "1\r\nno date" + separator + "2\r\n");
            var table = new System.Data.DataTable();
            table.Columns.Add("Timestamp", typeof(DateTime));
            table.Columns.Add("Value", typeof(int));
            try
            {
                Assert.Throws<FormatException>(() => new Utils.DataGridFileImporter().CsvImportToDataTable(table, file));
                Assert.Single(table.Rows);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
