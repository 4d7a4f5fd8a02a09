/*
 * Code-behind for a panel that shows sensor information. Both buttons take the SensorModel from
 * their DataContext and pass it to SensorInfoFileExporter, which either writes a text file chosen
 * in a save dialog or prints it.
 */
using System.Windows;
using System.Windows.Controls;
using Localization;
using Microsoft.Win32;
using Landezo.Models;
using Landezo.Properties;
using Landezo.Utils;

namespace Landezo.Panels
{
    public partial class SensorInformationPanel
    {
        public SensorInformationPanel()
        {
            InitializeComponent();
        }

        private void SensorData_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null) return;

            SensorModel sensor = button.DataContext as SensorModel;
            if (sensor == null) return;

            // The suggested file name is the timestamped "sensor" prefix followed by "analog" for
            // analog sensors or by the trimmed serial number.
            string type = sensor.IsAnalog ? "analog" : sensor.SensorSerial.Trim();

            var dialog = new SaveFileDialog
                             {
                                 Filter = "Text (*.TXT)|*.txt",
                                 FilterIndex = 1,
                                 RestoreDirectory = true,
                                 FileName = FileUtil.FileNameWithTime("sensor") + type
                             };

            // ShowDialog returns bool?, and only an explicit false (cancel) stops the export.
            if (dialog.ShowDialog() == false) return;

            // The exporter reads the sensor from a static field, so this field must be set before
            // ExportTxt runs, and it stays shared by all exporter instances.
            SensorInfoFileExporter._sensor = sensor;
            SensorInfoFileExporter sifw = new SensorInfoFileExporter();
            sifw.ExportTxt(dialog.FileName);
        }

        private void SensorDataPrint_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null) return;

            SensorModel sensor = button.DataContext as SensorModel;
            if (sensor == null) return;

            // check if we have a (default) printer set
            if (string.IsNullOrEmpty(Settings.Default.SelectedPrinterName))
            {
                MessageBox.Show(Translate.Get("MSG_NO_PRINTER_SELECTED"), Translate.Get("INFO"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // print sensor info
            SensorInfoFileExporter._sensor = sensor;
            SensorInfoFileExporter sifw = new SensorInfoFileExporter();
            // PrintTxt gets no printer argument; this handler only checks that a printer name is
            // saved in the settings before calling it.
            sifw.PrintTxt();
        }
    }
}
