/*
 * Stacks several TimingDiagram plots over one shared horizontal axis, which is drawn by
 * EmptyDiagram from the XAML. Diagrams arrive through ItemsSource, and each one gets a checkbox;
 * the checkbox and the diagram's IsEnabled together drive that diagram's visibility. When the
 * DataContext is a DataGridEx, row changes are passed to the diagrams, and column visibility
 * enables or disables the matching diagram. Horizontal viewport changes on EmptyDiagram are copied
 * to the other visible diagrams, and their vertical axes are offset so they sit side by side. The
 * cursor label, grid row highlighting, the click-to-hook state and clipboard export all read the
 * shared _diagrams list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Common;
using Microsoft.Research.DynamicDataDisplay.Navigation;
using Landezo.BindingConverter;
using System.Windows.Media.Imaging;
using System.Collections.Specialized;
using Landezo.Models;

namespace Landezo.Controls.TimingDiagram
{
    public partial class DiagramContainer : UserControl
    {
        /// <summary>
        /// Setting this property (by XAML or binding) runs OnItemsSourceChanged, which copies the
        /// collection into the plain ItemsSource property below and wires every diagram in it.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(ObservableCollection<TimingDiagram>), typeof(DiagramContainer), new FrameworkPropertyMetadata(null, OnItemsSourceChanged));

        // Value converters
        private static readonly BooleanToVisibilityConverter BooleanToVisibilityConverter = new BooleanToVisibilityConverter();
        private static readonly LocalizationConverter LocalizationConverter = new LocalizationConverter();
        private static readonly MLogicConverter MLogicConverter = new MLogicConverter();

        /// <summary>
        /// Holds EmptyDiagram first, then the ItemsSource diagrams in collection order; layout
        /// margins and the snapped-x choice in CursorLabelFormat depend on this order.
        /// </summary>
        readonly List<TimingDiagram> _diagrams = new List<TimingDiagram>();
        /// <summary>
        /// Toggled by single clicks on a plot's navigation surface; while true, mouse move and
        /// leave leave the grid highlight alone and the cursor graph highlight is not updated.
        /// </summary>
        private bool _isHooked = false;
        /// <summary>
        /// Last x chosen by CursorLabelFormat; it is NaN when no visible diagram has a snapped x,
        /// and OnMouseMove maps NaN to row 0.
        /// </summary>
        private double _currentSnappedXValue;

        public DiagramContainer()
        {
            InitializeComponent();
            // EmptyDiagram is set up as the shared x-axis, showing only the grid and horizontal
            // axis.
            EmptyDiagram.Container = this;
            EmptyDiagram.plotter.BorderBrush = Brushes.Gray;
            EmptyDiagram.plotter.AxisGrid.Visibility = Visibility.Visible;
            EmptyDiagram.plotter.HorizontalAxis.Visibility = Visibility.Visible;
            EmptyDiagram.plotter.VerticalAxis.Visibility = Visibility.Collapsed;
            EmptyDiagram.plotter.VerticalAxisNavigation.Visibility = Visibility.Collapsed;
            EmptyDiagram.AxisPropertiesBtBackground.Visibility = Visibility.Hidden;
            EmptyDiagram.IsVisibleChanged += Diagram_IsVisibleChanged;
            // Only EmptyDiagram's viewport is observed, so range changes spread outward from it
            // alone.
            EmptyDiagram.plotter.Viewport.PropertyChanged += Viewport_PropertyChanged;
            EmptyDiagram.CursorTextMapping = value => CursorLabelFormat(value);
            _diagrams.Add(EmptyDiagram);
            // When the context is a grid, its row changes and each column's property changes are
            // subscribed so diagrams follow the table.
            DataContextChanged += (ob, ev) => 
            {
                if (DataContext is DataGridEx t)
                {
                    t.CollectionChanged += GridCollectionChanged;
                    foreach (DataGridTextColumnEx col in t.Columns)
                        col.PropertyChanged += ColPropertyChanged;
                }
                EmptyDiagram.DataContext = DataContext;
            };
        }

        /// <summary>
        /// Any property change on a column re-checks it: a diagram whose ValueY equals the column's
        /// SortMemberPath is enabled only while that column is Visible. A disabled diagram loses
        /// its checkbox through the IsEnabled binding and is skipped by GridCollectionChanged.
        /// </summary>
        private void ColPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var col = sender as DataGridTextColumnEx;
            if (null == col) return;

            foreach(var diagram in _diagrams)
                if (diagram.ValueY != null && diagram.ValueY.Equals(col.SortMemberPath))
                    diagram.IsEnabled = col.Visibility == Visibility.Visible;
        }

        /// <summary>
        /// The empty body means the base UserControl handling of visual child changes is not run.
        /// </summary>
        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
        }

        public ObservableCollection<TimingDiagram> ItemsSource { get; set; }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var me = (DiagramContainer)d;
            if (me == null) return;
            var controls = (ObservableCollection<TimingDiagram>)e.NewValue;
            me.ItemsSource = controls;

            // Each diagram is added after EmptyDiagram in _diagrams, linked back to this
            // container, and subscribed for visibility and axis-size changes, so the layout can be
            // recomputed.
            foreach (TimingDiagram control in controls)
            {
                var diagram = control as TimingDiagram;
                if (diagram == null) return;
                me._diagrams.Add(diagram);
                diagram.Container = me;
                diagram.IsVisibleChanged += me.Diagram_IsVisibleChanged;
                diagram.plotter.VerticalAxisNavigation.SizeChanged += me.VerticalAxisNavigation_SizeChanged;
                diagram.CursorTextMapping = value => me.CursorLabelFormat(value);


                // The name uses the count after the add, so the first item is named "Cb2", because
                // EmptyDiagram is already counted.
                var checkbox = new CheckBox()
                {
                    Name = "Cb" + me._diagrams.Count,
                    Margin = new Thickness(5),
                    IsChecked = false
                };

                // The diagram's Visibility comes from two inputs, the checkbox's IsChecked and the
                // diagram's IsEnabled, each converted to Visibility and combined by
                // MLogicConverter; checkboxes start unchecked.
                var binding = new MultiBinding() { Converter = MLogicConverter};
                binding.Bindings.Add(new Binding("IsChecked") { Source = checkbox, Converter = BooleanToVisibilityConverter });
                binding.Bindings.Add(new Binding("IsEnabled") { Source = diagram, Converter = BooleanToVisibilityConverter });
                diagram.SetBinding(VisibilityProperty, binding);
                // Tag keeps a link from the diagram to its checkbox.
                diagram.Tag = checkbox;
                
                me.Checkboxes.Children.Add(checkbox);
                me.Diagrams.Children.Add(diagram);

                diagram.DataContext = me.DataContext;
                // Set up a binding between the content of the checkbox and the plotter

                checkbox.SetBinding(ContentProperty, new Binding() { Source = diagram });
                checkbox.SetBinding(ForegroundProperty, new Binding("Foreground") { Source = diagram });
                checkbox.SetBinding(VisibilityProperty, new Binding("IsEnabled") { Source = diagram, Converter = BooleanToVisibilityConverter });
            }
            // Removing and re-adding moves EmptyDiagram to the last child of the Diagrams panel,
            // after every item diagram.
            me.Diagrams.Children.Remove(me.EmptyDiagram);
            me.Diagrams.Children.Add(me.EmptyDiagram);

        }

        public void Refresh()
        {
            // Cannot use binding refresh functions here, since this is callback trigger case
            // instead use this hack, same idea of calling DependencyProperty.Refeash
            // Re-evaluate the data context on style refresh
            foreach (var cb in Checkboxes.Children)
            {
                // Every child of Checkboxes must be a CheckBox with a Content binding, because
                // both the cast and the ParentBinding access rely on it.
                var be = BindingOperations.GetBindingExpression((DependencyObject)cb, ContentProperty);
                ((CheckBox)cb).SetValue(ContentProperty, null);
                ((CheckBox)cb).SetBinding(ContentProperty, be.ParentBinding);
            }
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Only clicks that land on a plot's MouseNavigation surface count, so clicks on
            // checkboxes or axes leave the hook alone.
            if (!(e.OriginalSource is MouseNavigation))
                return;

            // In a double click, the first press (ClickCount 1) toggles the hook and the second
            // (ClickCount 2) fits the view and clears it, so the hook always ends false.
            if (e.ClickCount > 1)
            {
                FitToView();
                e.Handled = true;
                _isHooked = false;
            }
            else if (e.ClickCount == 1)
            {
                _isHooked = !_isHooked;
            }
        }

        /// <summary>
        /// Leaving the control resets the grid highlight to row 0 unless a click has hooked the
        /// current row.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            var vm = DataContext as DataGridEx;
            if (_isHooked)
                return;
            vm?.HighlightRow(0);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var vm = DataContext as DataGridEx;
            if (vm == null)
                return;
            if (_isHooked)
            {
                e.Handled = true;
                return;
            }
            // The x value was stored by the latest CursorLabelFormat call, so the highlight
            // follows the snapped cursor position.
            vm.HighlightRow(double.IsNaN(_currentSnappedXValue)?0: _currentSnappedXValue);
        }

        private void GridCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any row change hides the cursor coordinate graph until the cursor moves again.
            EmptyDiagram.IsCursorCoordinateGraphVisible = false;
            if (e.Action == NotifyCollectionChangedAction.Add) // New record is appended
            {
                // For appends, new args carry only the action and the new items; EmptyDiagram
                // processes them first so its x restrictions are current before the others are
                // clamped to them.
                EmptyDiagram.GridCollectionChanged(sender, new NotifyCollectionChangedEventArgs(e.Action, e.NewItems));
                // The viewport is updated with false before the other diagrams are refreshed and
                // with true after they are all clamped.
                EmptyDiagram.ViewportUpdate(false);
                foreach (var diagram in _diagrams)
                {
                    if(!diagram.IsEnabled) continue;
                    if (diagram == EmptyDiagram)
                    {
                        continue;
                    }
                    diagram.GridCollectionChanged(sender, new NotifyCollectionChangedEventArgs(e.Action, e.NewItems));
                    // Each enabled diagram is clamped to EmptyDiagram's current x range, keeping
                    // every plot on the same time span.
                    diagram.RestrictionsUpdate(EmptyDiagram.GetXRestrictions().Start, EmptyDiagram.GetXRestrictions().End);
                }
                EmptyDiagram.ViewportUpdate(true);
            }
            else // Some records are deleted or modified
            {
                // For removals and edits the original args are passed on, and EmptyDiagram's
                // viewport is refreshed before the others are clamped.
                EmptyDiagram.GridCollectionChanged(sender, e);
                EmptyDiagram.ViewportUpdate(true);
                foreach (var diagram in _diagrams)
                {
                    if (!diagram.IsEnabled) continue;
                    if (diagram == EmptyDiagram)
                    {
                        continue;
                    }
                    diagram.GridCollectionChanged(sender, e);
                    diagram.RestrictionsUpdate(EmptyDiagram.GetXRestrictions().Start, EmptyDiagram.GetXRestrictions().End);
                }
            }
        }

        public void FitToView()
        {
            // Every diagram reloads, including disabled ones and EmptyDiagram, before EmptyDiagram
            // fits its range.
            foreach (var diagram in _diagrams)
                diagram.Reload();
            EmptyDiagram.FitToView();
        }

        /// <summary>
        /// Builds the cursor tooltip in three passes over the visible diagrams. The first pass
        /// picks the first non-NaN SnappedXValue in list order, the second measures column widths,
        /// and the third writes one aligned line per diagram that has a value. It returns null if
        /// no diagram produced a line.
        /// </summary>
        private string CursorLabelFormat(double xValue)
        {
            var idLabel = "";
            var isAnySeriesAtX = false;
            var maxLocalizedWidth = 0;
            var maxValueWidth = 0;
            var nanAssignment = double.NaN;

            foreach (var diagram in _diagrams)
            {
                if (diagram.Visibility != Visibility.Visible)
                    continue;
                
                if(MathHelper.IsNaN(nanAssignment) && !MathHelper.IsNaN(diagram.SnappedXValue))
                    nanAssignment = diagram.SnappedXValue;
            }

            _currentSnappedXValue = nanAssignment;
            foreach (var diagram in _diagrams)
            {
                if (diagram.Visibility != Visibility.Visible)
                    continue;

                // Falls back to the raw cursor x only when no visible diagram snapped.
                xValue = MathHelper.IsNaN(nanAssignment)?xValue:nanAssignment;
                var yValue = TimingDiagram.Yvalue(xValue, diagram);
                if (!string.IsNullOrEmpty(diagram.LocalizedLabel))
                {
                    // The label width counts diagrams whose y is NaN too, so padding can be wider
                    // than the printed lines need.
                    maxLocalizedWidth = diagram.LocalizedLabel.Length > maxLocalizedWidth ? diagram.LocalizedLabel.Length : maxLocalizedWidth;
                }

                if (MathHelper.IsNaN(yValue))
                    continue;
                if (diagram.CursorFormat == null)
                    continue;
                var valueText = string.Format(diagram.CursorFormat, yValue);
                if (!string.IsNullOrEmpty(valueText))
                maxValueWidth = maxValueWidth > valueText.Length ? maxValueWidth : valueText.Length;
            }

            foreach (var diagram in _diagrams)
            {
                if (diagram.Visibility != Visibility.Visible)
                    continue;
                xValue = MathHelper.IsNaN(nanAssignment) ? xValue : nanAssignment;
                var yValue = TimingDiagram.Yvalue(xValue, diagram);
                // While hooked, the highlight state of each cursor graph stays frozen.
                if(!_isHooked)
                    diagram.HighlightCursorCoordinateGraph(!MathHelper.IsNaN(nanAssignment));
                
                if (!MathHelper.IsNaN(yValue) && !string.IsNullOrEmpty(diagram.LocalizedLabel) && diagram.CursorFormat != null)
                {
                    var label = diagram.LocalizedLabel;
                    // Slow, but no need to be real time, or can improve by using Caliburn.Micro
                    idLabel += label.PadRight(maxLocalizedWidth, ' ') + ": " + string.Format(diagram.CursorFormat, yValue).PadLeft(maxValueWidth, ' ') + " " + diagram.LocalizedUnit + "\n";
                    isAnySeriesAtX = true;
                }
            }
            if (!isAnySeriesAtX)
                return null;
            // Show the x:label body
            var differentialFormat = TimingDiagram.XLabelFormat((long)xValue).Replace('\n', ' ');
            idLabel += "\n" + differentialFormat;
            return idLabel;
        }

        private void Diagram_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs for each item diagram whenever any diagram's visibility changes. It hides the
            // legend, grid and border, and keeps a visible diagram's horizontal axis Hidden so it
            // still reserves space, or Collapsed otherwise.
            for (int i = _diagrams.Count-1; i >= 0; i--)
            {
                var control = _diagrams[i];
                if (control == EmptyDiagram)
                {
                    continue;
                }
                control.plotter.LegendVisible = false;
                control.plotter.HorizontalAxis.Visibility = control.IsVisible ? Visibility.Hidden: Visibility.Collapsed;
                control.plotter.HorizontalAxisNavigation.Visibility = control.IsVisible ? Visibility.Hidden : Visibility.Collapsed;
                control.plotter.AxisGrid.Visibility = Visibility.Collapsed;
                control.plotter.BorderBrush = Brushes.Transparent;
            }
            var diagram = sender as TimingDiagram;
            // A diagram that has just become visible is clamped to the shared x range and the
            // shared viewport is refreshed.
            if (diagram.IsVisible)
            {
                diagram.RestrictionsUpdate(EmptyDiagram.GetXRestrictions().Start, EmptyDiagram.GetXRestrictions().End);
                EmptyDiagram.ViewportUpdate(true);
            }
            // Called with null arguments only to recompute margins, since visibility changes the
            // set of axes that take space.
            VerticalAxisNavigation_SizeChanged(null, null);
        }

        // Prevent navigation range inconsistency
        private void VerticalAxisNavigation_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double pos = 0, w = 0;
            TimingDiagram visi = null;
            // Each visible item diagram is shifted right by the total vertical axis width of the
            // visible diagrams before it. For example, with axis widths 40 and 30, the left
            // margins are 0 and 40, and EmptyDiagram gets 70.
            foreach (var control in _diagrams)
            {
                if (!control.IsVisible) continue;
                if (control == EmptyDiagram)
                    continue;
                visi = control;
                control.Margin = new Thickness(pos, 0, 0, 5);
                w = control.plotter.VerticalAxis.ActualWidth;
                pos += w;
            }
            EmptyDiagram.Margin = new Thickness(pos , 0, 0, 5);

            // Assign the common graph x-axis
            pos = 0;
            // Walking backwards, each vertical axis gets a right margin equal to the widths of the
            // later visible axes. With the same widths, the second axis gets 0 and the first gets
            // 30.
            for (int i = _diagrams.Count - 1; i >= 0; i--)
            {
                var control = _diagrams[i];
                if (!control.IsVisible) continue;
                if (control == EmptyDiagram)
                    continue;
                visi = control;
                control.plotter.VerticalAxis.Margin = new Thickness(0, 0, pos, 0);
                pos += control.plotter.VerticalAxis.ActualWidth;
            }
        }

        private void Viewport_PropertyChanged(object sender, ExtendedPropertyChangedEventArgs e)
        {
            // View port range changed by any plotter, need to synchronise with all others
            if (!e.PropertyName.Equals("Visible"))
                return;

            // Only Left and Width are copied; each diagram keeps its own Y and Height, so vertical
            // scales stay independent.
            var rect = (Rect)e.NewValue;
            foreach (var control in _diagrams)
            {
                if (!control.IsVisible) continue;
                // The viewport that raised the change is skipped, so it is not set back to itself.
                if (control.plotter.Viewport.Equals(sender))
                    continue;
                control.plotter.Viewport.Visible = new Rect(rect.Left, control.plotter.Viewport.Visible.Y, rect.Width, control.plotter.Viewport.Visible.Height);
            }
        }

        public void CopyToClipboard()
        {
            var textStackPanel = new StackPanel() { Orientation = Orientation.Horizontal };
            foreach (var series in _diagrams)
            {
                // Interactive parts (keys, axis buttons, checkboxes) are hidden, and a row of
                // colored labels is built with "label [unit]" for each visible diagram, prefixed
                // by the channel when the device is multi-channel.
                if (series.IsVisible == false) continue;
                series.KeysPanel.Visibility = Visibility.Hidden;
                series.AxisPropertiesBtBackground.Visibility = Visibility.Hidden;
                Checkboxes.Visibility = Visibility.Hidden;
                var label = series.LocalizedLabel + " [" + series.LocalizedUnit + "]";
                if (DeviceModel.Instance.IsMultiChannel) label = "(" + series.Channel + ") " + label;
                textStackPanel.Children.Add(new Label() { Content = label, Foreground = series.Foreground });
            }
            LayoutRoot.Children.Add(textStackPanel);

            // In order to render the UIElement we need to call Measure 
            // and Arrange so make sure that the UIElement knows its size.
            var size = RenderSize;
            // Measure and Arrange at the current size lay out the temporary label row before
            // rendering.
            Measure(size);
            Arrange(new Rect(size));

            Rect bounds = new Rect(size);

            var topLeft = bounds.TopLeft;
            var bottomRight = bounds.BottomRight;

            // The rectangle covers the whole render size, so the crop keeps the full bitmap.
            var rect = new Rect(topLeft, bottomRight).ToInt32Rect();

            var renderTargetBitmap =
              new RenderTargetBitmap(
                                  (int)(size.Width * 1),
                                  (int)(size.Height * 1),
                                  96,
                                  96,
                                  PixelFormats.Default);

            DrawingVisual drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();
            // A white rectangle is rendered first, so transparent areas of the control come out
            // white in the image.
            drawingContext.DrawRectangle(Brushes.White, null, new Rect(0.0, 0.0, size.Width, size.Height));
            drawingContext.Close();
            renderTargetBitmap.Render(drawingVisual);

            renderTargetBitmap.Render(this);

            // Restores the hidden parts once the bitmap holds the rendered image.
            foreach (var series in _diagrams)
            {
                series.KeysPanel.Visibility = Visibility.Visible;
                // The empty top diagram keeps its axis button hidden, as the constructor set it.
                series.AxisPropertiesBtBackground.Visibility = series == EmptyDiagram ? Visibility.Hidden : Visibility.Visible;
            }

            Clipboard.Clear();
            Clipboard.SetImage(new CroppedBitmap(renderTargetBitmap, rect));

            LayoutRoot.Children.Remove(textStackPanel);
            Checkboxes.Visibility = Visibility.Visible;

            // A one-shot three-second timer hides the confirmation message. System.Timers.Timer
            // raises Elapsed off the UI thread, so the change goes through App.GuiInvoke.
            var tmr = new Timer(3000) { AutoReset = false };
            EmptyDiagram.InstantMessageBorder.Visibility = Visibility.Visible;
            tmr.Elapsed += ((object o, ElapsedEventArgs ev) => App.GuiInvoke(() => { EmptyDiagram.InstantMessageBorder.Visibility=Visibility.Collapsed; }));
            tmr.Start();
        }
    }

}
