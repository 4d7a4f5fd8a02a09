/*
 * Lets the user pick log entries, a measurement type and a date range, writing the type and dates
 * straight into the shared DeviceLoggerModel instance. Static fields keep the last confirmed type
 * and dates so the next dialog instance restores them. OK or Return stores them and returns true,
 * while Escape closes with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static System.Diagnostics.Debug;
using System.Threading;
using Landezo.Utils;

namespace Landezo.Windows
{
	public partial class LogFilterDialog : Window
	{
		/// <summary>
		/// Zero means nothing has been confirmed yet, and the constructor then uses ushort.MaxValue
		/// (65535) as the type.
		/// </summary>
		private static int _previousLoggerType;
		private static DateTime _previousStartDate;
        private static DateTime _previousEndDate;

        public LogFilterDialog()
		{
			InitializeComponent();
			LoggerTagList.Focus();
			LoggerTagList.SelectedIndex = 0;
			Models.DeviceLoggerModel.Instance.LoggerMeasType = _previousLoggerType != 0 ? _previousLoggerType : ushort.MaxValue;
            // DateTime.MinValue marks an unset field, so the first opening defaults to the past 24
            // hours ending now.
            Models.DeviceLoggerModel.Instance.LoggerStartDateTime = _previousStartDate.Equals(DateTime.MinValue) ? DateTime.Now - TimeSpan.FromDays(1) : _previousStartDate;
            Models.DeviceLoggerModel.Instance.LoggerEndDateTime = _previousEndDate.Equals(DateTime.MinValue) ? DateTime.Now : _previousEndDate;
            // Checks the radio button whose Tag text equals the current type, for example Tag
            // "65535" on first open; checking it raises RadioButton_Checked, which writes the same
            // value back.
            foreach (object c in MeasTypeBox.Children)
            {
                var el = c as RadioButton;
                if (el == null)
                    continue;
                if (el.Tag == null)
                    continue;
                
                if (el.Tag.ToString().Equals(Models.DeviceLoggerModel.Instance.LoggerMeasType.ToString()))
                {
                    el.IsChecked = true;
                }
            }
        }

        private void CloseBt_Click(object sender, RoutedEventArgs e)
        {
            // Only OK or a call from Window_KeyDown (sender is this) saves the values; any other
            // sender just closes without setting DialogResult.
            if(sender.Equals(OkBt) || sender.Equals(this))
            {
                // Заполнение глобальных значений для последующего заполнения при вызове
                _previousLoggerType = Models.DeviceLoggerModel.Instance.LoggerMeasType;
                _previousStartDate = Models.DeviceLoggerModel.Instance.LoggerStartDateTime;
                _previousEndDate = Models.DeviceLoggerModel.Instance.LoggerEndDateTime;
                DialogResult = true;
            }
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Passes the window itself as sender so that CloseBt_Click treats Return like OK.
                CloseBt_Click(this, null);
            }
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        }

		public IndexList Selected
		{
			get
			{
				var list = new IndexList(100);
				// Selections that are not IndexEntry are skipped, so an empty or foreign selection
				// yields an empty list.
				foreach (var selectedItem in LoggerTagList.SelectedItems)
				{
					var index = selectedItem as IndexEntry;
					if (index == null)
						continue;
					list.Add(index);
				}
				return list;
			}
		}

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb == null)
                return;
            if (rb.Tag == null)
                return;
            // int.Parse throws if a Tag is not numeric text.
            int value = int.Parse(rb.Tag.ToString());
            Models.DeviceLoggerModel.Instance.LoggerMeasType = value;
        }

        private void DateTimeUpDown_Loaded(object sender, RoutedEventArgs e)
        {
            var dtUpDown = sender as Xceed.Wpf.Toolkit.DateTimeUpDown;
            if (dtUpDown == null)
                return;
            dtUpDown.CultureInfo = Thread.CurrentThread.CurrentUICulture;
            DateTime? val = dtUpDown.Value;
            // Clearing and then restoring the value forces a value change, so the text is shown
            // again under the culture set above.
            dtUpDown.Value = null;
            dtUpDown.Value = val;
        }
    }
}
