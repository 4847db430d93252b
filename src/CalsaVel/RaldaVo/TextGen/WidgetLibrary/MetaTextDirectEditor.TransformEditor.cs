/*
 * Lets the user edit an EditableMatrix, held as the attached property, through handles drawn over
 * a reference bounding box: corner and edge handles that scale, a center handle, a rotation ring
 * or rotator, a body drag that moves, and two gradient points. Dynamic layout sends each handle's
 * fractional box position through the view matrix and the edited matrix, and stores the result as
 * canvas fractions. Hit testing runs the same chain inverted. A drag must begin with BeginDrag,
 * which snapshots the matrix into edmtxDrag. Drag rebuilds the live matrix from that snapshot and
 * the given delta, and EndDrag restores the snapshot on cancel or drops it. Every edit re-lays out
 * the skin, raises ChangeNotificationBeforeUpdate, then calls NotifyChange with a category.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using gne = CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CoordinateSpace = CalsaVel.RaldaVo.TextGen.CoreGraphics.CoordinateSpace;

using ui = CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
   public partial class MetaTextDirectEditor
   {
      public partial class TransformEditor : ui.Editor
      {
         /// <summary>
         /// Key event handler.
         /// </summary>
         /// <param name="e"></param>
         private void TransformEditor_KeyDown(KeyEventArgs e)
         {
            // Keys go to the enclosing MetaTextDirectEditor first, and arrows only nudge if it
            // leaves the event unhandled. Without such a parent, no key is processed at all.
            MetaTextDirectEditor w = (MetaTextDirectEditor)GetParentOfType(typeof(MetaTextDirectEditor));
            if (w != null)
            {
               w.OnKeyDown(e);
               if (!e.Handled)
               {
                  switch(e.KeyCode)
                  {
                  case System.Windows.Forms.Keys.Up:
                     // Offset Y counts upward, since mouse drags subtract screen Y, so Up passes
                     // +1 and Down passes -1.
                     TransformEditor_Move(0, 1);
                     e.Handled = true;
                     break;

                  case System.Windows.Forms.Keys.Down:
                     TransformEditor_Move(0, -1);
                     e.Handled = true;
                     break;

                  case System.Windows.Forms.Keys.Left:
                     TransformEditor_Move(-1, 0);
                     e.Handled = true;
                     break;

                  case System.Windows.Forms.Keys.Right:
                     TransformEditor_Move(1, 0);
                     e.Handled = true;
                     break;
                  }
               }
            }
         }

         /// <summary>
         /// Rectangle in layout units that the matrix is built against. Every handle position and
         /// hit test is a fraction of or a point in this box, so setting it re-lays out the skin.
         /// </summary>
         public System.Drawing.RectangleF ReferenceBoundingBox
         {
            get
            {
               return referenceBoundingBox;
            }
            set
            {
               referenceBoundingBox = value;
               Skin.ApplyLayoutChange();
            }
         }

         /// <summary>
         /// Whether scale drags keep the aspect ratio when Shift is not held. BeginDrag inverts it
         /// while Shift is down.
         /// </summary>
         public bool LockAspectByDefault
         {
            get
            {
               return lockAspectByDefault;
            }
            set
            {
               lockAspectByDefault = value;
            }
         }

         /// <summary>
         /// Passed to every EditableMatrix.GetMatrix call in this class, so handle layout, hit
         /// testing and center-drag compensation all use the same convention.
         /// </summary>
         public bool NegateCenterOffset
         {
            get
            {
               return negateCenterOffset;
            }
            set
            {
               negateCenterOffset = value;
            }
         }

         /// <summary>
         /// First factor of ConcatenatedMatrix. Its inverse turns mouse and arrow-key deltas into
         /// layout units, so setting it re-lays out the handles.
         /// </summary>
         public Matrix2D ViewMatrix
         {
            get
            {
               return viewMatrix;
            }
            set
            {
               viewMatrix = value;
               Skin.ApplyLayoutChange();
            }
         }

         /// <summary>
         /// Toggles the "selected" activation tag only on an actual change. Hit testing also
         /// returns false while this is false.
         /// </summary>
         public bool Selected
         {
            get
            {
               return selected;
            }
            set
            {
               if (selected != value)
               {
                  selected = value;
                  ToggleActivationTags("selected", value);
               }
            }
         }

         public bool IndirectlySelected
         {
            get
            {
               return indirectlySelected;
            }
            set
            {
               if (indirectlySelected != value)
               {
                  indirectlySelected = value;
                  ToggleActivationTags("indirectlyselected", value);
               }
            }
         }

         public bool ShowGradientHandles
         {
            get
            {
               return showGradientHandles;
            }
            set
            {
               if (showGradientHandles != value)
               {
                  showGradientHandles = value;
                  ToggleActivationTags("gradient", value);
               }
            }
         }

         /// <summary>
         /// Overwrites the attached matrix in place with a fresh default for the given center, so
         /// the attached object itself is kept. The order is the same as after a drag: layout, then
         /// the before-update event, then ManipulatorReset.
         /// </summary>
         public void ResetTransform(EditableMatrix.CenterPosition center)
         {
            EditableMatrix edmtx = (EditableMatrix)AttachedProperty;
            edmtx.CopyValues(new EditableMatrix(center));
            Skin.ApplyLayoutChange();
            if (ChangeNotificationBeforeUpdate != null)
            {
               ChangeNotificationBeforeUpdate(this, TransformEditor.ChangeDetails.Undefined);
            }
            NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.ManipulatorReset));
         }

         #region events
         public event ClickNotifier Clicked;
         public event ClickNotifier DoubleClicked;

         /// <summary>
         /// Raised with ChangeDetails.Undefined after the matrix is modified and layout is applied,
         /// but before Update(false) and NotifyChange. Handlers therefore see the new values first.
         /// </summary>
         public event ChangeHandler ChangeNotificationBeforeUpdate;
         #endregion

         #region layout
         /// <summary>
         /// Points are already in final canvas coordinates, so the node's own layout transform is
         /// reset. Three or more points give a closed winding polygon and two give a line. Fewer
         /// than two leave an empty path.
         /// </summary>
         private void UpdatePathNodeOverlay(gne.PathNode pathNode, System.Drawing.PointF[] pts)
         {
            pathNode.LayoutTransform.Reset();
            pathNode.Path = new GraphicsPath(FillMode.Winding);

            if (pts.Length > 2)
            {
               pathNode.Path.AddPolygon(pts);
            }
            else if (pts.Length == 2)
            {
               pathNode.Path.AddLine(pts[0], pts[1]);
            }
         }

         /// <summary>
         /// Starts from identity, multiplies in the view matrix, then the edited matrix built from
         /// the box as (left, width) and (top, height) ranges. With no matrix attached, only the
         /// view is used. Passing true gives the view-to-layout mapping used by hit testing.
         /// </summary>
         private Matrix2D ConcatenatedMatrix(bool invert)
         {
            Matrix2D m = new Matrix2D();
            EditableMatrix edmtx = (EditableMatrix)AttachedProperty;
            m.Multiply(viewMatrix);
            if (edmtx != null)
            {
               m.Multiply(edmtx.GetMatrix(new Range(referenceBoundingBox.Left, referenceBoundingBox.Width), new Range(referenceBoundingBox.Top, referenceBoundingBox.Height), 1.0, negateCenterOffset));
            }
            if (invert)
            {
               m.Invert();
            }
            return m;
         }

         /// <summary>
         /// Center as a box fraction is turned into layout units, then transformed. Example: box
         /// (10,20,100,50) with center (0.5,0.5) gives (10+50, 20+25) = (60,45) before the matrix.
         /// Returns (0,0) when no matrix is attached.
         /// </summary>
         public PointD Center
         {
            get
            {
               EditableMatrix edmtx = (EditableMatrix)AttachedProperty;
               if (edmtx != null)
               {
                  Matrix2D m = ConcatenatedMatrix(false);
                  PointD center = edmtx.GetCenterPosition(referenceBoundingBox, true);
                  PointD ul = PointD.FromPointF(referenceBoundingBox.Location);
                  PointD sz = PointD.FromSizeF(referenceBoundingBox.Size);
                  return m.TransformPoint(ul + center * sz);
               }
               return PointD.FromXY(0.0, 0.0);
            }
         }

         /// <summary>
         /// Positions every handle node and rebuilds the outline paths whenever the skin lays out.
         /// It does nothing while no matrix is attached.
         /// </summary>
         private void TransformEditor_DynamicLayout(gne.CanvasNode canvas, double layoutWidth, double layoutHeight)
         {
            EditableMatrix edmtx = (EditableMatrix)AttachedProperty;
            if (edmtx != null)
            {
               // reference bounding box (in layout units):
               PointD refLoc = PointD.FromPointF(referenceBoundingBox.Location);
               PointD refSize = PointD.FromSizeF(referenceBoundingBox.Size);
               // canvas size (in layout units):
               PointD canvasSize = PointD.FromXY(layoutWidth, layoutHeight);
               // layout transformation matrix:
               Matrix2D m = ConcatenatedMatrix(false);
               // untransformed center (layout % units):
               PointD layoutCenter = edmtx.GetCenterPosition(referenceBoundingBox, true);
               // view TRANSFORMED (3) coordinates of the manipulator's handles:
               // 0-7:   handle vertices
               // 8:     transformation center
               List<System.Drawing.PointF> pointSelectionPath = new List<System.Drawing.PointF>();
               List<System.Drawing.PointF> pointConnectorPath = new List<System.Drawing.PointF>();
               // Each mapping gives a fraction of the reference box. The corners are listed in the
               // order top-left, top-right, bottom-right, bottom-left, so their points form a
               // non-crossing quadrilateral. Example: "right" (1.0,0.5) on box (10,20,100,50)
               // gives (110,45) before m. Center and gradient fractions come from the matrix
               // itself.
               HandleMapping[] mappings = new HandleMapping[]
               {
                  new HandleMapping("topleft", 0.0, 0.0, HandleMapping.HandleType.PathPoint),
                  new HandleMapping("top", 0.5, 0.0, HandleMapping.HandleType.Default),
                  new HandleMapping("topright", 1.0, 0.0, HandleMapping.HandleType.PathPoint),
                  new HandleMapping("right", 1.0, 0.5, HandleMapping.HandleType.Default),
                  new HandleMapping("bottomright", 1.0, 1.0, HandleMapping.HandleType.PathPoint),
                  new HandleMapping("bottom", 0.5, 1.0, HandleMapping.HandleType.Default),
                  new HandleMapping("bottomleft", 0.0, 1.0, HandleMapping.HandleType.PathPoint),
                  new HandleMapping("left", 0.0, 0.5, HandleMapping.HandleType.Default),
                  new HandleMapping("center", layoutCenter.X, layoutCenter.Y, HandleMapping.HandleType.Default),
                  new HandleMapping("gradient0", edmtx.Gradient0.X, edmtx.Gradient0.Y, HandleMapping.HandleType.GradientPoint),
                  new HandleMapping("gradient1", edmtx.Gradient1.X, edmtx.Gradient1.Y, HandleMapping.HandleType.GradientPoint),
               };
               foreach (HandleMapping map in mappings)
               {
                  // Handles the skin does not define are skipped, and their points are left out of
                  // the outline paths.
                  gne.CanvasNode n = (gne.CanvasNode)Skin.FindChildById(map.Id);
                  if (n != null)
                  {
                     PointD pt = m.TransformPoint(refLoc + map.Location * refSize);

                     // Stored as a fraction of the canvas size. Example: pt.X of 150 on a layout
                     // width of 300 gives 0.5.
                     n.Box.ContentRectangle.Left.Value = pt.X / canvasSize.X; // normalized (view adds canvas dims)
                     n.Box.ContentRectangle.Top.Value = pt.Y / canvasSize.Y; // normalized (view adds canvas dims)

                     if (map.Type == HandleMapping.HandleType.PathPoint)
                     {
                        pointSelectionPath.Add(pt.PointFloat);
                     }
                     else if (map.Type == HandleMapping.HandleType.GradientPoint)
                     {
                        pointConnectorPath.Add(pt.PointFloat);
                     }
                  }
               }

               // The same corner points feed both the direct and the indirect selection outlines.
               // The connector receives the two gradient points and is drawn as a line between
               // them.
               gne.PathNode pathNode = (gne.PathNode)Skin.FindChildById("selection");
               gne.PathNode pathNodeIndirect = (gne.PathNode)Skin.FindChildById("indirectselection");
               gne.PathNode connectorNode = (gne.PathNode)Skin.FindChildById("gradientconnector");
               System.Drawing.PointF[] points = pointSelectionPath.ToArray();
               if (pathNodeIndirect != null)
               {
                  UpdatePathNodeOverlay(pathNodeIndirect, points);
               }
               if (pathNode != null)
               {
                  UpdatePathNodeOverlay(pathNode, points);
               }
               if (connectorNode != null)
               {
                  UpdatePathNodeOverlay(connectorNode, pointConnectorPath.ToArray());
               }
            }
         }

         /// <summary>
         /// Maps the view point back through the inverted chain and tests it against the
         /// untransformed box. This makes hits follow a rotated or scaled outline. Only a selected
         /// editor with a matrix can be hit.
         /// </summary>
         private bool TransformEditor_Hittest(float x, float y)
         {
            EditableMatrix edmtx = (EditableMatrix)AttachedProperty;
            if (Selected && edmtx != null)
            {
               Matrix2D m = ConcatenatedMatrix(true);
               System.Drawing.PointF v = m.TransformPoint(new System.Drawing.PointF(x, y));
               return referenceBoundingBox.Contains(v);
            }
            return false;
         }
         #endregion

         #region interaction
         /// <summary>
         /// Cloning the matrix lets every Drag call recompute from a fixed starting state instead
         /// of piling up small per-event changes. Shift sets constrain and flips the aspect lock.
         /// Example: with lockAspectByDefault true, holding Shift gives lockAspect false.
         /// </summary>
         private void TransformEditor_BeginDrag(Node hit)
         {
            EditableMatrix edmtx = (EditableMatrix)AttachedProperty;
            if (edmtx != null)
            {
               edmtxDrag = edmtx.Clone(true);

               dragItem = hit;
               dragCenter = edmtx.GetCenterPosition(referenceBoundingBox, true);
               rotationDrag = edmtx.Rotation;

               constrain = (WidgetHost.ModifierKeys & Keys.Shift) != 0;
               lockAspect = (WidgetHost.ModifierKeys & Keys.Shift) != 0 ? !lockAspectByDefault : lockAspectByDefault;

               NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.ManipulatorBeginDrag));
            }
         }

         /// <summary>
         /// Scales edmtx by the given factors while keeping the point `about` fixed. It works on a
         /// clone of the snapshot: Y is flipped upward, the offset is moved to the center and
         /// un-rotated, the scale is applied, the offset is corrected, then rotated back,
         /// re-centered and flipped again. Only Scale and Offset of edmtx are written, and rotation
         /// is read from edmtx.
         /// </summary>
         private void ScaleAbout(EditableMatrix edmtx, EditableMatrix edmtxIn, PointD scale, PointD about)
         {
            // Normalize the original transformation matrix represented by edmtxIn:
            EditableMatrix emin = edmtxIn.Clone(false);
            double ang = edmtx.Rotation * 180.0 / System.Math.PI;
            Matrix2D fwd = new Matrix2D();
            fwd.Rotate((float)ang);
            Matrix2D rev = new Matrix2D();
            rev.Rotate(-(float)ang);

            PointD center = edmtx.GetCenterPosition(referenceBoundingBox, false);
            PointD scaleY = new PointD(1.0, -1.0);
            emin.Offset.PointD *= scaleY; // flip so that positive Y is up
            emin.Offset.PointD -= center;
            emin.Offset.PointD = rev.TransformPoint(emin.Offset.PointD);

            emin.Scale.PointD *= scale;

            // This equals (center - about) * (newScale - oldScale). Example: center x 50, about x
            // 0, scale 1 to 2 shifts the offset by 50, keeping x 0 in place.
            emin.Offset.PointD += about * (edmtxIn.Scale.PointD - emin.Scale.PointD) + center * (emin.Scale.PointD - edmtxIn.Scale.PointD);
            emin.Offset.PointD = fwd.TransformPoint(emin.Offset.PointD);
            emin.Offset.PointD += center;

            edmtx.Scale.PointD = emin.Scale.PointD;
            edmtx.Offset.PointD = emin.Offset.PointD * scaleY;
         }

         /// <summary>
         /// The new position is the snapshot position plus a delta in box fractions. If it lands
         /// within 0.1 of the other gradient point, it is pushed out to exactly 0.1 along the same
         /// direction. Under constrain, each coordinate is then clamped to [0,1].
         /// </summary>
         private void MoveGradient(EditablePoint drag, EditablePoint anchor, PointD delta, EditablePoint other)
         {
            drag.PointD = anchor.PointD + delta;
            PointD toGpt = drag.PointD - other.PointD;
            double mag = toGpt.Magnitude;
            if (mag < 0.1)
            {
               PointD norm = drag.PointD - other.PointD;
               drag.PointD = other.PointD + norm / norm.Magnitude * 0.1;
            }
            if (constrain)
            {
               drag.X = Macro.bound(drag.X, 0.0, 1.0);
               drag.Y = Macro.bound(drag.Y, 0.0, 1.0);
            }
         }

         /// <summary>
         /// Chooses the behavior by the dragged node: the editor itself moves, "center" moves the
         /// pivot, "ring"/"rotator" rotate, gradient ids move gradient points, and any other id
         /// scales. Nothing happens unless BeginDrag stored a snapshot.
         /// </summary>
         private void TransformEditor_Drag(System.Drawing.Point ptDelta, TransformEditor.MouseState ms)
         {
            if (edmtxDrag != null)
            {
               EditableMatrix edmtx = (EditableMatrix)AttachedProperty; 

               if (object.ReferenceEquals(dragItem, this))
               {
                  // Body drag only undoes the view, so the delta is in layout units. Y is
                  // subtracted because the offset counts upward.
                  Matrix2D im = viewMatrix.Clone();
                  im.Invert();
                  System.Drawing.PointF dptDelta = im.TransformVector(new System.Drawing.PointF((float)ptDelta.X, (float)ptDelta.Y));
                  edmtx.Offset.X = edmtxDrag.Offset.X + dptDelta.X;
                  edmtx.Offset.Y = edmtxDrag.Offset.Y - dptDelta.Y;
               }
               else if (dragItem.Id == "center")
               {
                  // Center and gradient drags also undo the snapshot's rotation and scale, so the
                  // delta is in unscaled box units. Dividing by the box size turns it into a
                  // fraction. Example: 25 units on a width of 100 adds 0.25.
                  Matrix2D im = viewMatrix.Clone();
                  im.Rotate((float)(edmtxDrag.Rotation * 180.0 / System.Math.PI));
                  im.Scale((float)edmtxDrag.Scale.X, (float)edmtxDrag.Scale.Y);
                  im.Invert();
                  PointD dptDelta = im.TransformVector(new PointD((double)ptDelta.X, (double)ptDelta.Y));

                  PointD rsz = new PointD(referenceBoundingBox.Size);

                  // enforce center position to be Custom...
                  if (edmtx.Center != EditableMatrix.CenterPosition.Custom)
                  {
                     edmtx.Center = EditableMatrix.CenterPosition.Custom;
                  }
                  edmtx.CustomCenter.PointD = dragCenter + dptDelta / rsz; // update the new center
                  if (constrain)
                  {
                     edmtx.CustomCenter.X = Macro.bound(edmtx.CustomCenter.PointD.X, 0.0, 1.0);
                     edmtx.CustomCenter.Y = Macro.bound(edmtx.CustomCenter.PointD.Y, 0.0, 1.0);
                  }

                  // in order to maintain the transformation's offset, we need to add half the
                  // difference in the destination point after applying the transformation.
                  PointD dspi = edmtxDrag.GetMatrix(referenceBoundingBox, negateCenterOffset).TransformPoint(new PointD(0.0, 0.0));
                  PointD dspf = edmtx.GetMatrix(referenceBoundingBox, negateCenterOffset).TransformPoint(new PointD(0.0, 0.0));
                  edmtx.Offset.PointD -= (dspf - dspi) * PointD.FromXY(1.0, -1.0);
               }
               else if (dragItem.Id == "ring" || dragItem.Id == "rotator")
               {
                  // rotate drag:
                  System.Drawing.PointF anchorInView = new System.Drawing.PointF(WidgetHost.DragAnchor.X, WidgetHost.DragAnchor.Y);
                  // The angle change is measured around the transformed center, from the drag
                  // anchor to the current pointer.
                  PointD lastLoc = new PointD(Convert(anchorInView, (uint)CoordinateSpace.SimulCast));
                  PointD lastDir = new PointD((double)ptDelta.X, (double)ptDelta.Y);
                  PointD centInView = edmtx.GetCenterPosition(referenceBoundingBox, false);
                  centInView = ConcatenatedMatrix(false).TransformPoint(centInView);
                  try
                  {
                     PointD startDir = lastLoc - centInView;
                     PointD endDir = (lastLoc + lastDir) - centInView;

                     double startAng = System.Math.Atan2(startDir.Y, startDir.X);
                     double endingAng = System.Math.Atan2(endDir.Y, endDir.X);
                     double deltaAng = endingAng - startAng;

                     // Folds the difference into the range -pi to pi so crossing the atan2 seam
                     // does not spin nearly a full turn. Example: from 170 to -170 degrees the raw
                     // value is -340, which becomes +20.
                     if (deltaAng > System.Math.PI)
                     {
                        deltaAng -= System.Math.PI * 2.0;
                     }
                     else if (deltaAng < -System.Math.PI)
                     {
                        deltaAng = System.Math.PI * 2.0 + deltaAng;
                     }
                     // change orientation and reset last pos to allow continuous rotation:
                     edmtx.Rotation = rotationDrag + deltaAng;

                     // The anchor and base rotation are moved forward only when the pointer is
                     // more than 5 units from the center on either axis. Near the center the angle
                     // changes sharply, so the old anchor is kept there.
                     if (System.Math.Abs(endDir.X) > 5.0 || System.Math.Abs(endDir.Y) > 5.0)
                     {
                        WidgetHost.UpdateDragAnchor(ptDelta);
                        rotationDrag = edmtx.Rotation;
                     }
                  }
                  catch
                  {
                  }
               }
               else if (dragItem.Id == "gradient0" || dragItem.Id == "gradient1")
               {
                  // The opposite gradient point's snapshot is passed as the spacing reference for
                  // the minimum distance.
                  Matrix2D im = viewMatrix.Clone();
                  im.Rotate((float)(edmtxDrag.Rotation * 180.0 / System.Math.PI));
                  im.Scale((float)edmtxDrag.Scale.X, (float)edmtxDrag.Scale.Y);
                  im.Invert();
                  PointD dptDelta = im.TransformVector(new PointD((double)ptDelta.X, (double)ptDelta.Y));

                  PointD gradTanspose = new PointD(referenceBoundingBox.Size);
                  dptDelta /= gradTanspose;

                  if (dragItem.Id == "gradient0")
                  {
                     MoveGradient(edmtx.Gradient0, edmtxDrag.Gradient0, dptDelta, edmtxDrag.Gradient1);
                  }
                  else
                  {
                     MoveGradient(edmtx.Gradient1, edmtxDrag.Gradient1, dptDelta, edmtxDrag.Gradient0);
                  }
               }
               else
               {
                  PointD anchor;
                  PointD sdrag;
                  // sdrag gives the outward direction of the handle, and anchor is the point held
                  // fixed. Corners hold the opposite corner. Edges hold the box center with a
                  // factor of 2, because both sides move: dragging the right edge by d widens the
                  // box by 2d. An unknown id throws.
                  PointD center = new PointD(referenceBoundingBox.Left + referenceBoundingBox.Width / 2.0, referenceBoundingBox.Top + referenceBoundingBox.Height / 2.0);
                  switch (dragItem.Id)
                  {
                     case "topleft":
                        sdrag = new PointD(-1.0, -1.0);
                        anchor = new PointD(referenceBoundingBox.Right, referenceBoundingBox.Bottom);
                        break;

                     case "topright":
                        sdrag = new PointD(1.0, -1.0);
                        anchor = new PointD(referenceBoundingBox.Left, referenceBoundingBox.Bottom);
                        break;

                     case "bottomleft":
                        sdrag = new PointD(-1.0, 1.0);
                        anchor = new PointD(referenceBoundingBox.Right, referenceBoundingBox.Top);
                        break;

                     case "bottomright":
                        sdrag = new PointD(1.0, 1.0);
                        anchor = new PointD(referenceBoundingBox.Left, referenceBoundingBox.Top);
                        break;

                     case "top":
                        sdrag = new PointD(0.0, -2.0);
                        anchor = center;
                        break;

                     case "bottom":
                        sdrag = new PointD(0.0, 2.0);
                        anchor = center;
                        break;

                     case "left":
                        sdrag = new PointD(-2.0, 0.0);
                        anchor = center;
                        break;

                     case "right":
                        sdrag = new PointD(2.0, 0.0);
                        anchor = center;
                        break;

                     default:
                        throw new NotImplementedException("drag handler for: " + dragItem.Id);
                  }

                  Matrix2D im = viewMatrix.Clone();
                  im.Rotate((float)(edmtxDrag.Rotation * 180.0 / System.Math.PI));
                  im.Invert();
                  PointD dptDelta = im.TransformVector(new PointD((double)ptDelta.X, (double)ptDelta.Y)) * sdrag;
                  // Ratio of new to old scale. Example: scale 1, width 100, right edge dragged 10
                  // units gives 20 after sdrag, so sc.X = (1+0.2)/1 = 1.2 and sc.Y = 1.
                  PointD sc = (edmtxDrag.Scale.PointD + dptDelta / PointD.FromSizeF(referenceBoundingBox.Size)) / edmtxDrag.Scale.PointD;
                  // Edge handles copy the moving axis onto the other one. Corners keep whichever
                  // factor has the larger magnitude, then both axes use it.
                  if (lockAspect)
                  {
                     bool samex = Macro.IsWithinEpsilon(sdrag.X, 0.0) || Macro.IsWithinEpsilon(sdrag.Y, 0.0);
                     if (samex)
                     {
                        sc.X = Macro.IsWithinEpsilon(sdrag.X, 0.0) ? sc.Y : sc.X;
                     }
                     else
                     {
                        sc.X = System.Math.Abs(sc.X) > System.Math.Abs(sc.Y) ? sc.X : sc.Y;
                     }
                     sc.Y = sc.X;
                  }
                  ScaleAbout(edmtx, edmtxDrag, sc, anchor);
               }
               // Every drag step ends the same way and reports ManipulatorInitialMove.
               Skin.ApplyLayoutChange();
               if (ChangeNotificationBeforeUpdate != null)
               {
                  ChangeNotificationBeforeUpdate(this, TransformEditor.ChangeDetails.Undefined);
               }
               Update(false);
               NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.ManipulatorInitialMove));
            }
         }

         /// <summary>
         /// Nudges the offset by the inverse-view image of a one-unit step, then runs the same
         /// refresh sequence as a drag, using ManipulatorArrowMove.
         /// </summary>
         private void TransformEditor_Move(int dx, int dy)
         {
            EditableMatrix edmtx = (EditableMatrix)AttachedProperty;

            Matrix2D im = viewMatrix.Clone();
            im.Invert();
            System.Drawing.PointF dptDelta = im.TransformVector(new System.Drawing.PointF((float)dx, (float)dy));
            edmtx.Offset.X += dptDelta.X;
            edmtx.Offset.Y += dptDelta.Y;
            Skin.ApplyLayoutChange();
            if (ChangeNotificationBeforeUpdate != null)
            {
               ChangeNotificationBeforeUpdate(this, TransformEditor.ChangeDetails.Undefined);
            }
            Update(false);
            NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.ManipulatorArrowMove));
         }

         /// <summary>
         /// On cancel, copies the snapshot back into the attached matrix and raises
         /// ManipulatorCancelDrag. Otherwise the snapshot is simply dropped. dragItem is cleared in
         /// every case.
         /// </summary>
         private void TransformEditor_EndDrag(bool cancel)
         {
            if (edmtxDrag != null)
            {
               if (cancel)
               {
                  EditableMatrix edmtx = (EditableMatrix)AttachedProperty; 

                  edmtx.CopyValues(edmtxDrag);
                  if (ChangeNotificationBeforeUpdate != null)
                  {
                     ChangeNotificationBeforeUpdate(this, TransformEditor.ChangeDetails.Undefined);
                  }
                  Skin.ApplyLayoutChange();
                  NotifyChange(new ChangeDetails(cancel ? ChangeDetails.CategoryEnum.ManipulatorCancelDrag : ChangeDetails.CategoryEnum.ManipulatorEndDrag));
               }
               edmtxDrag = null;
            }
            dragItem = null;
         }

         /// <summary>
         /// Forwards the click with its mouse state to Clicked subscribers. The hit node is not
         /// passed on.
         /// </summary>
         private void TransformEditor_ClickEx(Node hit, TransformEditor.MouseState ms)
         {
            if (Clicked != null)
            {
               Clicked(this, ms);
            }
         }

         private void TransformEditor_DoubleClick(Node hit, TransformEditor.MouseState ms)
         {
            if (DoubleClicked != null)
            {
               DoubleClicked(this, ms);
            }
         }
         #endregion
      }
   }
}
