// Stand-in for DynamicDataDisplay's graphs (see ChartPlotter.cs): the line, the markers, the cursor and the grid
// lines, each drawn by its own OnRender in the viewport.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>A graph of a data source, drawn in the viewport of its plotter.</summary>
    public abstract class PointsGraphBase : FrameworkElement, IPlotterElement
    {
        private IPointDataSource _dataSource;

        protected PointsGraphBase()
        {
            IsHitTestVisible = false;
        }

        protected Viewport2D Viewport { get; private set; }

        /// <summary>When set, the graph is clipped by its Clip geometry alone.</summary>
        public bool ManualClip { get; set; }

        public IPointDataSource DataSource
        {
            get => _dataSource;
            set
            {
                if (_dataSource != null) _dataSource.DataChanged -= OnDataChanged;
                _dataSource = value;
                if (_dataSource != null) _dataSource.DataChanged += OnDataChanged;
            }
        }

        private void OnDataChanged(object sender, EventArgs e)
        {
            if (Viewport != null) Viewport.DataChanged();
            else InvalidateVisual();
        }

        public void OnPlotterAttached(ChartPlotter plotter)
        {
            Viewport = plotter.Viewport;
            Viewport.Children.Add(this);
        }

        public void OnPlotterDetaching(ChartPlotter plotter)
        {
            plotter.Viewport.Children.Remove(this);
            Viewport = null;
        }

        protected List<Point> Points()
        {
            var points = new List<Point>();
            if (_dataSource == null)
                return points;
            using (var enumerator = _dataSource.GetEnumerator(new Context()))
            {
                var p = new Point();
                while (enumerator.MoveNext())
                {
                    enumerator.GetCurrent(ref p);
                    points.Add(p);
                }
            }
            return points;
        }

        protected bool CanDraw => Viewport != null && !Viewport.Output.IsEmpty && Viewport.Visible.Width > 0 && Viewport.Visible.Height > 0;
    }

    public class LineGraph : PointsGraphBase
    {
        internal Pen LinePen { get; set; }

        /// <summary>The number of points inside the visible X range.</summary>
        public int VisiblePoints
        {
            get
            {
                if (Viewport == null) return 0;
                var visible = Viewport.Visible;
                var count = 0;
                foreach (var p in Points())
                    if (p.X >= visible.Left && p.X <= visible.Right) count++;
                return count;
            }
        }

        internal Rect DataBounds()
        {
            var bounds = Rect.Empty;
            foreach (var p in Points())
                if (!double.IsNaN(p.X) && !double.IsNaN(p.Y)) bounds.Union(p);
            return bounds;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (!CanDraw || LinePen == null) return;
            var transform = Viewport.Transform;
            var points = Points();
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                for (var i = 0; i < points.Count; i++)
                {
                    var p = points[i].DataToScreen(transform);
                    if (i == 0) context.BeginFigure(p, false, false);
                    else context.LineTo(p, true, false);
                }
            }
            geometry.Freeze();
            drawingContext.DrawGeometry(null, LinePen, geometry);
        }
    }

    public class MarkerPointsGraph : PointsGraphBase
    {
        internal PointMarker Marker { get; set; }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (!CanDraw || Marker == null) return;
            var transform = Viewport.Transform;
            foreach (var p in Points())
                Marker.Render(drawingContext, p.DataToScreen(transform));
        }
    }

    /// <summary>Grid lines at the ticks of the plotter's axes.</summary>
    public class AxisGrid : FrameworkElement
    {
        private static readonly Pen LinePen = new Pen(new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80)), 1);

        public AxisGrid()
        {
            IsHitTestVisible = false;
        }

        internal AxisBase[] Axes { get; set; }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var viewport = Parent as Viewport2D;
            if (viewport == null || Axes == null || viewport.Output.IsEmpty) return;
            var transform = viewport.Transform;
            var output = viewport.Output;
            foreach (var axis in Axes)
                foreach (var tick in axis.Ticks())
                {
                    var p = (axis is HorizontalAxis ? new Point(tick, 0) : new Point(0, tick)).ViewportToScreen(transform);
                    if (axis is HorizontalAxis)
                        drawingContext.DrawLine(LinePen, new Point(p.X, output.Top), new Point(p.X, output.Bottom));
                    else
                        drawingContext.DrawLine(LinePen, new Point(output.Left, p.Y), new Point(output.Right, p.Y));
                }
        }
    }

    /// <summary>
    /// A cursor in the viewport: lines through Position and the texts of the data coordinates there. It follows the
    /// mouse over the viewport; a click hooks it in place, the next click or a double click frees it.
    /// </summary>
    public class CursorCoordinateGraph : Control, IPlotterElement
    {
        private Point _position;
        private bool _showHorizontalLine;
        private bool _showVerticalLine = true;
        private Viewport2D _viewport;
        private ChartPlotter _plotter;

        public CursorCoordinateGraph()
        {
            IsHitTestVisible = false;
        }

        public Func<double, string> XTextMapping { get; set; }
        public Func<double, string> YTextMapping { get; set; }
        public bool Hooked { get; private set; }

        public Point Position
        {
            get => _position;
            set { _position = value; InvalidateVisual(); }
        }

        public bool ShowHorizontalLine
        {
            get => _showHorizontalLine;
            set { _showHorizontalLine = value; InvalidateVisual(); }
        }

        public bool ShowVerticalLine
        {
            get => _showVerticalLine;
            set { _showVerticalLine = value; InvalidateVisual(); }
        }

        public void Remove() => _plotter?.Children.Remove(this);

        public void OnPlotterAttached(ChartPlotter plotter)
        {
            _plotter = plotter;
            _viewport = plotter.Viewport;
            _viewport.Children.Add(this);
            _viewport.MouseMove += ViewportMouseMove;
            _viewport.MouseLeftButtonDown += ViewportMouseLeftButtonDown;
        }

        public void OnPlotterDetaching(ChartPlotter plotter)
        {
            _viewport.MouseMove -= ViewportMouseMove;
            _viewport.MouseLeftButtonDown -= ViewportMouseLeftButtonDown;
            _viewport.Children.Remove(this);
            _viewport = null;
            _plotter = null;
        }

        private void ViewportMouseMove(object sender, MouseEventArgs e)
        {
            if (!Hooked)
                Position = e.GetPosition(_viewport);
        }

        private void ViewportMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Hooked = e.ClickCount == 1 && !Hooked;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (_viewport == null || _viewport.Output.IsEmpty) return;
            var output = _viewport.Output;
            var pen = new Pen(Foreground, 1) { DashStyle = DashStyles.Dash };
            if (ShowVerticalLine)
                drawingContext.DrawLine(pen, new Point(_position.X, output.Top), new Point(_position.X, output.Bottom));
            if (ShowHorizontalLine)
                drawingContext.DrawLine(pen, new Point(output.Left, _position.Y), new Point(output.Right, _position.Y));
            var data = _viewport.Transform.ScreenToViewport(_position);
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var xText = XTextMapping?.Invoke(data.X);
            if (xText != null)
                drawingContext.DrawText(Text(xText, dpi), new Point(_position.X + 4, output.Top + 4));
            var yText = YTextMapping?.Invoke(data.Y);
            if (yText != null)
                drawingContext.DrawText(Text(yText, dpi), new Point(_position.X + 4, _position.Y + 4));
        }

        private FormattedText Text(string text, double pixelsPerDip) => new FormattedText(text, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface("Consolas"), 11, Foreground, pixelsPerDip);
    }
}

namespace Microsoft.Research.DynamicDataDisplay.PointMarkers
{
    /// <summary>Draws the mark of one point.</summary>
    public abstract class PointMarker
    {
        public abstract void Render(DrawingContext drawingContext, Point screenPoint);
    }

    public class CirclePointMarker : PointMarker
    {
        public double Size { get; set; } = 5;
        public Brush Fill { get; set; } = Brushes.Red;

        public override void Render(DrawingContext drawingContext, Point screenPoint) =>
            drawingContext.DrawEllipse(Fill, null, screenPoint, Size / 2, Size / 2);
    }
}
