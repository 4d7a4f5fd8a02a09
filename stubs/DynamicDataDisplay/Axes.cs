// Stand-in for DynamicDataDisplay's axes and navigation (see ChartPlotter.cs): axes that label the ticks of the
// visible range, strips over the axes that pan (drag) and zoom (wheel) along their axis, and the mouse surface
// of the plot area.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    public class LabelTickInfo<T>
    {
        public T Tick { get; set; }
    }

    /// <summary>Turns a tick value into its label text.</summary>
    public class LabelProvider
    {
        private Func<LabelTickInfo<double>, string> _formatter;

        public void SetCustomFormatter(Func<LabelTickInfo<double>, string> formatter) => _formatter = formatter;

        internal string Label(double tick) => _formatter != null
            ? _formatter(new LabelTickInfo<double> { Tick = tick })
            : tick.ToString("G4", CultureInfo.CurrentCulture);
    }

    public abstract class AxisBase : Control
    {
        private Viewport2D _viewport;

        public LabelProvider LabelProvider { get; } = new LabelProvider();

        internal Viewport2D Viewport
        {
            get => _viewport;
            set
            {
                _viewport = value;
                _viewport.PropertyChanged += (o, e) => InvalidateVisual();
            }
        }

        internal abstract IEnumerable<double> Ticks();

        protected abstract Point LabelPosition(double tick, FormattedText text);

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(RenderSize));
            if (_viewport == null || _viewport.Output.IsEmpty) return;
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            foreach (var tick in Ticks())
            {
                var text = new FormattedText(LabelProvider.Label(tick), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 11, Foreground, dpi);
                drawingContext.DrawText(text, LabelPosition(tick, text));
            }
        }
    }

    public class HorizontalAxis : AxisBase
    {
        internal override IEnumerable<double> Ticks() => Viewport2D.Ticks(Viewport.Visible.Left, Viewport.Visible.Right, 4);

        protected override Point LabelPosition(double tick, FormattedText text) =>
            new Point(new Point(tick, 0).ViewportToScreen(Viewport.Transform).X + 1 - text.Width / 2, 2);

        protected override Size MeasureOverride(Size constraint) => new Size(0, 34);
    }

    public class VerticalAxis : AxisBase
    {
        internal override IEnumerable<double> Ticks() => Viewport2D.Ticks(Viewport.Visible.Top, Viewport.Visible.Bottom, 5);

        protected override Point LabelPosition(double tick, FormattedText text) =>
            new Point(ActualWidth - text.Width - 4, new Point(0, tick).ViewportToScreen(Viewport.Transform).Y + 1 - text.Height / 2);

        protected override Size MeasureOverride(Size constraint) => new Size(50, 0);
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Charts.Navigation
{
    /// <summary>A strip over an axis: dragging pans and the wheel zooms the viewport along that axis.</summary>
    public class AxisNavigation : Control
    {
        private Point _dragStart;
        private Rect _visibleAtDragStart;

        public AxisNavigation(Orientation orientation)
        {
            Orientation = orientation;
        }

        public Orientation Orientation { get; }

        internal Viewport2D Viewport { get; set; }

        private bool Horizontal => Orientation == Orientation.Horizontal;

        /// <summary>A transparent fill, so that the whole strip takes the mouse.</summary>
        protected override void OnRender(DrawingContext drawingContext) =>
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            var factor = e.Delta > 0 ? 0.8 : 1.25;
            var v = Viewport.Visible;
            var at = Viewport.Transform.ScreenToViewport(TranslatePoint(e.GetPosition(this), Viewport));
            Viewport.Visible = Horizontal
                ? new Rect(at.X - (at.X - v.X) * factor, v.Y, v.Width * factor, v.Height)
                : new Rect(v.X, at.Y - (at.Y - v.Y) * factor, v.Width, v.Height * factor);
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _dragStart = e.GetPosition(this);
            _visibleAtDragStart = Viewport.Visible;
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!IsMouseCaptured || Viewport.Output.IsEmpty) return;
            var delta = e.GetPosition(this) - _dragStart;
            var v = _visibleAtDragStart;
            Viewport.Visible = Horizontal
                ? new Rect(v.X - delta.X / Viewport.Output.Width * v.Width, v.Y, v.Width, v.Height)
                : new Rect(v.X, v.Y + delta.Y / Viewport.Output.Height * v.Height, v.Width, v.Height);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            ReleaseMouseCapture();
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Navigation
{
    /// <summary>The mouse surface over the plot area; mouse events there come from it.</summary>
    public class MouseNavigation : Canvas
    {
        public MouseNavigation()
        {
            // This stub only gives the surface a transparent background so that it takes the
            // mouse; it handles no mouse input itself, unlike DynamicDataDisplay's
            // MouseNavigation, which pans the viewport on a drag and zooms it with the wheel.
            Background = Brushes.Transparent;
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Common
{
    public static class RectExtensions
    {
        public static Int32Rect ToInt32Rect(this Rect rect) =>
            new Int32Rect((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
    }
}
