/*
 * These tests open a TitlerEditor the way Program does and work its timeline pane: curve points,
 * dropped blocks, row labels, block editing, the ruler and keyboard time moves. AddTextBlock
 * creates a block by double-clicking the preview and then pressing Escape. Animate adds a row to
 * the document's AnimationTimeline and assigns the timeline's DataContext again so the new row is
 * shown. Find walks the timeline's node tree for the first match, and Part lays widgets out before
 * looking up a child by id so that sizes are current. Drag and drop is simulated by calling the
 * host's OnDragOver and OnDragDrop with screen coordinates.
 */
using System;
using System.Drawing;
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
    /// The timeline pane of a TitlerEditor opened the way Program opens it, on a document with text
    /// blocks added by double-clicking the preview.
    /// </summary>
    public sealed class TimelineEditorTests : IDisposable
    {
        private readonly Drive drive = new Drive();
        private readonly TitlerEditor editor;
        private readonly Titler titler = new Titler();

        public TimelineEditorTests()
        {
            drive.Form.ClientSize = new Size(1024, 700);
            editor = Program.OpenTitler(drive.Host, titler);
            drive.Host.LayoutWidgets();
            Application.DoEvents();
        }

        public void Dispose()
        {
            drive.Dispose();
        }

        private TimelineEditor Timeline
        {
            // The editor is looked up again on each access instead of being stored.
            get { return (TimelineEditor)editor.Skin.FindChildById("timeline", true); }
        }

        private CanvasNode Part(Widget widget, string id)
        {
            // Layout runs before each lookup, because earlier steps may have changed rows or
            // sizes.
            drive.Host.LayoutWidgets();
            return (CanvasNode)widget.Skin.FindChildById(id, true);
        }

        private void AddTextBlock(float x, float y)
        {
            CanvasNode preview = (CanvasNode)editor.Skin.FindChildById("preview", true);
            drive.Click(preview, x, y);
            drive.Click(preview, x, y);
            // Escape closes the edit the double-click opened, which leaves the block with its
            // sample text.
            drive.Key(Keys.Escape);
        }

        /// <summary>
        /// Animates a property of the first text block the way the property pane's automation
        /// check does, and lets the timeline show the new row.
        /// </summary>
        private Timeline.Row Animate(string property)
        {
            string path = "MetaTextNodes.[0]." + property;
            // AddRow returns either a ValueRow or a KeyframeRow, and each is initialised in its
            // own way. The cast in the else branch throws for any other kind of row.
            Timeline.Row row = titler.AnimationTimeline.AddRow(titler, path, false, true);
            if (row is Timeline.ValueRow)
            {
                ((Timeline.ValueRow)row).Initialize(null, new CompositeCurve(new ControlValue(), true), null, true, false, null);
            }
            else
            {
                ((Timeline.KeyframeRow)row).Initialize();
            }
            // The same timeline is assigned again so the editor rebuilds its rows and shows the
            // new one.
            Timeline.DataContext = titler.AnimationTimeline;
            drive.Host.LayoutWidgets();
            return row;
        }

        [Fact]
        public void DoubleClickOnTheCurveAddsAPointAndDraggingMovesIt()
        {
            AddTextBlock(300, 150);
            Timeline.ValueRow opacity = (Timeline.ValueRow)Animate("Opacity");
            CompositeCurve curve = (CompositeCurve)opacity.BlockContainer.Function;
            CanvasNode client = Part(Find<EvaluatorEditor>(e => e.DataContext == opacity.BlockContainer), "client");
            // The value 1 runs along the top of the row.
            drive.Click(client, client.Dimensions.Width / 2, 1);
            // Two clicks at mid-width near the top of the row add a second point at position about
            // 0.5 with value 1.
            drive.Click(client, client.Dimensions.Width / 2, 1);
            Assert.Equal(2, curve.Points.Count);
            Assert.Equal(0.5, curve.Points[1].Position, 1);

            // Dragging that point 50 px right and half the row height down moves it later than
            // 0.55 and lowers its value below 0.8.
            drive.Drag(client, client.Dimensions.Width / 2, 1, 50, (int)(client.Dimensions.Height / 2));
            Assert.True(curve.Points[1].Position > 0.55);
            Assert.True(curve.Points[1].Value < 0.8);
        }

        [Fact]
        public void DroppingACurveOnARowAddsOneBlock()
        {
            AddTextBlock(300, 150);
            Timeline.ValueRow opacity = (Timeline.ValueRow)Animate("Opacity");
            TimelineEditor.BlockEditor root = Find<TimelineEditor.BlockEditor>(b => b.DataContext == opacity.BlockContainer);
            BlockCollectionItem item = BlockCollection.Instance.Items[0];
            // The block shown on entering lies under the pointer as it moves on.
            string[] steps = { "OnDragOver", "OnDragOver", "OnDragDrop" };
            for (int i = 0; i < steps.Length; i++)
            {
                drive.Host.LayoutWidgets();
                // Points local to the block editor are converted with a null target, then to
                // screen coordinates, because DragEventArgs carry screen positions. The first
                // event is at X 100 and the rest at X 110.
                Point at = drive.Host.PointToScreen(Point.Round(root.Convert(new PointF(i == 0 ? 100 : 110, 5), (uint)CoordinateSpace.Local, null)));
                Drive.Call(drive.Host, steps[i], new DragEventArgs(item, 0, at.X, at.Y, DragDropEffects.Copy, DragDropEffects.Copy));
            }
            // After the drop, a click at X 160 must not add a block of its own, and exactly one
            // block remains.
            drive.Click(root, 160, 5);
            Assert.Single(opacity.BlockContainer.Children);
        }

        [Fact]
        public void ACurveRunningPastItsRangeStaysInsideItsRow()
        {
            AddTextBlock(300, 150);
            Timeline.Row block = titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[0]", true);
            CanvasNode label = Find<TimelineEditor.RowLabel>(l => l.DataContext == block);
            CanvasNode time = Part(Timeline, "timeline");
            MetaTextCollectionItem slide = MetaTextCollection.Instance.Items.Find(i => i.Name == "Slide in");
            // The "Slide in" preset is dropped 240 px into the time area, level with the middle of
            // the block's own row label.
            PointF on = new PointF(time.WorldRectangle.Left + 240, label.WorldRectangle.Top + label.Dimensions.Height / 2);
            foreach (string step in new[] { "OnDragOver", "OnDragDrop" })
            {
                Point at = drive.Host.PointToScreen(Point.Round(on));
                Drive.Call(drive.Host, step, new DragEventArgs(slide, 0, at.X, at.Y, DragDropEffects.Copy, DragDropEffects.Copy));
            }
            drive.Host.LayoutWidgets();
            CanvasNode offs = Find<TimelineEditor.RowLabel>(l => l.DataContext is Timeline.Row && ((Timeline.Row)l.DataContext).Binding.Contains("EdTransform.Offset"));
            CanvasNode rows = Part(Timeline, "middlerows");

            // The host is drawn to a bitmap, and the area below the offset row down to the bottom
            // of the rows pane is scanned, 2 px in from each edge and leaving the last 20 px on
            // the right. A pixel whose blue exceeds its red by more than 60 counts as curve drawn
            // outside its row.
            Bitmap shot = new Bitmap(drive.Host.Width, drive.Host.Height);
            drive.Host.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
            for (int x = (int)time.WorldRectangle.Left; x < time.WorldRectangle.Right - 20; x++)
            {
                for (int y = (int)offs.WorldRectangle.Bottom + 2; y < rows.WorldRectangle.Bottom - 2; y++)
                {
                    Color c = shot.GetPixel(x, y);
                    Assert.False(c.B - c.R > 60, "curve below its row at " + x + "," + y);
                }
            }
        }

        [Fact]
        public void MuteTogglesTheRowAndDeletingATextBlockRowDeletesTheBlock()
        {
            AddTextBlock(300, 150);
            AddTextBlock(300, 300);
            Timeline.Row opacity = Animate("Opacity");
            // The mute part is clicked 4 px inside its corner.
            drive.Click(Part(Find<TimelineEditor.RowLabel>(l => l.DataContext == opacity), "mute"), 4, 4);
            Assert.True(opacity.Muted);

            Timeline.Row block = titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[1]", true);
            // Deleting the row of the second text block removes that block from MetaTextNodes.
            drive.Click(Part(Find<TimelineEditor.RowLabel>(l => l.DataContext == block), "delete"), 4, 4);
            Assert.Single(titler.MetaTextNodes);
        }

        [Fact]
        public void TheTimecodeFormatterLabelsSecondsAndFramesAndReadsThemBack()
        {
            FrameTimecodeFormatter formatter = new FrameTimecodeFormatter(30);
            // At 30 frames per second, 2.5 s is 2 s and 15 frames, so "2:15". 62 s is 1 minute, 2
            // s and 0 frames, so "1:02:00". The parse turns "2:15" back into 2.5.
            Assert.Equal("2:15", formatter.Convert(2.5, null, true));
            Assert.Equal("1:02:00", formatter.Convert(62, null, true));
            Assert.Equal(2.5, formatter.Convert("2:15", null), 6);
            formatter.GetRecommendedRulerSpacing(null, 1.2, 50, out double major, out _, out double fps, out _);
            Assert.Equal(2, major);
            Assert.Equal(30, fps);
        }

        /// <summary>
        /// Puts a curve block on the opacity row of the first text block, as Add Curve leaves it.
        /// </summary>
        private Block AddCurveBlock(double start, double length)
        {
            AddTextBlock(300, 150);
            Timeline.ValueRow opacity = (Timeline.ValueRow)Animate("Opacity");
            // The block runs from start for length, with a LinearRamp(0) curve, and is joined to
            // the opacity row's container.
            Block block = new Block(start, length, 1, new LinearRamp(0), Block.CombineMode.Join);
            opacity.BlockContainer.AddBlock(block, true);
            Timeline.DataContext = titler.AnimationTimeline;
            drive.Host.LayoutWidgets();
            return block;
        }

        [Fact]
        public void ClickingABlockSelectsItAndDeleteRemovesIt()
        {
            Block block = AddCurveBlock(0.4, 0.2);
            Timeline.ValueRow opacity = (Timeline.ValueRow)titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[0].Opacity", true);
            TimelineEditor.BlockEditor blockEditor = Find<TimelineEditor.BlockEditor>(e => e.AttachedProperty == block);
            drive.Click(blockEditor, blockEditor.Dimensions.Width / 2, blockEditor.Dimensions.Height / 2);
            // A click in the middle of the block selects it, giving a selection of 1, and Delete
            // then removes it from the container.
            Assert.Equal(1, blockEditor.Selection);
            drive.Key(Keys.Delete);
            Assert.DoesNotContain(block, opacity.BlockContainer.Children);
        }

        [Fact]
        public void ARightButtonBlockDragCancelledWithEscapeLeavesTheNextDragAMove()
        {
            Block block = AddCurveBlock(0.4, 0.2);
            TimelineEditor.BlockEditor blockEditor = Find<TimelineEditor.BlockEditor>(e => e.AttachedProperty == block);
            float x = blockEditor.Dimensions.Width / 2, y = blockEditor.Dimensions.Height / 2;
            // The right-button drag of 60 px must leave the block's start at 0.4.
            drive.Drag(blockEditor, x, y, 60, 0, true, MouseButtons.Right);
            Assert.Equal(0.4, block.Start, 3);

            // A left drag then moves the block itself while it runs, not a ghost.
            Point p = Point.Round(blockEditor.Convert(new PointF(x, y), (uint)CoordinateSpace.Local, null));
            Drive.Call(drive.Host, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
            // Four moves of 15 px make a 60 px left drag. The start passes 0.45 while the button
            // is still down, then Escape and the mouse-up close the gesture.
            for (int i = 1; i <= 4; i++)
            {
                Drive.Call(drive.Host, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, p.X + 15 * i, p.Y, 0));
            }
            Assert.True(block.Start > 0.45);
            drive.Key(Keys.Escape);
            Drive.Call(drive.Host, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, p.X + 60, p.Y, 0));
        }

        [Fact]
        public void ABlockSwitchedFromMultiplyToAddShowsTheAddColour()
        {
            Block block = AddCurveBlock(0.4, 0.2);
            TimelineEditor.BlockEditor blockEditor = Find<TimelineEditor.BlockEditor>(e => e.AttachedProperty == block);
            CanvasNode body = Part(blockEditor, "body");
            block.CombineOp = Block.CombineMode.Multiply;
            // DataContext is assigned again after each CombineOp change so the block editor
            // restyles its body. The fill colours are compared as ARGB strings.
            blockEditor.DataContext = block;
            string multiply = body.Style.Fill.Color.ToArgb().ToString();
            block.CombineOp = Block.CombineMode.Add;
            blockEditor.DataContext = block;
            Assert.NotEqual(multiply, body.Style.Fill.Color.ToArgb().ToString());
            Assert.False(blockEditor.IsTagActive("multiply"));
        }

        [Fact]
        public void MaximizeFillsTheRowsPaneAndBackRestoresTheHeight()
        {
            AddTextBlock(300, 150);
            Timeline.Row opacity = Animate("Opacity");
            TimelineEditor.RowLabel label = Find<TimelineEditor.RowLabel>(l => l.DataContext == opacity);
            float before = label.Dimensions.Height;
            drive.Click(Part(label, "maximize"), 4, 4);
            // Maximize makes the label as tall as the middlerows pane, and a second click restores
            // the height it had before, after layout.
            Assert.Equal(Part(Timeline, "middlerows").Dimensions.Height, label.Dimensions.Height, 0);
            drive.Click(Part(label, "maximize"), 4, 4);
            drive.Host.LayoutWidgets();
            Assert.Equal(before, label.Dimensions.Height, 0);
        }

        [Fact]
        public void ScrolledRowsStayOutOfTheLabelColumn()
        {
            AddTextBlock(300, 150);
            CanvasNode rows = Part(Timeline, "middlerows");
            // The click near the bottom of the rows pane gives it the keyboard. Eleven Up presses
            // and End then scroll it, and the block's mute button must still be reachable by
            // clicking.
            drive.Click(rows, 400, rows.Dimensions.Height - 10);
            for (int i = 0; i < 11; i++)
            {
                drive.Key(Keys.Up);
            }
            drive.Key(Keys.End);
            Timeline.Row block = titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[0]", true);
            drive.Click(Part(Find<TimelineEditor.RowLabel>(l => l.DataContext == block), "mute"), 4, 4);
            Assert.True(block.Muted);
        }

        [Fact]
        public void ScrubClickMovesTheCursorWhileARowIsMaximized()
        {
            AddTextBlock(300, 150);
            Timeline.Row opacity = Animate("Opacity");
            drive.Click(Part(Find<TimelineEditor.RowLabel>(l => l.DataContext == opacity), "maximize"), 4, 4);
            CanvasNode scrub = Part(Timeline, "rulerscrub");
            // A click at mid-width on the ruler sets the time to half the timeline's range, to one
            // decimal, even while a row is maximized.
            drive.Click(scrub, scrub.Dimensions.Width / 2, 4);
            Assert.Equal(titler.AnimationTimeline.Range / 2, titler.AnimationTimeline.Time, 1);
        }

        [Fact]
        public void DraggingALabelNestedInItsTextBlockLabelResizesThatRow()
        {
            AddTextBlock(300, 150);
            Timeline.Row opacity = Animate("Opacity");
            TimelineEditor.RowLabel label = Find<TimelineEditor.RowLabel>(l => l.DataContext == opacity);
            float before = label.Dimensions.Height;
            // Dragging the label 40 px down at X 40 makes its row 40 px taller.
            drive.Drag(label, 40, before / 2, 0, 40);
            drive.Host.LayoutWidgets();
            Assert.Equal(before + 40, label.Dimensions.Height, 0);
        }

        private T Find<T>(Predicate<T> match) where T : Node
        {
            T found = null;
            // Only the first match in the pre-order walk is kept, and the assert fails the test
            // when there is none.
            Walk(Timeline, n => { if (found == null && n is T && match((T)n)) found = (T)n; });
            Assert.NotNull(found);
            return found;
        }

        private static void Walk(Node node, Action<Node> visit)
        {
            visit(node);
            foreach (Node child in node.Children)
            {
                Walk(child, visit);
            }
        }

        [Fact]
        public void KeysMoveTheCursorAndTheDocumentTimeFollows()
        {
            AddTextBlock(300, 150);
            CanvasNode scrub = Part(Timeline, "rulerscrub");
            drive.Click(scrub, scrub.Dimensions.Width / 2, 4);
            double middle = titler.AnimationTimeline.Time;
            Assert.Equal(titler.AnimationTimeline.Range / 2, middle, 1);
            // PageDown moves the document time later than the middle set by the ruler click.
            drive.Key(Keys.PageDown);
            Assert.True(titler.AnimationTimeline.Time > middle);
        }
    }
}
