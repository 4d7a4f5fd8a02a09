using Landezo.DeviceCommunication;
using Landezo.Devices;
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Landezo.Windows
{
    public partial class DeviceListDialog
    {
        public DeviceListDialog()
        {
            // The baud radio buttons and list boxes must exist before the steps below read or set
            // them.
            InitializeComponent();
            Focus();
            SetPortNames();
            // If the saved rate matches none of the six buttons, all of them end up unchecked.
            BaudRate = Landezo.Properties.Settings.Default.BaudRate;
            // This is restored last, so the saved tab choice decides whether the dialog opens on
            // USB or COM.
            IsUsbSelected = Landezo.Properties.Settings.Default.IsUsbSelected;
        }

        /// <summary>
        /// Set the com-port-names in the list
        /// </summary>
        private void SetPortNames()
        {
            ComPortLb.Items.Clear();
            ComPortLb.Items.SortDescriptions.Clear();

            ComPortLb.Items.Add("COM77"); // test com-port
            foreach (var temp in SerialPort.GetPortNames())
            {
                // Only names whose last character is a digit are kept, and a name already in the
                // list is not added twice.
                if (temp.LastIndexOfAny(new []{'0','1','2','3','4','5','6','7','8','9'}) == temp.Length - 1)
                    if (!ComPortLb.Items.Contains(temp))
                        ComPortLb.Items.Add(temp);
            }
            // The empty property path sorts the strings themselves, in text order, so "COM10"
            // comes before "COM2".
            ComPortLb.Items.SortDescriptions.Add(new SortDescription("", ListSortDirection.Ascending));
            ComPort = Landezo.Properties.Settings.Default.ComPort;
            // If the saved port is not in the list, nothing is selected and ComPort stays as
            // loaded.
            ComPortLb.SelectedItem = ComPort;
        }

        public bool IsUsbSelected { get; set; }
        public Visibility ComPortVisibility { get { return App.IsProgalog ? Visibility.Visible : Visibility.Collapsed; } }
        public string UsbHeader { get { return Localization.Translate.Get("USB_HEADER_" + App.VendorMnem); } }
        public string ComPort { get; set; }

        /// <summary>
        /// Baudrate getter and setter
        /// </summary>
        public int BaudRate
        {
            get
            {
                // The value comes from the text of the first checked button, for example "19200"
                // gives 19200.
                foreach (var temp in new[] { B1, B2, B3, B4, B5, B6 })
                {
                    if (temp.IsChecked.Equals(true))
                        return int.Parse(temp.Content.ToString());
                }
                // -1 means no rate is checked, and it is passed on unchanged when a serial
                // connection is made.
                return -1;
            }
            set
            {
                foreach (var temp in new[] { B1, B2, B3, B4, B5, B6 })
                {
                    // The value is compared as text with each button's content, so only an exact
                    // match such as 9600 checks a button.
                    temp.IsChecked = value.ToString().Equals(temp.Content);
                }
            }
        }
    
        /// <summary>
        /// Disconnect the device
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DisconnectBt_Click(object sender, RoutedEventArgs e)
        {
			// This is set before the device changes, so the switch does not trigger a message.
			MainWindow.SuppressMessage = true;
            DeviceManager.Instance.CurrentDevice = DeviceManager.Instance.NullDevice;
            ReSelect();
        }

        /// <summary>
        /// Selected the current device when the Ok button is pressed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseBt_Click(object sender, RoutedEventArgs e)
        {
            // The OK button, a double click and Return all pass OK or this; the Close button only
            // closes.
            if (sender.Equals(OkBt) || sender.Equals(this))
            {
                if (IsUsbSelected)
                {
                    var selectedDevice = UsbDeviceList.SelectedItem as IMeasurementDevice;
                    if (selectedDevice != null)
                    {
						MainWindow.SuppressMessage = true;
                        DeviceManager.Instance.CurrentDevice = selectedDevice;
                    }
                }
                else
                {
                    var mt = new ModbusTransmitter(ComPort, BaudRate);
                    // The Modbus link belongs to a Protos/Stratos device: any other current device
                    // is replaced by one, which the device manager connects and reads.
                    if (!(DeviceManager.Instance.CurrentDevice is MatmosDevice))
                    {
                        MainWindow.SuppressMessage = true;
                        DeviceManager.Instance.CurrentDevice = new MatmosDevice { Communication = mt };
                    }
                    else
                    {
                        DeviceManager.Instance.CurrentDevice.Communication = mt;
                        mt.Connect();
                        DeviceManager.Instance.CurrentDevice.IsActive = true;
                    }
                }
                Landezo.Properties.Settings.Default.IsUsbSelected = IsUsbSelected;
                if (!Landezo.Properties.Settings.Default.IsUsbSelected)
                {
                    // Port and rate are stored only for a serial choice; a USB choice keeps the
                    // last serial settings.
                    Landezo.Properties.Settings.Default.ComPort = ComPort;
                    Landezo.Properties.Settings.Default.BaudRate = BaudRate;
                }
                // A save failure is ignored, so the dialog still closes.
                try
                {
                    Landezo.Properties.Settings.Default.Save();
                }
                catch (ConfigurationException)
                {
                }
            }
            Close();
        }
        
        /// <summary>
        /// Allow a the Ok button to be pressed when the device list is double clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            CloseBt_Click(this,null);
        }

        /// <summary>
        /// Allow the Close button to be pressed when the keyboard ESC key is pressed.<br/>
        /// Allow the Ok button to be pressed when the keyboard return key is pressed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                CloseBt_Click(this, null);
            }
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// Focus on the relevant controls after the selecion is changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Focus();
            UsbDeviceList.Focus();
        }

        /// <summary>
        /// Set the start focus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.BringIntoView();
            Focus();
            UsbDeviceList.Focus();
        }

        /// <summary>
        /// Repostion the window relative how the owner window when the dialog is made visible
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!e.NewValue.Equals(true)) return;

            if (Owner == null) return;

            // This centres the dialog on its owner. For example, with the owner at Left 100 and
            // Width 800, the dialog at Width 400 gets Left 100+400-200 = 300.
            Left = Owner.Left + Owner.Width / 2 - Width / 2;
            Top = Owner.Top + Owner.Height / 2 - Height / 2;
                        
            ReSelect();
        }

        /// <summary>
        /// Set the selected item based on the current device
        /// </summary>
        private void ReSelect()
        {
            // Clearing first makes the list select again even when the item is unchanged.
            UsbDeviceList.SelectedItem = null;
            if (DeviceManager.Instance.CurrentDevice != null && DeviceManager.Instance.HasConnection)
            {
                UsbDeviceList.SelectedItem = DeviceManager.Instance.CurrentDevice;
            }
            else
            {
                // Without a live connection, the list shows the last chosen device.
                UsbDeviceList.SelectedItem = DeviceManager.Instance.LastSelectedDevice;
            }

        }

    }
}
