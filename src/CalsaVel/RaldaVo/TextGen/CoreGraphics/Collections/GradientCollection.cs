/*
 * Holds the gradients palette: three built-in gradients built from colours, plus any saved ones
 * the base Collection reads from gradients.xml. DrawItem first fills the preview with a checker
 * pattern. It then paints the gradient brush over the checker, running from the left edge to the
 * right. Items keep a plain GradientProperty copied from the one given, whatever its subclass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// The gradients palette: gradient fills to apply to a text block or a gradient row.
    /// </summary>
    public class GradientCollection : Collection<GradientCollectionItem>
    {
        /// <summary>
        /// Made when the class is first used, and the base constructor then reads gradients.xml.
        /// </summary>
        private static readonly GradientCollection instance = new GradientCollection();

        public GradientCollection()
            : base("gradients.xml", CreateBuiltInItems())
        {
        }

        public static GradientCollection Instance
        {
            get { return instance; }
        }

        public override string Description
        {
            get { return ResManager.GetDisplayString(typeof(GradientCollection), "_Gradients"); }
        }

        public override double GetSuggestedPreviewDuration(GradientCollectionItem item)
        {
            return 1;
        }

        /// <summary>
        /// The gradient from left to right over a checker pattern (which shows its transparency).
        /// </summary>
        public override void DrawItem(GraphicsState gs, CanvasNode preview, GradientCollectionItem item, double time)
        {
            if (item.Gradient == null)
            {
                return;
            }

            Graphics graphics = gs.Graphics;
            RectangleF area = CollectionPreview.GetArea(preview);
            if (area.Width <= 0 || area.Height <= 0)
            {
                return;
            }

            using (Brush light = new SolidBrush(Color.FromArgb(255, 200, 200, 200)))
            using (Brush dark = new SolidBrush(Color.FromArgb(255, 120, 120, 120)))
            {
                // Cells are a quarter of the area's height but at least 4 pixels, e.g. a 40 pixel
                // high area gives 10 pixel cells in four rows.
                float cell = Math.Max(4, area.Height / 4);
                int row = 0;
                for (float y = area.Top; y < area.Bottom; y += cell, row++)
                {
                    // Starting each row's column count at the row number shifts the colours by one
                    // per row, so cells alternate both across and down.
                    int column = row;
                    for (float x = area.Left; x < area.Right; x += cell, column++)
                    {
                        // Intersecting with the area trims the last cells, which can overhang its
                        // right or bottom edge.
                        RectangleF square = RectangleF.Intersect(new RectangleF(x, y, cell, cell), area);
                        graphics.FillRectangle(column % 2 == 0 ? light : dark, square);
                    }
                }
            }

            // The brush spans area.Left to area.Right, so the gradient runs across the width; when
            // no brush is made, only the checker is shown.
            using (Brush brush = item.Gradient.Gradient.CreateBrush(area.Left, area.Right))
            {
                if (brush != null)
                {
                    graphics.FillRectangle(brush, area);
                }
            }
        }

        protected override string DefaultItemName(GradientCollectionItem item)
        {
            // Every gradient saved without a name starts from "Gradient", and the base class adds
            // a number when that name is taken, e.g. "Gradient 2".
            return "Gradient";
        }

        private static IEnumerable<GradientCollectionItem> CreateBuiltInItems()
        {
            yield return new GradientCollectionItem(GradientProperty.FromColors(Color.White, Color.FromArgb(255, 64, 128, 255)), "Sky");
            yield return new GradientCollectionItem(GradientProperty.FromColors(Color.FromArgb(255, 255, 230, 120), Color.FromArgb(255, 255, 120, 0), Color.FromArgb(255, 160, 20, 20)), "Fire");
            yield return new GradientCollectionItem(GradientProperty.FromColors(Color.White, Color.FromArgb(255, 140, 140, 140)), "Silver");
        }
    }

    /// <summary>
    /// A gradient preset.
    /// </summary>
    public class GradientCollectionItem : PresetItem
    {
        public GradientCollectionItem()
        {
        }

        /// <summary>
        /// An item holding a copy of gradient, as a plain GradientProperty (the gradient of a text
        /// block is a subclass of it).
        /// </summary>
        public GradientCollectionItem(GradientProperty gradient, string name)
        {
            if (gradient != null)
            {
                // A new plain GradientProperty is stored, not the subclass passed in; only Enabled
                // and the gradient row are carried over.
                Gradient = new GradientProperty();
                Gradient.Enabled = gradient.Enabled;
                // Cloning the row keeps later edits of the source gradient out of the preset.
                Gradient.Gradient = (ParamLibrary.GradientRow)gradient.Gradient.Clone();
            }
            Name = name;
        }

        public GradientProperty Gradient { get; set; }

        protected internal override object Payload
        {
            get { return Gradient; }
        }
    }
}
