/*
 * Drives FirmwareUpgradeModel from a window. Each new dialog calls Init on the shared model. A hex
 * file is loaded on the UI thread. StartUpdate then runs on a BackgroundWorker while a
 * DispatcherTimer calls RefreshStatus on the UI thread once a second. The timer runs only between
 * the start and the completion of that worker. Closing is refused while the model reports
 * IsUpdating; otherwise closing stops the timer and marks the model inactive.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Landezo.Models;
using Localization;
using Microsoft.Win32;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Landezo.Windows
{
    /// <summary>
    /// Front end of FirmwareUpgradeModel: load a hex image, flash it on a worker while the status is
    /// polled once a second, then finish.
    /// </summary>
    public partial class FirmwareUpgradeDialog : Window
    {
        private readonly DispatcherTimer _statusTimer;

        public FirmwareUpgradeDialog()
        {
            InitializeComponent();
            FirmwareUpgradeModel.Instance.Init();
            _statusTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal,
                (o, e) => FirmwareUpgradeModel.Instance.RefreshStatus(), Dispatcher);
            // The DispatcherTimer constructor that takes a handler starts the timer at once, so it
            // is stopped here until an update begins.
            _statusTimer.Stop();
        }

        public void CloseWindow()
        {
            Close();
        }

        private void LoadBt_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Firmware (*.hex)|*.hex", RestoreDirectory = true };
            if (dialog.ShowDialog() != true)
                return;
            try
            {
                FirmwareUpgradeModel.Instance.LoadImageFile(dialog.FileName);
            }
            catch (FirmwareUpgradeException ex)
            {
                // Only a FirmwareUpgradeException is caught, and its KbusFlasherCode is shown. Any
                // other exception from LoadImageFile is not caught here.
                MessageBox.Show(this, ex.KbusFlasherCode.ToString(), Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void StartBt_Click(object sender, RoutedEventArgs e)
        {
            var model = FirmwareUpgradeModel.Instance;
            var worker = new BackgroundWorker();
            worker.DoWork += (o, ea) => model.StartUpdate();
            // RunWorkerCompleted runs on the thread that started the worker, which here is the UI
            // thread, so it may touch the timer and show a message box.
            worker.RunWorkerCompleted += (o, ea) =>
            {
                _statusTimer.Stop();
                // Finish is called after a failure, or when StartUpdate returned with IsUpdating
                // still set; otherwise it is skipped.
                if (ea.Error != null || model.IsUpdating)
                    model.Finish();
                var ex = ea.Error as FirmwareUpgradeException;
                // A FirmwareUpgradeException shows its flasher code; any other error shows its
                // message.
                if (ea.Error != null)
                    MessageBox.Show(this, ex != null ? ex.KbusFlasherCode.ToString() : ea.Error.Message, Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            };
            // The timer starts before the worker, so status polling begins one second after Start.
            _statusTimer.Start();
            worker.RunWorkerAsync();
        }

        private void CloseBt_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The device is being flashed; closing would lose the progress display only.
            if (FirmwareUpgradeModel.Instance.IsUpdating)
            {
                e.Cancel = true;
                return;
            }
            _statusTimer.Stop();
            // Reached only when no update is running.
            FirmwareUpgradeModel.Instance.IsActive = false;
        }
    }
}
