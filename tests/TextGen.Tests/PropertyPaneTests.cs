/*
 * Drives a TitlerEditor opened through Program.OpenTitler in a 1024x700 Drive form with simulated
 * clicks, drags and keys, and checks that the property pane, its popup editors, the splitters and
 * section labels, and the NodeView and TreeGraph widgets answer as the user would expect. xUnit
 * builds a new instance for each test, so every test starts from a fresh Drive, Titler and editor
 * made by the constructor, and Dispose tears the Drive down. Part lays the host out before each
 * lookup, so rows that the last action added, removed or moved are found where they now are.
 * GradientCollection.Instance is one shared object, so the gradient test deletes whatever it
 * added.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary;
using Label = CalsaVel.RaldaVo.TextGen.WidgetLibrary.Label;
using Xunit;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    /// <summary>
    /// The property pane of a TitlerEditor opened the way Program opens it, and the popup editors
    /// its value editors open.
    /// </summary>
    public sealed class PropertyPaneTests : IDisposable
    {
        /// <summary>
        /// Owns the form and widget host that the editor is opened in. Every simulated click, drag
        /// and key goes through it, and it is disposed after each test.
        /// </summary>
        private readonly Drive drive = new Drive();
        private readonly TitlerEditor editor;
        /// <summary>
        /// The document being edited. Tests read its timeline and text nodes to see what the UI
        /// actions changed.
        /// </summary>
        private readonly Titler titler = new Titler();

        public PropertyPaneTests()
        {
            // The client size is fixed before the editor opens, so the measured layout always
            // starts from 1024x700. The resize test depends on this when it widens the form to
            // 1200.
            drive.Form.ClientSize = new Size(1024, 700);
            editor = Program.OpenTitler(drive.Host, titler);
            // Lays the widgets out and pumps pending messages, so every part has a size and
            // position before the first lookup.
            drive.Host.LayoutWidgets();
            Application.DoEvents();
        }

        public void Dispose()
        {
            drive.Dispose();
        }

        /// <summary>
        /// A Widget keeps its visible parts under its Skin, so a widget is searched through its
        /// skin and any other node is searched directly, in both cases recursively. The Assert.Null
        /// checks elsewhere depend on a missing id coming back as null. A part of another type
        /// makes the cast throw.
        /// </summary>
        private T Part<T>(Node within, string id) where T : Node
        {
            // Layout runs first because a click can rebuild the pane, and rows created by it have
            // no place until the next layout.
            drive.Host.LayoutWidgets();
            Widget widget = within as Widget;
            return (T)(widget != null ? widget.Skin.FindChildById(id, true) : within.FindChildById(id, true));
        }

        /// <summary>
        /// Clicks the "addtext" check and then presses Escape. After this, the active property
        /// editor is attached to a MetaTextNode, which the callers assert or rely on.
        /// </summary>
        private void SelectNewBlock()
        {
            drive.Click(Part<Check>(editor, "addtext"), 5, 5);
            drive.Key(Keys.Escape);
        }

        [Fact]
        public void AutomationCheckAddsAndRemovesThePropertysTimelineRow()
        {
            SelectNewBlock();
            // The pane now edits the new block, not the preferences, so its properties have
            // automation checks.
            Assert.IsType<MetaTextNode>(editor.ActivePropertyEditor.AttachedProperty);
            Check automation = Part<Check>(editor.ActivePropertyEditor, "automation_Opacity");

            drive.Click(automation, 5, 5);
            Assert.True(automation.Enabled);
            // The row is keyed by the property path from the titler, here the Opacity of the first
            // text block. On a Check, Enabled is read as its ticked state.
            Assert.NotNull(titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[0].Opacity", true));

            drive.Click(automation, 5, 5);
            Assert.False(automation.Enabled);
            Assert.Null(titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[0].Opacity", true));
        }

        [Fact]
        public void PreferencesGetNoAutomationChecks()
        {
            // With no block selected, the pane's DataContext is the editor itself, so it shows the
            // preferences. Preference rows get an editor_ part but no automation_ part.
            Assert.Same(editor, editor.ActivePropertyEditor.DataContext);
            Assert.NotNull(Part<Node>(editor.ActivePropertyEditor, "editor_SafeArea"));
            Assert.Null(Part<Node>(editor.ActivePropertyEditor, "automation_SafeArea"));
        }

        [Fact]
        public void ColourSwatchOpensPopupBesideItWhoseRowsFollowTheColourSpace()
        {
            ColorEditor background = Part<ColorEditor>(editor.ActivePropertyEditor, "editor_BackgroundColor");
            drive.Click(Part<CanvasNode>(background, "colorPanel"), 3, 3);
            // A click on the swatch makes a MetaObjectEditor the host's modal widget. Its frame
            // carries a bubble tail, which is how the popup points back at the swatch.
            MetaObjectEditor popup = Assert.IsType<MetaObjectEditor>(drive.Host.ModalWidget);
            Assert.NotNull(((CanvasNode)popup.Skin.FindChildById("frame")).BubbleTail);
            // The default colour space has a Red row. It disappears once the combo picks item_1,
            // which shows that the rows are rebuilt from the chosen space.
            Assert.NotNull(Part<Node>(popup, "editor_Red"));

            drive.Click(Part<Combo>(popup, "combo"), 5, 5);
            // The dropdown opens in a WidgetHostForm of its own, and the most recently opened one
            // is taken to be it. Drive.Other sends the click to that host instead of the main one.
            WidgetHost dropdown = Application.OpenForms.OfType<WidgetHostForm>().Last().Host;
            new Drive.Other(dropdown).Click((CanvasNode)dropdown.RootWidget.Skin.FindChildById("item_1"), 5, 5);

            Assert.Null(Part<Node>(popup, "editor_Red"));
            NumericEditor value = Part<NumericEditor>(popup, "editor_Value");
            // Drags the Value trackbar 60 pixels to the right. The change writes straight into the
            // preferences' background colour.
            drive.Drag((CanvasNode)value.FindChildById("trackbar"), 5, 5, 60, 0);
            Color colour = editor.Preferences.BackgroundColor.Color;
            // The colour starts as black. Raising only the value afterwards has to give red above
            // zero with red equal to blue, and the colour text is printed if this fails.
            Assert.True(colour.R > 0 && colour.R == colour.B, colour.ToString());

            drive.Click(Part<CanvasNode>(popup, "close"), 5, 5);
            // Closing must both clear the modal slot and detach the popup from its parent, so
            // nothing of it is left in the tree.
            Assert.Null(drive.Host.ModalWidget);
            Assert.Null(popup.Parent);
        }

        /// <summary>
        /// With Ctrl held, trackbar moves count at a tenth of the rate. The test also checks that
        /// the host does not keep moving the pointer by itself forever.
        /// </summary>
        [Fact]
        public void CtrlDragMovesTheSafeAreaByATenthAndTheProgramStillAnswers()
        {
            Trackbar trackbar = (Trackbar)Part<NumericEditor>(editor.ActivePropertyEditor, "editor_SafeArea").FindChildById("trackbar");
            int moves = 0;
            // Counts the mouse moves the host sees. At the hundredth move the handler releases the
            // button, so a runaway loop still ends, and the assert after the drag then fails on
            // the count.
            drive.Host.MouseMove += delegate
            {
                // The user lets go if the program goes on moving the pointer by itself.
                if (++moves == 100)
                    Drive.Call(drive.Host, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            };
            // The point (4,5) inside the thumb is converted from the thumb's local space into the
            // space the host's mouse events use.
            Point at = Point.Round(Part<CanvasNode>(trackbar, "thumb").Convert(new PointF(4, 5), (uint)CoordinateSpace.Local, null));
            // Sets the modifier state the host reads. It is cleared again right after the release,
            // so later input is not treated as Ctrl input.
            Drive.Modifiers(Keys.Control);
            Drive.Call(drive.Host, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
            for (int i = 0; i < 4; i++)
            {
                Drive.Call(drive.Host, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, at.X + 10, at.Y, 0));
                Application.DoEvents();
                // The next move is computed from where the host now reports the pointer, so each
                // of the four steps is 10 pixels past the real position, 40 pixels in total.
                at = Point.Round(drive.Host.MouseClientPosition);
            }
            Drive.Call(drive.Host, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
            Drive.Modifiers(Keys.None);

            Assert.True(moves < 100, moves.ToString());
            // The expected value is read as a starting SafeArea of 0.1, plus 40 pixels cut to 4 by
            // the tenth rate, at 0.25 per full track width. For example, with a 200-pixel track
            // that is 0.1 + 0.005 = 0.105, compared to 4 decimals.
            Assert.Equal(0.1 + 0.25 * 40 / 10 / Part<CanvasNode>(trackbar, "track").Dimensions.Width, editor.Preferences.SafeArea, 4);
        }

        [Fact]
        public void UnknownColourNameIsRefusedAndTheFieldShowsTheHeldColour()
        {
            TextEdit field = Part<TextEdit>(Part<ColorEditor>(editor.ActivePropertyEditor, "editor_BackgroundColor"), "stringeditor");
            // Clicking the text field opens a separate EditForm with a WinForms TextBox. Single
            // also asserts that exactly one such form is open.
            drive.Click(field, 20, 10);
            EditForm form = Application.OpenForms.OfType<EditForm>().Single();
            form.TextBox.Text = "zzz";
            // Enter is delivered through the text box's own OnKeyDown, and DoEvents lets the form
            // hand the text back.
            Drive.Call(form.TextBox, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            Application.DoEvents();

            // The name "zzz" is refused, so the preference stays black and the field is rewritten
            // with the held colour's hex form.
            Assert.Equal(Color.Black.ToArgb(), editor.Preferences.BackgroundColor.Color.ToArgb());
            Assert.Equal("#FF000000", field.Text);
        }

        [Fact]
        public void ColourPopupNumberFieldsShowTheWholeValue()
        {
            ColorEditor background = Part<ColorEditor>(editor.ActivePropertyEditor, "editor_BackgroundColor");
            drive.Click(Part<CanvasNode>(background, "colorPanel"), 3, 3);
            Node alpha = Part<NumericEditor>(drive.Host.ModalWidget, "editor_Alpha").FindChildById("textedit");
            TextNode text = Part<TextNode>(alpha, "text");
            // Alpha at full scale is shown as 100.00. GDI+ then measures that text in its own
            // font, and it must fit the text node's rectangle, whose width is printed on failure.
            Assert.Equal("100.00", text.Text);
            using (Graphics g = drive.Form.CreateGraphics())
            {
                Assert.True(g.MeasureString(text.Text, text.Font).Width <= text.RectangleF.Width, text.RectangleF.Width.ToString());
            }
        }

        [Fact]
        public void DismissPopupEditorClosesOnlyItsOwnPopup()
        {
            bool closed = false;
            ColorEditor background = Part<ColorEditor>(editor.ActivePropertyEditor, "editor_BackgroundColor");
            // Opens a popup owned by the background colour editor. Its last argument is a callback
            // that records the close.
            Factory.PopupModalEditor("t", new ColorEditState(new XmlColorFloat()), string.Empty, background, null, PointF.Empty, true, null, () => closed = true);

            // Dismissing for a different editor, even the pane that contains the owner, must leave
            // this popup open.
            Factory.DismissPopupEditor(editor.ActivePropertyEditor);
            Assert.NotNull(drive.Host.ModalWidget);
            Factory.DismissPopupEditor(background);
            Assert.Null(drive.Host.ModalWidget);
            // Closing through DismissPopupEditor still runs the close callback.
            Assert.True(closed);
        }

        [Fact]
        public void VerticalSplitterDragMovesTheColumnEdgeAndEscapeRestoresIt()
        {
            CanvasNode splitter = Part<CanvasNode>(editor, "vsplitter");
            CanvasNode column = Part<CanvasNode>(editor, "propertycolumn");
            // The column's left edge is taken in host space. Its width is kept too, because the
            // column grows as its left edge moves left.
            float left = column.Convert(new PointF(0, 0), (uint)CoordinateSpace.Local, null).X;
            float width = column.Dimensions.Width;

            // The final true cancels the drag. After a fresh layout, both the edge and the width
            // must be back to their values before the press.
            drive.Drag(splitter, 2, 100, -80, 0, true);
            drive.Host.LayoutWidgets();
            Assert.Equal(left, column.Convert(new PointF(0, 0), (uint)CoordinateSpace.Local, null).X);
            Assert.Equal(width, column.Dimensions.Width);

            drive.Drag(splitter, 2, 100, -80, 0);
            drive.Host.LayoutWidgets();
            // A completed 80-pixel drag to the left moves the edge 80 left and widens the column
            // by 80, compared to whole pixels.
            Assert.Equal(left - 80, column.Convert(new PointF(0, 0), (uint)CoordinateSpace.Local, null).X, 0);
            Assert.Equal(width + 80, column.Dimensions.Width, 0);
        }

        [Fact]
        public void TimelineSplitterEscapeRestoresThePreference()
        {
            CanvasNode splitter = Part<CanvasNode>(editor, "timelinesplitter");
            drive.Drag(splitter, 100, 2, 0, -60);
            // Dragging the timeline splitter 60 pixels up stores -60 as the preference offset.
            Assert.Equal(-60, editor.Preferences.SplitterOffset, 0);

            drive.Drag(splitter, 100, 2, 0, -40, true);
            // A cancelled second drag leaves the stored -60 unchanged instead of applying -40
            // more.
            Assert.Equal(-60, editor.Preferences.SplitterOffset, 0);
        }
    

        [Fact]
        public void GradientSectionFavoritesOpenThePaletteAndSaveAddsToTheCollection()
        {
            SelectNewBlock();
            Label gradient = Part<Label>(editor.ActivePropertyEditor, "label_GradientFill");
            drive.Click(Part<Check>(gradient, "label_favorites"), 3, 3);
            // The favorites check opens the gradient palette, a CollectionEditor on the shared
            // GradientCollection, as the modal widget.
            CollectionEditor palette = Assert.IsType<CollectionEditor>(drive.Host.ModalWidget);
            Assert.Same(GradientCollection.Instance, palette.AttachedProperty);
            drive.Click(Part<CanvasNode>(palette, "close"), 5, 5);

            int saved = GradientCollection.Instance.CustomItems.Count;
            // The save check adds exactly one custom gradient to the shared collection.
            drive.Click(Part<Check>(gradient, "label_save"), 3, 3);
            try
            {
                Assert.Equal(saved + 1, GradientCollection.Instance.CustomItems.Count);
            }
            finally
            {
                drive.Key(Keys.Escape);
                while (GradientCollection.Instance.CustomItems.Count > saved)
                {
                    GradientCollection.Instance.Delete(GradientCollection.Instance.CustomItems.Last());
                }
            }
        }

        [Fact]
        public void SectionCheckShowsInTheSectionsEnabledRow()
        {
            SelectNewBlock();
            Label gradient = Part<Label>(editor.ActivePropertyEditor, "label_GradientFill");
            // Ticking the check on the section label must show up as a ticked Enabled row inside
            // the section's editor.
            drive.Click(Part<Check>(gradient, "label_check"), 3, 3);
            Editor section = Part<Editor>(editor.ActivePropertyEditor, "editor_GradientFill");
            Assert.True(Part<Check>(section, "editor_Enabled").Enabled);
        }

        [Fact]
        public void CollapsedSectionGivesItsSpaceToTheSectionsBelow()
        {
            SelectNewBlock();
            Label gradient = Part<Label>(editor.ActivePropertyEditor, "label_GradientFill");
            Label effects = Part<Label>(editor.ActivePropertyEditor, "label_Effects");
            // The Effects label's top is remembered while the Gradient section is expanded.
            float top = effects.WorldRectangle.Top;

            // A click at 60,5 on the Gradient label collapses it, so the Effects label moves up to
            // sit right under the Gradient label.
            drive.Click(gradient, 60, 5);
            Assert.Equal(gradient.WorldRectangle.Bottom, effects.WorldRectangle.Top, 0);
            // Space on the focused label expands the section again and returns Effects to its old
            // top.
            drive.Key(Keys.Space);
            Assert.Equal(top, effects.WorldRectangle.Top, 0);
        }

        [Fact]
        public void EffectLabelExpandsToTheEffectsProperties()
        {
            SelectNewBlock();
            MetaTextNode block = (MetaTextNode)editor.ActivePropertyEditor.AttachedProperty;
            // The filter is added to the model directly, outside the pane.
            block.Effects.Add(new GlowFilter());
            // Setting the DataContext to its current value makes the pane rebuild, so the new
            // effect item appears in the effects list.
            editor.ActivePropertyEditor.DataContext = editor.ActivePropertyEditor.DataContext;
            ListEditor effects = Part<ListEditor>(editor.ActivePropertyEditor, "editor_Effects");
            // Before the item is clicked its properties are not built, so no Opacity row can be
            // found.
            Assert.Null(Part<Node>(effects, "editor_Opacity"));

            drive.Click(Part<Label>(effects, "item_[0]"), 30, 5);
            Assert.True(Part<Node>(effects, "editor_Opacity").Visible);
        }

        [Fact]
        public void RestoreViewRestoresTheViewTheDocumentKeeps()
        {
            // The view is stored in the document's UI settings. RestoreView copies it into the
            // timeline's visible range and the preview's zoom and offset.
            titler.UserInterfaceSettings.TimelineView = new Range(0.25, 0.5);
            titler.UserInterfaceSettings.ViewZoom = 2;
            titler.UserInterfaceSettings.ViewOffset = PointD.FromXY(1, 2);
            editor.RestoreView();

            // The range is compared with a tolerance of 0.00001 instead of exact equality.
            Assert.True(Part<TimelineEditor>(editor, "timeline").View.Equals(new Range(0.25, 0.5), 0.00001));
            RenderSettings view = Part<MetaTextDirectEditor>(editor, "preview").ViewSettings;
            Assert.Equal(2, view.Zoom);
            Assert.Equal(PointD.FromXY(1, 2), view.Offset);
        }

        [Fact]
        public void PopupFollowsTheRootsResize()
        {
            ColorEditor background = Part<ColorEditor>(editor.ActivePropertyEditor, "editor_BackgroundColor");
            drive.Click(Part<CanvasNode>(background, "colorPanel"), 3, 3);
            Widget popup = drive.Host.ModalWidget;
            // The horizontal gap between the swatch and the popup, both in host space.
            float gap = background.Convert(PointF.Empty, (uint)CoordinateSpace.Local, null).X - popup.Convert(PointF.Empty, (uint)CoordinateSpace.Local, null).X;

            drive.Form.ClientSize = new Size(1200, 700);
            Application.DoEvents();
            drive.Host.LayoutWidgets();
            // After the form is widened to 1200, the popup keeps the same gap to its swatch, so it
            // has moved with the layout and not stayed at its old screen place.
            Assert.Equal(gap, background.Convert(PointF.Empty, (uint)CoordinateSpace.Local, null).X - popup.Convert(PointF.Empty, (uint)CoordinateSpace.Local, null).X, 0);
            Assert.True(popup.Convert(PointF.Empty, (uint)CoordinateSpace.Local, null).X > 600);
        }

        [Fact]
        public void PageTabsShowTheRowsOfTheChosenPage()
        {
            // TwoPages puts Width on the Shape page and Caption on the Text page. The popup opens
            // on the page of the first property, so only Width is shown.
            MetaObjectEditor popup = Factory.PopupModalEditor("t", new TwoPages(), string.Empty, editor.ActivePropertyEditor, null, PointF.Empty, true, null, null);
            Assert.NotNull(Part<Node>(popup, "editor_Width"));
            Assert.Null(Part<Node>(popup, "editor_Caption"));
            CanvasNode tab = Part<CanvasNode>(Part<StringListEditor>(popup, "page_selector"), "check_1");
            float tabBottom = tab.Convert(new PointF(0, tab.Dimensions.Height), (uint)CoordinateSpace.Local, null).Y;
            // The tabs must sit fully above the first row.
            Assert.True(tabBottom <= Part<CanvasNode>(popup, "editor_Width").Convert(PointF.Empty, (uint)CoordinateSpace.Local, null).Y, "rows flow below the tabs");

            // check_1 is the second tab, which selects the Text page.
            drive.Click(tab, 5, 5);
            Assert.Equal("Text", popup.ActivePropertyPage);
            Assert.Null(Part<Node>(popup, "editor_Width"));
            Assert.NotNull(Part<Node>(popup, "editor_Caption"));
            // Weight's category is "*", not Text, yet it is shown on the Text page next to
            // Caption.
            Assert.NotNull(Part<Node>(popup, "editor_Weight"));
        }

        [Fact]
        public void NodeViewListsTheDescendantsAndAClickTogglesTheNodesEditor()
        {
            // A 200x300 canvas is added straight to the root widget, and the NodeView and the rows
            // it creates are placed inside it.
            CanvasNode list = new CanvasNode("list", true);
            list.Box.ContentRectangle = new LayoutRectangle(10, 10, 200, 300);
            drive.Host.RootWidget.Add(list);
            NodeView view = new NodeView();
            view.Box.ContentRectangle = new LayoutRectangle(new LayoutValue(180), new LayoutValue(22));
            list.Add(view);
            view.NodeElement = Tree();
            // Set again, the node's entries are not repeated.
            view.NodeElement = Tree();
            drive.Host.LayoutWidgets();
            // The entries are sibling NodeViews in the list canvas, one for each of the four nodes
            // of Tree(). They are sorted so that their order does not matter.
            Assert.Equal(new[] { "a", "a1", "b", "root" }, list.Children.OfType<NodeView>().Select(v => v.Text).OrderBy(t => t));

            NodeView a1 = list.Children.OfType<NodeView>().Single(v => v.Text == "a1");
            drive.Click(a1, 5, 5);
            // The click creates or shows a child editor with id editor_ that is attached to the
            // clicked entry's node. A second click hides it.
            Editor nodeEditor = (Editor)a1.FindChildById("editor_", false);
            Assert.True(nodeEditor.Visible);
            Assert.Same(a1.NodeElement, nodeEditor.AttachedProperty);
            drive.Click(a1, 5, 5);
            Assert.False(nodeEditor.Visible);

            // The two flag combinations hide different sets of entries. The asserts list which
            // entries stay visible after each call.
            view.ShowHideChildren(false, false);
            Assert.Equal(new[] { "a1", "root" }, list.Children.OfType<NodeView>().Where(v => v.Visible).Select(v => v.Text).OrderBy(t => t));
            view.ShowHideChildren(false, true);
            Assert.Equal(new[] { "root" }, list.Children.OfType<NodeView>().Where(v => v.Visible).Select(v => v.Text));
        }

        [Fact]
        public void TreeGraphLaysOutTheHierarchyPansByDragAndASymbolClickTogglesItsEditor()
        {
            TreeGraph graph = SettledHierarchy();
            drive.Host.LayoutWidgets();
            // Symbols are found among the client's widgets by runtime type name, and each one's
            // node is read through reflection on its NodeSymbolNode property.
            Func<string, Widget> symbol = id => graph.FindChildById("client").Children.OfType<Widget>()
                .Single(w => w.GetType().Name == "NodeSymbol" && ((Node)w.GetType().GetProperty("NodeSymbolNode").GetValue(w)).Id == id);
            Func<string, PointF> at = id => symbol(id).Convert(PointF.Empty, (uint)CoordinateSpace.Local, null);
            // In a horizontal hierarchy, depth runs left to right: root, then a, then a1. The
            // siblings a and b share a column and are more than 22 pixels apart vertically.
            Assert.True(at("root").X < at("a").X && at("a").X < at("a1").X);
            Assert.Equal(at("a").X, at("b").X, 0);
            Assert.True(Math.Abs(at("a").Y - at("b").Y) > 22);

            PointF before = at("a1");
            // Dragging the client from 900,650 by (-100,-50) shifts every symbol by exactly that
            // amount.
            drive.Drag((CanvasNode)graph.FindChildById("client"), 900, 650, -100, -50);
            Assert.Equal(before.X - 100, at("a1").X, 0);
            Assert.Equal(before.Y - 50, at("a1").Y, 0);

            drive.Click(symbol("a1"), 5, 5);
            // The symbol's editor is looked up on the root widget, not inside the graph, and a
            // second click hides it.
            Editor nodeEditor = (Editor)drive.Host.RootWidget.FindChildById("editor_NodeSymbolNode", false);
            Assert.True(nodeEditor.Visible);
            drive.Click(symbol("a1"), 5, 5);
            Assert.False(nodeEditor.Visible);
        }

        [Fact]
        public void TreeGraphPansFromTheCurrentViewAndACancelledPanRestoresIt()
        {
            TreeGraph graph = SettledHierarchy();
            CanvasNode client = (CanvasNode)graph.FindChildById("client");
            Func<PointF> at = () => client.Convert(PointF.Empty, (uint)CoordinateSpace.Local, null);
            PointF start = at();
            drive.Drag(client, 900, 650, -100, -50);
            // Presses in the strip the first pan uncovered, where the client no longer lies.
            drive.Drag(graph, 1000, 680, -100, 0);
            Assert.Equal(new PointF(start.X - 200, start.Y - 50), at());

            // Escape during a pan, before anything lays the host out again.
            Point p = Point.Round(graph.Convert(new PointF(1000, 680), (uint)CoordinateSpace.Local, null));
            // Sends press, move and Escape straight to the host with no layout in between. This
            // way the restored position comes from the pan itself and not from a later layout.
            Drive.Call(drive.Host, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
            Drive.Call(drive.Host, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, p.X, p.Y + 80, 0));
            Drive.Call(drive.Host, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Assert.Equal(new PointF(start.X - 200, start.Y - 50), at());
        }

        [Fact]
        public void SpringEmbedderTicksUntilItSettles()
        {
            TreeGraph graph = new TreeGraph(Tree(), TreeGraph.ViewMode.SpringEmbedder);
            graph.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.FillParent);
            drive.Host.RootWidget.Add(graph);
            int ticks = 0;
            // Tick returns true while the layout is still moving. This tree takes exactly 30 steps
            // of 10 to settle.
            while (graph.Tick(10))
            {
                ticks++;
            }
            Assert.Equal(30, ticks);
            // Once the layout has settled, another tick does nothing and returns false, even with
            // a different step.
            Assert.False(graph.Tick(1));
        }

        /// <summary>
        /// A horizontal hierarchy of Tree() filling the host, ticked until it settles.
        /// </summary>
        private TreeGraph SettledHierarchy()
        {
            TreeGraph graph = new TreeGraph(Tree(), TreeGraph.ViewMode.HorizontalHierarchy);
            graph.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.FillParent);
            drive.Host.RootWidget.Add(graph);
            drive.Host.LayoutWidgets();
            // Ticks in steps of 50 until Tick returns false, so the symbol positions are final
            // before callers measure them.
            while (graph.Tick(50))
            {
            }
            return graph;
        }

        /// <summary>
        /// A root with children a and b, where a has the child a1, giving four nodes. The ids are
        /// the texts and symbol ids the tests look for.
        /// </summary>
        private static Node Tree()
        {
            ThingNode root = new ThingNode("root");
            ThingNode a = new ThingNode("a");
            root.Add(a);
            root.Add(new ThingNode("b"));
            a.Add(new ThingNode("a1"));
            return root;
        }

        public class ThingNode : CanvasNode
        {
            public ThingNode(string id)
                : base(id, true)
            {
            }

            /// <summary>
            /// Size is the one Display-attributed property this node type adds.
            /// </summary>
            [Display("Size", 0)]
            public double Size { get; set; }
        }

        /// <summary>
        /// Three properties in the categories Shape, Text and "*", ordered 0 to 2 by their Display
        /// attributes.
        /// </summary>
        public class TwoPages
        {
            [Display("Width", 0, Category = "Shape")]
            public double Width { get; set; }

            [Display("Caption", 1, Category = "Text")]
            public string Caption { get; set; } = "hello";

            [Display("Weight", 2, Category = "*")]
            public double Weight { get; set; }
        }
    }
}
