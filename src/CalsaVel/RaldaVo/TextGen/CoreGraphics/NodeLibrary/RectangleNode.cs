/*
 * Builds a rectangle's outline, with rounded corners when asked for and both radii are positive.
 * When a bubble-tail point is set and lies outside the rectangle, it adds a triangular tail
 * pointing at it. OnDraw then fills that outline with the style's brush, and strokes it only when
 * the stroke has width and a visible colour.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// A filled and stroked rectangle, with rounded corners when the radii are set.
    /// </summary>
    public class RectangleNode : CanvasNode
    {
        public float XRadius { get; set; }

        public float YRadius { get; set; }

        public override GraphicsPath GetPath(bool rounded)
        {
            RectangleF r = RectangleF;
            GraphicsPath path = new GraphicsPath();
            if (!rounded || XRadius <= 0 || YRadius <= 0)
            {
                path.AddRectangle(r);
                return path;
            }
            // Each corner arc's box is twice the radius, capped by the rectangle's size; for
            // example, XRadius 10 on a 15-wide rectangle gives dx = 15.
            float dx = System.Math.Min(XRadius * 2, r.Width), dy = System.Math.Min(YRadius * 2, r.Height);
            // The four arcs run clockwise from the top-left corner, and CloseFigure joins their
            // ends with the straight edges.
            path.AddArc(r.Left, r.Top, dx, dy, 180, 90);
            path.AddArc(r.Right - dx, r.Top, dx, dy, 270, 90);
            path.AddArc(r.Right - dx, r.Bottom - dy, dx, dy, 0, 90);
            path.AddArc(r.Left, r.Bottom - dy, dx, dy, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Adds a triangle from the nearest edge of the rectangle to the bubble-tail point.
        /// </summary>
        private void AddTail(GraphicsPath path)
        {
            RectangleF r = RectangleF;
            // The tail tip is resolved in pixels, given the node's em size and the rectangle's
            // width or height.
            PointF tip = new PointF((float)BubbleTail.X.GetValue(LayoutValue.UnitType.Pixels, EmSize, r.Width), (float)BubbleTail.Y.GetValue(LayoutValue.UnitType.Pixels, EmSize, r.Height));
            // A tip inside the rectangle would give no visible tail, so none is added.
            if (r.Contains(tip))
            {
                return;
            }
            // Winding fill keeps the region where the triangle overlaps the rectangle filled;
            // alternate fill would leave it as a hole.
            path.FillMode = FillMode.Winding;
            PointF center = new PointF(r.Left + r.Width / 2, r.Top + r.Height / 2);
            // Half the tail's base is at most 12 and at most a quarter of the shorter side; a 100
            // by 30 rectangle gives 7.5.
            float half = System.Math.Min(12, System.Math.Min(r.Width, r.Height) / 4);
            // Clamping the tip into the rectangle, inset by half, keeps the tail's base within one
            // side.
            PointF edge = new PointF(System.Math.Max(r.Left + half, System.Math.Min(r.Right - half, tip.X)), System.Math.Max(r.Top + half, System.Math.Min(r.Bottom - half, tip.Y)));
            bool horizontal = tip.X < r.Left || tip.X > r.Right;
            if (horizontal)
            {
                // The base sits 1 pixel inside the left or right edge so that it overlaps the
                // fill.
                edge.X = tip.X < center.X ? r.Left + 1 : r.Right - 1;
                path.AddPolygon(new PointF[] { new PointF(edge.X, edge.Y - half), tip, new PointF(edge.X, edge.Y + half) });
            }
            else
            {
                edge.Y = tip.Y < center.Y ? r.Top + 1 : r.Bottom - 1;
                path.AddPolygon(new PointF[] { new PointF(edge.X - half, edge.Y), tip, new PointF(edge.X + half, edge.Y) });
            }
        }

        public override void OnDraw(GraphicsState gs)
        {
            // With no style or an empty rectangle, nothing is drawn.
            if (Style == null || RectangleF.Width <= 0 || RectangleF.Height <= 0)
            {
                return;
            }
            using (GraphicsPath path = GetPath(true))
            {
                if (BubbleTail != null)
                {
                    AddTail(path);
                }
                using (Brush brush = Style.CreateFillBrush(this))
                {
                    gs.Graphics.FillPath(brush, path);
                }
                if (Style.StrokeWidth > 0 && Style.Stroke.Color.A > 0)
                {
                    using (Pen pen = Style.CreateStroke(this))
                    {
                        gs.Graphics.DrawPath(pen, path);
                    }
                }
            }
        }
    }
}
