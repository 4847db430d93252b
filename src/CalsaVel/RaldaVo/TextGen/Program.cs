using System;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            StyleSheet styleSheet = new StyleSheet();
            WidgetHostForm form = new WidgetHostForm(styleSheet);
            form.Text = "TextGen";
            form.ClientSize = new System.Drawing.Size(1024, 700);
            Application.Run(form);
        }
    }
}
