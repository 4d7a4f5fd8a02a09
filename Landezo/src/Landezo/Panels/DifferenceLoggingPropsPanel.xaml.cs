/*
 * Starts and stops the shared PcLoggerModel logger after checking its Diff value. Before starting,
 * it stores the chosen measurement, sets a fixed one-second interval and selects mode 2.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Landezo.Controls;
using Landezo.Models;

namespace Landezo.Panels
{
	using Xceed.Wpf.Toolkit;
	/// <summary>
	/// Interaction logic for DifferenceLoggingPropsPanel.xaml
	/// </summary>
	public partial class DifferenceLoggingPropsPanel
	{
		public DifferenceLoggingPropsPanel()
            : base()
		{
			this.InitializeComponent();
		}

		private void StartBt_Click(object sender, RoutedEventArgs e)
		{
			// Diff must be a number other than zero. Both NaN and exactly 0 show the same range
			// error and leave the logger untouched.
			if (Double.IsNaN(PcLoggerModel.Instance.Diff))
			{
				MessageBox.Show(MainWindow.Wnd, Localization.Translate.Get("MSG_LOGGER_DIFF_RANGE"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
			}
			else if (PcLoggerModel.Instance.Diff == 0d)
			{
				MessageBox.Show(MainWindow.Wnd, Localization.Translate.Get("MSG_LOGGER_DIFF_RANGE"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
			}
			else
			{
				// The Tag of the selected ComboBoxItem holds the MeasValue the logger watches.
				PcLoggerModel.Instance.SelectedMeasType = ((ComboBoxItem)MeasTypeSelectionCb.SelectedItem).Tag as MeasValue;
				PcLoggerModel.Instance.IntervalSec = 1;

				PcLoggerModel.Instance.LoggerMode = 2;
				PcLoggerModel.Instance.Start();
			}
		}

		private void StopBt_Click(object sender, RoutedEventArgs e)
		{
			PcLoggerModel.Instance.Stop();
		}
	}
}
