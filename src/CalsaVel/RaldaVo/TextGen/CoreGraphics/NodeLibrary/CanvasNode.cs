using System;
using System.Drawing;

using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// A node laid out by its <see cref="Box"/> inside its parent's rectangle.
    /// </summary>
    public class CanvasNode : ShapeNode
    {
        private LayoutBox box = new LayoutBox();
        private PointF worldOrigin;
        private double opacity = 1;

        public event Node.DrawHandler PreDraw;
        public event Node.DrawHandler Draw;
        public event Node.DrawHandler PostDraw;

        public CanvasNode()
        {
            HitTarget = true;
        }

        public CanvasNode(string id, bool hitTarget)
        {
            Id = id;
            HitTarget = hitTarget;
        }

        public LayoutBox Box
        {
            get { return box; }
            set { box = value ?? new LayoutBox(); }
        }

        /// <summary>
        /// Whether the pointer can hit this node.
        /// </summary>
        public bool HitTarget { get; set; }

        public double Opacity
        {
            get { return opacity; }
            set
            {
                opacity = value;
                Invalidate();
            }
        }

        public SizeF Dimensions
        {
            get { return RectangleF.Size; }
        }

        public override PointF WorldOrigin
        {
            get { return worldOrigin; }
        }

        public bool Remove(string childId)
        {
            Node node = FindChildById(childId, false);
            return node != null && Remove(node);
        }

        /// <summary>
        /// Fills the node with the shapes of an SVG file, replacing its children when replace is set.
        /// </summary>
        public void ImportSvg(SvgImport svg, object owner, bool replace)
        {
            if (replace)
            {
                foreach (Node child in Children.ToArray())
                {
                    Remove(child);
                }
            }
            svg.ImportInto(this);
        }

        /// <summary>
        /// Places this node in the parent's world rectangle, then its children in its own.
        /// Inlined children flow one below the other; flowTop is where the next one goes.
        /// </summary>
        public void PerformLayout(RectangleF parent, double emSize, ref float flowTop)
        {
            LayoutRectangle cr = box.ContentRectangle;
            double x, y, w, h;
            LayoutRectangle.Resolve(cr.Left, cr.Right, cr.Width, parent.Width, emSize, out x, out w);
            LayoutRectangle.Resolve(cr.Top, cr.Bottom, cr.Height, parent.Height, emSize, out y, out h);
            if (box.Inlined)
            {
                y += flowTop - parent.Top;
                flowTop = (float)(parent.Top + y + h);
            }
            if (box.Margin != null)
            {
                double l = Pixels(box.Margin.Left, emSize, parent.Width), t = Pixels(box.Margin.Top, emSize, parent.Height);
                x += l;
                y += t;
                w -= l + Pixels(box.Margin.Right, emSize, parent.Width);
                h -= t + Pixels(box.Margin.Bottom, emSize, parent.Height);
            }
            w = Limit(w, box.Min != null ? box.Min.Width : null, box.Max != null ? box.Max.Width : null, emSize, parent.Width);
            h = Limit(h, box.Min != null ? box.Min.Height : null, box.Max != null ? box.Max.Height : null, emSize, parent.Height);
            worldOrigin = new PointF((float)(parent.Left + x), (float)(parent.Top + y));
            RectangleF = new RectangleF(0, 0, (float)Math.Max(0, w), (float)Math.Max(0, h));
            LayoutChildren(this, WorldRectangle, emSize);
        }

        private static void LayoutChildren(Node node, RectangleF rect, double emSize)
        {
            float flow = rect.Top;
            foreach (Node child in node.Children.ToArray())
            {
                CanvasNode canvas = child as CanvasNode;
                if (canvas != null)
                {
                    canvas.PerformLayout(rect, emSize, ref flow);
                }
                else
                {
                    LayoutChildren(child, rect, emSize);
                }
            }
        }

        private static double Pixels(LayoutValue value, double emSize, double reference)
        {
            return value != null ? value.GetValue(LayoutValue.UnitType.Pixels, emSize, reference) : 0;
        }

        private static double Limit(double length, LayoutValue min, LayoutValue max, double emSize, double reference)
        {
            if (max != null)
            {
                length = Math.Min(length, Pixels(max, emSize, reference));
            }
            if (min != null)
            {
                length = Math.Max(length, Pixels(min, emSize, reference));
            }
            return length;
        }

        public override void Render(GraphicsState gs)
        {
            if (!Visible)
            {
                return;
            }
            if (PreDraw != null)
            {
                PreDraw(gs);
            }
            OnDraw(gs);
            if (Draw != null)
            {
                Draw(gs);
            }
            base.Render(gs);
            if (PostDraw != null)
            {
                PostDraw(gs);
            }
        }

        /// <summary>
        /// Draws the node's own shape, before its children; a plain canvas node draws nothing.
        /// </summary>
        public virtual void OnDraw(GraphicsState gs)
        {
        }
    }
}
