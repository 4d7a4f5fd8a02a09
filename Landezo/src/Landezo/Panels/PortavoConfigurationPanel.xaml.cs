/*
 * Code-behind for a device configuration panel. It runs a one-second clock display while its text
 * is visible, writes either the PC time or the configured time to the current device, filters
 * non-ASCII typing and resets conductivity ranges when the user picks another base unit. Values
 * are read and written by key in DeviceModel.Instance.Configuration, and commands go through
 * DeviceManager.Instance.CurrentDevice. Command failures are only traced, so a dialog appears only
 * on success.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Landezo.BindingConverter;
using Landezo.Devices;
using Landezo.Models;
using Landezo.Pages;
using Xceed.Wpf.Toolkit;
using DateTime = System.DateTime;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace Landezo.Panels
{
    /// <summary>
    /// Interaction logic for PortavoConfigurationPanel.xaml
    /// </summary>
    public partial class PortavoConfigurationPanel
    {
        public PortavoConfigurationPanel()
        {
            this.InitializeComponent();
        }

        #region Dependency Properties
        /// <summary>
        /// The change callback copies each new value into the separate auto-property IsBusy, so
        /// setting that auto-property does not change this dependency property.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register("IsBusy", typeof(bool), typeof(PortavoConfigurationPanel),
                                        new FrameworkPropertyMetadata(false, new PropertyChangedCallback(OnIsBusyChanged)));
        #endregion

        /// <summary>
        /// A single static converter instance formats the clock text.
        /// </summary>
        private static readonly LocalizationConverter LocalizationConverter = new LocalizationConverter();

        public string CalCalimaticString
        {
            get
            {
                return App.IsOem ? Localization.Translate.Get("CAL_AUTOMATIC", "Content") : Localization.Translate.Get("CAL_CALIMATIC", "Content");
            }
        }

        public bool IsBusy
        {
            get;
            set;

        }

        private DispatcherTimer _displayTimeUpdate;

        private static void OnIsBusyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            PortavoConfigurationPanel appWindow = (PortavoConfigurationPanel)o;
            if (appWindow != null)
                appWindow.IsBusy = e.NewValue.Equals(true);
        }


        private void TextBlock_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The timer is created once, on the first visibility change, and then reused. Each
            // one-second tick writes DateTime.Now, formatted by the converter, into UsePcTimeTxt.
            if (this._displayTimeUpdate == null)
            {
                this._displayTimeUpdate = new System.Windows.Threading.DispatcherTimer(
                    new TimeSpan(0, 0, 1),
                    DispatcherPriority.Normal,
                    (a, b) =>
                    {
                        this.UsePcTimeTxt.Text = (string)LocalizationConverter.Convert(DateTime.Now, typeof(string), null, null);
                    },
                    this.Dispatcher);
            }

            // Becoming visible starts the timer and becoming hidden stops it, so ticks happen only
            // while the clock is shown.
            if (e.NewValue.Equals(true))
            {
                this._displayTimeUpdate.Start();
            }
            else
            {
                this._displayTimeUpdate.Stop();
            }
        }

        private void SetPcTimeBt_Click(object sender, RoutedEventArgs e)
        {
            // The configuration copy is updated before the device call, so it keeps the new time
            // even when SetDeviceTime throws. DateTime.Now is read twice, so the two values can
            // differ slightly.
            DeviceModel.Instance.Configuration["DateTime"].Value = DateTime.Now;
            try
            {
                DeviceManager.Instance.CurrentDevice.SetDeviceTime(DateTime.Now);
                MessageBox.Show(Localization.Translate.Get("MSG_TIME_SET_SUCCESSFUL"), Localization.Translate.Get("INFO"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (DeviceCommunication.CommandException ex)
            {
                Trace.TraceError(ex.Message);
            }
        }

        private void SetTimeBt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sends the time held in the configuration rather than the PC clock. A value that
                // is not a DateTime ends in the InvalidCastException branch.
                DateTime dt = (DateTime)DeviceModel.Instance.Configuration["DateTime"].Value;
                DeviceManager.Instance.CurrentDevice.SetDeviceTime(dt);
                MessageBox.Show(Localization.Translate.Get("MSG_TIME_SET_SUCCESSFUL"), Localization.Translate.Get("INFO"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (InvalidCastException ex)
            {
                Trace.TraceError(ex.Message);
            }
            catch (DeviceCommunication.CommandException ex)
            {
                Trace.TraceError(ex.Message);
            }
        }

        private void AnnotationsBt_Click(object sender, RoutedEventArgs e)
        {
            // The annotation and tag buttons share one ModifyList call on the page singleton and
            // differ only in the key they pass.
            DeviceConfigurationPage.Instance.ModifyList("LoggerAnnotation");
        }

        private void TagsBt_Click(object sender, RoutedEventArgs e)
        {
            DeviceConfigurationPage.Instance.ModifyList("LoggerTag");
        }

        private void PreventNonAscii_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Marking the event handled stops the text from being entered. For example, 'é' (233)
            // is rejected, while 'z' (122) and every other code up to 127 pass.
            int c = Convert.ToChar(e.TextComposition.Text);
            if (127 < c)
                e.Handled = true;
        }

        private void BaseUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cb = sender as ComboBox;

            //Ranges should be reset when selecting other base units
            // The box is bound to CondUnit, so a read of the device or a file selects too: only the user's choice,
            // which the binding stores, resets them.
            var source = DeviceModel.Instance.Configuration?["CondUnit"].PropertyChangedSource;
            // If Configuration is null, the null-conditional makes source null and the reset is
            // skipped.
            if (source == "InvokeMethod" || source == "_InvokeMethodFast")
            {
                // First and Second each have CondUnitRange set to 0, but only when they are not
                // null.
                if (DeviceModel.Instance.Configuration.First != null)
                    DeviceModel.Instance.Configuration.First["CondUnitRange"].Value = 0;
                if (DeviceModel.Instance.Configuration.Second != null)
                    DeviceModel.Instance.Configuration.Second["CondUnitRange"].Value = 0;
            }

            // IsConductanceCm is set on every selection change, whatever its source. Index 0 gives
            // true and any other index gives false.
            if (cb != null) 
                DeviceModel.Instance.IsConductanceCm = (cb.SelectedIndex == 0) ? true : false;
        }

    }
}
