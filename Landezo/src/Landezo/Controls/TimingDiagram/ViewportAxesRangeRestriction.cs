/*
 * Restricts a DynamicDataDisplay plot's visible rectangle to the bounds in two DisplayRange
 * objects, one per axis. Apply receives the previous and proposed rectangles and returns the one
 * to show. Each axis is handled only when its range is set and enabled. For each axis, Apply first
 * enforces Span as the minimum size, then caps the size at End minus Start, and finally slides the
 * rectangle back inside Start..End.
 */
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.ViewportRestrictions;
using System;
using System.Windows;

namespace Landezo.Controls.TimingDiagram
{
    public class ViewportAxesRangeRestriction : ViewportRestrictionBase
    {
        /// <summary>
        /// Compared against oldVisible below: a too-small height is widened instead of rejected
        /// only when the previous rect is exactly (0,0,1,1).
        /// </summary>
        private static readonly Rect EmptyRect = new Rect(0, 0, 1, 1);

        public DisplayRange XRange;

        public DisplayRange YRange;

        public override Rect Apply(Rect oldVisible, Rect newVisible, Viewport2D viewport)
        {
            if ((XRange != null) && XRange.IsEnabled)
            {
                if (MathHelper.IsNaN(newVisible.Width))
                {
                    newVisible.Width = XRange.End;
                    newVisible.X = XRange.Start;
                }
                else if (newVisible.Width < XRange.Span)
                {
                    // Widens to Span around the centre. Example: range 0..100, Span 10, proposed X
                    // 95 and width 4. The centre 97 gives X 92 and width 10, then the right-edge
                    // step moves it to X 90 with width 10.
                    double cx = newVisible.Left + (newVisible.Right - newVisible.Left) / 2;

                    newVisible.X = cx - XRange.Span / 2;
                    newVisible.Width = XRange.Span;
                }
                if (newVisible.Width > (XRange.End - XRange.Start))
                {
                    newVisible.Width = XRange.End - XRange.Start;
                }
                if (newVisible.Left < XRange.Start)
                {
                    newVisible.X = XRange.Start;
                }
                if (newVisible.Right > XRange.End)
                {
                    // Shifts left by the overshoot and recomputes the width from End, so Right
                    // lands exactly on End.
                    newVisible.X = newVisible.X - (newVisible.Right - XRange.End);
                    newVisible.Width = XRange.End - newVisible.X;
                }
            }

            if ((YRange != null) && YRange.IsEnabled)
            {
                if (MathHelper.IsNaN(newVisible.Height))
                {
                    newVisible.Height = YRange.End;
                    newVisible.Y = YRange.Start;
                }
                else if (newVisible.Height < YRange.Span)
                {
                    // Any other height below Span returns oldVisible. That discards the whole
                    // proposal, including the X adjustments made above.
                    if (oldVisible.Equals(EmptyRect))
                    {
                        var cy = newVisible.Top + (newVisible.Bottom - newVisible.Top) / 2;
                        newVisible.Y = cy - YRange.Span / 2;
                        newVisible.Height = YRange.Span;
                    }
                    else
                        return oldVisible;
                }
                if (newVisible.Height > (YRange.End - YRange.Start))
                {
                    newVisible.Height = YRange.End - YRange.Start;
                }
                if (newVisible.Top < YRange.Start)
                {
                    newVisible.Y = YRange.Start;
                }
                if (newVisible.Bottom > YRange.End)
                {
                    newVisible.Y = newVisible.Y - (newVisible.Bottom - YRange.End);
                    newVisible.Height = YRange.End - newVisible.Y;
                }
            }
            return newVisible;
        }
    }
}
