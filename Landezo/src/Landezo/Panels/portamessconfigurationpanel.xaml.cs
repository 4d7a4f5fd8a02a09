using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Landezo.Models;
using Landezo.DeviceCommunication;
using Landezo.Devices;
using Localization;

namespace Landezo.Panels
{
    /// <summary>
    /// Interaction logic for PortamessConfigurationPanel.xaml
    /// </summary>
    public partial class PortamessConfigurationPanel : UserControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(PortamessConfigurationPanel), new FrameworkPropertyMetadata(false, OnIsBusyChanged));

        private DispatcherTimer _displayTimeUpdate;

        private bool _isBusy;

        /// <summary>
        /// Initializes a new instance of the <see cref="PortamessConfigurationPanel" /> class.
        /// </summary>
        public PortamessConfigurationPanel()
        {
            this.InitializeComponent();
        }

        public bool IsBusy
        {
            get { return this._isBusy; }
            // Writing here updates only the field, not IsBusyProperty, so values set from code are
            // not seen by bindings or by OnIsBusyChanged.
            set { this._isBusy = value; }
        }

        /// <summary>
        /// Called when [is busy changed].
        /// </summary>
        /// <param name="o">The o.</param>
        /// <param name="e">The <see cref="System.Windows.DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        private static void OnIsBusyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var panel = o as PortamessConfigurationPanel;
            if (panel == null)
            {
                return;
            }

            // Only a boxed true counts as busy; any other new value, including null, clears the
            // flag. This callback is what keeps the plain field in step with the dependency
            // property.
            panel.IsBusy = e.NewValue.Equals(true);
        }

        #region Time display

        /// <summary>
        /// Called when [is visible changed].
        /// Starts and stops DisplayTime update timer.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private void TextBlock_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The timer is created lazily on the first visibility change and then reused, so
            // repeated show and hide never stacks extra timers.
            if (this._displayTimeUpdate == null)
            {
                // The tick runs on this control's dispatcher, so it can write UsePcTimeTxt
                // directly. The first tick comes one second after Start, so the text stays
                // unchanged until then.
                this._displayTimeUpdate = new DispatcherTimer(
                    new TimeSpan(0, 0, 1),
                    DispatcherPriority.Normal,
                    delegate(Object o, EventArgs a) { this.UsePcTimeTxt.Text = DateTime.Now.ToString("G"); },
                    this.Dispatcher);
            }

            if (e.NewValue.Equals(true))
            {
                // The clock ticks only while the text block is visible; hiding it, for example by
                // collapsing ExpanderGeneral, stops the updates.
                this._displayTimeUpdate.Start();
            }
            else
            {
                this._displayTimeUpdate.Stop();
            }
        }

        /// <summary>
        /// Called when [set current time to device).
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs" /> instance containing the event data.</param>
        private void SetPcTimeBt_Click(object sender, RoutedEventArgs e)
        {
            // Set time to local model instance.
            DeviceModel.Instance.Configuration["DateTime"].Value = DateTime.Now;

            // Update time to device.
            try
            {
                // The device gets a second DateTime.Now reading, which may differ slightly from
                // the value stored in the model above.
                DeviceManager.Instance.CurrentDevice.SetDeviceTime(DateTime.Now);
                // The confirmation is shown only if SetDeviceTime returns without throwing.
                Xceed.Wpf.Toolkit.MessageBox.Show(Translate.Get("MSG_TIME_SET_SUCCESSFUL"), Translate.Get("INFO"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (CommandException ex)
            {
                // A CommandException is only traced, with no message to the user, and the model
                // keeps the new time. Other exception types are not caught here.
                Trace.TraceError(ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Toggle ShowGeneral Visibility.
        /// </summary>
        public bool ShowGeneral
        {
            set
            {
                // ShowGeneral to ShowLogging are write-only; false collapses the section, so it takes no
                // layout space.
                if (value.Equals(true))
                    this.ExpanderGeneral.Visibility = Visibility.Visible;
                else
                    this.ExpanderGeneral.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Toggle ShowMeasurement Visibility.
        /// </summary>
        public bool ShowMeasurement
        {
            set
            {
                if (value.Equals(true))
                    this.ExpanderMeasurement.Visibility = Visibility.Visible;
                else
                    this.ExpanderMeasurement.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Toggle ShowLogging Visibility.
        /// </summary>
        public bool ShowLogging
        {
            set
            {
                if (value.Equals(true))
                    this.ExpanderLogging.Visibility = Visibility.Visible;
                else
                    this.ExpanderLogging.Visibility = Visibility.Collapsed;
            }
        }
    }
}
