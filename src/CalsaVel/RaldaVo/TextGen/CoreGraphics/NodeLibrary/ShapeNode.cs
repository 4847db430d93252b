using System.Drawing;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// A node with a style and a rectangle in its own local space.
    /// </summary>
    public class ShapeNode : Node
    {
        private ShapeNodeStyle style;

        public ShapeNodeStyle Style
        {
            get { return style; }
            set
            {
                style = value;
                Invalidate();
            }
        }

        public RectangleF RectangleF { get; set; }

        public override RectangleF BoundingBox
        {
            get { return RectangleF; }
        }

        /// <summary>
        /// The rectangle in world space.
        /// </summary>
        public RectangleF WorldRectangle
        {
            get
            {
                PointF origin = WorldOrigin;
                RectangleF rect = RectangleF;
                rect.Offset(origin);
                return rect;
            }
        }
    }
}
