/*
 * xUnit tests that drive the value-editor widgets through a Drive harness with simulated keys,
 * clicks, drags and wheel turns, then check either the bound Doc property or the combo's events
 * and open forms. Each test owns a Drive in a using block. Editors are built by the host's style
 * sheet and bound to one Doc property by name and type. An open dropdown shows up as an extra
 * WidgetHostForm in Application.OpenForms, and Dropdown fetches it so the tests can click inside
 * it. The final test uses ColorEditState directly, with no widgets.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary;
using Xunit;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    public class ValueEditorTests
    {
        /// <summary>
        /// The Display label on Square is what the enum editor test expects to see as the dropdown
        /// text in place of the member name.
        /// </summary>
        public enum Shape { Circle, [Display("Big square", 0)] Square }

        /// <summary>
        /// Object the editors write into. Its properties are named by the binding strings passed to
        /// Create.
        /// </summary>
        public class Doc
        {
            public Shape Shape { get; set; }

            /// <summary>
            /// Name and Page both take their choices from the Names dictionary below. The tests
            /// show Name as a combo and Page as a set of tabs holding checks.
            /// </summary>
            [StringList(StringListAttribute.StringListCategory.ComboBox, DictionaryBinding = "Names")]
            public string Name { get; set; }

            [StringList(StringListAttribute.StringListCategory.PropertyGroups, DictionaryBinding = "Names")]
            public string Page { get; set; }

            public Dictionary<string, string> Names
            {
                // The getter builds a new dictionary on every read. Picking the second entry
                // writes its key "b", not its value "Beta", into the bound property.
                get { return new Dictionary<string, string> { { "a", "Alpha" }, { "b", "Beta" } }; }
            }

            /// <summary>
            /// The numeric test expects Size to stay between 0 and 10, land on multiples of 0.5,
            /// and return to 5 on a double click.
            /// </summary>
            [Number(0, 10, 5, Quantum = 0.5)]
            public double Size { get; set; }

            [Number(0, 10, 5)]
            public float Weight { get; set; }

            public Range View { get; set; }
        }

        /// <summary>
        /// Creates an editor under the root widget, bound to one property of doc, then places it at
        /// 10,10 with size 300 by 22. LayoutWidgets runs before returning so child nodes such as
        /// the track have the sizes the tests measure.
        /// </summary>
        private static Widget Create(Drive drive, System.Type type, Doc doc, string binding, System.Type bindingType)
        {
            Widget widget = drive.Host.StyleSheet.CreateWidget(drive.Host.RootWidget, -1, type, doc, binding, bindingType, true, binding, null);
            widget.Placement = new System.Drawing.Rectangle(10, 10, 300, 22);
            drive.Host.LayoutWidgets();
            return widget;
        }

        private static WidgetHost Dropdown()
        {
            // Takes the most recently opened host form. While a dropdown is open it is the second
            // of two forms, so this returns the dropdown's host.
            return Application.OpenForms.OfType<WidgetHostForm>().Last().Host;
        }

        [Fact]
        public void ComboPicksHoveredItemAndOutsideClickCancels()
        {
            using (Drive drive = new Drive())
            {
                Combo combo = drive.Add(new Combo(), 10, 22);
                // The "-" entry gets no item id: "two" is found below as item_1, not item_2.
                foreach (string item in new[] { "one", "-", "two" })
                {
                    combo.Add(item);
                }
                string log = string.Empty;
                object hovered = null;
                combo.Changed += delegate { log += "changed "; };
                combo.Dismissed += (cancelled, selected) => log += cancelled ? "cancelled " : "picked " + selected + " ";
                combo.UserFocusChanged += item => hovered = item;

                // Tab moves focus to the combo and Enter opens its dropdown.
                drive.Key(Keys.Tab);
                drive.Key(Keys.Enter);
                WidgetHost dropdown = Dropdown();
                TextEdit two = (TextEdit)dropdown.RootWidget.Skin.FindChildById("item_1");
                Assert.Equal("two", two.Text);
                // Moving the mouse 5 pixels inside the item raises UserFocusChanged with that
                // item, before any click happens.
                Drive.Call(dropdown, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, (int)two.WorldOrigin.X + 5, (int)two.WorldOrigin.Y + 5, 0));
                Assert.Equal("two", hovered);
                // Clicking the item logs "changed" and then "picked two".
                new Drive.Other(dropdown).Click(two, 5, 5);
                Assert.Equal("two", combo.Selected);

                drive.Click(combo, 5, 5);
                Assert.Equal(2, Application.OpenForms.OfType<WidgetHostForm>().Count());
                // The y of 60 falls below the combo's 22-pixel height. The following
                // Popup.MouseEvent at 0,0 and the DoEvents pump let the dropdown close, which logs
                // "cancelled" without a second "changed".
                drive.Click(combo, 5, 60);
                Popup.MouseEvent(new System.Drawing.Point(0, 0), true);
                Application.DoEvents();
                Assert.Single(Application.OpenForms.OfType<WidgetHostForm>());
                Assert.Equal("changed picked two cancelled ", log);
            }
        }

        [Fact]
        public void ComboOpenedByKeyboardClosesOnOneOutsideClick()
        {
            using (Drive drive = new Drive())
            {
                Combo combo = drive.Add(new Combo(), 10, 22);
                combo.Add("one");
                combo.Add("two");
                string log = string.Empty;
                combo.Dismissed += (cancelled, selected) => log += cancelled ? "cancelled" : "picked";

                drive.Key(Keys.Tab);
                // Space opens the dropdown here. A single click far from it, at 300,250 on the
                // root, must close it and report it as cancelled.
                drive.Key(Keys.Space);
                Assert.Equal(2, Application.OpenForms.OfType<WidgetHostForm>().Count());
                drive.Click(drive.Host.RootWidget, 300, 250);
                Assert.Single(Application.OpenForms.OfType<WidgetHostForm>());
                Assert.Equal("cancelled", log);
            }
        }

        [Fact]
        public void EnumEditorShowsDisplayNamesAndWritesThePick()
        {
            using (Drive drive = new Drive())
            {
                Doc doc = new Doc();
                Widget editor = Create(drive, typeof(EnumEditor), doc, "Shape", typeof(Shape));
                Combo combo = (Combo)editor.Skin.FindChildById("combo");
                // A mouse click opens the dropdown. The second item shows the Display label of
                // Shape.Square.
                drive.Click(combo, 5, 5);
                TextEdit square = (TextEdit)Dropdown().RootWidget.Skin.FindChildById("item_1");
                Assert.Equal("Big square", square.Text);
                new Drive.Other(Dropdown()).Click(square, 5, 5);
                Assert.Equal(Shape.Square, doc.Shape);
            }
        }

        [Fact]
        public void StringListEditorWritesThroughComboAndTabsKeepOneChecked()
        {
            using (Drive drive = new Drive())
            {
                Doc doc = new Doc { Name = "a", Page = "a" };
                Widget names = Create(drive, typeof(StringListEditor), doc, "Name", typeof(string));
                drive.Click((Combo)names.Skin.FindChildById("combo"), 5, 5);
                // item_1 is the second entry, so its key "b" is written.
                new Drive.Other(Dropdown()).Click((TextEdit)Dropdown().RootWidget.Skin.FindChildById("item_1"), 5, 5);
                Assert.Equal("b", doc.Name);

                Widget pages = Create(drive, typeof(StringListEditor), doc, "Page", typeof(string));
                // Moved to y 50 so it sits below the first editor.
                pages.Placement = new System.Drawing.Rectangle(10, 50, 300, 22);
                Tabs tabs = (Tabs)pages.Skin.FindChildById("tabs");
                Check alpha = (Check)tabs.Skin.FindChildById("check_0"), beta = (Check)tabs.Skin.FindChildById("check_1");
                drive.Click(beta, 5, 5);
                Assert.Equal("b", doc.Page);
                // A second click on the check that is already chosen must not leave the tabs with
                // nothing chosen: beta stays enabled and alpha does not.
                drive.Click(beta, 5, 5);
                Assert.True(beta.Enabled);
                Assert.False(alpha.Enabled);
            }
        }

        [Fact]
        public void NumericEditorChangesItsNumberWithinTheAttribute()
        {
            using (Drive drive = new Drive())
            {
                Doc doc = new Doc { Size = 2 };
                Widget editor = Create(drive, typeof(NumericEditor), doc, "Size", typeof(double));
                Trackbar trackbar = (Trackbar)editor.FindChildById("trackbar");
                CanvasNode track = (CanvasNode)trackbar.Skin.FindChildById("track"), thumb = (CanvasNode)trackbar.Skin.FindChildById("thumb");
                float width = track.Dimensions.Width;

                // The drag moves 33% of the track width from the value 2. That is 2 + 3.3 = 5.3,
                // which snaps to 5.5.
                drive.Drag(thumb, 4, 4, (int)(width * 0.33), 0);
                Assert.Equal(5.5, doc.Size);
                // A click at 90% of the track width gives 9.
                drive.Click(track, width * 0.9f, 3);
                Assert.Equal(9, doc.Size);
                // Left steps down by 0.5 to 8.5, and the following PageDown steps up by 1 to 9.5.
                drive.Key(Keys.Left);
                Assert.Equal(8.5, doc.Size);
                drive.Key(Keys.PageDown);
                Assert.Equal(9.5, doc.Size);
                // The upward wheel turn would pass the maximum, so the value stops at 10.
                drive.Wheel(trackbar, width / 2, 10, 240);
                Assert.Equal(10, doc.Size);
                // Two clicks on the thumb reset the value to 5.
                drive.Click(thumb, 4, 4);
                drive.Click(thumb, 4, 4);
                Assert.Equal(5, doc.Size);

                TextEdit entry = (TextEdit)editor.FindChildById("textedit");
                // Clicking the text opens an EditForm. Enter commits its text, the entry 42 is
                // held at 10, and it is shown with two decimals.
                drive.Click(entry, 5, 5);
                EditForm form = Application.OpenForms.OfType<EditForm>().Single();
                form.TextBox.Text = "42";
                Drive.Call(form.TextBox, "OnKeyDown", new KeyEventArgs(Keys.Enter));
                Assert.Equal(10, doc.Size);
                Assert.Equal("10.00", entry.Text);

                // A float property takes the number as a float.
                Widget weight = Create(drive, typeof(NumericEditor), doc, "Weight", typeof(float));
                weight.Placement = new Rectangle(10, 40, 300, 22);
                drive.Host.LayoutWidgets();
                // Reuses the first track's width, since both editors are 300 wide. A float
                // property ends near 9 in the same way.
                drive.Click((CanvasNode)((Trackbar)weight.FindChildById("trackbar")).Skin.FindChildById("track"), width * 0.9f, 3);
                Assert.InRange(doc.Weight, 8.5f, 9.5f);
            }
        }

        [Fact]
        public void RangeEditorDragsEdgesAndBarAndZoomsWithTheWheel()
        {
            using (Drive drive = new Drive())
            {
                Doc doc = new Doc { View = new Range(0.2, 0.4) };
                Widget editor = Create(drive, typeof(RangeEditor), doc, "View", typeof(Range));
                Rangebar bar = (Rangebar)editor.FindChildById("rangebar");
                CanvasNode track = (CanvasNode)bar.Skin.FindChildById("track");
                float width = track.Dimensions.Width;

                // Dragging the left edge right by 10% moves start from 0.2 to 0.3, while end goes
                // from 0.4 to 0.6. The range grows from 0.2 to 0.3 rather than shrinking.
                drive.Drag((CanvasNode)bar.Skin.FindChildById("left"), 2, 5, (int)(width * 0.1), 0);
                Assert.Equal(0.3, doc.View.Start, 2);
                Assert.Equal(0.6, doc.View.End, 2);
                // Dragging the bar by 20% moves start from 0.3 to 0.5 and keeps the length of 0.3.
                drive.Drag((CanvasNode)bar.Skin.FindChildById("bar"), 20, 5, (int)(width * 0.2), 0);
                Assert.Equal(0.5, doc.View.Start, 2);
                Assert.Equal(0.3, doc.View.Length, 2);
                // Pulling the right edge left by half the width would cross the start. The length
                // instead stays above zero and below 0.05.
                drive.Drag((CanvasNode)bar.Skin.FindChildById("right"), 2, 5, (int)(-width * 0.5), 0);
                Assert.True(doc.View.Length > 0 && doc.View.Length < 0.05);
                CanvasNode barNode = (CanvasNode)bar.Skin.FindChildById("bar");
                PointF shown = barNode.Convert(PointF.Empty, (uint)CoordinateSpace.Local, null);
                // With the extra true argument, the test expects the bar to be drawn at the same
                // local point after layout as before the drag.
                drive.Drag(barNode, 2, 5, (int)(-width * 0.3), 0, true);
                drive.Host.LayoutWidgets();
                Assert.Equal(shown, barNode.Convert(PointF.Empty, (uint)CoordinateSpace.Local, null));

                double before = doc.View.Length;
                // A downward wheel turn of -120 over the track lengthens the range.
                drive.Wheel(track, width * 0.5f, 5, -120);
                Assert.True(doc.View.Length > before);
            }
        }

        [Fact]
        public void ColorEditStateReadsBackInBothSpacesAndKeepsAlpha()
        {
            // The state starts as pure red with 0.5 alpha. In HSV that reads as hue 0 and
            // saturation 1.
            ColorEditState state = new ColorEditState(XmlColorFloat.FromArgb(0.5f, 1, 0, 0));
            state.EditColorSpace = ColorEditState.ColorSpace.HSV;
            ColorEditState.HSV hsv = (ColorEditState.HSV)state.Color;
            Assert.Equal(0, hsv.Hue, 3);
            Assert.Equal(1, hsv.Saturation, 3);
            // Setting the hue on the returned HSV object changes the state itself. A hue of 120
            // reads back as pure green, and the 0.5 alpha is kept.
            hsv.Hue = 120;
            XmlColorFloat green = state.XmlColorFloat;
            Assert.Equal(new[] { 0.5f, 0f, 1f, 0f }, new[] { green.Alpha, green.Red, green.Green, green.Blue });
            // Switching back to RGB shows the same green, with its green channel at 1.
            state.EditColorSpace = ColorEditState.ColorSpace.RGB;
            Assert.Equal(1, ((ColorEditState.RGB)state.Color).Green, 3);
        }
    }
}
