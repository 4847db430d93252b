using System;
using System.Text;
using System.Drawing;

using CG = Sony.RaldaVo.TextGen.CoreGraphics;
using Cn = Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CU = Sony.RaldaVo.TextGen.CoreUI;

using Sony.RaldaVo.TextGen;
namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public partial class EvaluatorEditor
    {
        /// <summary>
        /// A point editor class, which follows a CoreUI.Slider model and allows you to synchronize it, kind of like a vector.
        /// </summary>
        public class PointEditor : CU.Editor
        {
            private const double DisplayScale = 25;                 //A display scale to make the handles look good since doing a real aspect computation becomes difficult between the tangent (a vector with a relative position) and the control handle (which is related to a real vector)
            private const double MaxSlopeMultiple = 2.5;            //The maximum multiple at which we should force display even if the slope magnitude permits us to (i.e. makes the display look funny!)
            private const double MinimumFromVertical = 2.5;         //The minimum distance the tangent should be from the vertical otherwise our math will have a divide by 0 exception


            private string leftBinding = string.Empty;              //The xl value binding for the tangent binding value, which is a floating point value associated with the tangent computation
            private string rightBinding = string.Empty;             //The xr value binding for the tangent binding value, which is a floating point value associated with the tangent computation
            private string lockTangentBinding = string.Empty;       //When a point is edited by a user, xr and xl must be locked to each other, for editing purposes
            private bool verticallyConstrained = false;             //When a constraint is applied to the point, only horizontal movement is allowed, vertical is restricted

            private CG.NodeLibrary.CanvasNode dragItem = null;      //When we're dragging an item, such as the handle, this is a ref to the item
            private PointF dragCenter;                              //When we begin a drag, it's based on screen co-ordinates, we need to convert those co-ordinates into local ones
            private int selection = 0;                              //Selection state of the item
            private bool lockValue;                                 //When set, the user can not edit the value, but whatever algorithm is moving the value around externally is allowed

            /// <summary>
            /// Constructor for a PointEditor object that is parented in an EvaluatorEditor.  A point editor supports editing for one (1) point in the
            /// owning evaluator.
            /// </summary>
            /// <param name="stylesheet">The stylesheet used to construct artwork for the editor</param>
            /// <param name="skin">The skin for the editor, which can be a file path or a url, or nothing</param>
            public PointEditor(CU.StyleSheet stylesheet, string skin) : base(stylesheet, string.IsNullOrEmpty(skin) ? "#tcbpoint.xml" : skin)
            {
                //Hook-into some events to make the editors look pretty
                MouseEnter += new CU.Widget.MouseEnterHandler(PointEditor_MouseEnter);
                MouseLeave += new CU.Widget.MouseLeaveHandler(PointEditor_MouseLeave);
                MouseDown += new CU.Widget.MouseDownHandler(PointEditor_MouseDown);
                Click += new CU.Widget.ClickHandler(PointEditor_Click);
                BeginDrag += new CU.Widget.BeginDragHandler(PointEditor_BeginDrag);
                Drag += new CU.Widget.DragHandler(PointEditor_Drag);
                EndDrag += new CU.Widget.EndDragHandler(PointEditor_EndDrag);

                DynamicLayout += new CG.NodeLibrary.CanvasNode.DynamicLayoutHandler(PointEditor_DynamicLayout);

                //We need to render our control handle lines when we draw
                CG.NodeLibrary.CanvasNode container = (CG.NodeLibrary.CanvasNode)Skin.FindChildById("controlcontainer");
                if (container != null)
                    container.PreDraw += new CG.Node.DrawHandler(container_PreDraw);
            }

            void QueryContext(out double aspect, out double scale, out bool hideLeft, out bool hideRight, out bool showAdjustment)
            {
                EvaluatorEditor ev = (EvaluatorEditor)GetParentOfType(typeof(EvaluatorEditor));
                if (ev != null)
                {
                    ev.QueryContext(this, out aspect, out scale, out hideLeft, out hideRight, out showAdjustment);
                }
                else
                {
                    aspect = 1;
                    scale = 1;
                    hideLeft = false;
                    hideRight = false;
                    showAdjustment = false;
                }
            }

            // ---
            void PointEditor_EndDrag(bool cancel)
            {
                dragItem = null;
                NotifyChange(new CU.Editor.ChangeDetails(cancel ? CU.Editor.ChangeDetails.CategoryEnum.CancelMark : CU.Editor.ChangeDetails.CategoryEnum.KeyModification));
            }

            // ---
            bool LockedTangents
            {
                get 
                { 
                    // Tangents count as locked when there is no lock binding. The same emptiness
                    // test appears twice.
                    return string.IsNullOrEmpty(lockTangentBinding) || string.IsNullOrEmpty(lockTangentBinding) ? true : (bool)CorePrimitives.DataBinding.GetProperty(DataContext, lockTangentBinding); 
                }
                set 
                { 
                    if (!string.IsNullOrEmpty(lockTangentBinding))
                    CorePrimitives.DataBinding.SetProperty(DataContext, lockTangentBinding, value); 
                }
            }
            public bool LockValue
            {
                get { return lockValue; }
                set 
                { 
                    lockValue = value;
                    ToggleActivationTags("locked", value);
                }
            }

            // ---
            void PointEditor_Drag(Point ptDelta, CU.Widget.MouseState ms)
            {
                if (dragItem != null)
                {
                    double aspect, scale;
                    bool hideLeft, hideRight, showAdjustment;
                    QueryContext(out aspect, out scale, out hideLeft, out hideRight, out showAdjustment);

                    CG.PointD pd = CG.PointD.FromXY(dragCenter.X + ptDelta.X, dragCenter.Y + ptDelta.Y);
                    // Drags that stay within 2.5 units of the handle's start point are ignored.
                    if (pd.Magnitude < MinimumFromVertical)
                        return;

                    bool left = dragItem.Id == "leftcontrol";

                    bool locked = LockedTangents;

                    if (left)
                    {
                        // The left handle is kept left of the point and the right handle right of
                        // it, at least MinimumFromVertical away, so dividing by x never hits zero.
                        // The slope is clamped to 2.5 times the vertical range.
                        pd.X = Math.Min(pd.X / aspect, -MinimumFromVertical);
                        pd.Y = CorePrimitives.Macro.bound(pd.Y / pd.X, -scale * MaxSlopeMultiple, scale * MaxSlopeMultiple);

                        CorePrimitives.DataBinding.SetProperty(DataContext, this.leftBinding, pd.Y);

                        if (locked)
                            CorePrimitives.DataBinding.SetProperty(DataContext, this.rightBinding, -pd.Y);
                    }
                    else
                    {
                        pd.X = Math.Max(pd.X / aspect, MinimumFromVertical);
                        pd.Y = CorePrimitives.Macro.bound(-pd.Y / pd.X, -scale * MaxSlopeMultiple, scale*MaxSlopeMultiple);

                        CorePrimitives.DataBinding.SetProperty(DataContext, this.rightBinding, pd.Y);

                        if (locked)
                            CorePrimitives.DataBinding.SetProperty(DataContext, this.leftBinding, -pd.Y);
                    }

                    ApplyLayoutChange();
                    NotifyChange(new CU.Editor.ChangeDetails(CU.Editor.ChangeDetails.CategoryEnum.RenderChange));
                }
            }
            // ---
            void PointEditor_UpdateControlHandle(CG.NodeLibrary.CanvasNode handle, bool hide, string binding, double dir, double scale, double aspect)
            {
                if (hide)
                {
                    handle.Visible = false;
                }
                else
                {
                    handle.Visible = true;

                    double magY = (double)CorePrimitives.DataBinding.GetProperty(DataContext, binding);

                    //mag is really the slope, it says how tangent to the horizontal the control is
                    CG.PointD pd = CG.PointD.FromXY(dir*aspect, magY);
                    double mag = pd.Magnitude;
                    // The handle is scaled to a fixed length of 25, so its position shows
                    // direction only. Slopes steeper than the range length are stretched
                    // vertically by at most 2.5 times.
                    pd *= DisplayScale / mag;

                    if (Math.Abs(magY) > scale)
                    {
                        //Here we are scaling the control point handle for the display only, the underlying slope remains the same (albeit, restricted), we simply have flipped the direction to get the appropriate feel/look
                        pd.Y *= Math.Min(Math.Abs(magY)/scale, MaxSlopeMultiple);
                    }

                    handle.Box.ContentRectangle.Left.Value = pd.X; //mapping based on MinimumFromVertical and DisplayScale
                    // Y is negated because screen rows grow downwards.
                    handle.Box.ContentRectangle.Top.Value = -pd.Y;      //Everything in horizontal split view, is m*dx, but it is (-) here because everything is drawn upside down, so we need to mirror
                }
            }

            // ---
            void PointEditor_BeginDrag(CG.Node hit)
            {
                CG.NodeLibrary.CanvasNode ccn = (CG.NodeLibrary.CanvasNode)hit;
                CG.NodeLibrary.CanvasNode container = (CG.NodeLibrary.CanvasNode)Skin.FindChildById("controlcontainer");

                dragItem = ccn;
                // The handle's origin is stored in container space; drag deltas are added to it to
                // get the handle position relative to the point.
                dragCenter = ccn.Convert(new PointF(0, 0), 11, container);
                NotifyChange(new CU.Editor.ChangeDetails(CU.Editor.ChangeDetails.CategoryEnum.KeyDown));
            }

            // ---
            void PointEditor_DynamicLayout(CG.NodeLibrary.CanvasNode canvas, double layoutWidth, double layoutHeight)
            {
                if (!string.IsNullOrEmpty(leftBinding) || !string.IsNullOrEmpty(rightBinding))
                {
                    CG.NodeLibrary.CanvasNode container = (CG.NodeLibrary.CanvasNode)Skin.FindChildById("controlcontainer");

                    double aspect, scale;
                    bool hideLeft, hideRight, showAdjustment;
                    QueryContext(out aspect, out scale, out hideLeft, out hideRight, out showAdjustment);

                    ToggleActivationTags("adjusted", showAdjustment);    //Control whether it's extended color of the point or not

                    if (container.Visible)
                    {
                        CG.NodeLibrary.CanvasNode leftHud = (CG.NodeLibrary.CanvasNode)Skin.FindChildById("leftcontrol");
                        CG.NodeLibrary.CanvasNode rightHud = (CG.NodeLibrary.CanvasNode)Skin.FindChildById("rightcontrol");

                        if (leftHud != null)
                        {
                            PointEditor_UpdateControlHandle(leftHud, hideLeft, this.leftBinding, -1, scale, aspect);
                        }

                        if (rightHud != null)
                        {
                            PointEditor_UpdateControlHandle(rightHud, hideRight, this.rightBinding, 1, scale, aspect);
                        }
                    }
                }
            }

            // ---
            void container_PreDraw(CG.GraphicsState gs)
            {
                if (!string.IsNullOrEmpty(leftBinding) || !string.IsNullOrEmpty(rightBinding))
                {
                    CG.NodeLibrary.CanvasNode dashHud = (CG.NodeLibrary.CanvasNode)Skin.FindChildById("linestyle");
                    CG.NodeLibrary.CanvasNode container = (CG.NodeLibrary.CanvasNode)Skin.FindChildById("controlcontainer");
                    if (container.Visible)
                    {
                        CG.NodeLibrary.CanvasNode leftHud = (CG.NodeLibrary.CanvasNode)Skin.FindChildById("leftcontrol");
                        CG.NodeLibrary.CanvasNode rightHud = (CG.NodeLibrary.CanvasNode)Skin.FindChildById("rightcontrol");


                        using (Pen p = ((CG.NodeLibrary.ShapeNode)dashHud).Style.CreateStroke(dashHud))
                        {
                            if (p != null)
                            {
                                SizeF sz = container.Dimensions;
                                PointF center = new PointF(sz.Width / 2, container.Dimensions.Height / 2);

                                if (leftHud.Visible)
                                {
                                    sz = leftHud.Dimensions;
                                    PointF hndPos = new PointF(sz.Width / 2.0f, leftHud.Dimensions.Height / 2.0f);
                                    gs.Graphics.DrawLine(p, leftHud.Convert(hndPos, 11, container), center);
                                }
                                if (rightHud.Visible)
                                {
                                    sz = rightHud.Dimensions;
                                    PointF hndPos = new PointF(sz.Width / 2.0f, rightHud.Dimensions.Height / 2.0f);
                                    gs.Graphics.DrawLine(p, rightHud.Convert(hndPos, 11, container), center);
                                }
                            }
                        }
                    }
                }
            }

            // --- Raised when a point editor  is single clicked.
            public event ClickHandler Clicked;
            // --- Rasied when a point editor is pressed.
            public event ClickHandler Pressed;

            
            void PointEditor_Click(CG.Node hit, bool right)
            {
                if (Clicked != null)
                    Clicked(this, right);
            }

            // ---
            void PointEditor_MouseDown(CG.Node hit, CU.Widget.MouseState ms)
            {
                //Only fire-off the pressed notification when clicking over the point editor
                if (hit.Id == "center" && Pressed != null)
                    Pressed(this, ms.RightButton);
            }

            public delegate void ClickHandler(PointEditor editor, bool right);

            // ---
            public bool VerticallyConstrained
            {
                get { return verticallyConstrained; }
                set { verticallyConstrained = value; }
            }
            // ---
            public string LeftControlBinding
            {
                // The getter returns the same field the setter writes.
                get { return this.leftBinding; }  //Notice the pass-throughs!
                set 
                { 
                    this.leftBinding = value;
                    ToggleActivationTags("leftcontrol", !string.IsNullOrEmpty(leftBinding));
                }
            }
            // ---
            public string RightControlBinding
            {
                // The setter writes rightBinding and sets the rightcontrol tag from it.
                get { return this.rightBinding; } //Notice the pass-throughs
                set 
                { 
                    this.rightBinding = value; 
                    ToggleActivationTags("rightcontrol", !string.IsNullOrEmpty(rightBinding));
                }
            }
            // ---
            public int Selection
            {
                get { return this.selection; }
                set 
                {
                    // The selection tag only changes when the value actually changes.
                    if (selection != value)
                    {
                        selection = value;
                        ToggleActivationTags("selection", !(value == 0));
                    }
                }
            }
            // ---
            public string LockTangentBinding
            {
                get { return lockTangentBinding; }
                set { lockTangentBinding = value; }
            }

            //Make the point editor look cute
            // ---
            void PointEditor_MouseLeave()
            {
                if (verticallyConstrained)
                    ToggleActivationTags("verticalconstraint", false);
            }

            //Make the point editor look cute
            // ---
            void PointEditor_MouseEnter(CG.Node hit)
            {
                if (verticallyConstrained && hit.Id == "center")
                    ToggleActivationTags("verticalconstraint", true);
            }

            // ---
            public override bool PromoteDrag(CG.Node subhit)
            {
                // A drag that starts on a tangent handle stays on this point editor, so it adjusts
                // the tangent instead of moving the point.
                if (subhit.Id == "leftcontrol" || subhit.Id == "rightcontrol")
                    return false;   //Stop propgation, because those controls are mapped to xr/xl

                return true;
            }

            // ---
            public double Value
            {
                get 
                {
                    // Reads and writes go through the active data context; with no context the
                    // value reads as 0 and writes are dropped.
                    object c = ActiveDataContext;
                    if (c != null)
                        return (double)CorePrimitives.DataBinding.GetProperty(c, Binding);

                    return 0;
                }
                set 
                { 
                    object c = ActiveDataContext;
                    if (c != null)
                        CorePrimitives.DataBinding.SetProperty(c, Binding, value); 
                }
            }

            // ---
            public override bool ExternalUpdate(string binding)
            {
                ApplyLayoutChange();
                return true;
            }
        }
    }
}
