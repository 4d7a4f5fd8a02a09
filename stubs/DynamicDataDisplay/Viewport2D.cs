// Stand-in for DynamicDataDisplay's viewport (see ChartPlotter.cs): the plot area, which holds the visible rect
// in data coordinates, applies the restrictions to every change and draws its graphs.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;

namespace Microsoft.Research.DynamicDataDisplay
{
    public class Viewport2D : Grid
    {
        private Rect _visible = new Rect(0, 0, 1, 1);
        private Rect _output = Rect.Empty;

        public Viewport2D()
        {
            ClipToBounds = true;
            SizeChanged += (o, e) => Output = new Rect(0, 0, ActualWidth, ActualHeight);
        }

        public List<ViewportRestrictionBase> Restrictions { get; } = new List<ViewportRestrictionBase>();

        public event EventHandler<ExtendedPropertyChangedEventArgs> PropertyChanged;

        /// <summary>A label of the viewport, kept apart from FrameworkElement.Name, which takes XAML names only.</summary>
        public new string Name { get; set; }

        /// <summary>While set, the viewport fits itself to the data whenever a graph's data changes.</summary>
        public bool AutoFitToView { get; set; }

        /// <summary>FitToView widens the data bounds by this factor, about their centre.</summary>
        public double ClipToBoundsFactor { get; set; } = 1.0;

        /// <summary>The visible part of the data; every new value passes through the restrictions first.</summary>
        public Rect Visible
        {
            get => _visible;
            set
            {
                var old = _visible;
                foreach (var restriction in Restrictions)
                    value = restriction.Apply(old, value, this);
                if (value == old)
                    return;
                _visible = value;
                Changed("Visible", value);
            }
        }

        /// <summary>The plot area on screen.</summary>
        public Rect Output
        {
            get => _output;
            private set
            {
                _output = value;
                Changed("Output", value);
            }
        }

        public CoordinateTransform Transform => new CoordinateTransform(_visible, _output);

        /// <summary>Makes the bounds of all the graphs' points visible.</summary>
        public void FitToView()
        {
            var bounds = Rect.Empty;
            foreach (var child in Children)
                if (child is LineGraph graph)
                    bounds.Union(graph.DataBounds());
            if (bounds.IsEmpty)
                return;
            var factor = ClipToBoundsFactor;
            Visible = new Rect(bounds.X - bounds.Width * (factor - 1) / 2, bounds.Y - bounds.Height * (factor - 1) / 2,
                bounds.Width * factor, bounds.Height * factor);
        }

        internal void DataChanged()
        {
            if (AutoFitToView)
                FitToView();
            Redraw();
        }

        private void Changed(string name, Rect newValue)
        {
            Redraw();
            PropertyChanged?.Invoke(this, new ExtendedPropertyChangedEventArgs(name, newValue));
        }

        private void Redraw()
        {
            foreach (UIElement child in Children)
                child.InvalidateVisual();
        }

        /// <summary>The tick positions for a range: about count round values inside [min, max].</summary>
        internal static IEnumerable<double> Ticks(double min, double max, int count)
        {
            if (!(max > min) || double.IsInfinity(max - min))
                yield break;
            var raw = (max - min) / count;
            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            var step = magnitude * (raw / magnitude < 2 ? 2 : raw / magnitude < 5 ? 5 : 10);
            for (var tick = Math.Ceiling(min / step) * step; tick <= max; tick += step)
                yield return tick;
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.ViewportRestrictions
{
    /// <summary>A rule that turns a proposed visible rect into an allowed one.</summary>
    public abstract class ViewportRestrictionBase
    {
        public abstract Rect Apply(Rect oldVisible, Rect newVisible, Viewport2D viewport);
    }
}
