/*
 * Drives a real WidgetHostForm from tests by calling the host's non-public mouse and key handlers
 * through reflection, in the order a user's device would give them. The constructor shows the form
 * and pumps messages. Add places widgets in the root widget. The pointer methods lay out first,
 * convert a node-local point and send a move before the press. Call is the one reflection path
 * every event takes, while Modifiers writes process-wide keyboard state that Control.ModifierKeys
 * reads.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    /// <summary>
    /// Opens a real WidgetHostForm and feeds the host the input events a user's mouse and keyboard give it.
    /// </summary>
    public sealed class Drive : IDisposable
    {
        /// <summary>
        /// The shown form whose Host receives every event sent by this class; Dispose closes and
        /// disposes it.
        /// </summary>
        public readonly WidgetHostForm Form;

        /// <summary>
        /// Drives another host, such as a popup's; disposing it leaves that host alone.
        /// </summary>
        public sealed class Other
        {
            /// <summary>
            /// The host this instance sends events to; it is never closed or disposed here.
            /// </summary>
            private readonly WidgetHost host;

            public Other(WidgetHost host)
            {
                this.host = host;
            }

            public void Click(CanvasNode node, float x, float y)
            {
                // Unlike Drive.Click, no layout pass runs first, so the node must already be laid
                // out in this host. The point is rounded, not truncated.
                Point p = Point.Round(node.Convert(new PointF(x, y), (uint)CoordinateSpace.Local, null));
                MouseEventArgs args = new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0);
                // A move with no button comes first so the host knows where the pointer is before
                // the press arrives.
                Call(host, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
                Call(host, "OnMouseDown", args);
                Call(host, "OnMouseUp", args);
                // Pumps pending messages so work the handlers queued on the form runs before the
                // test checks the result.
                Application.DoEvents();
            }
        }

        public Drive()
        {
            Form = new WidgetHostForm(new StyleSheet());
            // A fixed 400 by 300 client area, so widgets placed by Add at left 10 and width 200
            // fit inside it.
            Form.ClientSize = new Size(400, 300);
            Form.Show();
            // Pumps the messages from Show so the form is fully shown before any event is sent.
            Application.DoEvents();
        }

        public WidgetHost Host
        {
            get { return Form.Host; }
        }

        public T Add<T>(T widget, int top, int height) where T : Widget
        {
            // Replaces the widget's content rectangle with a fixed box: left 10, width 200, and
            // the given top and height.
            widget.Box.ContentRectangle = new CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout.LayoutRectangle();
            widget.Box.ContentRectangle.Left = new CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout.LayoutValue(10);
            widget.Box.ContentRectangle.Top = new CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout.LayoutValue(top);
            widget.Box.ContentRectangle.Width = new CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout.LayoutValue(200);
            widget.Box.ContentRectangle.Height = new CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout.LayoutValue(height);
            Host.RootWidget.Add(widget);
            // Lays out right away, so the widget's geometry is ready for Convert in the pointer
            // methods.
            Host.LayoutWidgets();
            return widget;
        }

        /// <summary>
        /// Presses and releases a mouse button at a point of the node, given in its local space.
        /// </summary>
        public void Click(CanvasNode node, float x, float y, MouseButtons button = MouseButtons.Left)
        {
            // Lays out first, so the node's conversion uses its current placement.
            Host.LayoutWidgets();
            PointF p = node.Convert(new PointF(x, y), (uint)CoordinateSpace.Local, null);
            // Casting truncates, unlike the rounding in Drag and Wheel, so a converted x of 12.7
            // is sent as 12 here but as 13 there.
            MouseEventArgs args = new MouseEventArgs(button, 1, (int)p.X, (int)p.Y, 0);
            Call(Host, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, (int)p.X, (int)p.Y, 0));
            Call(Host, "OnMouseDown", args);
            Call(Host, "OnMouseUp", args);
            Application.DoEvents();
        }

        /// <summary>
        /// Presses at a point of the node, moves by (dx, dy) in steps and releases; Escape before the
        /// release cancels the drag.
        /// </summary>
        public void Drag(CanvasNode node, float x, float y, int dx, int dy, bool cancel = false, MouseButtons button = MouseButtons.Left)
        {
            Host.LayoutWidgets();
            Point p = Point.Round(node.Convert(new PointF(x, y), (uint)CoordinateSpace.Local, null));
            Call(Host, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
            Call(Host, "OnMouseDown", new MouseEventArgs(button, 1, p.X, p.Y, 0));
            // Four moves carry the pressed button. Integer division puts them at quarter steps:
            // for dx = 10 the x offsets are 2, 5, 7 and 10, so the last move lands exactly on dx.
            // For dx = -10 they are -2, -5, -7 and -10.
            for (int i = 1; i <= 4; i++)
            {
                Call(Host, "OnMouseMove", new MouseEventArgs(button, 0, p.X + dx * i / 4, p.Y + dy * i / 4, 0));
            }
            if (cancel)
            {
                // Escape is sent while the button is still down, before the release that ends the
                // drag.
                Key(Keys.Escape);
            }
            // The release is sent at the end point even when the drag was cancelled.
            Call(Host, "OnMouseUp", new MouseEventArgs(button, 1, p.X + dx, p.Y + dy, 0));
            Application.DoEvents();
        }

        public void Wheel(CanvasNode node, float x, float y, int delta)
        {
            Host.LayoutWidgets();
            Point p = Point.Round(node.Convert(new PointF(x, y), (uint)CoordinateSpace.Local, null));
            Call(Host, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
            // The wheel event goes to the point the move just announced; no message pump follows.
            Call(Host, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, delta));
        }

        public void Key(Keys key)
        {
            Call(Host, "OnKeyDown", new KeyEventArgs(key));
            Call(Host, "OnKeyUp", new KeyEventArgs(key));
            Application.DoEvents();
        }

        /// <summary>
        /// Holds the given modifiers, as Mono's X11 keyboard state reports them to Control.ModifierKeys.
        /// </summary>
        public static void Modifiers(Keys modifiers)
        {
            // Reads private fields of the X11 back end of System.Windows.Forms by name. Where that
            // type or those fields are absent, a null result makes the following lines throw.
            Type x11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11");
            object keyboard = x11.GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
            byte[] state = (byte[])keyboard.GetType().GetField("key_state_table", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(keyboard);
            // Each call sets both modifier entries: a modifier missing from the mask is written as
            // released, so Modifiers(Keys.None) clears both.
            state[0x10] = (byte)((modifiers & Keys.Shift) != 0 ? 0x80 : 0);
            state[0x11] = (byte)((modifiers & Keys.Control) != 0 ? 0x80 : 0);
        }

        public static void Call(Control control, string method, EventArgs args)
        {
            // Finds a non-public instance method whose single parameter type is exactly the
            // runtime type of args. If none exists, GetMethod returns null and the Invoke call
            // throws. An exception thrown inside the handler arrives wrapped in a
            // TargetInvocationException.
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { args.GetType() }, null)
                .Invoke(control, new object[] { args });
        }

        public void Dispose()
        {
            // Closes the form before disposing it.
            Form.Close();
            Form.Dispose();
        }
    }
}
