/*
 * Lays out a root Node and its descendants as NodeSymbol children of a pannable "client" canvas,
 * then moves them step by step under a force model. Setting RootNode or View rebuilds everything:
 * NodeWalk turns each traversed node into a Vertex with a starting grid position and an Edge to
 * its parent, and GenerateView adds an "info" text node. Each Tick runs RunStep, which asks the
 * current ViewModel for per-vertex forces, moves the positions by them, and can map positions to
 * pixels in UpdateView. PostDraw then draws a line for each Edge, and the drag handlers move the
 * whole client canvas.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Drawing;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.XmlPersist;
using Sony.RaldaVo.TextGen.CoreUI;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    /// <summary>
    /// A widget that displays a Node and its descendants in a logical tree view
    /// </summary>
    public class TreeGraph : Widget
    {
        /// <summary>
        /// Determines what animation model will be used to layout the tree
        /// </summary>
        public enum ViewMode
        {
            /// <summary>
            /// Display the nodes as a vertical flow chart
            /// </summary>
            VerticalHierarchy,
            /// <summary>
            /// Display the nodes as a horizontal flow chart
            /// </summary>
            HorizontalHierarchy,
            /// <summary>
            /// Display the nodes arranged with a spring embedder algorithm
            /// </summary>
            SpringEmbedder
        };

        /// <summary>
        /// Per-node layout state. Position is in logical grid units, which UpdateView scales to
        /// pixels, and Depth counts levels below the root.
        /// </summary>
        private class Vertex
        {
            public readonly Node Node;
            public readonly int Depth;

            public PointD Position;
            public PointD Force;

            public NodeSymbol Symbol;

            public Vertex(Node node, int depth)
            {
                Node = node;
                Depth = depth;
            }
        }

        /// <summary>
        /// Parent-child link stored as indices into the vertices list, with Start as the parent and
        /// End as the child.
        /// </summary>
        private class Edge
        {
            public readonly int Start;
            public readonly int End;

            public Edge(int start, int end)
            {
                Start = start;
                End = end;
            }
        }

        /// <summary>
        /// Strategy that computes a Force for each vertex and maps a (depth, column) grid slot to a
        /// starting position.
        /// </summary>
        private abstract class ViewModel
        {
            public abstract void CalculateForces(List<Vertex> vertices);
            public virtual PointD MapLogicalPosition(double depth, double column)
            {
                return PointD.FromXY(column, depth);
            }

            /// <summary>
            /// Lower bound on a distance before it is divided by. Coincident vertices then get a
            /// zero direction instead of a division by zero.
            /// </summary>
            protected static double DistanceEpsilon = 0.05;

            /// <summary>
            /// Point, as a fraction of the view dimensions, where the root node will appear.
            /// </summary>
            public abstract PointD Origin
            {
                get;
            }
        }

        private class SpringEmbedder : ViewModel
        {
            public override PointD Origin
            {
                get
                {
                    return PointD.FromXY(0.5, 0.1);
                }
            }

            /// <summary>
            /// Every vertex pushes every other away with magnitude 0.9604/distance. Each
            /// parent-child pair is also pulled together with magnitude distance^1.75/0.98, so a
            /// child one unit from its parent feels a pull of about 1.02 against a push of about
            /// 0.96. Index 0 is skipped, so that vertex's force is never recomputed here.
            /// </summary>
            public override void CalculateForces(List<Vertex> vertices)
            {
                int count = vertices.Count;
                int other = count;

                for (int self = 1; self < count; ++self)
                {
                    Vertex vert = vertices[self];
                    PointD force = PointD.FromXY(0, 0);

                    for (int rid = 0; rid < other; ++rid)
                    {
                        if (rid == self)
                            continue;

                        Vertex vert2 = vertices[rid];

                        PointD d = vert.Position - vert2.Position;
                        double distance = Math.Max(d.Magnitude, DistanceEpsilon);
                        d = d / distance;

                        force += d * (0.9603999999999999 / distance);

                        if (vert2.Node.Parent == vert.Node || vert.Node.Parent == vert2.Node)
                        {
                            PointD r = (vert2.Position - vert.Position) / distance;
                            force += r * (Math.Pow(distance, 1.75) / 0.98);
                        }
                    }

                    // Each force component goes through Macro.bound with the range -50 to +50.
                    // With the 0.02 step in ApplyForces, a component of 50 moves a vertex one
                    // logical unit per iteration.
                    force.X = Macro.bound(force.X, -50, +50);
                    force.Y = Macro.bound(force.Y, -50, +50);

                    vert.Force = force;
                }
            }
        }

        /// <summary>
        /// Layered model: each vertex keeps its depth coordinate, and forces only shift it along
        /// the column axis.
        /// </summary>
        private class Hierarchy : ViewModel
        {
            public readonly bool Horizontal;
            public Hierarchy(bool horizontal)
            {
                Horizontal = horizontal;
            }
            /// <summary>
            /// Horizontal mode puts depth on X and column on Y. Vertical mode keeps the base
            /// mapping, with column on X and depth on Y.
            /// </summary>
            public override PointD MapLogicalPosition(double depth, double column)
            {
                if (Horizontal)
                    return PointD.FromXY(depth, column);
                else
                    return PointD.FromXY(column, depth);
            }
            public override PointD Origin
            {
                get
                {
                    if (Horizontal)
                        return PointD.FromXY(0.1, 0.5);
                    else
                        return PointD.FromXY(0.5, 0.1);
                }
            }

            /// <summary>
            /// A child is pulled toward its parent with magnitude 5*ln(distance/0.3). That is zero
            /// at distance 0.3, pushes the pair apart when they are closer, and grows slowly beyond
            /// it (about 6.0 at distance 1). Other vertices at the same depth push each other away
            /// with 2.5/distance. Index 0 is skipped, as in SpringEmbedder.
            /// </summary>
            public override void CalculateForces(List<Vertex> vertices)
            {
                int count = vertices.Count;
                int other = count;

                for (int self = 1; self < count; ++self)
                {
                    Vertex vert = vertices[self];
                    PointD force = PointD.FromXY(0, 0);

                    for (int rid = 0; rid < other; ++rid)
                    {
                        if (rid == self)
                            continue;

                        Vertex vert2 = vertices[rid];

                        if (vert.Node.Parent == vert2.Node)
                        {
                            PointD d = vert2.Position - vert.Position;
                            double distance = Math.Max(d.Magnitude, DistanceEpsilon);
                            force += (d / distance) * (5.0 * Math.Log((distance / 0.3)));
                            // Skipping ahead here means a vertex's parent is never also treated as
                            // a same-depth neighbour.
                            continue;
                        }

                        if (vert2.Depth == vert.Depth)
                        {
                            PointD d = vert.Position - vert2.Position;
                            double distance = Math.Max(d.Magnitude, DistanceEpsilon);
                            force += (d / distance) * (2.5 / distance);
                        }
                    }

                    // Zeroing the component along the depth axis keeps every vertex at the depth
                    // coordinate set by MapLogicalPosition.
                    if (Horizontal)
                        force.X = 0;
                    else
                        force.Y = 0;

                    vert.Force = force;
                }
            }
        }

        /// <summary>
        /// Cap on the RunStep calls that move vertices. Setting RootNode resets the count.
        /// </summary>
        private const int MaxIterations = 300;

        private ViewMode view = ViewMode.SpringEmbedder;

        /// <summary>
        /// The View setter replaces this together with nodeSize, symbolShape and symbolText.
        /// </summary>
        private ViewModel model = new SpringEmbedder();
        private Node root = null;
        private CanvasNode client = null;

        /// <summary>
        /// Client offset saved when a drag starts. Drag deltas are applied to it, and a cancelled
        /// drag restores it.
        /// </summary>
        private PointD dragSave = PointD.FromXY(0, 0);

        private List<Vertex> vertices = new List<Vertex>();
        private List<Edge> edges = new List<Edge>();

        private SizeF nodeSize = new SizeF(10, 10);
        private NodeSymbol.Shape symbolShape;
        private NodeSymbol.TextMode symbolText = NodeSymbol.TextMode.External;

        /// <summary>
        /// Number of vertices placed so far at each relative depth. NodeWalk uses it as the next
        /// free column.
        /// </summary>
        private List<int> verticesAtDepth = new List<int>();

        private int iterations = 0;

        /// <summary>
        /// RootNode is assigned before View. The tree is therefore first built with the default
        /// spring settings, then rebuilt by the View setter using the requested mode.
        /// </summary>
        public TreeGraph(Node root, ViewMode viewMode)
        {
            PostDraw += new DrawHandler(TreeGraph_PostDraw);
            BeginDrag += new BeginDragHandler(TreeGraph_BeginDrag);
            Drag += new DragHandler(TreeGraph_Drag);
            EndDrag += new EndDragHandler(TreeGraph_EndDrag);

            // client holds all the symbols and the info text, so moving its content rectangle pans
            // the whole graph.
            client = new CanvasNode("client", true);
            client.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.LeftTopZero);
            client.Box.ContentRectangle.Top = new LayoutValue(0, LayoutValue.UnitType.Percent);
            client.Box.ContentRectangle.Left = new LayoutValue(0, LayoutValue.UnitType.Percent);
            client.HitTarget = true;

            Add(client);

            this.RootNode = root;
            this.View = viewMode;
        }

        /// <summary>
        /// ptDelta is added to the offset saved in BeginDrag, not to the current offset, so it is
        /// treated as the total movement since the drag began.
        /// </summary>
        void TreeGraph_Drag(System.Drawing.Point ptDelta, MouseState ms)
        {
            if (ms.LeftButton)
            {
                client.Box.ContentRectangle.Left.Value = dragSave.X + ptDelta.X;
                client.Box.ContentRectangle.Top.Value = dragSave.Y + ptDelta.Y;
                client.ApplyLayoutChange();
            }
        }

        void TreeGraph_BeginDrag(Node hit)
        {
            // Only a drag that starts on the client canvas records the offset.
            if (hit.Id == "client")
            {
                dragSave.X = client.Box.ContentRectangle.Left.Value;
                dragSave.Y = client.Box.ContentRectangle.Top.Value;
            }
        }
        void TreeGraph_EndDrag(bool cancel)
        {
            // A cancelled drag puts the client back at the offset saved when the drag began.
            if (cancel)
            {
                client.Box.ContentRectangle.Left.Value = dragSave.X;
                client.Box.ContentRectangle.Top.Value = dragSave.Y;
            }
        }

        public Node RootNode
        {
            get { return root; }
            set
            {
                // Clears all vertex, edge and depth state and detaches the old symbols and info
                // node before the new tree is built. Resetting iterations lets the layout run
                // again from the grid positions.
                if (root != null)
                {
                    vertices.Clear();
                    verticesAtDepth.Clear();
                    edges.Clear();

                    client.Remove(".");
                    client.RemoveChildById("info");
                }

                root = value;

                iterations = 0;

                GenerateView();
            }
        }

        public ViewMode View
        {
            get { return view; }
            set
            {

                // Picks the model and the symbol style, then reassigns RootNode so every vertex is
                // rebuilt with them. Vertical mode swaps the horizontal node size to 22 wide by
                // 110 high.
                switch (value)
                {
                    case ViewMode.HorizontalHierarchy:
                        model = new Hierarchy(true);
                        nodeSize = new SizeF(110, 22);
                        symbolShape = NodeSymbol.Shape.Box;
                        symbolText = NodeSymbol.TextMode.Internal;
                        break;
                    case ViewMode.VerticalHierarchy:
                        model = new Hierarchy(false);
                        nodeSize = new SizeF(22, 110);
                        symbolShape = NodeSymbol.Shape.Box;
                        symbolText = NodeSymbol.TextMode.Internal;
                        break;
                    case ViewMode.SpringEmbedder:
                        model = new SpringEmbedder();
                        nodeSize = new SizeF(10, 10);
                        symbolShape = NodeSymbol.Shape.Ellipse;
                        symbolText = NodeSymbol.TextMode.External;
                        break;
                }
                view = value;

                RootNode = root;
            }
        }

        /// <summary>
        /// Runs ticks-1 steps without redrawing and one final step that redraws, so symbols are
        /// moved once per call. With ticks of zero or less, only that final step runs. Returns
        /// false when the final step found MaxIterations already reached.
        /// </summary>
        public bool Tick(int ticks)
        {
            for (int ix = 0; ix < ticks - 1; ++ix)
                RunStep(false);
            return RunStep(true);
        }

        /// <summary>
        /// Euler step: position += force * 0.02 on each axis, applied to every vertex, including
        /// index 0.
        /// </summary>
        private void ApplyForces()
        {
            PointD dt = PointD.FromXY(0.02, 0.02);
            for (int ix = 0; ix < vertices.Count; ++ix)
            {
                Vertex vertex = vertices[ix];
                vertex.Position += (vertex.Force * dt);
            }
        }

        /// <summary>
        /// Pixel position is Origin times the widget size, plus Position times the node size with a
        /// 32-pixel gap added. For example, in HorizontalHierarchy on a 600x400 widget, a vertex at
        /// (2, 1) lands at x = 0.1*600 + 2*142 = 344 and y = 0.5*400 + 1*54 = 254. Its symbol is
        /// centred on that point.
        /// </summary>
        private void UpdateView()
        {
            double nodeWidth = nodeSize.Width;
            double nodeHeight = nodeSize.Height;

            PointD dim = PointD.FromXY(this.Dimensions.Width, this.Dimensions.Height);
            PointD subDim = PointD.FromXY(nodeWidth + 32, nodeHeight + 32);

            WidgetHost host = (WidgetHost)Host;
            // Host updates are switched off while every symbol is moved, then switched back on at
            // the end.
            host.EnableUpdate = false;

            for (int ix = 0; ix < vertices.Count; ++ix)
            {
                Vertex vertex = vertices[ix];

                PointD pt;
                pt.X = model.Origin.X * dim.X + vertex.Position.X * subDim.X;
                pt.Y = model.Origin.Y * dim.Y + vertex.Position.Y * subDim.Y;

                vertex.Symbol.Box.ContentRectangle = new LayoutRectangle(
                    (float)((pt.X) - nodeWidth / 2), (float)((pt.Y) - nodeHeight / 2),
                    (float)(nodeWidth), (float)(nodeHeight));
                vertex.Symbol.Visible = true;
            }

            // The info node created by GenerateView shows the iteration count in a 20-pixel strip
            // across the left half of the widget.
            TextNode info = (TextNode)client.FindChildById("info");
            info.Text = iterations.ToString() + " iterations";
            info.RectangleF = System.Drawing.RectangleF.FromLTRB(0, 0, (float)(dim.X / 2), 20);
            info.Visible = true;
            client.ApplyLayoutChange();

            host.EnableUpdate = true;
        }

        /// <summary>
        /// Returns false without moving anything once MaxIterations steps have run. Otherwise it
        /// computes and applies forces, counts the step, and refreshes symbol positions when asked
        /// to and the widget has a size.
        /// </summary>
        private bool RunStep(bool updateView)
        {
            if (iterations >= MaxIterations)
                return false;

            model.CalculateForces(vertices);
            ApplyForces();

            ++iterations;

            if (updateView)
                if (!this.Dimensions.IsEmpty)
                    UpdateView();

            return true;
        }

        /// <summary>
        /// Draws each edge from the parent symbol's output pin to the child's input pin. Pairs not
        /// yet made visible by UpdateView are skipped, and nothing is drawn while the widget has no
        /// size.
        /// </summary>
        private void TreeGraph_PostDraw(GraphicsState gs)
        {
            System.Drawing.SizeF dim = Dimensions;
            if (dim.IsEmpty)
                return;

            using (Pen pen = new Pen(Color.FromArgb(128, 64, 64, 128), 1f))
            {
                for (int ix = 0; ix < edges.Count; ++ix)
                {
                    Edge edge = edges[ix];

                    NodeSymbol start = vertices[edge.Start].Symbol;
                    NodeSymbol finish = vertices[edge.End].Symbol;

                    if (!(start.Visible && finish.Visible))
                        continue;

                    PointD s = PointD.FromPointF(start.Convert(start.OutputPinLocation.PointFloat));
                    PointD f = PointD.FromPointF(finish.Convert(finish.InputPinLocation.PointFloat));

                    // For ellipses, both ends are moved inward along the line by half the start
                    // symbol's width, so the line meets the circle outlines rather than their
                    // centres.
                    if (this.symbolShape == NodeSymbol.Shape.Ellipse)
                    {
                        PointD d = f - s;
                        d = d / d.Magnitude;
                        double rs = start.Dimensions.Width / 2;

                        s = s + d * rs;
                        f = f - d * rs;
                    }

                    gs.Graphics.DrawLine(pen, s.PointFloat, f.PointFloat);
                }
            }
        }

        /// <summary>
        /// Called for each node by Traverse. The column is the number of vertices already placed at
        /// the same depth, so the third node seen at depth 2 starts in grid slot (2, 2).
        /// </summary>
        private bool NodeWalk(Node node, params object[] args)
        {
            int depth = node.Depth - root.Depth;

            Vertex vertex = new Vertex(node, depth);

            // Only one slot is added per call, so a new depth must be at most one level below the
            // deepest depth seen so far.
            if (verticesAtDepth.Count <= depth)
                verticesAtDepth.Add(0);

            vertex.Position = model.MapLogicalPosition(depth, verticesAtDepth[depth]);

            // The symbol is added hidden with a 1x1 placeholder rectangle until the first
            // UpdateView positions it.
            vertex.Symbol = new NodeSymbol(node, symbolShape, symbolText);
            vertex.Symbol.Box.ContentRectangle = new LayoutRectangle(0, 0, 1, 1);
            vertex.Symbol.Visible = false;

            client.Add(vertex.Symbol);

            ++verticesAtDepth[vertex.Depth];

            vertices.Add(vertex);

            // Each non-root vertex is linked to its parent by a linear search of the vertices
            // added so far. If the parent is not found, the edge falls back to index 0.
            if (depth > 0)
            {
                int parent = 0;
                for (int ix = 0; ix < vertices.Count; ++ix)
                    if (vertices[ix].Node == vertex.Node.Parent)
                    {
                        parent = ix;
                        break;
                    }
                edges.Add(new Edge(parent, vertices.Count - 1));
            }
            return true;
        }

        /// <summary>
        /// Builds the vertices, symbols and edges from root, then adds the hidden "info" node.
        /// UpdateView fills that node in, and RootNode later removes it by id.
        /// </summary>
        private void GenerateView()
        {
            root.Traverse(NodeWalk, false, false, root.Depth);

            TextNode info = new TextNode();
            info.Style = new ShapeNodeStyle(Color.FromArgb(128, 255, 255, 255), Color.Empty, 0);
            info.Visible = false;
            info.Id = "info";
            client.Add(info);
        }
    }
}
