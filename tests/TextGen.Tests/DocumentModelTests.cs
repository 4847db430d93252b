/*
 * Tests the titler's document model: saved collections of gradients and text blocks, XML round
 * trips of a Titler, rendering, and collection previews. Each test instance points
 * TEXTGEN_CONFIG_DIR at its own new temp folder and restores the old value on Dispose. That way
 * saved items reach disk and can be re-read by a new collection without touching real settings.
 * The variable is process-wide, so tests reading it concurrently would see each other's folders.
 */
using System;
using System.Drawing;
using System.IO;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using Xunit;

using PixelFormat = CalsaVel.RaldaVo.TextGen.CorePrimitives.PixelFormat;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    public class DocumentModelTests : IDisposable
    {
        /// <summary>
        /// Transparent black, which is the untouched value of both the render target and a new
        /// Bitmap.
        /// </summary>
        private static readonly Color Clear = Color.FromArgb(0, 0, 0, 0);

        private readonly string folder = Path.Combine(Path.GetTempPath(), "textgen-config-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// May be null; restoring null removes the variable again.
        /// </summary>
        private readonly string previousFolder = Environment.GetEnvironmentVariable("TEXTGEN_CONFIG_DIR");

        public DocumentModelTests()
        {
            Environment.SetEnvironmentVariable("TEXTGEN_CONFIG_DIR", folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TEXTGEN_CONFIG_DIR", previousFolder);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        private static MetaTextNode CreateNode(string text)
        {
            return new MetaTextNode(new MetaTextSource(new MetaTextSpan(text, "Arial", MetaTextSpanProperties.FontStyleEnum.Regular, MetaTextSpanProperties.FontWeightEnum.Normal, 2)));
        }

        [Fact]
        public void SavedItemsGetUniqueNamesAndSurviveRenameDeleteAndRestart()
        {
            GradientCollection gradients = new GradientCollection();
            int builtIns = gradients.Items.Count;
            int changes = 0;
            object renameSource = null;
            gradients.Changed += delegate { changes++; };
            gradients.RenameRequested += delegate(GradientCollectionItem item, object source) { renameSource = source; };

            GradientProperty red = new GradientProperty();
            red.Gradient.Points[0] = XmlColorFloat.FromArgb(1, 1, 0, 0);
            // An empty name gets the default "Gradient". The true flag with "label" asks for a
            // rename, which shows up as RenameRequested with "label" as its source.
            GradientCollectionItem first = gradients.Save(new GradientCollectionItem(red, string.Empty), string.Empty, true, "label");
            // The second unnamed save gets " 2" appended to stay unique. Its false flag raises no
            // rename request.
            GradientCollectionItem second = gradients.Save(new GradientCollectionItem(new GradientProperty(), string.Empty), string.Empty, false, null);

            Assert.Equal("Gradient", first.Name);
            Assert.Equal("Gradient 2", second.Name);
            Assert.Equal("label", renameSource);
            Assert.Equal(2, changes);
            // The saved item holds its own gradient rather than the one passed in, so later edits
            // to red do not reach it.
            Assert.NotSame(red.Gradient, first.Gradient.Gradient);

            // The name is trimmed; a new collection later reads it back as "Dusk".
            Assert.True(((ICollection)gradients).Rename(second, " Dusk "));
            // The first built-in entry refuses both rename and delete.
            Assert.False(((ICollection)gradients).Rename(gradients.Items[0], "Other"));
            Assert.False(((ICollection)gradients).Delete(gradients.Items[0]));
            Assert.True(((ICollection)gradients).Delete(first));
            Assert.Equal(builtIns, gradients.Items.Count);

            // A new collection re-reads the config folder, so only items that were persisted
            // appear. Here that is the renamed second gradient.
            GradientCollection reloaded = new GradientCollection();
            Assert.Single(reloaded.CustomItems);
            Assert.Equal("Dusk", reloaded.CustomItems[0].Name);
            Assert.Equal(2, reloaded.CustomItems[0].Gradient.Gradient.Points.Count);
        }

        [Fact]
        public void SavedTextBlockIsATemplateThatPersistsAndAnimatesItsPreview()
        {
            Titler titler = new Titler();
            titler.MetaTextNodes.Add(CreateNode("First"));
            titler.MetaTextNodes.Add(CreateNode("Second"));
            // A row for text block 1 and a child Opacity row. The saved item keeps both.
            Timeline.Row blockRow = titler.AnimationTimeline.AddRow(titler, "MetaTextNodes.[1]", false, true);
            Timeline.ValueRow opacity = (Timeline.ValueRow)titler.AnimationTimeline.AddRow(titler, "MetaTextNodes.[1].Opacity", false, true);
            // The segment starts at 0, so the faded block is fully transparent at time 0 in the
            // preview.
            opacity.Initialize(null, null, new Block(0, 0.5, 1, new SegmentEvaluator { Start = 0, Target = 1 }, Block.CombineMode.Multiply), true, false);

            MetaTextCollection collection = new MetaTextCollection();
            collection.Save(new MetaTextCollectionItem(titler.MetaTextNodes[1], blockRow, string.Empty), "Fader", false, null);

            // Read from a fresh collection, so the item comes from disk rather than memory.
            MetaTextCollectionItem item = new MetaTextCollection().CustomItems[0];
            Assert.Equal("Fader", item.Name);
            Assert.Equal("Second", item.Effect.TextNode.TextSource.SubString(0, 6));
            // Bindings are stored with index -1 instead of the original 1, tying the template to
            // no particular slot. The child row follows the same rewrite.
            Assert.Equal("MetaTextNodes.[-1]", item.Effect.TimelineRow.Binding);
            Assert.Equal("MetaTextNodes.[-1].Opacity", item.Effect.TimelineRow.Children[0].Binding);

            CanvasNode preview = new CanvasNode("preview", true);
            preview.RectangleF = new RectangleF(0, 0, 160, 60);
            // At time 0 the preview matches its backdrop everywhere; at time 1 the text appears.
            Assert.Equal(0, CountTextPixels(collection, preview, item, 0));
            Assert.True(CountTextPixels(collection, preview, item, 1) > 20);
        }

        [Fact]
        public void TitlerRoundTripsThroughXmlAndRebindsItsRows()
        {
            Titler titler = new Titler();
            titler.MetaTextNodes.Add(CreateNode("Hello"));
            titler.UserInterfaceSettings.ViewZoom = 2.5;
            titler.UserInterfaceSettings.TimelineView = new Range(0.25, 0.5);
            Timeline.ValueRow row = (Timeline.ValueRow)titler.AnimationTimeline.AddRow(titler, "MetaTextNodes.[0].Opacity", false, true);
            // A linear ramp on block 0's opacity across the timeline, so halfway gives 0.5.
            row.Initialize(null, null, new Block(0, 1, 1, new LinearRamp(0), Block.CombineMode.Join), true, false);

            Titler copy;
            using (MemoryStream stream = new MemoryStream())
            {
                SerializerCache.Serialize(titler, stream);
                stream.Position = 0;
                copy = (Titler)SerializerCache.Deserialize(stream, true, typeof(Titler));
            }

            Assert.Equal("Hello", copy.MetaTextNodes[0].TextSource.SubString(0, 5));
            Assert.Equal(2.5, copy.UserInterfaceSettings.ViewZoom);
            Assert.Equal(0.25, copy.UserInterfaceSettings.TimelineView.Start);
            // The timeline range comes back as the default duration, so DefaultDuration / 2 below
            // is its midpoint.
            Assert.Equal(Titler.DefaultDuration, copy.AnimationTimeline.Range);

            copy.AnimationTimeline.UpdateTime(Titler.DefaultDuration / 2, true);
            // The copy's row drives the copy's own node after loading. The original, never
            // updated, stays at 1.
            Assert.Equal(0.5, copy.MetaTextNodes[0].Opacity, 3);
            Assert.Equal(1.0, titler.MetaTextNodes[0].Opacity, 3);
        }

        [Fact]
        public void RenderToDrawsVisibleTextBlocksOnly()
        {
            Titler titler = new Titler();
            titler.MetaTextNodes.Add(CreateNode("Hello"));
            // Sized to match the 320x180 image lock used for rendering.
            RenderSettings settings = new RenderSettings(320, 180, 1, 0.84);

            Assert.True(CountRenderedPixels(titler, settings) > 50);
            titler.MetaTextNodes[0].Visible = false;
            // Hiding the only block leaves every pixel transparent.
            Assert.Equal(0, CountRenderedPixels(titler, settings));
        }

        [Fact]
        public void EffectPreviewDrawsAroundTheSampleText()
        {
            CanvasNode preview = new CanvasNode("preview", true);
            preview.RectangleF = new RectangleF(0, 0, 160, 60);
            MetaTextCollection texts = MetaTextCollection.Instance;
            EffectsCollection effects = EffectsCollection.Instance;
            // Built-in entries found by name. A missing name yields null from Find.
            MetaTextCollectionItem plain = texts.Items.Find(i => i.Name == "Fade in");
            EffectsCollectionItem glow = effects.Items.Find(i => i.Name == "Glow");

            // The glow effect must draw at least 50 more pixels than a plain text block, since its
            // halo spreads beyond the text.
            Assert.True(CountTextPixels(effects, preview, glow, 0) > CountTextPixels(texts, preview, plain, 1) + 50);
            Assert.True(effects.Items.Count >= 2 && texts.Items.Count >= 2 && BlockCollection.Instance.Items.Count >= 2);
        }

        private static int CountRenderedPixels(Titler titler, RenderSettings settings)
        {
            using (ImageLock image = ImageManager.Instance.GetImageLock(320, 180, PixelFormat.ARGB32_NonPremultiplied))
            {
                titler.RenderTo(image, settings);
                // Both colours are Clear, so this counts every pixel that is not fully
                // transparent.
                return CountDifferent(image.Bitmap, Clear, Clear);
            }
        }

        /// <summary>
        /// Pixels of a preview that differ from its backdrop (the margin around it stays clear).
        /// </summary>
        private static int CountTextPixels(ICollection collection, CanvasNode preview, ICollectionItem item, double time)
        {
            using (Bitmap bitmap = new Bitmap(160, 60))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                collection.DrawItem(new GraphicsState(graphics), preview, item, time);
                // The backdrop colour is sampled at (5, 5) rather than assumed, so it matches
                // whatever the collection paints.
                return CountDifferent(bitmap, bitmap.GetPixel(5, 5), Clear);
            }
        }

        /// <summary>
        /// Pixels that are neither of the two colours.
        /// </summary>
        private static int CountDifferent(Bitmap bitmap, Color background, Color margin)
        {
            int count = 0;
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    // Colours are compared as ARGB integers, since Color equality also compares
                    // whether a colour is named.
                    int pixel = bitmap.GetPixel(x, y).ToArgb();
                    if (pixel != background.ToArgb() && pixel != margin.ToArgb())
                    {
                        count++;
                    }
                }
            }
            return count;
        }
    }
}
