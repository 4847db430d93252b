using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// Bits of the space argument of <see cref="Node.Convert(PointF, uint, Node)"/>. The low bits name
    /// the node's own local space (origin at its top-left corner); Inverse turns the conversion round,
    /// so the point is read in the other node's space and returned in this node's space.
    /// </summary>
    [Flags]
    public enum CoordinateSpace : uint
    {
        Local = 1,
        Box = 2,
        World = 8,
        Inverse = 16,
        SimulCast = Local | Box | World | Inverse,
    }

    /// <summary>
    /// A node of the retained scene graph. Positions are kept in world space, the client area of the
    /// hosting control; each node's local space has its origin at <see cref="WorldOrigin"/>.
    /// </summary>
    public class Node
    {
        /// <summary>
        /// Spaces for Convert from a point of this node towards another: SW maps this node's point
        /// into the other's space, NW the other's point into this node's.
        /// </summary>
        public static class POLE
        {
            public const uint SW = (uint)CoordinateSpace.Local;
            public const uint NW = (uint)(CoordinateSpace.Local | CoordinateSpace.Inverse);
        }

        /// <summary>
        /// Local maps a point of the other node's space into this node's.
        /// </summary>
        public static class SpaceID
        {
            public const uint Local = (uint)(CoordinateSpace.Local | CoordinateSpace.Inverse);
        }

        /// <summary>
        /// Content maps a point of this node into the other node's space; Client maps a point of
        /// the other's space (the host's client area when there is no other) into this node's.
        /// </summary>
        public static class LocalDimension
        {
            public const uint Content = (uint)CoordinateSpace.Local;
            public const uint Client = (uint)(CoordinateSpace.Local | CoordinateSpace.Inverse);
        }

        /// <summary>
        /// FromLocalToBoxTransPadding maps a point of this node into the other's space;
        /// FromLocalToBubbleWorld maps a point of the other's space into this node's.
        /// </summary>
        public static class ConversionMode
        {
            public const uint FromLocalToBoxTransPadding = (uint)CoordinateSpace.Local;
            public const uint FromLocalToBubbleWorld = (uint)(CoordinateSpace.Local | CoordinateSpace.Inverse);
        }

        public static class ConvertMode
        {
            public const uint Ancestor = (uint)CoordinateSpace.Local;
        }

        public static class MapFlags
        {
            public const uint Parent = (uint)CoordinateSpace.Local;
        }

        /// <summary>
        /// Client maps a point of the other node's space into this node's.
        /// </summary>
        public static class RectSpace
        {
            public const uint Client = (uint)(CoordinateSpace.Local | CoordinateSpace.Inverse);
        }

        /// <summary>
        /// This maps a point of this node into the other's space; adding Content turns it round.
        /// </summary>
        public static class CoordSpace
        {
            public const uint This = (uint)CoordinateSpace.Local;
            public const uint Content = (uint)CoordinateSpace.Inverse;
        }

        public static class Space
        {
            public const uint Local = (uint)CoordinateSpace.Local;
        }

        public delegate void DrawHandler(GraphicsState gs);
        public delegate void HostChangedHandler();
        public delegate bool NodeHandler(Node node, params object[] args);

        public event HostChangedHandler HostChanged;

        private string id = string.Empty;
        private bool visible = true;
        private Node parent;
        private object host;
        private readonly List<Node> children = new List<Node>();

        public string Id
        {
            get { return id; }
            set { id = value ?? string.Empty; }
        }

        public virtual bool Visible
        {
            get { return visible; }
            set
            {
                if (visible != value)
                {
                    visible = value;
                    Invalidate();
                }
            }
        }

        public Node Parent
        {
            get { return parent; }
        }

        public List<Node> Children
        {
            get { return children; }
        }

        /// <summary>
        /// The hosting control, set on the root and shared by every descendant.
        /// </summary>
        public object Host
        {
            get { return parent != null ? parent.Host : host; }
            set
            {
                host = value;
                OnHostChanged();
            }
        }

        /// <summary>
        /// Top-left corner of the node in world space; plain nodes share their parent's.
        /// </summary>
        public virtual PointF WorldOrigin
        {
            get { return parent != null ? parent.WorldOrigin : PointF.Empty; }
        }

        /// <summary>
        /// How many ancestors the node has.
        /// </summary>
        public int Depth
        {
            get { return parent != null ? parent.Depth + 1 : 0; }
        }

        /// <summary>
        /// The name a viewer of the tree shows: the id, or the type's name when there is none.
        /// </summary>
        public virtual string DisplayName
        {
            get { return id.Length > 0 ? id : GetType().Name; }
        }

        /// <summary>
        /// The object an editor of this node edits: the node itself.
        /// </summary>
        public virtual object PrimaryObject
        {
            get { return this; }
        }

        /// <summary>
        /// The node's bounds in its own local space.
        /// </summary>
        public virtual RectangleF BoundingBox
        {
            get { return RectangleF.Empty; }
        }

        /// <summary>
        /// Visits the node and its descendants, each before its children (after them when
        /// childrenFirst is set), skipping hidden subtrees when visibleOnly is set, until the handler
        /// returns false. Returns false when the walk was stopped.
        /// </summary>
        public bool Traverse(NodeHandler handler, bool childrenFirst, bool visibleOnly, params object[] args)
        {
            if (visibleOnly && !visible)
            {
                return true;
            }
            if (!childrenFirst && !handler(this, args))
            {
                return false;
            }
            foreach (Node child in children.ToArray())
            {
                if (!child.Traverse(handler, childrenFirst, visibleOnly, args))
                {
                    return false;
                }
            }
            return !childrenFirst || handler(this, args);
        }

        /// <summary>
        /// Drawing order among siblings; <see cref="Resort"/> applies it.
        /// </summary>
        public int ZOrder { get; set; }

        /// <summary>
        /// Orders the children by ZOrder, keeping the order of equal ones.
        /// </summary>
        public void Resort()
        {
            List<Node> sorted = new List<Node>(children);
            sorted.Sort((a, b) => a.ZOrder != b.ZOrder ? a.ZOrder.CompareTo(b.ZOrder) : children.IndexOf(a).CompareTo(children.IndexOf(b)));
            children.Clear();
            children.AddRange(sorted);
            Invalidate();
        }

        public void Add(Node node)
        {
            Insert(-1, node);
        }

        /// <summary>
        /// Inserts the node at index, or appends it when index is negative or past the end.
        /// </summary>
        public void Insert(int index, Node node)
        {
            if (node.parent != null)
            {
                node.parent.children.Remove(node);
            }
            node.parent = this;
            if (index < 0 || index > children.Count)
            {
                children.Add(node);
            }
            else
            {
                children.Insert(index, node);
            }
            node.OnHostChanged();
            OnChildrenChanged();
        }

        public bool Remove(Node node)
        {
            if (!children.Remove(node))
            {
                return false;
            }
            node.parent = null;
            node.OnHostChanged();
            OnChildrenChanged();
            return true;
        }

        public void RemoveChildById(string childId)
        {
            Node node = FindChildById(childId, false);
            if (node != null)
            {
                Remove(node);
            }
        }

        protected virtual void OnChildrenChanged()
        {
            Invalidate();
        }

        protected virtual void OnHostChanged()
        {
            if (HostChanged != null)
            {
                HostChanged();
            }
            foreach (Node child in children.ToArray())
            {
                child.OnHostChanged();
            }
        }

        public Node FindChildById(string childId)
        {
            return FindChildById(childId, true);
        }

        /// <summary>
        /// Finds a descendant by id, nearest level first, so a node's own parts are found before
        /// parts of the same id deeper down in nested widgets.
        /// </summary>
        public Node FindChildById(string childId, bool recursive)
        {
            Queue<Node> queue = new Queue<Node>(children);
            while (queue.Count > 0)
            {
                Node node = queue.Dequeue();
                if (node.id == childId)
                {
                    return node;
                }
                if (recursive)
                {
                    foreach (Node child in node.children)
                    {
                        queue.Enqueue(child);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The node itself when it is of the type, or else its nearest ancestor that is.
        /// </summary>
        public Node GetContainerOfType(Type type)
        {
            return type.IsInstanceOfType(this) ? this : GetParentOfType(type);
        }

        public bool IsDescendantOf(Node ancestor)
        {
            for (Node node = parent; node != null; node = node.parent)
            {
                if (node == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        public Node GetParentOfType(Type type)
        {
            for (Node node = parent; node != null; node = node.parent)
            {
                if (type.IsInstanceOfType(node))
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Redraws the part of the host under a rectangle of this node's local space.
        /// </summary>
        public void Invalidate(RectangleF rect)
        {
            Control control = Host as Control;
            CoreUI.WidgetHost host = control as CoreUI.WidgetHost;
            if (control != null && (host == null || host.InvalidationsEnabled))
            {
                rect.Offset(WorldOrigin);
                rect.Inflate(1, 1);
                control.Invalidate(Rectangle.Round(rect));
            }
        }

        public void Invalidate()
        {
            Control control = Host as Control;
            CoreUI.WidgetHost host = control as CoreUI.WidgetHost;
            if (control != null && (host == null || host.InvalidationsEnabled))
            {
                control.Invalidate();
            }
        }

        /// <summary>
        /// Converts a point from this node's local space into the space of target (the world when
        /// target is null), or the other way round when the space has the Inverse bit.
        /// </summary>
        public PointF Convert(PointF point, uint space, Node target)
        {
            PointF from = WorldOrigin;
            PointF to = target != null ? target.WorldOrigin : PointF.Empty;
            if ((space & (uint)CoordinateSpace.Inverse) != 0)
            {
                PointF swap = from;
                from = to;
                to = swap;
            }
            return new PointF(point.X + from.X - to.X, point.Y + from.Y - to.Y);
        }

        public RectangleF Convert(RectangleF rect, uint space)
        {
            return new RectangleF(Convert(rect.Location, space, null), rect.Size);
        }

        public PointF Convert(PointF point, uint space)
        {
            return Convert(point, space, null);
        }

        /// <summary>
        /// Draws the node and its visible children.
        /// </summary>
        public virtual void Render(GraphicsState gs)
        {
            if (!visible)
            {
                return;
            }
            foreach (Node child in children.ToArray())
            {
                child.Render(gs);
            }
        }
    }
}
