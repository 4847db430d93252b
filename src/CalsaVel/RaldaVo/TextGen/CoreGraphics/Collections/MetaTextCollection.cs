using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// The text collections palette: whole text blocks with their animation, to add to a document.
    /// </summary>
    public class MetaTextCollection : Collection<MetaTextCollectionItem>
    {
        private static readonly MetaTextCollection instance = new MetaTextCollection();

        public MetaTextCollection()
            : base("textcollection.xml", CreateBuiltInItems())
        {
        }

        public static MetaTextCollection Instance
        {
            get { return instance; }
        }

        public override string Description
        {
            get { return ResManager.GetDisplayString(typeof(MetaTextCollection), "_Collections"); }
        }

        public override double GetSuggestedPreviewDuration(MetaTextCollectionItem item)
        {
            return 3;
        }

        /// <summary>
        /// The item's text block animated by its rows at time (a fraction of the document), fitted
        /// to the preview by the block's box at rest.
        /// </summary>
        public override void DrawItem(GraphicsState gs, CanvasNode preview, MetaTextCollectionItem item, double time)
        {
            MetaTextCollectionItem.Preview state = item.GetPreview();
            if (state == null)
            {
                return;
            }
            state.Titler.AnimationTimeline.UpdateTime(Math.Max(0, Math.Min(1, time)), true);
            MetaTextNode node = state.Titler.MetaTextNodes[0];
            CollectionPreview.DrawText(gs.Graphics, CollectionPreview.GetArea(preview), node, state.Bounds, Titler.GetEffects(node));
        }

        /// <summary>
        /// The start of the block's text, or "Title" when it has none.
        /// </summary>
        protected override string DefaultItemName(MetaTextCollectionItem item)
        {
            MetaTextSource source = item.Effect != null && item.Effect.TextNode != null ? item.Effect.TextNode.TextSource : null;
            string text = source != null ? source.SubString(0, 24).Replace('\n', ' ').Trim() : string.Empty;
            return text.Length > 0 ? text : "Title";
        }

        private static IEnumerable<MetaTextCollectionItem> CreateBuiltInItems()
        {
            yield return CreateBuiltInItem("Fade in", "Opacity", new Block(0, 0.2, 1, Segment(0, 1), Block.CombineMode.Multiply));
            yield return CreateBuiltInItem("Fade out", "Opacity", new Block(0.8, 0.2, 1, Segment(1, 0), Block.CombineMode.Multiply));
            yield return CreateBuiltInItem("Slide in", "EdTransform.Offset.X", new Block(0, 0.3, 1, Segment(-12, 0), Block.CombineMode.Add));
        }

        /// <summary>
        /// The sample text with one row that animates property by block.
        /// </summary>
        private static MetaTextCollectionItem CreateBuiltInItem(string name, string property, Block block)
        {
            Titler titler = new Titler();
            MetaTextNode node = CollectionPreview.CreateSampleNode();
            titler.MetaTextNodes.Add(node);

            string blockPath = MetaTextCollectionItem.ListPath + "." + DataBinding.IndexPropertyString(typeof(MetaTextNode), 0);
            Timeline timeline = titler.AnimationTimeline;
            timeline.AddRow(titler, blockPath, false, true);
            Timeline.ValueRow row = (Timeline.ValueRow)timeline.AddRow(titler, blockPath + "." + property, false, true);
            // The row curve the editor gives a new row (one point at the property's value), which
            // the timeline draws the row by.
            row.Initialize(null, new CompositeCurve(new ControlValue(), true), block, true, false);

            return new MetaTextCollectionItem(node, timeline.FindRow(titler, blockPath, true), name);
        }

        private static SegmentEvaluator Segment(double start, double target)
        {
            SegmentEvaluator segment = new SegmentEvaluator();
            segment.Start = start;
            segment.Target = target;
            return segment;
        }
    }

    /// <summary>
    /// A text block and the timeline rows that animate it, as a template: the rows are bound to
    /// the list element "MetaTextNodes.[-1]", which the user of the template replaces with the
    /// index it puts the block at.
    /// </summary>
    public class MetaTextEffect
    {
        public MetaTextEffect()
        {
        }

        public MetaTextEffect(MetaTextNode textNode, Timeline.Row timelineRow)
        {
            TextNode = textNode;
            TimelineRow = timelineRow;
        }

        public MetaTextNode TextNode { get; set; }

        /// <summary>
        /// The block's group row (bound to "MetaTextNodes.[-1]") with the rows below it.
        /// </summary>
        public Timeline.Row TimelineRow { get; set; }
    }

    /// <summary>
    /// A text collection preset.
    /// </summary>
    public class MetaTextCollectionItem : PresetItem
    {
        internal const string ListPath = "MetaTextNodes";

        private Preview preview;

        public MetaTextCollectionItem()
        {
        }

        /// <summary>
        /// An item holding a copy of a document's text block and of its rows: row is the block's
        /// group row ("MetaTextNodes.[i]"); its copy is rebound to element -1.
        /// </summary>
        public MetaTextCollectionItem(MetaTextNode textNode, Timeline.Row row, string name)
        {
            MetaTextNode node = textNode != null ? textNode.Clone() : null;
            if (node != null)
            {
                node.Selected = false;
            }

            Timeline.Row template;
            if (row != null)
            {
                template = row.Clone();
                template.DataContext = null;
                int index;
                if (TryGetBlockIndex(template.Binding, out index))
                {
                    template.ReplaceIndices(ListPath, index, -1);
                }
            }
            else
            {
                template = new Timeline.Row();
                template.Binding = ListPath + "." + DataBinding.IndexPropertyString(typeof(MetaTextNode), -1);
            }

            Effect = new MetaTextEffect(node, template);
            Name = name;
        }

        public MetaTextEffect Effect { get; set; }

        protected internal override object Payload
        {
            get { return Effect != null && Effect.TextNode != null && Effect.TimelineRow != null ? Effect : null; }
        }

        /// <summary>
        /// A document of the item's block alone (at index 0, its rows bound to it, one second
        /// long), made on first use; null when the item holds no block.
        /// </summary>
        internal Preview GetPreview()
        {
            if (preview == null && Payload != null)
            {
                Titler titler = new Titler();
                titler.AnimationTimeline.Range = 1;
                MetaTextNode node = Effect.TextNode.Clone();
                titler.MetaTextNodes.Add(node);

                Timeline.Row row = Effect.TimelineRow.Clone();
                row.ReplaceIndices(ListPath, -1, 0);
                titler.AnimationTimeline.RowContainer.AddRow(titler, row);

                preview = new Preview(titler, CollectionPreview.GetCanvasBounds(node));
            }
            return preview;
        }

        private static bool TryGetBlockIndex(string binding, out int index)
        {
            index = 0;
            string prefix = ListPath + ".[";
            if (binding == null || !binding.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }
            int end = binding.IndexOf(']', prefix.Length);
            return end > prefix.Length
                && int.TryParse(binding.Substring(prefix.Length, end - prefix.Length), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out index);
        }

        internal class Preview
        {
            public Preview(Titler titler, RectangleF bounds)
            {
                Titler = titler;
                Bounds = bounds;
            }

            public Titler Titler { get; private set; }

            /// <summary>
            /// The block's box on the canvas at rest, which the preview is fitted to.
            /// </summary>
            public RectangleF Bounds { get; private set; }
        }
    }
}
