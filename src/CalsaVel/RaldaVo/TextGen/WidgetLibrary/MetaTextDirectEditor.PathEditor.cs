/*
 * Provides on-canvas editing of a Bezier path. PathEditor keeps one BezierPointEditor per path
 * point, both in the skin's "client" canvas and in its own list. On each layout it places every
 * point editor at the point's view-transformed position, given as a ratio of the layout size. A
 * drag moves a point from a clone taken at drag start. A path hittest stores a hit that positions
 * the insert marker and lets a double-click add a point, and a point's context menu deletes it or
 * zeroes its tangents. BezierPointEditor places its two control handles through a conversion
 * callback that PathEditor supplies, and draws lines from each visible handle to its centre.
 */
namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
  using System;
  using System.Drawing;
  using System.Drawing.Drawing2D;
  using System.Collections.Generic;
  using System.Globalization;
  using CalsaVel.RaldaVo.TextGen.CoreGraphics;
  using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
  using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
  using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
  using CalsaVel.RaldaVo.TextGen.CoreUI;
  using GraphicsState = CalsaVel.RaldaVo.TextGen.CoreGraphics.GraphicsState;

  public partial class MetaTextDirectEditor : Editor
  {
    //
    // PathEditor classes
    //
    public partial class BezierPointEditor : Editor
    {
      /// <summary>
      /// PathEditor's handler converts the point in place with the view matrix: vector selects
      /// TransformVector (for offsets) over TransformPoint, and inverse uses an inverted copy of
      /// the matrix.
      /// </summary>
      public delegate void PointConverter(ref PointD point, bool vector, bool inverse);
      public delegate void PointClickHandler(BezierPointEditor editor, bool right);

      /// <summary>
      /// Nothing is drawn when the control container is hidden or the line style yields no pen; the
      /// pen is disposed after drawing.
      /// </summary>
      private void container_PreDraw(GraphicsState gs)
      {
        CanvasNode linestyle = (CanvasNode)Skin.FindChildById("linestyle");
        CanvasNode container = (CanvasNode)Skin.FindChildById("controlcontainer");

        if (container.Visible)
        {
          CanvasNode leftcontrol = (CanvasNode)Skin.FindChildById("leftcontrol");
          CanvasNode rightcontrol = (CanvasNode)Skin.FindChildById("rightcontrol");

          using (Pen pen = linestyle.Style.CreateStroke(linestyle))
          {
            if (pen != null)
            {
              // The centre is in the container's own coordinates, so each handle's centre is
              // mapped into that space below before the line is drawn.
              PointF center = new PointF(container.Dimensions.Width / 2.0f, container.Dimensions.Height / 2.0f);

              if (leftcontrol.Visible)
              {
                PointF control = new PointF(leftcontrol.Dimensions.Width / 2.0f, leftcontrol.Dimensions.Height / 2.0f);
                gs.Graphics.DrawLine(pen, leftcontrol.Convert(control, Node.MapFlags.Parent, container), center);
              }

              if (rightcontrol.Visible)
              {
                PointF control = new PointF(rightcontrol.Dimensions.Width / 2.0f, rightcontrol.Dimensions.Height / 2.0f);
                gs.Graphics.DrawLine(pen, rightcontrol.Convert(control, Node.MapFlags.Parent, container), center);
              }
            }
          }

        }
      }

      /// <summary>
      /// Handles are stored as offsets from the point, so X value 10 with LeftControl 8 gives -2.
      /// Does nothing when no point is attached.
      /// </summary>
      public void UpdateControlPointLayout()
      {
        BezierPoint point = (BezierPoint)AttachedProperty;

        if (point != null)
        {
          CanvasNode leftcontrol = (CanvasNode)Skin.FindChildById("leftcontrol");
          CanvasNode rightcontrol = (CanvasNode)Skin.FindChildById("rightcontrol");

          PointD left = new PointD(point.X.LeftControl - point.X.Value, point.Y.LeftControl - point.Y.Value);
          PointD right = new PointD(point.X.RightControl - point.X.Value, point.Y.RightControl - point.Y.Value);

          // The offsets are converted as vectors so the view's translation does not move them;
          // without a converter they stay in path units.
          if (PointConversion != null)
          {
            PointConversion(ref left, true, false);
            PointConversion(ref right, true, false);
          }

          leftcontrol.Box.ContentRectangle.Left.Value = left.X;
          leftcontrol.Box.ContentRectangle.Top.Value = left.Y;

          rightcontrol.Box.ContentRectangle.Left.Value = right.X;
          rightcontrol.Box.ContentRectangle.Top.Value = right.Y;
        }
      }

      public override void OnDataContextChange(bool typechange)
      {
        UpdateControlPointLayout();
      }

      /// <summary>
      /// A drag on either handle stays with this editor. Any other hit returns true so the drag is
      /// passed on, and PathEditor_BeginDrag then moves the whole point.
      /// </summary>
      public override bool PromoteDrag(Node subhit)
      {
        if (subhit.Id == "leftcontrol" || subhit.Id == "rightcontrol")
        {
          return false;
        }
        else
        {
          return true;
        }
      }
    }

    public partial class TransformEditor : Editor
    {
      private bool negateCenterOffset;
      private bool selected;
      private bool indirectlySelected;
      private EditableMatrix edmtxDrag;
      private Matrix2D viewMatrix = new Matrix2D();
      private double rotationDrag;
      private PointD dragCenter = new PointD(0, 0);
      private Node dragItem;
      private bool constrain;
      private bool showGradientHandles = false;
      private RectangleF referenceBoundingBox = new RectangleF(0, 0, 1, 1);
      private bool lockAspect;
      private bool lockAspectByDefault;

      /// <summary>
      /// A null or empty skin falls back to the built-in transform skin.
      /// </summary>
      public TransformEditor(StyleSheet stylesheet, string skin) : base(stylesheet, skin == null || skin == string.Empty ? "#transform.xml" : skin)
      {
        TabStop = true;

        DynamicLayout += new CanvasNode.DynamicLayoutHandler(TransformEditor_DynamicLayout);
        Hittest += new HittestHandler(TransformEditor_Hittest);

        ClickEx += new ClickHandlerEx(TransformEditor_ClickEx);
        DoubleClick += new DoubleClickHandler(TransformEditor_DoubleClick);
        BeginDrag += new BeginDragHandler(TransformEditor_BeginDrag);
        Drag += new DragHandler(TransformEditor_Drag);
        EndDrag += new EndDragHandler(TransformEditor_EndDrag);

        KeyDown += new KeyHandler(TransformEditor_KeyDown);
      }
    }

    public class PathEditor : Editor
    {
      /// <summary>
      /// Mirrors the point editors added to the client canvas; additions and removals update both,
      /// since layout walks this list and rebuilds remove by Id.
      /// </summary>
      private List<BezierPointEditor> points = new List<BezierPointEditor>();

      private Matrix2D viewMatrix = new Matrix2D();

      /// <summary>
      /// Snapshot of the dragged point taken at drag start; Drag places the point at anchor plus
      /// the total delta, not at an incremental step.
      /// </summary>
      private BezierPoint bzPtAnchor;
      /// <summary>
      /// The live point being dragged; it is null outside a drag, which makes Drag a no-op.
      /// </summary>
      private BezierPoint bzPtDrag;
      /// <summary>
      /// Result of the last Hittest, reused by MouseMove for the insert marker and by DoubleClick
      /// for insertion.
      /// </summary>
      private MetaTextPath.Hit hit;

      /// <summary>
      /// Side length of each point editor box in scalar units.
      /// </summary>
      private const double PointEmSize = 0.6;

      public PathEditor(StyleSheet stylesheet, string skin) : base(stylesheet, skin == null || skin == string.Empty ? "#patheditor.xml" : skin)
      {
        DynamicLayout += new CanvasNode.DynamicLayoutHandler(PathEditor_DynamicLayout);
        PreDraw += new Node.DrawHandler(PathEditor_PreDraw);

        BeginDrag += new BeginDragHandler(PathEditor_BeginDrag);
        Drag += new DragHandler(PathEditor_Drag);
        EndDrag += new EndDragHandler(PathEditor_EndDrag);

        Hittest += new HittestHandler(PathEditor_Hittest);

        MouseEnter += new MouseEnterHandler(PathEditor_MouseEnter);
        MouseLeave += new MouseLeaveHandler(PathEditor_MouseLeave);
        MouseMove += new MouseMoveHandler(PathEditor_MouseMove);
        DoubleClick += new DoubleClickHandler(PathEditor_DoubleClick);
      }

      public Matrix2D ViewMatrix
      {
        get
        {
          return viewMatrix;
        }
        set
        {
          viewMatrix = value;
          // Relayout is needed so every point editor moves to the new view position.
          ApplyLayoutChange();
        }
      }

      /// <summary>
      /// Bounds of the path's outline after the view matrix, in editor coordinates; without a path
      /// the base bounds are used.
      /// </summary>
      public override RectangleF BoundingBox
      {
        get
        {
          MetaTextPath path = (MetaTextPath)AttachedProperty;

          if (path != null)
          {
            using (GraphicsPath gp = path.CreateGraphicsPath())
            {
              using (Matrix matrix = viewMatrix.CreateStandardMatrix())
              {
                return gp.GetBounds(matrix);
              }
            }
          }

          return base.BoundingBox;
        }
      }

      /// <summary>
      /// Tries prefix0, prefix1 and so on until an Id is free; with editor_0 and editor_1 present
      /// it returns editor_2.
      /// </summary>
      private string GetUniqueChildId(string prefix, CanvasNode canvas)
      {
        int num = 0;
        string id = string.Empty;

        while (true)
        {
          id = prefix + num.ToString(CultureInfo.InvariantCulture);

          if (canvas.FindChildById(id) == null)
          {
            break;
          }

          ++num;
        }

        return id;
      }

      /// <summary>
      /// Used both when rebuilding from the path and when inserting a point. The point is bound as
      /// DataContext only after the converter and handlers are attached and the editor is in the
      /// canvas.
      /// </summary>
      private void AddPointEditor(BezierPoint bzPt, CanvasNode canvas, bool showLeft, bool showRight)
      {
        BezierPointEditor ptEditor = new BezierPointEditor(StyleSheet, string.Empty);
        ptEditor.Id = GetUniqueChildId("editor_", canvas);
        ptEditor.Visible = true;
        ptEditor.ShowLeftControl = showLeft;
        ptEditor.ShowRightControl = showRight;
        ptEditor.PointConversion += new BezierPointEditor.PointConverter(PointEditor_PointConversion);
        ptEditor.Changed += new Editor.ChangeHandler(PointEditor_Changed);
        ptEditor.PointClicked += new BezierPointEditor.PointClickHandler(PointEditor_Clicked);

        // A new rectangle is created for each editor because DynamicLayout writes its Left and Top
        // values per point.
        ptEditor.Box.ContentRectangle = new LayoutRectangle();
        // The point editor's origin sits at the point's position, a ratio of the canvas that
        // DynamicLayout writes; the -PointEmSize / 2 em offset shifts the box by half its size so
        // it is centred on the point, 0.3 left and up for a size of 0.6.
        ptEditor.Box.ContentRectangle.Left = new LayoutValue(0, LayoutValue.UnitType.Ratio, -PointEmSize / 2, LayoutValue.UnitType.Scalar);
        ptEditor.Box.ContentRectangle.Top = new LayoutValue(0, LayoutValue.UnitType.Ratio, -PointEmSize / 2, LayoutValue.UnitType.Scalar);
        ptEditor.Box.ContentRectangle.Width = new LayoutValue(PointEmSize, LayoutValue.UnitType.Scalar);
        ptEditor.Box.ContentRectangle.Height = new LayoutValue(PointEmSize, LayoutValue.UnitType.Scalar);

        canvas.Add(ptEditor);
        points.Add(ptEditor);

        ptEditor.Binding = string.Empty;
        ptEditor.DataContext = bzPt;
      }

      /// <summary>
      /// Only a right click opens a menu, anchored at the point editor's top-right corner mapped
      /// into this editor's coordinates.
      /// </summary>
      private void PointEditor_Clicked(BezierPointEditor ptEditor, bool right)
      {
        if (right)
        {
          WidgetHost.PopContextMenu(this, ptEditor.Convert(new PointF(ptEditor.Dimensions.Width, 0), Node.MapFlags.Parent, this), ptEditor);
        }
      }

      /// <summary>
      /// Only point editors get a menu; any other context returns null.
      /// </summary>
      public override System.Windows.Forms.ContextMenu CreateContextMenu(object context)
      {
        if (context is BezierPointEditor)
        {
          System.Windows.Forms.ContextMenu menu = new System.Windows.Forms.ContextMenu();
          System.Windows.Forms.MenuItem mniDelete = menu.MenuItems.Add(CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources.Menus.Delete);

          // points mirrors the path's points, so Delete is unavailable when two or fewer remain
          // and the menu never shrinks the path below two.
          if (points.Count <= 2)
          {
            mniDelete.Enabled = false;
          }

          menu.MenuItems.Add("-");
          menu.MenuItems.Add(CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources.Menus.ZeroTangent);

          return menu;
        }

        return null;
      }

      public override void OnContextMenuSelect(System.Windows.Forms.MenuItem item, object context)
      {
        if (context is BezierPointEditor)
        {
          BezierPointEditor ptEditor = (BezierPointEditor)context;
          BezierPoint bzPt = (BezierPoint)ptEditor.AttachedProperty;

          // Delete point
          if (item.Text == CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources.Menus.Delete)
          {
            // Removal goes from canvas, list and path in turn, then relayout and a path-change
            // notice.
            CanvasNode canvas = (CanvasNode)Skin.FindChildById("client");

            canvas.RemoveChildById(ptEditor.Id);
            points.Remove(ptEditor);

            MetaTextPath path = (MetaTextPath)AttachedProperty;

            path.Delete(bzPt);

            ApplyLayoutChange();
            NotifyChange(new Editor.ChangeDetails(Editor.ChangeDetails.CategoryEnum.WidgetPath));
            return;
          }

          if (item.Text == CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources.Menus.ZeroTangent)
          {
            // Collapsing both control values onto the point's value makes both handle offsets
            // zero.
            bzPt.X.LeftControl = bzPt.X.Value;
            bzPt.X.RightControl = bzPt.X.Value;

            bzPt.Y.LeftControl = bzPt.Y.Value;
            bzPt.Y.RightControl = bzPt.Y.Value;

            // Refreshes the point editor so its handles show the new zero offsets.
            ptEditor.ExternalUpdate(string.Empty);

            ApplyLayoutChange();
            NotifyChange(new Editor.ChangeDetails(Editor.ChangeDetails.CategoryEnum.WidgetPath));
          }
        }
      }

      /// <summary>
      /// Rebuilds the point editors from scratch. The first point gets no left handle and the last
      /// no right handle: three points give (off,on), (on,on), (on,off), and a single point shows
      /// neither.
      /// </summary>
      public override void OnDataContextChange(bool typechange)
      {
        CanvasNode client = (CanvasNode)Skin.FindChildById("client");

        foreach (BezierPointEditor ptEditor in points)
        {
          client.RemoveChildById(ptEditor.Id);
        }

        points.Clear();

        MetaTextPath path = (MetaTextPath)AttachedProperty;

        if (path != null)
        {
          for (int i = 0; i < path.Points.Count; ++i)
          {
            BezierPoint bzPt = path.Points[i];
            AddPointEditor(bzPt, client, i != 0, i != (path.Points.Count - 1));
          }
        }
      }

      private void PointEditor_Changed(Editor editor, Editor.ChangeDetails change)
      {
        // Redraws first, then forwards the point editor's change details unchanged.
        Update(true);

        NotifyChange(change);
      }

      private void PointEditor_PointConversion(ref PointD point, bool vector, bool invert)
      {
        Matrix2D matrix = viewMatrix;

        if (invert)
        {
          // Invert works on a clone so the shared viewMatrix is left as it is.
          matrix = viewMatrix.Clone();
          matrix.Invert();
        }

        if (vector)
        {
          point = matrix.TransformVector(point);
        }
        else
        {
          point = matrix.TransformPoint(point);
        }
      }

      private void PathEditor_EndDrag(bool cancel)
      {
        // On cancel, a zero delta puts the point back at its anchor position before the cancel
        // notice. It must run before the drag state is cleared below.
        if (cancel)
        {
          PathEditor_Drag(new Point(0, 0), null);
        }

        NotifyChange(new Editor.ChangeDetails(cancel ? Editor.ChangeDetails.CategoryEnum.EditingCancel : Editor.ChangeDetails.CategoryEnum.EditingComplete));

        bzPtDrag = null;
        bzPtAnchor = null;
      }

      /// <summary>
      /// The screen delta goes through the inverse view matrix as a vector, so only scale and
      /// rotation apply. With a scale of 2, a delta of (10,4) becomes (5,2), added to the anchor.
      /// </summary>
      private void PathEditor_Drag(Point ptDelta, MouseState ms)
      {
        if (bzPtDrag != null)
        {
          Matrix2D matrix = viewMatrix.Clone();
          matrix.Invert();

          PointD pt = matrix.TransformVector(new PointD(ptDelta.X, ptDelta.Y));
          bzPtDrag.Translate(bzPtAnchor.X.Value + pt.X, bzPtAnchor.Y.Value + pt.Y, false);

          ApplyLayoutChange();
          Update(false);
          NotifyChange(new Editor.ChangeDetails(Editor.ChangeDetails.CategoryEnum.WidgetLayout));
        }
      }

      /// <summary>
      /// A point drag starts only when the hit is a point editor. Its EditingBegin pairs with the
      /// EditingComplete or EditingCancel sent by EndDrag.
      /// </summary>
      private void PathEditor_BeginDrag(Node hit)
      {
        if (hit is BezierPointEditor)
        {
          BezierPointEditor ptEditor = (BezierPointEditor)hit;
          BezierPoint bzPt = (BezierPoint)ptEditor.AttachedProperty;
          bzPtDrag = bzPt;
          bzPtAnchor = bzPt.Clone();
          NotifyChange(new Editor.ChangeDetails(Editor.ChangeDetails.CategoryEnum.EditingBegin));
        }
      }

      /// <summary>
      /// Each position is the view-transformed point divided by the layout size, matching the Ratio
      /// unit set in AddPointEditor. For example, (50,20) in a 200 by 100 layout gives (0.25,0.2);
      /// the handles are laid out after it.
      /// </summary>
      private void PathEditor_DynamicLayout(CanvasNode canvas, double layoutWidth, double layoutHeight)
      {
        PointD dim = PointD.FromXY(layoutWidth, layoutHeight);

        foreach (BezierPointEditor ptEditor in points)
        {
          BezierPoint pt = (BezierPoint)ptEditor.AttachedProperty;
          PointD p = new PointD(pt.X.Value, pt.Y.Value);

          p = viewMatrix.TransformPoint(p) / dim;

          ptEditor.Box.ContentRectangle.Left.Value = p.X;
          ptEditor.Box.ContentRectangle.Top.Value = p.Y;
          ptEditor.UpdateControlPointLayout();
        }
      }

      private void PathEditor_PreDraw(GraphicsState gs)
      {
        MetaTextPath path = (MetaTextPath)AttachedProperty;

        // The path outline is drawn only when a path is attached and enabled.
        if (path != null && path.Enabled)
        {
          ShapeNodeStyle pathStyle = new CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.ShapeNodeStyle(Color.Empty, Color.FromArgb(150, 220, 80, 80), 0.04f);

          using (Pen pen = pathStyle.CreateStroke(this))
          {
            if (pen != null)
            {
              // The view matrix is pushed and popped so the path is drawn in view space without
              // changing later drawing.
              gs.PushMatrix();
              gs.Matrix.Multiply(viewMatrix);

              using (GraphicsPath gp = path.CreateGraphicsPath())
              {
                gs.Graphics.DrawPath(pen, gp);
              }

              gs.PopMatrix();
            }
          }
        }
      }

      /// <summary>
      /// The mouse coordinates are not used; the marker follows the last stored hit, transformed to
      /// view space and expressed as a ratio of this editor's size.
      /// </summary>
      private void PathEditor_MouseMove(Node hit, float x, float y)
      {
        CanvasNode pointInsert = (CanvasNode)Skin.FindChildById("insert");

        if (pointInsert != null && pointInsert.Visible)
        {
          PointD pt = this.hit.Position;
          pt = viewMatrix.TransformPoint(pt);

          pointInsert.Box.ContentRectangle.Left.Value = pt.X / Dimensions.Width;
          pointInsert.Box.ContentRectangle.Top.Value = pt.Y / Dimensions.Height;

          pointInsert.ApplyLayoutChange();
        }
      }

      private void PathEditor_MouseLeave()
      {
        // Hides the insert marker by turning off its activation tag.
        ToggleActivationTags("insert", false);
      }

      /// <summary>
      /// Shows the marker, then calls MouseMove at once so it starts at the current hit rather than
      /// a stale position.
      /// </summary>
      private void PathEditor_MouseEnter(Node hit)
      {
        CanvasNode pointInsert = (CanvasNode)Skin.FindChildById("insert");

        if (pointInsert != null)
        {
          ToggleActivationTags("insert", true, 0.1);
          PathEditor_MouseMove(hit, 0f, 0f);
        }
      }

      private bool PathEditor_Hittest(float x, float y)
      {
        MetaTextPath path = (MetaTextPath)AttachedProperty;

        if (path != null)
        {
          // The result is stored even when null, so a miss clears the earlier hit and a following
          // double-click inserts nothing.
          hit = path.Hittest(viewMatrix, x, y, 4);

          if (hit != null)
          {
            return true;
          }
        }

        return false;
      }

      /// <summary>
      /// Inserts a point at the last hit and gives it both handles; the new editor is added to the
      /// end of points whatever its place in the path.
      /// </summary>
      private void PathEditor_DoubleClick(Node hit, MouseState ms)
      {
        if (this.hit != null)
        {
          MetaTextPath path = (MetaTextPath)AttachedProperty;
          BezierPoint bzPt = path.Insert(this.hit);
          CanvasNode client = (CanvasNode)Skin.FindChildById("client");

          AddPointEditor(bzPt, client, true, true);

          ApplyLayoutChange();
          NotifyChange(new Editor.ChangeDetails(Editor.ChangeDetails.CategoryEnum.WidgetPath));
        }
      }
    }
  }
}
