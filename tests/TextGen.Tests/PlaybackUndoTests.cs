using System;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary;
using Xunit;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    public sealed class PlaybackUndoTests : IDisposable
    {
        private readonly Drive drive = new Drive();
        private readonly TitlerEditor editor;

        public PlaybackUndoTests()
        {
            drive.Form.ClientSize = new Size(1024, 700);
            editor = new TitlerEditor(drive.Host.StyleSheet, null);
            TimelineEditor.RulerFormat format = new TimelineEditor.RulerFormat();
            format.Formatter = new FrameTimecodeFormatter(30);
            editor.SetRulerFormat(format);
            editor.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.FillParent);
            drive.Host.RootWidget.Add(editor);
            editor.DataContext = new Titler();
            drive.Host.LayoutWidgets();
            Application.DoEvents();
        }

        public void Dispose()
        {
            drive.Dispose();
        }

        private Titler Document
        {
            get { return (Titler)editor.AttachedProperty; }
        }

        private TimelineEditor Timeline
        {
            get { return (TimelineEditor)editor.Skin.FindChildById("timeline", true); }
        }

        private CanvasNode Preview
        {
            get { return (CanvasNode)editor.Skin.FindChildById("preview", true); }
        }

        private PlayState Clock
        {
            get { return (PlayState)typeof(TimelineEditor).GetField("playState", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Timeline); }
        }

        private void Wait(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private int Steps
        {
            get { return ((System.Collections.IList)typeof(WidgetHost).GetField("undoSteps", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(drive.Host)).Count; }
        }

        private void Show(string what)
        {
            Titler t = Document;
            string s = what + ": steps " + Steps + " blocks " + t.MetaTextNodes.Count;
            foreach (var n in t.MetaTextNodes) s += " [" + n.ContextDescription + " @" + n.EdTransform.Offset.X + "," + n.EdTransform.Offset.Y + "]";
            Console.Error.WriteLine(s + " focus " + drive.Host.Focus);
        }

        [Fact]
        public void Explore()
        {
            Show("start");
            drive.Click(Preview, 300, 150);
            drive.Click(Preview, 300, 150);
            Show("dbl");
            drive.Key(Keys.Escape);
            Show("esc");
            drive.Drag(Preview, 320, 160, 60, 40);
            Show("drag");
            Console.Error.WriteLine("capture " + drive.Host.HasCapture + " idx " + typeof(WidgetHost).GetField("undoIndex", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(drive.Host));
            editor.Changed += (ed, ch) => Console.Error.WriteLine("CHANGED " + ch.Category + " " + ch.UndoHint + " steps " + Steps + string.Join(" < ", Array.FindAll(Environment.StackTrace.Split((char)10), l => l.Contains("TextGen") && !l.Contains("Tests")).Select(l => l.Trim().Split((char)32)[1].Replace("CalsaVel.RaldaVo.TextGen.", "")).ToArray()));
            drive.Key(Keys.Z | Keys.Control);
            Show("undo1");
            Console.Error.WriteLine("capture " + drive.Host.HasCapture + " idx " + typeof(WidgetHost).GetField("undoIndex", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(drive.Host));
            editor.RequestUndoRedo(editor, false);
            Show("direct undo");
            drive.Key(Keys.Z | Keys.Control);
            Show("undo2");
            drive.Key(Keys.Y | Keys.Control);
            Show("redo");
        }
    }
}
