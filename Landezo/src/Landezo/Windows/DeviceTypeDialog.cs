/*
 * Modal picker in which the user chooses a device type and then one of its historical versions,
 * reporting success only once a type is chosen. Choosing a type fills and enables the version
 * combo box, and a version selection then enables OK, so the controls unlock in that order.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;

using Landezo.Devices;
using Localization;

namespace Landezo.Windows
{
	// Window to select the type of device



	public partial class DeviceTypeDialog : Window
	{
		public DeviceTypeDialog(Window wnd)
		{
			Owner = wnd;

			// Set before InitializeComponent so bindings declared in the markup resolve against
			// this window's own properties.
			this.DataContext = this;

			InitializeComponent();

			// Runs after InitializeComponent because the setter touches ChooseLb; null shows the
			// choose prompt.
			SelectedDeviceType = null;

            // Fix for Landezo Modbus Master: focus is needed for the Esc-Key to work
            this.Focus();
		}


        private Landezo.Devices.DeviceType _SelectedDeviceType;
        public Landezo.Devices.DeviceType SelectedDeviceType
        {
        	get
        	{
                return _SelectedDeviceType;
        	}
        	set
        	{
                _SelectedDeviceType = value;
                ChooseLb.Visibility = (value == null ? Visibility.Visible : Visibility.Collapsed);
        	}
        }

        public KeyValuePair<string, string> SelectedVersion { get; set; }

        public ViewModel.MtObservableCollection<DeviceType> DeviceTypeList
        {
            get
            {
                // Builds a fresh DeviceTypeIndex on each read, so every access returns a new list.
                return new DeviceTypeIndex().DeviceTypeList;
            }
        }

		private void OkBt_Click(object sender, RoutedEventArgs e)
		{
			if (SelectedDeviceType == null)
				DialogResult = false;
			else
				DialogResult = true;

			Close();
		}

		private void CancelBt_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		private void ChooseLb_MouseDown(object sender, MouseButtonEventArgs e)
		{
			DeviceTypeSelectionBox.IsDropDownOpen = true;
		}

		private void DeviceTypeSelectionBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
            SelectedModelVersionCb.ItemsSource = SelectedDeviceType.HistoricalVersions;
            // Preselects the newest entry, the last one: with three versions, index 2 is chosen.
            SelectedModelVersionCb.SelectedIndex = SelectedDeviceType.HistoricalVersions.Count - 1;
            SelectedModelVersionCb.IsEnabled = true;
		}

        private void SelectedModelVersionCb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null)
                OkBt.IsEnabled = true;
            else
                OkBt.IsEnabled = false;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Return behaves like OK, which yields false while no type has been picked.
                OkBt_Click(this, null);
            }

            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
