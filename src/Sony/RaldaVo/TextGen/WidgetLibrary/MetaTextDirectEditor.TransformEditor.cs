/*
 * Lets the user move, scale, rotate, re-pivot and edit the gradient endpoints of an EditableMatrix
 * attached to a nested editor, through handles drawn on a canvas. ConcatenatedMatrix combines
 * viewMatrix with the attached matrix evaluated over referenceBoundingBox, and layout, hit testing
 * and the Center property all map points through it. A gesture runs BeginDrag, which snapshots the
 * matrix into edmtxDrag, then Drag on each mouse move, then EndDrag, which either restores the
 * snapshot or commits. In most branches Drag rebuilds the matrix from that snapshot plus the delta
 * from the drag anchor, so repeated events do not compound. Mutations end by applying a layout
 * change, invoking the handlers in bb and calling NotifyChange with a category.
 */
#pragma warning disable 232

using System;
using System.Xml.Schema;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;


using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CorePrimitives;
using SCanvasNode = Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.CanvasNode;



namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public partial class MetaTextDirectEditor : Sony.RaldaVo.TextGen.CoreUI.Editor
    {

        public partial class TransformEditor : Editor
        {
            //------------------------------------------------------------------------------
            // Interface
            //------------------------------------------------------------------------------
            public bool ShowGradientHandles
            {
                // Tracks whether the gradient handles are active; the flag itself is the only
                // state kept here.
                get { return showGradientHandles; }
                set
                {
                    // Only a real change toggles the tags, so setting the same value twice does
                    // not re-run ToggleActivationTags.
                    if (showGradientHandles != value)
                    {
                        showGradientHandles = value;
                        // Switches every skin element tagged "gradient" on or off to match the new
                        // value.
                        ToggleActivationTags("gradient", value);
                    }
                }
            }

            /// <summary>
            /// Restores the attached matrix to defaults for the given center position;
            /// AttachedProperty must be an EditableMatrix here, as there is no null check.
            /// </summary>
            public void ResetTransform(EditableMatrix.CenterPosition center)
            {
                EditableMatrix edmtx = AttachedProperty as EditableMatrix;
                // Copies values into the existing object instead of replacing it, so anything else
                // holding this EditableMatrix sees the reset.
                edmtx.CopyValues(new EditableMatrix(center));
                // Layout is refreshed before the handlers in bb run, so they observe handle
                // positions that match the new matrix.
                Skin.ApplyLayoutChange();
                if (bb != null)
                {
                    bb(this, ChangeDetails.Undefined);
                }

                // The Reset category is sent last, after layout and the before-update handlers
                // have run.
                NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Reset));
            }


            //------------------------------------------------------------------------------
            // Event notification
            //------------------------------------------------------------------------------
            public event ClickNotifier Clicked
            {
                // Lock-free subscribe: read the current delegate in az, build the combined list,
                // and publish it with CompareExchange only if az still holds what was read; if
                // another thread changed it in between, retry with the newer value so no
                // subscription is lost.
                add
                {
                    ClickNotifier notifier2;
                    ClickNotifier current = this.az;
                    do
                    {
                        notifier2 = current;
                        ClickNotifier value2 = (ClickNotifier)Delegate.Combine(notifier2, value);
                        current = Interlocked.CompareExchange<ClickNotifier>(ref this.az, value2, notifier2);
                    }
                    while (!object.ReferenceEquals(current, notifier2));
                }
                // Same compare-and-swap retry loop as add, using Delegate.Remove; removing a
                // handler that is not subscribed leaves the list unchanged.
                remove
                {
                    ClickNotifier notifier2;
                    ClickNotifier current = this.az;
                    do
                    {
                        notifier2 = current;
                        ClickNotifier value2 = (ClickNotifier)Delegate.Remove(notifier2, value);
                        current = Interlocked.CompareExchange<ClickNotifier>(ref this.az, value2, notifier2);
                    }
                    while (!object.ReferenceEquals(current, notifier2));
                }
            }

            /// <summary>
            /// Same lock-free combine and retry pattern as Clicked, backed by ba.
            /// </summary>
            public event ClickNotifier DoubleClicked
            {
                add
                {
                    ClickNotifier notifier2;
                    ClickNotifier current = this.ba;
                    do
                    {
                        notifier2 = current;
                        ClickNotifier value2 = (ClickNotifier)Delegate.Combine(notifier2, value);
                        current = Interlocked.CompareExchange<ClickNotifier>(ref this.ba, value2, notifier2);
                    }
                    while (!object.ReferenceEquals(current, notifier2));
                }
                remove
                {
                    ClickNotifier notifier2;
                    ClickNotifier current = this.ba;
                    do
                    {
                        notifier2 = current;
                        ClickNotifier value2 = (ClickNotifier)Delegate.Remove(notifier2, value);
                        current = Interlocked.CompareExchange<ClickNotifier>(ref this.ba, value2, notifier2);
                    }
                    while (!object.ReferenceEquals(current, notifier2));
                }
            }

            /// <summary>
            /// Backed by bb, which Drag, Move, EndDrag and ResetTransform invoke after changing the
            /// matrix but before Update and NotifyChange.
            /// </summary>
            public event Editor.ChangeHandler ChangeNotificationBeforeUpdate
            {
                // Compare-and-swap loop identical to the click events, so concurrent subscribers
                // cannot overwrite each other.
                add
                {
                    ChangeHandler handler2;
                    ChangeHandler current = this.bb;
                    do
                    {
                        handler2 = current;
                        ChangeHandler handler3 = (ChangeHandler)Delegate.Combine(handler2, value);
                        current = Interlocked.CompareExchange<ChangeHandler>(ref this.bb, handler3, handler2);
                    }
                    while (!object.ReferenceEquals(current, handler2));
                }
                remove
                {
                    ChangeHandler handler2;
                    ChangeHandler current = this.bb;
                    do
                    {
                        handler2 = current;
                        ChangeHandler handler3 = (ChangeHandler)Delegate.Remove(handler2, value);
                        current = Interlocked.CompareExchange<ChangeHandler>(ref this.bb, handler3, handler2);
                    }
                    while (!object.ReferenceEquals(current, handler2));
                }
            }


            //------------------------------------------------------------------------------
            // Handlers
            //------------------------------------------------------------------------------
            private void UpdatePathNodeOverlay(PathNode pathNode, PointF[] pts)
            {
                // The points are already in canvas coordinates, so any leftover layout transform
                // is cleared to avoid applying a second transform.
                pathNode.LayoutTransform.Reset();
                // A fresh path is built on each call, so shapes from earlier layouts never
                // accumulate.
                pathNode.Path = new GraphicsPath(FillMode.Winding);
                // Three or more points make a closed polygon, exactly two make a line segment, and
                // fewer than two leave the path empty.
                if (pts.Length > 2)
                {
                    pathNode.Path.AddPolygon(pts);
                }
                else if (pts.Length == 2)
                {
                    pathNode.Path.AddLine(pts[0], pts[1]);
                }
            }


            // Helper functions to convert between coordinate spaces. 
            // cf = canvas space
            // nc = normalized space
            private Matrix2D ConcatenatedMatrix(bool invert)
            {
                // Starts from identity, so the result is V when nothing is attached and V times E
                // otherwise.
                Matrix2D matx = new Matrix2D();
                EditableMatrix edmtx = AttachedProperty as EditableMatrix;

                matx.Multiply(viewMatrix); // F * V
                if (edmtx != null)
                {
                    // The editable matrix is evaluated over the reference box as X and Y ranges
                    // (origin plus extent) with scale 1.0 and the negateCenterOffset flag.
                    matx.Multiply(edmtx.GetMatrix(
                        new Range(referenceBoundingBox.Left, referenceBoundingBox.Width),
                        new Range(referenceBoundingBox.Top, referenceBoundingBox.Height),
                        1.0, negateCenterOffset)); // F * V * E
                }
                // The inverted form maps canvas points back into reference box space, which is
                // what hit testing needs.
                if (invert)
                {
                    matx.Invert();
                }
                return matx;
            }

            /// <summary>
            /// Canvas position of the pivot; it falls back to the origin when no EditableMatrix is
            /// attached.
            /// </summary>
            public PointD Center
            {
                get
                {
                    EditableMatrix edmtx = AttachedProperty as EditableMatrix;
                    if (edmtx != null)
                    {
                        // normalized to form coords
                        Matrix2D matx = ConcatenatedMatrix(false);
                        // The center comes back normalized to the box, with 0..1 on each axis.
                        PointD ptRot = edmtx.GetCenterPosition(referenceBoundingBox, true);

                        // from norm to form coord
                        PointD startpt = PointD.FromPointF(referenceBoundingBox.Location);
                        PointD sizept = PointD.FromSizeF(referenceBoundingBox.Size);

                        // Scales the normalized center into box coordinates before transforming:
                        // for a box at (10,20) sized 100x50 and center (0.5,0.5) this gives
                        // (60,45), which the concatenated matrix then maps to the canvas.
                        return matx.TransformPoint(startpt + ptRot * sizept);
                    }
                    else
                    {
                        return PointD.FromXY(0.0, 0.0);
                    }
                }
            }

            //------------------------------------------------------------------------------
            // Layout for the handles
            //------------------------------------------------------------------------------

            private void TransformEditor_DynamicLayout(SCanvasNode canvas, double layoutWidth, double layoutHeight)
            {
                EditableMatrix edmtx = AttachedProperty as EditableMatrix;
                if (edmtx != null)
                {
                    PointD vec = PointD.FromPointF(referenceBoundingBox.Location);
                    PointD vec2 = PointD.FromSizeF(referenceBoundingBox.Size);
                    // Layout size is used to turn canvas coordinates into fractions of the layout
                    // for the handles' Left and Top.
                    PointD vec3 = PointD.FromXY(layoutWidth, layoutHeight);
                    Matrix2D matrix = this.ConcatenatedMatrix(false);
                    // Normalized pivot, so the center handle is placed with the same formula as
                    // the fixed corner and edge handles.
                    PointD center = edmtx.GetCenterPosition(this.referenceBoundingBox, true);
                    List<PointF> list = new List<PointF>();
                    // Corner points go to list in the order topleft, topright, bottomright,
                    // bottomleft, so the selection polygon is traced around the box rather than
                    // crossing itself.
                    List<PointF> gradientPointList = new List<PointF>();
                    //Loop through and move all the handles
                    foreach (HandleMapping mapping in new HandleMapping[] {   
                    new HandleMapping("topleft", 0.0, 0.0, HandleMapping.HandleType.PathPoint),
                    new HandleMapping("top", 0.5, 0.0),
                    new HandleMapping("topright", 1.0, 0.0, HandleMapping.HandleType.PathPoint),
                    new HandleMapping("right", 1.0, 0.5),
                    new HandleMapping("bottomright", 1.0, 1.0, HandleMapping.HandleType.PathPoint),
                    new HandleMapping("bottom", 0.5, 1.0),
                    new HandleMapping("bottomleft", 0.0, 1.0, HandleMapping.HandleType.PathPoint),
                    new HandleMapping("left", 0.0, 0.5),
                    new HandleMapping("center", center.X, center.Y),
                    new HandleMapping("gradient0", edmtx.Gradient0.X, edmtx.Gradient0.Y, HandleMapping.HandleType.GradientPoint),
                    new HandleMapping("gradient1", edmtx.Gradient1.X, edmtx.Gradient1.Y, HandleMapping.HandleType.GradientPoint)})
                    {
                        // Handles missing from the skin are skipped and add no point, so a skin
                        // without some corners yields a shorter outline or none.
                        SCanvasNode cn = Skin.FindChildById(mapping.Id) as SCanvasNode;
                        if (cn != null)
                        {
                            // Normalized location to box coordinates to canvas coordinates, the
                            // same mapping as Center.
                            PointD point2 = matrix.TransformPoint(vec + mapping.Location * vec2);
                            // Stored as a fraction of the layout: a point at x=150 in a 300-wide
                            // layout gives Left 0.5.
                            cn.Box.ContentRectangle.Left.Value = point2.X / vec3.X;
                            cn.Box.ContentRectangle.Top.Value = point2.Y / vec3.Y;
                            if (mapping.Type == HandleMapping.HandleType.PathPoint)
                            {
                                list.Add(point2.PointFloat);
                            }
                            else if (mapping.Type == HandleMapping.HandleType.GradientPoint)
                            {
                                gradientPointList.Add(point2.PointFloat);
                            }
                        }
                    }
                    // The direct and indirect selection overlays share one outline; the gradient
                    // connector gets its own points.
                    PathNode node = Skin.FindChildById("selection") as PathNode;
                    PathNode node1 = Skin.FindChildById("indirectselection") as PathNode;
                    PathNode node2 = Skin.FindChildById("gradientconnector") as PathNode;
                    PointF[] pathpts = list.ToArray();
                    //Draw the bounding box path
                    if (node1 != null)
                    {
                        UpdatePathNodeOverlay(node1, pathpts);
                    }
                    if (node != null)
                    {
                        UpdatePathNodeOverlay(node, pathpts);
                    }
                    if (node2 != null)
                    {
                        //Draw the gradient line connecting the gradient control points
                        UpdatePathNodeOverlay(node2, gradientPointList.ToArray());
                    }
                }
            }



            private bool TransformEditor_Hittest(float x, float y)
            {
                EditableMatrix edmtx = AttachedProperty as EditableMatrix;
                // Hits are reported only while the editor is selected and has a matrix to test
                // against.
                if (!Selected || edmtx == null)
                {
                    return false;
                }
                else
                {
                    PointF pt;

                    // Inverting maps the canvas point into the untransformed reference box, so a
                    // rotated or scaled box is tested with a plain rectangle check.
                    Matrix2D matrix = ConcatenatedMatrix(true);
                    pt = matrix.TransformPoint(new PointF(x, y));
                    return referenceBoundingBox.Contains(pt);
                }
            }




            //--------------------------------------------------------------------------
            // Dragging handlers
            //--------------------------------------------------------------------------
            private void TransformEditor_BeginDrag(Node hit)
            {
                EditableMatrix edmtx = AttachedProperty as EditableMatrix;
                if (edmtx != null)
                {
                    // Deep snapshot used as the fixed baseline for every Drag computation and for
                    // restoring on cancel.
                    edmtxDrag = edmtx.Clone(true);
                    dragItem = hit;
                    // Pivot and rotation are captured at the start; the rotation baseline can
                    // later move forward during a rotate drag.
                    dragCenter = edmtx.GetCenterPosition(referenceBoundingBox, true);
                    rotationDrag = edmtx.Rotation;
                    // Shift turns on clamping of the pivot and gradient points to the 0..1 range.
                    constrain = ((WidgetHost.ModifierKeys & Keys.Shift) != 0);
                    //Special case of aspect locking since its already toggling aspect locking with my handle
                    lockAspect = (WidgetHost.ModifierKeys & Keys.Shift) != 0 ? !lockAspectByDefault : lockAspectByDefault;
                    // Opens the commit that EndDrag later closes with EndCommit or
                    // RevertGesturing.
                    NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.BeginCommit));
                }
            }

            /// <summary>
            /// Applies scale factors relative to the pre-drag matrix edmtxIn while keeping the
            /// point about fixed, then writes scale and offset into edmtx; factors are multiplied
            /// onto the snapshot scale, not the current one, so they are totals for the gesture so
            /// far.
            /// </summary>
            private void ScaleAbout(EditableMatrix edmtx, EditableMatrix edmtxIn, PointD scale, PointD about)
            {
                // Works on a copy so the snapshot stays intact for later drag events and for
                // cancel.
                EditableMatrix edmtxOld = edmtxIn.Clone(false);

                // Converts Rotation by 180/π, the same conversion used wherever rotation is fed to
                // Rotate in this file.
                double anglerad = edmtx.Rotation * (180.0 / Math.PI);
                Matrix2D matxRotateCw = new Matrix2D();
                matxRotateCw.Rotate((float)anglerad);
                Matrix2D matxRotateCcw = new Matrix2D();
                matxRotateCcw.Rotate((float)-anglerad);
                PointD centerpos = edmtx.GetCenterPosition(referenceBoundingBox);

                // let's translate the transform so that the center of the coordinate system is the center
                // of the rotation
                PointD yscale = new PointD(1.0, -1.0);
                // Offset is kept with Y opposite to box coordinates, so it is flipped, shifted to
                // pivot-relative coordinates and unrotated before scaling.
                edmtxOld.Offset.PointD *= yscale;
                edmtxOld.Offset.PointD -= centerpos;
                edmtxOld.Offset.PointD = matxRotateCcw.TransformPoint(edmtxOld.Offset.PointD);

                // apply the scale
                edmtxOld.Scale.PointD *= scale;

                // recompute offset for scaling
                edmtxOld.Offset.PointD +=
                    (about * (edmtxIn.Scale.PointD - edmtxOld.Scale.PointD))
                    + (centerpos * (edmtxOld.Scale.PointD - edmtxIn.Scale.PointD));
                // Rotates back into the rotated frame and moves the origin back off the pivot,
                // undoing the steps before the scale.
                edmtxOld.Offset.PointD = matxRotateCw.TransformPoint(edmtxOld.Offset.PointD);
                edmtxOld.Offset.PointD += centerpos;

                // save results back.
                edmtx.Scale.PointD = edmtxOld.Scale.PointD;
                // Flips Y back to the stored sign convention.
                edmtx.Offset.PointD = edmtxOld.Offset.PointD * yscale;
                
                return;
            }

            private void MoveGradient(EditablePoint drag, EditablePoint anchor, PointD delta, EditablePoint other)
            {
                // Moves from the snapshot position, so the point follows the cumulative delta
                // rather than adding per event.
                drag.PointD = anchor.PointD + delta;

                //Make sure that the control knob does not overlap the center knob
                //If it is too close, move it so that it is not.
                PointD dir = (drag.PointD - other.PointD);
                double mag = dir.Magnitude;
                // Keeps at least 0.1 normalized units between the two gradient points: with other
                // at (0.5,0.5) and drag landing at (0.55,0.5), the point is pushed out along the
                // same direction to (0.6,0.5).
                if (mag < 0.1)
                {
                    PointD tempDir = (drag.PointD - other.PointD);
                    drag.PointD = other.PointD + (tempDir / tempDir.Magnitude) * .1;
                }

                // With Shift held the point is clamped into the unit square after the spacing
                // check, so clamping wins if the two conflict.
                if (constrain)
                {
                    drag.X = Macro.bound(drag.X, 0.0, 1.0);
                    drag.Y = Macro.bound(drag.Y, 0.0, 1.0);
                }
            }

            //Transform Editor's Drag dispatch
            private void TransformEditor_Drag(Point ptDelta, Widget.MouseState ms)
            {
                if (edmtxDrag != null)
                {
                    EditableMatrix edmtx = AttachedProperty as EditableMatrix;

                    // Dragging the body itself translates the matrix.
                    if (dragItem == this)
                    {
                        Matrix2D matx = viewMatrix.Clone();
                        matx.Invert();
                        // Inverse view matrix converts the screen delta into content units;
                        // TransformVector ignores translation.
                        PointF ptMove = matx.TransformVector(new PointF(ptDelta.X, ptDelta.Y));
                        edmtx.Offset.X = edmtxDrag.Offset.X + ptMove.X;
                        // Y is subtracted because offset Y runs opposite to screen Y.
                        edmtx.Offset.Y = edmtxDrag.Offset.Y - ptMove.Y;
                    }
                    else if (dragItem.Id == "center")
                    {
                        // The delta is undone through the view, pre-drag rotation and pre-drag
                        // scale, giving a move in the unrotated, unscaled box.
                        Matrix2D matx = viewMatrix.Clone();
                        matx.Rotate((float)(edmtxDrag.Rotation * (180.0 / Math.PI)));
                        matx.Scale((float)edmtxDrag.Scale.X, (float)edmtxDrag.Scale.Y);
                        matx.Invert();

                        PointD ptMove = matx.TransformVector(new PointD(ptDelta.X, ptDelta.Y));
                        PointD inPointSize = new PointD(referenceBoundingBox.Size);

                        if (edmtx.Center != EditableMatrix.CenterPosition.Custom)
                        {
                            edmtx.Center = EditableMatrix.CenterPosition.Custom;
                        }
                        // Dividing by the box size normalizes the move: a move of (10,5) in a
                        // 100x50 box shifts the pivot by (0.1,0.1) from where it started.
                        edmtx.CustomCenter.PointD = dragCenter + (ptMove / inPointSize);

                        if (constrain)
                        {
                            edmtx.CustomCenter.X = Macro.bound(edmtx.CustomCenter.PointD.X, 0.0, 1.0);
                            edmtx.CustomCenter.Y = Macro.bound(edmtx.CustomCenter.PointD.Y, 0.0, 1.0);
                        }

                        // Compares where the matrix origin lands under the old and new pivot and
                        // subtracts the difference (Y flipped), so moving the pivot does not
                        // visibly move the content.
                        PointD ptCenterStart = edmtxDrag.GetMatrix(referenceBoundingBox, negateCenterOffset).TransformPoint(new PointD(0.0, 0.0));
                        PointD ptCenterNow = edmtx.GetMatrix(referenceBoundingBox, negateCenterOffset).TransformPoint(new PointD(0.0, 0.0));
                        edmtx.Offset.PointD -= (ptCenterNow - ptCenterStart) * PointD.FromXY(1.0, -1.0);
                    }
                    else if (dragItem.Id == "ring" || dragItem.Id == "rotator")
                    {
                        PointF startDrag = new PointF(WidgetHost.DragAnchor.X, WidgetHost.DragAnchor.Y);

                        // Start of the gesture in the same coordinate space as the transformed
                        // center below.
                        PointD origin = new PointD(Convert(startDrag, Adapter.AdapterSourceEnum.Default));
                        PointD dragAmount = new PointD(ptDelta.X, ptDelta.Y);


                        # region Compute New Rotation
                        PointD center = edmtx.GetCenterPosition(referenceBoundingBox);
                        // The pivot is mapped to the canvas so both vectors measure angles around
                        // the on-screen pivot.
                        center = ConcatenatedMatrix(false).TransformPoint(center);

                        PointD vec1 = origin - center;
                        PointD vec2 = origin + dragAmount - center;

                        try
                        {
                            // Angles from [-pi,pi]
                            double alpha1 = Math.Atan2(vec1.Y, vec1.X);
                            double alpha2 = Math.Atan2(vec2.Y, vec2.X);

                            //Find the shortest rotation between the two angles
                            double difference = alpha2 - alpha1;

                            // Wraps the difference into [-π, π]: from about 2.967 to -2.967
                            // radians the raw difference -5.934 becomes 0.349, a small turn
                            // instead of almost a full circle.
                            if (difference > Math.PI)
                            {
                                difference = difference - Math.PI * 2.0;
                            }
                            else if (difference < -Math.PI)
                            {
                                difference = Math.PI * 2.0 + difference;
                            }

                            // Rotation is rotationDrag plus the angle swept since the current
                            // anchor.
                            edmtx.Rotation = rotationDrag + difference;

                            // Modify the last drag mouse position when the distance from the center of the rotate point becomes too small
                            // The drag calculation produced huge jumps in rotation when the rotate point became too small
                            if (Math.Abs(vec2.X) > 5.0 || Math.Abs(vec2.Y) > 5.0)
                            {
                                WidgetHost.UpdateDragAnchor(ptDelta);
                                rotationDrag = edmtx.Rotation;
                            }
                        }
                        catch
                        {
                            // Failures are only logged and the rotation keeps whatever value was
                            // last set.
                            Debug.WriteLine("Invalid Rotate Drag : atan2: (" + vec1.PointFloat.ToString() + ") (" + vec2.PointFloat.ToString() + ")");
                        }
                        # endregion Compute New Rotation
                    }
                    else if ((dragItem.Id == "gradient0" || dragItem.Id == "gradient1"))
                    {
                        Matrix2D matx = viewMatrix.Clone();
                        matx.Rotate((float)(edmtxDrag.Rotation * (180.0 / Math.PI)));
                        matx.Scale((float)edmtxDrag.Scale.X, (float)edmtxDrag.Scale.Y);
                        matx.Invert();

                        // Same conversion as the pivot drag, so gradient points move in normalized
                        // box units.
                        PointD ptMove = matx.TransformVector(new PointD(ptDelta.X, ptDelta.Y));
                        PointD inPointSize = new PointD(referenceBoundingBox.Size);

                        ptMove = ptMove / inPointSize;

                        if (dragItem.Id == "gradient0")
                        {
                            // Each gradient point moves from its own snapshot and is kept away
                            // from the other point's snapshot position, not its live one.
                            MoveGradient(edmtx.Gradient0, edmtxDrag.Gradient0, ptMove, edmtxDrag.Gradient1);
                        }

                        if (dragItem.Id == "gradient1")
                        {
                            MoveGradient(edmtx.Gradient1, edmtxDrag.Gradient1, ptMove, edmtxDrag.Gradient0);
                        }
                    }
                    else
                    {
                        // Box center, the fixed point for the four edge handles.
                        PointD center = new PointD(referenceBoundingBox.Left + referenceBoundingBox.Width / 2.0, referenceBoundingBox.Top + referenceBoundingBox.Height / 2.0);
                        PointD mult; // direction * mult = mouse scale direction
                        PointD about; // scale around this point

                        // compute about and mult (unit directional vectors in pixel space)
                        switch (dragItem.Id)
                        {
                            // Corner handles scale about the opposite corner with a unit sign per
                            // axis; edge handles use 2 on one axis because scaling about the
                            // center moves both sides.
                            case "topleft":
                                mult = new PointD(-1.0, -1.0);
                                about = new PointD(referenceBoundingBox.Right, referenceBoundingBox.Bottom);
                                break;
                            case "topright":
                                mult = new PointD(1.0, -1.0);
                                about = new PointD(referenceBoundingBox.Left, referenceBoundingBox.Bottom);
                                break;
                            case "bottomleft":
                                mult = new PointD(-1.0, 1.0);
                                about = new PointD(referenceBoundingBox.Right, referenceBoundingBox.Top);
                                break;
                            case "bottomright":
                                mult = new PointD(1.0, 1.0);
                                about = new PointD(referenceBoundingBox.Left, referenceBoundingBox.Top);
                                break;

                            case "top":
                                mult = new PointD(0.0, -2.0);
                                about = center;
                                break;
                            case "bottom":
                                mult = new PointD(0.0, 2.0);
                                about = center;
                                break;
                            case "left":
                                mult = new PointD(-2.0, 0.0);
                                about = center;
                                break;
                            case "right":
                                mult = new PointD(2.0, 0.0);
                                about = center;
                                break;

                            default:
                                // Any handle id not listed here ends the drag with an exception.
                                throw new NotImplementedException("drag handler for: " + dragItem.Id);
                        }

                        // compute the pixel shift vector and scale factors
                        Matrix2D matxRotateCw = viewMatrix.Clone();
                        matxRotateCw.Rotate((float)(edmtxDrag.Rotation * (180.0 / Math.PI)));
                        matxRotateCw.Invert();
                        PointD ptScale = matxRotateCw.TransformVector(new PointD(ptDelta.X, ptDelta.Y)) * mult;
                        // Factor relative to the snapshot: a bottomright drag of (10,5) in a
                        // 100x50 box at scale 1 gives (1.1,1.1); a right drag of 10 gives X 1.2
                        // and Y 1.0.
                        PointD ptimgScale = (edmtxDrag.Scale.PointD + ptScale / PointD.FromSizeF(referenceBoundingBox.Size)) / edmtxDrag.Scale.PointD;

                        if (lockAspect)
                        {
                            // True when either mult component is zero, which is the case for the
                            // four edge handles.
                            bool cornerScale = Macro.IsWithinEpsilon(mult.X, 0.0, .000001) || Macro.IsWithinEpsilon(mult.Y, 0.0, .000001);
                            if (cornerScale)
                            {
                                // For top and bottom the Y factor is copied to X; for left and
                                // right X is kept; Y then follows X.
                                ptimgScale.X = Macro.IsWithinEpsilon(mult.X, 0.0, .000001) ? ptimgScale.Y : ptimgScale.X;
                            }
                            else
                            {
                                // For corners the factor with the larger magnitude wins, so the
                                // box grows with the dominant drag axis.
                                ptimgScale.X = Math.Abs(ptimgScale.X) > Math.Abs(ptimgScale.Y) ? ptimgScale.X : ptimgScale.Y;
                            }
                            ptimgScale.Y = ptimgScale.X;
                        }

                        ScaleAbout(edmtx, edmtxDrag, ptimgScale, about);
                    }

                    // Common tail for every branch: layout, then the before-update handlers in bb,
                    // then Update and a Gesturing notification.
                    Skin.ApplyLayoutChange();

                    if (bb != null)
                    {
                        bb(this, ChangeDetails.Undefined);
                    }

                    Update(false);
                    NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Gesturing));
                }
            }

            /// <summary>
            /// Nudges the offset by a screen delta and commits at once with EndCommitMove, without
            /// a BeginDrag snapshot, so it cannot be reverted through EndDrag.
            /// </summary>
            private void TransformEditor_Move(int dx, int dy)
            {
                EditableMatrix edmtx = AttachedProperty as EditableMatrix;
                Matrix2D matx = viewMatrix.Clone();
                matx.Invert();
                // Translation-free inverse view mapping, as for a body drag.
                PointF ptMove = matx.TransformVector(new PointF(dx, dy));
                edmtx.Offset.X += ptMove.X;
                edmtx.Offset.Y += ptMove.Y;

                Skin.ApplyLayoutChange();

                if (bb != null)
                {
                    bb(this, ChangeDetails.Undefined);
                }

                Update(false);
                NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.EndCommitMove));
            }

            // end an drag -> cancel param = true signifies the user
            // hit escape 
            private void TransformEditor_EndDrag(bool cancel)
            {
                if (edmtxDrag != null)
                {
                    // Cancel copies the snapshot back into the same object, so references to the
                    // attached matrix stay valid.
                    if (cancel)
                    {
                        EditableMatrix edmtx = AttachedProperty as EditableMatrix;
                        edmtx.CopyValues(edmtxDrag);
                        if (bb != null)
                        {
                            bb(this, ChangeDetails.Undefined);
                        }
                        Skin.ApplyLayoutChange();
                    }
                    // Closes the commit opened in BeginDrag with either a revert or a final
                    // commit.
                    NotifyChange(new ChangeDetails(cancel ? ChangeDetails.CategoryEnum.RevertGesturing : ChangeDetails.CategoryEnum.EndCommit));

                    // Clearing the snapshot makes later Drag calls do nothing until the next
                    // BeginDrag.
                    edmtxDrag = null;
                }
                // dragItem is cleared even if no drag was active.
                dragItem = null;
            }

            //------------------------------------------------------------------------------
            // Connect all the "click" actions together to make life easier
            //------------------------------------------------------------------------------
            private void TransformEditor_ClickEx(Node hit, Widget.MouseState ms)
            {
                // Forwards the click and its mouse state to the Clicked subscribers held in az, if
                // any.
                if (az != null)
                {
                    az(this, ms);
                }
            }
        }
    }
}
