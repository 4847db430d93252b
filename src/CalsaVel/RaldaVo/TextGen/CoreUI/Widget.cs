using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// A node that takes input: it wears a skin, raises mouse, keyboard and focus events routed to it
    /// by its <see cref="CoreUI.WidgetHost"/>, and switches skin parts through activation tags.
    /// </summary>
    public class Widget : CanvasNode
    {
        public delegate void MouseEnterHandler(Node hit);
        public delegate void MouseLeaveHandler();
        public delegate void MouseDownHandler(Node hit, MouseState ms);
        public delegate void MouseDownExHandler(Node hit, Widget previousFocus, MouseState ms);
        public delegate void MouseUpHandler();
        public delegate void ClickHandler(Node hit, bool right);
        public delegate void DoubleClickHandler(Node hit, MouseState ms);
        public delegate void KeyHandler(KeyEventArgs e);
        public delegate void KeyPressHandler(KeyPressEventArgs e);
        public delegate void FocusHandler(Node node, bool gained);
        public delegate Node SubHittestHandler(Node subnode, bool dragDropTest);
        public delegate void BeginDragHandler(Node hit);
        public delegate void DragHandler(Point ptDelta, MouseState ms);
        public delegate void EndDragHandler(bool cancel);
        public delegate void ReadProtectionChangeHandler(bool readprotect);
        public delegate void LeaveModalHandler(Widget widget);
        public delegate bool HittestHandler(float x, float y);
        public delegate void BeginDragHandlerEx(Node hit, bool rightDrag);
        public delegate void ClickHandlerEx(Node hit, MouseState ms);
        public delegate void MouseMoveHandler(Node hit, float x, float y);
        public delegate void ContainedKeyHandler(Widget focus, KeyEventArgs e);
        public delegate void DragDropQueryHandler(IDataObject data, PointF ptf, ref bool accept);
        public delegate void DragDropHandler(IDataObject data, PointF ptf);
        public delegate void DragDropLeaveHandler();
        public delegate void MouseDownHook(Widget widget, Node hit, bool right);
        public delegate void MouseUpHook();
        public delegate void ImeCompositionStartHandler();
        public delegate void ImeCompositionChangeHandler(string composition, byte[] attributes, int cursor);
        public delegate void ImeCompositionEndHandler(string result);
        public delegate void ImeCandidateWindowHandler(out PointF ptf);
        public delegate void CloseHandler();
        public delegate void PlacementChangeHandler(Rectangle rect);

        public event MouseEnterHandler MouseEnter;
        public event MouseLeaveHandler MouseLeave;
        public event MouseDownHandler MouseDown;
        public event MouseDownExHandler MouseDownEx;
        public event MouseUpHandler MouseUp;
        public event ClickHandler Click;
        public event DoubleClickHandler DoubleClick;
        public event KeyHandler KeyDown;
        public event KeyHandler KeyUp;
        public event KeyPressHandler KeyPress;
        public event FocusHandler FocusChanged;
        public event SubHittestHandler Subhittest;
        public event BeginDragHandler BeginDrag;
        public event DragHandler Drag;
        public event EndDragHandler EndDrag;
        public event ReadProtectionChangeHandler ReadProtectionChanged;
        public event LeaveModalHandler LeaveModal;

        /// <summary>
        /// Decides, from a point in local space, whether the widget takes the hit there.
        /// </summary>
        public event HittestHandler Hittest;
        public event PlacementChangeHandler PlacementChanged;
        public event BeginDragHandlerEx BeginDragEx;
        public event ClickHandlerEx ClickEx;

        /// <summary>
        /// The pointer moved over the widget, at a point of its local space.
        /// </summary>
        public event MouseMoveHandler MouseMove;

        /// <summary>
        /// A widget inside this one had a key pressed that it did not handle.
        /// </summary>
        public event ContainedKeyHandler KeyDownContained;

        /// <summary>
        /// Asked whether the widget takes the dragged data at a point; the others follow for a
        /// widget that said yes.
        /// </summary>
        public event DragDropQueryHandler DragDropQuery;
        public event DragDropHandler DragDropEnter;
        public event DragDropHandler DragDropOver;
        public event DragDropHandler DragDropDrop;
        public event DragDropLeaveHandler DragDropLeave;

        /// <summary>
        /// Any mouse press or release in any host.
        /// </summary>
        public static event MouseDownHook GlobalMouseDownHook;
        public static event MouseUpHook GlobalMouseUpHook;

        /// <summary>
        /// Input-method compositions; under X11 no input method sends them.
        /// </summary>
        public event ImeCompositionStartHandler ImeCompositionStart;
        public event ImeCompositionChangeHandler ImeCompositionChange;
        public event ImeCompositionEndHandler ImeCompositionEnd;
        public event ImeCandidateWindowHandler ImeGetCandidateWindowPosition;

        /// <summary>
        /// Pointer position in the receiving widget's local space, with the buttons held.
        /// </summary>
        public class MouseState
        {
            public MouseState(float x, float y, bool left, bool right)
            {
                XFloat = x;
                YFloat = y;
                LeftButton = left;
                RightButton = right;
            }

            public float XFloat { get; private set; }

            public float YFloat { get; private set; }

            public int X
            {
                get { return (int)Math.Round(XFloat); }
            }

            public int Y
            {
                get { return (int)Math.Round(YFloat); }
            }

            internal PointF Location
            {
                get { return new PointF(XFloat, YFloat); }
            }

            public bool LeftButton { get; private set; }

            public bool RightButton { get; private set; }
        }

        /// <summary>
        /// What kind of change an editor reports, and whether it makes an undo step.
        /// </summary>
        public class ChangeDetails
        {
            public enum CategoryEnum
            {
                None, Active, AppData, Begin_Motion, BindingProperty, ChangeContinue, ChangeEnd, Changed,
                ChannelLayoutChanged, ContentDomain, Direct, DisplayOnly, DragBegan, DragCanceled, DragChanged,
                EditingBegin, EditingCancel, EditingComplete, End, End_Motion_Cancel, End_Motion_Complete, Final,
                ListChange, ManipulatorArrowMove, ManipulatorBeginDrag, ManipulatorCancelDrag, ManipulatorEndDrag,
                ManipulatorInitialMove, ManipulatorReset, Metadata, Modification, Motion, Moved, NumericEntry, OnAir,
                Prepare, Selected, Structure, TabbedText, Tag, TextChanged, TransformState, TransformStateBegin,
                TransformStateCancel, TransformStateEnd, ValueChangeCanceled, ValueChangeCompleted,
                ValueChangeStarted, ValueChanged, WidgetLayout, WidgetPath,
            }

            /// <summary>
            /// The details of a change that says nothing more of itself.
            /// </summary>
            public static readonly ChangeDetails Undefined = new ChangeDetails(CategoryEnum.None);

            public ChangeDetails(CategoryEnum category)
                : this(category, true)
            {
            }

            public ChangeDetails(CategoryEnum category, bool undoHint)
            {
                Category = category;
                UndoHint = undoHint;
            }

            public CategoryEnum Category { get; private set; }

            public bool UndoHint { get; set; }

            public bool PeerModifier { get; set; }

            public bool MoreExpected { get; set; }
        }

        private Skin skin;
        private readonly HashSet<string> activeTags = new HashSet<string>();
        private StyleSheet styleSheet;
        private object dataContext;
        private string binding = string.Empty;
        private bool readProtect;
        private bool dragSource;
        private Rectangle placement;

        public Widget()
        {
            WantsDoubleClick = true;
        }

        internal Widget(StyleSheet styleSheet)
            : this()
        {
            this.styleSheet = styleSheet;
        }

        public Skin Skin
        {
            get { return skin; }
        }

        /// <summary>
        /// The widget's own stylesheet, or else the one of the nearest widget above it or of its host.
        /// </summary>
        public StyleSheet StyleSheet
        {
            get
            {
                if (styleSheet != null)
                {
                    return styleSheet;
                }
                Widget parentWidget = GetParentOfType(typeof(Widget)) as Widget;
                if (parentWidget != null)
                {
                    return parentWidget.StyleSheet;
                }
                WidgetHost host = WidgetHost;
                return host != null ? host.StyleSheet : null;
            }
        }

        public WidgetHost WidgetHost
        {
            get { return Host as WidgetHost; }
        }

        public object DataContext
        {
            get { return dataContext; }
            set
            {
                bool typechange = (dataContext == null) != (value == null) || (value != null && value.GetType() != dataContext.GetType());
                dataContext = value;
                Editor editor = this as Editor;
                if (editor != null)
                {
                    editor.RecordInitialUndoStep();
                    editor.OnDataContextChange(typechange);
                }
                Invalidate();
            }
        }

        public string Binding
        {
            get { return binding; }
            set { binding = value ?? string.Empty; }
        }

        public bool TabStop { get; set; }

        public bool WantsDoubleClick { get; set; }

        public virtual string TooltipText { get; set; }

        public virtual bool DragSource
        {
            get { return dragSource; }
            set { dragSource = value; }
        }

        public virtual Size DragSlop
        {
            get { return SystemInformation.DragSize; }
        }

        public bool ReadProtect
        {
            get { return readProtect; }
            set
            {
                if (readProtect != value)
                {
                    readProtect = value;
                    if (ReadProtectionChanged != null)
                    {
                        ReadProtectionChanged(value);
                    }
                    Invalidate();
                }
            }
        }

        public Rectangle ClientRectangle
        {
            get { return Rectangle.Round(RectangleF); }
        }

        /// <summary>
        /// The widget's rectangle in its parent. Setting it places the widget there in pixels.
        /// </summary>
        public Rectangle Placement
        {
            get { return placement; }
            set
            {
                LayoutRectangle r = new LayoutRectangle();
                r.Left = new LayoutValue(value.Left);
                r.Top = new LayoutValue(value.Top);
                r.Width = new LayoutValue(value.Width);
                r.Height = new LayoutValue(value.Height);
                Box.ContentRectangle = r;
                Invalidate();
            }
        }

        /// <summary>
        /// Lays the widget out, and raises PlacementChanged when its rectangle in the parent moved.
        /// </summary>
        public override void PerformLayout(RectangleF parent, double emSize, ref float flowTop, ref float lastRight)
        {
            base.PerformLayout(parent, emSize, ref flowTop, ref lastRight);
            Rectangle now = Rectangle.Round(new RectangleF(WorldOrigin.X - parent.X, WorldOrigin.Y - parent.Y, RectangleF.Width, RectangleF.Height));
            if (now != placement)
            {
                placement = now;
                if (PlacementChanged != null)
                {
                    PlacementChanged(now);
                }
            }
        }

        /// <summary>
        /// Gives the widget a size in pixels and lays it out at once. An infinite height is taken
        /// from what the widget holds.
        /// </summary>
        public void Resize(float width, float height)
        {
            if (EmSize == 0 && StyleSheet != null)
            {
                EmSize = StyleSheet.EmSize;
            }
            LayoutRectangle cr = Box.ContentRectangle;
            cr.Width = new LayoutValue(width);
            cr.Right = null;
            cr.Bottom = null;
            if (float.IsInfinity(height))
            {
                cr.Height = new LayoutValue(1e6);
                ApplyLayoutChange();
                height = ContentBottom() - WorldOrigin.Y;
            }
            cr.Height = new LayoutValue(height);
            ApplyLayoutChange();
        }

        /// <summary>
        /// Places the widget at a point of its parent, keeping its size.
        /// </summary>
        public void Pin(float x, float y)
        {
            LayoutRectangle cr = Box.ContentRectangle;
            SizeF size = Dimensions;
            cr.Left = new LayoutValue(x);
            cr.Top = new LayoutValue(y);
            cr.Right = null;
            cr.Bottom = null;
            cr.Width = new LayoutValue(size.Width);
            cr.Height = new LayoutValue(size.Height);
            ApplyLayoutChange();
        }

        /// <summary>
        /// Where <see cref="Pin"/> put the widget.
        /// </summary>
        public PointF PinnedPosition
        {
            get
            {
                LayoutRectangle cr = Box.ContentRectangle;
                return new PointF(cr.Left != null ? (float)cr.Left.Value : 0, cr.Top != null ? (float)cr.Top.Value : 0);
            }
        }

        /// <summary>
        /// Gives the widget a width and the height of what it holds.
        /// </summary>
        public void Autosize(float width)
        {
            Resize(width, float.PositiveInfinity);
        }

        /// <summary>
        /// Lays the widget out at a size; at once when immediate is set, else at the next paint.
        /// </summary>
        public void GenerateLayout(float width, float height, bool immediate)
        {
            if (immediate)
            {
                Resize(width, height);
            }
            else
            {
                Box.ContentRectangle.Width = new LayoutValue(width);
                Box.ContentRectangle.Height = new LayoutValue(height);
                InvalidateLayout();
            }
        }

        /// <summary>
        /// Has the host lay its widgets out again before the next paint.
        /// </summary>
        public void InvalidateLayout()
        {
            Invalidate();
        }

        /// <summary>
        /// The widget at the top of the tree this widget is in.
        /// </summary>
        public Widget Root
        {
            get
            {
                Widget root = this;
                for (Node node = Parent; node != null; node = node.Parent)
                {
                    if (node is Widget)
                    {
                        root = (Widget)node;
                    }
                }
                return root;
            }
        }

        /// <summary>
        /// Scrolls the nearest auto-scrolling node above node so that node is in view.
        /// </summary>
        public void ScrollToShow(Node node)
        {
            for (Node n = node.Parent; n != null; n = n.Parent)
            {
                CanvasNode canvas = n as CanvasNode;
                if (canvas != null && canvas.AutoScroll)
                {
                    canvas.ScrollContentToShow(node);
                    return;
                }
            }
        }

        /// <summary>
        /// Scrolls scroller so that node (the top when null) is in view, laying it out first when
        /// relayout is set.
        /// </summary>
        public void ScrollToShow(CanvasNode scroller, Node node, bool relayout)
        {
            if (relayout)
            {
                scroller.ApplyLayoutChange();
            }
            scroller.ScrollContentToShow(node);
        }

        /// <summary>
        /// Keeps scroller's content where it is now and stops it scrolling, until AutoScroll is set.
        /// </summary>
        public void FreezeAutoScroll(CanvasNode scroller)
        {
            scroller.AutoScroll = false;
            Node bar = scroller.FindChildById("scrollbar", false);
            if (bar != null)
            {
                bar.Visible = false;
            }
        }

        /// <summary>
        /// Whether a drag that starts on subhit goes to the widget above this one, with this widget
        /// as the hit; false keeps it here.
        /// </summary>
        public virtual bool PromoteDrag(Node subhit)
        {
            return false;
        }

        /// <summary>
        /// Handles the wheel over the widget, ptf in local space; false passes it to the widget above.
        /// Here the wheel scrolls the nearest auto-scrolling node from hit up to this widget.
        /// </summary>
        public virtual bool OnMouseWheel(CanvasNode hit, int delta, PointF ptf)
        {
            for (Node node = hit; node != null && node != this; node = node.Parent)
            {
                CanvasNode canvas = node as CanvasNode;
                if (canvas != null && canvas.AutoScroll && ScrollBar.Scroll(canvas, delta))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces the skin with the element rootId of the skin file. The owner tells where the file
        /// lies; every skin is one of the embedded skin files, so it serves only the caller's clarity.
        /// </summary>
        public void LoadSkin(object owner, string file, string rootId)
        {
            if (skin != null)
            {
                Remove(skin);
            }
            skin = Skin.Load(file, rootId);
            Insert(0, skin);
            skin.ApplyTags(activeTags);
        }

        /// <summary>
        /// Switches activation tags (several may be given, separated by '.') on or off.
        /// </summary>
        public void ToggleActivationTags(string tags, bool on)
        {
            foreach (string tag in tags.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (on)
                {
                    activeTags.Add(tag);
                }
                else
                {
                    activeTags.Remove(tag);
                }
            }
            if (skin != null)
            {
                skin.ApplyTags(activeTags);
            }
        }

        /// <summary>
        /// Switches the tags on or off; parts of the skin that the change shows fade in over seconds.
        /// </summary>
        public void ToggleActivationTags(string tags, bool on, double seconds)
        {
            List<Node> hidden = new List<Node>();
            if (skin != null && on && seconds > 0)
            {
                skin.Traverse(delegate (Node node, object[] args)
                {
                    if (!node.Visible)
                    {
                        hidden.Add(node);
                    }
                    return true;
                }, false, false);
            }
            ToggleActivationTags(tags, on);
            WidgetHost host = WidgetHost;
            foreach (Node node in hidden)
            {
                CanvasNode canvas = node as CanvasNode;
                if (canvas != null && canvas.Visible && host != null)
                {
                    host.FadeIn(canvas, seconds);
                }
            }
        }

        public bool IsTagActive(string tag)
        {
            return activeTags.Contains(tag);
        }

        /// <summary>
        /// How many skin settings react to the tag; 0 when the skin ignores it.
        /// </summary>
        public int CountTagMatches(string tag)
        {
            return skin != null ? skin.CountTagMatches(tag) : 0;
        }

        public Node Find(string childId)
        {
            return FindChildById(childId, true);
        }

        public override void Render(GraphicsState gs)
        {
            if (Visible)
            {
                OnInnerDraw(gs, false, false, 0, 0);
            }
        }

        /// <summary>
        /// Draws the skin and the children.
        /// </summary>
        public virtual void OnInnerDraw(GraphicsState gs, bool skipTopMostChildren, bool isometric, int ixlevel, float separation)
        {
            base.Render(gs);
        }

        /// <summary>
        /// Draws a dotted rectangle just inside the widget to show it has the focus.
        /// </summary>
        protected virtual void DrawFocus(GraphicsState gs)
        {
            RectangleF r = RectangleF;
            using (Pen pen = new Pen(Color.FromArgb(160, Color.Black)))
            {
                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                gs.Graphics.DrawRectangle(pen, r.Left, r.Top, Math.Max(0, r.Width - 1), Math.Max(0, r.Height - 1));
            }
        }

        internal void DrawFocusRing(GraphicsState gs)
        {
            PointF saved = gs.MoveOrigin(WorldOrigin);
            DrawFocus(gs);
            gs.MoveOrigin(saved);
        }

        /// <summary>
        /// The node the pointer hits in this widget, or null when the widget takes no hit there: the
        /// deepest node of its skin, or of a node it added itself (a pane it moves), that takes it.
        /// </summary>
        internal Node HitTest(PointF world, bool dragDropTest)
        {
            if (Hittest != null && !Hittest(world.X - WorldOrigin.X, world.Y - WorldOrigin.Y))
            {
                return null;
            }
            Node subnode = null;
            for (int i = Children.Count - 1; i >= 0 && subnode == null; i--)
            {
                if (!(Children[i] is Widget))
                {
                    subnode = DeepestSkinNode(Children[i], world);
                }
            }
            subnode = subnode ?? (WorldRectangle.Contains(world) ? this : null);
            if (subnode == null)
            {
                return null;
            }
            if (Subhittest != null)
            {
                return Subhittest(subnode, dragDropTest);
            }
            return subnode;
        }

        private static Node DeepestSkinNode(Node node, PointF world)
        {
            CanvasNode canvas = node as CanvasNode;
            if (node == null || !node.Visible || (canvas != null && (!canvas.TagsActive() || canvas.ClipsOut(world))))
            {
                return null;
            }
            for (int i = node.Children.Count - 1; i >= 0; i--)
            {
                if (!(node.Children[i] is Widget))
                {
                    Node hit = DeepestSkinNode(node.Children[i], world);
                    if (hit != null)
                    {
                        return hit;
                    }
                }
            }
            if (canvas != null && canvas.HitTarget && !(canvas is Skin) && canvas.WorldRectangle.Contains(world))
            {
                return canvas;
            }
            return null;
        }

        internal MouseState LocalState(PointF world, MouseButtons buttons)
        {
            PointF origin = WorldOrigin;
            return new MouseState(world.X - origin.X, world.Y - origin.Y, (buttons & MouseButtons.Left) != 0, (buttons & MouseButtons.Right) != 0);
        }

        internal void RaiseMouseEnter(Node hit)
        {
            if (MouseEnter != null)
            {
                MouseEnter(hit);
            }
        }

        internal void RaiseMouseLeave()
        {
            if (MouseLeave != null)
            {
                MouseLeave();
            }
        }

        internal void RaiseMouseDown(Node hit, Widget previousFocus, MouseState ms)
        {
            if (MouseDownEx != null)
            {
                MouseDownEx(hit, previousFocus, ms);
            }
            if (MouseDown != null)
            {
                MouseDown(hit, ms);
            }
        }

        internal void RaiseMouseUp()
        {
            if (MouseUp != null)
            {
                MouseUp();
            }
        }

        internal void RaiseClick(Node hit, bool right)
        {
            if (Click != null)
            {
                Click(hit, right);
            }
        }

        /// <summary>
        /// Whether a second click in quick succession is taken as a double-click.
        /// </summary>
        internal bool TakesDoubleClick
        {
            get { return WantsDoubleClick && DoubleClick != null; }
        }

        internal void RaiseDoubleClick(Node hit, MouseState ms)
        {
            if (DoubleClick != null)
            {
                DoubleClick(hit, ms);
            }
        }

        internal void RaiseKeyDown(KeyEventArgs e)
        {
            if (KeyDown != null)
            {
                KeyDown(e);
            }
        }

        internal void RaiseKeyUp(KeyEventArgs e)
        {
            if (KeyUp != null)
            {
                KeyUp(e);
            }
        }

        internal void RaiseKeyPress(KeyPressEventArgs e)
        {
            if (KeyPress != null)
            {
                KeyPress(e);
            }
        }

        internal void RaiseFocusChanged(bool gained)
        {
            if (FocusChanged != null)
            {
                FocusChanged(this, gained);
            }
        }

        internal void RaiseBeginDrag(Node hit)
        {
            if (BeginDrag != null)
            {
                BeginDrag(hit);
            }
        }

        internal void RaiseDrag(Point delta, MouseState ms)
        {
            if (Drag != null)
            {
                Drag(delta, ms);
            }
        }

        internal void RaiseEndDrag(bool cancel)
        {
            if (EndDrag != null)
            {
                EndDrag(cancel);
            }
        }

        internal void RaiseBeginDragEx(Node hit, bool right)
        {
            if (BeginDragEx != null)
            {
                BeginDragEx(hit, right);
            }
        }

        internal void RaiseClickEx(Node hit, MouseState ms)
        {
            if (ClickEx != null)
            {
                ClickEx(hit, ms);
            }
        }

        internal void RaiseMouseMove(Node hit, PointF local)
        {
            if (MouseMove != null)
            {
                MouseMove(hit, local.X, local.Y);
            }
        }

        internal void RaiseKeyDownContained(Widget focus, KeyEventArgs e)
        {
            if (KeyDownContained != null)
            {
                KeyDownContained(focus, e);
            }
        }

        internal static void RaiseGlobalMouse(Widget widget, Node hit, bool right, bool down)
        {
            if (down && GlobalMouseDownHook != null)
            {
                GlobalMouseDownHook(widget, hit, right);
            }
            else if (!down && GlobalMouseUpHook != null)
            {
                GlobalMouseUpHook();
            }
        }

        /// <summary>
        /// Asks the widget whether it takes the data at a point of its local space. An editor that
        /// is not a drop target takes none, and the drop goes on to the widgets above it.
        /// </summary>
        internal bool QueryDrop(IDataObject data, PointF local)
        {
            bool accept = false;
            Editor editor = this as Editor;
            if (DragDropQuery != null && (editor == null || editor.DropTarget))
            {
                DragDropQuery(data, local, ref accept);
            }
            return accept;
        }

        internal void RaiseDragDrop(int step, IDataObject data, PointF local)
        {
            DragDropHandler handler = step == 0 ? DragDropEnter : step == 1 ? DragDropOver : DragDropDrop;
            if (step == 3)
            {
                if (DragDropLeave != null)
                {
                    DragDropLeave();
                }
            }
            else if (handler != null)
            {
                handler(data, local);
            }
        }

        internal void RaiseLeaveModal()
        {
            if (LeaveModal != null)
            {
                LeaveModal(this);
            }
        }
    }
}
