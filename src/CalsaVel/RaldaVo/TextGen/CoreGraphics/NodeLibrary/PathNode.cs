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
        private readonly Matrix2D layoutTransform = new Matrix2D();

        public GraphicsPath Path { get; set; }

        public Matrix2D LayoutTransform
        {
            get { return layoutTransform; }
        }

        /// <summary>
        /// Every other cell of a grid of rows by columns over rect, starting with the top-left one.
        /// </summary>
        public static GraphicsPath CreateCheckerPattern(RectangleF rect, int rows, int columns)
        {
            GraphicsPath path = new GraphicsPath();
            float w = rect.Width / System.Math.Max(1, columns), h = rect.Height / System.Math.Max(1, rows);
            for (int row = 0; row < rows; row++)
            {
                for (int column = row % 2; column < columns; column += 2)
                {
                    path.AddRectangle(new RectangleF(rect.Left + column * w, rect.Top + row * h, w, h));
                }
            }
            return path;
        }

        internal RectangleF ViewBox { get; set; }

        public override void OnDraw(GraphicsState gs)
        {
            if (Path == null || Style == null)
            {
                return;
            }
            using (GraphicsPath path = (GraphicsPath)Path.Clone())
            using (Matrix matrix = layoutTransform.CreateStandardMatrix())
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
