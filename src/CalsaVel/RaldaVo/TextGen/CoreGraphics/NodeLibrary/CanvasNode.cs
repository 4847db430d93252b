using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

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
        private readonly Dictionary<string, NodeEffect> effects = new Dictionary<string, NodeEffect>();
        private LayoutPosition bubbleTail;
        private SizeF laidOutSize;

        /// <summary>
        /// The top of the line inlined siblings share: where the last node laid out in the same
        /// parent began.
        /// </summary>
        [ThreadStatic]
        private static float lineTop;

        /// <summary>
        /// The share of their widths that the inlined siblings with a minimum width get (below 1
        /// when together they are wider than their parent).
        /// </summary>
        [ThreadStatic]
        private static double inlineShrink;
        private bool sized;

        public delegate void DynamicLayoutHandler(CanvasNode canvas, double layoutWidth, double layoutHeight);
        public delegate void DimensionChangeHandler(CanvasNode canvas);
        public delegate void ScrollVisibilityChangeHandler(bool visible, double width, LayoutValue.UnitType unit);

        /// <summary>
        /// Raised during layout, once the node has its size and before its children are placed.
        /// </summary>
        public event DynamicLayoutHandler DynamicLayout;

        /// <summary>
        /// Raised after a layout that changed the node's size.
        /// </summary>
        public event DimensionChangeHandler DimensionChanged;

        /// <summary>
        /// Raised when an auto-scrolling node shows or hides its scroll bar.
        /// </summary>
        public event ScrollVisibilityChangeHandler ScrollVisibilityChanged;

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

        /// <summary>
        /// The node's own opacity, times the value of its "Opacity" effect when it has one.
        /// </summary>
        public double Opacity
        {
            get
            {
                NodeEffect effect;
                return effects.TryGetValue("Opacity", out effect) ? opacity * effect.Value : opacity;
            }
            set
            {
                opacity = value;
                Invalidate();
            }
        }

        public Dictionary<string, NodeEffect> Effects
        {
            get { return effects; }
        }

        /// <summary>
        /// Adds the named effect unless the node has it already.
        /// </summary>
        public void AddEffect(string name, object settings)
        {
            if (!effects.ContainsKey(name))
            {
                effects[name] = new NodeEffect();
            }
        }

        /// <summary>
        /// Activation tags, separated by '.', that the widget holding this node must all have on
        /// for the node to be drawn and hit; empty for none.
        /// </summary>
        public string ActivationTags { get; set; }

        /// <summary>
        /// Whether the node scrolls its content vertically, with a scroll bar, when it does not fit.
        /// </summary>
        public bool AutoScroll { get; set; }

        /// <summary>
        /// Whether what lies left or right of the node is neither drawn nor hit (a time area whose
        /// content scrolls sideways beyond it); content below it is kept, as rows run on below.
        /// </summary>
        public bool ClipSides { get; set; }

        /// <summary>
        /// Whether what lies outside the node is neither drawn nor hit (a timeline row, whose curve
        /// and points may run past it).
        /// </summary>
        public bool Clip { get; set; }

        /// <summary>
        /// Whether a point in world space lies outside what the node shows: outside a scrolling node
        /// (also one whose scrolling is frozen where it was, as it is drawn clipped too) or one that
        /// clips, or left or right of one that clips its sides.
        /// </summary>
        internal bool ClipsOut(PointF world)
        {
            RectangleF r = WorldRectangle;
            return ((AutoScroll || ScrollOffset != 0 || Clip) && !r.Contains(world)) || (ClipSides && (world.X < r.Left || world.X >= r.Right));
        }

        /// <summary>
        /// The point, in the node's local space, that a speech-bubble tail of the node points at.
        /// </summary>
        public LayoutPosition BubbleTail
        {
            get { return bubbleTail; }
            set
            {
                bubbleTail = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Lays the node out again; for animation rows that move the node.
        /// </summary>
        public Action ApplyLayoutChangeDelegate
        {
            get { return ApplyLayoutChange; }
        }

        /// <summary>
        /// Redraws the node; for animation rows that change how it looks.
        /// </summary>
        public Action InvalidationDelegate
        {
            get { return Invalidate; }
        }

        /// <summary>
        /// The size. Setting it fixes the width and height in pixels and lays the node out again.
        /// </summary>
        public SizeF Dimensions
        {
            get { return RectangleF.Size; }
            set
            {
                LayoutRectangle cr = box.ContentRectangle;
                cr.Width = new LayoutValue(value.Width);
                cr.Height = new LayoutValue(value.Height);
                cr.Right = null;
                cr.Bottom = null;
                ApplyLayoutChange();
            }
        }

        /// <summary>
        /// The outline of the node's rectangle in its local space, with rounded corners where the
        /// node has them and rounded is set.
        /// </summary>
        public virtual GraphicsPath GetPath(bool rounded)
        {
            GraphicsPath path = new GraphicsPath();
            path.AddRectangle(RectangleF);
            return path;
        }

        public override PointF WorldOrigin
        {
            get { return worldOrigin; }
        }

        /// <summary>
        /// Removes the child with the id, or every child for "." (TreeGraph clears its canvas so).
        /// </summary>
        public bool Remove(string childId)
        {
            if (childId == ".")
            {
                bool any = Children.Count > 0;
                RemoveAll();
                return any;
            }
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
        /// outside the node. A node with only a height goes below the visible ones flowed before it
        /// (flowTop); an inlined node goes right of its previous visible sibling (lastRight).
        /// </summary>
        public virtual void PerformLayout(RectangleF parent, double emSize, ref float flowTop, ref float lastRight)
        {
            EmSize = emSize;
            LayoutRectangle cr = box.ContentRectangle;
            double x, y, w, h;
            bool hflows, vflows;
            LayoutRectangle.Resolve(cr.Left, cr.Right, cr.Width, parent.Width, emSize, out x, out w, out hflows);
            LayoutRectangle.Resolve(cr.Top, cr.Bottom, cr.Height, parent.Height, emSize, out y, out h, out vflows);
            CanvasNode outer = Parent != null ? Parent.Parent as CanvasNode : null;
            if (cr.Left != null && cr.Right == null && cr.Width == null && x > parent.Width && outer != null)
            {
                // A node that starts past its parent's right edge hangs outside it: it reaches to the
                // right edge of its parent's parent.
                w = outer.WorldRectangle.Right - parent.Left - x;
            }
            if (Shrinks && inlineShrink > 0)
            {
                w *= inlineShrink;
            }
            LayoutFrame m = box.Margin;
            double mt = 0, mr = 0, mb = 0, ml = 0;
            if (m != null)
            {
                mt = LayoutRectangle.Pixels(m.Top, emSize, parent.Height);
                mr = LayoutRectangle.Pixels(m.Right, emSize, parent.Width);
                mb = LayoutRectangle.Pixels(m.Bottom, emSize, parent.Height);
                ml = LayoutRectangle.Pixels(m.Left, emSize, parent.Width);
            }
            if (cr.GrowToContent)
            {
                vflows = true;
                h = MeasureHeight(parent, emSize, x, w);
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
            y = (box.Inlined && cr.Top == null && cr.Bottom == null ? lineTop - parent.Top : vflows && !box.Inlined ? flowTop - parent.Top : y) + mt;
            w = Limit(w, box.Min != null ? box.Min.Width : null, box.Max != null ? box.Max.Width : null, emSize, parent.Width);
            h = Limit(h, box.Min != null ? box.Min.Height : null, box.Max != null ? box.Max.Height : null, emSize, parent.Height);
            // A hidden node (a collapsed section's rows) takes no room in the flow.
            if (vflows && !box.Inlined && Visible)
            {
                flowTop = (float)(parent.Top + y + h + mb);
            }
            if (Visible)
            {
                lastRight = (float)(parent.Left + x + w + mr);
            }
            float line = (float)(parent.Top + y - mt);
            sized = (cr.Height != null || cr.GrowToContent) && (cr.Top == null || cr.Bottom == null);
            worldOrigin = new PointF((float)(parent.Left + x), (float)(parent.Top + y));
            RectangleF = new RectangleF(0, 0, (float)Math.Max(0, w), (float)Math.Max(0, h));
            if (DynamicLayout != null)
            {
                DynamicLayout(this, w, h);
            }
            if (AutoScroll || ScrollOffset != 0)
            {
                LayoutScrolled(emSize);
            }
            else
            {
                LayoutChildren(this, WorldRectangle, emSize);
            }
            if (RectangleF.Size != laidOutSize)
            {
                laidOutSize = RectangleF.Size;
                if (DimensionChanged != null)
                {
                    DimensionChanged(this);
                }
            }
            lineTop = line;
        }

        /// <summary>
        /// The height of what the node holds when it is laid out at width w.
        /// </summary>
        private double MeasureHeight(RectangleF parent, double emSize, double x, double w)
        {
            worldOrigin = new PointF((float)(parent.Left + x), parent.Top);
            RectangleF = new RectangleF(0, 0, (float)w, 0);
            LayoutChildren(this, WorldRectangle, emSize);
            return ContentBottom() - parent.Top;
        }

        /// <summary>
        /// How far the content of a scrolling node is moved up, in pixels.
        /// </summary>
        internal float ScrollOffset { get; set; }

        /// <summary>
        /// The scroll bar of an auto-scrolling node: a child with id "scrollbar", made by the
        /// UI layer when the content first does not fit.
        /// </summary>
        internal static Func<CanvasNode> CreateScrollBar;

        /// <summary>
        /// The scroll bar's position, 0 at the top and 1 at the bottom of the content.
        /// </summary>
        internal interface IScrollPosition
        {
            double Position { get; set; }
        }

        private void LayoutScrolled(double emSize)
        {
            CanvasNode bar = FindChildById("scrollbar", false) as CanvasNode;
            RectangleF rect = WorldRectangle;
            float width = (float)emSize;
            bool show = false;
            if (AutoScroll)
            {
                LayoutContent(rect, 0, emSize);
                float content = ContentBottom() - rect.Top;
                show = content > rect.Height + 0.5f;
                if (show)
                {
                    rect.Width -= width;
                    LayoutContent(rect, 0, emSize);
                    content = ContentBottom() - rect.Top;
                    if (bar == null)
                    {
                        bar = CreateScrollBar();
                        bar.Id = "scrollbar";
                        Add(bar);
                    }
                }
                float range = Math.Max(0, content - rect.Height);
                ScrollOffset = bar != null && show ? (float)(((IScrollPosition)bar).Position * range) : 0;
            }
            LayoutContent(rect, ScrollOffset, emSize);
            if (bar != null)
            {
                if (bar.Visible != show && ScrollVisibilityChanged != null)
                {
                    ScrollVisibilityChanged(show, 1, LayoutValue.UnitType.Em);
                }
                bar.Visible = show;
                float flow = rect.Top, right = rect.Left;
                bar.PerformLayout(new RectangleF(rect.Right, rect.Top, width, rect.Height), emSize, ref flow, ref right);
            }
        }

        private void LayoutContent(RectangleF rect, float offset, double emSize)
        {
            rect.Y -= offset;
            float flow = rect.Top, right = rect.Left;
            lineTop = rect.Top;
            foreach (Node child in Children.ToArray())
            {
                CanvasNode canvas = child as CanvasNode;
                if (canvas != null && canvas.Id != "scrollbar")
                {
                    canvas.PerformLayout(rect, emSize, ref flow, ref right);
                }
                else if (canvas == null)
                {
                    LayoutChildren(child, rect, emSize);
                }
            }
        }

        /// <summary>
        /// Scrolls this node so that node is in view (or to the top when node is null).
        /// </summary>
        internal void ScrollContentToShow(Node node)
        {
            CanvasNode bar = FindChildById("scrollbar", false) as CanvasNode;
            ShapeNode shape = node as ShapeNode;
            if (bar == null || !bar.Visible)
            {
                return;
            }
            float range = ContentBottom() + ScrollOffset - WorldOrigin.Y - RectangleF.Height;
            float offset = 0;
            if (shape != null && range > 0)
            {
                RectangleF r = shape.WorldRectangle;
                float top = r.Top - WorldOrigin.Y + ScrollOffset;
                offset = ScrollOffset;
                if (top < offset)
                {
                    offset = top;
                }
                else if (top + r.Height > offset + RectangleF.Height)
                {
                    offset = top + r.Height - RectangleF.Height;
                }
            }
            ((IScrollPosition)bar).Position = range > 0 ? Math.Max(0, Math.Min(1, offset / range)) : 0;
            ApplyLayoutChange();
        }

        /// <summary>
        /// An inlined node of a given width with a minimum width: a row of them that is wider than
        /// its parent narrows to fit, each in proportion, down to its minimum (as a row of tabs).
        /// </summary>
        private bool Shrinks
        {
            get { return box.Inlined && box.Min != null && box.Min.Width != null && box.ContentRectangle.Width != null && box.ContentRectangle.Left == null && box.ContentRectangle.Right == null; }
        }

        private static void LayoutChildren(Node node, RectangleF rect, double emSize)
        {
            float flow = rect.Top, right = rect.Left;
            lineTop = rect.Top;
            double shrinkable = 0;
            foreach (Node child in node.Children)
            {
                CanvasNode canvas = child as CanvasNode;
                if (canvas != null && canvas.Shrinks)
                {
                    shrinkable += LayoutRectangle.Pixels(canvas.box.ContentRectangle.Width, emSize, rect.Width);
                }
            }
            double shrink = shrinkable > rect.Width && rect.Width > 0 ? rect.Width / shrinkable : 1;
            foreach (Node child in node.Children.ToArray())
            {
                CanvasNode canvas = child as CanvasNode;
                if (canvas != null)
                {
                    // Set again for each child, since laying out a child's own children sets it.
                    inlineShrink = shrink;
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
                if (canvas != null && canvas.Visible && canvas.Id != "scrollbar")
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
            if (!Visible || !TagsActive())
            {
                return;
            }
            bool clip = AutoScroll || ScrollOffset != 0 || Clip;
            PointF saved = gs.MoveOrigin(worldOrigin);
            if (clip || ClipSides)
            {
                gs.PushClipRegion();
                gs.Graphics.SetClip(clip ? RectangleF : new RectangleF(0, -ushort.MaxValue, RectangleF.Width, 2 * ushort.MaxValue), CombineMode.Intersect);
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
            gs.MoveOrigin(worldOrigin);
            if (PostDraw != null)
            {
                PostDraw(gs);
            }
            if (clip || ClipSides)
            {
                gs.PopClipRegion();
            }
            gs.MoveOrigin(saved);
        }

        /// <summary>
        /// Whether the widget holding this node has all of the node's activation tags on.
        /// </summary>
        internal bool TagsActive()
        {
            if (string.IsNullOrEmpty(ActivationTags))
            {
                return true;
            }
            for (Node node = Parent; node != null; node = node.Parent)
            {
                CoreUI.Widget widget = node as CoreUI.Widget;
                if (widget != null)
                {
                    return Array.TrueForAll(ActivationTags.Split('.'), widget.IsTagActive);
                }
            }
            return false;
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
