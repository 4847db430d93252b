using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// The WinForms control that holds a tree of widgets: it lays them out and paints them, and routes
    /// the pointer, the keyboard and the focus to them.
    /// </summary>
    public class WidgetHost : UserControl
    {
        /// <summary>
        /// The message a popup sends its host when it closes, so the host takes the focus back.
        /// </summary>
        public static readonly int FocusRestoreMsg = 0x0400 + 0x1F0;

        private readonly StyleSheet styleSheet;
        private readonly ToolTip toolTip = new ToolTip();
        private readonly List<System.Timers.Timer> timers = new List<System.Timers.Timer>();
        private Widget root;
        private Widget focus;
        private Widget modal;
        private Widget hover;
        private Node hoverNode;
        private Widget pressed;
        private Node pressedHit;
        private Point pressPoint;
        private bool dragging;
        private bool doubleClick;
        private Widget lastClickWidget;
        private Widget dropTarget;
        private Editor captureEditor;
        private CaptureMoveHandler captureMove;
        private CaptureEventHandler captureEvent;
        private bool overlayDisabled;
        private string dragFeedback;
        private Point dragFeedbackPoint;
        private readonly System.Timers.Timer animationClock;
        private readonly DateTime created = DateTime.Now;
        private readonly List<byte[]> undoSteps = new List<byte[]>();
        private int undoIndex = -1;

        // Counts mouse presses and key presses: steps recorded between two of them are one step.
        private int inputSerial;

        // The inputSerial of the current step when the step may still be amended, else -1.
        private int undoSerial = -1;

        // True while the UI's animations run: what they change in the edited object (an edit
        // fading in or out) belongs to the step of the user action in progress, or to none.
        private bool animating;
        private Point lastClickPoint;
        private DateTime lastClickTime;

        public delegate void ClosingHandler();
        public delegate void CaptureMoveHandler(PointF ptf);
        public delegate bool CaptureEventHandler(MouseEventArgs me, KeyEventArgs ke, PointF ptf);

        /// <summary>
        /// Raised when the form holding the host is about to close.
        /// </summary>
        public event ClosingHandler Closing;

        public WidgetHost(StyleSheet styleSheet)
        {
            this.styleSheet = styleSheet;
            CanvasNode.CreateScrollBar = delegate { return new ScrollBar(); };
            AllowDrop = true;
            InvalidationsEnabled = true;
            AnimationTimeline = new Timeline();
            animationClock = GetManagedTimer(30, true, false, delegate
            {
                animating = true;
                try
                {
                    AnimationTimeline.UpdateTime(AnimationTime, false);
                }
                finally
                {
                    animating = false;
                }
            });
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(235, 235, 235);
            RootWidget = new Widget();
        }

        public StyleSheet StyleSheet
        {
            get { return styleSheet; }
        }

        /// <summary>
        /// The timeline of the UI's own animations (fades, blinking, slides), run on the clock of
        /// <see cref="AnimationTime"/>.
        /// </summary>
        public Timeline AnimationTimeline { get; private set; }

        /// <summary>
        /// Seconds since the host was made.
        /// </summary>
        public double AnimationTime
        {
            get { return (DateTime.Now - created).TotalSeconds; }
        }

        /// <summary>
        /// Fades a node in from transparent over seconds.
        /// </summary>
        public void FadeIn(CanvasNode node, double seconds)
        {
            node.AddEffect("Opacity", null);
            node.Effects["Opacity"].Value = 0;
            Timeline.ValueRow row = (Timeline.ValueRow)AnimationTimeline.AddRow(node, "Effects.[\"Opacity\"].Value", true, false);
            row.Initialize("fade-in", null, new Block(AnimationTime, seconds, 1, new LinearRamp(1), Block.CombineMode.Join), true, true, node.InvalidationDelegate);
        }

        /// <summary>
        /// The pointer's position in the client area.
        /// </summary>
        public PointF MouseClientPosition
        {
            get { return PointToClient(Cursor.Position); }
        }

        /// <summary>
        /// Whether a widget holds the mouse: a button is down on it, or capture mode is on.
        /// </summary>
        public bool HasCapture
        {
            get { return pressed != null || captureEditor != null; }
        }

        public bool PerformingDragDrop { get; private set; }

        /// <summary>
        /// The client point drag deltas are measured from.
        /// </summary>
        public Point DragAnchor
        {
            get { return pressPoint; }
        }

        internal bool InvalidationsEnabled { get; private set; }

        /// <summary>
        /// Stops (or restarts, repainting everything) the redrawing that node changes ask for.
        /// </summary>
        public void DisableInvalidations(bool disable)
        {
            InvalidationsEnabled = !disable;
            if (!disable)
            {
                Invalidate();
            }
        }

        public bool EnableUpdate
        {
            set { DisableInvalidations(!value); }
        }

        /// <summary>
        /// Hides (or shows again) what the host draws over the widgets: the name of data dragged
        /// over it.
        /// </summary>
        public void DisableOverlay(bool disable)
        {
            overlayDisabled = disable;
            Invalidate();
        }

        /// <summary>
        /// Draws the widgets into a graphics, as the host paints them.
        /// </summary>
        public void Draw(Graphics graphics)
        {
            LayoutWidgets();
            root.Render(new GraphicsState(graphics));
        }

        /// <summary>
        /// Sends every pointer move to move, and every press, release and key to events (in the
        /// editor's local space) until events returns false.
        /// </summary>
        public void EnterCaptureMode(Editor editor, CaptureMoveHandler move, CaptureEventHandler events)
        {
            captureEditor = editor;
            captureMove = move;
            captureEvent = events;
            Capture = true;
        }

        private bool Captured(MouseEventArgs me, KeyEventArgs ke, Point location)
        {
            if (captureEditor == null)
            {
                return false;
            }
            PointF local = captureEditor.Convert(location, (uint)(CoordinateSpace.Local | CoordinateSpace.Inverse), null);
            if (me != null && me.Button == MouseButtons.None)
            {
                captureMove(local);
            }
            else if (!captureEvent(me, ke, local))
            {
                captureEditor = null;
                Capture = false;
            }
            return true;
        }

        /// <summary>
        /// Shows the editor's menu for context at the pointer.
        /// </summary>
        public void PopContextMenu(Editor editor, object context)
        {
            PopContextMenu(editor, editor.Convert(MouseClientPosition, (uint)(CoordinateSpace.Local | CoordinateSpace.Inverse), null), context);
        }

        /// <summary>
        /// Shows the editor's menu for context at a point of the editor's local space; the editor
        /// hears which item was chosen, or that the menu closed without a choice.
        /// </summary>
        public void PopContextMenu(Editor editor, PointF ptf, object context)
        {
            ContextMenu menu = editor.CreateContextMenu(context);
            if (menu == null)
            {
                return;
            }
            bool chosen = false;
            foreach (MenuItem item in menu.MenuItems)
            {
                item.Click += delegate (object sender, EventArgs args)
                {
                    chosen = true;
                    editor.OnContextMenuSelect((MenuItem)sender, context);
                };
            }
            menu.Collapse += delegate
            {
                BeginInvoke(new MethodInvoker(delegate
                {
                    if (!chosen)
                    {
                        editor.OnContextMenuDismiss(context);
                    }
                }));
            };
            menu.Show(this, Point.Round(editor.Convert(ptf, (uint)CoordinateSpace.Local, null)));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            animationClock.Start();
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            Form form = FindForm();
            if (form != null)
            {
                form.FormClosing -= Form_FormClosing;
                form.FormClosing += Form_FormClosing;
            }
        }

        private void Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (Closing != null)
            {
                Closing();
            }
        }

        public Widget RootWidget
        {
            get { return root; }
            set
            {
                if (root != null)
                {
                    root.Host = null;
                }
                root = value;
                root.Host = this;
                Invalidate();
            }
        }

        /// <summary>
        /// The widget with the keyboard focus.
        /// </summary>
        public new Widget Focus
        {
            get { return focus; }
            set
            {
                if (focus == value)
                {
                    return;
                }
                Widget old = focus;
                focus = value;
                if (old != null)
                {
                    old.RaiseFocusChanged(false);
                }
                if (value != null)
                {
                    value.RaiseFocusChanged(true);
                }
                Invalidate();
            }
        }

        /// <summary>
        /// While set, only this widget and what lies in it take input. Clearing it raises its LeaveModal.
        /// </summary>
        public Widget ModalWidget
        {
            get { return modal; }
            set
            {
                Widget old = modal;
                modal = value;
                if (old == null && value != null)
                {
                    focusBeforeModal = focus;
                }
                if (old != null && old != value)
                {
                    old.RaiseLeaveModal();
                }
                if (value == null && focusBeforeModal != null)
                {
                    // The widget that had the focus when the modal widget came gets it back.
                    if (focusBeforeModal.Host == this)
                    {
                        Focus = focusBeforeModal;
                    }
                    focusBeforeModal = null;
                }
            }
        }

        private Widget focusBeforeModal;

        /// <summary>
        /// The widget that takes the focus when a popup gives it back.
        /// </summary>
        public Widget DefaultWidget { get; set; }

        /// <summary>
        /// Adds an undo step holding the edited object as it is now; later steps that were undone
        /// are dropped. A snapshot equal to the current step adds nothing, and the changes one user
        /// action makes (a drag, a click with the fades it starts) amend a single step.
        /// </summary>
        internal void RecordUndoStep(Stream snapshot)
        {
            byte[] step = ReadSnapshot(snapshot);
            if (undoIndex >= 0 && undoSteps[undoIndex].SequenceEqual(step))
            {
                return;
            }
            if (undoIndex >= 0 && undoSerial == inputSerial)
            {
                undoSteps[undoIndex] = step;
                return;
            }
            if (animating)
            {
                return;
            }
            undoSteps.RemoveRange(undoIndex + 1, undoSteps.Count - undoIndex - 1);
            undoSteps.Add(step);
            undoIndex = undoSteps.Count - 1;
            undoSerial = inputSerial;
        }

        internal bool HasUndoSteps
        {
            get { return undoSteps.Count > 0; }
        }

        /// <summary>
        /// Starts the undo history with the edited object as it was first attached, the state the
        /// first undo brings back.
        /// </summary>
        internal void RecordInitialUndoStep(Stream snapshot)
        {
            undoSteps.Clear();
            undoSteps.Add(ReadSnapshot(snapshot));
            undoIndex = 0;
            undoSerial = -1;
        }

        private static byte[] ReadSnapshot(Stream snapshot)
        {
            MemoryStream copy = new MemoryStream();
            long position = snapshot.CanSeek ? snapshot.Position : 0;
            if (snapshot.CanSeek)
            {
                snapshot.Position = 0;
            }
            snapshot.CopyTo(copy);
            if (snapshot.CanSeek)
            {
                snapshot.Position = position;
            }
            return copy.ToArray();
        }

        /// <summary>
        /// The step before (after, for redo) the current one, which becomes current; null when
        /// there is none.
        /// </summary>
        internal byte[] StepUndo(bool redo)
        {
            int index = undoIndex + (redo ? 1 : -1);
            if (index < 0 || index >= undoSteps.Count)
            {
                return null;
            }
            undoIndex = index;
            undoSerial = -1;
            return undoSteps[index];
        }

        public void RestoreFocus()
        {
            base.Focus();
            if (DefaultWidget != null)
            {
                Focus = DefaultWidget;
            }
        }

        public PointF ConvertToScreen(PointF point, Node node)
        {
            PointF world = node.Convert(point, (uint)CoordinateSpace.Local, null);
            return PointToScreen(Point.Round(world));
        }

        /// <summary>
        /// A timer whose Elapsed runs on this control's thread; release it with ReleaseManagedTimer.
        /// </summary>
        public System.Timers.Timer GetManagedTimer(double interval, bool autoReset, bool start, ElapsedEventHandler handler)
        {
            System.Timers.Timer timer = new System.Timers.Timer(interval);
            timer.AutoReset = autoReset;
            timer.SynchronizingObject = this;
            if (handler != null)
            {
                timer.Elapsed += handler;
            }
            timers.Add(timer);
            timer.Enabled = start;
            return timer;
        }

        public void ReleaseManagedTimer(System.Timers.Timer timer)
        {
            timer.Stop();
            timers.Remove(timer);
            timer.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (System.Timers.Timer timer in timers.ToArray())
                {
                    ReleaseManagedTimer(timer);
                }
                toolTip.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays the widget tree out in the client area.
        /// </summary>
        public void LayoutWidgets()
        {
            float flow = 0, right = 0;
            root.PerformLayout(new RectangleF(0, 0, ClientSize.Width, ClientSize.Height), styleSheet.EmSize, ref flow, ref right);
        }

        public Control Control
        {
            get { return this; }
        }

        /// <summary>
        /// The modifier keys held now; reachable through a widget's WidgetHost property.
        /// </summary>
        public new Keys ModifierKeys
        {
            get { return System.Windows.Forms.Control.ModifierKeys; }
        }

        public new MouseButtons MouseButtons
        {
            get { return System.Windows.Forms.Control.MouseButtons; }
        }

        /// <summary>
        /// Moves the point drag deltas are measured from by delta, so the next deltas are counted
        /// from where the pointer is now.
        /// </summary>
        public void UpdateDragAnchor(Point delta)
        {
            pressPoint.Offset(delta);
        }

        /// <summary>
        /// Puts the pointer at a point in world space and measures drag deltas from there. Under
        /// X11 setting the pointer posts a mouse move even where it stays, so a pointer already
        /// there is left alone: that move would reset the anchor again without end.
        /// </summary>
        public void ResetMouseAnchor(Point point)
        {
            pressPoint = point;
            Point screen = PointToScreen(point);
            if (Cursor.Position != screen)
            {
                Cursor.Position = screen;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            LayoutWidgets();
            GraphicsState gs = new GraphicsState(e.Graphics);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            root.Render(gs);
            if (focus != null && focus.Host == this && focus.Visible)
            {
                focus.DrawFocusRing(gs);
            }
            if (dragFeedback != null && !overlayDisabled)
            {
                e.Graphics.DrawString(dragFeedback, Font, SystemBrushes.ControlText, dragFeedbackPoint.X + 16, dragFeedbackPoint.Y + 16);
            }
        }

        /// <summary>
        /// The topmost widget under the point that takes the hit, with the node it hit.
        /// </summary>
        private Widget FindHit(Widget widget, PointF point, bool dragDropTest, out Node hit)
        {
            hit = null;
            if (!widget.Visible)
            {
                return null;
            }
            List<Widget> inner = new List<Widget>();
            CollectWidgets(widget, inner, point);
            for (int i = inner.Count - 1; i >= 0; i--)
            {
                Widget found = FindHit(inner[i], point, dragDropTest, out hit);
                if (found != null)
                {
                    return found;
                }
            }
            hit = widget.HitTest(point, dragDropTest);
            return hit != null ? widget : null;
        }

        /// <summary>
        /// The widgets in node's visible subtree that are not inside another widget, in drawing order.
        /// </summary>
        private static void CollectWidgets(Node node, List<Widget> found, PointF point)
        {
            foreach (Node child in node.Children)
            {
                CanvasNode canvas = child as CanvasNode;
                if (!child.Visible || (canvas != null && (!canvas.TagsActive() || canvas.ClipsOut(point))))
                {
                    continue;
                }
                Widget widget = child as Widget;
                if (widget != null)
                {
                    found.Add(widget);
                }
                else
                {
                    CollectWidgets(child, found, point);
                }
            }
        }

        private Widget HitAt(Point point, out Node hit)
        {
            LayoutWidgets();
            return FindHit(modal ?? root, point, false, out hit);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Captured(new MouseEventArgs(MouseButtons.None, 0, e.X, e.Y, 0), null, e.Location))
            {
                return;
            }
            if (pressed != null)
            {
                Size slop = pressed.DragSlop;
                if (!dragging && (Math.Abs(e.X - pressPoint.X) > slop.Width || Math.Abs(e.Y - pressPoint.Y) > slop.Height))
                {
                    StartDrag(e);
                }
                if (dragging && pressed != null)
                {
                    pressed.RaiseDrag(new Point(e.X - pressPoint.X, e.Y - pressPoint.Y), pressed.LocalState(e.Location, e.Button));
                }
                return;
            }
            UpdateHover(e.Location);
            if (hover != null)
            {
                hover.RaiseMouseMove(hoverNode, hover.LocalState(e.Location, e.Button).Location);
            }
        }

        /// <summary>
        /// Begins a drag: the widget pressed, or the widget above it that it promotes the drag to,
        /// gets it; from a drag source the bound data is dragged and dropped instead. A drag
        /// promoted through several widgets keeps the pressed widget as its hit (a row label
        /// nested in another label is still the one dragged).
        /// </summary>
        private void StartDrag(MouseEventArgs e)
        {
            dragging = true;
            Widget target = pressed;
            Node hit = pressedHit;
            while (target.PromoteDrag(hit))
            {
                Widget above = target.GetParentOfType(typeof(Widget)) as Widget;
                if (above == null)
                {
                    break;
                }
                if (target == pressed)
                {
                    hit = target;
                }
                target = above;
            }
            pressed = target;
            pressedHit = hit;
            if (target.DragSource)
            {
                object data = target.DataContext != null ? DataBinding.GetProperty(target.DataContext, target.Binding) : null;
                pressed = null;
                dragging = false;
                if (data != null)
                {
                    PerformingDragDrop = true;
                    dragFeedback = data.ToString();
                    DoDragDrop(data as IDataObject ?? new DataObject(data), DragDropEffects.Copy | DragDropEffects.Move);
                    PerformingDragDrop = false;
                    dragFeedback = null;
                    Invalidate();
                }
                return;
            }
            target.RaiseBeginDrag(hit);
            target.RaiseBeginDragEx(hit, e.Button == MouseButtons.Right);
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            OnDragOver(e);
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            Point location = PointToClient(new Point(e.X, e.Y));
            LayoutWidgets();
            Widget target = null;
            for (Node node = FindHit(modal ?? root, location, true, out _); node != null && target == null; node = node.Parent)
            {
                Widget widget = node as Widget;
                if (widget != null && widget.QueryDrop(e.Data, widget.LocalState(location, MouseButtons.None).Location))
                {
                    target = widget;
                }
            }
            if (target != dropTarget)
            {
                if (dropTarget != null)
                {
                    dropTarget.RaiseDragDrop(3, e.Data, PointF.Empty);
                }
                dropTarget = target;
                if (target != null)
                {
                    target.RaiseDragDrop(0, e.Data, target.LocalState(location, MouseButtons.None).Location);
                }
            }
            if (target != null)
            {
                target.RaiseDragDrop(1, e.Data, target.LocalState(location, MouseButtons.None).Location);
            }
            e.Effect = target != null ? (e.AllowedEffect & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy : e.AllowedEffect : DragDropEffects.None;
            dragFeedbackPoint = location;
            Invalidate();
        }

        protected override void OnDragLeave(EventArgs e)
        {
            base.OnDragLeave(e);
            if (dropTarget != null)
            {
                dropTarget.RaiseDragDrop(3, null, PointF.Empty);
                dropTarget = null;
            }
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            Widget target = dropTarget;
            dropTarget = null;
            dragFeedback = null;
            Invalidate();
            if (target != null)
            {
                Point location = PointToClient(new Point(e.X, e.Y));
                target.RaiseDragDrop(2, e.Data, target.LocalState(location, MouseButtons.None).Location);
            }
        }

        /// <summary>
        /// Tells the widgets that the pointer left one node and entered another, also when both are
        /// parts of one widget.
        /// </summary>
        private void UpdateHover(Point location)
        {
            Node hit;
            Widget widget = HitAt(location, out hit);
            if (widget != hover || hit != hoverNode)
            {
                if (hover != null)
                {
                    hover.RaiseMouseLeave();
                }
                if (widget != hover)
                {
                    toolTip.SetToolTip(this, widget != null ? widget.TooltipText : null);
                }
                hover = widget;
                hoverNode = hit;
                if (widget != null)
                {
                    widget.RaiseMouseEnter(hit);
                }
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Node hit;
            for (Node node = HitAt(e.Location, out hit); node != null; node = node.Parent)
            {
                Widget widget = node as Widget;
                CanvasNode canvas = node as CanvasNode;
                if (widget != null && widget.OnMouseWheel(hit as CanvasNode, e.Delta, widget.LocalState(e.Location, e.Button).Location))
                {
                    break;
                }
                if (canvas != null && canvas.AutoScroll && ScrollBar.Scroll(canvas, e.Delta))
                {
                    break;
                }
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hover != null && pressed == null)
            {
                hover.RaiseMouseLeave();
                hover = null;
                hoverNode = null;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            inputSerial++;
            // The press takes the focus before an open popup hears of it, so a popup closed by a
            // press outside it has first lost the focus, as on any focus loss (an edit box keeps
            // what was typed).
            base.Focus();
            Popup.MouseEvent(PointToScreen(e.Location), true);
            if (Captured(e, null, e.Location))
            {
                return;
            }
            UpdateHover(e.Location);
            Node hit;
            Widget widget = HitAt(e.Location, out hit);
            if (widget == null || pressed != null)
            {
                return;
            }
            Widget previousFocus = focus;
            Focus = widget;
            Size area = SystemInformation.DoubleClickSize;
            doubleClick = widget.TakesDoubleClick && widget == lastClickWidget && e.Button == MouseButtons.Left
                && (DateTime.Now - lastClickTime).TotalMilliseconds <= SystemInformation.DoubleClickTime
                && Math.Abs(e.X - lastClickPoint.X) <= area.Width && Math.Abs(e.Y - lastClickPoint.Y) <= area.Height;
            pressed = widget;
            pressedHit = hit;
            pressPoint = e.Location;
            dragging = false;
            Widget.RaiseGlobalMouse(widget, hit, e.Button == MouseButtons.Right, true);
            widget.RaiseMouseDown(hit, previousFocus, widget.LocalState(e.Location, e.Button));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Popup.MouseEvent(PointToScreen(e.Location), false);
            Widget widget = pressed;
            if (widget == null)
            {
                return;
            }
            pressed = null;
            Widget.RaiseGlobalMouse(null, null, false, false);
            if (dragging)
            {
                dragging = false;
                widget.RaiseEndDrag(false);
            }
            else
            {
                Node hit;
                Widget released = HitAt(e.Location, out hit);
                if (released != widget && released != null && !doubleClick)
                {
                    // The press put another widget under the pointer (such as the handles of the
                    // block it selected): a second press there completes a double-click.
                    lastClickWidget = released;
                    lastClickPoint = e.Location;
                    lastClickTime = DateTime.Now;
                }
                else if (released == widget)
                {
                    bool right = e.Button == MouseButtons.Right;
                    if (doubleClick)
                    {
                        lastClickWidget = null;
                        widget.RaiseDoubleClick(hit, widget.LocalState(e.Location, e.Button));
                    }
                    else
                    {
                        lastClickWidget = widget;
                        lastClickPoint = e.Location;
                        lastClickTime = DateTime.Now;
                        widget.RaiseClick(hit, right);
                        widget.RaiseClickEx(hit, widget.LocalState(e.Location, e.Button));
                    }
                }
            }
            widget.RaiseMouseUp();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            inputSerial++;
            if (pressed != null && dragging && e.KeyCode == Keys.Escape)
            {
                Widget widget = pressed;
                pressed = null;
                dragging = false;
                widget.RaiseEndDrag(true);
                e.Handled = true;
                return;
            }
            if (Captured(null, e, Point.Round(MouseClientPosition)))
            {
                e.Handled = true;
                return;
            }
            if (focus != null)
            {
                focus.RaiseKeyDown(e);
                for (Node node = focus.Parent; node != null && !e.Handled; node = node.Parent)
                {
                    Widget widget = node as Widget;
                    if (widget != null)
                    {
                        widget.RaiseKeyDownContained(focus, e);
                    }
                }
            }
            if (e.KeyCode == Keys.Tab)
            {
                // Mono's X11 keyboard gives Tab its character only while an input method is open, so
                // the host types it into the widget that took the key and drops the one that may
                // follow; a Tab that moves the focus types nothing.
                if (e.Handled)
                {
                    if (!e.Control && !e.Alt)
                    {
                        OnKeyPress(new KeyPressEventArgs('\t'));
                    }
                }
                else
                {
                    Widget next = GetNextWidget(!e.Shift, out _);
                    if (next != null)
                    {
                        Focus = next;
                    }
                }
                e.SuppressKeyPress = true;
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (focus != null)
            {
                focus.RaiseKeyUp(e);
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (focus != null)
            {
                focus.RaiseKeyPress(e);
            }
        }

        /// <summary>
        /// The tab stop after (or before) the focused widget, in tree order; wrapped tells whether the
        /// search went round the end.
        /// </summary>
        public Widget GetNextWidget(bool forward, out bool wrapped)
        {
            List<Widget> stops = new List<Widget>();
            CollectTabStops(modal ?? root, stops);
            wrapped = false;
            if (stops.Count == 0)
            {
                return null;
            }
            int index = stops.IndexOf(focus) + (forward ? 1 : -1);
            if (focus == null || !stops.Contains(focus))
            {
                index = forward ? 0 : stops.Count - 1;
            }
            if (index < 0 || index >= stops.Count)
            {
                wrapped = true;
                index = (index + stops.Count) % stops.Count;
            }
            return stops[index];
        }

        private static void CollectTabStops(Node node, List<Widget> stops)
        {
            Widget widget = node as Widget;
            if (widget != null && widget.TabStop && !widget.ReadProtect)
            {
                stops.Add(widget);
            }
            foreach (Node child in node.Children)
            {
                if (child.Visible)
                {
                    CollectTabStops(child, stops);
                }
            }
        }
    }
}
