using System.Drawing;
using System.Drawing.Drawing2D;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// A filled and stroked rectangle, with rounded corners when the radii are set.
    /// </summary>
    public class RectangleNode : CanvasNode
    {
        public float XRadius { get; set; }

        public float YRadius { get; set; }

        public GraphicsPath GetPath(bool world)
        {
            RectangleF r = world ? WorldRectangle : RectangleF;
            GraphicsPath path = new GraphicsPath();
            if (XRadius <= 0 || YRadius <= 0)
            {
                path.AddRectangle(r);
                return path;
            }
            float dx = System.Math.Min(XRadius * 2, r.Width), dy = System.Math.Min(YRadius * 2, r.Height);
            path.AddArc(r.Left, r.Top, dx, dy, 180, 90);
            path.AddArc(r.Right - dx, r.Top, dx, dy, 270, 90);
            path.AddArc(r.Right - dx, r.Bottom - dy, dx, dy, 0, 90);
            path.AddArc(r.Left, r.Bottom - dy, dx, dy, 90, 90);
            path.CloseFigure();
            return path;
        }

        public override void OnDraw(GraphicsState gs)
        {
            if (Style == null || RectangleF.Width <= 0 || RectangleF.Height <= 0)
            {
                return;
            }
            using (GraphicsPath path = GetPath(false))
            {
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
