/*
 * Holds one axis's limits for a timing diagram. Start and End bound the visible interval, and Span
 * is the minimum visible size, applied only while IsEnabled is true, which the constructor sets.
 */
using System;

namespace Landezo.Controls.TimingDiagram
{
    public class DisplayRange
    {
        public double Start {  get; set; }
        public double End { get; set; }
        public double Span { get; set; }
        public string DbgDiagramName { get; set; }
        public bool IsEnabled { get; set; }

        public DisplayRange(double start, double end, double span, string diagramName = null)
        {
            Start = start;
            End = end;
            Span = span;
            DbgDiagramName = diagramName;
            IsEnabled = true;
        }
    }
}
