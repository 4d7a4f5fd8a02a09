/*
 * Validates the shared PcLoggerModel's threshold pair, then starts the logger in mode 1 for the
 * measurement chosen in MeasTypeSelectionCb, or stops it.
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
    /// Interaction logic for ThresholdLoggingPropsPanel.xaml
    /// </summary>
    public partial class ThresholdLoggingPropsPanel
    {
        public ThresholdLoggingPropsPanel()
            : base()
        {
            this.InitializeComponent();
        }

        private void StartBt_Click(object sender, RoutedEventArgs e)
        {
            // The bounds count as missing only when both are NaN. With just one NaN, the
            // comparison below is false, so Max NaN with Min 5 reaches Start with a single bound.
            if (Double.IsNaN(PcLoggerModel.Instance.MaxThreshold) && Double.IsNaN(PcLoggerModel.Instance.MinThreshold))
            {
                MessageBox.Show(MainWindow.Wnd, Localization.Translate.Get("MSG_LOGGER_THRESHOLD_MISSING"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (PcLoggerModel.Instance.MaxThreshold <= PcLoggerModel.Instance.MinThreshold)
            {
                MessageBox.Show(MainWindow.Wnd, Localization.Translate.Get("MSG_LOGGER_THRESHOLD_MIN_MAX_MISMATCH"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // As in the difference panel, the Tag of the selected ComboBoxItem is the watched MeasValue.
                PcLoggerModel.Instance.SelectedMeasType = ((ComboBoxItem)MeasTypeSelectionCb.SelectedItem).Tag as MeasValue;
                // Unlike the difference panel, this panel leaves IntervalSec as it was.
                PcLoggerModel.Instance.LoggerMode = 1;
                PcLoggerModel.Instance.Start();
            }
        }

        private void StopBt_Click(object sender, RoutedEventArgs e)
        {
            PcLoggerModel.Instance.Stop();
        }
    }
}
