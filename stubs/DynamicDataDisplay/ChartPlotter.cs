// Stand-in for DynamicDataDisplay (Microsoft.Research.DynamicDataDisplay), a charting library that no package
// registry serves here. A renderer: a plain stand-in that keeps the data and draws lines, markers, axes and
// cursors itself, with only the members that TimingDiagram, DiagramContainer and ViewportAxesRangeRestriction call.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Charts.Navigation;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.Navigation;
using Microsoft.Research.DynamicDataDisplay.PointMarkers;

[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]
[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay.Charts")]

namespace Microsoft.Research.DynamicDataDisplay
{
    /// <summary>A child of a ChartPlotter; it places itself in the plotter when added to its Children.</summary>
    public interface IPlotterElement
    {
        void OnPlotterAttached(ChartPlotter plotter);
        void OnPlotterDetaching(ChartPlotter plotter);
    }

    /// <summary>
    /// A chart: the viewport in the middle, the vertical axis left of it, the time axis below it. Each axis sits in a
    /// Grid with its navigation strip over it, and those Grids sit in the plotter's root Grid.
    /// </summary>
    [ContentProperty("Children")]
    public class ChartPlotter : ContentControl
    {
        private readonly Grid _root = new Grid();
        private readonly Grid _horizontalHost = new Grid();
        private readonly Grid _verticalHost = new Grid();
        private HorizontalAxis _horizontalAxis;
        private VerticalAxis _verticalAxis;

        public ChartPlotter()
        {
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _root.ColumnDefinitions.Add(new ColumnDefinition());
            _root.RowDefinitions.Add(new RowDefinition());
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var border = new Border { BorderThickness = new Thickness(1), Child = Viewport };
            border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { Source = this });
            Grid.SetColumn(border, 1);
            Grid.SetColumn(_horizontalHost, 1);
            Grid.SetRow(_horizontalHost, 1);
            _root.Children.Add(_verticalHost);
            _root.Children.Add(border);
            _root.Children.Add(_horizontalHost);
            Content = _root;

            Viewport.Children.Add(AxisGrid);
            Viewport.Children.Add(Legend);
            Viewport.Children.Add(new MouseNavigation());
            MainHorizontalAxis = new HorizontalAxis();
            MainVerticalAxis = new VerticalAxis();
            _horizontalHost.Children.Add(HorizontalAxisNavigation);
            _verticalHost.Children.Add(VerticalAxisNavigation);
            HorizontalAxisNavigation.Viewport = VerticalAxisNavigation.Viewport = Viewport;

            Children = new ObservableCollection<IPlotterElement>();
            Children.CollectionChanged += (o, e) =>
            {
                if (e.OldItems != null)
                    foreach (IPlotterElement element in e.OldItems) element.OnPlotterDetaching(this);
                if (e.NewItems != null)
                    foreach (IPlotterElement element in e.NewItems) element.OnPlotterAttached(this);
            };
        }

        public ObservableCollection<IPlotterElement> Children { get; }
        public Viewport2D Viewport { get; } = new Viewport2D();
        public AxisGrid AxisGrid { get; } = new AxisGrid();
        public Legend Legend { get; } = new Legend();
        public AxisNavigation HorizontalAxisNavigation { get; } = new AxisNavigation(Orientation.Horizontal);
        public AxisNavigation VerticalAxisNavigation { get; } = new AxisNavigation(Orientation.Vertical);
        public HorizontalAxis HorizontalAxis => _horizontalAxis;
        public VerticalAxis VerticalAxis => _verticalAxis;

        public bool LegendVisible
        {
            get => Legend.Visibility == Visibility.Visible;
            set => Legend.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        public HorizontalAxis MainHorizontalAxis
        {
            get => _horizontalAxis;
            set { _horizontalAxis = PlaceAxis(_horizontalHost, _horizontalAxis, value); AxisGrid.Axes = new AxisBase[] { _horizontalAxis, _verticalAxis }; }
        }

        public VerticalAxis MainVerticalAxis
        {
            get => _verticalAxis;
            set { _verticalAxis = PlaceAxis(_verticalHost, _verticalAxis, value); AxisGrid.Axes = new AxisBase[] { _horizontalAxis, _verticalAxis }; }
        }

        private T PlaceAxis<T>(Grid host, T old, T axis) where T : AxisBase
        {
            if (old != null) host.Children.Remove(old);
            host.Children.Insert(0, axis);
            axis.Viewport = Viewport;
            return axis;
        }

        public void FitToView() => Viewport.FitToView();

        /// <summary>Adds a line through the points of the data source and a marker on each point.</summary>
        public LineAndMarker<MarkerPointsGraph> AddLineGraph(IPointDataSource dataSource, Pen linePen, PointMarker marker, PenDescription description)
        {
            var result = new LineAndMarker<MarkerPointsGraph> {
                LineGraph = new LineGraph { DataSource = dataSource, LinePen = linePen },
                MarkerGraph = new MarkerPointsGraph { DataSource = dataSource, Marker = marker }
            };
            Children.Add(result.LineGraph);
            Children.Add(result.MarkerGraph);
            return result;
        }
    }

    /// <summary>The legend area of a plotter; it lists nothing in this stand-in.</summary>
    public class Legend : Control
    {
        public void Remove() => (Parent as Panel)?.Children.Remove(this);
    }

    /// <summary>The description of a line for the legend.</summary>
    public class PenDescription
    {
    }

    public class LineAndMarker<T>
    {
        public LineGraph LineGraph { get; set; }
        public T MarkerGraph { get; set; }
    }

    public class ExtendedPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        public ExtendedPropertyChangedEventArgs(string propertyName, object newValue) : base(propertyName)
        {
            NewValue = newValue;
        }

        public object NewValue { get; }
    }

    public static class BrushHelper
    {
        public static SolidColorBrush MakeTransparent(SolidColorBrush brush, double opacity)
        {
            var color = brush.Color;
            color.A = (byte)Math.Round(255 * opacity);
            return new SolidColorBrush(color);
        }
    }

    public static class MathHelper
    {
        public static bool IsNaN(this double value) => double.IsNaN(value);
    }

    /// <summary>Maps viewport coordinates (the Visible rect, Y up) to screen coordinates (the Output rect, Y down).</summary>
    public class CoordinateTransform
    {
        internal CoordinateTransform(Rect visible, Rect output)
        {
            Visible = visible;
            Output = output;
        }

        internal Rect Visible { get; }
        internal Rect Output { get; }

        internal Point ViewportToScreen(Point p) => new Point(
            Output.X + (p.X - Visible.X) / Visible.Width * Output.Width,
            Output.Y + (Visible.Y + Visible.Height - p.Y) / Visible.Height * Output.Height);

        internal Point ScreenToViewport(Point p) => new Point(
            Visible.X + (p.X - Output.X) / Output.Width * Visible.Width,
            Visible.Y + Visible.Height - (p.Y - Output.Y) / Output.Height * Visible.Height);
    }

    /// <summary>Data and viewport coordinates are the same here: no axis is scaled.</summary>
    public static class PointExtensions
    {
        public static Point ViewportToScreen(this Point point, CoordinateTransform transform) => transform.ViewportToScreen(point);
        public static Point DataToViewport(this Point point, CoordinateTransform transform) => point;
        public static Point DataToScreen(this Point point, CoordinateTransform transform) => transform.ViewportToScreen(point);
    }
}
