/*
 * Dialog that lists menu entries as check boxes the user can toggle: callers add each entry with
 * AddMenu, show the dialog, and then read each entry back by the same index through GetMenuState.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using Landezo.Configuration;

namespace Landezo.Windows
{
	/// <summary>
	/// Interaction logic for FavoritesMenuDialog.xaml
	/// </summary>
	public partial class FavoritesMenuDialog : Window
	{
		public FavoritesMenuDialog()
		{
			Owner = Landezo.App.Current.MainWindow;

			this.DataContext = this;
			
			InitializeComponent();

            // Fix for Landezo Modbus Master: focus is needed for the Esc-Key to work
            this.Focus();
		}

		private void CloseBt_Click(object sender, RoutedEventArgs e)
		{
            DialogResult = false;
			Close();
		}

		private void OkBt_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			Close();
		}

        public void AddMenu(int index, string objectId, int instanceId, uint nodeAddr, bool enabled, Member member, Binding binding)
		{
			CheckBox cb = new CheckBox() { Margin = new Thickness(5) };

            string nodeText = MeasValueEnumerationProvider.GetNodeText(nodeAddr);
            // With node text, the label becomes the node text, a space, then the translated label;
            // otherwise it is the translated label alone.
            if (nodeText != "")
				cb.Content = "" + nodeText + " " + DeviceLanguage.LabelTranslate(objectId, instanceId);
			else
				cb.Content = DeviceLanguage.LabelTranslate(objectId, instanceId);

			cb.IsChecked = enabled;
			cb.Tag = index;

            if (binding != null)
            {
                // Entries whose bound condition evaluates false are collapsed, but they stay in
                // the panel, so GetMenuState still finds them.
                bool cond = ConditionHelper.EvalConditionWithUpdate(member, binding);

                if (!cond)
                    cb.Visibility = Visibility.Collapsed;
            }

			ContentStackPanel.Children.Add(cb);
		}

		public bool GetMenuState(int index)
		{
			foreach (var item in ContentStackPanel.Children)
			{
				var cb = item as CheckBox;
				if (cb.Tag.Equals(index))
					return cb.IsChecked ?? true;
			}

			return false;
		}
	}
}
