/*
 * Types two text blocks into the preview of a freshly opened TitlerEditor, then drives its
 * on-canvas editors: selection across block, line, word and character levels, transform handles,
 * gradient and path handles, zoom and pan, safe area and aspect. The constructor types "ab cd\ref"
 * at 100,100 and "xy" at 100,250, so every test starts with two blocks and the second one
 * selected. The helpers read state from the preview's "controls" canvas. Selected finds the
 * selected TransformEditor there, At and Grab work on its handles in host space, and Character
 * finds a glyph's middle through the preview's private caret method. Modifiers are cleared in
 * Dispose so a failed test cannot leave Shift or Ctrl held.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary;
using Xunit;
using CoordinateSpace = CalsaVel.RaldaVo.TextGen.CoreGraphics.CoordinateSpace;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    /// <summary>
    /// Selecting, transforming and putting text blocks on paths in the preview of a TitlerEditor
    /// opened the way Program opens it, and zooming and panning that preview.
    /// </summary>
    public sealed class TransformTests : IDisposable
    {
        private readonly Drive drive = new Drive();
        private readonly Titler titler = new Titler();
        private readonly TitlerEditor editor;
        /// <summary>
        /// The preview is found by id in the editor's skin after opening. Tests click and drag on
        /// it in its own local coordinates.
        /// </summary>
        private readonly MetaTextDirectEditor preview;

        public TransformTests()
        {
            drive.Form.ClientSize = new Size(1024, 700);
            editor = Program.OpenTitler(drive.Host, titler);
            drive.Host.LayoutWidgets();
            Application.DoEvents();
            preview = (MetaTextDirectEditor)editor.Skin.FindChildById("preview", true);
            preview.AnimationDisabled = true;
            // The \r breaks the first block into two lines: "ab cd" with the words ab and cd, and
            // "ef". The selection-walk test steps through these lines and words.
            Block(100, 100, "ab cd\ref");
            Block(100, 250, "xy");
        }

        public void Dispose()
        {
            Drive.Modifiers(Keys.None);
            drive.Dispose();
        }

        private MetaTextNode Node(int block)
        {
            // Blocks are indexed in the order the constructor typed them.
            return titler.MetaTextNodes[block];
        }

        private void Block(float x, float y, string text)
        {
            // Two clicks on an empty spot start a new block there. Each character is then sent as
            // a key press, and Escape ends the typing.
            drive.Click(preview, x, y);
            drive.Click(preview, x, y);
            foreach (char c in text)
            {
                Drive.Call(drive.Host, "OnKeyPress", new KeyPressEventArgs(c));
            }
            Key(Keys.Escape);
        }

        private void Key(Keys key, Keys modifiers = Keys.None)
        {
            // The modifier is set both as host state and inside the key code, and then cleared, so
            // it never leaks into the next input.
            Drive.Modifiers(modifiers);
            drive.Key(key | modifiers);
            Drive.Modifiers(Keys.None);
        }

        /// <summary>
        /// The middle of a character of a block, in the preview's space.
        /// </summary>
        private PointF Character(int block, int index)
        {
            // GetCursorPosition is private, so it is called by reflection. It returns the two end
            // points of the caret before a given index.
            MethodInfo method = typeof(MetaTextDirectEditor).GetMethod("GetCursorPosition", BindingFlags.Instance | BindingFlags.NonPublic);
            PointF[] before = (PointF[])method.Invoke(preview, new object[] { Node(block), index });
            PointF[] after = (PointF[])method.Invoke(preview, new object[] { Node(block), index + 1 });
            // Averages the four caret ends before and after the character. For example, carets
            // from (10,0) to (10,20) and from (16,0) to (16,20) give the middle (13,10).
            return new PointF((before[0].X + before[1].X + after[0].X + after[1].X) / 4, (before[0].Y + before[1].Y + after[0].Y + after[1].Y) / 4);
        }

        /// <summary>
        /// A click on the item clicked last, late enough not to make a double-click.
        /// </summary>
        private void ShiftClick(PointF p)
        {
            // Waits past the system double-click time, so this press counts as a new click and not
            // the second half of a double-click.
            Thread.Sleep(SystemInformation.DoubleClickTime + 50);
            Drive.Modifiers(Keys.Shift);
            drive.Click(preview, p.X, p.Y);
            Drive.Modifiers(Keys.None);
        }

        private List<T> OnScreen<T>() where T : Editor
        {
            List<T> list = new List<T>();
            // Only the direct children of "controls" are scanned, and only those of type T are
            // returned.
            foreach (Node child in ((CanvasNode)preview.Skin.FindChildById("controls")).Children)
            {
                if (child is T)
                {
                    list.Add((T)child);
                }
            }
            return list;
        }

        /// <summary>
        /// The transform editor of the directly selected item.
        /// </summary>
        private MetaTextDirectEditor.TransformEditor Selected
        {
            // List.Find returns null when no transform editor is selected, which the delete test
            // asserts.
            get { return OnScreen<MetaTextDirectEditor.TransformEditor>().Find(e => e.Selected); }
        }

        private CanvasNode Handle(string id)
        {
            return (CanvasNode)Selected.Skin.FindChildById(id, true);
        }

        /// <summary>
        /// Where a handle's middle is on the screen.
        /// </summary>
        private PointF At(string id)
        {
            drive.Host.LayoutWidgets();
            CanvasNode handle = Handle(id);
            // The middle of the handle is converted from its local space into host space, after a
            // layout so the handle is in its current place.
            return handle.Convert(new PointF(handle.Dimensions.Width / 2, handle.Dimensions.Height / 2), (uint)CoordinateSpace.Local, null);
        }

        private void Grab(string id, int dx, int dy, bool cancel = false)
        {
            CanvasNode handle = Handle(id);
            // The drag starts from the handle's middle. With cancel set, Drive cancels it, and the
            // tests expect the transform to stay unchanged.
            drive.Drag(handle, handle.Dimensions.Width / 2, handle.Dimensions.Height / 2, dx, dy, cancel);
        }

        private Check Button(string id)
        {
            return (Check)preview.Skin.FindChildById(id, true);
        }

        private static void Near(PointF expected, PointF actual, float tolerance = 1.5f)
        {
            // Both axes must lie within the tolerance, 1.5 pixels by default. Both points are
            // printed on failure.
            Assert.True(Math.Abs(expected.X - actual.X) <= tolerance && Math.Abs(expected.Y - actual.Y) <= tolerance, expected + " != " + actual);
        }

        [Fact]
        public void ClicksShiftClicksEscapeArrowsAndTheToolbarWalkTheLevelsAndPeers()
        {
            PointF b = Character(0, 1);
            drive.Click(preview, b.X, b.Y);
            // A plain click on a character selects the whole block, and only that block.
            Assert.True(Node(0).Selected);
            Assert.False(Node(1).Selected);
            Assert.Equal("MetaTextNodes.[0].EdTransform", Selected.Binding);
            // Each later Shift+click on the same character goes one level deeper: line, then word,
            // then character.
            ShiftClick(b);
            Assert.Equal("MetaTextNodes.[0].Lines.[0].EdTransform", Selected.Binding);
            ShiftClick(b);
            Assert.Equal("MetaTextNodes.[0].Lines.[0].Words.[0].EdTransform", Selected.Binding);
            ShiftClick(b);
            Assert.Equal("MetaTextNodes.[0].Lines.[0].Words.[0].Characters.[1].EdTransform", Selected.Binding);
            // At character level there is nothing deeper, so the down button is read-protected.
            Assert.True(Button("down").ReadProtect);

            // Escape goes up one level, and Shift+Right moves to the next peer, from word ab to
            // word cd.
            Key(Keys.Escape);
            Assert.Equal("MetaTextNodes.[0].Lines.[0].Words.[0].EdTransform", Selected.Binding);
            Key(Keys.Right, Keys.Shift);
            Assert.Equal("MetaTextNodes.[0].Lines.[0].Words.[1].EdTransform", Selected.Binding);
            Assert.False(Button("up").ReadProtect);
            drive.Click(Button("up"), 5, 5);
            Assert.Equal("MetaTextNodes.[0].Lines.[0].EdTransform", Selected.Binding);
            drive.Click(Button("right"), 5, 5);
            Assert.Equal("MetaTextNodes.[0].Lines.[1].EdTransform", Selected.Binding);
            drive.Click(Button("up"), 5, 5);
            Assert.Equal("MetaTextNodes.[0].EdTransform", Selected.Binding);
            Assert.True(Button("up").ReadProtect);
            // With two blocks, left from the first block gives the second.
            drive.Click(Button("left"), 5, 5);
            Assert.Equal("MetaTextNodes.[1].EdTransform", Selected.Binding);
            drive.Click(Button("down"), 5, 5);
            // Down from a block goes straight to its first character.
            Assert.Equal("MetaTextNodes.[1].Lines.[0].Words.[0].Characters.[0].EdTransform", Selected.Binding);
        }

        [Fact]
        public void BodyMovesCornersScaleAboutTheOppositeCornerEdgesAboutTheCentreAndEscapeRestores()
        {
            PointF topLeft = At("topleft");
            PointF bottomRight = At("bottomright");
            // Dragging a corner scales about the opposite corner, so the top-left corner stays put
            // while the dragged corner follows the pointer.
            Grab("bottomright", 30, 20);
            Near(topLeft, At("topleft"));
            Near(new PointF(bottomRight.X + 30, bottomRight.Y + 20), At("bottomright"));
            Assert.True(Node(1).EdTransform.Scale.X > 1.1 && Node(1).EdTransform.Scale.Y > 1.1);

            PointF left = At("left");
            PointF right = At("right");
            // Dragging an edge scales about the centre, so the opposite edge moves out by the same
            // 10 pixels.
            Grab("right", 10, 0);
            Near(new PointF(left.X - 10, left.Y), At("left"));
            Near(new PointF(right.X + 10, right.Y), At("right"));

            PointF middle = At("top");
            // Presses in the body just below the top handle and moves it by (-40,25). The left
            // handle, already 10 left after the edge drag, ends 50 left and 25 down.
            drive.Drag(preview, middle.X - Selected.WorldOrigin.X + 10, middle.Y + 20 - Selected.WorldOrigin.Y, -40, 25);
            Near(new PointF(left.X - 50, left.Y + 25), At("left"));

            // The transform is cloned before three cancelled drags on a corner, the pivot dot and
            // the body. Scale, offset and pivot setting must all come back equal to it.
            EditableMatrix before = Node(1).EdTransform.Clone(true);
            Grab("topleft", -30, -30, true);
            drive.Drag((CanvasNode)Handle("center").Children[1], 6, 6, 20, 0, true);
            drive.Drag(preview, middle.X - Selected.WorldOrigin.X - 30, middle.Y - Selected.WorldOrigin.Y + 40, 30, 30, true);
            Assert.Equal(before.Scale.PointD, Node(1).EdTransform.Scale.PointD);
            Assert.Equal(before.Offset.PointD, Node(1).EdTransform.Offset.PointD);
            Assert.Equal(before.Center, Node(1).EdTransform.Center);
        }

        [Fact]
        public void LockAspectButtonAndPreferenceKeepTheRatioAndShiftInvertsIt()
        {
            // The button writes the LockAspect preference, so corner drags keep the two scales
            // equal even when the drag is mostly horizontal.
            drive.Click(Button("lockaspect"), 5, 5);
            Assert.True(editor.Preferences.LockAspect);
            Grab("bottomright", 40, 4);
            Assert.Equal(Node(1).EdTransform.Scale.X, Node(1).EdTransform.Scale.Y, 6);
            Assert.True(Node(1).EdTransform.Scale.X > 1.1);

            // Shift inverts the lock, so a purely vertical drag grows Y well past X.
            Drive.Modifiers(Keys.Shift);
            Grab("bottomright", 0, 30);
            Drive.Modifiers(Keys.None);
            Assert.True(Node(1).EdTransform.Scale.Y > Node(1).EdTransform.Scale.X + 0.1);
        }

        [Fact]
        public void RotatorAndRingRotateAboutThePivotAndTheCentreHandleMovesThePivotOnly()
        {
            PointF pivot = At("center");
            // Dragging the rotator changes only the rotation. The pivot handle must stay where it
            // was.
            Grab("rotator", 0, 40);
            double rotation = Node(1).EdTransform.Rotation;
            Assert.True(rotation > 0.2);
            Near(pivot, At("center"));

            PointF topLeft = At("topleft");
            // The pivot of a block is its top left corner: only the quarter of its dot inside the
            // box takes hits.
            CanvasNode dot = (CanvasNode)Handle("center").Children[1];
            drive.Drag(dot, 6, 6, 15, 10);
            // Moving the dot switches the pivot setting to Custom. It moves the pivot by the drag,
            // while the box and the rotation stay put.
            Assert.Equal(EditableMatrix.CenterPosition.Custom, Node(1).EdTransform.Center);
            Near(topLeft, At("topleft"));
            Near(new PointF(pivot.X + 15, pivot.Y + 10), At("center"));
            Assert.Equal(rotation, Node(1).EdTransform.Rotation, 6);

            PointF b = Character(0, 1);
            drive.Click(preview, b.X, b.Y);
            ShiftClick(b);
            pivot = At("center");
            // Selects the first line of block 0, then drags from a point 8 pixels above its pivot,
            // in the preview's local space, to the right. This rotates the line, and its pivot
            // stays fixed.
            drive.Drag(preview, pivot.X - preview.WorldOrigin.X, pivot.Y - preview.WorldOrigin.Y - 8, 30, 0);
            Assert.True(Node(0).Lines[0].EdTransform.Rotation > 0.2);
            Near(pivot, At("center"));
        }

        [Fact]
        public void GradientHandlesOfAnEnabledGradientMoveItsPoints()
        {
            Node(1).GradientFill.Enabled = true;
            // ExternalUpdate with the property's path tells the preview that the model changed
            // outside it, so the gradient handles are created.
            preview.ExternalUpdate("MetaTextNodes.[1].GradientFill.Enabled");
            PointD start = Node(1).EdTransform.Gradient0.PointD;
            PointF end = At("gradient1");
            Grab("gradient0", 10, 0);
            // A 10-pixel horizontal drag of the first gradient handle moves only that point's X.
            // The second handle stays where it was.
            Assert.True(Node(1).EdTransform.Gradient0.X > start.X + 0.05);
            Assert.Equal(start.Y, Node(1).EdTransform.Gradient0.Y, 6);
            Near(end, At("gradient1"));
        }

        [Fact]
        public void ArrowKeysNudgeAndTheMenuResetsAndDeletes()
        {
            PointF x = Character(1, 0);
            drive.Click(preview, x.X, x.Y);
            PointD offset = Node(1).EdTransform.Offset.PointD;
            // Right raises the offset's X and Up raises its Y, so offset Y grows upward here.
            Key(Keys.Right);
            Key(Keys.Up);
            Assert.True(Node(1).EdTransform.Offset.X > offset.X);
            Assert.True(Node(1).EdTransform.Offset.Y > offset.Y);

            Grab("bottomright", 20, 20);
            // Reset Transform brings back unit scale, zero offset, no rotation and a TopLeft
            // pivot, even after the corner drag just made.
            Menu(preview, Selected, "Reset Transform");
            EditableMatrix reset = Node(1).EdTransform;
            Assert.Equal(new PointD(1, 1), reset.Scale.PointD);
            Assert.Equal(new PointD(0, 0), reset.Offset.PointD);
            Assert.Equal(0, reset.Rotation);
            Assert.Equal(EditableMatrix.CenterPosition.TopLeft, reset.Center);

            // Deleting leaves one block and no selection, so each selection button is
            // read-protected.
            Menu(preview, Selected, "Delete");
            Assert.Single(titler.MetaTextNodes);
            Assert.Null(Selected);
            foreach (string id in new[] { "edit", "up", "down", "left", "right" })
            {
                Assert.True(Button(id).ReadProtect, id);
            }
        }

        private MetaTextDirectEditor.PathEditor EnablePath()
        {
            PointF b = Character(0, 1);
            drive.Click(preview, b.X, b.Y);
            // Selects block 0 and turns its path on in the model. ExternalUpdate and a layout then
            // let the preview place a PathEditor, which is returned.
            Node(0).Path.Enabled = true;
            preview.ExternalUpdate("MetaTextNodes.[0].Path.Enabled");
            drive.Host.LayoutWidgets();
            return OnScreen<MetaTextDirectEditor.PathEditor>()[0];
        }

        private List<MetaTextDirectEditor.BezierPointEditor> Points(MetaTextDirectEditor.PathEditor path)
        {
            List<MetaTextDirectEditor.BezierPointEditor> list = new List<MetaTextDirectEditor.BezierPointEditor>();
            // Every child of the path editor's client is cast to a point editor, so any other
            // child type would make this throw.
            foreach (Node child in ((CanvasNode)path.Skin.FindChildById("client")).Children)
            {
                list.Add((MetaTextDirectEditor.BezierPointEditor)child);
            }
            return list;
        }

        /// <summary>
        /// Where a path point is drawn, in the path editor's space.
        /// </summary>
        private static PointF Drawn(MetaTextDirectEditor.PathEditor path, PointD point)
        {
            // Maps a point from path coordinates into the path editor's space through its view
            // matrix.
            return path.ViewMatrix.TransformPoint(point).PointFloat;
        }

        [Fact]
        public void PathPointsSitOnThePathAndDragInsertDeleteAndZeroTangentsReshapeIt()
        {
            MetaTextDirectEditor.PathEditor path = EnablePath();
            List<MetaTextDirectEditor.BezierPointEditor> points = Points(path);
            Assert.Equal(2, points.Count);
            PointF end = Drawn(path, Node(0).Path.Points[1].Center);
            PointF middle = points[1].Convert(new PointF(points[1].Dimensions.Width / 2, points[1].Dimensions.Height / 2), (uint)CoordinateSpace.Local, path);
            // The middle of the second point's editor, in path editor space, sits on the drawn end
            // of the path.
            Near(end, middle);

            drive.Drag(points[1], points[1].Dimensions.Width / 2, points[1].Dimensions.Height / 2, 0, 40);
            Near(new PointF(end.X, end.Y + 40), Drawn(path, Node(0).Path.Points[1].Center));
            PointF character = Character(0, 4);
            // The end point is dragged down 40 more, and character 4, the d of "cd", must follow
            // it down by more than 3 pixels.
            drive.Drag(points[1], points[1].Dimensions.Width / 2, points[1].Dimensions.Height / 2, 0, 40);
            Assert.True(Character(0, 4).Y > character.Y + 3, character + " " + Character(0, 4));

            PointF mid = Drawn(path, PointOnPath(Node(0).Path, 0.5));
            // A double-click on the path near its middle inserts a point there, at index 1, with
            // locked handles.
            drive.Click(path, mid.X, mid.Y);
            drive.Click(path, mid.X, mid.Y);
            Assert.Equal(3, Node(0).Path.Points.Count);
            BezierPoint inserted = Node(0).Path.Points[1];
            Assert.True(inserted.LockedHandles);

            MetaTextDirectEditor.BezierPointEditor pointEditor = Points(path).Find(p => p.AttachedProperty == inserted);
            CanvasNode handle = (CanvasNode)pointEditor.Skin.FindChildById("rightcontrol");
            PointD left = inserted.Left - inserted.Center;
            Editor.ChangeDetails.CategoryEnum last = Editor.ChangeDetails.CategoryEnum.None;
            pointEditor.Changed += (source, change) => last = change.Category;
            // Dragging the right handle of the inserted point ends with a completed value change.
            // Because the handles are locked, the left handle turns to match.
            drive.Drag(handle, handle.Dimensions.Width / 2, handle.Dimensions.Height / 2, 0, -30);
            Assert.Equal(Editor.ChangeDetails.CategoryEnum.ValueChangeCompleted, last);
            PointD right = inserted.Right - inserted.Center;
            PointD mirrored = inserted.Left - inserted.Center;
            // A cross product near zero means the two handles lie on one line, and a negative dot
            // product means they point opposite ways.
            Assert.Equal(0, right.X * mirrored.Y - right.Y * mirrored.X, 3);
            Assert.True(right.X * mirrored.X + right.Y * mirrored.Y < 0);
            Assert.NotEqual(left, mirrored);

            // Zero Tangents pulls both handles onto the centre. Delete then brings the path back
            // to two points.
            Menu(path, pointEditor, "Zero Tangents");
            Assert.Equal(inserted.Center, inserted.Left);
            Assert.Equal(inserted.Center, inserted.Right);
            Menu(path, pointEditor, "Delete");
            Assert.Equal(2, Node(0).Path.Points.Count);
            ContextMenu menu = path.CreateContextMenu(Points(path)[0]);
            // Once two points are left, the first item of a remaining point's menu is disabled.
            Assert.False(menu.MenuItems[0].Enabled);
        }

        private void Menu(Editor editor, object context, string text)
        {
            // Finds the menu item by its exact text and hands it to the editor as if it were
            // chosen, then pumps messages. It throws if no item has that text.
            foreach (MenuItem item in editor.CreateContextMenu(context).MenuItems)
            {
                if (item.Text == text)
                {
                    editor.OnContextMenuSelect(item, context);
                    Application.DoEvents();
                    return;
                }
            }
            throw new InvalidOperationException("no menu item " + text);
        }

        private static PointD PointOnPath(MetaTextPath path, double fraction)
        {
            using (GraphicsPath gp = path.CreateGraphicsPath())
            {
                // Flattening turns curves into line segments, and the point is a vertex of that
                // polyline, not a point at an exact length along it. For example, 9 vertices with
                // 0.5 give index (int)(0.5*8) = 4.
                gp.Flatten();
                PointF[] p = gp.PathPoints;
                return PointD.FromPointF(p[(int)(fraction * (p.Length - 1))]);
            }
        }

        [Fact]
        public void WheelZoomsAboutThePointerZoomerAndPannerZoomAndPanAndTheBackgroundPans()
        {
            RenderSettings view = preview.ViewSettings;
            PointF corner = At("topleft");
            PointF local = new PointF(corner.X - preview.WorldOrigin.X, corner.Y - preview.WorldOrigin.Y);
            double zoom = view.Zoom;
            // The wheel zooms in about the pointer, so the corner under the pointer stays where it
            // is on screen.
            drive.Wheel(preview, local.X, local.Y, 360);
            Assert.True(view.Zoom > zoom);
            Near(corner, At("topleft"));

            Zoomer zoomer = (Zoomer)preview.Skin.FindChildById("zoomer", true);
            double normalized = zoomer.NormalizedZoom;
            zoom = view.Zoom;
            // The plus button raises both the zoom and the zoomer's normalized value.
            drive.Click((CanvasNode)zoomer.Skin.FindChildById("plus"), 3, 3);
            Assert.True(view.Zoom > zoom);
            Assert.True(zoomer.NormalizedZoom > normalized);

            ViewPanner panner = (ViewPanner)preview.Skin.FindChildById("panner", true);
            corner = At("topleft");
            // Dragging the panner by (-30,20) moves the content by the same amount.
            drive.Drag(panner, 5, 5, -30, 20);
            Near(new PointF(corner.X - 30, corner.Y + 20), At("topleft"));
            // A drag on the empty background at 20,300 also pans. Together with the panner drag
            // that gives -30+40 = 10 and 20-10 = 10 from the first corner.
            drive.Drag(preview, 20, 300, 40, -10);
            Near(new PointF(corner.X + 10, corner.Y + 10), At("topleft"));
            // Two quick clicks on the panner reset the view offset to zero.
            drive.Click(panner, 5, 5);
            drive.Click(panner, 5, 5);
            Assert.Equal(0, view.Offset.X, 6);
            Assert.Equal(0, view.Offset.Y, 6);
        }

        [Fact]
        public void SafeAreaAndDisplayAspectReshapeTheCanvas()
        {
            CanvasNode canvas = (CanvasNode)preview.Skin.FindChildById("canvas");
            CanvasNode safe = (CanvasNode)preview.Skin.FindChildById("unsafearea", true);
            drive.Host.LayoutWidgets();
            double width = safe.Dimensions.Width;
            editor.Preferences.SafeArea = 0.2;
            // Assigning the preferences object to itself pushes the changed SafeArea to the
            // preview.
            editor.Preferences = editor.Preferences;
            drive.Host.LayoutWidgets();
            // A safe area of 0.2 trims 0.2 of the width on each side, leaving 1 - 2*0.2 = 0.6 of
            // the canvas width.
            Assert.Equal(canvas.Dimensions.Width * 0.6, safe.Dimensions.Width, 0);
            Assert.True(safe.Dimensions.Width < width);

            preview.SetDisplayAspect(16.0 / 9.0);
            drive.Host.LayoutWidgets();
            // After the aspect is set to 16:9, the canvas width over height matches 16/9 to one
            // decimal.
            Assert.Equal(16.0 / 9.0, canvas.Dimensions.Width / canvas.Dimensions.Height, 1);
        }
    }
}
