/*
 * Plots one numeric column of data-grid rows against each row's "Timestamp" as a line with point
 * markers. Rows come in through the grid's collection-change events or through Reload. Each value
 * is clamped to Minimum/Maximum, passed through Converter if one is set, and stored in a
 * timestamp-sorted list whose live key and value views feed the line graph. One viewport
 * restriction object holds the X and Y display ranges; ViewportUpdate, RestrictionsUpdate and
 * RefreshCurrentAxisRestrictions rewrite it. The Y-axis mode (fit to data, or fixed bounds set in
 * a dialog) is saved per Identifier in user settings and restored on the first Loaded event. Mouse
 * handlers on the axis strips move the cursor coordinate graphs, and the plot area itself consumes
 * drag and wheel events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Data;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.Charts;
using System.Windows.Input;
using System.Windows.Data;
using Microsoft.Research.DynamicDataDisplay.Charts.Navigation;
using System.Configuration;
using System.Diagnostics;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using System.Collections.Generic;
using System.Linq;
using Landezo.BindingConverter;
using System.Collections;
using System.Collections.Specialized;
using Landezo.Properties;

namespace Landezo.Controls.TimingDiagram
{
    public partial class TimingDiagram
    {
        /// <summary>
        /// Used only by the clipboard button; when it is null, that button does nothing.
        /// </summary>
        public DiagramContainer Container { get; set; }
        /// <summary>
        /// Prefix of the user-settings keys, e.g. "D1_CurrentMaximum"; when null or empty, settings
        /// are neither saved nor restored.
        /// </summary>
        public string Identifier { get; set; }
        /// <summary> Channel is the name of channel this diagram projects from. </summary>
        public string Channel { get; set; }

        /// <summary> Unit, from LANDEZO_LIB. </summary>
        public string Unit { get; set; }
        /// <summary> Unit, from .lang / .lang.default -file </summary>
        public string LocalizedUnit { get; set; }

        /// <summary> Label, from LANDEZO_LIB. </summary>
        public string Label { get; set; }
        /// <summary> Label, from .lang / .lang.default -file </summary>
        public string LocalizedLabel { get; set; }

        /// <summary>
        /// Name of the row column that is plotted. When it is empty, no rows are added and
        /// ViewportUpdate returns at once. It also names the viewport, with '-' replaced by '_'.
        /// </summary>
        public string ValueY { get; set; }
        /// <summary>
        /// Composite format for Y-axis labels, such as "{0:0.0}". Initialize tests it once, and
        /// InitializeUnitAndLabel derives CursorFormat from it.
        /// </summary>
        public string Format { get; set; }
        /// <summary>
        /// Copy of Format with every '#' turned into '0', so cursor labels always show the full
        /// digit count.
        /// </summary>
        public string CursorFormat { get; set; }

        /// <summary> Maximum of the Y-axis. </summary>
        public double Maximum { get; set; }
        /// <summary> Minimum of the Y-axis. </summary>
        public double Minimum { get; set; }
        /// <summary> Y-axis span. </summary>
        public double Span { get; set; }
        /// <summary> Parameter is 'too clever' with new Converter assignment -method -->> Use good old property instead.</summary>
        public IValueConverter Converter { get; set; }
        /// <summary> Parameter is 'too clever' with new Converter assignment -method -->> Use good old property instead.</summary>
        public string ConverterParameter { get; set; }

        /// <summary>
        /// While false, ViewportUpdate does nothing. The first Loaded event sets it back to true.
        /// </summary>
        public bool EnableViewportUpdate { get; set; }

        /// <summary>
        /// Forwards to the vertical cursor graph, which turns an X value in ticks into the text
        /// shown beside the cursor.
        /// </summary>
        public Func<double, string> CursorTextMapping
        {
            get => VerticalCursorCoordinateGraph.XTextMapping;
            set => VerticalCursorCoordinateGraph.XTextMapping = value;
        }

        /// <summary>
        /// X position in ticks of the marker found within 4 screen pixels of the mouse, or NaN when
        /// none matched; CheckMarkerSnapped writes it.
        /// </summary>
        public double SnappedXValue { get; set; }

        /// <summary>
        /// Hiding collapses the graph rather than merely hiding it, so it takes no layout space.
        /// </summary>
        public bool IsCursorCoordinateGraphVisible
        {
            get => VerticalCursorCoordinateGraph.Visibility == Visibility.Visible;
            set => VerticalCursorCoordinateGraph.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Value indicating whether the y-axis will automatically scale to the diagram content or user has defined fixed min or/and max values.</summary>
        public bool AllowDynamicYAxis { get; private set; }
        /// <summary>Different for fixed y-axis values</summary>
        public double CurrentMinimum { get; set; }
        /// <summary>Different for fixed y-axis values</summary>
        public double CurrentMaximum { get; set; }

        /// <summary>
        /// Write-only. True turns the X range restriction off, so the viewport is not held to it.
        /// False turns it on, which also lets GridNewItemsAdded trim old points.
        /// </summary>
        public bool EnableZooming
        {
            set
            {
                if (value)
                {
                    _restriction.XRange.IsEnabled = false;
                }
                else
                {
                    _restriction.XRange.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// When the line has more visible points than this, the marker dots are collapsed and only
        /// the line is drawn.
        /// </summary>
        private static readonly int MAX_VISIBLE_MARKERS = 250;
        /// <summary>
        /// Length of the running window: ViewportUpdate shows at most this many of the newest
        /// points, and points beyond it are dropped while the X restriction is enabled.
        /// </summary>
        private static readonly int MAX_RUNNING_ITEMS = 100;
        /// <summary>
        /// X coordinates are DateTime ticks (100 ns each); the default X window starts here.
        /// </summary>
        private static readonly DateTime Date2000 = new DateTime(2000, 1, 1, 0, 0, 0);
        /// <summary>
        /// Its brush is replaced on the first load by a frozen clone of Foreground.
        /// </summary>
        private readonly Pen _pen;
        private readonly Microsoft.Research.DynamicDataDisplay.PointMarkers.CirclePointMarker _marker;
        private readonly PenDescription _penDescription;
        /// <summary>Restriction with default values to begin with.</summary>
        private readonly ViewportAxesRangeRestriction _restriction;
        /// <summary>
        /// Keyed by row timestamp, so a row whose timestamp is already present is skipped rather
        /// than plotted twice.
        /// </summary>
        private readonly SortedList<DateTime, double> _sorted;
        private readonly EnumerableDataSource<DateTime> _dataX;
        private readonly EnumerableDataSource<double> _dataY;
        /// <summary>
        /// Pairs the two sources so each plotted point is (timestamp ticks, value).
        /// </summary>
        private readonly CompositeDataSource _data;
        private readonly Microsoft.Research.DynamicDataDisplay.LineAndMarker<Microsoft.Research.DynamicDataDisplay.MarkerPointsGraph> _lineGraph;
        /// <summary>
        /// Half-opaque white, painted behind an axis while the mouse is over it; the transparent
        /// brush below restores it on leave.
        /// </summary>
        private static readonly SolidColorBrush NonTransparentBrush = Microsoft.Research.DynamicDataDisplay.BrushHelper.MakeTransparent(new SolidColorBrush(Color.FromRgb(255, 255, 255)), 0.5);
        private static readonly SolidColorBrush TransparentBrush = Microsoft.Research.DynamicDataDisplay.BrushHelper.MakeTransparent(new SolidColorBrush(Color.FromRgb(125, 125, 125)), 0.0);
        private static readonly UnitToUnitStringConverter UnitToUnitStringConverter = new UnitToUnitStringConverter();
        /// <summary>
        /// Row source taken from the DataContext; Reload reads its items or its selection.
        /// </summary>
        private DataGridEx _grid;
        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree, so the one-time setup
        /// is guarded by this flag.
        /// </summary>
        private bool _isFirstLoad = true;

        #region Constructors

        /// <summary>
        /// The data sources must exist before InitializeComponent and Initialize run. Initialize
        /// ends in FitToView, which returns at once here because the control is not yet visible, so
        /// _lineGraph (still null at that point) is never touched.
        /// </summary>
        public TimingDiagram()
        {
            _pen = new Pen(Brushes.Yellow, 1) { DashStyle = DashStyles.Solid };
            _marker = new Microsoft.Research.DynamicDataDisplay.PointMarkers.CirclePointMarker { Size = 5 };
            _penDescription = new PenDescription();
            // Default window: X runs from Date2000 to 0.2 s later with span 0.5 s; Y runs from 0
            // to 100 with span 0.01.
            _restriction = new ViewportAxesRangeRestriction()
            {
                XRange = new DisplayRange(Date2000.Ticks, Date2000.Ticks + 2000000, 5000000),
                YRange = new DisplayRange(0, 100, 0.01)
            };
            _sorted = new SortedList<DateTime, double>();
            AllowDynamicYAxis = true;
            // NaN means no fixed Y bounds have been chosen yet; the axis dialog then starts from
            // the visible range.
            CurrentMinimum = CurrentMaximum = double.NaN;
            SnappedXValue = double.NaN;
            EnableViewportUpdate = true;

            // The sources wrap SortedList's live Keys and Values views, so changes to _sorted show
            // up after the next RaiseDataChanged without copying.
            _dataX = new EnumerableDataSource<DateTime>(_sorted.Keys);
            _dataY = new EnumerableDataSource<double>(_sorted.Values);
            _dataX.SetXMapping(x => x.Ticks);
            _dataY.SetYMapping(y => y);
            _data = new CompositeDataSource(_dataY, _dataX);
            DataContextChanged += TimeDiagram_DataContextChanged;
            InitializeComponent();
            Initialize();

            // Removes the plotter's default restrictions, so only _restriction limits the
            // viewport.
            plotter.Viewport.Restrictions.Clear();
            plotter.Viewport.Restrictions.Add(_restriction);
            plotter.Viewport.PropertyChanged += Viewport_PropertyChanged;

            _lineGraph = plotter.AddLineGraph(_data, _pen, _marker, _penDescription);
            // With manual clipping, the line and markers are clipped to the geometry set in
            // Viewport_PropertyChanged, RestrictionsUpdate and ViewportUpdate.
            _lineGraph.MarkerGraph.ManualClip = _lineGraph.LineGraph.ManualClip = true;
            plotter.Legend.Remove();
            // Builds the Y cursor label, e.g. CursorFormat "{0:0.0}" and unit "V" turn 12.34 into
            // "12.3 V"; returning null shows no label for NaN or when no format is set.
            HorizontalCursorCoordinateGraph.YTextMapping = y =>
            {
                if (y.IsNaN() || CursorFormat == null)
                    return null;
                return LocalizedUnit == null
                    ? string.Format(CursorFormat, y)
                    : string.Format(CursorFormat, y) + " " + LocalizedUnit;
            };
            // The vertical cursor shows only its X text.
            VerticalCursorCoordinateGraph.YTextMapping = y => null;
            // Both axis strips share the same handlers, which tell the strips apart by comparing
            // the sender.
            plotter.VerticalAxisNavigation.MouseEnter += AxisNavigation_MouseEnter;
            plotter.VerticalAxisNavigation.MouseLeave += AxisNavigation_MouseLeave;
            plotter.VerticalAxisNavigation.MouseMove += AxisNavigation_MouseMove;
            plotter.VerticalAxisNavigation.PreviewMouseDoubleClick += AxisNavigation_PreviewMouseDoubleClick;
            plotter.HorizontalAxisNavigation.MouseEnter += AxisNavigation_MouseEnter;
            plotter.HorizontalAxisNavigation.MouseLeave += AxisNavigation_MouseLeave;
            plotter.HorizontalAxisNavigation.MouseMove += AxisNavigation_MouseMove;
            plotter.HorizontalAxisNavigation.PreviewMouseDoubleClick += AxisNavigation_PreviewMouseDoubleClick;
            plotter.PreviewMouseWheel += PlotterPreviewMouseWheel;
            plotter.PreviewMouseMove += PlotterPreviewMouseMove;
            // The enter and leave handlers treat the axis-properties button as if it were the
            // vertical axis strip.
            AxisPropertiesBt.MouseEnter += AxisNavigation_MouseEnter;
            AxisPropertiesBt.MouseLeave += AxisNavigation_MouseLeave;
            AxisPropertiesBt.Click += AxisPropertiesBt_Click;
            Loaded += TimingDiagram_Loaded;
        }


        #endregion

        /// <summary>
        /// Removes each cursor graph and adds it again, so both end up after the line graph in the
        /// plotter's children.
        /// </summary>
        private void BringCursorsToFront()
        {
            HorizontalCursorCoordinateGraph.Remove();
            plotter.Children.Add(HorizontalCursorCoordinateGraph);
            VerticalCursorCoordinateGraph.Remove();
            plotter.Children.Add(VerticalCursorCoordinateGraph);
        }

        /// <summary>
        /// Writes each listed property through reflection as a string under
        /// "&lt;Identifier&gt;_&lt;name&gt;" and saves the settings. Only a ConfigurationException
        /// is caught and logged.
        /// </summary>
        private void PersistDiagramProperties()
        {
            if (string.IsNullOrEmpty(Identifier))
            {
                Trace.TraceError("Cannot save diagram properties to user settings: diagram has no Identifier.");
                return;
            }

            try
            {
                if (Settings.Default.DiagramSettings == null)
                {
                    Settings.Default.DiagramSettings =
                        new Localization.SerializableStringDictionary();
                }

                // These must be the exact names of public properties, because they are looked up
                // by reflection; ReviveDiagramProperties reads the same list.
                foreach (var key in new[]
                {
                    "AllowDynamicYAxis", "CurrentMaximum", "CurrentMinimum"
                })
                {
                    Settings.Default.DiagramSettings[Identifier + "_" + key] =
                        GetType().GetProperty(key).GetValue(this, null).ToString();
                }

                Settings.Default.Save();
            }
            catch(ConfigurationException ex)
            {
                Trace.TraceError("Save diagram properties failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reloads the settings from storage and sets each listed property whose key exists,
        /// parsing the stored text by the property's type (only bool and double are handled). Any
        /// exception is logged, and the bounds check and axis refresh below still run.
        /// </summary>
        private void ReviveDiagramProperties()
        {
            if (string.IsNullOrEmpty(Identifier))
                return;

            try
            {
                Settings.Default.Reload();

                if (Settings.Default.DiagramSettings == null)
                    return;

                foreach (var key in new[]
                {
                    "AllowDynamicYAxis", "CurrentMaximum", "CurrentMinimum"
                })
                {
                    if (!Settings.Default.DiagramSettings.ContainsKey(Identifier + "_" + key))
                    {
                        continue;
                    }
                    switch (GetType().GetProperty(key).PropertyType.Name)
                    {
                        case "Boolean":
                            GetType().GetProperty(key).SetValue(
                                this,
                                bool.Parse(Settings.Default.DiagramSettings[Identifier + "_" + key]),
                                null);
                            break;
                        case "Double":
                            GetType().GetProperty(key).SetValue(
                                this,
                                double.Parse(Settings.Default.DiagramSettings[Identifier + "_" + key]),
                                null);
                            break;
                        default:
                            Trace.TraceError(GetType().GetProperty(key).GetType() + " not supported.");
                            break;
                    }
                }
            }
            catch (ConfigurationException ex)
            {
                Trace.TraceError("revive diagram properties failed: " + ex.Message);
            }
            catch (Exception ex)
            {
                Trace.TraceError("revive diagram properties failed: " + ex.Message);
            }

            // An inverted pair, e.g. minimum 50 and maximum 10, falls back to Minimum/Maximum in
            // fit-to-data mode. Comparisons with NaN are false, so unset bounds pass through this
            // check.
            if (CurrentMinimum > CurrentMaximum)
            {
                CurrentMinimum = Minimum;
                CurrentMaximum = Maximum;
                AllowDynamicYAxis = true;
                Trace.TraceError("CurrentMinimum is larger than CurrentMaximum. Disabling fixed Y-axis.");
            }

            // Static and Dynamic show which Y-axis mode is active; exactly one of them is visible.
            Static.Visibility = AllowDynamicYAxis ? Visibility.Collapsed : Visibility.Visible;
            Dynamic.Visibility = !AllowDynamicYAxis ? Visibility.Collapsed : Visibility.Visible;
            RefreshCurrentAxisRestrictions();
        }

        /// <summary>
        /// Runs its setup once. Default restrictions are set before the saved settings are
        /// restored, so a saved fixed Y range overrides them. ViewportUpdate(false) then sets the X
        /// window from any data already loaded, without fitting.
        /// </summary>
        private void TimingDiagram_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isFirstLoad)
            {
                // The pen gets a clone so that freezing the pen does not also freeze the
                // Foreground brush.
                _pen.Brush = Foreground.Clone();
                _pen.Freeze();
                _marker.Fill = Foreground;
                _lineGraph.MarkerGraph.Visibility = Visibility.Visible;
                plotter.Foreground = Foreground;
                plotter.Viewport.AutoFitToView = true;
                plotter.Viewport.Name = ValueY?.Replace("-", "_");
                plotter.Viewport.ClipToBoundsFactor = 1.05;
                // The X restriction starts disabled, so points are not trimmed.
                _restriction.XRange.IsEnabled = false;
                EnableViewportUpdate = true;
                InitializeRestrictions();
                InitializeUnitAndLabel();
                ReviveDiagramProperties();
                BringCursorsToFront();
                ViewportUpdate(false);
            }
            _isFirstLoad = false;
        }

        /// <summary> Value visibility of the little vertical cursorcoordinategraph, result: >>SnappedXValue<< </summary>
        private void CheckMarkerSnapped(Point p)
        {
            // The context carries the current visible rectangle and output size, which the marker
            // data source needs in order to enumerate points.
            var context = new Context();
            context.ClearValues();
            context.VisibleRect = plotter.Viewport.Visible;
            context.Output = plotter.Viewport.Output;

            // The first marker within ±4 px of the mouse on screen wins, e.g. mouse X 100 snaps to
            // a marker at 103. A miss on every point leaves NaN. With no points at all, the
            // previous value stays.
            using (var enumerator = _lineGraph.MarkerGraph.DataSource.GetEnumerator(context))
            {
                var pt = new Point();
                while (enumerator.MoveNext())
                {
                    enumerator.GetCurrent(ref pt);
                    if (p.X + 4d > pt.ViewportToScreen(plotter.Viewport.Transform).X &&
                        p.X - 4d < pt.ViewportToScreen(plotter.Viewport.Transform).X)
                    {
                        SnappedXValue = pt.X;
                        return;
                    }
                    else
                        SnappedXValue = double.NaN;
                }
            }
        }

        /// <summary>
        /// Does nothing while the control is hidden. With fixed Y bounds it reuses the horizontal
        /// double-click logic, passing no event args, so only X is fitted and the Y bounds are
        /// kept.
        /// </summary>
        public void FitToView()
        {
            if (!IsVisible)
                return;
            if (AllowDynamicYAxis)
                plotter.FitToView();
            else
            {
                AxisNavigation_PreviewMouseDoubleClick(plotter.HorizontalAxisNavigation, null);
            }
            plotter.VerticalAxisNavigation.UpdateLayout();
            UpdateMarkersVisibility();
        }

        /// <summary>
        /// Ignored while the control is hidden or the output area has zero size, since no clip or
        /// visible-point count can be computed then.
        /// </summary>
        private void Viewport_PropertyChanged(object sender, ExtendedPropertyChangedEventArgs e)
        {
            if (Visibility != Visibility.Visible)
                return;
            if (plotter.Viewport.Output.Width == 0 ||
                plotter.Viewport.Output.Height == 0 ||
                plotter.Viewport.Output.IsEmpty)
                return;

            if (e.PropertyName.Equals("Visible"))
            {
                UpdateMarkersVisibility();
            }
            if (e.PropertyName.Equals("Output"))
            {
                // The clip extends half a marker (2.5 px for size 5) below the output, so the
                // lower half of a marker on the bottom edge stays visible.
                var geometry = new RectangleGeometry(new Rect(
                    plotter.Viewport.Output.X,
                    plotter.Viewport.Output.Y,
                    plotter.Viewport.Output.Width,
                    plotter.Viewport.Output.Height + _marker.Size / 2.0
                    ));

                _lineGraph.MarkerGraph.Clip = _lineGraph.LineGraph.Clip = geometry;
                UpdateMarkersVisibility();
            }
        }

        /// <summary>
        /// With zero visible points the current marker state is kept. Otherwise markers are shown
        /// up to 250 visible points and hidden beyond that, e.g. 300 hides them.
        /// </summary>
        private void UpdateMarkersVisibility()
        {
            if (_lineGraph.LineGraph.VisiblePoints == 0)
                return;
            _lineGraph.MarkerGraph.Visibility = _lineGraph.LineGraph.VisiblePoints > MAX_VISIBLE_MARKERS ?
                                        Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Re-localizes the unit and label, resets the Y range from the converted Minimum/Maximum,
        /// then rebuilds every point from the grid. All items are used, or only the selected ones
        /// when IsSelectedOnly is set. The Y span is reset only when at most one point exists.
        /// </summary>
        public void Reload()
        {
            InitializeUnitAndLabel();
            if(Converter != null)
            {
                // The converter must return a boxed double; any other result type makes these
                // casts throw.
                var min = (double)Converter.Convert(Minimum, typeof(double), ConverterParameter, null);
                var max = (double)Converter.Convert(Maximum, typeof(double), ConverterParameter, null);
                _restriction.YRange.End = max;
                _restriction.YRange.Start = min;
                if (_sorted.Keys.Count <= 1)
                    _restriction.YRange.Span = max - min;
                RefreshCurrentAxisRestrictions();
            }
            _sorted.Clear();

            if (_grid != null)
            {
                IList item;
                if (!_grid.IsSelectedOnly)
                {
                    System.Collections.IList items = _grid.Items;
                    item = items;
                }
                else
                    item = _grid.SelectedItems;

                GridNewItemsAdded(item);
            }
            _dataX.RaiseDataChanged();
        }

        /// <summary>
        /// Re-translates the label and unit. With a UnitConverter, the unit text comes from the
        /// unit-string converter instead of the translation table. Replacing '#' with '0' forces
        /// digits, e.g. "{0:#.##}" becomes "{0:0.00}" and 0.5 prints as "0.50" instead of ".5".
        /// </summary>
        public void InitializeUnitAndLabel()
        {
            if (!string.IsNullOrEmpty(Label))
                LocalizedLabel = Localization.Translate.Get(Label);
            if (!string.IsNullOrEmpty(Unit))
            {
                if (Converter is UnitConverter)
                    LocalizedUnit = (string)UnitToUnitStringConverter.Convert(Unit, typeof(string), null, null);
                else
                    LocalizedUnit = Localization.Translate.Get(Unit);
            }
            CursorFormat = Format;
            if (!string.IsNullOrEmpty(CursorFormat))
                CursorFormat = CursorFormat.Replace("#", "0");
        }

        /// <summary>
        /// Resets X to the default window of 0.2 s from Date2000 with span 0.5 s. Y is taken from
        /// Minimum/Maximum only when both are set and the axis fits to data; for example, -20 and
        /// 80 give a span of 100, run through Converter first if one is set. It ends with
        /// FitToView.
        /// </summary>
        private void InitializeRestrictions()
        {
            var max = Date2000.Ticks;
            var min = max + 2000000;
            if (_restriction.XRange != null)
            {
                _restriction.XRange.Start = max;
                _restriction.XRange.End = min;
                _restriction.XRange.Span = 5000000;
                _restriction.XRange.DbgDiagramName = _restriction.YRange.DbgDiagramName = ValueY;
            }
            if (_restriction.YRange != null)
            {
                if (!Minimum.IsNaN() && !Maximum.IsNaN() && AllowDynamicYAxis)
                {
                    if (Converter != null)
                    {
                        var min_ = (double)Converter.Convert(Minimum, typeof(double), ConverterParameter, null);
                        var max_ = (double)Converter.Convert(Maximum, typeof(double), ConverterParameter, null);
                        _restriction.YRange.Start = min_;
                        _restriction.YRange.End = max_;
                        _restriction.YRange.Span = max_ - min_;
                    }
                    else
                    {
                        _restriction.YRange.Start = Minimum;
                        _restriction.YRange.End = Maximum;
                        _restriction.YRange.Span = Maximum - Minimum;
                    }
                }
            }
            FitToView();
        }

        /// <summary>
        /// Installs the date formatter for X labels and, when Format is non-empty at this point, a
        /// formatter for Y labels. Formatting 1.0 once makes a malformed Format throw here, where
        /// it is logged and no Y formatter is installed. The lambda reads Format again for every
        /// label.
        /// </summary>
        private void Initialize()
        {
            InitializeRestrictions();
            dateAxis.LabelProvider.SetCustomFormatter(
                info => XLabelFormat((long)info.Tick)
                );
            try
            {
                if (Format != null)
                    string.Format(Format, 1.0);
                if (!string.IsNullOrEmpty(Format))
                    valueAxis.LabelProvider.SetCustomFormatter(
                        info => string.Format(Format, info.Tick));
            }
            catch (FormatException ex)
            {
                Trace.TraceError("Identifier: " + Identifier + ", Format: " + Format + "::" + ex.Message);
            }

            FitToView();
        }

        /// <summary>
        /// Shared by every instance; it only carries the value between the two statements of
        /// XLabelFormat.
        /// </summary>
        private static DateTime tmpDateTime;

        /// <summary>
        /// Ticks outside DateTime's range are clamped to its limits, because the DateTime
        /// constructor would throw for them. The label is the short date, a line break, then the
        /// long time, in the current culture.
        /// </summary>
        public static string XLabelFormat(long dateTimeTicks)
        {
            tmpDateTime = dateTimeTicks > DateTime.MaxValue.Ticks
                ? DateTime.MaxValue
                : dateTimeTicks < DateTime.MinValue.Ticks
                    ? DateTime.MinValue
                    : new DateTime(dateTimeTicks);
            return string.Format("{0:d}\n{0:T}", tmpDateTime);
        }

        /// <summary>As this is instantiated from dynamic UI element binding from front end, _grid -object needs to be set via this method.</summary>
        private void TimeDiagram_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var grid = e.NewValue as DataGridEx;
            if (grid == null)
                return;
            _grid = grid;
            if (!(Parent is DiagramContainer))
            _grid.CollectionChanged += GridCollectionChanged;
        }

        /// <summary>
        /// Keeps _sorted in step with the grid: Reset clears it, Remove drops the removed rows'
        /// timestamps, and Add goes through the same filter as Reload. Other actions are ignored.
        /// No data-changed notification is raised here, so the graph shows the change on the next
        /// RaiseDataChanged, as in ViewportUpdate or Reload.
        /// </summary>
        internal void GridCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Reset:
                    _sorted.Clear();
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (DataRowView row in e.OldItems)
                    {
                        if (row == null)
                        {
                            continue;
                        }
                        // Detached rows are skipped, because their field values may no longer be
                        // readable.
                        if (row.Row.RowState == DataRowState.Detached)
                            continue;
                        if (_sorted.ContainsKey((DateTime)row["Timestamp"]))
                            _sorted.Remove((DateTime)row["Timestamp"]);
                    }
                    break;
                case NotifyCollectionChangedAction.Add:
                    GridNewItemsAdded(e.NewItems);
                    break;
            }
        }

        /// <summary>
        /// Sets the X window from outside, in ticks, and copies Span into the Y restriction. This
        /// clip extends a full marker size below the output, unlike the half-size extension in
        /// Viewport_PropertyChanged.
        /// </summary>
        public void RestrictionsUpdate(double minTicks, double maxTicks)
        {
            _restriction.XRange.Start = minTicks;
            _restriction.XRange.End = maxTicks;
            _restriction.YRange.Span = Span;

            var geometry = new RectangleGeometry(new Rect(
                plotter.Viewport.Output.X,
                plotter.Viewport.Output.Y,
                plotter.Viewport.Output.Width,
                plotter.Viewport.Output.Height + _marker.Size
                ));

            _lineGraph.MarkerGraph.Clip = _lineGraph.LineGraph.Clip = geometry;
        }
        /// <summary>
        /// Returns the restriction's own range object, so changes made by the caller act on this
        /// diagram directly.
        /// </summary>
        public DisplayRange GetXRestrictions()
        {
            return _restriction.XRange;
        }

        /// <summary>
        /// Sets the X window from the stored points. With none, the defaults are restored. With
        /// one, the window is ±0.1 s (1,000,000 ticks) around it and the X restriction is enabled.
        /// With more, the window covers the newest 100 points plus a 2% margin: points 1 s apart
        /// spanning 99 s get 1.98 s added after the last. Fitting runs only when points exist and
        /// fitToView is true.
        /// </summary>
        public void ViewportUpdate(bool fitToView)
        {
            if (!EnableViewportUpdate)
                return;
            if (_restriction == null)
                return;
            if (string.IsNullOrEmpty(ValueY))
                return;

            if (_sorted.Keys.Count == 0)
            {
                InitializeRestrictions();
            }
            else
            {
                if (_sorted.Keys.Count == 1)
                {
                    var first = _sorted.Keys.First();
                    // Setting this to false enables the X restriction, so the ±0.1 s window
                    // applies.
                    EnableZooming = false;
                    _restriction.XRange.Start = first.Ticks - 1000000;
                    _restriction.XRange.End = first.Ticks + 1000000;
                }
                else
                {
                    // With 150 points, the window starts at key index 50, the 100th point counted
                    // back from the end.
                    var min = _sorted.Keys.Count > MAX_RUNNING_ITEMS
                        ? _sorted.Keys.ElementAt(_sorted.Keys.Count - MAX_RUNNING_ITEMS)
                        : _sorted.Keys.First();
                    var max = _sorted.Keys.Last();
                    var margin = (max.Ticks - min.Ticks) / 50;
                    _restriction.XRange.Start = min.Ticks;
                    _restriction.XRange.End = max.Ticks + margin;
                }

                _restriction.YRange.Span = Span;

                var geometry = new RectangleGeometry(new Rect(
                    plotter.Viewport.Output.X,
                    plotter.Viewport.Output.Y,
                    plotter.Viewport.Output.Width,
                    plotter.Viewport.Output.Height + _marker.Size
                    ));

                _lineGraph.MarkerGraph.Clip = _lineGraph.LineGraph.Clip = geometry;
                _dataX.RaiseDataChanged();

                if (fitToView)
                    FitToView();
            }
        }

        /// <summary>
        /// Adds a point for each row whose timestamp is new and whose ValueY cell is present and
        /// non-null. A DateTime cell is plotted as 1. A double cell that is not NaN is clamped and
        /// converted. Cells of any other type, including int or float, are skipped because the type
        /// check is exact. A null row ends the whole loop, and cast, null and argument errors only
        /// skip that row.
        /// </summary>
        private void GridNewItemsAdded(IList newItems)
        {
            if (string.IsNullOrEmpty(ValueY))
                return;
            foreach (DataRowView row in newItems)
            {
                if (row == null)
                    return;
                try
                {
                    if (!_sorted.ContainsKey((DateTime)row["Timestamp"]))
                    {
                        if (!row.DataView.Table.Columns.Contains(ValueY))
                        {
                            continue;
                        }
                        if (row[ValueY] == DBNull.Value || row[ValueY] == null)
                        {
                            continue;
                        }
                        if (row[ValueY].GetType() == typeof(DateTime))
                        {
                            _sorted.Add((DateTime)row["Timestamp"], 1);
                        }
                        else
                        {
                            if (row[ValueY].GetType() == typeof(double) && !((double)row[ValueY]).IsNaN())
                            {
                                // Out-of-range raw values are clamped to Maximum/Minimum. The
                                // clamped value goes through the Converter like any other value.
                                if ((double)row[ValueY] > Maximum)
                                {
                                    _sorted.Add((DateTime)row["Timestamp"], Converter != null ? (double)Converter.Convert(Maximum, typeof(double), ConverterParameter, null) : Maximum);
                                }
                                else if ((double)row[ValueY] < Minimum)
                                {
                                    _sorted.Add((DateTime)row["Timestamp"], Converter != null ? (double)Converter.Convert(Minimum, typeof(double), ConverterParameter, null) : Minimum);
                                }
                                else
                                {
                                    double converted = (Converter != null)
                                        ? (double)Converter.Convert(row[ValueY], typeof(double), ConverterParameter, null)
                                        : (double)row[ValueY];
                                    _sorted.Add((DateTime)row["Timestamp"], converted);
                                }
                                // Trims only while the X restriction is enabled, removing the
                                // oldest timestamps first, e.g. 103 points lose their 3 earliest.
                                if (_restriction.XRange.IsEnabled && _sorted.Count > MAX_RUNNING_ITEMS)
                                {
                                    while (_sorted.Count > MAX_RUNNING_ITEMS)
                                    {
                                        _sorted.RemoveAt(0);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (InvalidCastException) { }
                catch (NullReferenceException) { }
                catch (ArgumentException) { }
            }
        }

        private void ClipboardBt_Click(object sender, RoutedEventArgs e)
        {
            if (Container != null)
                Container.CopyToClipboard();
        }

        private void InfoBt_Click(object sender, RoutedEventArgs e)
        {
            // Opens the info window as a modal dialog owned by the main window.
            DiagramInfoWindow window = new DiagramInfoWindow
            {
                Owner = MainWindow.Wnd
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Linearly interpolates the stored points at x, given in ticks. The result is NaN when
        /// there are fewer than two points or x lies outside them. For points (0,10) and (10,30) at
        /// x = 5: slope 2, b = 0·2 − 10 = −10, y = 5·2 + 10 = 20. The loop does not stop at a
        /// match, so the last segment containing x supplies the value.
        /// </summary>
        public static double Yvalue(double x, TimingDiagram diagram)
        {
            IList<Point> list = new List<Point>();
            SortedList<DateTime, double> sorted = diagram._sorted;
            if (sorted == null)
                return double.NaN;

            foreach (KeyValuePair<DateTime, double> item in sorted)
            {
                list.Add(new Point(item.Key.Ticks, item.Value));
            }

            double y = double.NaN;
            for (int i = 0; i < list.Count; ++i)
            {
                if (i < list.Count - 1 && list[i].X <= x && list[i + 1].X >= x)
                {
                    double slope = (list[i + 1].Y - list[i].Y) / (list[i + 1].X - list[i].X);
                    double b = slope * list[i].X - list[i].Y;
                    y = x * slope - b;
                }
            }

            return y;
        }

        /// <summary>
        /// Snapping is checked on every move. With the left button down, the event goes on to the
        /// navigation only over an axis strip, and not over the vertical strip in fixed-Y mode.
        /// Everywhere else it is marked handled, so the plotter's own mouse handlers do not receive
        /// it.
        /// </summary>
        private void PlotterPreviewMouseMove(object sender, MouseEventArgs ev)
        {
            CheckMarkerSnapped(ev.MouseDevice.GetPosition(plotter.Viewport));

            if (ev.LeftButton != MouseButtonState.Pressed)
                return;

            if (((ChartPlotter)sender).VerticalAxisNavigation.IsMouseOver && !AllowDynamicYAxis)
            {
                ev.Handled = true;
            }
            else if (((ChartPlotter)sender).HorizontalAxisNavigation.IsMouseOver ||
                     ((ChartPlotter)sender).VerticalAxisNavigation.IsMouseOver)
            {
                return;
            }
            else
            {
                ev.Handled = true;
            }
        }

        /// <summary>
        /// Uses the same rules as the drag handler above: only the axis strips receive the wheel,
        /// and the vertical strip does not in fixed-Y mode.
        /// </summary>
        private void PlotterPreviewMouseWheel(object sender, MouseWheelEventArgs ev)
        {
            if (((ChartPlotter)sender).VerticalAxisNavigation.IsMouseOver && !AllowDynamicYAxis)
            {
                ev.Handled = true;
            }
            else if (((ChartPlotter)sender).HorizontalAxisNavigation.IsMouseOver ||
                     ((ChartPlotter)sender).VerticalAxisNavigation.IsMouseOver)
            {
                return;
            }
            else
            {
                ev.Handled = true;
            }
        }


        /// <summary>
        /// Fits one axis and keeps the other: the current Visible rectangle is saved, the view is
        /// fitted, then the other axis's position and size are put back. The vertical strip does
        /// nothing in fixed-Y mode. e may be null when FitToView calls this.
        /// </summary>
        private void AxisNavigation_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender.Equals(plotter.VerticalAxisNavigation))
            {
                if (e != null)
                    e.Handled = true;
                if (!AllowDynamicYAxis)
                {
                    return;
                }

                var bounds = new Rect(plotter.Viewport.Visible.X, plotter.Viewport.Visible.Y,
                                      plotter.Viewport.Visible.Width, plotter.Viewport.Visible.Height);
                plotter.FitToView();
                plotter.Viewport.Visible = new Rect(bounds.X, plotter.Viewport.Visible.Y,
                                                    bounds.Width, plotter.Viewport.Visible.Height);
            }
            if (sender.Equals(plotter.HorizontalAxisNavigation))
            {
                if (e != null)
                    e.Handled = true;
                var bounds = new Rect(plotter.Viewport.Visible.X, plotter.Viewport.Visible.Y,
                                     plotter.Viewport.Visible.Width, plotter.Viewport.Visible.Height);
                plotter.Viewport.FitToView();
                plotter.Viewport.Visible = new Rect(plotter.Viewport.Visible.X, bounds.Y,
                                                    plotter.Viewport.Visible.Width, bounds.Height);
            }
        }

        /// <summary>
        /// Highlights the strip under the mouse and shows its cursor; the hand cursor appears only
        /// when the Y axis fits to data. The plotter is found three levels up, and the direct casts
        /// throw if the two middle levels are not Grids. Entering through the properties button
        /// does not show the horizontal line.
        /// </summary>
        private void AxisNavigation_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender == AxisPropertiesBt)
                sender = plotter.VerticalAxisNavigation;
            var axisNavigation = sender as AxisNavigation;
            if (axisNavigation == null) return;
            if (AllowDynamicYAxis)
                axisNavigation.Cursor = Cursors.Hand;

            var chartPlotter =
                ((Grid)((Grid)axisNavigation.Parent).Parent).Parent as ChartPlotter;
            if (chartPlotter == null)
                return;
            if (axisNavigation.Orientation == Orientation.Vertical)
            {
                if (e.Source != AxisPropertiesBt)
                {
                    HorizontalLine.Visibility = Visibility.Visible;
                    HorizontalCursorCoordinateGraph.ShowHorizontalLine = true;
                }
                chartPlotter.VerticalAxis.Background = NonTransparentBrush;
            }
            if (axisNavigation.Orientation == Orientation.Horizontal)
            {
                VerticalCursorCoordinateGraph.Visibility = Visibility.Visible;
                chartPlotter.HorizontalAxis.Background = NonTransparentBrush;
            }
        }

        /// <summary>
        /// Clears both axis highlights at once and hides the horizontal cursor line. It then raises
        /// a synthetic MouseLeave on the horizontal cursor graph's parent, so leave handlers there
        /// run as well.
        /// </summary>
        private void AxisNavigation_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender == AxisPropertiesBt)
                sender = plotter.VerticalAxisNavigation;
            var axisNavigation = sender as AxisNavigation;
            if (axisNavigation == null) return;

            var chartPlotter =
                ((Grid)((Grid)axisNavigation.Parent).Parent).Parent as ChartPlotter;
            if (chartPlotter == null)
                return;
            chartPlotter.VerticalAxis.Background = TransparentBrush;
            chartPlotter.HorizontalAxis.Background = TransparentBrush;
            HorizontalLine.Visibility = Visibility.Hidden;
            HorizontalCursorCoordinateGraph.ShowHorizontalLine = false;
            ((FrameworkElement)HorizontalCursorCoordinateGraph.Parent).RaiseEvent(
                new MouseEventArgs(e.MouseDevice, e.Timestamp, e.StylusDevice)
                {
                    RoutedEvent = Mouse.MouseLeaveEvent
                });
        }

        /// <summary>
        /// Matches x against each marker's X with exact double equality, so it needs a value taken
        /// from the same data, such as SnappedXValue. When nothing matches, the cursor goes to
        /// (0,0). The vertical cursor and its line are shown in every case.
        /// </summary>
        public void SetCursorTo(double x)
        {
            Point position = new Point();
            var context = new Context();
            context.ClearValues();
            context.VisibleRect = plotter.Viewport.Visible;
            context.Output = plotter.Viewport.Output;
            using (var enumerator = _lineGraph.MarkerGraph.DataSource.GetEnumerator(context))
            {
                Point point = new Point();
                while (enumerator.MoveNext())
                {
                    enumerator.GetCurrent(ref point);
                    if (x == point.DataToViewport(plotter.Viewport.Transform).X)
                    {
                        position = point.DataToScreen(plotter.Viewport.Transform);
                        break;
                    }
                }
            }
            VerticalCursorCoordinateGraph.Position = position;
            VerticalCursorCoordinateGraph.Visibility = Visibility.Visible;
            VerticalCursorCoordinateGraph.ShowVerticalLine = true;
        }

        /// <summary>
        /// Over the vertical strip, the horizontal cursor follows the mouse's Y at a fixed X of 20.
        /// Over the horizontal strip, the vertical cursor follows the mouse's X and keeps its own
        /// Y, unless it is hooked.
        /// </summary>
        private void AxisNavigation_MouseMove(object sender, MouseEventArgs e)
        {
            if (sender == null)
                return;

            var position = VerticalCursorCoordinateGraph.Position;
            var pos = Mouse.GetPosition(sender as AxisNavigation);
            if (sender.Equals(plotter.VerticalAxisNavigation))
            {
                position.X = 20;
                position.Y = pos.Y;
                HorizontalCursorCoordinateGraph.Position = position;
            }
            if (sender.Equals(plotter.HorizontalAxisNavigation))
            {
                position.X = pos.X;
                if (!VerticalCursorCoordinateGraph.Hooked)
                    VerticalCursorCoordinateGraph.Position = position;
            }
        }

        /// <summary>
        /// The dialog starts from the current fixed bounds, or from the visible range where they
        /// are NaN. A checked box means fixed bounds, and an undecided box also counts as fixed.
        /// Only an explicit cancel (false) discards the change; otherwise the bounds and mode are
        /// applied and saved.
        /// </summary>
        private void AxisPropertiesBt_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AxisPropertiesDialog(
                CurrentMinimum.IsNaN() ? plotter.Viewport.Visible.Top : CurrentMinimum,
                CurrentMaximum.IsNaN() ? plotter.Viewport.Visible.Bottom : CurrentMaximum,
                Minimum,
                Maximum,
                LocalizedUnit,
                Converter,
                ConverterParameter)
            {
                AutoFitCb =
                {IsChecked = !AllowDynamicYAxis}
            };
            if (!(dialog.ShowDialog() ?? true))
                return;
            CurrentMinimum = dialog.MinValue;
            CurrentMaximum = dialog.MaxValue;
            AllowDynamicYAxis = !(dialog.AutoFitCb.IsChecked ?? true);
            Static.Visibility = AllowDynamicYAxis ? Visibility.Collapsed : Visibility.Visible;
            Dynamic.Visibility = !AllowDynamicYAxis ? Visibility.Collapsed : Visibility.Visible;

            RefreshCurrentAxisRestrictions();
            PersistDiagramProperties();
        }

        /// <summary>
        /// In fixed mode, the visible Y range becomes the converted bounds while X is kept, e.g.
        /// bounds 10 and 50 give Y 10 with height 40. In fit-to-data mode, the Y span is reset to
        /// Maximum − Minimum when no points exist, and the view is fitted.
        /// </summary>
        private void RefreshCurrentAxisRestrictions()
        {
            double min = CurrentMinimum;
            double max = CurrentMaximum;
            if (Converter != null)
            {
                min = (double)Converter.Convert(
                    CurrentMinimum, typeof(double), ConverterParameter, null);
                max = (double)Converter.Convert(
                CurrentMaximum, typeof(double), ConverterParameter, null);
            }
            if (!AllowDynamicYAxis)
            {
                _restriction.YRange.Span = Span;
                plotter.Viewport.Visible = new Rect(plotter.Viewport.Visible.X,
                    min,
                    plotter.Viewport.Visible.Width,
                    max - min);
            }
            else
            {
                if (_sorted.Count == 0)
                    _restriction.YRange.Span = Maximum - Minimum;
                plotter.Viewport.FitToView();
            }
        }

        /// <summary>
        /// True draws the vertical cursor in black, false in dark gray.
        /// </summary>
        internal void HighlightCursorCoordinateGraph(bool p)
        {
            VerticalCursorCoordinateGraph.Foreground = p ? Brushes.Black : Brushes.DarkGray;
        }
    }
}
