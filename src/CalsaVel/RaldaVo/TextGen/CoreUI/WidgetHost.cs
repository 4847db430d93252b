using System;
using System.Collections.Generic;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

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
        private Point lastClickPoint;
        private DateTime lastClickTime;

        public WidgetHost(StyleSheet styleSheet)
        {
            this.styleSheet = styleSheet;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(235, 235, 235);
            RootWidget = new Widget();
        }

        public StyleSheet StyleSheet
        {
            get { return styleSheet; }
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
                if (old != null && old != value)
                {
                    old.RaiseLeaveModal();
                }
            }
        }

        /// <summary>
        /// The widget that takes the focus when a popup gives it back.
        /// </summary>
        public Widget DefaultWidget { get; set; }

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
        /// Moves the point drag deltas are measured from by delta, so the next deltas are counted
        /// from where the pointer is now.
        /// </summary>
        public void UpdateDragAnchor(Point delta)
        {
            pressPoint.Offset(delta);
        }

        /// <summary>
        /// Puts the pointer at a point in world space and measures drag deltas from there.
        /// </summary>
        public void ResetMouseAnchor(Point point)
        {
            pressPoint = point;
            Cursor.Position = PointToScreen(point);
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
        }

        /// <summary>
        /// The topmost widget under the point that takes the hit, with the node it hit.
        /// </summary>
        private Widget FindHit(Widget widget, PointF point, out Node hit)
        {
            hit = null;
            if (!widget.Visible)
            {
                return null;
            }
            List<Widget> inner = new List<Widget>();
            CollectWidgets(widget, inner);
            for (int i = inner.Count - 1; i >= 0; i--)
            {
                Widget found = FindHit(inner[i], point, out hit);
                if (found != null)
                {
                    return found;
                }
            }
            if (widget.WorldRectangle.Contains(point))
            {
                hit = widget.HitTest(point, false);
                if (hit != null)
                {
                    return widget;
                }
            }
            return null;
        }

        /// <summary>
        /// The widgets in node's visible subtree that are not inside another widget, in drawing order.
        /// </summary>
        private static void CollectWidgets(Node node, List<Widget> found)
        {
            foreach (Node child in node.Children)
            {
                if (!child.Visible)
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
                    CollectWidgets(child, found);
                }
            }
        }

        private Widget HitAt(Point point, out Node hit)
        {
            LayoutWidgets();
            return FindHit(modal ?? root, point, out hit);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (pressed != null)
            {
                Size slop = pressed.DragSlop;
                if (!dragging && (Math.Abs(e.X - pressPoint.X) > slop.Width || Math.Abs(e.Y - pressPoint.Y) > slop.Height))
                {
                    dragging = true;
                    pressed.RaiseBeginDrag(pressedHit);
                }
                if (dragging)
                {
                    pressed.RaiseDrag(new Point(e.X - pressPoint.X, e.Y - pressPoint.Y), pressed.LocalState(e.Location, e.Button));
                }
                return;
            }
            UpdateHover(e.Location);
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
                if (widget != null && widget.OnMouseWheel(hit as CanvasNode, e.Delta, widget.LocalState(e.Location, e.Button).Location))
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
            Popup.MouseEvent(PointToScreen(e.Location), true);
            base.Focus();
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
            if (dragging)
            {
                dragging = false;
                widget.RaiseEndDrag(false);
            }
            else
            {
                Node hit;
                if (HitAt(e.Location, out hit) == widget)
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
                    }
                    if (right)
                    {
                        ShowContextMenu(widget, hit, e.Location);
                    }
                }
            }
            widget.RaiseMouseUp();
        }

        /// <summary>
        /// Shows the menu of the nearest editor at or above the widget; the editor hears which item was
        /// chosen, or that the menu closed without a choice.
        /// </summary>
        private void ShowContextMenu(Widget widget, Node hit, Point location)
        {
            Editor editor = widget as Editor ?? widget.GetParentOfType(typeof(Editor)) as Editor;
            ContextMenu menu = editor != null ? editor.CreateContextMenu(hit) : null;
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
                    editor.OnContextMenuSelect((MenuItem)sender, hit);
                };
            }
            menu.Collapse += delegate
            {
                BeginInvoke(new MethodInvoker(delegate
                {
                    if (!chosen)
                    {
                        editor.OnContextMenuDismiss(hit);
                    }
                }));
            };
            menu.Show(this, location);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (pressed != null && dragging && e.KeyCode == Keys.Escape)
            {
                Widget widget = pressed;
                pressed = null;
                dragging = false;
                widget.RaiseEndDrag(true);
                e.Handled = true;
                return;
            }
            for (Node node = focus; node != null && !e.Handled; node = node.Parent)
            {
                Widget widget = node as Widget;
                if (widget != null)
                {
                    widget.RaiseKeyDown(e);
                }
            }
            if (!e.Handled && e.KeyCode == Keys.Tab)
            {
                bool wrapped;
                Widget next = GetNextWidget(!e.Shift, out wrapped);
                if (next != null)
                {
                    Focus = next;
                }
                e.Handled = true;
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
