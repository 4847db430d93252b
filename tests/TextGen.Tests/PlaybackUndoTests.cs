/*
 * Opens a TitlerEditor through Program.OpenTitler in a Drive host and works its transport,
 * timeline keys, rendered preview and undo stack by sending clicks and key events to the host.
 * Helper properties look up the document, timeline and preview afresh on each access. Wait pumps
 * the message loop so that timers and posted calls take effect before a test reads Time, Playing
 * or the rendered image. Most tests first add a block with AddTextBlock, which double-clicks an
 * empty spot of the preview.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary;
using Xunit;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    /// <summary>
    /// Transport, animation, preview rendering and undo of a TitlerEditor opened the way Program
    /// opens it.
    /// </summary>
    public sealed class PlaybackUndoTests : IDisposable
    {
        private readonly Drive drive = new Drive();
        private readonly TitlerEditor editor;

        public PlaybackUndoTests()
        {
            drive.Form.ClientSize = new Size(1024, 700);
            editor = Program.OpenTitler(drive.Host, new Titler());
            drive.Host.LayoutWidgets();
            Application.DoEvents();
        }

        public void Dispose()
        {
            drive.Dispose();
        }

        private Titler Document
        {
            // Read from the editor on each access instead of holding the Titler given to
            // OpenTitler.
            get { return (Titler)editor.AttachedProperty; }
        }

        private TimelineEditor Timeline
        {
            get { return (TimelineEditor)editor.Skin.FindChildById("timeline", true); }
        }

        private MetaTextDirectEditor Preview
        {
            get { return (MetaTextDirectEditor)editor.Skin.FindChildById("preview", true); }
        }

        private bool Playing
        {
            // The timeline's own PlayState sits in a private field and is read by reflection.
            get { return ((PlayState)typeof(TimelineEditor).GetField("playState", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Timeline)).Playing; }
        }

        private double Time
        {
            get { return Document.AnimationTimeline.Time; }
        }

        /// <summary>
        /// Lets timers and the calls posted to the UI thread run.
        /// </summary>
        private void Wait(int milliseconds)
        {
            // Pumps messages every 10 ms until the wall-clock time is up, so timer ticks handed to
            // the UI thread can run in between; the sleep keeps the loop from spinning.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private void ClickTransport(string id)
        {
            drive.Click((CanvasNode)Preview.Skin.FindChildById(id, true), 5, 5);
        }

        private void ClickTimeline()
        {
            CanvasNode rows = (CanvasNode)Timeline.Skin.FindChildById("label_empty", true);
            drive.Click(rows, 5, 5);
        }

        private void Type(string text)
        {
            foreach (char c in text)
            {
                // Each character sends a key down for its upper-case letter, whose char code
                // equals the Keys value for letters, then a key press with the character as typed.
                // For example, "b" gives Keys.B and then 'b'.
                Drive.Call(drive.Host, "OnKeyDown", new KeyEventArgs((Keys)char.ToUpperInvariant(c)));
                Drive.Call(drive.Host, "OnKeyPress", new KeyPressEventArgs(c));
            }
            Application.DoEvents();
        }

        /// <summary>
        /// Double-clicks the preview where there is no text: a new block with its sample text.
        /// </summary>
        private MetaTextNode AddTextBlock()
        {
            // The two clicks at one point form the double click, and Escape ends the text editing
            // it starts. The wait gives timers and posted calls time to run.
            drive.Click(Preview, 300, 150);
            drive.Click(Preview, 300, 150);
            drive.Key(Keys.Escape);
            Wait(400);
            return Document.MetaTextNodes[Document.MetaTextNodes.Count - 1];
        }

        /// <summary>
        /// The mean column of the bright pixels of the rendered image the preview shows.
        /// </summary>
        private double RenderedTextColumn()
        {
            // Samples every second row and column, a quarter of the pixels, and counts those whose
            // green exceeds 128 as text. Bright samples at x = 100 and 104 give 102. More than 20
            // such samples must be found.
            Wait(500);
            ImageLock image = (ImageLock)typeof(MetaTextDirectEditor).GetField("imageLayer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Preview);
            Assert.NotNull(image);
            double sum = 0;
            int count = 0;
            Bitmap bitmap = image.Bitmap;
            for (int y = 0; y < bitmap.Height; y += 2)
            {
                for (int x = 0; x < bitmap.Width; x += 2)
                {
                    if (bitmap.GetPixel(x, y).G > 128)
                    {
                        sum += x;
                        count++;
                    }
                }
            }
            Assert.True(count > 20, "the preview shows no rendered text");
            return sum / count;
        }

        [Fact]
        public void PreviewButtonsAndTimelineKeysPlayPauseAndStop()
        {
            ClickTransport("play");
            Wait(500);
            Assert.True(Playing);
            Assert.InRange(Time, 0.2, 2);
            ClickTransport("pause");
            double paused = Time;
            Wait(200);
            Assert.False(Playing);
            Assert.Equal(paused, Time);
            // Play goes on from the pause; stop takes the cursor back to where play started.
            ClickTransport("play");
            Wait(200);
            Assert.True(Time > paused);
            ClickTransport("stop");
            Assert.False(Playing);
            Assert.Equal(paused, Time);

            ClickTimeline();
            drive.Key(Keys.Space);
            Wait(300);
            Assert.True(Playing);
            // Return stops without rewinding, so the time stays past 0.1. Shift+Space then starts
            // again from zero, which is why the time is at most 0.3 after 100 ms.
            drive.Key(Keys.Return);
            Assert.False(Playing);
            Assert.True(Time > 0.1);
            drive.Key(Keys.Space | Keys.Shift);
            Wait(100);
            Assert.InRange(Time, 0, 0.3);
            drive.Key(Keys.Space);
            Assert.False(Playing);
            drive.Key(Keys.End);
            Assert.Equal(Document.AnimationTimeline.Range, Time);
            drive.Key(Keys.Home);
            Assert.Equal(0, Time);
        }

        [Fact]
        public void PlaybackStopsAtTheEndOfTheDocument()
        {
            // Starting 0.2 before the end and waiting 700 ms lets play run past the end; it must
            // stop, with the time clamped at Range.
            Timeline.SetCursorPosition(Document.AnimationTimeline.Range - 0.2);
            ClickTransport("play");
            Wait(700);
            Assert.False(Playing);
            Assert.Equal(Document.AnimationTimeline.Range, Time);
        }

        [Fact]
        public void AnAnimatedPositionMovesTheBlockInTheRenderedPreviewAsTheCursorMoves()
        {
            MetaTextNode block = AddTextBlock();
            double x = block.EdTransform.Offset.X;
            // A value row on the block's X offset gets a curve whose first point is x - 3 and
            // whose point added at time 1 is x + 3. Reassigning DataContext hands the timeline the
            // changed animation.
            Timeline.ValueRow row = (Timeline.ValueRow)Document.AnimationTimeline.AddRow(Document, "MetaTextNodes.[0].EdTransform.Offset.X", false, true);
            CompositeCurve curve = new CompositeCurve(new ControlValue(), true);
            row.Initialize(null, curve, null, true, false, null);
            curve.Points[0].Value = x - 3;
            curve.Points[curve.AddPointAt(1)].Value = x + 3;
            // The nominal range starts at x - 3 with 6, the distance between the two point values.
            row.NominalRange = new Range(x - 3, 6);
            Timeline.DataContext = Document.AnimationTimeline;

            // The preview has the focus and hands the transport keys on to the timeline.
            drive.Key(Keys.Home);
            double left = RenderedTextColumn();
            Assert.Equal(x - 3, block.EdTransform.Offset.X, 3);
            drive.Key(Keys.End);
            Assert.Equal(x + 3, block.EdTransform.Offset.X, 3);
            // At the end, the text must be rendered more than 50 pixels further right than at the
            // start.
            Assert.True(RenderedTextColumn() > left + 50);
        }

        [Fact]
        public void UndoTwiceAndRedoOnceAfterATextChangeAndAMove()
        {
            MetaTextNode block = AddTextBlock();
            string text = block.ContextDescription;
            PointF middle = new PointF(300, 150);
            // The double click lands 40 right of and 10 below the point where the block was added,
            // entering its text editing. "Z" changes the text, and Escape leaves editing.
            drive.Click(Preview, middle.X + 40, middle.Y + 10);
            drive.Click(Preview, middle.X + 40, middle.Y + 10);
            Type("Z");
            drive.Key(Keys.Escape);
            Wait(400);
            string changed = Document.MetaTextNodes[0].ContextDescription;
            Assert.NotEqual(text, changed);
            double y = Document.MetaTextNodes[0].EdTransform.Offset.Y;
            drive.Click(Preview, middle.X + 40, middle.Y + 10);
            // The click selects the block and the drag moves it 80 pixels down. Undo then comes
            // off in reverse, the move first and then the text, and redo brings back only the
            // text.
            drive.Drag(Preview, middle.X + 40, middle.Y + 10, 0, 80);
            Assert.True(Math.Abs(Document.MetaTextNodes[0].EdTransform.Offset.Y - y) > 0.5);

            drive.Key(Keys.Z | Keys.Control);
            Assert.Equal(y, Document.MetaTextNodes[0].EdTransform.Offset.Y, 4);
            Assert.Equal(changed, Document.MetaTextNodes[0].ContextDescription);
            drive.Key(Keys.Z | Keys.Control);
            Assert.Equal(text, Document.MetaTextNodes[0].ContextDescription);
            Wait(400);
            drive.Key(Keys.Y | Keys.Control);
            Assert.Equal(changed, Document.MetaTextNodes[0].ContextDescription);
            Assert.Equal(y, Document.MetaTextNodes[0].EdTransform.Offset.Y, 4);
        }

        [Fact]
        public void UndoBringsBackNoBlockDimmedByAnEdit()
        {
            AddTextBlock();
            // The double click at a second spot starts an edit there; after undo, every block must
            // be back at an OpacityAux of 1.0.
            drive.Click(Preview, 380, 290);
            drive.Click(Preview, 380, 290);
            Wait(400);
            Type("Beta");
            drive.Key(Keys.Escape);
            Wait(400);
            drive.Key(Keys.Z | Keys.Control);
            Wait(400);
            Assert.All(Document.MetaTextNodes, node => Assert.Equal(1.0, node.OpacityAux));
        }

        [Fact]
        public void TheFirstUndoBringsBackTheDocumentAsAttached()
        {
            AddTextBlock();
            // The first undo after adding a block returns to the empty document, animation rows
            // included, and redo restores the block.
            drive.Key(Keys.Z | Keys.Control);
            Assert.Empty(Document.MetaTextNodes);
            Assert.Null(Document.AnimationTimeline.FindRow(Document, "MetaTextNodes.[0]", true));
            drive.Key(Keys.Y | Keys.Control);
            Assert.Single(Document.MetaTextNodes);
        }

        [Fact]
        public void UndoStopsPlaybackAndIsRefusedWhileTheMouseIsHeld()
        {
            AddTextBlock();
            drive.Key(Keys.Space);
            Wait(200);
            // Mouse down at host point 700, 600 holds the button, and Ctrl+Z is ignored while it
            // is held. After mouse up, the same key both stops the playback begun with Space and
            // undoes the block.
            Drive.Call(drive.Host, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 700, 600, 0));
            drive.Key(Keys.Z | Keys.Control);
            Assert.Single(Document.MetaTextNodes);
            Drive.Call(drive.Host, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 700, 600, 0));
            drive.Key(Keys.Z | Keys.Control);
            Assert.False(Playing);
            Assert.Empty(Document.MetaTextNodes);
        }

        [Fact]
        public void YWithoutControlDoesNotRedo()
        {
            AddTextBlock();
            drive.Key(Keys.Z | Keys.Control);
            // After an undo, Y alone must not redo.
            drive.Key(Keys.Y);
            Assert.Empty(Document.MetaTextNodes);
        }
    }
}
