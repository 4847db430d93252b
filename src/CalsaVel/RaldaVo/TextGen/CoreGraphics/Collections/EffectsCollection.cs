/*
 * Holds the effects palette: four built-in filters, plus any saved ones the base Collection reads
 * from effects.xml. DrawItem draws one shared sample text node, made on the first draw together
 * with its canvas bounds. The text is drawn through a copy of the item's filter that is switched
 * on, so the stored preset is left as it is.
 */
using System.Collections.Generic;
using System.Drawing;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// The effects palette: effects to add to a text block's effect list.
    /// </summary>
    public class EffectsCollection : Collection<EffectsCollectionItem>
    {
        /// <summary>
        /// Made when the class is first used, and the base constructor then reads effects.xml.
        /// </summary>
        private static readonly EffectsCollection instance = new EffectsCollection();

        /// <summary>
        /// Made by the first DrawItem and reused for every item, so each preview fits the same text
        /// by the same bounds.
        /// </summary>
        private MetaTextNode sample;
        private RectangleF sampleBounds;

        public EffectsCollection()
            : base("effects.xml", CreateBuiltInItems())
        {
        }

        public static EffectsCollection Instance
        {
            get { return instance; }
        }

        public override string Description
        {
            get { return ResManager.GetDisplayString(typeof(EffectsCollection), "_Effects"); }
        }

        public override double GetSuggestedPreviewDuration(EffectsCollectionItem item)
        {
            return 1;
        }

        /// <summary>
        /// The sample text with the effect (the effect does not change over time).
        /// </summary>
        public override void DrawItem(GraphicsState gs, CanvasNode preview, EffectsCollectionItem item, double time)
        {
            if (item.Filter == null)
            {
                return;
            }
            if (sample == null)
            {
                sample = CollectionPreview.CreateSampleNode();
                // The bounds are measured once, with the sample, and used to fit the text into
                // every preview.
                sampleBounds = CollectionPreview.GetCanvasBounds(sample);
            }

            // The preview shows the effect even when it is saved switched off.
            StandardFilter filter = (StandardFilter)item.Filter.Clone();
            // Switching on the clone leaves the saved item's own Enabled unchanged.
            filter.Enabled = true;
            CollectionPreview.DrawText(gs.Graphics, CollectionPreview.GetArea(preview), sample, sampleBounds, new StandardFilter[] { filter });
        }

        protected override string DefaultItemName(EffectsCollectionItem item)
        {
            return item.Filter != null ? item.Filter.ToString() : "Effect";
        }

        private static IEnumerable<EffectsCollectionItem> CreateBuiltInItems()
        {
            yield return new EffectsCollectionItem(new DropShadowFilter(), "Drop shadow");

            // A variant of the default shadow: no softness, full opacity and a distance of 0.12.
            DropShadowFilter hard = new DropShadowFilter();
            hard.Softness = 0;
            hard.Opacity = 1;
            hard.Distance = 0.12;
            yield return new EffectsCollectionItem(hard, "Hard shadow");

            yield return new EffectsCollectionItem(new GlowFilter(), "Glow");
            yield return new EffectsCollectionItem(new OutlineFilter(), "Outline");
        }
    }

    /// <summary>
    /// An effect preset.
    /// </summary>
    public class EffectsCollectionItem : PresetItem
    {
        public EffectsCollectionItem()
        {
        }

        /// <summary>
        /// An item holding a copy of filter.
        /// </summary>
        public EffectsCollectionItem(StandardFilter filter, string name)
        {
            // The clone keeps the preset apart from the filter passed in, so later edits to that
            // filter do not change the item.
            Filter = filter != null ? (StandardFilter)filter.Clone() : null;
            Name = name;
        }

        public StandardFilter Filter { get; set; }

        protected internal override object Payload
        {
            get { return Filter; }
        }
    }
}
