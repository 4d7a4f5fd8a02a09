// Stand-in for DynamicDataDisplay (Microsoft.Research.DynamicDataDisplay), a charting library that no package
// registry serves here. A renderer: a plain stand-in that keeps the data and draws the lines in a Canvas,
// with only the members that TimingDiagram, DiagramContainer and ViewportAxesRangeRestriction call.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]
[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay.Charts")]

namespace Microsoft.Research.DynamicDataDisplay
{
    public interface IPlotterElement
    {
        void OnPlotterAttached(ChartPlotter plotter);
        void OnPlotterDetaching(ChartPlotter plotter);
    }

    [ContentProperty("Children")]
    public class ChartPlotter : Control
    {
        public ChartPlotter()
        {
            Children = new ObservableCollection<IPlotterElement>();
        }

        public ObservableCollection<IPlotterElement> Children { get; }

        public Charts.HorizontalAxis MainHorizontalAxis { get; set; }
        public Charts.VerticalAxis MainVerticalAxis { get; set; }
    }

    public class CursorCoordinateGraph : Canvas, IPlotterElement
    {
        public void OnPlotterAttached(ChartPlotter plotter) { }
        public void OnPlotterDetaching(ChartPlotter plotter) { }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    public class HorizontalAxis : Control { }
    public class VerticalAxis : Control { }
}
