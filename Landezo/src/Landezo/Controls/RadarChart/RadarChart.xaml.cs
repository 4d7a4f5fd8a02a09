/*
 * Draws a radar chart: spokes radiating from the control's center, a solid outer ring at 100
 * percent, a dashed ring at 50 percent, a label beyond each spoke tip, and a filled area whose
 * corners sit at each axis value. Drawing starts on Loaded. It builds the grid, subscribes to each
 * axis's Value changes and then places the labels. Every value change redraws the area and
 * restyles the labels. The Axes collection and the label array share indices, so label i belongs
 * to axis i. All geometry comes from the control's Width and Height through Center, Radius and
 * GetPointOnAxis.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;


namespace Landezo.Controls.RadarChart
{
    public partial class RadarChart : UserControl
    {
        /// <summary>
        /// Filled by LayoutLabels and indexed by axis number in AxisValueChanged, so
        /// AxisValueChanged needs LayoutLabels to have run first.
        /// </summary>
        private Label[] _labels;
        /// <summary>
        /// The change callback turns any plain collection into a RadarChartAxes, which the Axes
        /// getter relies on for its cast.
        /// </summary>
        public static readonly DependencyProperty AxesProperty =
            DependencyProperty.Register("Axes", typeof(ObservableCollection<RadarChartAxis>),
                typeof(RadarChart), new FrameworkPropertyMetadata(OnValueChanged));

        public RadarChart()
        {
            InitializeComponent();
            // A default, empty collection lets the control be used without binding Axes; the
            // chart's DataContext is passed on so bindings set on the axes can resolve.
            Axes = new RadarChartAxes {
                                          DataContext = DataContext,
                                          Background = Brushes.Transparent,
                                          Foreground = Brushes.Black,
                                          BorderBrush = Brushes.Gray,
                                          BorderThickness = new Thickness(1)
                                      };
            Loaded += RadarChart_Loaded;
            DataContextChanged += RadarChart_DataContextChanged;
        }

        /// <summary>
        /// Axes and each axis get the chart's DataContext, so label and value bindings follow the
        /// chart's data.
        /// </summary>
        private void RadarChart_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Axes.DataContext = DataContext;
            foreach (var axis in Axes) {
                axis.DataContext = DataContext;
            }
        }

        public Brush FontForeground { get; set; }

        public RadarChartAxes Axes
        {
            get { return (RadarChartAxes)GetValue(AxesProperty); }
            set { SetValue(AxesProperty, value); }
        }

        private static void OnValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var curr = (RadarChart)o;
            var value = e.NewValue;
            if (value != null && !(value is RadarChartAxes))
            {
                // A plain collection is copied into a RadarChartAxes with the default appearance.
                var axes = new RadarChartAxes {
                                                  DataContext = curr.DataContext,
                                                  Background = Brushes.Transparent,
                                                  Foreground = Brushes.Black,
                                                  BorderBrush = Brushes.Gray,
                                                  BorderThickness = new Thickness(1)
                                              };
                foreach (var axis in (ObservableCollection<RadarChartAxis>)value)
                    axes.Add(axis);
                // SetCurrentValue runs this callback again with the wrapped collection, which then
                // takes the second branch.
                curr.SetCurrentValue(AxesProperty, axes);
            }
            else if (value != null)
                curr.Axes = (RadarChartAxes)e.NewValue;
        }

        void RadarChart_Loaded(object sender, RoutedEventArgs e)
        {
            LayoutAxis();
        }

        void LayoutLabels()
        {
            // The array is sized from the axis count on the first call; later calls only take the
            // previous labels off the grid before creating new ones.
            if (_labels == null)
                _labels = new Label[Axes.Count];
            else
                foreach (var label in _labels)
                    AxisGrid.Children.Remove(label);

            for (var i = 0; i < Axes.Count; i++)
            {
                // Labels sit at 105 percent, just outside the outer ring, which lies at 100
                // percent.
                Point p = GetPointOnAxis(i, 105);
                // If the axis label is bound, the same binding is put on the Label's content so it
                // keeps updating; otherwise the current text is copied once.
                var expression = Axes[i].GetBindingExpression(RadarChartAxis.LabelProperty);
                var label = new Label
                {
                    Foreground = Axes.Foreground,
                    BorderBrush = Axes.BorderBrush,
                    BorderThickness = new Thickness(0),
                    Background = Axes.Background,
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    ClipToBounds = false
                };

                if (expression != null)
                    label.SetBinding(ContentProperty, expression.ParentBindingBase);
                else label.Content = Axes[i].Label;

                _labels[i] = label;
                // Measuring with a very large size gives the label's natural DesiredSize, which
                // the margin math below needs before layout runs.
                label.Measure(new Size(10000,10000));
                Thickness t = new Thickness(0,0,0,0);

                //Wenn auf der Rechten Seite, linken Abstand nehmen
                if (p.X > Center.X)
                    t.Left = p.X + 5;

                //Wenn auf der Linken Seite, linken Abstand ab vom Achsen Punkt nehmen
                if (p.X < Center.X)
                    t.Left = p.X - label.DesiredSize.Width - 15;

                //Wenn ziemlich genau mittig, linken Abstand halb abziehen
                if ((p.X - 5) < Center.X && (p.X+5) > Center.X)
                    t.Left = p.X - (label.DesiredSize.Width / 2);

                //Wenn unten, nach unten abstand nehmen
                if (p.Y > Center.Y)
                    t.Top = p.Y + 5;
                else
                    t.Top = p.Y - label.DesiredSize.Height - 5;

                // Overrides the top set above when the tip is level with the center. For example,
                // axis 0 points straight right, so p.Y equals Center.Y and the label is centered
                // vertically on the tip.
                if (Math.Abs(p.Y - Center.Y) < 5)
                    t.Top = p.Y-(label.DesiredSize.Height/2);

                label.Margin = t;

                AxisGrid.Children.Add(label);
            }
            // Draws the initial area and applies the label styles for the current values.
            AxisValueChanged(null, null);
        }

        void LayoutAxis()
        {
            // Any existing child means the grid was already built, so a second Loaded does not add
            // duplicate rings, spokes or value subscriptions.
            if (AxisGrid.Children.Count > 0) return;
            Area.Points.Clear();
            foreach (int percentage in new[] { 100,50 })
            {
                var axisPolygon = new Polygon
                {
                    Stroke = Brushes.Gray,
                    StrokeThickness = 1,
                    StrokeDashArray =
                        percentage != 100 ?
                        new DoubleCollection{3,5} :
                        null,
                    Fill = percentage == 100 ? Brushes.White : Brushes.Transparent
                };

                for (int axisNumber = 0;
                     axisNumber < Axes.Count;
                     axisNumber++)
                    axisPolygon.Points.Add(GetPointOnAxis(axisNumber, percentage));

                // The 100 percent ring goes into a separate panel with a white fill; the dashed 50
                // percent ring is transparent and goes on AxisGrid.
                if (percentage == 100)
                    AxisGridPolygons.Children.Add(axisPolygon);
                else
                    AxisGrid.Children.Add(axisPolygon);
            }

            for (var i = 0; i < Axes.Count; i++)
            {
                Point p = GetPointOnAxis(i, 105);
                var prop = DependencyPropertyDescriptor.FromProperty(RadarChartAxis.ValueProperty, typeof(RadarChartAxis));
                // Each axis's Value change redraws the whole area, so one changed value refreshes
                // every point and label style.
                prop.AddValueChanged(Axes[i], AxisValueChanged);
                AxisGrid.Children.Add(new Line {
                    Stroke = Brushes.Gray,
                    StrokeThickness = 1,
                    X1 = Center.X,
                    Y1 = Center.Y,
                    X2 = p.X,
                    Y2 = p.Y,
                });
            }
            LayoutLabels();
        }

        void AxisValueChanged(object sender, EventArgs e)
        {
            // The area is rebuilt from scratch on every call, and a NaN value leaves its axis out
            // of the polygon.
            Area.Points.Clear();
            int i = 0;
            while (i < Axes.Count)
            {
                double v = Axes[i].Value;
                if (v.Equals(double.NaN))
                {}
                else
                {
                    // Values above 100 are clamped to the outer ring.
                    Area.Points.Add(v <= 100 ? GetPointOnAxis(i, v) : GetPointOnAxis(i, 100));

                    var l = _labels[i];
                    // The label style is reset before the checks below, so a label that earlier
                    // crossed a threshold returns to the normal style.
                    l.Foreground = Axes.Foreground;
                    l.BorderBrush = Axes.BorderBrush;
                    l.BorderThickness = new Thickness(0);
                    l.Background = Axes.Background;

                    // A value over 100 greys the label. A value of 50 or less gets a red border
                    // with the collection's thickness, and anything in between keeps a zero
                    // border.
                    if (v > 100)
                    {
                        _labels[i].Foreground = Brushes.DarkGray;
                        _labels[i].BorderBrush = Brushes.DarkGray;
                    }

                    if (v <= 50)
                    {
                        _labels[i].BorderBrush = Brushes.Red;
                        l.BorderThickness = Axes.BorderThickness;
                    }
                }

                i++;
            }
        }

        public Point Center
        {
            // Uses Width and Height, not the actual rendered size, so the chart expects both to be
            // set explicitly; when unset they are NaN.
            get { return new Point(Width / 2, Height / 2); }
        }

        public double Radius
        {
            get
            {
                double radius = Width <= Height ?
                                                    Width / 2 :
                                                             Height / 2;
                // 40 pixels are kept back from the shorter side for the labels. For example, a 300
                // by 200 control gives 100 minus 40, a radius of 60.
                return radius - 40;
            }
        }

        Point GetPointOnAxis(int axisNumber, double value)
        {
            // Axis 0 points right, and because screen Y grows downward, higher indices go
            // clockwise. With 4 axes, axis 1 lies at 90 degrees, straight below the center. With
            // radius 60 and value 50 its point is 30 pixels below Center. A negative value flips
            // the point to the other side of the center.
            var anglePerAxis = 360.0 / Axes.Count;
            var angle = anglePerAxis * axisNumber;
            var length = Radius * (value / 100);
            var x = Math.Cos((Math.PI * angle) / 180) * length;
            var y = Math.Sin((Math.PI * angle) / 180) * length;
            return new Point(Center.X + x, Center.Y + y);
        }
    }
}
