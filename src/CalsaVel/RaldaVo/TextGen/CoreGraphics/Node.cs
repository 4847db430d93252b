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

        public delegate void DrawHandler(GraphicsState gs);
        public delegate void HostChangedHandler();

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

        public void Invalidate()
        {
            Control control = Host as Control;
            if (control != null)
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
