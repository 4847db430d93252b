/*
 * Fills a form with a single WidgetHost docked to its whole client area and exposes that host for
 * callers to populate with widgets.
 */
using System.Windows.Forms;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// A form filled by one <see cref="WidgetHost"/>.
    /// </summary>
    public class WidgetHostForm : Form
    {
        private readonly WidgetHost host;

        public WidgetHostForm(StyleSheet styleSheet)
        {
            host = new WidgetHost(styleSheet);
            host.Dock = DockStyle.Fill;
            Controls.Add(host);
        }

        public WidgetHost Host
        {
            get { return host; }
        }
    }
}
