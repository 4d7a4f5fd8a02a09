/*
 * An observable collection of radar chart axes that also carries a data context and brush and
 * border settings shared by the collection, held as plain properties.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace Landezo.Controls.RadarChart
{
    public class RadarChartAxes : ObservableCollection<RadarChartAxis>
    {
        public object DataContext { get; set; }
        public Brush Background { get; set; }
        public Brush Foreground { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
    }
}
