/*
 * Works only when the current device is a PortavoMeasurementDevice; otherwise each button returns
 * and does nothing. Reading runs on the BusyIndicator worker and fills an array sized from
 * DeviceModel, and only the filled entries are then shown. Stopping relies on a static flag of
 * PortavoMeasurementDevice, which both Stop and Close set. Delete all asks first and then runs on
 * the UI thread.
 */
using System.Linq;
using System.Windows;
using Landezo.Devices;
using Landezo.Models;
using Localization;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Landezo.Windows
{
    /// <summary>
    /// Reads the memo log of the current Portavo device into a list, with stop and delete all.
    /// </summary>
    public partial class MemoLogDialog : Window
    {
        public MemoLogDialog()
        {
            InitializeComponent();
        }

        private void ReadBt_Click(object sender, RoutedEventArgs e)
        {
            var device = DeviceManager.Instance.CurrentDevice as PortavoMeasurementDevice;
            if (device == null)
                return;
            // MemoLogReadData fills one slot per used entry; a stopped read leaves the rest null.
            var entries = new object[DeviceModel.Instance.MemoLogSpaceUsed];
            BusyIndicator.Worker += (o, ea) => device.MemoLogReadData(entries);
            // OfType skips null slots and anything that is not a MemoLogEntry, so a stopped read
            // lists only the entries that were filled.
            BusyIndicator.Completed += (o, ea) => MemoLogList.ItemsSource = entries.OfType<MemoLogEntry>().ToList();
            BusyIndicator.ExceptionThrown += (o, ea) => MessageBox.Show(ea.Error.Message, Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            BusyIndicator.Run();
        }

        private void StopBt_Click(object sender, RoutedEventArgs e)
        {
            // The flag is static, so it applies to PortavoMeasurementDevice as a type rather than
            // to one device.
            PortavoMeasurementDevice.StopMemoLogReading = true;
        }

        private void DeleteAllBt_Click(object sender, RoutedEventArgs e)
        {
            var device = DeviceManager.Instance.CurrentDevice as PortavoMeasurementDevice;
            if (device == null)
                return;
            if (MessageBox.Show("Delete all memo log entries?", Translate.Get("CONFIRMATION"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // This runs directly on the UI thread, not through BusyIndicator, and the list is
            // emptied only after the device call returns.
            device.MemoLogDeleteAll();
            MemoLogList.ItemsSource = null;
        }

        private void CloseBt_Click(object sender, RoutedEventArgs e)
        {
            // Sets the stop flag before closing, so a read still running is asked to stop.
            PortavoMeasurementDevice.StopMemoLogReading = true;
            Close();
        }
    }
}
