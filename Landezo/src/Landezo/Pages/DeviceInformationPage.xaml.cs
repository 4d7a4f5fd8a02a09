/*
 * Device information page that opens modeless dialogs owned by the main window. Its constructor
 * makes WPF synchronize device message lists when they are bound. The firmware button warns first
 * when a 907 device has logged data.
 */
using System.Windows;
using System.Windows.Controls;
using Landezo.Models;
using Landezo.Windows;
using Xceed.Wpf.Toolkit;


namespace Landezo.Pages
{
    /// <summary>
    /// DeviceInformationPage.xaml 的 UI 邏輯
    /// </summary>
    public partial class DeviceInformationPage : UserControl
    {
        /// <summary>
        /// Holds the most recently opened firmware dialog; each click replaces it with a new one.
        /// </summary>
        public FirmwareUpgradeDialog FirmwareUpgradeDialog { get; private set; }

        public DeviceInformationPage()
        {
            InitializeComponent();
            // The device's update thread replaces and fills the message list the grid shows; WPF
            // refuses such changes from another thread unless the list is synchronized.
            System.Windows.Data.BindingOperations.CollectionRegistering += (o, e) =>
            {
                // Only device message lists are synchronized, and each list serves as its own lock
                // object.
                if (e.Collection is Devices.DeviceMessageList)
                    System.Windows.Data.BindingOperations.EnableCollectionSynchronization(e.Collection, e.Collection);
            };
        }

        private void MemoData_Click(object sender, RoutedEventArgs e)
        {
            MemoLogDialog dialog = new MemoLogDialog { Owner = MainWindow.Wnd, Icon = MainWindow.Wnd.Icon };
            dialog.Show();
        }


        private void FwUpdateBt_Click(object sender, RoutedEventArgs e)
        {
            // The warning offers only OK, so the firmware dialog opens afterwards in every case.
            if (DeviceModel.Instance.Is907 && DeviceModel.Instance.DeviceLoggerSpaceUsed > 0)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(Localization.Translate.Get("MSG_WARNING_BEFORE_FW_UPDATE"), Localization.Translate.Get("HINT"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            FirmwareUpgradeDialog = new FirmwareUpgradeDialog { Owner = MainWindow.Wnd, Icon = MainWindow.Wnd.Icon };
            FirmwareUpgradeDialog.Show();
        }
    }
}
