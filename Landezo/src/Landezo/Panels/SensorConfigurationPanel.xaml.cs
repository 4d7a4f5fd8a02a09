/*
 * Code-behind for a WPF panel that edits sensor settings stored in
 * DeviceModel.Instance.Configuration or in the panel's DataContext. Choosing a pH buffer set fills
 * the matching nominal combo box with the numeric child values of the selected XML element. When
 * that element's Value attribute is "99", the list also gets the first entry of each user buffer.
 * Opening a nominal drop-down rebuilds its list first, and the user buffer table is edited in a
 * modal BufferEditor. Other handlers block non-ASCII typing, copy a live sensor property into a
 * text box after confirmation, and keep OxyMeasType consistent with the measuring medium.
 */
using Localization;
using Landezo.Configuration;
using Landezo.Models;
using Landezo.Utils;
using Landezo.Windows;
using System;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Research.DynamicDataDisplay.Navigation;

namespace Landezo.Panels
{
    public partial class SensorConfigurationPanel
    {
        public SensorConfigurationPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the editor on the current PhUserBufferSet table and writes the edited table back
        /// when the dialog returns true or null; a false result leaves the configuration unchanged.
        /// </summary>
        private void BufferSetBt_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationItemList configuration = DeviceModel.Instance.Configuration;
            if (((Button)sender).Name == "BufferSetBt")
            {
                BufferEditor bufferEditor = new BufferEditor
                                            {
                                                Owner = MainWindow.Wnd,
                                                Icon = MainWindow.Wnd.Icon,
                                                BufferSetTable = (double[][]) configuration["PhUserBufferSet"].Value
                                            };
                bool? result = bufferEditor.ShowDialog();
                if (result == null || (bool) result)
                {
                    configuration["PhUserBufferSet"].Value = bufferEditor.BufferSetTable;
                }
            }
        }


        /// <summary>
        /// Builds a new list on every call, so values from the previously selected buffer set never
        /// linger in the nominal box.
        /// </summary>
        private void BufferSetChanged(object sender, SelectionChangedEventArgs e)
        {
            ConfigurationItemList configuration = DeviceModel.Instance.Configuration;

            var combobox = (ComboBox) sender;
            var xmlElement = (XmlElement)combobox.SelectedItem;
            ObjectCollection oc = new ObjectCollection();
            if (xmlElement != null)
            {
                foreach (var item in xmlElement.ChildNodes)
                {
                    float value;
                    // Parsing with the en-US culture makes "." the decimal separator whatever the
                    // UI culture is; child nodes whose text does not parse are skipped silently.
                    if (float.TryParse(((XmlNode) item).InnerText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.GetCultureInfoByIetfLanguageTag("en-US"), out value))
                    {
                        oc.Add(value);
                    }
                }
            }

            // Add user buffers but account for if no buffers were set.
            if (xmlElement != null && xmlElement.GetAttribute("Value").Equals("99"))
            {
                // Only the first value of each of the rows 0 to 4 is offered, and null or empty
                // rows are skipped; for example, rows {7.0, …}, empty and {4.01, …} add 7.0 and
                // 4.01.
                double[][] userbuffers = configuration["PhUserBufferSet"].Value as double[][];
                if (userbuffers != null)
                {
                    for(int i = 0; i < 5; ++i)
                    {
                        if (userbuffers[i] != null && userbuffers[i].Length != 0)
                        {
                            oc.Add((float)userbuffers[i][0]);
                        }
                    }

                }
            }

            // The buffer-set combo's name picks which nominal combo receives the list; for any
            // other name the list is built but assigned nowhere.
            switch (combobox.Name)
            {
                case "PhSopBufferSet0":
                    PhSopBufferSet0_Nominal.ItemsSource = oc;
                    break;
                case "PhSopBufferSet1":
                    PhSopBufferSet1_Nominal.ItemsSource = oc;
                    break;
                case "PhSopBufferSet2":
                    PhSopBufferSet2_Nominal.ItemsSource = oc;
                    break;
                case "PhSopBufferSet3":
                    PhSopBufferSet3_Nominal.ItemsSource = oc;
                    break;
            }

            // When e is null, as in calls from ComboBox_DropDownOpened, the modified flag is left
            // alone, so rebuilding a list on drop-down does not mark the configuration dirty.
            ComboBoxSetConfigurationModified(sender, e);
        }


        private void ComboBoxSetConfigurationModified(object sender, SelectionChangedEventArgs e)
        {
            DeviceModel deviceModel = DeviceModel.Instance;
            if (e == null) return;
            // Only a selection that replaced an earlier item counts as a user change; the first
            // selection made when the panel loads has no RemovedItems and does not set the flag.
            if (deviceModel != null && e.RemovedItems.Count > 0)
            {
                deviceModel.IsConfigurationModified = true;
            }
        }

        private void ComboBox_DropDownOpened(object sender, EventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox == null) return;

            // We control the population of the nominals in this function
            // by calling BufferSetChanged for the appropriate Nominal's
            // component box.
            switch(comboBox.Name)
            {
                case "PhSopBufferSet0_Nominal":
                    BufferSetChanged(PhSopBufferSet0, null);
                    break;
                case "PhSopBufferSet1_Nominal":
                    BufferSetChanged(PhSopBufferSet1, null);
                    break;
                case "PhSopBufferSet2_Nominal":
                    BufferSetChanged(PhSopBufferSet2, null);
                    break;
                case "PhSopBufferSet3_Nominal":
                    BufferSetChanged(PhSopBufferSet3, null);
                    break;
                default:
                    break;
            }
        }


        private void PreventNonAscii_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each UTF-16 code unit of the composed text is checked, and any code above 127 marks
            // the event handled, which rejects the whole composition, not just that character.
            foreach (int code in e.TextComposition.Text)
                if (code > 127) e.Handled = true;
        }


        /// <summary>
        /// Button.Tag holds the target TextBox and that TextBox's Tag holds the name of a
        /// SensorModel property, which is read by reflection.
        /// </summary>
        private void SetSensorValueClick(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null) return;

            TextBox textbox = button.Tag as TextBox;
            if (textbox == null) return;

            string propertyName = textbox.Tag as string;
            if (propertyName == null) return;

            ConfigurationItemList configuration = DataContext as ConfigurationItemList;
            if (configuration == null) return;

            // Channel 2 reads from Sensor2; every other channel value falls back to Sensor1.
            SensorModel sensor = configuration.Channel == 2 ? DeviceModel.Instance.Sensor2 : DeviceModel.Instance.Sensor1;
            // A property whose value is not a string yields null here and is then treated as an
            // empty string.
            string propertyvalue = sensor.GetType().GetProperty(propertyName).GetValue(sensor) as string;

            if (propertyvalue == null)
                propertyvalue = "";
            else
                propertyvalue = propertyvalue.Trim();

            // A trimmed value of "---" means no sensor is attached, so nothing is offered for
            // copying.
            if (propertyvalue == "---")
            {
                MessageBox.Show(Translate.Get("NO_SENSOR"), Translate.Get("APPLY"));
            }
            else
            {
                string message = String.Format(Translate.Get("MSG_TAKE_VALUE_FROM_SENSOR"), propertyvalue);

                if (MessageBox.Show(message, Translate.Get("APPLY"), MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    BindingPropertyPathHelper.SetValue(textbox, TextBox.TextProperty, propertyvalue);
                }
            }
        }


        /// <summary>
        /// Keeps OxyMeasType consistent with the medium: medium "0" turns type 5 into 0, and medium
        /// "1" turns type 0 or 1 into 5, while other combinations stay as they are.
        /// </summary>
        private void OxyMeasMedium_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;

            if (comboBox.SelectedValue == null) return;

            ConfigurationItemList configuration = DataContext as ConfigurationItemList;
            if (configuration == null) return;

            // The stored type is compared through ToString, so the check holds whether Value is
            // kept as a number or as text.
            if (comboBox.SelectedValue.Equals("0") && configuration["OxyMeasType"].Value.ToString() == "5")
                configuration["OxyMeasType"].Value = 0;
            if (comboBox.SelectedValue.Equals("1") && (configuration["OxyMeasType"].Value.ToString() == "0" || configuration["OxyMeasType"].Value.ToString() == "1"))
                configuration["OxyMeasType"].Value = 5;

        }
    }
}
