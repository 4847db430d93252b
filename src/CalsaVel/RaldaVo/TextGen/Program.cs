using System;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary;

namespace CalsaVel.RaldaVo.TextGen
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            WidgetHostForm form = new WidgetHostForm(new StyleSheet());
            form.Text = "TextGen";
            form.ClientSize = new System.Drawing.Size(1024, 700);
            TitlerEditor editor = OpenTitler(form.Host, new Titler());
            // The view the document keeps is restored once the panes have their sizes.
            form.Shown += delegate { editor.RestoreView(); };
            Application.Run(form);
        }

        /// <summary>
        /// Fills the host with a titler editor, its ruler in frame timecode and its frame 16:9
        /// (1920x1080, square pixels), on the document.
        /// </summary>
        public static TitlerEditor OpenTitler(WidgetHost host, Titler titler)
        {
            TitlerEditor editor = new TitlerEditor(host.StyleSheet, null);
            // The preview renders on the UI thread: under Mono, System.Drawing lays text out through
            // pango, which two threads must not use at once, and the UI thread draws text too.
            editor.AsyncRendering = false;
            editor.Box.ContentRectangle = new CoreGraphics.Layout.LayoutRectangle(CoreGraphics.Layout.LayoutRectangle.Preset.FillParent);
            TimelineEditor.RulerFormat rulerFormat = new TimelineEditor.RulerFormat();
            rulerFormat.Formatter = new FrameTimecodeFormatter(30);
            editor.SetRulerFormat(rulerFormat);
            editor.SetDisplayAspect(1920, 1080, 1.0);
            host.RootWidget.Add(editor);
            editor.DataContext = titler;
            return editor;
        }
    }
}
