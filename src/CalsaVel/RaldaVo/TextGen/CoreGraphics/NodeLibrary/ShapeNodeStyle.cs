/*
 * Holds a shape's fill and stroke colours and makes solid brushes and pens from them. Their alpha
 * is scaled by the Opacity of the given node and of each CanvasNode ancestor. By default both
 * colours are transparent and the stroke is 1 wide.
 */
using System;
using System.Drawing;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// Fill and stroke of a shape. Brushes and pens take the opacity of the node and its ancestors.
    /// </summary>
    public class ShapeNodeStyle
    {
        public ShapeNodeStyle()
            : this(Color.Transparent, Color.Transparent)
        {
        }

        public ShapeNodeStyle(Color fill, Color stroke)
            : this(fill, stroke, 1)
        {
        }

        public ShapeNodeStyle(Color fill, Color stroke, float width)
        {
            Fill = XmlColor.FromColor(fill);
            Stroke = XmlColor.FromColor(stroke);
            StrokeWidth = width;
        }

        public XmlColor Fill { get; set; }

        public XmlColor Stroke { get; set; }

        public float StrokeWidth { get; set; }

        public Pen CreateStroke(Node node)
        {
            return new Pen(Fade(Stroke.Color, node, 1), StrokeWidth);
        }

        public Brush CreateFillBrush(Node node)
        {
            return CreateFillBrush(node, 1);
        }

        /// <summary>
        /// The opacity argument is a further factor, multiplied in before the node chain's
        /// opacities.
        /// </summary>
        public Brush CreateFillBrush(Node node, double opacity)
        {
            return new SolidBrush(Fade(Fill.Color, node, opacity));
        }

        private static Color Fade(Color color, Node node, double opacity)
        {
            for (Node n = node; n != null; n = n.Parent)
            {
                CanvasNode canvas = n as CanvasNode;
                if (canvas != null)
                {
                    opacity *= canvas.Opacity;
                }
            }
            // The product is clamped to 0..1 before scaling alpha; alpha 200 with opacities 0.5
            // and 0.8 gives 80.
            int alpha = (int)Math.Round(color.A * Math.Max(0, Math.Min(1, opacity)));
            return Color.FromArgb(alpha, color);
        }
    }
}
