using System.Drawing;
using System.Drawing.Drawing2D;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// A filled and stroked path. LayoutTransform maps the path into the node's local space; a path
    /// imported with a view box is scaled to fill the node's rectangle.
    /// </summary>
    public class PathNode : CanvasNode
    {
        private readonly Matrix layoutTransform = new Matrix();

        public GraphicsPath Path { get; set; }

        public Matrix LayoutTransform
        {
            get { return layoutTransform; }
        }

        internal RectangleF ViewBox { get; set; }

        public override void OnDraw(GraphicsState gs)
        {
            if (Path == null || Style == null)
            {
                return;
            }
            using (GraphicsPath path = (GraphicsPath)Path.Clone())
            using (Matrix matrix = layoutTransform.Clone())
            {
                RectangleF rect = RectangleF;
                if (ViewBox.Width > 0 && ViewBox.Height > 0)
                {
                    matrix.Scale(rect.Width / ViewBox.Width, rect.Height / ViewBox.Height, MatrixOrder.Append);
                    matrix.Translate(-ViewBox.Left * rect.Width / ViewBox.Width, -ViewBox.Top * rect.Height / ViewBox.Height, MatrixOrder.Append);
                }
                path.Transform(matrix);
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
