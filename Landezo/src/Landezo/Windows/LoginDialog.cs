/*
 * Collects login data for the current device in one of two modes chosen by DeviceModel.Instance
 * flags. For a 907 device, a user name and PIN are checked by the device; for a 904 device,
 * separate configuration and logging PINs are compared with values held in
 * DeviceModel.Instance.Configuration. A successful check marks DeviceModel.Instance as logged in
 * and closes with DialogResult true, while a failed one shows a translated error and keeps the
 * dialog open. Return in a text field acts like OK.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Landezo.Devices;
using Landezo.Models;
using Landezo.Configuration;

namespace Landezo.Windows
{
	/// <summary>
	/// Dialog zum Einloggen.
	/// </summary>
	public partial class LoginDialog : Window
	{
		public LoginDialog()
		{
			InitializeComponent();

            // Prefills the current user while logged in; otherwise it uses the last name saved
            // after a successful 907 login.
            if (DeviceModel.Instance.IsLoggedIn)
                UserNameTf.Text = DeviceModel.Instance.CurrentUser;
            else
                UserNameTf.Text = Landezo.Properties.Settings.Default.LastLogin;
			
			Pin = 0;
			ConfigPin = 0;
			LoggerPin = 0;

            if (DeviceModel.Instance.Is907)
            {
                UserNameTf.SelectAll();
                UserNameTf.Focus();
            }

            // Rows for PINs the device does not secure are collapsed to zero height.
            if (DeviceModel.Instance.Is904)
            {
                if(!DeviceModel.Instance.IsSecureConf)
                    this.RowConf.Height = new GridLength(0);
                if (!DeviceModel.Instance.IsSecureLog)
                    this.RowLog.Height = new GridLength(0);

                // When a right is already held, its stored PIN is prefilled and its box checked;
                // if both rights are held, the logging field receives focus last.
                if (DeviceModel.Instance.AccessRightConf)
                {
                    ConfigPin = (ushort)DeviceModel.Instance.Configuration["PinConfiguration"].Value;
                    ConfigPinCb.IsChecked = true;
                    ConfigPinTf.Focus();
                    ConfigPinTf.SelectAll();
                }
                if (DeviceModel.Instance.AccessRightLog)
                {
                    LoggerPin = (ushort)DeviceModel.Instance.Configuration["PinLogging"].Value;
                    LoggerPinCb.IsChecked = true;
                    LoggerPinTf.Focus();
                    LoggerPinTf.SelectAll();
                }
            }

            this.Focus();
		}

		/// <summary>
		/// Entered PINs: Pin goes to the device check in on907, while ConfigPin and LoggerPin are
		/// compared in on904.
		/// </summary>
		public ushort Pin { get; set; }
		public ushort ConfigPin { get; set; }
		public ushort LoggerPin { get; set; }

		private void CloseBt_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

        private void on904()
        {
            // configuration.
            ushort configPin = (ushort)DeviceModel.Instance.Configuration["PinConfiguration"].Value;
            ushort loggerPin = (ushort)DeviceModel.Instance.Configuration["PinLogging"].Value;

                // Both rights are revoked first and regranted only for a checked box whose PIN
                // matches. They stay as computed even when an error keeps the dialog open, so a
                // correct PIN alongside a wrong one still grants its right.
                DeviceModel.Instance.AccessRightConf = false;
                DeviceModel.Instance.AccessRightLog = false;

                if (ConfigPinCb.IsChecked == true && configPin == ConfigPin)
                {
                    DeviceModel.Instance.AccessRightConf = true;
                }

                if (LoggerPinCb.IsChecked == true && loggerPin == LoggerPin)
                {
                    DeviceModel.Instance.AccessRightLog = true;
                }

                if (ConfigPinCb.IsChecked == true && LoggerPinCb.IsChecked == true &&
                    configPin != ConfigPin && loggerPin != LoggerPin)
                {
                    Xceed.Wpf.Toolkit.MessageBox.Show(Localization.Translate.Get("MSG_BOTH_PINS_WRONG"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    if (ConfigPinCb.IsChecked == true && configPin != ConfigPin)
                    {
                        Xceed.Wpf.Toolkit.MessageBox.Show(Localization.Translate.Get("MSG_CONFIG_PIN_WRONG"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        if (LoggerPinCb.IsChecked == true && loggerPin != LoggerPin)
                        {
                            Xceed.Wpf.Toolkit.MessageBox.Show(Localization.Translate.Get("MSG_LOGGER_PIN_WRONG"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            // Reached when no checked PIN is wrong, including when neither box is
                            // checked, in which case the login succeeds with both rights false.
                            DeviceModel.Instance.IsLoggedIn = true;
                            (Landezo.Devices.DeviceManager.Instance.CurrentDevice as PortavoMeasurementDevice).RefreshConfigurationEnable();
                            DialogResult = true;
                            Close();
                        }
                    }
                }
            
        }

        private void on907()
        {
            var user = this.UserNameTf.Text;
            var pin = this.Pin;

            var device = DeviceManager.Instance.CurrentDevice as PortavoMeasurementDevice;
            // Without a PortavoMeasurementDevice, the dialog closes as successful without checking
            // anything.
            if (device == null) { DialogResult = true; Close(); return; }

            if (device.CheckLogin(user, pin, false))
            {
                DeviceModel.Instance.CurrentUser = user;

                DeviceModel.Instance.IsLoggedIn = true;
                // Only a successful login is remembered here, saved for the next prefill.
                Landezo.Properties.Settings.Default.LastLogin = user;
                Landezo.Properties.Settings.Default.Save();

                DialogResult = true;
                Close();
            }
            else
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(Localization.Translate.Get("MSG_LOGIN_FAILED"), Localization.Translate.Get("ERROR"), MessageBoxButton.OK, MessageBoxImage.Error);

                // After a failure, the PIN field is selected for retyping.
                PinTf.SelectAll();
                PinTf.Focus();
            }
        }

		private void OkBt_Click(object sender, RoutedEventArgs e)
		{
            // if we cant get the parameters, abort login attemt
            if (DeviceModel.Instance.Configuration == null)
                return;

            // The two checks are independent, so the device flags alone decide which handler runs.
            if (DeviceModel.Instance.Is907)
            {
                on907();
            }
            
            if (DeviceModel.Instance.Is904)
            {
                on904();
            }
		}

        private void Tf_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                OkBt_Click(sender, e); // e is not right here, but we don't care
        }
	}
}
