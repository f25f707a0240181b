/*
 * Clips a Border's content to a rounded rectangle that follows its CornerRadius. After each
 * arrange pass and each render-size change, the clip is rebuilt from the current actual size, and
 * a zero width or height clears it. The outline is traced clockwise from the end of the top-left
 * corner. An arc is drawn only for corners whose radius is positive.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ShellFrame.UI
{
    public sealed class RoundedClipBorder : Border
    {
        /// <summary>
        /// The clip is refreshed after the base arrange on every layout pass, not only when the
        /// size changes.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            Size result = base.ArrangeOverride(finalSize);
            UpdateClip();
            return result;
        }

        /// <summary>
        /// This also refreshes the clip when the rendered size changes.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            UpdateClip();
        }

        private void UpdateClip()
        {
            double w = Math.Max(0.0, this.ActualWidth);
            double h = Math.Max(0.0, this.ActualHeight);

            // With nothing to show there is no clip at all, rather than an empty geometry.
            if (w <= 0.0 || h <= 0.0)
            {
                this.Clip = null;
                return;
            }

            // Negative radii become 0, which gives a square corner.
            double tl = Math.Max(0.0, CornerRadius.TopLeft);
            double tr = Math.Max(0.0, CornerRadius.TopRight);
            double br = Math.Max(0.0, CornerRadius.BottomRight);
            double bl = Math.Max(0.0, CornerRadius.BottomLeft);

            // Keep each radius within half of the smaller dimension
            double maxR = Math.Min(w / 2.0, h / 2.0);
            // For a 100x40 border with radius 30, maxR is 20, so every corner becomes 20. The two
            // right-hand arcs then meet at the midpoint of the right edge, and the straight right
            // edge between them has zero length.
            tl = Math.Min(tl, maxR);
            tr = Math.Min(tr, maxR);
            br = Math.Min(br, maxR);
            bl = Math.Min(bl, maxR);

            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext ctx = g.Open())
            {
                // The start point is (tl, 0). When tl is 0 this is the square corner (0, 0), which
                // the left edge reaches directly.
                ctx.BeginFigure(new Point(tl, 0), isFilled: true, isClosed: true);

                // Top edge
                ctx.LineTo(new Point(w - tr, 0), isStroked: true, isSmoothJoin: false);

                // Top-right corner
                if (tr > 0)
                {
                    // The size equals the radius, and a small clockwise arc gives a convex quarter
                    // circle.
                    ctx.ArcTo(
                        new Point(w, tr),
                        new Size(tr, tr),
                        0,
                        false,
                        SweepDirection.Clockwise,
                        true,
                        false
                    );
                }

                // Right edge
                ctx.LineTo(new Point(w, h - br), true, false);

                // Bottom-right corner
                if (br > 0)
                {
                    ctx.ArcTo(
                        new Point(w - br, h),
                        new Size(br, br),
                        0,
                        false,
                        SweepDirection.Clockwise,
                        true,
                        false
                    );
                }

                // Bottom edge
                ctx.LineTo(new Point(bl, h), true, false);

                // Bottom-left corner
                if (bl > 0)
                {
                    ctx.ArcTo(
                        new Point(0, h - bl),
                        new Size(bl, bl),
                        0,
                        false,
                        SweepDirection.Clockwise,
                        true,
                        false
                    );
                }

                // Left edge
                ctx.LineTo(new Point(0, tl), true, false);

                // Top-left corner
                if (tl > 0)
                {
                    // This arc ends on the start point, so closing the figure adds no visible
                    // segment.
                    ctx.ArcTo(
                        new Point(tl, 0),
                        new Size(tl, tl),
                        0,
                        false,
                        SweepDirection.Clockwise,
                        true,
                        false
                    );
                }
            }

            // Freezing makes the geometry immutable, so each update builds a new one instead of
            // editing it.
            g.Freeze();
            this.Clip = g;
        }
    }
}
