/*
 * Tests the display widgets (zoomer, view panner, panner, scan graph, histogram plot, filmstrip)
 * as a user would meet them. Mouse events go to the host's On* handlers at points given in a
 * node's local space. Timers get a real pumped message loop. Results are read from widget state or
 * from a bitmap of the host, sampled one pixel column at a time. Widgets are added at a 10 px
 * offset, which is why pixel probes add 10 to local coordinates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary;
using Xunit;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    public class DisplayControlTests
    {
        /// <summary>
        /// Data context for the filmstrip; its Items list is what the strip's "Items" binding
        /// reads.
        /// </summary>
        public class Album
        {
            public ArrayList Items { get; set; }
        }

        [Fact]
        public void ZoomerButtonsRepeatWhileHeld()
        {
            using (Drive drive = new Drive())
            {
                Zoomer zoomer = drive.Add(new Zoomer(drive.Host.StyleSheet, null), 10, 160);
                CanvasNode plus = Part(zoomer, "plus");

                // Press and release are sent separately, with real time between them, so the held
                // button's repeat can fire.
                Mouse(drive, "OnMouseDown", plus, 5, 5, MouseButtons.Left);
                // Pump rather than Sleep, because repeats arrive as messages on this thread.
                Pump(600);
                Mouse(drive, "OnMouseUp", plus, 5, 5, MouseButtons.Left);
                double held = zoomer.NormalizedZoom;
                // The threshold works out to 0.525, so the zoom must have moved past 0.5 by more
                // than a single small step.
                Assert.True(held > 0.5 + 3 * 0.05 / 6, "held plus repeated: " + held);
                // Waiting another 150 ms with no change shows the repeat stopped at release.
                Pump(150);
                Assert.Equal(held, zoomer.NormalizedZoom);
            }
        }

        [Fact]
        public void ZoomerTrackClickAndDragSetNormalizedZoom()
        {
            using (Drive drive = new Drive())
            {
                Zoomer zoomer = drive.Add(new Zoomer(drive.Host.StyleSheet, null), 10, 160);
                CanvasNode track = Part(zoomer, "track");
                float h = track.Dimensions.Height;

                // A click a quarter of the way down the track gives 0.75, so the top of the track
                // is the high end. The assertion compares to one decimal place.
                drive.Click(track, 5, h / 4);
                Assert.Equal(0.75, zoomer.NormalizedZoom, 1);

                // A drag from a quarter down to three quarters down ends at 0.25, driven by mouse
                // position rather than by click count.
                Mouse(drive, "OnMouseDown", track, 5, h / 4, MouseButtons.Left);
                Mouse(drive, "OnMouseMove", track, 5, h * 3 / 4, MouseButtons.Left);
                Mouse(drive, "OnMouseUp", track, 5, h * 3 / 4, MouseButtons.Left);
                Assert.Equal(0.25, zoomer.NormalizedZoom, 1);
            }
        }

        [Fact]
        public void ViewPannerCancelsItsDragOnEscape()
        {
            using (Drive drive = new Drive())
            {
                ViewPanner panner = drive.Add(new ViewPanner(drive.Host.StyleSheet, null), 10, 100);
                List<string> events = new List<string>();
                panner.PanEvents += (type, delta) => events.Add(type + " " + delta.X + "," + delta.Y);

                // A press, a 5 px move, then Escape before release. The release after Escape adds
                // no further event.
                Mouse(drive, "OnMouseDown", panner, 50, 50, MouseButtons.Left);
                Mouse(drive, "OnMouseMove", panner, 55, 50, MouseButtons.Left);
                drive.Key(Keys.Escape);
                Mouse(drive, "OnMouseUp", panner, 55, 50, MouseButtons.Left);
                Assert.Equal(new[] { "Begin 0,0", "Pan 5,0", "EndCancel 0,0" }, events);
            }
        }

        [Fact]
        public void PannerSelectionDragsAndStaysInsideTheImage()
        {
            using (Drive drive = new Drive())
            {
                Panner panner = drive.Add(new Panner(), 10, 100);
                // A 40x20 image with its selection centred at half size, in normalized
                // coordinates.
                panner.BackgroundImage = new Bitmap(40, 20);
                panner.Selection = new RectangleF(0.25f, 0.25f, 0.5f, 0.5f);

                // The press at (100, 50) lands inside the selection, so the following move drags
                // it.
                Mouse(drive, "OnMouseDown", panner, 100, 50, MouseButtons.Left);
                Mouse(drive, "OnMouseMove", panner, 120, 60, MouseButtons.Left);
                // A drag of (20, 10) px moves the selection by 0.1 on both axes. That means the
                // widget spans about 200 x 100 px here.
                Assert.Equal(0.35, panner.Selection.X, 3);
                Assert.Equal(0.35, panner.Selection.Y, 3);
                // A far-off move is clamped so the half-size selection stays inside: x stops at 1
                // - 0.5 = 0.5 and y at 0.
                Mouse(drive, "OnMouseMove", panner, 900, -900, MouseButtons.Left);
                Mouse(drive, "OnMouseUp", panner, 900, -900, MouseButtons.Left);
                Assert.Equal(new RectangleF(0.5f, 0, 0.5f, 0.5f), panner.Selection);

                // A press beside the selection does not grab it.
                Mouse(drive, "OnMouseDown", panner, 20, 90, MouseButtons.Left);
                Mouse(drive, "OnMouseMove", panner, 60, 60, MouseButtons.Left);
                Mouse(drive, "OnMouseUp", panner, 60, 60, MouseButtons.Left);
                Assert.Equal(new RectangleF(0.5f, 0, 0.5f, 0.5f), panner.Selection);
            }
        }

        [Fact]
        public void ScanGraphPlotsABitmapRowAndDragsThroughDragValidate()
        {
            using (Drive drive = new Drive())
            {
                ScanGraph graph = drive.Add(new ScanGraph(), 10, 100);
                // Row 0 is blue at level 200 and row 1 red at level 200, so the colour of the
                // plotted line shows which row was chosen.
                Bitmap rows = new Bitmap(200, 2);
                for (int x = 0; x < 200; x++)
                {
                    rows.SetPixel(x, 0, Color.FromArgb(255, 0, 0, 200));
                    rows.SetPixel(x, 1, Color.FromArgb(255, 200, 0, 0));
                }
                graph.SetScanlineData(rows, 1);

                // Level 200 of 255 lies 78% up the 100 pixel plot: local y 22.
                Bitmap shot = Snapshot(drive);
                // Host column 110 is probed from y 27 to 37, which is local y 22 ± 5 plus the 10
                // px offset.
                Assert.True(Any(shot, 10 + 100, 10 + 17, 10 + 27, c => c.R > c.G + 80 && c.R > c.B + 80), "red line of row 1");
                Assert.False(Any(shot, 10 + 100, 10 + 17, 10 + 27, c => c.B > c.R + 80), "no blue line of row 0");

                Rectangle asked = Rectangle.Empty;
                // The handler records the rectangle it is asked about, flips Inverted, and clamps
                // the top to at most 60, so the test can see that the returned rectangle wins.
                graph.DragValidate += (Rectangle rect, ref bool inverted) =>
                {
                    asked = rect;
                    inverted = true;
                    return new Rectangle(rect.Left, Math.Min(rect.Top, 60), rect.Width, rect.Height);
                };
                // A 100 px downward drag asks for the graph's top at 10 + 100 = 110. The handler
                // turns that into Min(110, 60) = 60.
                Mouse(drive, "OnMouseDown", graph, 100, 50, MouseButtons.Left);
                Mouse(drive, "OnMouseMove", graph, 100, 150, MouseButtons.Left);
                Mouse(drive, "OnMouseUp", graph, 100, 150, MouseButtons.Left);
                // The validated placement shows in Placement only after this layout pass.
                drive.Host.LayoutWidgets();

                Assert.Equal(110, asked.Top);
                Assert.Equal(60, graph.Placement.Top);
                Assert.True(graph.Inverted);
            }
        }

        [Fact]
        public void HistogramPlotDrawsLumaBarsAndRgbLines()
        {
            using (Drive drive = new Drive())
            {
                HistogramPlot plot = drive.Add(new HistogramPlot(), 10, 200);
                // Columns 0..39 have R 20+k, G 100+k, B 180+k (luma 85+k), 400 pixels each; ten black
                // columns make level 0 the tallest bin, so the other bins plot well below the frame.
                Bitmap image = new Bitmap(50, 400);
                for (int x = 0; x < 50; x++)
                {
                    for (int y = 0; y < 400; y++)
                    {
                        image.SetPixel(x, y, x < 40 ? Color.FromArgb(20 + x, 100 + x, 180 + x) : Color.Black);
                    }
                }
                // The plot is inset 6 px, 188 px wide: bin b sits at local x 6 + b * 188 / 256.
                Func<Color, bool> dark = c => c.R < 170 && c.G < 170 && c.B < 170;
                // The same region as the luma-bar probe, checked before any histogram is set, so a
                // later hit comes from the data.
                Assert.False(Any(Snapshot(drive), 10 + 83, 10 + 175, 10 + 185, dark), "no bars before a histogram");

                plot.Histogram = new Histogram(image);
                Bitmap shot = Snapshot(drive);
                // Level 105 maps to local x 6 + 105 * 188 / 256 ≈ 83, plus the 10 px offset. The
                // probe rows 175..185 sit near the plot's bottom.
                Assert.True(Any(shot, 10 + 83, 10 + 175, 10 + 185, dark), "luma bar at level 105");
                // Level 155 (local x 120) is above the highest luma value, 85 + 39 = 124, so no
                // bar should be there.
                Assert.False(Any(shot, 10 + 120, 10 + 175, 10 + 185, dark), "no luma bar at level 155");
                // The line probes scan rows 100..170, higher up than the bars. Levels 39, 128 and
                // 200 map to local x 35, 100 and 153.
                Assert.True(Any(shot, 10 + 35, 10 + 100, 10 + 170, c => c.R > c.G + 60 && c.R > c.B + 60), "red line at level 39");
                Assert.True(Any(shot, 10 + 100, 10 + 100, 10 + 170, c => c.G > c.R + 60 && c.G > c.B + 60), "green line at level 128");
                Assert.True(Any(shot, 10 + 153, 10 + 100, 10 + 170, c => c.B > c.R + 60 && c.B > c.G + 60), "blue line at level 200");
            }
        }

        [Fact]
        public void FilmstripShowsAThumbPerFolderFileAndImage()
        {
            // A fresh folder per run. The finally block deletes it even when an assertion fails.
            string dir = Path.Combine(Path.GetTempPath(), "filmstrip-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "green.png");
                Filled(8, Color.Lime).Save(file, System.Drawing.Imaging.ImageFormat.Png);
                Bitmap red = Filled(8, Color.Red);
                using (Drive drive = new Drive())
                {
                    Filmstrip strip = drive.Add(new Filmstrip(), 10, 80);
                    strip.Box.ContentRectangle.Width = new CoreGraphics.Layout.LayoutValue(380);
                    strip.Binding = "Items";
                    // The three items are a folder path, an image file path and an in-memory
                    // bitmap, each needing a different kind of thumb.
                    strip.DataContext = new Album { Items = new ArrayList { dir, file, red } };

                    List<Editor> thumbs = Part(strip, "client").Children.OfType<Editor>().ToList();
                    Assert.Equal(3, thumbs.Count);
                    Assert.NotEmpty(Part(thumbs[0], "folder").Children);
                    // The bound bitmap is shown as the same object, not reloaded or copied.
                    Assert.Same(red, ((ImageNode)Part(thumbs[2], "image")).Image);

                    Bitmap shot = Snapshot(drive);
                    // Samples 60 px right and 40 px down from each thumb's world position, which
                    // is taken as a point inside its picture.
                    Func<Editor, Color> middle = t => shot.GetPixel((int)t.WorldRectangle.X + 60, (int)t.WorldRectangle.Y + 40);
                    // The second thumb starts no earlier than the first one's right edge, with 1
                    // px of rounding allowed.
                    Assert.True(thumbs[1].WorldRectangle.Left >= thumbs[0].WorldRectangle.Right - 1);
                    Color folder = middle(thumbs[0]), green = middle(thumbs[1]), image = middle(thumbs[2]);
                    Assert.True(folder.R > 200 && folder.G > 150 && folder.B < 150, "folder icon: " + folder);
                    Assert.True(green.G > 200 && green.R < 80, "file image: " + green);
                    Assert.True(image.R > 200 && image.G < 80, "bound image: " + image);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        private static CanvasNode Part(Widget widget, string id)
        {
            // Returns null if the skin has no node with this id, and throws if the node found is
            // not a CanvasNode.
            return (CanvasNode)widget.Skin.FindChildById(id);
        }

        /// <summary>
        /// Sends the host a mouse event at a point of the node, in its local space, with buttons held.
        /// </summary>
        private static void Mouse(Drive drive, string method, CanvasNode node, float x, float y, MouseButtons buttons)
        {
            // Converts the local point with a null target space, giving the host coordinates the
            // event needs.
            PointF p = node.Convert(new PointF(x, y), (uint)CoordinateSpace.Local, null);
            // Down and up events carry one click; moves carry none. The coordinates are rounded to
            // whole pixels.
            Drive.Call(drive.Host, method, new MouseEventArgs(buttons, method == "OnMouseMove" ? 0 : 1, (int)Math.Round(p.X), (int)Math.Round(p.Y), 0));
        }

        private static void Pump(int milliseconds)
        {
            // Runs Application.DoEvents for the given time so timers on this thread fire; a plain
            // Sleep would block them.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        private static Bitmap Snapshot(Drive drive)
        {
            // Captures the host at its current size, so probes must lie within its width and
            // height.
            Bitmap bitmap = new Bitmap(drive.Host.Width, drive.Host.Height);
            drive.Host.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            return bitmap;
        }

        private static bool Any(Bitmap bitmap, int x, int top, int bottom, Func<Color, bool> test)
        {
            // Tests one pixel column from top to bottom inclusive, stopping at the first match.
            for (int y = top; y <= bottom; y++)
            {
                if (test(bitmap.GetPixel(x, y)))
                {
                    return true;
                }
            }
            return false;
        }

        private static Bitmap Filled(int size, Color color)
        {
            Bitmap bitmap = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(color);
            }
            return bitmap;
        }
    }
}
