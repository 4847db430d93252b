/*
 * Drives a TitlerEditor built by Program.OpenTitler inside a Drive host and checks its palettes
 * through the widget tree. The tests find skin parts by id, click labels and tabs, fake
 * drag-and-drop onto the timeline and read private fields by reflection. xUnit builds a new
 * instance for each test, so each test gets a fresh editor and titler. Before anything else is
 * built, the constructor points TEXTGEN_CONFIG_DIR at a new temporary folder, and Dispose puts the
 * old value back. Collection singletons such as GradientCollection.Instance outlive a test, so
 * tests that save into them remove their items again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary;
using Xunit;

using Label = CalsaVel.RaldaVo.TextGen.WidgetLibrary.Label;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    /// <summary>
    /// The palettes of a TitlerEditor opened the way Program opens it: the selector, the
    /// collection editors, applying, saving and the custom items kept in the configuration folder
    /// (a temporary one here).
    /// </summary>
    public sealed class PaletteTests : IDisposable
    {
        /// <summary>
        /// Read before the constructor body changes the variable; restoring a null value in Dispose
        /// removes the variable again.
        /// </summary>
        private readonly string previousFolder = Environment.GetEnvironmentVariable("TEXTGEN_CONFIG_DIR");
        /// <summary>
        /// A new GUID in the name gives each test instance its own folder, so items saved by one
        /// test are not read back by another.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "textgen-palettes-" + Guid.NewGuid().ToString("N"));
        private readonly Drive drive;
        private readonly TitlerEditor editor;
        private readonly Titler titler = new Titler();

        public PaletteTests()
        {
            Directory.CreateDirectory(folder);
            // The variable is set before the Drive and the editor exist, so anything they read
            // from the configuration folder while being built comes from this new folder.
            Environment.SetEnvironmentVariable("TEXTGEN_CONFIG_DIR", folder);
            drive = new Drive();
            drive.Form.ClientSize = new Size(1024, 700);
            editor = Program.OpenTitler(drive.Host, titler);
            drive.Host.LayoutWidgets();
            Application.DoEvents();
        }

        public void Dispose()
        {
            drive.Dispose();
            Environment.SetEnvironmentVariable("TEXTGEN_CONFIG_DIR", previousFolder);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Lays the host out before each lookup, so positions read from the part are current. A
        /// widget is searched through its Skin rather than its own children, and any other node is
        /// searched directly. A missing id yields null, and a part of another type makes the cast
        /// throw.
        /// </summary>
        private T Part<T>(Node within, string id) where T : Node
        {
            drive.Host.LayoutWidgets();
            Widget widget = within as Widget;
            return (T)(widget != null ? widget.Skin.FindChildById(id, true) : within.FindChildById(id, true));
        }

        /// <summary>
        /// The flag picks the list of saved items instead of the built-in one; only Label children
        /// of the list's "client" node count, so other nodes there are skipped.
        /// </summary>
        private static List<Label> Items(CollectionEditor palette, bool custom)
        {
            ListEditor list = custom ? palette.CustomListEditor : palette.ListEditor;
            return list.Skin.FindChildById("client").Children.OfType<Label>().ToList();
        }

        private static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        private void DoubleClick(Label label)
        {
            drive.Click(label, 5, 5);
            drive.Click(label, 5, 5);
        }

        [Fact]
        public void SelectorShowsEachPaletteWithItsItemsInRowsAndPlaysTheSelectedOne()
        {
            CanvasNode pane = Part<CanvasNode>(editor, "paletteselectorpane");
            string[] names = { BlockCollection.Instance.Description, MetaTextCollection.Instance.Description, EffectsCollection.Instance.Description, GradientCollection.Instance.Description };
            for (int i = 0; i < names.Length; i++)
            {
                Check tab = Part<Check>(pane, "check_" + i);
                // Both right edges go through the same conversion from local space, so comparing
                // them checks that no tab reaches past the pane; the 1 pixel allows for rounding.
                Assert.True(tab.Convert(new PointF(tab.RectangleF.Right, 0), (uint)CoordinateSpace.Local, null).X <= pane.Convert(new PointF(pane.RectangleF.Right, 0), (uint)CoordinateSpace.Local, null).X + 1);
                drive.Click(tab, 5, 5);
                Assert.Equal(names[i], editor.ActivePalette);

                // Palette ids are the description with spaces turned into underscores, so a
                // description "A B" is found as "palette_A_B".
                CollectionEditor palette = (CollectionEditor)Part<Node>(editor, "palette_" + names[i].Replace(" ", "_"));
                Assert.True(palette.Visible);
                List<Label> labels = Items(palette, false);
                Assert.True(labels.Count > 1);
                // Every label must be taller than 10, and each top must lie at least 10 below the
                // one before it, so the items stand in separate rows rather than overlapping.
                float[] tops = labels.Select(l => l.Convert(new PointF(0, 0), (uint)CoordinateSpace.Local, null).Y).ToArray();
                Assert.All(labels, l => Assert.True(l.RectangleF.Height > 10));
                Assert.True(tops.Zip(tops.Skip(1), (a, b) => b - a).All(step => step >= 10));

                // Clicking the second item must make that very object from the list editor's
                // attached list the preview object, and must start the palette's own playback.
                drive.Click(labels[1], 5, 5);
                Assert.Same(((System.Collections.IList)palette.ListEditor.AttachedProperty)[1], Field(palette, "previewObject"));
                Assert.True(((PlayState)Field(palette, "playState")).Playing);
            }
        }

        private TimelineEditor DropOnTimeline(MetaTextCollectionItem item, float y)
        {
            TimelineEditor timeline = Part<TimelineEditor>(editor, "timeline");
            // The point 200 pixels into the timeline at height y is taken to host coordinates and
            // then to screen coordinates, because DragEventArgs carries screen positions.
            Point at = drive.Host.PointToScreen(Point.Round(timeline.Convert(new PointF(200, y), (uint)CoordinateSpace.Local, null)));
            Drive.Call(drive.Host, "OnDragOver", new DragEventArgs(item, 0, at.X, at.Y, DragDropEffects.Copy, DragDropEffects.None));
            Drive.Call(drive.Host, "OnDragDrop", new DragEventArgs(item, 0, at.X, at.Y, DragDropEffects.Copy, DragDropEffects.Copy));
            return timeline;
        }

        [Fact]
        public void DroppingATextEffectOnTheTimelineInsertsItsBlockAndRows()
        {
            MetaTextCollectionItem item = MetaTextCollection.Instance.Items[0];
            DropOnTimeline(item, 100);

            Assert.Single(titler.MetaTextNodes);
            Timeline.Row row = titler.AnimationTimeline.FindRow(titler, "MetaTextNodes.[0].Opacity", true);
            Assert.NotNull(row);
            Assert.NotSame(item.Effect.TextNode, titler.MetaTextNodes[0]);
        }

        [Fact]
        public void AFadeInDroppedAtTimeZeroFadesItsBlockIn()
        {
            TimelineEditor timeline = DropOnTimeline(MetaTextCollection.Instance.Items[0], 100);
            timeline.SetCursorPosition(1);
            Assert.InRange(titler.MetaTextNodes[0].Opacity, 0.2, 0.8);
            timeline.SetCursorPosition(5);
            Assert.Equal(1, titler.MetaTextNodes[0].Opacity);
        }

        [Fact]
        public void ASecondDroppedEffectLeavesTheFirstOnesSlideAlone()
        {
            TimelineEditor timeline = Part<TimelineEditor>(editor, "timeline");
            // Item 2 is dropped with the cursor at 5, then item 0 is dropped at time 0 and 50
            // pixels lower, which adds a second block. The first block's X offset must still go
            // from -12 at time 0 to 0 at time 5.
            timeline.SetCursorPosition(5);
            DropOnTimeline(MetaTextCollection.Instance.Items[2], 100);
            timeline.SetCursorPosition(0);
            DropOnTimeline(MetaTextCollection.Instance.Items[0], 150);
            Assert.Equal(-12, titler.MetaTextNodes[0].EdTransform.Offset.X, 6);
            timeline.SetCursorPosition(5);
            Assert.Equal(0, titler.MetaTextNodes[0].EdTransform.Offset.X, 6);
            Assert.Equal(1, titler.MetaTextNodes[1].Opacity);
        }

        [Fact]
        public void AnItemRenamedInAPopupShowsItsNewNameInTheDockedPalette()
        {
            editor.ActivePalette = GradientCollection.Instance.Description;
            CollectionEditor palette = (CollectionEditor)Part<Node>(editor, "palette_" + GradientCollection.Instance.Description);
            // This is saved into the shared singleton, so the finally block takes it out of
            // CustomItems again for later tests.
            GradientCollectionItem item = GradientCollection.Instance.Save(new GradientCollectionItem(new MetaTextNode().GradientFill, "Warm"), null, false, null);
            try
            {
                GradientCollection.Instance.Rename(item, "Cool");
                Assert.Equal("Cool", Assert.Single(Items(palette, true)).Text);
            }
            finally
            {
                GradientCollection.Instance.CustomItems.Remove(item);
            }
        }

        [Fact]
        public void FavoritesAppendAnEffectAndApplyAGradientToTheSelectedBlock()
        {
            drive.Click(Part<Check>(editor, "addtext"), 5, 5);
            drive.Key(Keys.Escape);
            MetaTextNode node = titler.MetaTextNodes[0];
            MetaObjectEditor pane = editor.ActivePropertyEditor;

            // Each property label carries a favorites check; clicking it opens a modal
            // CollectionEditor, which the host exposes as ModalWidget.
            drive.Click(Part<Check>(Part<Label>(pane, "label_Effects"), "label_favorites"), 3, 3);
            CollectionEditor popup = (CollectionEditor)drive.Host.ModalWidget;
            DoubleClick(Items(popup, false)[2]);
            Assert.IsType<GlowFilter>(Assert.Single(node.Effects));
            Assert.NotSame(EffectsCollection.Instance.Items[2].Filter, node.Effects[0]);

            drive.Click(Part<Check>(Part<Label>(pane, "label_GradientFill"), "label_favorites"), 3, 3);
            popup = (CollectionEditor)drive.Host.ModalWidget;
            DoubleClick(Items(popup, false)[1]);
            Assert.Equal(3, node.GradientFill.Gradient.Points.Count);
            Assert.Equal(Color.FromArgb(255, 160, 20, 20).ToArgb(), ((Color)node.GradientFill.Color1).ToArgb());
        }

        [Fact]
        public void SavedItemsAreRenamedDeletedAndReadBackOnTheNextRun()
        {
            // A separate GradientCollection is used instead of the shared instance, so its custom
            // items start from the temporary folder and the shared one stays untouched.
            GradientCollection gradients = new GradientCollection();
            // The first save passes no name; the second save asks for "Sky" and comes back named
            // "Sky 2".
            GradientCollectionItem kept = gradients.Save(new GradientCollectionItem(new MetaTextNode().GradientFill, null), null, false, null);
            GradientCollectionItem dropped = gradients.Save(new GradientCollectionItem(GradientCollection.Instance.Items[0].Gradient, "Sky"), null, false, null);
            Assert.Equal("Sky 2", dropped.Name);
            Assert.True(gradients.Rename(kept, "Mine"));
            Assert.False(gradients.Rename(gradients.Items[0], "Built in"));
            Assert.True(gradients.Delete(dropped));

            // A second collection on the same folder stands for the next run: only the renamed
            // item survives, read back as a GradientProperty.
            GradientCollection nextRun = new GradientCollection();
            GradientCollectionItem read = Assert.Single(nextRun.CustomItems);
            Assert.Equal("Mine", read.Name);
            Assert.IsType<GradientProperty>(read.Gradient);
            Assert.Equal(3, nextRun.Items.Count);
        }

        [Fact]
        public void SavedItemLabelsAloneCanBeRenamedAndDeleted()
        {
            EffectsCollection.Instance.Save(new EffectsCollectionItem(new OutlineFilter(), "Thin"), null, false, null);
            try
            {
                editor.ActivePalette = EffectsCollection.Instance.Description;
                CollectionEditor palette = (CollectionEditor)Part<Node>(editor, "palette_" + EffectsCollection.Instance.Description);
                Label saved = Items(palette, true).Single(l => l.Text == "Thin");
                Assert.True(saved.Deleteable && saved.Renameable && saved.DragSource);
                Assert.All(Items(palette, false), l => Assert.False(l.Deleteable || l.Renameable));

                // Clicking selects the saved label so the Delete key acts on it; the item must
                // then leave both the collection and the palette's custom list.
                drive.Click(saved, 5, 5);
                drive.Key(Keys.Delete);
                Assert.DoesNotContain(EffectsCollection.Instance.CustomItems, i => i.Name == "Thin");
                Assert.DoesNotContain(Items(palette, true), l => l.Text == "Thin");
            }
            finally
            {
                EffectsCollection.Instance.CustomItems.RemoveAll(i => i.Name == "Thin");
            }
        }

        [Fact]
        public void StylesheetLayoutValuesReadAsInSkins()
        {
            // "1r-0.4em" is one reference unit minus 0.4 em; with an em of 12 and a reference of
            // 100 it gives 100 - 4.8 = 95.2 pixels.
            LayoutValue value = (LayoutValue)System.ComponentModel.TypeDescriptor.GetConverter(typeof(LayoutValue)).ConvertFrom("1r-0.4em");
            Assert.Equal(100 - 0.4 * 12, value.GetValue(LayoutValue.UnitType.Pixels, 12, 100), 6);
        }

        [Fact]
        public void TagsThatChangeNothingDoNotRepaint()
        {
            Label label = new Label(drive.Host.StyleSheet, "#label.xml");
            drive.Add(label, 10, 20);
            label.ToggleActivationTags("hover", true);
            Application.DoEvents();
            // The hover tag was turned on and the resulting paint pumped away before the counter
            // is attached, so only invalidations from the later calls are counted.
            int repaints = 0;
            drive.Host.Invalidated += (sender, e) => repaints++;
            // Turning on a tag that is already on must not invalidate the host, while turning it
            // off must.
            label.ToggleActivationTags("hover", true);
            Assert.Equal(0, repaints);
            label.ToggleActivationTags("hover", false);
            Assert.True(repaints > 0);
        }
    }
}
