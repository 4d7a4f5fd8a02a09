/*
 * A WPF user control that shows the device's parameter menu as a tree and rebuilds the panels on
 * the right whenever the selection changes: device info, a module picker for empty slots, module
 * info, or generated parameter editors. Handlers for the toolbar and context menus act on
 * MenuTree.SelectedItem and then call DeviceParameters.ValidateAll. These actions are resetting to
 * defaults, adding and removing modules, writing a node, editing favorites and switching firmware.
 * _SelectedNodeAddr links the selection handler to the module picker's filter. draggedItem and
 * _target carry a module drag from MouseMove through the Drop handler back to MoveItem, which
 * swaps two slots.
 */
using Landezo.Configuration;
using Landezo.Controls;
using Landezo.Devices;
using Landezo.Models;
using Landezo.Pages;
using Landezo.Utils;
using Landezo.Windows;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Landezo.Panels
{
    public partial class UniversalConfigurationPanel : UserControl
    {
        /// <summary>
        /// Node address of the most recently selected ParameterMenuItem;
        /// ModulSelectCb_DropDownOpened uses it to keep only modules whose address range contains
        /// it.
        /// </summary>
        private uint _SelectedNodeAddr;
        private Point _lastMouseDown;
        /// <summary>
        /// Module captured when a drag starts in MenuTree_MouseMove; MenuTree_Drop records a target
        /// only while this is non-null.
        /// </summary>
        private ParameterMenuItem draggedItem;
        /// <summary>
        /// Drop target recorded by MenuTree_Drop while DoDragDrop is running; MenuTree_MouseMove
        /// reads it after DoDragDrop returns and clears it once the move is done.
        /// </summary>
        private ParameterMenuItem _target;
        public UniversalConfigurationPanel()
        {
            InitializeComponent();

            // MenuTree.Tag holds the expand-all flag that ExpandAll_Click and CollapseAll_Click
            // switch; it starts as false.
            MenuTree.Tag = false;
            // Requires DeviceManager to already have a current device when the panel is
            // constructed.
            DeviceManager.Instance.CurrentDevice.InitializeModel();
            // New, load and firmware change replace DeviceParameters: the tree then shows the new root.
            DeviceModel.Instance.PropertyChanged += (o, e) =>
            {
                // Any other property name is ignored; the refresh only re-reads the existing
                // ItemsSource binding, does nothing if there is no binding, and goes through
                // App.GuiInvoke.
                if (e.PropertyName == "DeviceParameters")
                    App.GuiInvoke((Action)(() => BindingOperations.GetBindingExpression(MenuTree, ItemsControl.ItemsSourceProperty)?.UpdateTarget()));
            };
        }
        /// <summary>
        /// Wraps the single root menu in an ItemCollection by adding it to a throwaway
        /// TreeViewItem, so the tree gets a one-element list whose top node is the device root;
        /// each get builds a new collection.
        /// </summary>
        public ItemCollection ParameterRootList
        {
            get
            {
                TreeViewItem root = new TreeViewItem();
                root.Items.Add(ParameterRoot);
                return root.Items;
            }
        }
        public DeviceMenuItem ParameterRoot
        {
            // Null while no DeviceParameters are loaded.
            get => DeviceModel.Instance.DeviceParameters?.DeviceMenu.RootMenu;
        }
        public bool IsBusy { get; set; }
        /// <summary>
        /// Copies the dependency property's new value into the plain IsBusy property; any value
        /// other than boxed true yields false.
        /// </summary>
        private static void OnIsBusyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            UniversalConfigurationPanel p = (UniversalConfigurationPanel)o;
            if (p == null)
                return;
            p.IsBusy = e.NewValue.Equals(true);
        }

        /// <summary>
        /// Defaults to false; changes are mirrored into the CLR IsBusy property by OnIsBusyChanged.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty =
          DependencyProperty.Register("IsBusy", typeof(bool), typeof(UniversalConfigurationPanel), new FrameworkPropertyMetadata(false, OnIsBusyChanged));
        /// <summary>
        /// Static click handlers that only forward the list name to
        /// DeviceConfigurationPage.Instance.ModifyList.
        /// </summary>
        public static void Annotations_Click(object sender, RoutedEventArgs e)
        {
            DeviceConfigurationPage.Instance.ModifyList("LoggerAnnotation");
        }
        public static void Tags_Click(object sender, RoutedEventArgs e)
        {
            DeviceConfigurationPage.Instance.ModifyList("LoggerTag");
        }
        private void BaseUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        public string CalCalimaticString
        {
            get
            {
                // OEM builds show the "automatic" label, all others the "Calimatic" label.
                return App.IsOem ? Localization.Translate.Get("CAL_AUTOMATIC", "Content") : Localization.Translate.Get("CAL_CALIMATIC", "Content");
            }
        }
        /// <summary>
        /// Sets IsConfigurationModified only when a previous item was deselected. The first
        /// selection made while binding has an empty RemovedItems and leaves the flag untouched; a
        /// later user change has one removed item and sets it.
        /// </summary>
        private void ComboBoxSetConfigurationModified(object sender, SelectionChangedEventArgs e)
        {
            DeviceModel deviceModel = DeviceModel.Instance;
            if (e == null)
                return;

            if (deviceModel != null)
            {
                if (e.RemovedItems.Count > 0)
                {
                    deviceModel.IsConfigurationModified = true;
                }
            }
        }
        private void PreventNonAscii_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Convert.ToChar(string) needs exactly one character in the composition text. Codes
            // above 127 are swallowed: 'a' (97) passes, while 'ä' (228) is blocked.
            int code = Convert.ToChar(e.TextComposition.Text);
            if (127 < code)
                e.Handled = true;
        }
        /// <summary>
        /// The clicked Button's Tag must be the target TextBox, and that TextBox's Tag holds the
        /// sensor reading; "---" means no sensor value is available.
        /// </summary>
        private void SetSensorValueClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button))
                return;
            Button bt = sender as Button;

            if (!(bt.Tag is TextBox))
                return;
            TextBox tb = bt.Tag as TextBox;
            object Value = tb.Tag;
            if ((string)Value == "---")
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(Localization.Translate.Get("NO_SENSOR"), Localization.Translate.Get("APPLY"));
                return;
            }
            if (Xceed.Wpf.Toolkit.MessageBox.Show(string.Format(Localization.Translate.Get("MSG_TAKE_VALUE_FROM_SENSOR"), Value), Localization.Translate.Get("APPLY"), MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // The value is written only after the user confirms with OK; Cancel leaves the
                // TextBox unchanged.
                BindingPropertyPathHelper.SetValue(tb, TextBox.TextProperty, Value);
            }
        }

        private void MenuTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // All four detail panels are hidden first, so each branch below only has to reveal the
            // panel it needs.
            ModulSelectionPanel.Visibility = Visibility.Collapsed;
            ParameterRootPanel.Visibility = Visibility.Collapsed;
            DeviceInfoPanel.Visibility = Visibility.Collapsed;
            ModuleInfoPanel.Visibility = Visibility.Collapsed;

            // The device's own menu item only shows the device info panel and builds no parameter
            // editors.
            DeviceMenuItem newDMI = e.NewValue as DeviceMenuItem;
            if (newDMI != null)
            {
                DeviceInfoPanel.Visibility = Visibility.Visible;
                return;
            }

            ParameterMenuItem newPMI = e.NewValue as ParameterMenuItem;
            if (newPMI == null)
                return;

            // The parameter area is cleared on every ParameterMenuItem selection, even for
            // placeholders that add nothing back.
            ParameterRootPanel.Children.Clear();
            StackPanel parameterMenuItemPanel = new StackPanel() { Orientation = Orientation.Vertical };

            // An empty slot shows the module picker. Clearing SelectedValue raises
            // ModulAdd_Selection with no selected item, which returns without adding anything, so
            // the picker starts blank.
            if (newPMI.IsPlaceholder && newPMI.NodeAddr != 0xFFFFFF80 && newPMI.NodeAddr != 0xFFFFFF81)
            {
                _SelectedNodeAddr = newPMI.NodeAddr;
                ModulSelectCb.SelectedValue = null;
                ModulSelectionPanel.Visibility = Visibility.Visible;
            }
            else if (newPMI.IsPlaceholder && (newPMI.NodeAddr == 0xFFFFFF80 || newPMI.NodeAddr == 0xFFFFFF81))
            {
                _SelectedNodeAddr = newPMI.NodeAddr;
            }
            else if (newPMI.IsRemoveable)
            {
                _SelectedNodeAddr = newPMI.NodeAddr;

                if (newPMI.DeviceMember.Type == "Modul" && newPMI.NodeAddr != 0xFFFFFF65)
                {
                    ModuleInfoPanel.Visibility = Visibility.Visible;
                    ModuleInfoPanel.DataContext = ((newPMI as ModulMenuItem)?.ParameterMember);
                }
            }
            else if (newPMI is SensorMenuItem newSMI)
            {
                // A sensor's just-data menu is placed above the item's own parameters inside
                // ParameterRootPanel.
                ParameterMenuItem justDataSMI = newSMI?.GetJustDataMenu();
                if (justDataSMI != null)
                {
                    foreach (var parameter in justDataSMI.Parameters)
                    {
                        ParameterContainer pc = CreateParameterContainer(parameter);
                        if (pc == null)
                            continue;
                        parameterMenuItemPanel.Children.Add(pc);
                    }
                    ParameterRootPanel.Children.Add(parameterMenuItemPanel);
                }
            }

            // Every non-placeholder item, whichever branch ran above, gets its own parameter list.
            if (!newPMI.IsPlaceholder)
            {
                // Show selected item
                _SelectedNodeAddr = newPMI.NodeAddr;
                ParameterRootPanel.Visibility = Visibility.Visible;

                // Fill Parameters
                StackPanel pmiParameterListPanel = new StackPanel() { Orientation = Orientation.Vertical };

                foreach (var parameter in newPMI.Parameters)
                {
                    ParameterContainer pc = CreateParameterContainer(parameter);
                    if (pc == null)
                        continue;
                    pmiParameterListPanel.Children.Add(pc);
                }
                // A separator is added only when a sensor data section already exists and the item
                // has its own parameters to follow it.
                if (ParameterRootPanel.Children.Count > 0 && pmiParameterListPanel.Children.Count > 0)
                    ParameterRootPanel.Children.Add(new Separator());
                ParameterRootPanel.Children.Add(pmiParameterListPanel);
            }
        }

        /// <summary>
        /// Marks the parameter valid and wraps it in a ParameterContainer at least 250 wide.
        /// MultiParam parameters get an empty container; the others get a ParameterControl in grid
        /// column 1 with a 2-unit left margin. Callers skip a null result.
        /// </summary>
        private ParameterContainer CreateParameterContainer(Parameter parameter)
        {
            bool showDynamically = false;

            parameter.IsValid = true;
            if (showDynamically == false)
            {
                ParameterContainer pc = new ParameterContainer(parameter);
                pc.MinWidth = 250;
                if (parameter.MultiParam != null)
                    return pc;

                ParameterControl p = new ParameterControl(parameter) { Margin = new Thickness(2, 0, 0, 0) };
                p.SetValue(Grid.ColumnProperty, 1);
                pc.Parameters.Children.Add(p);

                return pc;
            }
            else
            {
                return null;
            }
        }
        private void CheckBt_Click(object sender, RoutedEventArgs e)
        {
            // After validation, any error expands the whole tree through ExpandAll_Click so the
            // error items become visible.
            DeviceModel.Instance.DeviceParameters.ValidateAll();
            if (DeviceModel.Instance.DeviceParameters.ValidationErrorCount > 0)
                ExpandAll_Click(null, null);
        }
        private void DefaultBt_Click(object sender, RoutedEventArgs e)
        {
            // Resets the selected subtree to defaults. IsConfigurationLoaded is false for the
            // duration of RecursedDefault and is set back before validation runs.
            ParameterMenuItem newMIP = MenuTree.SelectedItem as ParameterMenuItem;
            DeviceModel.Instance.IsConfigurationLoaded = false;
            DeviceModel.Instance.DeviceParameters.RecursedDefault(newMIP);
            DeviceModel.Instance.IsConfigurationLoaded = true;
            DeviceModel.Instance.DeviceParameters.ValidateAll();
        }
        /// <summary>
        /// Replaces the selected module with a placeholder at the same position in
        /// ParameterRoot.Items, so the slot order is kept. The module must be a direct child of the
        /// root, because its index is looked up there.
        /// </summary>
        private void ModulRemoveBt_Click(object sender, RoutedEventArgs e)
        {
            ModulMenuItem oldMMI = MenuTree.SelectedItem as ModulMenuItem;

            if (oldMMI == null) return;

            uint nodeAddr = oldMMI.NodeAddr;
            int instanceId = oldMMI.InstanceId;
            int index = ParameterRoot.Items.IndexOf((ParameterMenuItem)oldMMI);
            ParameterRoot.Items.Remove((ParameterMenuItem)oldMMI);
            DeviceManager.Instance.CurrentDevice.RemoveMember(instanceId);
            // The placeholder reuses the removed module's node address; selecting it runs
            // MenuTree_SelectedItemChanged, which opens the module picker for that slot.
            ParameterMenuItem newPMI = Landezo.Configuration.DeviceMenu.CreatePlaceholder(nodeAddr);
            ParameterRoot.Items.Insert(index, newPMI);
            newPMI.Parent = ParameterRoot;
            newPMI.IsSelected = true;
            DeviceModel.Instance.DeviceParameters.ValidateAll();
        }

        /// <summary>
        /// Adds the module picked in ModulSelectCb at the selected item's node address. Nothing
        /// happens when the selection is not a ModulMenuItem or the picker was cleared to null.
        /// </summary>
        private void ModulAdd_Selection(object sender, SelectionChangedEventArgs e)
        {
            ModulMenuItem oldPMI = MenuTree.SelectedItem as ModulMenuItem;
            if (oldPMI == null) return;
            uint nodeAddr = oldPMI.NodeAddr;
            DeviceMemberInfo dmi = ModulSelectCb.SelectedItem as DeviceMemberInfo;
            if (dmi == null)
                return;
            // IsConfigurationLoaded is false while the member is added and its menu is looked up
            // by address, and true again before the new item is selected.
            DeviceModel.Instance.IsConfigurationLoaded = false;
            DeviceManager.Instance.CurrentDevice.AddMember(dmi, nodeAddr);
            ParameterMenuItem newPMI = Landezo.Configuration.DeviceMenu.GetMemberMenuByNodeAddr(nodeAddr);
            DeviceModel.Instance.IsConfigurationLoaded = true;

            if (newPMI == null) return;
            // The new menu is marked removable and collapsed; selecting it rebuilds the detail
            // panels for the new module.
            newPMI.IsRemoveable = true;
            newPMI.IsExpanded = false;
            newPMI.IsSelected = true;
            DeviceModel.Instance.DeviceParameters.ValidateAll();
        }

        private void CollapseAll_Click(object sender, RoutedEventArgs e)
        {
            // ExpandAll_Click and CollapseAll_Click only switch MenuTree.Tag; they do not touch
            // IsExpanded on the items.
            MenuTree.Tag = false;
        }

        private void ExpandAll_Click(object sender, RoutedEventArgs e)
        {
            MenuTree.Tag = true;
        }

        /// <summary>
        /// Writes the configuration of the selected module or sensor node to the device; the
        /// current device is used as a MatmosDevice.
        /// </summary>
        private void ModbusBt_Click(object sender, RoutedEventArgs e)
        {
            ModulMenuItem miSelectedModul = MenuTree.SelectedItem as ModulMenuItem;
            if (miSelectedModul != null)
                (DeviceManager.Instance.CurrentDevice as MatmosDevice).WriteConfiguration(miSelectedModul.NodeAddr);
            SensorMenuItem miSelectedSensor = MenuTree.SelectedItem as SensorMenuItem;
            if (miSelectedSensor != null)
                (DeviceManager.Instance.CurrentDevice as MatmosDevice).WriteConfiguration(miSelectedSensor.NodeAddr);
        }

        private void ParameterSetCb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ParameterMenuItem PMI = MenuTree.SelectedItem as ParameterMenuItem;
            if (PMI == null)
                return;
            // Re-runs the selection handler with the current item as NewValue, so the editors are
            // rebuilt for the newly chosen parameter set. Placeholders are skipped so the module
            // picker keeps its state.
            if (!PMI.IsPlaceholder)
                MenuTree_SelectedItemChanged(MenuTree.SelectedItem, new RoutedPropertyChangedEventArgs<object>(null, MenuTree.SelectedItem));
            DeviceModel.Instance.DeviceParameters.ValidateAll();
        }
        private void ErrorsTb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The whole tree is expanded first so the first error item has a TreeViewItem to
            // select. IsBringIntoView is a one-shot request that TreeViewItem_OnItemSelected
            // consumes.
            SetExpandedRecurse(ParameterRoot, true);
            var errorMenuItem = DeviceModel.Instance.DeviceParameters.FindFirstErrorMenuItem(ParameterRoot);
            errorMenuItem.IsBringIntoView = true;
            errorMenuItem.IsSelected = true;
            SelectedTreeViewItem?.BringIntoView();
        }

        public TreeViewItem SelectedTreeViewItem { get; private set; }
        /// <summary>
        /// Remembers the container of the latest selection. When the selected item carries the
        /// IsBringIntoView request, the flag is cleared before scrolling so later selections do not
        /// scroll again.
        /// </summary>
        private void TreeViewItem_OnItemSelected(object sender, RoutedEventArgs e)
        {
            SelectedTreeViewItem = e.OriginalSource as TreeViewItem;
            var mi = (e.OriginalSource as TreeViewItem)?.DataContext as ParameterMenuItem;
            if (mi == null)
                return;
            if (mi.IsBringIntoView)
            {
                mi.IsBringIntoView = false;
                SelectedTreeViewItem.BringIntoView();
            }
        }

        private void ModulSelectCb_DropDownOpened(object sender, EventArgs e)
        {
            // The candidate list is rebuilt each time the drop-down opens, so it reflects the
            // current members and the current _SelectedNodeAddr.
            List<DeviceMemberInfo> list = new List<DeviceMemberInfo>();
            if (DeviceManager.Instance.CurrentDevice != null)
            {
                List<DeviceMemberInfo> tempList = new List<DeviceMemberInfo>();
                // "Protos" devices read the "Modul" composition entry and "Stratos" devices read
                // "STS_Modul"; any other type keeps the empty list, so the picker shows nothing.
                if (DeviceModel.Instance.DeviceType == "Protos")
                    tempList = DeviceManager.Instance.CurrentDevice.GetDeviceComposition()["Modul"] as List<DeviceMemberInfo>;
                else if (DeviceModel.Instance.DeviceType == "Stratos")
                    tempList = DeviceManager.Instance.CurrentDevice.GetDeviceComposition()["STS_Modul"] as List<DeviceMemberInfo>;
                foreach (var dmi in tempList)
                {
                    // A module is offered only when all of these hold: the slot address lies
                    // within its range, it is an Ex variant if the device is Ex, and fewer than
                    // MaxOccur instances of its class exist. With MaxOccur 2, one existing
                    // instance is offered and two are not; MaxOccur 0 is never offered.
                    if (_SelectedNodeAddr >= dmi.NodeAddrRangeMin && _SelectedNodeAddr <= dmi.NodeAddrRangeMax)
                        if (!DeviceModel.Instance.IsEx || DeviceModel.Instance.IsEx && dmi.ExVariant)
                            if (dmi.MaxOccur > 0 && dmi.MaxOccur > DeviceManager.Instance.CurrentDevice.MemberCountByClassId(dmi.ClassId))
                                list.Add(dmi);
                }

            }
            ModulSelectCb.ItemsSource = list;
        }

        private void TanOptionsPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The TAN option editors are rebuilt on every visibility change, both when the panel
            // is shown and when it is hidden. Parameters with IsValid false are skipped.
            TanOptionsPanel.Children.Clear();
            foreach (var parameter in (DeviceManager.Instance.CurrentDevice as MatmosDevice).DeviceGlobalParameters.GetParameters())
            {
                if (!parameter.IsValid)
                    continue;

                ParameterControl p = new ParameterControl(parameter) { ParameterName = parameter.ObjectId, Margin = new Thickness(2, 0, 0, 0) };
                ParameterContainer pc = new ParameterContainer(parameter) { MinWidth = 0 };
                pc.Label = parameter.Label;
                p.SetValue(Grid.ColumnProperty, 1);
                pc.Parameters.Children.Add(p);

                TanOptionsPanel.Children.Add(pc);
            }
        }
        private void TreeViewItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Bdx_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Double and further clicks (ClickCount 2 or more) are swallowed; a single click
            // passes through.
            if (e.ClickCount > 1)
                e.Handled = true;
        }

        private void PropertiesMenuBt_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's own context menu anchored to the button; the sender must have a
            // ContextMenu assigned.
            if (sender is FrameworkElement bt)
            {
                bt.ContextMenu.PlacementTarget = bt;
                bt.ContextMenu.IsOpen = true;
            }
        }

        private void CopyAtoB(object sender, RoutedEventArgs e)
        {
            if (DeviceManager.Instance.CurrentDevice != null)
            {
                DeviceManager.Instance.CurrentDevice.CopyParset(ParameterSet.A, ParameterSet.B);
                Xceed.Wpf.Toolkit.MessageBox.Show(Localization.Translate.Get("MSG_COPY_PARSET_COMPLETED"), Localization.Translate.Get("INFO"),MessageBoxButton.OK,MessageBoxImage.Information);
            }
        }

        private void CopyBtoA(object sender, RoutedEventArgs e)
        {
            if (DeviceManager.Instance.CurrentDevice != null)
            {
                DeviceManager.Instance.CurrentDevice.CopyParset(ParameterSet.B, ParameterSet.A);
                Xceed.Wpf.Toolkit.MessageBox.Show(Localization.Translate.Get("MSG_COPY_PARSET_COMPLETED"), Localization.Translate.Get("INFO"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void FirmwareMenuBt_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement bt)
            {
                bt.ContextMenu.PlacementTarget = bt;
                bt.ContextMenu.IsOpen = true;
                // The menu is opened first and then cleared and refilled, so it always lists the
                // current device type's firmware versions.
                bt.ContextMenu.Items.Clear();

                var deviceType = new DeviceTypeIndex().GetByProjectId(DeviceModel.Instance.ProjectId, DeviceModel.Instance.IsEx, DeviceModel.Instance.DeviceVariant);
                bool first = false;
                foreach (var kvp in deviceType.HistoricalVersions)
                {
                    var firmwareVersion = kvp.Key;
                    var firmwareVersionNumber = PTypeConverter.VersionToVersionNumber(firmwareVersion);

                    // The MenuItem's Tag carries the version's value for
                    // SingleDeviceConfigurationPage.ChangeFirmwareVersion_Click.
                    MenuItem mi = new MenuItem() { Header = firmwareVersion, Tag = kvp.Value };
                    mi.Click += SingleDeviceConfigurationPage.Instance.ChangeFirmwareVersion_Click;

                    // Integer division drops the last two decimal digits before comparing. For
                    // example, 10203 and 10299 both become 10200, so a version in the same hundred
                    // block as the device's firmware is disabled.
                    if (firmwareVersionNumber / 100 * 100 == DeviceModel.Instance.FirmwareVersionNumber / 100 * 100) mi.IsEnabled = false;

                    bt.ContextMenu.Items.Add(mi);
                    first = true;
                }
                // The flag is set once any version was added; with no historical versions, a
                // single "---" entry is shown instead.
                if (!first)
                    bt.ContextMenu.Items.Add(new MenuItem() { Header = "---" });
            }
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            ScrollViewer tmpScrollViewer = (ScrollViewer)sender;
            // Scrolls by the raw wheel delta and marks the event handled, which replaces the
            // ScrollViewer's own wheel handling. One standard notch (Delta 120) moves the offset
            // 120 units, up for a positive delta.
            tmpScrollViewer.ScrollToVerticalOffset(tmpScrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void Default_Click(object sender, RoutedEventArgs e)
        {
            DefaultBt_Click(sender, e);
        }

        /// <summary>
        /// Sets IsExpanded depth-first on the item and every descendant; each child in Items must
        /// be a ParameterMenuItem because of the loop's cast.
        /// </summary>
        private void SetExpandedRecurse(ParameterMenuItem tvi, bool isExpanded)
        {
            tvi.IsExpanded = isExpanded;

            foreach (ParameterMenuItem subItem in tvi.Items)
            {
                SetExpandedRecurse(subItem, isExpanded);
            }
        }

        private void Expand_Click(object sender, RoutedEventArgs e)
        {
            ParameterMenuItem tvi = MenuTree.SelectedItem as ParameterMenuItem;

            if (tvi == null) return;

            SetExpandedRecurse(tvi, true);
        }

        private void Collapse_Click(object sender, RoutedEventArgs e)
        {
            ParameterMenuItem tvi = MenuTree.SelectedItem as ParameterMenuItem;

            if (tvi == null) return;

            SetExpandedRecurse(tvi, false);
        }
        private void MenuTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Focusing a TreeViewItem selects it in WPF, so handlers that read
            // MenuTree.SelectedItem act on the right-clicked node. Clicks outside any item are
            // left unhandled.
            TreeViewItem treeViewItem = VisualUpwardSearch(e.OriginalSource as DependencyObject);

            if (treeViewItem != null)
            {
                treeViewItem.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up the visual parents until it finds a TreeViewItem; returns null when it reaches
        /// the root without finding one.
        /// </summary>
        static TreeViewItem VisualUpwardSearch(DependencyObject source)
        {
            while (source != null && !(source is TreeViewItem))
                source = VisualTreeHelper.GetParent(source);

            return source as TreeViewItem;
        }

        private void MenuTree_DragOver(object sender, DragEventArgs e)
        {
            try
            {
                Point currentDownPoint = e.GetPosition(MenuTree);

                // Drop feedback is computed only when the pointer is more than 10 units from
                // _lastMouseDown on either axis. Closer than that, Effects keeps the value it
                // arrived with.
                if (Math.Abs(currentDownPoint.X - _lastMouseDown.X) > 10.0
                   || Math.Abs(currentDownPoint.Y - _lastMouseDown.Y) > 10.0)
                {
                    // When no TreeViewItem lies under the pointer, the access below throws and the
                    // catch ignores it; the event is then left unhandled.
                    TreeViewItem treeViewItem = VisualUpwardSearch(e.OriginalSource as UIElement);
                    ParameterMenuItem draggedOverPMI = treeViewItem.DataContext as ParameterMenuItem;
                    if (draggedOverPMI != null)
                    {
                        if (draggedOverPMI.NodeAddr != 0xFFFFFF00 && draggedOverPMI.NodeAddr != 0xFFFFFF64 && draggedOverPMI.NodeAddr != 0xFFFFFF65)                            //Device Menu and FixedOffset
                            e.Effects = DragDropEffects.Move;
                        else
                            e.Effects = DragDropEffects.None;
                    }
                }
                e.Handled = true;
            }
            catch (Exception ex)
            {
            }
        }

        private void MenuTree_Drop(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Move;
            try
            {
                // Effects is None unless there is a ParameterMenuItem under the pointer and a drag
                // started in MenuTree_MouseMove.
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                TreeViewItem treeViewItem = VisualUpwardSearch(e.OriginalSource as UIElement);
                ParameterMenuItem pmi = treeViewItem.DataContext as ParameterMenuItem;

                if (pmi != null && draggedItem != null)
                {
                    // Only records the target; MenuTree_MouseMove performs the swap after
                    // DoDragDrop returns Move.
                    _target = pmi;
                    e.Effects = DragDropEffects.Move;
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void MenuTree_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // A drag starts only with the left button held and the pointer more than 10 units
                // from _lastMouseDown on either axis.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    Point currentDownPoint = e.GetPosition(MenuTree);
                    if (Math.Abs(currentDownPoint.X - _lastMouseDown.X) > 10.0
                        || Math.Abs(currentDownPoint.Y - _lastMouseDown.Y) > 10.0)
                    {
                        draggedItem = (ParameterMenuItem)MenuTree.SelectedItem;
                        // Only removable modules whose address range holds more than one address
                        // can be dragged; a module with NodeAddrRangeMin equal to NodeAddrRangeMax
                        // stays fixed in its slot.
                        if (draggedItem != null && MenuTree.SelectedItem is ModulMenuItem && draggedItem.DeviceMember != null && draggedItem.DeviceMember.IsRemoveable && draggedItem.DeviceMember.NodeAddrRangeMin != draggedItem.DeviceMember.NodeAddrRangeMax)
                        {
                            // DoDragDrop blocks until the drop finishes, and MenuTree_Drop sets
                            // _target during that call; dropping an item on itself does nothing.
                            DragDropEffects finalDropEffect = DragDrop.DoDragDrop(MenuTree, MenuTree.SelectedValue, DragDropEffects.Move);
                            if ((finalDropEffect == DragDropEffects.Move) && (_target != null))
                            {
                                if (!ReferenceEquals(draggedItem, _target))
                                {
                                    MoveItem(draggedItem, _target);
                                    _target = null;
                                    draggedItem = null;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void MoveItem(ParameterMenuItem draggedItem, ParameterMenuItem targetItem)
        {
            // Both indices and addresses are read before either ReplaceAt runs, so the second call
            // still uses the target's original slot. The dragged item ends up where the target
            // was, and the target ends up in the dragged item's old place.
            int indexH = draggedItem.Index;
            uint NodeAddrH = draggedItem.NodeAddr;

            int indexT = targetItem.Index;
            uint NodeAddrT = targetItem.NodeAddr;

            DeviceModel.Instance.DeviceParameters.DeviceMenu.ReplaceAt(indexH, NodeAddrH, targetItem);
            DeviceModel.Instance.DeviceParameters.DeviceMenu.ReplaceAt(indexT, NodeAddrT, draggedItem);
            DeviceModel.Instance.DeviceParameters.ValidateAll();
        }

        /// <summary>
        /// Switches every TAN option on (true) or off (false) in the current DeviceParameters.
        /// </summary>
        private void TanOptAllActivate(object sender, RoutedEventArgs e)
        {
            DeviceModel.Instance.DeviceParameters.ActivateTanOptions(true);
        }

        private void TanOptAllDeactivate(object sender, RoutedEventArgs e)
        {
            DeviceModel.Instance.DeviceParameters.ActivateTanOptions(false);
        }

        private void FavoritesBt_Click(object sender, RoutedEventArgs e)
        {
            // Each member's favorites are a bit mask stored in its favorite parameter, one bit per
            // AccessInfo. i numbers the dialog rows across all members in node-address order.
            FavoritesMenuDialog favoritesMenu = new FavoritesMenuDialog();
            int i = 0;
            foreach (var member in DeviceModel.Instance.DeviceParameters.GetMembersSortedByNodeAddress())
            {
                // Members whose favorite parameter is missing or has no value are skipped, and
                // they add no rows.
                byte[] favoritesValue = PTypeConverter.ToByteArray(member.GetByParameterId(member.FavoriteParameterId)?.ParameterSetValue);
                if (favoritesValue is null)
                    continue;

                foreach (var accessInfo in member.AccessInfoList)
                {
                    Binding conditionBinding = null;

                    // AccessInfo.Bit counts from 1. For example, Bit 11 gives menuBit 10, which is
                    // byte 1, bit 2, mask 0x04.
                    uint menuBit = accessInfo.Bit - 1;
                    uint menuByte = menuBit / 8;
                    uint menuBitOfByte = menuBit % 8;
                    bool menuChecked = false;

                    if ((Convert.ToByte(favoritesValue[menuByte]) & (1 << (int)menuBitOfByte)) != 0)
                        menuChecked = true;

                    // A visibility condition binding is attached only when the access entry
                    // defines IsVisibleString.
                    if (accessInfo.IsVisibleString != null)
                        conditionBinding = ConditionHelper.GetConditionBinding(accessInfo.ObjectId + "_IsVisible", null, member);

                    favoritesMenu.AddMenu(i, accessInfo.ObjectId, member.InstanceId, member.NodeAddress, menuChecked, member, conditionBinding);
                    i++;
                }
            }
            // With no favorite entries at all, the dialog is not shown.
            if (i == 0)
                return;
            if (favoritesMenu.ShowDialog() == true)
            {
                // The second pass must visit members in the same order and skip the same ones as
                // the first pass, so that i matches the row numbers given to AddMenu.
                i = 0;
                foreach (var member in DeviceModel.Instance.DeviceParameters.GetMembersSortedByNodeAddress())
                {
                    List<AccessInfo> menuListOfMember = member.AccessInfoList;
                    byte[] favoritesValueMember = PTypeConverter.ToByteArray(member.GetByParameterId(member.FavoriteParameterId)?.ParameterSetValue);
                    if (favoritesValueMember == null)
                        continue;
                    foreach (var accessInfo in member.AccessInfoList)
                    {
                        uint menuBit = accessInfo.Bit - 1;
                        uint menuByte = menuBit / 8;
                        uint menuBitOfByte = menuBit % 8;

                        bool menuChecked = favoritesMenu.GetMenuState(i);

                        if (menuChecked)
                        {
                            // A checked row sets its bit and an unchecked row clears it; other
                            // bits in the byte are kept.
                            favoritesValueMember[menuByte] = Convert.ToByte(Convert.ToByte(favoritesValueMember[menuByte]) | 1 << (int)menuBitOfByte);
                        }
                        else
                            favoritesValueMember[menuByte] = Convert.ToByte(Convert.ToByte(favoritesValueMember[menuByte]) & ~(1 << (int)menuBitOfByte));

                        i++;
                    }
                    // The edited mask is written back to the member's favorite parameter as
                    // ParameterSetValue.
                    if (favoritesValueMember != null) member.GetByParameterId(member.FavoriteParameterId).ParameterSetValue = PTypeConverter.ToByteArray(favoritesValueMember);
                }
            }
        }
    }
}
