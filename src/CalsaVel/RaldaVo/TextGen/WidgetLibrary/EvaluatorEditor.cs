/*
 * Edits an Evaluator, held in AttachedProperty, as a graph. EvaluatorEditor can draw the sampled
 * curve, and it places one PointEditor child for each editable curve point, or fixed points for
 * constant, ramp and segment evaluators. Each PointEditor can carry two tangent handles. Dragging
 * a handle writes a slope straight into its data binding, and the handle's placement is computed
 * from the parent's aspect ratio and vertical range. Point drags and deletes go through
 * TemporalEditorHelpers.Edit in stages (Begin, Measure, Inner, End or EndCancel), and
 * EditOperation dispatches these stages to BeginEdit, Edit and EndEdit. A right drag only previews
 * an offset, and a context menu then decides whether the points are moved, copied or left alone.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    /// <summary>
    /// Graph editor for one Evaluator. The points list and dragAnchors are shared state between the
    /// mouse handlers and the staged edit methods, and verticalRange maps data values to vertical
    /// positions.
    /// </summary>
    public class EvaluatorEditor : Editor, ITemporalEditor
    {
        /// <summary>
        /// One draggable point on the graph. Drags on its two tangent handles are handled here and
        /// turned into slope values; a drag on any other part of the point is left for the parent
        /// editor to handle.
        /// </summary>
        public class PointEditor : Editor
        {
            /// <summary>
            /// right is true when the right mouse button caused the event.
            /// </summary>
            public delegate void ClickHandler(PointEditor editor, bool right);
            /// <summary>
            /// Raised from the widget Click event for any part of the point.
            /// </summary>
            public event ClickHandler              Clicked;
            /// <summary>
            /// Raised only on a mouse down whose hit node has the id "center".
            /// </summary>
            public event ClickHandler              Pressed;

            /// <summary>
            /// Toggles the "verticalconstraint" tag while the mouse is over the center. The
            /// parent's DeferDrag measure pass also reads it to choose which anchor limits leftward
            /// motion.
            /// </summary>
            private bool                           verticallyConstrained;
            /// <summary>
            /// The handle node being dragged, or null. A null value makes PointEditor_Drag do
            /// nothing.
            /// </summary>
            private CanvasNode                     dragItem;
            /// <summary>
            /// The handle's content origin in controlcontainer coordinates, captured once at
            /// BeginDrag. Each Drag adds ptDelta to this fixed starting point.
            /// </summary>
            private PointF                         dragCenter;
            /// <summary>
            /// Property path of the left tangent slope. An empty value means there is no left
            /// handle.
            /// </summary>
            private string                         leftBinding = string.Empty;
            /// <summary>
            /// Property path of the right tangent slope. An empty value means there is no right
            /// handle.
            /// </summary>
            private string                         rightBinding = string.Empty;
            /// <summary>
            /// Property path of a bool that ties the two tangents together. When this is empty,
            /// LockedTangents reports true.
            /// </summary>
            private string                         lockTangentBinding = string.Empty;
            /// <summary>
            /// A nonzero value means the point is selected, and only selected points are
            /// snapshotted by the parent's BeginEdit.
            /// </summary>
            private int                            selection;
            /// <summary>
            /// When set, the parent's BeginDrag ignores this point and pointEditor_Pressed does not
            /// preselect it.
            /// </summary>
            private bool                           lockValue;

            /// <summary>
            /// The length, in the container's layout units, that a handle's direction vector is
            /// scaled to before any stretching.
            /// </summary>
            private const double                   DisplayScale = 25;
            /// <summary>
            /// Slopes are kept within plus or minus scale times this value. The same value also
            /// caps how far a handle is stretched.
            /// </summary>
            private const double                   MaxSlopeMultiple = 2.5;
            /// <summary>
            /// The minimum distance from the origin, and the minimum horizontal offset, for a
            /// dragged handle. It keeps the slope division away from zero.
            /// </summary>
            private const double                   MinimumFromVertical = 2.5;

            /// <summary>
            /// Uses the "#tcbpoint.xml" skin when no skin name is given, and hooks all mouse and
            /// layout events before looking up skin nodes.
            /// </summary>
            public PointEditor(StyleSheet stylesheet, string skin)
                : base(stylesheet, (skin == null || skin == string.Empty) ? "#tcbpoint.xml" : skin)
            {
                MouseEnter     += PointEditor_MouseEnter;
                MouseLeave     += PointEditor_MouseLeave;
                MouseDown      += PointEditor_MouseDown;
                Click          += PointEditor_Click;
                BeginDrag      += PointEditor_BeginDrag;
                Drag           += PointEditor_Drag;
                EndDrag        += PointEditor_EndDrag;
                DynamicLayout  += PointEditor_DynamicLayout;

                // The handle connector lines are drawn only when the skin has a "controlcontainer"
                // node.
                CanvasNode container = (CanvasNode) Skin.FindChildById("controlcontainer");
                if (container != null)
                {
                    container.PreDraw  += container_PreDraw;
                }
            }

            /// <summary>
            /// Takes aspect, scale and tangent visibility from the enclosing EvaluatorEditor.
            /// Outside of one, it uses aspect 1, scale 1 and both tangents shown.
            /// </summary>
            private void QueryContext(out double aspect, out double scale, out bool hideLeft, out bool hideRight, out bool showAdjustment)
            {
                EvaluatorEditor editor = (EvaluatorEditor) GetParentOfType(typeof(EvaluatorEditor));
                if (editor != null)
                {
                    editor.QueryContext(this, out aspect, out scale, out hideLeft, out hideRight, out showAdjustment);
                    return;
                }

                aspect = 1;
                scale = 1;
                hideLeft = false;
                hideRight = false;
                showAdjustment = false;
            }

            /// <summary>
            /// Clears dragItem so that any late Drag calls are ignored, then reports whether the
            /// drag was committed or canceled.
            /// </summary>
            private void PointEditor_EndDrag(bool cancel)
            {
                dragItem = null;

                NotifyChange(new ChangeDetails(cancel ? ChangeDetails.CategoryEnum.DragCanceled : ChangeDetails.CategoryEnum.DragChanged));
            }

            /// <summary>
            /// Tells whether moving one tangent also sets the other to the negated slope. It is
            /// true when no lock binding is set.
            /// </summary>
            private bool LockedTangents
            {
                get
                {
                    if (string.IsNullOrEmpty(lockTangentBinding))
                        return true;
                    // The bound property must hold a bool, or the cast fails.
                    return (bool)DataBinding.GetProperty(DataContext, lockTangentBinding);
                }
                set
                {
                    if (!string.IsNullOrEmpty(lockTangentBinding))
                        DataBinding.SetProperty(DataContext, lockTangentBinding, value);
                }
            }

            public bool LockValue
            {
                get { return lockValue; }
                set
                {
                    lockValue = value;
                    // Lets the skin show the locked state through the "locked" tag.
                    ToggleActivationTags("locked", value);
                }
            }

            /// <summary>
            /// Turns a handle position into a slope. For example, with aspect 2 and scale 1, if
            /// dragCenter is (-20,5) and ptDelta is (-4,1), then ptCenter is (-24,6). For the left
            /// handle, X becomes min(-12,-2.5) = -12 and Y becomes 6/-12 = -0.5, which lies within
            /// ±2.5. So the left slope is -0.5, and the right slope is 0.5 when the tangents are
            /// locked.
            /// </summary>
            private void PointEditor_Drag(Point ptDelta, Widget.MouseState ms)
            {
                if (dragItem != null)
                {
                    double aspect, scale;
                    bool hideLeft, hideRight, showAdjustment;
                    QueryContext(out aspect, out scale, out hideLeft, out hideRight, out showAdjustment);

                    // ptDelta is added to the position captured at BeginDrag, not to the last drag
                    // position.
                    PointD ptCenter = PointD.FromXY(dragCenter.X + ptDelta.X, dragCenter.Y + ptDelta.Y);

                    // Keep the handles from collapsing too close to the origin.
					//
                    if (ptCenter.Magnitude < MinimumFromVertical)
                        return;

                    // The handle id decides the side, and only "leftcontrol" counts as left.
                    bool leftMove = dragItem.Id == "leftcontrol";
                    bool locked   = LockedTangents;

                    // The left handle sits at negative X, so dividing Y by X undoes the negated
                    // Top that PointEditor_UpdateControlHandle writes.
                    if (leftMove)
                    {
                        // To symmetrize, make the dragged control move as far
						// as the mouse says, but no nearer than the minimum...and keep
						// it left of the origin so it never changes direction.
                        //
                        ptCenter.X = Math.Min(ptCenter.X / aspect, -MinimumFromVertical);

                        // Adjust the y so that it can be no greater than 2.5 times
                        // steeper than the slope that will hit the vertical
						// scale limit at x=1.
                        //
                        ptCenter.Y = Macro.bound(ptCenter.Y / ptCenter.X, -scale * MaxSlopeMultiple, scale * MaxSlopeMultiple);

                        // Adjust the data.
						//
                        DataBinding.SetProperty(DataContext, leftBinding, ptCenter.Y);

                        if (locked)
                            DataBinding.SetProperty(DataContext, rightBinding, -ptCenter.Y);
                    }
                    else
                    {
                        // Computation is the same except that signs are reversed on control,
						// origin, and scaling.
						//
                        ptCenter.X = Math.Max(ptCenter.X / aspect, MinimumFromVertical);
                        // On the right, X is positive, so Y is negated to get the same slope sign
                        // convention as on the left.
                        ptCenter.Y = Macro.bound(-ptCenter.Y / ptCenter.X, -scale * MaxSlopeMultiple, scale * MaxSlopeMultiple);

                        // Adjust data
                        DataBinding.SetProperty(DataContext, rightBinding, ptCenter.Y);

                        if (locked)
                            DataBinding.SetProperty(DataContext, leftBinding, -ptCenter.Y);
                    }

                    // Requests a layout pass. The handle positions then come from
                    // PointEditor_DynamicLayout, which reads the slopes just written and not the
                    // raw mouse position.
                    ApplyLayoutChange();

                    // Direct marks a live change made during the drag, as opposed to the begin and
                    // end categories.
                    NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Direct));
                }
            }

            /// <summary>
            /// Compute the orientation of one of the anchors and update
			/// a tangent handle accordingly.
            /// </summary>
            private void PointEditor_UpdateControlHandle(CanvasNode handle, bool hide, string binding, double dir, double scale, double aspect)
            {
                // Hidden handles are skipped entirely, so their stored slopes keep their values.
                if (hide)
                {
                    handle.Visible = false;
                    return;
                }
                handle.Visible = true;

                // Establish the ratio...start by tmaking it as far from
				// zero as the sense of the momentum
                //
                double slope = (double) DataBinding.GetProperty(DataContext, binding);
                // X carries the direction and aspect ratio, and Y carries the stored slope, which
                // must be a double.
                PointD center = PointD.FromXY(dir * aspect, slope);

                // Normalize to the display scale.
				//
                double magnitude = center.Magnitude;
                // Scaling by 25/magnitude keeps every handle at the same distance from the origin,
                // whatever its slope.
                center *= DisplayScale / magnitude;

                // Interactive simpatico:  if the future value is big, but
				// present value small, bulk up the drag area
                //
                if (Math.Abs(slope) > scale)
                    center.Y *= Math.Min(Math.Abs(slope) / scale, MaxSlopeMultiple);

                // Place the handle and force an update.
                //
                handle.Box.ContentRectangle.Left.Value = center.X;
                // Top is negated because screen Y grows downward, while a positive slope points
                // up.
                handle.Box.ContentRectangle.Top.Value = -center.Y;
            }

            /// <summary>
            /// This handler is reached for the handle drags that PromoteDrag keeps in this editor.
            /// The hit node must be a CanvasNode.
            /// </summary>
            private void PointEditor_BeginDrag(Node hit)
            {
                CanvasNode drag   = (CanvasNode) hit;
                CanvasNode canvas = (CanvasNode) Skin.FindChildById("controlcontainer");
                dragItem     = drag;
                // The starting point is expressed in controlcontainer coordinates, which is the
                // space the handles' Left and Top values use.
                dragCenter   = drag.Convert(new PointF(0, 0), Node.LocalDimension.Content, canvas);

                NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.DragBegan));
            }

            /// <summary>
            /// Lays out the tangent handles each time the layout runs.
            /// </summary>
            private void PointEditor_DynamicLayout(CanvasNode canvas, double layoutWidth, double layoutHeight)
            {
                // Basic idea:  use the slope of the line to delineate either
				// strength or throw distance, and use reasonable factors
				// to compute a range that can fit on a small circle.
				//
                if (string.IsNullOrEmpty(leftBinding) && string.IsNullOrEmpty(rightBinding))
                    return;

                CanvasNode container = (CanvasNode) Skin.FindChildById("controlcontainer");
                double aspect, scale;
                bool hideLeft, hideRight, showAdjustment;
                QueryContext(out aspect, out scale, out hideLeft, out hideRight, out showAdjustment);
                // The "adjusted" tag is set before the visibility check, so it also updates when
                // the handles are hidden.
                ToggleActivationTags("adjusted", showAdjustment);

                // Does not apply to vertical sliders
                //
                if (!container.Visible)
                    return;

                CanvasNode leftHandle  = (CanvasNode) Skin.FindChildById("leftcontrol");
                CanvasNode rightHandle = (CanvasNode) Skin.FindChildById("rightcontrol");

                // A skin may leave out either handle node, and only the handles that exist are
                // placed.
                if (leftHandle != null)
                {
                    // dir -1 puts the left handle on the negative X side. The right handle is
                    // placed below with +1.
                    PointEditor_UpdateControlHandle(leftHandle, hideLeft, leftBinding, -1, scale, aspect);
                }
                if (rightHandle != null)
                {
                    PointEditor_UpdateControlHandle(rightHandle, hideRight, rightBinding, +1, scale, aspect);
                }
            }

            /// <summary>
            /// Draws a line from the center of each visible handle to the center of the container,
            /// using the stroke defined by the skin's "linestyle" node.
            /// </summary>
            private void container_PreDraw(GraphicsState gs)
            {
                if (string.IsNullOrEmpty(leftBinding) && string.IsNullOrEmpty(rightBinding))
                    return;

                CanvasNode linestyle = (CanvasNode) Skin.FindChildById("linestyle");
                CanvasNode container = (CanvasNode) Skin.FindChildById("controlcontainer");
                if (!container.Visible)
                    return;

                CanvasNode leftHandle  = (CanvasNode) Skin.FindChildById("leftcontrol");
                CanvasNode rightHandle = (CanvasNode) Skin.FindChildById("rightcontrol");

                // When the style yields no stroke, nothing is drawn.
                using (System.Drawing.Pen stroke = linestyle.Style.CreateStroke(linestyle))
                    if (stroke != null)
                    {
                        PointF center = new PointF(container.Dimensions.Width / 2, container.Dimensions.Height / 2);

                        if (leftHandle.Visible)
                        {
                            PointF localCenter = new PointF(leftHandle.Dimensions.Width / 2, leftHandle.Dimensions.Height / 2);
                            PointF converted    = leftHandle.Convert(localCenter, Node.LocalDimension.Content, container);
                            gs.Graphics.DrawLine(stroke, converted, center);
                        }

                        if (rightHandle.Visible)
                        {
                            PointF localCenter = new PointF(rightHandle.Dimensions.Width / 2, rightHandle.Dimensions.Height / 2);
                            PointF converted   = rightHandle.Convert(localCenter, Node.LocalDimension.Content, container);
                            gs.Graphics.DrawLine(stroke, converted, center);
                        }
                    }
            }

            /// <summary>
            /// Forwards every click to the parent, whether it was on the center or a handle.
            /// </summary>
            private void PointEditor_Click(Node hit, bool right)
            {
                if (Clicked != null)
                    Clicked(this, right);
            }

            private void PointEditor_MouseDown(Node hit, Widget.MouseState ms)
            {
                // Only presses on the center node count, so pressing a handle does not preselect
                // the point.
                if (hit.Id == "center" && Pressed != null)
                {
                    Pressed(this, ms.RightButton);
                }
            }

            public bool VerticallyConstrained
            {
                get { return verticallyConstrained; }
                set { verticallyConstrained = value; }
            }

            /// <summary>
            /// Setting this also toggles the "leftcontrol" tag, so the skin shows the handle only
            /// when a binding exists.
            /// </summary>
            public string LeftControlBinding
            {
                get { return leftBinding; }
                set
                {
                    leftBinding = value;
                    ToggleActivationTags("leftcontrol", !string.IsNullOrEmpty(leftBinding));
                }
            }

            /// <summary>
            /// Setting this also toggles the "rightcontrol" tag, which works the same way for the
            /// right handle.
            /// </summary>
            public string RightControlBinding
            {
                get { return rightBinding; }
                set
                {
                    rightBinding = value;
                    ToggleActivationTags("rightcontrol", !string.IsNullOrEmpty(rightBinding));
                }
            }

            public int Selection
            {
                get { return selection; }
                // The tag is toggled only when the value actually changes. Any nonzero value
                // counts as selected.
                set
                {
                    if (selection != value)
                    {
                        selection = value;
                        ToggleActivationTags("selection", value != 0);
                    }
                }
            }

            public string LockTangentBinding
            {
                get { return lockTangentBinding; }
                set { lockTangentBinding = value; }
            }

            /// <summary>
            /// Hides the vertical constraint cue when the mouse leaves. It does this only for
            /// constrained points.
            /// </summary>
            private void PointEditor_MouseLeave()
            {
                if (verticallyConstrained)
                    ToggleActivationTags("verticalconstraint", false);
            }

            /// <summary>
            /// Shows the vertical constraint cue only while the mouse is over the center of a
            /// constrained point.
            /// </summary>
            private void PointEditor_MouseEnter(Node hit)
            {
                if (verticallyConstrained && hit.Id == "center")
                    ToggleActivationTags("verticalconstraint", true);
            }

            /// <summary>
            /// Returns false for the two tangent handles, so those drags stay here. Every other
            /// subnode returns true.
            /// </summary>
            public override bool PromoteDrag(Node subhit)
            {
                if (subhit.Id == "leftcontrol" || subhit.Id == "rightcontrol")
                    return false;
                return true;
            }

            /// <summary>
            /// The point's data value, read through Binding on ActiveDataContext. It reads 0 when
            /// there is no context, and the bound property must be a double.
            /// </summary>
            public double Value
            {
                get
                {
                    object obj = ActiveDataContext;
                    if (obj != null)
                        return (double) DataBinding.GetProperty(obj, Binding);
                    return 0;
                }

                set
                {
                    object obj = ActiveDataContext;
                    if (obj != null)
                        DataBinding.SetProperty(obj, Binding, value);
                }
            }

            /// <summary>
            /// Any outside change simply re-runs layout, which re-reads the bound slopes, and the
            /// method always reports that it handled the change.
            /// </summary>
            public override bool ExternalUpdate(string binding)
            {
                ApplyLayoutChange();
                return true;
            }
        } // End of Point Editor

        /// <summary>
        /// A snapshot of one selected point, taken at BeginEdit. Every later Edit call applies its
        /// offsets to these original T and Value numbers, not to the current positions.
        /// </summary>
        private class DragItem
        {
            public DragItem(double t, double value, PointEditor editor, object obj)
            {
                 T      = t;
                 Value  = value;
                 Editor = editor;
                 Object = obj;
            }

            public readonly double        T;
            public readonly double        Value;
            public readonly PointEditor   Editor;
            /// <summary>
            /// The curve point's data object. Edit looks up its current index again with
            /// IndexOfPoint, because indices can shift as points move or are removed.
            /// </summary>
            public readonly object        Object;
        }

        /// <summary>
        /// Carries the context of a popup menu. A null Focus marks the deferred drag menu, and a
        /// PointEditor Focus marks a point's own menu.
        /// </summary>
        private class MenuContext
        {
            public enum ContextType
            {
                None, PointClick, DeferDragOption
            }

            public MenuContext(ContextType type, object focus)
            {
                Context = type;
                Focus   = focus;
            }

            public readonly ContextType Context;
            public readonly object      Focus;
            /// <summary>
            /// Filled in by CreateContextMenu for segment type menus, so that OnContextMenuSelect
            /// can map the chosen item's text back to a type.
            /// </summary>
            public Dictionary<object, string> EnumDictionary;
        }

        /// <summary>
        /// The evaluator used for the last rebuild. ExternalUpdate tries to update points in place
        /// only while AttachedProperty is still the same object.
        /// </summary>
        private Evaluator                      evalPrevious = null;
        /// <summary>
        /// Point editors in the order they were added. OnDataContextChange adds them in curve
        /// order, while a double click appends the new point at the end.
        /// </summary>
        private List<PointEditor>              points = new List<PointEditor>();
        /// <summary>
        /// Range(start, length), which maps data values to vertical positions. The default is 0 to
        /// 1, with Start at the bottom.
        /// </summary>
        private Range                          verticalRange = new Range(0, 1);
        private string                         xLabel = string.Empty;
        private string                         yLabel = string.Empty;
        /// <summary>
        /// The normalized X of the last successful Hittest. MouseMove places the insert marker
        /// there, and DoubleClick adds a point there.
        /// </summary>
        private double                         hitPosition;
        /// <summary>
        /// The curve value at hitPosition, which sets the insert marker's height.
        /// </summary>
        private double                         hitValue;
        private bool                           rootTemporalEditor;
        /// <summary>
        /// When set, the first point created by each rebuild gets LockValue, so it cannot be
        /// dragged.
        /// </summary>
        private bool                           lockFirstPoint;
        /// <summary>
        /// Gates the background, zero line, labels and curve in EvaluatorEditor_PreDraw. The
        /// deferred drag dots are drawn either way.
        /// </summary>
        private bool                           drawBackground;
        /// <summary>
        /// True while a right drag preview is active. It is set in BeginEdit and cleared in EndEdit
        /// and EvaluatorEditor_EndDrag.
        /// </summary>
        private bool                           deferDrag;
        /// <summary>
        /// The horizontal offset, in normalized units, that the preview dots are drawn at and that
        /// DeferDragCommit applies.
        /// </summary>
        private double                         deferDragOffset;
        /// <summary>
        /// The selected points snapshotted by BeginEdit, in the same order as points.
        /// </summary>
        private List<DragItem>                 dragAnchors = new List<DragItem>();

        /// <summary>
        /// position is a normalized X value between 0 and 1.
        /// </summary>
        public delegate void                   ClickHandler(double position);
        public event ClickHandler              Clicked;
        public event ClickHandler              Pressed;
        public event ClickHandler              DoubleClicked;
        public event ClickHandler              DragEnded;
        /// <summary>
        /// The PointEditor that started the current drag. While it is null, EvaluatorEditor_Drag
        /// and EvaluatorEditor_EndDrag do nothing.
        /// </summary>
        private PointEditor                    dragItem;
        /// <summary>
        /// Zero out the horizontal or vertical part of the drag. They are set at BeginDrag: Alt
        /// locks vertical motion and Control locks horizontal motion, and a right drag always locks
        /// vertical motion.
        /// </summary>
        private bool                           constrainX, constrainY = false;
        /// <summary>
        /// When true, EvaluatorEditor_Drag uses the raw vertical delta instead of the value limited
        /// by the measure pass.
        /// </summary>
        private bool                           allowVerticalDeformations;

        /// <summary>
        /// Each point box is this many em wide and high. Offsetting it by half its size centers the
        /// box on its mapped position.
        /// </summary>
        const double PointEmSize = 0.6;

        /// <summary>
        /// Uses the "#evaleditor.xml" skin when no skin name is given. The curve is drawn before
        /// the "client" canvas draws its children.
        /// </summary>
        public EvaluatorEditor(StyleSheet stylesheet, string skin) :
            base(stylesheet, (skin == null || skin == string.Empty) ? "#evaleditor.xml" : skin)
        {
            BeginDragEx  += EvaluatorEditor_BeginDrag;
            Drag         += EvaluatorEditor_Drag;
            EndDrag      += EvaluatorEditor_EndDrag;
            Hittest      += EvaluatorEditor_Hittest;
            MouseEnter   += EvaluatorEditor_MouseEnter;
            MouseLeave   += EvaluatorEditor_MouseLeave;
            MouseMove    += EvaluatorEditor_MouseMove;
            DoubleClick  += EvaluatorEditor_DoubleClick;
            HostChanged  += EvaluatorEditor_HostChanged;

            CanvasNode clientcanvas = (CanvasNode) Skin.FindChildById("client");
            if (clientcanvas != null)
            {
                clientcanvas.PreDraw += EvaluatorEditor_PreDraw;
            }
        }

        /// <summary>
        /// Draws the optional background, zero line, labels and sampled curve, then the deferred
        /// drag preview dots.
        /// </summary>
        private void EvaluatorEditor_PreDraw(GraphicsState gs)
        {
            if (drawBackground)
            {
                Range range = verticalRange;

                using (Brush backgrounder = new SolidBrush(Color.FromArgb(128, 200, 200, 200)))
                {
                    gs.Graphics.FillRectangle(backgrounder, 0, 0, Dimensions.Width, Dimensions.Height);
                }

                // Draw a zero line
                //
                using (Pen zeroline = new Pen(Color.FromArgb(128, 0, 0, 0)))
                {
                    // For example, with a range from Start -1 and Length 2, zero maps to (1 - 0.5)
                    // * Height, which is mid-height. With the default 0 to 1 range, the zero line
                    // lies on the bottom edge.
                    double zeroVertical = (1.0 - (0 - range.Start) / range.Length) * Dimensions.Height;
                    gs.Graphics.DrawLine(zeroline, 0, (float)zeroVertical, Dimensions.Width, (float)zeroVertical);
                }

                // Draw the labels
                //
                float fontsize = 10.0f;
                float fontpad  = 5.0f;

                // YLabel returns the yLabel field, so this tests the same value as the branch
                // further down.
                if (!string.IsNullOrEmpty(xLabel) || !string.IsNullOrEmpty(YLabel))
                {
                    using (Font smallfont = new Font("Arial", fontsize, FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        float zeroVertical = (float)((1.0 - (0.0f - range.Start) / range.Length) * Dimensions.Height);
                        using (Brush ink = new SolidBrush(Color.FromArgb(128, 0, 0, 0)))
                        {
                            StringFormat fmt = new StringFormat(StringFormatFlags.NoWrap);
                            if (!string.IsNullOrEmpty(xLabel))
                            {
                                fmt.Alignment     = StringAlignment.Far;
                                fmt.LineAlignment = StringAlignment.Near;

                                // The X label is right-aligned in a band just above the zero line.
                                gs.Graphics.DrawString(xLabel, smallfont, ink,
                                    new RectangleF(0, zeroVertical - fontpad - fontsize, Dimensions.Width, fontsize + fontpad), fmt);
                            }

                            if (!string.IsNullOrEmpty(yLabel))
                            {
                                fmt.Alignment     = StringAlignment.Near;
                                fmt.LineAlignment = StringAlignment.Far;

                                // The Y label is left-aligned near the top edge.
                                gs.Graphics.DrawString(yLabel, smallfont, ink,
                                    new RectangleF(0, fontpad, Dimensions.Width - fontpad, fontsize), fmt);
                            }
                        }
                    }
                }

                // Draw the curve
                //
                Evaluator eval = (Evaluator)AttachedProperty;
                // For example, a width of 300 gives a resolution of 0.005, so roughly 200 steps
                // plus 3 extra samples, which carry the polyline a little past x = 1.
                double    resolution = 1.5 / (double) Dimensions.Width;   // One point per 1.5 pixels
                int       detail     = (int) (1 / resolution) + 3;  // Enough segments to flow the full length

                double sourceStart   = 0;                        // Scale on x = time in a temporal node, [0..1] otherwise
                // With sourceStart and valueStart both 0, x is simply position times Width.
                double sourceScale   = (double) Dimensions.Width / (1 - sourceStart);
                double valueStart    = 0;

                PointF[] line = new PointF[detail];
                {
                    double   position = Math.Floor(sourceStart / resolution) * resolution;
                    for (int t = 0; t < detail; ++t)
                    {
                        // Positions past 1 are evaluated at 1, so the final samples only extend
                        // the line flat to the edge.
                        double value = eval.Evaluate(Macro.bound(position, 0.0, 1.0));
                        // Bounding the value to the range keeps the curve inside the box
                        // vertically.
                        value = Macro.bound(value, range.Start, range.End);

                        double x = (position - valueStart) * sourceScale;
                        double y = (1.0 - (value - range.Start) / range.Length) * Dimensions.Height;

                        line[t] = new PointF((float)x, (float)y);

                        position += resolution;
                    }

                    // Clip to the cell
                    //
                    gs.PushClipRegion();
                    gs.Graphics.Clip = new Region(new RectangleF(0, 0, Dimensions.Width, Dimensions.Height));

                    using (Pen pline = new Pen(Color.FromArgb(128, 64, 64, 128), 1.5f))
                    {
                        gs.Graphics.DrawLines(pline, line);
                    }

                    // Finish up
                    //
                    gs.PopClipRegion();
                }
            }

            // Each dot is drawn at its snapshot position plus the pending offset. For example, T
            // 0.3 with an offset of 0.2 and a width of 400 puts the dot at x = 200.
            if (deferDrag)
            {
                using (Brush backgrounder = new SolidBrush(Color.FromArgb(100, 32, 32, 100)))
                {
                    Range range = verticalRange;
                    foreach (DragItem item in dragAnchors)
                    {
                        double x = (item.T + deferDragOffset) * Dimensions.Width;
                        double y = (1.0 - (item.Value - range.Start) / range.Length) * Dimensions.Height;
                        gs.Graphics.FillEllipse(backgrounder, (float)x - 5, (float)y - 5, 10, 10);
                    }
                }
            }
        }

        /// <summary>
        /// Counts points whose Selection is above zero.
        /// </summary>
        public int SelectionCount
        {
            get
            {
                int count = 0;
                foreach (PointEditor point in points)
                {
                    if (point.Selection > 0)
                        count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Finds a point by its normalized Left value within 1e-9, which is the Left value that
        /// UpdatePointPosition and Edit store. It returns the first match, or null.
        /// </summary>
        public PointEditor HittestPoints(double position)
        {
            foreach (PointEditor point in points)
            {
                double left = point.Box.ContentRectangle.Left.Value;
                if (Macro.IsWithinEpsilon(left, position, 1e-9))
                    return point;
            }
            return null;
        }

        public List<PointEditor> Points
        {
            get { return points; }
        }

        public bool LockFirstPoint
        {
            get { return lockFirstPoint; }
            set { lockFirstPoint = value; }
        }

        public string XLabel
        {
            get { return xLabel; }
            // Labels pass through the resource display string lookup before they are stored.
            set { xLabel = ResManager.GetDisplayString(typeof(EvaluatorEditor), value); }
        }

        public string YLabel
        {
            get { return yLabel; }
            set { yLabel = ResManager.GetDisplayString(typeof(EvaluatorEditor), value); }
        }

        public bool DrawBackground
        {
            get { return drawBackground; }
            set { drawBackground = value;}
        }

        public bool RootTemporalEditor
        {
            get { return rootTemporalEditor; }
            set { rootTemporalEditor = value; }
        }

        /// <summary>
        /// skip is compared by reference, so that one point keeps its selection.
        /// </summary>
        public void DeselectAll(object skip)
        {
            foreach (PointEditor point in points)
            {
                if (point != skip)
                    point.Selection = 0;
            }
        }

        public void SetTimeSelection(double start, double length)
        {
        }

        /// <summary>
        /// Starts an edit. It snapshots each selected point's position and value into dragAnchors,
        /// and unselected points take no part. Non-curve evaluators get T 0 and the editor's
        /// current value.
        /// </summary>
        private void BeginEdit(TemporalEdit edit)
        {
            Evaluator eval = (Evaluator)AttachedProperty;

            dragAnchors.Clear();

            // Turns on the preview dots drawn in EvaluatorEditor_PreDraw.
            if (edit == TemporalEdit.DeferDrag)
                deferDrag = true;

            for (int i = 0; i < points.Count; ++i)
            {
                PointEditor point = points[i];
                if (point.Selection == 0)
                    continue;

                if (eval is IEditableCurve)
                {
                    IEditableCurve curve = (IEditableCurve) eval;
                    int    pt = curve.IndexOfPoint(point.DataContext);
                    dragAnchors.Add(new DragItem(curve.PointPosition(pt), curve.PointValue(pt), point, point.DataContext));
                }
                else
                {
                    dragAnchors.Add(new DragItem(0, point.Value, point, point.DataContext));
                }
            }
        }

        /// <summary>
        /// Applies one edit to all anchors. When measureOnly is set, delta and ydelta are rewritten
        /// to what the anchors allow and nothing is changed. Otherwise the anchors are moved or
        /// removed. The changes counter grows by the anchor count for every edit kind.
        /// </summary>
        private void Edit(TemporalEdit edit, ref double delta, ref double ydelta, ref int changes, bool measureOnly)
        {
            if (dragAnchors.Count <= 0)
                return;

            Evaluator eval = (Evaluator)AttachedProperty;

            // If the eval is a curve, retrieve it
            //
            IEditableCurve curve = eval is IEditableCurve ? (IEditableCurve) eval : null;

            // For a positive or zero delta, anchors are processed from last to first. For a
            // negative delta, they go from first to last. Either way, when anchors are in position
            // order, the anchor farthest in the direction of travel comes first.
            int start = dragAnchors.Count - 1;
            int end   = -1;
            int step  = -1;
            if (delta < 0)
            {
                start = 0;
                end   = dragAnchors.Count;
                step  = 1;
            }

            // Deletions, neither value nor position is important in a delete;
            // just n point removals.
            //
            changes += dragAnchors.Count;
            switch (edit)
            {
                // Deletion needs an editable curve. The first point stays when the curve locks it
                // at the origin.
                case TemporalEdit.Delete:
                    if (curve == null) 
                        break;
                    for (int i = start; i != end; i += step)
                    {
                        DragItem item = dragAnchors[i];
                        int pt = curve.IndexOfPoint(item.Object);
                        if (!curve.LockFirstPointAtOrigin || (pt != 0))
						{
	                        curve.RemovePoint(pt);

	                        // UI cleanup
	                        //
	                        item.Editor.Parent.RemoveChildById(item.Editor.Id);
	                        // The editor is also taken out of the canvas and out of points, so no
	                        // stale editor remains. dragAnchors itself is left as it is.
	                        points.Remove(item.Editor);
						}
                    }
                    break;
                case TemporalEdit.Move:
                {
                    DragItem refresh = null;
                    for (int i = start; i != end; i += step)
                    {
                        DragItem item  = dragAnchors[i];
                        // ydelta is a fraction of the range. For example, with Value 0.4, ydelta
                        // 0.1 and a range from 0 to 1, value is 0.5. With Value 0.95 it is bounded
                        // to 1.0.
                        double value   = Macro.bound(item.Value + ydelta * verticalRange.Length, verticalRange.Start, verticalRange.End);
                        if (curve != null)
                        {
                            int    pt = curve.IndexOfPoint(item.Object);
                            bool locked = curve.LockFirstPointAtOrigin && (pt == 0);
                            // A locked first point gets position 0. Other points get the position
                            // MovePoint settles on, which lies between 0 and 1.
                            double adjusted = locked ? 0.0 : curve.MovePoint(item.Object, item.T + delta, measureOnly, 0, 1);

                            if (measureOnly)
                            {
                                // Each anchor can only shrink the shared ydelta. For example, with
                                // anchors at 0.9 and 0.5 and ydelta 0.3, the 0.9 anchor reduces it
                                // to 0.1, so both points move by 0.1 and the group keeps its
                                // shape.
                                ydelta = (value - item.Value) / verticalRange.Length;

                                // All bets are off for vertical lines...
                                //
                                if (!locked)
                                    delta = adjusted - item.T;
                            }
                            else
                            {
                                item.Editor.Value = value;
                                item.Editor.Box.ContentRectangle.Top  = new LayoutValue(MapValueToNormalizedPosition(value),  LayoutValue.UnitType.Parent, -PointEmSize/2, LayoutValue.UnitType.Em);
                                // Left becomes the position MovePoint returned, so the editor sits
                                // where the curve actually placed the point.
                                item.Editor.Box.ContentRectangle.Left = new LayoutValue(adjusted, LayoutValue.UnitType.Parent, -PointEmSize/2, LayoutValue.UnitType.Em);

                                refresh = item;
                            }
                        }
                        else if (!measureOnly)
                        {
                            // Without a curve, only the value changes, and the point keeps its
                            // horizontal position.
                            item.Editor.Value = value;
                            item.Editor.Box.ContentRectangle.Top  = new LayoutValue(MapValueToNormalizedPosition(value),  LayoutValue.UnitType.Parent, -PointEmSize/2, LayoutValue.UnitType.Em);

                            refresh = item;
                        }
                    }
                    if (refresh != null)
                    {
                        // A single layout request is made on the last changed editor, after all
                        // editors have been updated.
                        refresh.Editor.ApplyLayoutChange();
                    }

                    break;
                }

                // Clamp general value operations so that the start and end points never move
                // in the X direction.
                //
                case TemporalEdit.DeferDrag:
                    // For example, if the first T is 0.2 and the last T is 0.7, a delta of -0.5
                    // becomes about -0.2 and a delta of 0.5 becomes 0.3. A vertically constrained
                    // first anchor is skipped, and the second anchor bounds the leftward motion
                    // instead.
                    if (measureOnly)
                    {
                        if (dragAnchors.Count > 0)
                        {
                            if (!dragAnchors[0].Editor.VerticallyConstrained)
                                delta = Math.Max(delta, -(dragAnchors[0].T - 1e-8));
                            else if (dragAnchors.Count > 1)
                                delta = Math.Max(delta, -(dragAnchors[1].T - 1e-8));

                            if (dragAnchors.Count > 0)
                                delta = Math.Min(delta, 1 - dragAnchors[dragAnchors.Count-1].T);
                        }
                    }
                    else
                    {
                        // A non-measure pass only records the offset for the preview. The curve
                        // itself changes in DeferDragCommit.
                        deferDragOffset = delta;
                        Invalidate();
                    }
                    break;
                // These edit kinds change nothing here, though their anchors are still counted in
                // changes.
                case TemporalEdit.Squeeze:
                case TemporalEdit.TrimStart:
                case TemporalEdit.TrimLength:
                    break;
            }
        }

        /// <summary>
        /// Applies the previewed offset to each anchor by moving or copying its curve point. It
        /// then rebuilds all point editors and reselects those now at the new positions.
        /// </summary>
        private void DeferDragCommit(bool copy)
        {
            // If the user canceled, don't do anything.
            //
            // otherwise it is either a move or a copy, as determined by the
            // argument copy.  Collect the values, remove them,
            // offset them, reinsert them.  At the end of the operation,
            // select the points that we moved.
            //
            Evaluator eval = (Evaluator)AttachedProperty;

            // If the eval is a curve, retrieve it
            //
            IEditableCurve curve = eval is IEditableCurve ? (IEditableCurve) eval : null;
            if (curve != null && dragAnchors.Count > 0)
            {
                List<double> positions = new List<double>();

                // Don't change points before the first.
                //
                for (int i = 0; i < dragAnchors.Count; ++i)
                {
                    // Walked from the far end toward the drag direction, as in Edit.
                    DragItem item = dragAnchors[deferDragOffset > 0 ? dragAnchors.Count - 1 - i : i];
                    int    pt = curve.IndexOfPoint(item.Object);
                    bool locked = curve.LockFirstPointAtOrigin && (pt == 0);

                    // Copying also applies to a locked first point, while a move leaves it where
                    // it is.
                    if (copy)
                    {
                        double adjusted = curve.CopyPoint(item.Object, item.T + deferDragOffset, 0, 1);
                        positions.Add(adjusted);
                    }
                    else if (!locked)
                    {
                        double adjusted = curve.MovePoint(item.Object, item.T + deferDragOffset, false, 0, 1);
                        positions.Add(adjusted);
                    }
                }

                // The rebuild replaces every PointEditor, so the references in dragAnchors no
                // longer match the displayed editors.
                OnDataContextChange(false);

                // Select points - the reload will have cleared the selection state
                //
                foreach (PointEditor editor in points)
                {
                    // A point whose position exactly equals any returned position is selected,
                    // including a point that was already there.
                    int pt = curve.IndexOfPoint(editor.DataContext);
                    // New editors are reselected by exact equality of position with the values
                    // MovePoint or CopyPoint returned. Each editor is looked up by its own
                    // curve point.
                    if (pt >= 0 && positions.Contains(curve.PointPosition(pt)))
                    {
                        editor.Selection = 1;
                    }
                }

                ApplyLayoutChange();

                NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.ValueChanged));
            }
        }

        /// <summary>
        /// Finishes an edit. Deferred drags and copies are committed unless canceled, and their
        /// preview state is reset.
        /// </summary>
        private void EndEdit(TemporalEdit edit, bool cancel, ref int changes)
        {
            if (edit == TemporalEdit.DeferCopy || edit == TemporalEdit.DeferDrag)
            {
                if (!cancel)
                    DeferDragCommit(edit == TemporalEdit.DeferCopy);
                deferDrag = false;
                deferDragOffset = 0;
                Invalidate();
                return;
            }

            // Cancel replays Edit with zero deltas. For Move, this puts each anchor back at its
            // snapshot position and value.
            if (cancel)
            {
                int oldchanges = changes;
                double dx = 0, dy = 0;
                Edit(edit, ref dx, ref dy, ref changes, false);
                // Edit adds the anchor count to changes, so any replay that had anchors triggers a
                // redraw.
                if (oldchanges != changes)
                    Invalidate();
            }
        }

        /// <summary>
        /// Dispatches one stage of an edit. Begin snapshots the selection. Measure only limits
        /// delta and ydelta. Inner applies them. End and EndCancel finish. OneShot snapshots and
        /// applies in one call, without an end step. anchorT is not used.
        /// </summary>
        public void EditOperation(TemporalEdit edit, EditStage editStage, double anchorT, ref double delta, ref double ydelta)
        {
            Evaluator eval = (Evaluator)AttachedProperty;
            // Without an evaluator, every stage does nothing.
            if (eval == null)
                return;

            int      changes = 0;

            if (editStage == EditStage.Begin || editStage == EditStage.OneShot)
                BeginEdit(edit);

            if (editStage == EditStage.OneShot || editStage == EditStage.Inner || editStage == EditStage.Measure)
                Edit(edit, ref delta, ref ydelta, ref changes, editStage == EditStage.Measure);

            if (editStage == EditStage.End || editStage == EditStage.EndCancel)
                EndEdit(edit, editStage == EditStage.EndCancel, ref changes);

            // A measure pass changes nothing, so it never triggers a redraw.
            if (changes > 0 && editStage != EditStage.Measure)
                Invalidate();
        }

        private void EvaluatorEditor_HostChanged()
        {
            // Once the editor loses its host, the popup editor is dismissed.
            if (Host == null)
                Factory.DismissPopupEditor(this);
        }

        /// <summary>
        /// Uses the position from the last successful Hittest. Subscribers are told first, and then
        /// an editable curve gets a new point and a new editor.
        /// </summary>
        private void EvaluatorEditor_DoubleClick(Node hit, Widget.MouseState ms)
        {
            Evaluator eval = (Evaluator)AttachedProperty;
            if (eval != null)
            {
                if (DoubleClicked != null)
                {
                    DoubleClicked(hitPosition);
                }

                if (eval is IEditableCurve)
                {
                    IEditableCurve curve = (IEditableCurve) eval;
                    int pt = curve.AddPointAt(hitPosition);
                    // The new editor is not vertically constrained and is appended at the end of
                    // points.
                    AddPointEditor(hitPosition, curve.PointValue(pt), false, curve.PointObject(pt), curve.ValueBinding, curve.LeftControlBinding, curve.RightControlBinding, curve.LockedTangentBinding);
                    NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.ValueChanged));
                }

                Skin.ApplyLayoutChange();
            }
        }

        /// <summary>
        /// The x and y arguments are ignored. The insert marker follows hitPosition and hitValue,
        /// which only change when Hittest succeeds.
        /// </summary>
        private void EvaluatorEditor_MouseMove(Node hit, float x, float y)
        {
            CanvasNode insert = (CanvasNode) Skin.FindChildById("insert");
            if (insert != null)
            {
                insert.Box.ContentRectangle.Top.Value  = MapValueToNormalizedPosition(hitValue);
                insert.Box.ContentRectangle.Left.Value = hitPosition;

                insert.ApplyLayoutChange();
            }
        }

        private void EvaluatorEditor_MouseLeave()
        {
            ToggleActivationTags("insert", false);
        }

        private void EvaluatorEditor_MouseEnter(Node hit)
        {
            CanvasNode insert = (CanvasNode) Skin.FindChildById("insert");
            if (insert != null)
            {
                // Shows the insert marker, then positions it right away from the last hit.
                ToggleActivationTags("insert", true, 0.1);

                EvaluatorEditor_MouseMove(hit, 0, 0);
            }
        }

        /// <summary>
        /// Hits only an editable curve, and only within about 4 pixels of it vertically. For
        /// example, with a client height of 200 and a range length of 2, the tolerance is 4/200*2 =
        /// 0.04 value units.
        /// </summary>
        private bool EvaluatorEditor_Hittest(float x, float y)
        {
            const double HitPercentMultiple = 4;

            Evaluator eval = (Evaluator)AttachedProperty;
            if (eval != null)
            {
                CanvasNode client = (CanvasNode) Skin.FindChildById("client");
                if (eval is IEditableCurve)
                {
                    double localx = x / client.Dimensions.Width;
                    double localy = y / client.Dimensions.Height;
                    // Only points inside the client area are tested, with each side normalized to
                    // the range 0 to 1 and excluding 1.
                    if (localx >= 0 && localx < 1.0 && localy >= 0 && localy < 1.0)
                    {
                        double value = eval.Evaluate(localx);
                        localy = MapNormalizedPositionToValue(localy);
                        double tolerance = HitPercentMultiple / client.Dimensions.Height * verticalRange.Length;

                        if (Macro.IsWithinEpsilon(localy, value, tolerance))
                        {
                            hitPosition = localx;
                            hitValue    = value;
                            return true;
                        }
                    }
                }
            }

            return false;
        }
 
        /// <summary>
        /// For example, with Start -1 and Length 2, value 0 maps to 0.5 and value 1 maps to 0. The
        /// result runs from 0 at the top to 1 at the bottom.
        /// </summary>
        private double MapValueToNormalizedPosition(double value)
        {
            return 1.0 - (value - verticalRange.Start) / verticalRange.Length;
        }

        /// <summary>
        /// The inverse of MapValueToNormalizedPosition. With the same range, 0.5 maps back to -1 -
        /// (-0.5)*2 = 0.
        /// </summary>
        private double MapNormalizedPositionToValue(double pos)
        {
            return verticalRange.Start - (pos - 1.0) * verticalRange.Length;
        }

        /// <summary>
        /// Returns the first unused id of the form "point_0", "point_1" and so on, using invariant
        /// digits so ids do not depend on culture.
        /// </summary>
        private string GetUniquePointEditorId(CanvasNode canvas)
        {
            int i = 0;
            while (true)
            {
                string candidate = "point_" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (canvas.FindChildById(candidate) == null)
                    return candidate;
                ++i;
            }
        }

        private void UpdatePointPosition(PointEditor editor, double x, double value)
        {
            double normalizedValue = MapValueToNormalizedPosition(value);
            // Starting from a fresh rectangle drops any earlier layout values before the four
            // sides are set.
            editor.Box.ContentRectangle = new LayoutRectangle();
            // Top and Left are fractions of the parent, minus half the point size in em, so the
            // box is centered on the mapped position.
            editor.Box.ContentRectangle.Top    = new LayoutValue(normalizedValue, LayoutValue.UnitType.Parent, -PointEmSize/2, LayoutValue.UnitType.Em);
            editor.Box.ContentRectangle.Left   = new LayoutValue(x, LayoutValue.UnitType.Parent, -PointEmSize/2, LayoutValue.UnitType.Em);
            editor.Box.ContentRectangle.Width  = new LayoutValue(PointEmSize, LayoutValue.UnitType.Em);
            editor.Box.ContentRectangle.Height = new LayoutValue(PointEmSize, LayoutValue.UnitType.Em);
        }

        /// <summary>
        /// Creates a point editor, adds it to the client canvas, and positions it. The two-handle
        /// skin is used only when a tangent binding exists. The tangent bindings are set before
        /// Binding and DataContext.
        /// </summary>
        private PointEditor AddPointEditor(double position, double value, bool verticallyConstrained, object datacontext, string databinding, string leftBinding, string rightBinding, string lockedTangentBinding)
        {
            CanvasNode canvas = (CanvasNode) Skin.FindChildById("client");
            string id = GetUniquePointEditorId(canvas);

            // An empty skin makes the PointEditor fall back to its default point skin.
            string skin = (string.IsNullOrEmpty(leftBinding) && string.IsNullOrEmpty(rightBinding)) ? string.Empty : "#hermitepoint.xml";
            PointEditor editor = new PointEditor(StyleSheet, skin) ;
            editor.Id                     = id;
            editor.Visible                = true;
            editor.Clicked               += pointEditor_Clicked;
            editor.Pressed               += pointEditor_Pressed;
            editor.Changed               += pointEditor_Changed;
            editor.VerticallyConstrained  = verticallyConstrained;
            canvas.Add(editor);

            UpdatePointPosition(editor, position, value);

            points.Add(editor);
            editor.LeftControlBinding = leftBinding;
            editor.RightControlBinding = rightBinding;
            editor.LockTangentBinding = lockedTangentBinding;

            editor.Binding     = databinding;
            editor.DataContext = datacontext;

            return editor;
        }

        /// <summary>
        /// Builds the popup for a point or for the end of a right drag. Any other context returns
        /// null.
        /// </summary>
        public override System.Windows.Forms.ContextMenu CreateContextMenu(object context)
        {
            MenuContext ctx = (MenuContext) context;
            switch (ctx.Context)
            {
                case MenuContext.ContextType.PointClick:
                {
                    ContextMenu menu = new ContextMenu();
                    menu.MenuItems.Add(Resources.Menus.Delete);

                    PointEditor editor   = (PointEditor) ctx.Focus;
                    object      property = DataBinding.GetPropertyParent(editor.DataContext, editor.Binding);
                    // Segment values get a radio list of their types, with the current type
                    // checked. Other properties get a Properties item instead.
                    if (property is ControlValue)
                    {
                        menu.MenuItems.Add("-");
                        ControlValue.SegmentType type = ((ControlValue)property).Type;
                        Dictionary<object, string> modelist = StyleSheet.CreateEnumDisplayNameDictionary(type);
                        foreach (KeyValuePair<object, string> idpair in modelist)
                        {
                            MenuItem menuMode = menu.MenuItems.Add(idpair.Value);
                            if ((ControlValue.SegmentType)idpair.Key == type)
                            {
                                menuMode.RadioCheck = true;
                                menuMode.Checked    = true;
                            }
                        }

                        ctx.EnumDictionary = modelist;
                    }
                    else
                    {
                        menu.MenuItems.Add(Resources.Menus.PropertiesDlg);
                    }

                    return menu;
                }
                case MenuContext.ContextType.DeferDragOption:
                {
                    ContextMenu menu = new ContextMenu();
                    menu.MenuItems.Add(Resources.Menus.Move);
                    menu.MenuItems.Add(Resources.Menus.Copy);
                    menu.MenuItems.Add("-");
                    menu.MenuItems.Add(Resources.Menus.Cancel);
                    return menu;
                }
            }

            return null;
        }

        /// <summary>
        /// A dismissed deferred drag menu with no choice made cancels the drag, so the preview does
        /// not remain.
        /// </summary>
        public override void OnContextMenuDismiss(object context)
        {
            MenuContext ctx = (MenuContext)context;
            if (ctx.Focus == null)
            {
                EvaluatorEditor_EndDeferDrag(TemporalEdit.DeferDrag, true);
            }
        }

        /// <summary>
        /// Menu items are matched by their display text, so the resource strings decide which
        /// action runs.
        /// </summary>
        public override void OnContextMenuSelect(System.Windows.Forms.MenuItem item, object context)
        {
            MenuContext ctx = (MenuContext)context;
            if (ctx.Focus == null)
            {
                // Cancel, or an item with empty text, ends the drag without changes. Copy commits
                // a copy, and any other item commits a move.
                bool cancel = string.IsNullOrEmpty(item.Text) || (item.Text == Resources.Menus.Cancel);
                EvaluatorEditor_EndDeferDrag(item.Text == Resources.Menus.Copy ? TemporalEdit.DeferCopy : TemporalEdit.DeferDrag, cancel);
                return;
            }

            PointEditor editor   = (PointEditor) ctx.Focus;
            object      property = DataBinding.GetPropertyParent(editor.DataContext, editor.Binding);

            if (item.Text == Resources.Menus.Delete)
            {
                // The clicked point is added to the current selection, so the delete removes it
                // along with every other selected point.
                editor.Selection = 1;
                TemporalEditorHelpers.Edit(this, null, TemporalEdit.Delete, EditStage.OneShot, 0, 0, 0);
                NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.ValueChanged));
            }
            else if (item.Text == Resources.Menus.PropertiesDlg)
            {
                string title = ResManager.GetDisplayString(typeof(EvaluatorEditor), "_Properties");
                // pointEditor_Changed is passed as the change callback for the modal editor.
                Factory.PopupModalEditor(title, property, string.Empty, this, editor, new PointF(0, 0), false, pointEditor_Changed /* value changes don't appear in evaluators */, null);
            }
            else if (ctx.EnumDictionary != null)
            {
                foreach (KeyValuePair<object, string> idpair in ctx.EnumDictionary)
                {
                    if (idpair.Value == item.Text)
                    {
                        ControlValue ctlval = (ControlValue) property;
                        ctlval.Type = (ControlValue.SegmentType)idpair.Key;

                        // The chosen type is also applied to every other selected point, and each
                        // one is refreshed.
                        foreach (PointEditor pt in points)
                        {
                            if (pt.Selection != 0 && pt != editor)
                            {
                                ((ControlValue)DataBinding.GetPropertyParent(pt.DataContext, pt.Binding)).Type = (ControlValue.SegmentType)idpair.Key;
                                pt.ExternalUpdate(string.Empty);
                            }
                        }

                        editor.ExternalUpdate(string.Empty);
                        Invalidate();
                        NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.ValueChanged));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A right click opens the point menu at the editor's top-right corner, converted into this
        /// widget's coordinates. A left click reports the point's normalized position.
        /// </summary>
        private void pointEditor_Clicked(PointEditor editor, bool right)
        {
            if (right)
            {
                // Generate a right click context menu
                //
                PointEditor focus = editor;
                MenuContext menu = new MenuContext(MenuContext.ContextType.PointClick, focus);

                WidgetHost.PopContextMenu(this, editor.Convert(new PointF(editor.Dimensions.Width, 0), Node.LocalDimension.Content, this), menu);
                return;
            }

            // left click notification - used in temporal clips
            //
            if (Clicked != null)
                Clicked(editor.Box.ContentRectangle.Left.Value);
        }

        /// <summary>
        /// When there are Pressed subscribers, they get the position and the point is not
        /// preselected. Otherwise an unlocked point is selected, so the drag that follows includes
        /// it in BeginEdit.
        /// </summary>
        private void pointEditor_Pressed(PointEditor editor, bool right)
        {
            if (Pressed != null)
            {
                Pressed(editor.Box.ContentRectangle.Left.Value);
                return;
            }

            if (!editor.LockValue)
                editor.Selection = 1;         // Preselect to deal with the first drag
        }

        /// <summary>
        /// Child edits redraw this editor first and then pass the same change details upward.
        /// </summary>
        private void pointEditor_Changed(Editor editor, ChangeDetails change)
        {
            Update(true);
            NotifyChange(change);
        }

        /// <summary>
        /// Removes every point editor from the canvas by id and empties the list.
        /// </summary>
        private void RemoveExistingPointEditors()
        {
            CanvasNode canvas = (CanvasNode) Skin.FindChildById("client");

            foreach (PointEditor point in points)
            {
                canvas.RemoveChildById(point.Id);
            }
            points.Clear();
        }

        /// <summary>
        /// aspect is the width divided by the height, and scale is the range length, which sets the
        /// slope limits. Tangent visibility is decided by the curve, and only editable curves can
        /// hide a tangent.
        /// </summary>
        internal void QueryContext(PointEditor editor, out double aspect, out double scale, out bool hideLeft, out bool hideRight, out bool showAdjustment)
        {
            aspect = Dimensions.Width / Dimensions.Height;
            scale  = Math.Abs(verticalRange.Length);

            hideLeft = false;
            hideRight = false;
            showAdjustment = false;

            Evaluator eval = (Evaluator)AttachedProperty;
            if (eval != null && eval is IEditableCurve)
            {
                IEditableCurve curve = (IEditableCurve) eval;
                bool left, right;
                curve.QueryShowTangents(curve.IndexOfPoint(editor.DataContext), out left, out right, out showAdjustment);
                hideLeft  = !left;
                hideRight = !right;
            }

            return;
        }

        public Range VerticalRange
        {
            get
            {
                return verticalRange;
            }

            set
            {
                // Changes within 1e-9 are ignored. A real change stores a new Range and moves each
                // point vertically to its current value, leaving its horizontal position as it is.
                if (!verticalRange.Equals(value, 1e-9))
                {
                    verticalRange = new Range(value.Start, value.Length);

                    // Update points
                    //
                    foreach (PointEditor point in points)
                    {
                        double normal = MapValueToNormalizedPosition(point.Value);
                        point.Box.ContentRectangle.Top = new LayoutValue(normal, LayoutValue.UnitType.Parent, -PointEmSize/2, LayoutValue.UnitType.Em);
                    }
                }
            }
        }

        /// <summary>
        /// Updates point positions in place when the evaluator is unchanged, has the same number of
        /// points, and still knows every editor's data object. Otherwise it rebuilds all editors.
        /// It always returns true.
        /// </summary>
        public override bool ExternalUpdate(string binding)
        {
            Evaluator eval = (Evaluator)AttachedProperty;
            bool resolved = false;

            if (eval != null && eval == evalPrevious)
            {
                if (eval is IEditableCurve)
                {
                    IEditableCurve curve = (IEditableCurve) eval;
                    if (curve.PointCount == points.Count)
                    {
                        int matched = 0;
                        foreach (PointEditor editor in points)
                        {
                            int pt = curve.IndexOfPoint(editor.DataContext);
                            // Stops at the first editor whose object the curve no longer contains.
                            // That leaves matched short and forces a rebuild.
                            if (pt < 0)
                                break;

                            UpdatePointPosition(editor, curve.PointPosition(pt), curve.PointValue(pt));
                            ++matched;
                        }

                        if (points.Count == matched)
                        {
                            // Changed vertical ranges will take effect here...
                            //
                            resolved = true;
                        }
                    }
                }
            }

            if (!resolved)
            {
                OnDataContextChange(false);
                resolved = true;
            }

            return resolved;
        }

        /// <summary>
        /// Rebuilds the point editors from the current evaluator and remembers it. A null evaluator
        /// leaves the existing editors in place.
        /// </summary>
        public override void OnDataContextChange(bool typechange)
        {
            Evaluator eval = (Evaluator)AttachedProperty;
            if (eval != null)
            {
                RemoveExistingPointEditors();

                if (eval is IEditableCurve)
                {
                    IEditableCurve curve = (IEditableCurve) eval;
                    int pts = curve.PointCount;
                    for (int i = 0; i < pts; ++i)
                    {
                        // Points with a NaN value get no editor. The editor count then falls below
                        // PointCount, so each later ExternalUpdate rebuilds.
                        if (Macro.IsNaN(curve.PointValue(i)))
                            continue;

                        // A first point locked at the origin can only move vertically.
                        bool locked = curve.LockFirstPointAtOrigin && (i == 0);
                        // Create a point evaluator for each point in the curve
                        //
                        PointEditor editor = AddPointEditor(curve.PointPosition(i), curve.PointValue(i), locked,
                            curve.PointObject(i),
                            curve.ValueBinding, curve.LeftControlBinding, curve.RightControlBinding, curve.LockedTangentBinding);

                        if (LockFirstPoint && i == 0)   // tracking decreases
                            editor.LockValue = true;
                    }
                }
                else if (eval is ConstantEvaluator)
                {
                    ConstantEvaluator fixedEval = (ConstantEvaluator) eval;
                    // A constant gets one constrained point at x = 0, bound to its "Value"
                    // property.
                    AddPointEditor(0, fixedEval.Value, true, eval, "Value", string.Empty, string.Empty, string.Empty);
                }
                else if (eval is LinearRamp)
                {
                    LinearRamp ramper = (LinearRamp) eval;
                    // A ramp gets one constrained point at x = 1, bound to "Target".
                    AddPointEditor(1, ramper.Target, true, eval, "Target", string.Empty, string.Empty, string.Empty);
                }
                else if (eval is Ramp)
                {
                    Ramp ramper = (Ramp) eval;
                    AddPointEditor(1, ramper.Target, true, eval, "Target", string.Empty, string.Empty, string.Empty);
                }
                else if (eval is SegmentEvaluator)
                {
                    // A segment gets a constrained point at each end, bound to "Start" and
                    // "Target".
                    SegmentEvaluator seg = (SegmentEvaluator) eval;
                    AddPointEditor(0, seg.Start,  true, seg, "Start",  string.Empty, string.Empty, string.Empty);
                    AddPointEditor(1, seg.Target, true, seg, "Target", string.Empty, string.Empty, string.Empty);
                }

                evalPrevious = eval;
            }
        }

        /// <summary>
        /// When a deferred drag ends without being canceled, a Move/Copy/Cancel menu opens at the
        /// mouse. The choice arrives in OnContextMenuSelect, or in OnContextMenuDismiss if the menu
        /// is closed without one.
        /// </summary>
        private void EvaluatorEditor_EndDeferDrag(bool cancel)
        {
            // Close out point dragging
            //
            if (deferDrag && !cancel)
            {
                MenuContext menu = new MenuContext(MenuContext.ContextType.DeferDragOption, null);
                PointF pt = Convert(WidgetHost.MouseClientPosition, Node.LocalDimension.Client);
                WidgetHost.PopContextMenu(this, pt, menu);
            }
        }

        /// <summary>
        /// Sends End or EndCancel with zero deltas, so EndEdit commits or discards the deferred
        /// operation.
        /// </summary>
        private void EvaluatorEditor_EndDeferDrag(TemporalEdit operation, bool cancel)
        {
            TemporalEditorHelpers.Edit(this, null, operation, cancel ? EditStage.EndCancel : EditStage.End, 0, 0, 0);
            // ...uses the EditOperation to make this happen within the class.
        }

        /// <summary>
        /// Ends a drag. Deferred drags go to the menu. Moves are ended or canceled, and then either
        /// DragEnded subscribers get the point's position or the point is deselected.
        /// </summary>
        private void EvaluatorEditor_EndDrag(bool cancel)
        {
            if (dragItem != null)
            {
                if (deferDrag)
                {
                    EvaluatorEditor_EndDeferDrag(cancel);
                }
                else
                {
                    TemporalEditorHelpers.Edit(this, null, TemporalEdit.Move, cancel ? EditStage.EndCancel : EditStage.End, 0, 0, 0);

                    if (DragEnded != null)
                        DragEnded(dragItem.Box.ContentRectangle.Left.Value);
                    else
                        dragItem.Selection = 0;

                    NotifyChange(new ChangeDetails(cancel ? ChangeDetails.CategoryEnum.DragCanceled : ChangeDetails.CategoryEnum.DragChanged));
                }

                dragItem = null;
                deferDrag = false;
            }
        }

        /// <summary>
        /// Converts the pixel delta into normalized units. For example, a width of 400 and a delta
        /// X of 40 give 0.1, and a height of 200 and a delta Y of -20 give +0.1, because up is
        /// positive. A measure pass then limits both values before the inner pass applies them.
        /// </summary>
        private void EvaluatorEditor_Drag(System.Drawing.Point ptDelta, Widget.MouseState ms)
        {
            if (dragItem != null)
            {
                // Compute the time and value of change
                //
                double localx = constrainX ? 0 : ptDelta.X / (double) Dimensions.Width;
                double localy = constrainY ? 0 : (-ptDelta.Y / (double) Dimensions.Height);
                // Keeps the raw vertical delta in case the measured value is replaced.
                double ycpy   = localy;

                // First, use a measure pass to determine what effect the move
				// will have on all points.
				//
                TemporalEditorHelpers.Edit(this, null, deferDrag ? TemporalEdit.DeferDrag : TemporalEdit.Move, EditStage.Measure, 0, ref localx, ref localy);

                if (allowVerticalDeformations)
                {
                    localy = ycpy;
                }

                // Now perform the edit using the computed scaling factors.
				//
                TemporalEditorHelpers.Edit(this, null, deferDrag ? TemporalEdit.DeferDrag : TemporalEdit.Move, EditStage.Inner, 0, ref localx, ref localy);

                // Update(false) redraws after the inner pass. A deferred drag sends no change
                // notification, because no data has changed yet.
                Update(false);

                if (!deferDrag)
                    NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Direct));
            }
        }

        /// <summary>
        /// Starts a drag on a point. A right drag on an editable curve starts a deferred,
        /// horizontal-only preview. A left drag starts a live move whose axes can be restricted
        /// with Alt or Control. Locked points and hits that are not points are ignored.
        /// </summary>
        private void EvaluatorEditor_BeginDrag(Node hit, bool rightDrag)
        {
            if (hit is PointEditor)
            {
                PointEditor drag = (PointEditor) hit;
                if (drag.LockValue)
                    return;

                double localx = drag.Box.ContentRectangle.Left.Value;
                // A right drag on a non-curve evaluator does nothing, so dragItem stays null.
                if (rightDrag)
                {
                    Evaluator eval = (Evaluator)AttachedProperty;
                    if (eval is IEditableCurve)
                    {
                        TemporalEditorHelpers.Edit(this, null, TemporalEdit.DeferDrag, EditStage.Begin, localx, 0, 0);
                        dragItem  = drag;
                        constrainY = true;
                        constrainX = false;
                    }
                }
                else
                {
                    // Begin snapshots the selected points. The pressed point was usually
                    // preselected in pointEditor_Pressed.
                    TemporalEditorHelpers.Edit(this, null, TemporalEdit.Move, EditStage.Begin, localx, 0, 0);
                    dragItem   = drag;
                    constrainY = (WidgetHost.ModifierKeys & Keys.Alt) != 0;
                    constrainX = (WidgetHost.ModifierKeys & Keys.Control) != 0;

                    NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.DragBegan));
                }
            }
        }
    }
}
