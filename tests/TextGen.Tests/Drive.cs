using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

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
        public readonly WidgetHostForm Form;

        public Drive()
        {
            Form = new WidgetHostForm(new StyleSheet());
            Form.ClientSize = new Size(400, 300);
            Form.Show();
            Application.DoEvents();
        }

        public WidgetHost Host
        {
            get { return Form.Host; }
        }

        public T Add<T>(T widget, int top, int height) where T : Widget
        {
            widget.Box.ContentRectangle = new CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout.LayoutRectangle();
            widget.Box.ContentRectangle.Left = new CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout.LayoutValue(10);
            widget.Box.ContentRectangle.Top = new CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout.LayoutValue(top);
            widget.Box.ContentRectangle.Width = new CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout.LayoutValue(200);
            widget.Box.ContentRectangle.Height = new CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout.LayoutValue(height);
            Host.RootWidget.Add(widget);
            Host.LayoutWidgets();
            return widget;
        }

        /// <summary>
        /// Presses and releases a mouse button at a point of the node, given in its local space.
        /// </summary>
        public void Click(CanvasNode node, float x, float y, MouseButtons button = MouseButtons.Left)
        {
            Host.LayoutWidgets();
            PointF p = node.Convert(new PointF(x, y), 1u, null);
            MouseEventArgs args = new MouseEventArgs(button, 1, (int)p.X, (int)p.Y, 0);
            Call(Host, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, (int)p.X, (int)p.Y, 0));
            Call(Host, "OnMouseDown", args);
            Call(Host, "OnMouseUp", args);
            Application.DoEvents();
        }

        public void Key(Keys key)
        {
            Call(Host, "OnKeyDown", new KeyEventArgs(key));
            Call(Host, "OnKeyUp", new KeyEventArgs(key));
            Application.DoEvents();
        }

        public static void Call(Control control, string method, EventArgs args)
        {
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { args.GetType() }, null)
                .Invoke(control, new object[] { args });
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
        }
    }
}
