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
        private bool sized;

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
                RemoveAll();
            }
            svg.ImportInto(this);
        }

        /// <summary>
        /// Places this node in the parent's world rectangle, then its children in its own. Margins lie
        /// outside the node. A node with only a height goes below the ones flowed before it (flowTop);
        /// an inlined node goes right of its previous sibling (lastRight).
        /// </summary>
        public virtual void PerformLayout(RectangleF parent, double emSize, ref float flowTop, ref float lastRight)
        {
            EmSize = emSize;
            LayoutRectangle cr = box.ContentRectangle;
            double x, y, w, h;
            bool hflows, vflows;
            LayoutRectangle.Resolve(cr.Left, cr.Right, cr.Width, parent.Width, emSize, out x, out w, out hflows);
            LayoutRectangle.Resolve(cr.Top, cr.Bottom, cr.Height, parent.Height, emSize, out y, out h, out vflows);
            LayoutFrame m = box.Margin;
            double mt = 0, mr = 0, mb = 0, ml = 0;
            if (m != null)
            {
                mt = LayoutRectangle.Pixels(m.Top, emSize, parent.Height);
                mr = LayoutRectangle.Pixels(m.Right, emSize, parent.Width);
                mb = LayoutRectangle.Pixels(m.Bottom, emSize, parent.Height);
                ml = LayoutRectangle.Pixels(m.Left, emSize, parent.Width);
            }
            if (cr.Width == null)
            {
                w -= ml + mr;
            }
            if (cr.Height == null)
            {
                h -= mt + mb;
            }
            x = (box.Inlined ? lastRight - parent.Left : x) + ml;
            y = (vflows && !box.Inlined ? flowTop - parent.Top : y) + mt;
            w = Limit(w, box.Min != null ? box.Min.Width : null, box.Max != null ? box.Max.Width : null, emSize, parent.Width);
            h = Limit(h, box.Min != null ? box.Min.Height : null, box.Max != null ? box.Max.Height : null, emSize, parent.Height);
            if (vflows && !box.Inlined)
            {
                flowTop = (float)(parent.Top + y + h + mb);
            }
            lastRight = (float)(parent.Left + x + w + mr);
            sized = cr.Height != null && (cr.Top == null || cr.Bottom == null);
            worldOrigin = new PointF((float)(parent.Left + x), (float)(parent.Top + y));
            RectangleF = new RectangleF(0, 0, (float)Math.Max(0, w), (float)Math.Max(0, h));
            LayoutChildren(this, WorldRectangle, emSize);
        }

        private static void LayoutChildren(Node node, RectangleF rect, double emSize)
        {
            float flow = rect.Top, right = rect.Left;
            foreach (Node child in node.Children.ToArray())
            {
                CanvasNode canvas = child as CanvasNode;
                if (canvas != null)
                {
                    canvas.PerformLayout(rect, emSize, ref flow, ref right);
                }
                else
                {
                    LayoutChildren(child, rect, emSize);
                }
            }
        }

        /// <summary>
        /// The lowest bottom edge, in world space, of the nodes below this one whose height does not
        /// come from their parent; the top of this node when there is none.
        /// </summary>
        public float ContentBottom()
        {
            float bottom = WorldOrigin.Y;
            foreach (Node node in Children)
            {
                CanvasNode canvas = node as CanvasNode;
                if (canvas != null && canvas.Visible)
                {
                    float own = canvas.sized ? canvas.WorldRectangle.Bottom : canvas.WorldOrigin.Y;
                    if (canvas.box.Margin != null && canvas.sized)
                    {
                        own += (float)LayoutRectangle.Pixels(canvas.box.Margin.Bottom, canvas.EmSize, 0);
                    }
                    bottom = Math.Max(bottom, Math.Max(own, canvas.ContentBottom()));
                }
            }
            return bottom;
        }

        /// <summary>
        /// Lays this node out again in its parent's current rectangle, or at the origin for a root.
        /// </summary>
        public void ApplyLayoutChange()
        {
            CanvasNode parent = Parent as CanvasNode;
            RectangleF rect = parent != null ? parent.WorldRectangle : new RectangleF(0, 0, RectangleF.Width, RectangleF.Height);
            float flow = rect.Top, right = rect.Left;
            PerformLayout(rect, EmSize, ref flow, ref right);
            Invalidate();
        }

        /// <summary>
        /// Pixels in one em for the node's layout; the host sets it on the nodes it lays out.
        /// </summary>
        internal double EmSize { get; set; }

        public void RemoveAll()
        {
            foreach (Node child in Children.ToArray())
            {
                Remove(child);
            }
        }

        /// <summary>
        /// Removes the children whose ids start with prefix.
        /// </summary>
        public void RemoveChildSequence(string prefix)
        {
            foreach (Node child in Children.ToArray())
            {
                if (child.Id.StartsWith(prefix))
                {
                    Remove(child);
                }
            }
        }

        /// <summary>
        /// Redraws the node, at once when immediate is set.
        /// </summary>
        public void Update(bool immediate)
        {
            Invalidate();
            System.Windows.Forms.Control control = Host as System.Windows.Forms.Control;
            if (immediate && control != null)
            {
                control.Update();
            }
        }

        private static double Limit(double length, LayoutValue min, LayoutValue max, double emSize, double reference)
        {
            if (max != null)
            {
                length = Math.Min(length, LayoutRectangle.Pixels(max, emSize, reference));
            }
            if (min != null)
            {
                length = Math.Max(length, LayoutRectangle.Pixels(min, emSize, reference));
            }
            return length;
        }

        public override void Render(GraphicsState gs)
        {
            if (!Visible)
            {
                return;
            }
            PointF saved = gs.MoveOrigin(worldOrigin);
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
            gs.MoveOrigin(worldOrigin);
            if (PostDraw != null)
            {
                PostDraw(gs);
            }
            gs.MoveOrigin(saved);
        }

        /// <summary>
        /// Draws the node's own shape in its local space, before its children; a plain canvas node
        /// draws nothing.
        /// </summary>
        public virtual void OnDraw(GraphicsState gs)
        {
        }
    }
}
