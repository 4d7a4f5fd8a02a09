/*
 * Extends the WPF DataGrid so another control can mirror its rows through the grid's own
 * CollectionChanged event, which sends a Reset followed by one Add of either all rows or only the
 * selected rows. Item loads, deletes and selection changes go through OnItemsChanged,
 * OnExecutedDelete and OnSelectionChanged, and those decide which list to send.
 * `_preIsSelectedOnly` remembers the mode used by the last send, so a full list goes out only when
 * the mode changes. Columns start at their DefaultVisibility and are switched to visible once any
 * added DataRowView holds a non-DBNull value for them. It can also scroll new rows into view and
 * highlight a row by timestamp ticks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using Landezo.Utils;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridColumn = System.Windows.Controls.DataGridColumn;
using DataGridRow = System.Windows.Controls.DataGridRow;

namespace Landezo.Controls
{
	public class DataGridEx : DataGrid
	{
        #region Dependency Properties (enable in XAML instead of code)

        /// <summary>
        /// Defaults to true, and the callback copies each change into the plain CLR property of the
        /// same name.
        /// </summary>
        public static readonly DependencyProperty IsSelectionEnabledProperty =
            DependencyProperty.Register("IsSelectionEnabled", typeof(bool), typeof(DataGridEx),
                new FrameworkPropertyMetadata(
                    true,
                    new PropertyChangedCallback(OnIsSelectionEnabledChanged)
                    ));

        public static readonly DependencyProperty HeaderWithChannelProperty =
            DependencyProperty.Register("HeaderWithChannel", typeof(bool), typeof(DataGridEx),
                new FrameworkPropertyMetadata(
                    true,
                    new PropertyChangedCallback(OnHeaderWithChannelChanged)
                    ));
             
        /// <summary>
        /// Setting this through XAML or a binding bypasses the CLR setter, so OnColumnsExChanged
        /// calls that setter to rebuild Columns.
        /// </summary>
        public static readonly DependencyProperty ColumnsExProperty =
            DependencyProperty.Register("ColumnsEx", typeof(ObservableCollection<DataGridTextColumnEx>), typeof(DataGridEx),
                new FrameworkPropertyMetadata(
                    null,
                    new PropertyChangedCallback(OnColumnsExChanged)));

        /// <summary>
        /// Defaults to false; OnSelectionChanged rewrites it when AutomaticSelectionMode is on.
        /// </summary>
        public static readonly DependencyProperty IsSelectedOnlyProperty =
            DependencyProperty.Register("IsSelectedOnly", typeof(bool), typeof(DataGridEx),
                new FrameworkPropertyMetadata(
                    false,
                    new PropertyChangedCallback(OnIsSelectedOnlyChanged)));

        #endregion

        /// <summary>
        /// Listeners receive pairs of events: a Reset with no items, then an Add carrying the whole
        /// list to show.
        /// </summary>
        public event EventHandler<NotifyCollectionChangedEventArgs> CollectionChanged;

        public DataGridEx()
            : base()
        {
            AutomaticSelectionMode = true; // One Channel selected -> show all, 2 or more -> show selected only
            // Every column must be a DataGridTextColumnEx, or the cast in InitVisibility's foreach
            // throws.
            InitVisibility();
            VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Standard);

        }

        public ObservableCollection<DataGridTextColumnEx> ColumnsEx
        {
            get
            {
                return (ObservableCollection<DataGridTextColumnEx>)GetValue(ColumnsExProperty);
            }
            // Copies the columns present at assignment time into Columns, and Clear runs first so
            // nothing is added twice; a null value leaves the grid with no columns.
            set
            {
                Columns.Clear();
                if (value != null)
                {
                    foreach (DataGridTextColumnEx c in value)
                    {
                        Columns.Add(c);
                    }
                }
                SetValue(ColumnsExProperty, value);
            }
        }

        private void InitVisibility()
        {
            foreach (DataGridTextColumnEx c in this.Columns)
            {
                c.Visibility = c.DefaultVisibility;
            }
        }

        public bool AutomaticSelectionMode { get; set; }

        public bool IsSelectionEnabled { get; set; }

        public bool HeaderWithChannel { get; set; }

        /// <summary>
        /// Backed by the dependency property so XAML and bindings can set it;
        /// RefreshSelectionChanged sends the matching list after an outside change.
        /// </summary>
        public bool IsSelectedOnly
        {
            get { return (bool)GetValue(IsSelectedOnlyProperty); }
            set { SetValue(IsSelectedOnlyProperty, value); }
        }

        /// <summary>
        /// After rows are deleted, the listener is rebuilt from the remaining Items and the
        /// selection is cleared.
        /// </summary>
        protected override void OnExecutedDelete(ExecutedRoutedEventArgs e)
        {
            base.OnExecutedDelete(e);
            ResetCollection();
        }

        /// <summary>
        /// One static brush shared by all instances and used by HighlightRow for the matched row's
        /// border.
        /// </summary>
        static readonly SolidColorBrush RowHighlightBrush = new SolidColorBrush(Color.FromRgb(178, 119, 13));

        /// <summary>
        /// Holds IsSelectedOnly as it was after the last notification, so only a change of mode
        /// sends a full list.
        /// </summary>
        private bool _preIsSelectedOnly;

        /// <summary>
        /// Sends the listener the selected rows while in selected-only mode, and sends all rows
        /// only when leaving that mode; ordinary clicks outside that mode send nothing.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            // Accepts null so the method can be called just to re-evaluate the mode without base
            // handling.
            if (e != null) base.OnSelectionChanged(e);

            // Selection principally should stay enabled as this control may be moved into Graph control
            // So graph will subscribe CollectionChanged event

            if (AutomaticSelectionMode)
            {
                // For example, one selected row gives false, and two or three selected rows give
                // true.
                IsSelectedOnly = SelectedItems.Count >= 2;
            }

            // The wait cursor is set on the main window because listeners may redraw while
            // handling the events below.
            MainWindow.Wnd.Cursor = Cursors.Wait;

            // Update collection in graph
            if (IsSelectedOnly)
            {
                // Select only selected rows
                InvokeCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset, null));
                InvokeCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, SelectedItems));
            }
            else
            {
                // Select ALL if change _preIsSelectedOnly = true to false only (first click in a row), if not no need to change anything
                // we need this ONLY because when we check (preview) the channel check box
                // can select another row and double select of rows happens in graph
                if (_preIsSelectedOnly)
                {
                    InvokeCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset, null));
                    if (Items.Count > 0) InvokeCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, Items));
                }
            }

            // Moving from two selected rows to one therefore sends all Items once, and a later
            // single click sends nothing.
            _preIsSelectedOnly = IsSelectedOnly;

            MainWindow.Wnd.Cursor = null;       // Set cursor to default 
        }

        /// <summary>
        /// Sends a list only when IsSelectedOnly differs from the mode of the last notification,
        /// then records the new mode; calling it again with no change sends nothing.
        /// </summary>
        public void RefreshSelectionChanged()
        {
            if (IsSelectedOnly && !_preIsSelectedOnly)
            {
                InvokeCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset, null));
                InvokeCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, SelectedItems));
            }
            if (!IsSelectedOnly && _preIsSelectedOnly)
            {
                InvokeCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset, null));
                InvokeCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, Items));
            }
            _preIsSelectedOnly = IsSelectedOnly;
        }

        /// <summary>
        /// This callback and the two below copy the new dependency-property value into the
        /// instance's CLR property.
        /// </summary>
        private static void OnIsSelectionEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            DataGridEx dg = o as DataGridEx;
            if (dg == null) return;
            bool o1 = (bool)e.NewValue;
            dg.IsSelectionEnabled = o1;
        }

        private static void OnHeaderWithChannelChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            DataGridEx dg = o as DataGridEx;
            if (dg == null) return;
            bool o1 = (bool)e.NewValue;
            dg.HeaderWithChannel = o1;
        }

        // Dependency

        private static void OnColumnsExChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Goes through the ColumnsEx setter so the grid's Columns are rebuilt to match the new
            // collection.
            DataGridEx dg = o as DataGridEx;
            if (dg == null) return;
            ObservableCollection<DataGridTextColumnEx> o1 = (ObservableCollection<DataGridTextColumnEx>)e.NewValue;
            dg.ColumnsEx = o1;
        }

        private static void OnIsSelectedOnlyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Writing back the same value raises no further change callback, so this does not
            // recurse.
            DataGridEx dg = o as DataGridEx;
            if (dg == null) return;
            bool o1 = (bool)e.NewValue;
            dg.IsSelectedOnly = o1;
        }

        /// <summary>
        /// With no subscribers the event is dropped, and events are delivered synchronously on the
        /// caller's thread.
        /// </summary>
        public void InvokeCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (CollectionChanged != null)
            {
                CollectionChanged(this, e);
            }
        }

        /// <summary>
        /// Sends all current Items to the listener and then clears the selection.
        /// </summary>
        private void ResetCollection()
        {
            // Recover graph
            InvokeCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset, null));
            InvokeCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, Items));
            SelectedItems.Clear();
        }

        /// <summary>
        /// Remove and other actions not tested below (Replace, Move) send nothing to the listener.
        /// </summary>
        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);

            // BEWARE: Within this method CHANGING items of grid are forbidden!
            // This tripple place scroll down grid and don't allow to update items

            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
            }
            else
            {
                // Items removed, empty Collection
                if ((e.Action == NotifyCollectionChangedAction.Reset) && (Items.Count == 0))
                {
                    // An empty Reset is passed on as is, and columns go back to their default
                    // visibility so the next data set can reveal only its own columns.
                    InvokeCollectionChanged(e);
                    InitVisibility();
                }
                else if ((e.Action == NotifyCollectionChangedAction.Reset) && (Items.Count != 0))
                {
                    //Add all elements into Graph on load
                    NewItemsAdded(new NewItemsEventArgs(Items));
                    // A Reset with rows, such as a fresh load, is sent to the chart as a Reset
                    // followed by one Add of all rows, or of the selected rows in selected-only mode.
                    InvokeCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset, null));
                    InvokeCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, IsSelectedOnly ? SelectedItems : (IList)Items));
                }
                else if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    // New rows can only reveal columns; nothing here hides a column again.
                    NewItemsAdded(new NewItemsEventArgs(e.NewItems));
                    // Only the last new row is scrolled to, and only when the user is already at
                    // the bottom.
                    ScrollIntoViewWhenAtBottom(e.NewItems[e.NewItems.Count - 1]);
                    // In selected-only mode the listener keeps showing the selection, so added
                    // rows are not passed on.
                    if (!IsSelectedOnly) InvokeCollectionChanged(e);
                    // Do nothing if _isSelectedOnly is true, selection is cleared while added new item
                }
            }
        }

        /// <summary>
        /// Scroll item into view if user has show that bottom part of dataGirdEx or don't if user look at mid
        /// </summary>
        /// <param name="item"></param>
        public void ScrollIntoViewWhenAtBottom(object item)
        {
            // Searches the grid's visual tree, so this returns null until a ScrollViewer has been
            // generated.
            ScrollViewer scrollViewer = Globals.FindVisualChild<ScrollViewer>(this);

            // Globals.IsUserVisible decides whether to continue; when it reports false, no
            // scrolling is done.
            if (!Globals.IsUserVisible(scrollViewer, this))
            {
                return; // Do nothin, no need to ScrollIntoView but be warned in this way
            }

            if (scrollViewer != null)
            {
                // Scrolls only when already at the bottom; for example, with ScrollableHeight 500
                // an offset of 500 follows new rows while 320 leaves the view where the user put
                // it.
                if (scrollViewer.VerticalOffset == scrollViewer.ScrollableHeight)
                {
                    try
                    {
                        // Shrink last added item(s) to visible region to bottom
                        this.ScrollIntoView(item);
                    }
                    catch (Exception ce)
                    {
                        // A scrolling failure is only traced and is not rethrown.
                        Trace.WriteLine("ERROR when scrolling down: " + ce);
                    }
                }
                else
                {
                    // Do nothing user has move
                }
            }            
        }

        /// <summary>
        /// For each DataRowView, any column whose SortMemberPath names a table column with a
        /// non-DBNull value in that row becomes Visible; items of other types are skipped.
        /// </summary>
        protected void NewItemsAdded(NewItemsEventArgs e)
        {
            if (e.NewItems == null) return;
            foreach (object obj in e.NewItems)
            {
                DataRowView o = obj as DataRowView;
                if (o == null) continue;

                foreach (DataGridColumn c in this.Columns)
                {
                    // These two index columns never have their visibility changed here.
                    if ((c.SortMemberPath == "LoggerTagIndex") || (c.SortMemberPath == "AnnotationIndex"))
                    {
                        continue;
                    }

                    // Columns whose SortMemberPath is not a column of the row's table are left
                    // alone.
                    if (!o.Row.Table.Columns.Contains(c.SortMemberPath)) continue;
                    else if (o[c.SortMemberPath] != System.DBNull.Value) c.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Looks up "DG_ScrollViewer" in the grid's template and then "PART_ColumnHeadersPresenter"
        /// in that control's template; returns null if either one is missing or the templates are
        /// not yet applied.
        /// </summary>
        private DataGridColumnHeadersPresenter GetColumnHeadersPresenter()
        {
            DataGridColumnHeadersPresenter dataGridColumnHeadersPresenter = null;

            Control scroll = base.Template.FindName("DG_ScrollViewer", this) as Control;
            if (scroll != null)
                dataGridColumnHeadersPresenter = scroll.Template.FindName("PART_ColumnHeadersPresenter", scroll) as DataGridColumnHeadersPresenter;

            return dataGridColumnHeadersPresenter;
        }

        /// <summary>
        /// Returns null when the presenter is missing or no header container exists at that index.
        /// </summary>
        public DataGridColumnHeader GetColumnHeader(int index)
        {
            DataGridColumnHeadersPresenter p = GetColumnHeadersPresenter();
            if (p != null)
            {
                return (DataGridColumnHeader)p.ItemContainerGenerator.ContainerFromIndex(index);
            }
            return null;
        }

        /// <summary>
        /// Gives the row whose Timestamp ticks equal xValue the highlight border and makes every
        /// other realized row's border transparent; for example, xValue 5000.0 matches a row with
        /// Ticks 5000.
        /// </summary>
        internal void HighlightRow(double xValue)
        {
            try
            {
                foreach (DataRowView view in Items)
                {
                    // A row without a DateTime Timestamp is treated as tick 0, so it matches only
                    // when xValue is 0.
                    DateTime time = view["Timestamp"] is DateTime ? (DateTime)view["Timestamp"] : new DateTime();
                    if (time.Ticks == xValue)
                    {
                        // Scroll into right level, magic

                        this.ScrollIntoView(view);
                        DataGridRow dgr = ItemContainerGenerator.ContainerFromItem(view) as DataGridRow;
                        if (dgr == null)
                        {
                            continue;
                        }
                        dgr.BorderBrush = RowHighlightBrush;
                    }
                    else
                    {
                        // Rows with no generated container are skipped, and an
                        // InvalidOperationException from the loop ends it silently and leaves
                        // later rows unchanged.
                        DataGridRow dgr = ItemContainerGenerator.ContainerFromItem(view) as DataGridRow;
                        if (dgr == null)
                        {
                            continue;
                        }
                        dgr.BorderBrush = Brushes.Transparent;
                    }
                }
            }
            catch (System.InvalidOperationException e) { }
        }
	}

    /// <summary>
    /// Carries the list that NewItemsAdded scans; a null list makes that method return at once.
    /// </summary>
    public class NewItemsEventArgs : EventArgs
    {
        public NewItemsEventArgs(IList newItems)
        {
            NewItems = newItems;
        }

        public IList NewItems { get; private set; }
    }

}
