using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CoreUI.Data;
using Sony.RaldaVo.TextGen.WidgetLibrary.Resources;
using System.Windows.Forms;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
	public partial class MetaTextDirectEditor
	{
		public partial class BezierPointEditor : Editor
		{
			public delegate void PointClickHandler(BezierPointEditor editor, bool right);
			/// <summary>
			/// When vector is true the point is an offset, so only the matrix's linear part applies
			/// and translation is ignored; when inverse is true the inverted matrix is used.
			/// </summary>
			public delegate void PointConverter(ref PointD point, bool vector, bool inverse);

			// Draw the connector lines between the bezier points
			private void container_PreDraw(GraphicsState gs)
			{
				CanvasNode defstyle = (CanvasNode)Skin.FindChildById("linestyle");
				CanvasNode controlcontainer = (CanvasNode)Skin.FindChildById("controlcontainer");
				if (controlcontainer.Visible)
				{
					CanvasNode leftctrl = (CanvasNode)Skin.FindChildById("leftcontrol");
					CanvasNode rightctrl = (CanvasNode)Skin.FindChildById("rightcontrol");
					// The stroke comes from the "linestyle" node's shape style, so that node must
					// be a ShapeNode. A null pen means no connector lines are drawn.
					using (Pen pen = ((ShapeNode)defstyle).Style.CreateStroke(defstyle))
					{
						if (pen != null)
						{
							// Calculate main point (point no control handles)
							PointF mainPt = new PointF(controlcontainer.Dimensions.Width / 2, 
								controlcontainer.Dimensions.Height / 2);

							if (leftctrl.Visible)
							{
								PointF ctrlPt = new PointF(leftctrl.Dimensions.Width / 2,
									leftctrl.Dimensions.Height / 2);
								// The handle's centre is converted into controlcontainer's space,
								// so each line runs from the handle centre to the container
								// centre, which is where the main point sits.
								gs.Graphics.DrawLine(pen, leftctrl.Convert(ctrlPt, 11u, controlcontainer), mainPt);
							}

							if (rightctrl.Visible)
							{
								PointF ctrlPt = new PointF(rightctrl.Dimensions.Width / 2,
									rightctrl.Dimensions.Height / 2);
								gs.Graphics.DrawLine(pen, rightctrl.Convert(ctrlPt, 11u, controlcontainer), mainPt);
							}
						}
					}
				}
			}

			// Update the layout of the control points
			public void UpdateControlPointLayout()
			{
				BezierPoint node = (BezierPoint)AttachedProperty;
				if (node != null)
				{
					CanvasNode leftctrl = (CanvasNode)Skin.FindChildById("leftcontrol");
					CanvasNode rightctrl = (CanvasNode)Skin.FindChildById("rightcontrol");
					// Control points are stored as absolute coordinates. Subtracting the point's
					// value gives an offset from the main point; for example, X.Value 10 and
					// LeftControl 7 give an offset of -3.
					PointD leftCtrlPoint = new PointD(node.X.LeftControl - node.X.Value,
						node.Y.LeftControl - node.Y.Value);
					PointD rightCtrlPoint = new PointD(node.X.RightControl - node.X.Value,
						node.Y.RightControl - node.Y.Value);
					// Both values are offsets from the main point, so they are passed with vector
					// set to true.
					if (ay != null)
					{
						ay(ref leftCtrlPoint, true, false);
						ay(ref rightCtrlPoint, true, false);
					}

					leftctrl.Box.ContentRectangle.Left.Value = leftCtrlPoint.X;
					leftctrl.Box.ContentRectangle.Top.Value = leftCtrlPoint.Y;

					rightctrl.Box.ContentRectangle.Left.Value = rightCtrlPoint.X;
					rightctrl.Box.ContentRectangle.Top.Value = rightCtrlPoint.Y;
				}
			}

			// Update the state and layouts of the control points when the data changes
			public override void OnDataContextChange(bool typechange)
			{
				UpdateControlPointLayout();
			}

			// Don't promote any mouse clicks or mousedowns performed inside the control point editors
			// to the containing widget.
			public override bool PromoteDrag(Node subhit)
			{
				// Returning false keeps a drag on a tangent handle from starting a point drag in
				// the containing PathEditor.
				if (subhit.Id == "leftcontrol" || subhit.Id == "rightcontrol")
					return false;

				return true;
			}
		}


		public class PathEditor : Editor
		{
			/// <summary>
			/// Each point editor is a 0.6 em square. Offsetting Left and Top by -0.3 em centres it
			/// on its layout position.
			/// </summary>
			private const double PointEmSize = 0.6;

			private Matrix2D viewMatrix = new Matrix2D();
			private List<BezierPointEditor> points = new List<BezierPointEditor>();
			private BezierPoint bzPtAnchor = null;
			private BezierPoint bzPtDrag = null;
			/// <summary>
			/// This holds the result of the most recent Hittest, or null on a miss. MouseMove and
			/// DoubleClick read it instead of their own coordinates.
			/// </summary>
			private MetaTextPath.Hit hit;

			/// <summary>
			/// A null or empty skin falls back to the default path editor skin.
			/// </summary>
			public PathEditor(StyleSheet stylesheet, string skin) : base(stylesheet, (skin == null || skin == string.Empty) ? "#patheditor.xml" : skin)
			{
				DynamicLayout += PathEditor_DynamicLayout;
				PreDraw += PathEditor_PreDraw;
				BeginDrag += PathEditor_BeginDrag;
				Drag += PathEditor_Drag;
				EndDrag += PathEditor_EndDrag;
				Hittest += PathEditor_Hittest;
				MouseEnter += PathEditor_MouseEnter;
				MouseLeave += PathEditor_MouseLeave;
				MouseMove += PathEditor_MouseMove;
				DoubleClick += PathEditor_DoubleClick;
			}

			public Matrix2D ViewMatrix
			{
				get
				{
					return viewMatrix;
				}
				set
				{
					// Update the matrix and visual layout
					this.viewMatrix = value;
					ApplyLayoutChange();
				}
			}

			// Override to calculate correct bounding box
			public override RectangleF BoundingBox
			{
				get 
				{
					MetaTextPath model = (MetaTextPath)AttachedProperty;
					if (model != null)
					{
						using (GraphicsPath path = model.CreateGraphicsPath())
						{
							using (Matrix m = viewMatrix.CreateStandardMatrix())
							{
								// The bounds are measured from the path itself in view space, not
								// from the child editors' boxes.
								return path.GetBounds(m);
							}
						}
					}
					return base.BoundingBox;
				}
			}

			// Return an unused indexible id (xxx_0, xxx_1, xxx_2 ...) given the prefix (xxx_)
			private string GetUniqueChildId(string prefix, CanvasNode canvas)
			{
				// This returns the lowest free index. For example, with editor_0 and editor_2
				// present it returns editor_1.
				int next = 0;
				string ret;
				while (true)
				{
					ret = prefix + next.ToString(CultureInfo.InvariantCulture);
					if (canvas.FindChildById(ret) == null)
						break;
					++next;
				}
				return ret;
			}

			// Add a point editor to the collection using the given bezier point as data context
			private void AddPointEditor(BezierPoint bzPt, CanvasNode canvas, bool showLeft, bool showRight)
			{
				BezierPointEditor editor = new BezierPointEditor(StyleSheet, string.Empty);
				editor.Id = GetUniqueChildId("editor_", canvas);
				editor.Visible = true;
				editor.ShowLeftControl = showLeft;
				editor.ShowRightControl = showRight;
				editor.PointConversion += PointEditor_PointConversion;
				editor.Changed += PointEditor_Changed;
				editor.PointClicked += PointEditor_Clicked;
				editor.Box.ContentRectangle = new LayoutRectangle();
				editor.Box.ContentRectangle.Left = new LayoutValue(0, LayoutValue.UnitType.Pixel, -PointEmSize / 2, LayoutValue.UnitType.Em);
				editor.Box.ContentRectangle.Top = new LayoutValue(0, LayoutValue.UnitType.Pixel, -PointEmSize / 2, LayoutValue.UnitType.Em);
				editor.Box.ContentRectangle.Width = new LayoutValue(PointEmSize, LayoutValue.UnitType.Em);
				editor.Box.ContentRectangle.Height = new LayoutValue(PointEmSize, LayoutValue.UnitType.Em);
				canvas.Add(editor);
				this.points.Add(editor);
				editor.Binding = "";
				// DataContext is set last, after the editor has been added to both the canvas and
				// the points list.
				editor.DataContext = bzPt;
			}

			private void PointEditor_Clicked(BezierPointEditor ptEditor, bool right)
			{
				if (right)
				{
					// If right clicked, show context menus
					WidgetHost.PopContextMenu(this, ptEditor.Convert(new PointF(ptEditor.Dimensions.Width, 0), 11u, this), ptEditor);
				}
			}

			// Create a context menu for the widget, dependent on context
			public override ContextMenu CreateContextMenu(object context)
			{
				// For BezierPointEditors, construct a context menu
				if (context is BezierPointEditor)
				{
					ContextMenu cm = new ContextMenu();
					MenuItem item = cm.MenuItems.Add(Menus.Delete);
					// Delete is disabled when two or fewer point editors exist, so this menu can
					// never reduce a path below two points.
					if (points.Count <= 2) item.Enabled = false;
					cm.MenuItems.Add("-");
					cm.MenuItems.Add(Menus.ZeroTangent);
					return cm;
				}
				return null;
			}

			// Respond to context menu selection
			public override void OnContextMenuSelect(MenuItem item, object context)
			{
				// Test for editor context
				if (context is BezierPointEditor)
				{
					BezierPointEditor editor = (BezierPointEditor)context;
					BezierPoint data = (BezierPoint)editor.AttachedProperty;

					// Delete selected editor and bezier point from path
					if (item.Text == Menus.Delete)
					{
						CanvasNode state = (CanvasNode)Skin.FindChildById("client");

						// Remove selected editor
						state.RemoveChildById(editor.Id);
						points.Remove(editor);

						// Remove corresponding bzierpoint
						MetaTextPath model = (MetaTextPath)AttachedProperty;
						model.Delete(data);

						ApplyLayoutChange();

						NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Structural));
					}
					// Constrain control points to their starting positions
					else if (item.Text == Menus.ZeroTangent)
					{
						// Both control points are collapsed onto the point itself. For example,
						// X.Value 5 sets both X controls to 5, which flattens the tangents.
						data.X.LeftControl = data.X.Value;
						data.X.RightControl = data.X.Value;
						data.Y.LeftControl = data.Y.Value;
						data.Y.RightControl = data.Y.Value;
						// The editor's handles are refreshed because the data was changed
						// directly, without going through the editor.
						editor.ExternalUpdate(string.Empty);
						ApplyLayoutChange();

						NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Structural));
					}
				}
			}

			// Rebuild the child points whenever the data changes
			public override void OnDataContextChange(bool typechange)
			{
				CanvasNode client = (CanvasNode)Skin.FindChildById("client");
				foreach (BezierPointEditor old in points)
					client.RemoveChildById(old.Id);
				points.Clear();
				MetaTextPath model = (MetaTextPath)AttachedProperty;
				if (model != null)
				{
					// Reconstruct point list
					CanvasNode state = (CanvasNode)Skin.FindChildById("client");
					for (int i = 0; i < model.Points.Count; ++i)
					{
						BezierPoint bz = model.Points[i];
						// The first point has no left handle and the last has no right handle.
						// With 3 points: point 0 shows only its right handle, point 1 shows both,
						// and point 2 shows only its left handle. A single point shows neither.
						AddPointEditor(bz, state, (i != 0), (i != (model.Points.Count - 1)));
					}
				}
			}

			private void PointEditor_Changed(Editor editor, ChangeDetails change)
			{
				// If we capture a change from the point editors, we want to refresh our child editors
				Update(true);
				// Although the actual change could come from the point rather than the path, we want 
				// data context changes to come from the widget that has the direct data context so that
				// the data context update works
				NotifyChange(change);
			}

			// Provide a point conversion for point editors using the view matrix
			private void PointEditor_PointConversion(ref PointD point, bool vector, bool invert)
			{
				// Without inversion, m is the view matrix itself. The matrix is cloned before
				// Invert so that viewMatrix is never altered.
				Matrix2D m = viewMatrix;
				if (invert)
				{
					m = viewMatrix.Clone();
					m.Invert();
				}
				if (vector)
					point = m.TransformVector(point);
				else
					point = m.TransformPoint(point);
			}

			// Whenever a drag operation ends
			private void PathEditor_EndDrag(bool cancel)
			{
				// If ending drag with a cancel, revert to original coordinates
				if (cancel)
				{
					// A zero delta translates the dragged point back to the anchor captured at
					// BeginDrag. This must run before bzPtDrag and bzPtAnchor are cleared below.
					PathEditor_Drag(new Point(0, 0), null);
				}
				NotifyChange(new ChangeDetails(cancel ? ChangeDetails.CategoryEnum.Edge : ChangeDetails.CategoryEnum.Structural));
				// Once these are cleared, any further Drag events do nothing until a point editor
				// starts a new drag.
				bzPtDrag = null;
				bzPtAnchor = null;
			}

			// Whenever a drag operation is performed on the widget
			private void PathEditor_Drag(Point ptDelta, MouseState ms)
			{
				if (bzPtDrag != null)
				{
					// Convert view delta to path delta
					Matrix2D m = viewMatrix.Clone();
					m.Invert();
					// The inverse view matrix turns a screen delta into path units; for example, a
					// view scale of 2 maps (10, 4) to (5, 2). Because the result is added to the
					// anchor, ptDelta is treated as the total offset since the drag began, not the
					// change since the last event.
					PointD delta = m.TransformVector(new PointD(ptDelta.X, ptDelta.Y));
					bzPtDrag.Translate(bzPtAnchor.X.Value + delta.X, bzPtAnchor.Y.Value + delta.Y, false);
					ApplyLayoutChange();
					Update(false);
					NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Movement));
				}
			}

			// Whenever a drag operation begins
			private void PathEditor_BeginDrag(Node hit)
			{
				if (hit is BezierPointEditor)
				{
					BezierPointEditor editor = (BezierPointEditor)hit;
					BezierPoint td = (BezierPoint)editor.AttachedProperty;
					this.bzPtDrag = td;
					// The clone is a fixed snapshot of the start position, so it does not move
					// while bzPtDrag is translated.
					this.bzPtAnchor = td.Clone();
					NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Selection));
				}
			}

			// For each point, refresh the positions of both the main point editor and the
			// associated control points for that point
			private void PathEditor_DynamicLayout(CanvasNode canvas, double layoutWidth, double layoutHeight)
			{
				PointD dims = PointD.FromXY(layoutWidth, layoutHeight);
				// Update the state of each point
				foreach (BezierPointEditor editor in points)
				{
					// Determine pos based on data bound point
					BezierPoint point = (BezierPoint)editor.AttachedProperty;
					PointD pos = new PointD(point.X.Value, point.Y.Value);
					pos = viewMatrix.TransformPoint(pos);
					// The position is stored as a fraction of the layout size. For example, view x
					// 150 in a width of 300 gives 0.5.
					pos = pos / dims;
					editor.Box.ContentRectangle.Left.Value = pos.X;
					editor.Box.ContentRectangle.Top.Value = pos.Y;

					// Update the control point layout based on the edited pos
					editor.UpdateControlPointLayout();
				}
			}

			// Render the actual path
			private void PathEditor_PreDraw(GraphicsState gs)
			{
				MetaTextPath path = (MetaTextPath)AttachedProperty;
				if (path != null && path.Enabled)
				{
					ShapeNodeStyle style = new ShapeNodeStyle(Color.Empty, Color.FromArgb(150, 220, 80, 80), 0.04f);
					using (Pen p = style.CreateStroke(this))
					{
						if (p != null)
						{
							gs.PushMatrix();
							// The path is drawn under the view matrix, so the 0.04 stroke width is
							// in path units and scales with the view.
							gs.Matrix.Multiply(viewMatrix);
							using (GraphicsPath gp = path.CreateGraphicsPath())
							{
								gs.Graphics.DrawPath(p, gp);
							}
							// This pops the matrix pushed above, so later drawing is not affected
							// by the view matrix.
							gs.PopMatrix();
						}
					}
				}
			}

			// Whenever the mouse is moved inside the hit region of the widget
			private void PathEditor_MouseMove(Node hit, float x, float y)
			{
				CanvasNode insertEditor = (CanvasNode)Skin.FindChildById("insert");
				if (insertEditor != null && insertEditor.Visible)
				{
					// Update the pos of the editor widget
					PointD pos = this.hit.Position;
					pos = viewMatrix.TransformPoint(pos);
					// As in DynamicLayout, the position is stored as a fraction of the widget's
					// size.
					insertEditor.Box.ContentRectangle.Left.Value = pos.X / Dimensions.Width;
					insertEditor.Box.ContentRectangle.Top.Value = pos.Y / Dimensions.Height;
					insertEditor.ApplyLayoutChange();
				}
			}

			private void PathEditor_MouseLeave()
			{
				// Hide insert editor
				ToggleActivationTags("insert", false);
			}

			// Whenever the mouse enters the hit region of the widget
			private void PathEditor_MouseEnter(Node hit)
			{
				CanvasNode insertEditor = (CanvasNode)Skin.FindChildById("insert");
				if (insertEditor != null)
				{
					// Animate the widget opacity over time
					ToggleActivationTags("insert", true, 0.1);
					// Update location of click context
					PathEditor_MouseMove(hit, 0, 0);
				}
			}

			// Return true if the pos is hit
			private bool PathEditor_Hittest(float x, float y)
			{
				MetaTextPath model = (MetaTextPath)AttachedProperty;
				if (model != null)
				{
					// The result is kept for the MouseMove and DoubleClick handlers that follow.
					this.hit = model.Hittest(viewMatrix, x, y, 4);
					if (this.hit != null)
						return true;
				}
				return false;
			}

			// On a double-click, insert a point at the specified location
			private void PathEditor_DoubleClick(Node hit, MouseState ms)
			{
				if (this.hit != null)
				{
					MetaTextPath model = (MetaTextPath)AttachedProperty;
					BezierPoint bzPt = model.Insert(this.hit);

					// Reconstruct points to refresh control points
					CanvasNode state = (CanvasNode)Skin.FindChildById("client");
					// The inserted point's editor shows both tangent handles.
					AddPointEditor(bzPt, state, true, true);

					ApplyLayoutChange();
					NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Structural));
				}
			}
		}
	}
}
