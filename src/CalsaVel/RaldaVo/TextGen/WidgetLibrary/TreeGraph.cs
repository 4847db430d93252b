using System;
using System.Collections.Generic;
using System.Drawing;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	public class TreeGraph : Widget
	{
		public enum ViewMode
		{
			VerticalHierarchy,
			HorizontalHierarchy,
			SpringEmbedder
		}

		#region Vertex and Edge classes

		/// <summary>
		/// A visual marker for a Node in a graph. The graph vertices contain vertices, which contain markers.
		/// The markers control colour and shape, and are children of the canvas node (the graph is the canvas node itself).
		/// The nodes themselves are invisible, and allow the vertices to be associated with the widget's Focus Area.
		/// The position of a node depends on its depth in the graph, and the force algorithm works on the positions.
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
				this.Node = node;
				this.Depth = depth;
			}
		}

		/// <summary>
		/// An edge between two graph nodes. Edges are forces applied between graph vertices.
		/// </summary>
		private class Edge
		{
			public readonly int Start;
			public readonly int End;

			public Edge(int start, int end)
			{
				this.Start = start;
				this.End = end;
			}
		}

		#endregion

		#region View Model classes

		/// <summary>
		/// The model that converts logical layout positions into pixel coordinates, and defines the forces acting on vertices.
		/// The model is chosen by the view mode (hierachy-vertical, hierarchy-horizontal, spring embedder).
		/// </summary>
		private abstract class ViewModel
		{
			#region Convenience Accessors

			/// <summary>
			/// The origin for the logical layout coordinate system, expressed in relative logical units. The origin is the
			/// positive root node, whatever it might be. This is what translates the logical layout to the canvas.
			/// </summary>
			public abstract PointD Origin { get; }

			#endregion

			#region Methods

			/// <summary>
			/// Calculate the forces acting on each vertex of the graph. Forces are distance functions that advance lines away
			/// from each other, or clamp nodes at their vertical or horizontal position, for the hierarchical view modes.
			/// </summary>
			/// <param name="vertices"></param>
			public abstract void CalculateForces(List<Vertex> vertices);

			/// <summary>
			/// Convert a logical node position (which is column and depth in the tree), to a relative logical canvas coordinate
			/// with the origin in the top left corner of the canvas. This might do absolutely nothing (assumed for the spring
			/// embedder which has no logical layout until a graph tick executes), or map the top level node to midway down the left
			/// of the canvas (for a horizontal hierarchical view). Values from here get transformed further in the visual model
			/// (UpdateView, which converts these relative coordinates into actual pixel coordinates within the canvas).
			/// </summary>
			/// <param name="depth"></param>
			/// <param name="column"></param>
			/// <returns></returns>
			public virtual PointD MapLogicalPosition(double depth, double column)
			{
				return PointD.FromXY(column, depth);
			}

			#endregion

			#region Constructor

			protected ViewModel()
			{
			}

			#endregion

			#region Declarations

			protected static double DistanceEpsilon = 0.05;

			#endregion
		}

		/// <summary>
		/// A spring embedder view model, which translates recursive node positions in the tree to invisible symbol positions on the canvas.
		/// </summary>
		private class SpringEmbedder : ViewModel
		{
			#region Convenience Accessors

			public override PointD Origin
			{
				get { return PointD.FromXY(0.5, 0.1); }
			}

			#endregion

			#region Methods

			public override void CalculateForces(List<Vertex> vertices)
			{
				int vertexCount = vertices.Count;
				int forceSources = vertexCount;

				// Because the root node's position is locked, we skip it in the calculations (so start at 1).
				for (int t1 = 1; t1 < vertexCount; t1++)
				{
					// Calculate net force acting on this vertex, from all other vertices.
					Vertex v1 = vertices[t1];
					v1.Force.X = 0;
					v1.Force.Y = 0;
					for (int t2 = 0; t2 < forceSources; t2++)
					{
						// Exclude repulsion of self.
						if (t2 == t1)
							continue;

						// Edge functions between different nodes.
						Vertex v2 = vertices[t2];
						PointD delta = v1.Position - v2.Position;
						// The distance is floored at DistanceEpsilon so coincident vertices (two
						// columns mapped to the same point) divide by 0.05 instead of zero.
						double distance = Math.Max(delta.Magnitude, DistanceEpsilon);
						delta /= distance;

						// Nodes repel each other.
						v1.Force += delta * ((0.98 * 0.98) / distance);

						// Nodes connected by an edge pull each other together.
						if (v2.Node.Parent == v1.Node || v1.Node.Parent == v2.Node)
						{
							PointD delta2 = (v2.Position - v1.Position) / distance;
							// Attraction grows as distance^1.75 and is applied from both ends of
							// an edge, since either vertex may be the parent; at distance 2 it
							// adds about 3.43 against a repulsion of about 0.48.
							v1.Force += delta2 * (Math.Pow(distance, 1.75) / 0.98);
						}
					}

					// Make forces fit into the range -50 to 50, to avoid over-exertion of the graph.
					v1.Force.X = Macro.bound(v1.Force.X, -50, 50);
					v1.Force.Y = Macro.bound(v1.Force.Y, -50, 50);
				}
			}

			#endregion
		}

		/// <summary>
		/// A hierarchical view model, which lays out tree nodes by depth along one axis of the canvas.
		/// </summary>
		private class Hierarchy : ViewModel
		{
			#region Constructor

			public Hierarchy(bool horizontal)
			{
				this.Horizontal = horizontal;
			}

			#endregion

			#region Convenience Accessors

			public readonly bool Horizontal;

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

			#endregion

			#region Methods

			public override void CalculateForces(List<Vertex> vertices)
			{
				int vertexCount = vertices.Count;
				int forceSources = vertexCount;

				// Because the root node's position is locked, we skip it in the calculations (so start at 1).
				for (int t1 = 1; t1 < vertexCount; t1++)
				{
					// Calculate net force acting on this vertex, from all other vertices.
					Vertex v1 = vertices[t1];
					v1.Force.X = 0;
					v1.Force.Y = 0;
					for (int t2 = 0; t2 < forceSources; t2++)
					{
						// Exclude repulsion of self.
						if (t2 == t1)
							continue;

						// Edge functions between different nodes.
						Vertex v2 = vertices[t2];

						if (v1.Node.Parent == v2.Node)
						{
							// Nodes connected by an edge pull each other together.
							PointD delta = v2.Position - v1.Position;
							double distance = Math.Max(delta.Magnitude, DistanceEpsilon);
							// Log(distance / 0.3) is zero at 0.3, so a child closer than 0.3 to
							// its parent is pushed away and a farther one is pulled in; at
							// distance 3 the pull is 5 * ln 10, about 11.5.
							v1.Force += (delta / distance) * (5 * Math.Log(distance / 0.3));
						}
						else if (v2.Depth == v1.Depth)
						{
							// Nodes repel each other, but only on the same depth plane (otherwise that fights with the pull along edges)
							PointD delta = v1.Position - v2.Position;
							double distance = Math.Max(delta.Magnitude, DistanceEpsilon);
							// Same-depth repulsion is 2.5 / distance, so two neighbours one unit
							// apart push with 2.5.
							v1.Force += (delta / distance) * (2.5 / distance);
						}

						// One axis of motion locked for hierarchical graphs.
						if (Horizontal)
							v1.Force.X = 0;
						else
							v1.Force.Y = 0;
					}
				}
			}

			#endregion
		}

		#endregion

		#region Methods

		/// <summary>
		/// A ticks value of 0 or less still runs one step. The return value is false once
		/// MaxIterations has been reached, so callers can stop ticking.
		/// </summary>
		public bool Tick(int ticks)
		{
			// Run the sequence of ticks we have requested, even though it will look awful as it straightens out.
			for (int t = 0; t < (ticks - 1); t++)
				RunStep(false);

			// Run a final tick sequence that has a view refresh work at the end.
			return RunStep(true);
		}

		private void ApplyForces()
		{
			// Both axes share the same step of 0.02, so a force clamped at 50 in the spring
			// embedder moves a vertex at most 1 logical unit per tick.
			PointD timeStep = PointD.FromXY(0.02, 0.02);
			for (int t = 0; t < vertices.Count; t++)
			{
				Vertex v = vertices[t];
				// The root is moved too, but CalculateForces never sets its force, so it keeps the
				// zero it was created with and stays fixed at the origin.
				v.Position = v.Position + v.Force * timeStep;
			}
		}

		private void UpdateView()
		{
			// Calculate scale factor to conver layout logical internal coordinates to physical pixel coordinates.
			double nodeWidth = nodeSize.Width;
			double nodeHeight = nodeSize.Height;
			PointD viewSize = PointD.FromXY(Dimensions.Width, Dimensions.Height);
			// Each logical unit spans one node plus 32 pixels of gap, so a 110 by 22 box gets a
			// 142 by 54 pixel cell.
			PointD viewScale = PointD.FromXY(nodeWidth + 32, nodeHeight + 32);

			// Inhibit layout and screen updates while working with pixel coordinates.
			WidgetHost host = (WidgetHost)Host;
			// EnableUpdate must be restored at the end; an exception in between would leave host
			// updates switched off.
			host.EnableUpdate = false;

			// Update vertex positions (they are invisible nodes in the model)
			for (int t = 0; t < vertices.Count; t++)
			{
				Vertex v = vertices[t];
				PointD logicalToAbsolute;
				// Origin is a fraction of the view, so in a 1000 by 600 view with origin (0.5,
				// 0.1), a vertex at (1, 2) with 10 by 10 nodes lands at 500 + 42 = 542 and 60 + 84
				// = 144.
				logicalToAbsolute.X = (model.Origin.X * viewSize.X) + (v.Position.X * viewScale.X);
				logicalToAbsolute.Y = (model.Origin.Y * viewSize.Y) + (v.Position.Y * viewScale.Y);

				// Update managed node.
				v.Symbol.Box.ContentRectangle = new LayoutRectangle(
					(float)(logicalToAbsolute.X - (nodeWidth / 2)),
					(float)(logicalToAbsolute.Y - (nodeHeight / 2)),
					(float)(nodeWidth), (float)(nodeHeight)
				);
				v.Symbol.Visible = true;
			}

			// Update info text.
			TextNode info = (TextNode)client.FindChildById("info");
			info.Text = iterations + " iterations";
			info.RectangleF = RectangleF.FromLTRB(0, 0, (float)(viewSize.X / 2), 20);
			info.Visible = true;

			// Do a complete relayout, then reenable drawing.
			client.ApplyLayoutChange();
			host.EnableUpdate = true;
		}

		private bool RunStep(bool updateView)
		{
			// Reaching the cap skips the view update as well, so the last shown frame stays as it
			// was.
			if (iterations >= MaxIterations)
				return false;
			model.CalculateForces(vertices);
			ApplyForces();
			iterations++;
			if (updateView)
			{
				// Only bother updating the view when it is at least partially visible (width > 0).
				if (!(Dimensions.IsEmpty))
					UpdateView();
			}
			return true;
		}

		private void TreeGraph_PostDraw(GraphicsState gs)
		{
			// Skip effort if we have no size (avoids "width and height must be > 0" exception).
			if (Dimensions.IsEmpty)
				return;

			// Draw all node relationships between Symbols. Node symbols are the shapes in the vertices list.
			using (Pen edgePen = new Pen(Color.FromArgb(128, 64, 64, 128), 1))
			{
				for (int t = 0; t < edges.Count; t++)
				{
					Edge e = edges[t];
					NodeSymbol v1 = vertices[e.Start].Symbol;
					NodeSymbol v2 = vertices[e.End].Symbol;
					if (v1.Visible && v2.Visible)
					{
						// Edges hold vertex indices, so edges and vertices must be cleared and
						// rebuilt together.
						PointD start = PointD.FromPointF(v1.Convert(v1.OutputPinLocation.PointFloat, 11u));
						PointD end = PointD.FromPointF(v2.Convert(v2.InputPinLocation.PointFloat, 11u));

						// Ring edges start and end at the border of the symbol (tweak for better looks).
						if (symbolShape == NodeSymbol.Shape.Ellipse)
						{
							// If both pins coincide, the magnitude is zero and the orientation
							// becomes NaN.
							PointD orientation = (end - start);
							orientation /= orientation.Magnitude;
							double adjust = v1.Dimensions.Width / 2;
							start += orientation * adjust;
							end -= orientation * adjust;
						}

						// Draw the edge from one symbol to the next.
						gs.Graphics.DrawLine(edgePen, start.PointFloat, end.PointFloat);
					}
				}
			}
		}

		/// <summary>
		/// This relies on the traversal visiting a parent before its children, so that the parent's
		/// vertex is already in the list when the edge is added.
		/// </summary>
		private bool NodeWalk(Node node, params object[] args)
		{
			// Depth relative to the root.
			int depth = node.Depth - this.root.Depth;

			// Graph vertex
			Vertex v = new Vertex(node, depth);

			// Map to layout coordinates.
			if (verticesAtDepth.Count <= depth)
				verticesAtDepth.Add(0);
			// The column is the number of vertices already placed at this depth, so siblings sit
			// at 0, 1, 2 along the free axis until forces spread them apart.
			v.Position = model.MapLogicalPosition(depth, verticesAtDepth[depth]);

			// Map to visual symbol in model.
			v.Symbol = new NodeSymbol(node, symbolShape, symbolText);
			v.Symbol.Box.ContentRectangle = new LayoutRectangle(0, 0, 1, 1);
			v.Symbol.Visible = false;
			client.Add(v.Symbol);

			// Update.
			verticesAtDepth[v.Depth]++;
			vertices.Add(v);

			if (depth > 0)
			{
				// Parent has already been visited, and its index (in vertices collection) is defined.
				int parent = 0;
				// This is a linear search, so building the graph is O(n²); if no parent is found,
				// the edge defaults to the root at index 0.
				for (int t = 0; t < vertices.Count; t++)
				{
					if (vertices[t].Node == v.Node.Parent)
					{
						parent = t;
						break;
					}
				}
				edges.Add(new Edge(parent, vertices.Count - 1));
			}
			return true;
		}

		private void GenerateView()
		{
			// Create a vertex and symbol for every node in the tree.
			root.Traverse(new Node.NodeHandler(NodeWalk), false, false, root.Depth);

			// Create an informational text marker (used in UpdateView).
			TextNode info = new TextNode();
			info.Style = new ShapeNodeStyle(Color.FromArgb(128, Color.White), Color.Empty, 0);
			info.Visible = false;
			// The marker only tells the count; a press on it pans the client below it.
			info.HitTarget = false;
			info.Id = "info";
			client.Add(info);
		}

		#endregion

		#region Constructor

		public TreeGraph(Node root, ViewMode viewMode)
			: base()
		{
			// Set up internal events.
			this.PostDraw += new DrawHandler(TreeGraph_PostDraw);
			this.BeginDrag += new BeginDragHandler(TreeGraph_BeginDrag);
			this.Drag += new DragHandler(TreeGraph_Drag);
			this.EndDrag += new EndDragHandler(TreeGraph_EndDrag);

			// Make a client node that takes the whole of the canvas.
			client = new CanvasNode("client", true);
			// The Match preset followed by a zero top-left gives a full-size canvas whose offset
			// the drag handlers move.
			client.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Match);
			client.Box.ContentRectangle.Top = new LayoutValue(0);
			client.Box.ContentRectangle.Left = new LayoutValue(0);
			client.HitTarget = true;
			this.Add(client);

			// RootNode is set before View, and the View setter sets RootNode again, so the graph
			// is generated twice at construction.
			this.RootNode = root;
			this.View = viewMode;
		}

		#endregion

		#region Event Handling

		private void TreeGraph_Drag(Point ptDelta, MouseState ms)
		{
			if (ms.LeftButton)
			{
				// Drag the canvas around directly.
				client.Box.ContentRectangle.Left.Value = dragSave.X + ptDelta.X;
				client.Box.ContentRectangle.Top.Value = dragSave.Y + ptDelta.Y;
				client.ApplyLayoutChange();
			}
		}

		private void TreeGraph_BeginDrag(Node hit)
		{
			// A pan moves the client off part of the graph; a press there hits the graph itself.
			if (hit.Id == "client" || hit == this)
			{
				// Grab canvas postion.
				dragSave = PointD.FromXY(client.Box.ContentRectangle.Left.Value, client.Box.ContentRectangle.Top.Value);
			}
		}

		private void TreeGraph_EndDrag(bool cancel)
		{
			// A drag that is not cancelled keeps the last position applied by Drag. A cancel
			// restores dragSave and applies it.
			if (cancel)
			{
				// Cancel the drag by restoring the canvas back to where it started.
				client.Box.ContentRectangle.Left.Value = dragSave.X;
				client.Box.ContentRectangle.Top.Value = dragSave.Y;
				client.ApplyLayoutChange();
			}
		}

		#endregion

		#region Convenience Accessors

		public Node RootNode
		{
			get { return root; }

			set
			{
				// On the first assignment root is null, so there is nothing to clear.
				if (root != null)
				{
					// Clean out any traces of the old graph.
					vertices.Clear();
					verticesAtDepth.Clear();
					edges.Clear();
					client.Remove(".");
					client.RemoveChildById("info");
				}

				// New root node.
				root = value;
				// Resetting the counter lets a rebuilt graph settle again for up to MaxIterations
				// steps.
				iterations = 0;

				// Rebuild the graph.
				GenerateView();
			}
		}

		public ViewMode View
		{
			get { return view; }

			set
			{
				// Update parameters to the view mode with a new view model strategy object.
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
						// The width and height of the vertical hierarchy's node box are the
						// reverse of the horizontal one's.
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

				// Remember the parameters and reset the view.
				view = value;
				// Changing the mode rebuilds the whole graph, because the depth-to-axis mapping
				// and the symbol shape are fixed when the vertices are created.
				RootNode = root;
			}
		}

		#endregion

		#region State

		/// <summary>
		/// Invisible nodes representing node positions in the graph/database schema. These nodes are related to each other
		/// by the positions of the Symbol node within the canvas node. All movement of nodes only affects visual positions,
		/// and the internal coordinates these nodes store.
		/// </summary>
		private List<Vertex> vertices = new List<Vertex>();

		/// <summary>
		/// Visual forces (edges) between node symbols and their connection with other symbols. Symbols correspond directly to
		/// just one vertex and one hidden node.
		/// </summary>
		private List<Edge> edges = new List<Edge>();

		// Current global iteration count.
		private int iterations;

		// When the view has reached stability (or can do no more adjustments), we stop recalculating view forces.
		private const int MaxIterations = 300;

		// Count of number of vertices at each level (index into this collection by node depth), used to fit nodes in layout.
		private List<int> verticesAtDepth = new List<int>();

		private Node root;
		private ViewMode view = ViewMode.SpringEmbedder;
		private ViewModel model = new SpringEmbedder();
		private CanvasNode client;
		private PointD dragSave = PointD.FromXY(0, 0);
		private NodeSymbol.Shape symbolShape;
		private SizeF nodeSize = new SizeF(10, 10);
		private NodeSymbol.TextMode symbolText = NodeSymbol.TextMode.External;

		#endregion
	}
}
