using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// Shows a form as a borderless popup at a screen position. The popup is dismissed when its form
    /// closes; a press outside it, or the form losing activation, closes it as an external dismissal.
    /// Afterwards its owner gets the focus back.
    /// </summary>
    public class Popup
    {
        public delegate void DismissHandler(object sender, Form popupForm, bool external);

        private static Popup open;

        private readonly Form form;
        private readonly DismissHandler dismissed;
        private bool external;
        private bool armed;

        public Popup(Form form, DismissHandler dismissed)
        {
            this.form = form;
            this.dismissed = dismissed;
        }

        public void Show(Point location, Size size, IntPtr owner, int msg)
        {
            form.FormBorderStyle = FormBorderStyle.None;
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual;
            form.TopMost = true;
            form.Bounds = new Rectangle(location, size);
            form.Deactivate += delegate { Dismiss(); };
            foreach (Control control in form.Controls)
            {
                // Tab reaches the popup's own key handling instead of moving the focus.
                control.PreviewKeyDown += delegate (object sender, PreviewKeyDownEventArgs e)
                {
                    e.IsInputKey |= e.KeyCode == Keys.Tab;
                };
            }
            form.FormClosed += delegate
            {
                if (open == this)
                {
                    open = null;
                }
                if (dismissed != null)
                {
                    dismissed(this, form, external);
                }
                WidgetHost host = Control.FromHandle(owner) as WidgetHost;
                if (host != null && msg == WidgetHost.FocusRestoreMsg)
                {
                    host.BeginInvoke(new MethodInvoker(host.RestoreFocus));
                }
            };
            if (open != null)
            {
                open.Dismiss();
            }
            open = this;
            form.Show();
            form.Bounds = new Rectangle(location, size);
            form.Activate();
            form.BeginInvoke(new MethodInvoker(delegate { armed = true; }));
        }

        private void Dismiss()
        {
            if (!form.IsDisposed && form.Visible)
            {
                external = true;
                form.Close();
            }
        }

        /// <summary>
        /// Tells the open popup of a mouse press or release at a screen point. A press outside the
        /// popup dismisses it, however the popup was opened; presses told before the message loop
        /// runs again belong to the input that opened it, so a caller reports that click here
        /// (down and up) to have it discarded.
        /// </summary>
        public static void MouseEvent(Point screen, bool down)
        {
            if (open != null && down && open.armed && !open.form.Bounds.Contains(screen))
            {
                open.Dismiss();
            }
        }
    }
}
