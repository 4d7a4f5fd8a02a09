/*
 * Validates the shared PcLoggerModel's IntervalSec, then starts the logger in mode 0 or stops it.
 * Unlike the difference and threshold panels, it sets no measurement type.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Landezo.Controls;
using Landezo.Models;
using Xceed.Wpf.Toolkit;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Landezo.Panels
{
    /// <summary>
    /// Interaction logic for IntervalLoggingPropsPanel.xaml
    /// </summary>
    public partial class IntervalLoggingPropsPanel
    {
        public IntervalLoggingPropsPanel()
            : base()
        {
            this.InitializeComponent();
        }

        #region private Methods

        private void StartBt_Click(object sender, RoutedEventArgs e)
        {
            // IntervalSec must be a number from 1 to 3600 inclusive. NaN, 0.5 and 3601 show the
            // range error, while 1 and 3600 reach Start.
            if (Double.IsNaN(PcLoggerModel.Instance.IntervalSec))
            {
                MessageBox.Show(MainWindow.Wnd, Localization.Translate.Get("MSG_LOGGER_INTERVAL_RANGE"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (PcLoggerModel.Instance.IntervalSec < 1 || PcLoggerModel.Instance.IntervalSec > 3600)
            {
                MessageBox.Show(MainWindow.Wnd, Localization.Translate.Get("MSG_LOGGER_INTERVAL_RANGE"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                PcLoggerModel.Instance.LoggerMode = 0;
                PcLoggerModel.Instance.Start();
            }
        }

        private void StopBt_Click(object sender, RoutedEventArgs e)
        {
            // Stop is called on the same PcLoggerModel.Instance that the other logging panels
            // start.
            PcLoggerModel.Instance.Stop();
        }

        #endregion
    }
}
