/*
 * Holds the curve presets palette: three built-in blocks made in code, plus any saved ones the
 * base Collection reads from curves.xml. DrawItem samples the block's function at 65 evenly spaced
 * points across 0..1 and finds their lowest and highest values. It maps each sample into the inset
 * preview area, draws the curve, and puts a dot at the clamped preview time. Evaluate sets
 * InitialValue on the item's own Evaluator before each sample. The preview shows the function
 * alone, without the block's children or Mix.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// The curves palette: animation blocks to drop onto a timeline row.
    /// </summary>
    public class BlockCollection : Collection<BlockCollectionItem>
    {
        /// <summary>
        /// Number of intervals the curve is cut into; the arrays hold Samples + 1 points so that
        /// both ends, u = 0 and u = 1, are drawn.
        /// </summary>
        private const int Samples = 64;

        /// <summary>
        /// Made when the class is first used, and the base constructor then reads curves.xml.
        /// </summary>
        private static readonly BlockCollection instance = new BlockCollection();

        public BlockCollection()
            : base("curves.xml", CreateBuiltInItems())
        {
        }

        public static BlockCollection Instance
        {
            get { return instance; }
        }

        public override string Description
        {
            get { return ResManager.GetDisplayString(typeof(BlockCollection), "_Curves"); }
        }

        public override double GetSuggestedPreviewDuration(BlockCollectionItem item)
        {
            return 2;
        }

        /// <summary>
        /// The block's curve over its length, scaled to the preview, and a dot running along it.
        /// </summary>
        public override void DrawItem(GraphicsState gs, CanvasNode preview, BlockCollectionItem item, double time)
        {
            Block block = item.Block;
            if (block == null || block.Function == null)
            {
                return;
            }

            Graphics graphics = gs.Graphics;
            RectangleF area = CollectionPreview.GetArea(preview);
            CollectionPreview.FillBackdrop(graphics, area);
            // Insets the area by 8% of its width on each side and 15% of its height top and
            // bottom, e.g. a 100 by 50 area becomes 84 by 35, so the curve and dot keep off the
            // edge.
            area.Inflate(-area.Width * 0.08f, -area.Height * 0.15f);
            if (area.Width <= 0 || area.Height <= 0)
            {
                return;
            }

            double[] values = new double[Samples + 1];
            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = 0; i <= Samples; i++)
            {
                values[i] = Evaluate(block, (double)i / Samples);
                min = Math.Min(min, values[i]);
                max = Math.Max(max, values[i]);
            }
            // A flat curve would make max - min zero and divide by zero below; widening the range
            // by 0.5 each way centres a constant curve, e.g. all values 1 map to (1 - 0.5) / 1 =
            // 0.5.
            if (max - min < 1e-9)
            {
                min -= 0.5;
                max += 0.5;
            }

            PointF[] points = new PointF[Samples + 1];
            for (int i = 0; i <= Samples; i++)
            {
                // The second argument is the value's share of the range, 0 at min and 1 at max,
                // which ToArea turns into a height above the bottom edge.
                points[i] = ToArea(area, (double)i / Samples, (values[i] - min) / (max - min));
            }

            // Clamps the time to the block's 0..1, so any time past 1 leaves the dot at the
            // curve's end.
            double u = Math.Max(0, Math.Min(1, time));
            PointF dot = ToArea(area, u, (Evaluate(block, u) - min) / (max - min));

            // The finally pops the smoothing mode again even when drawing throws, keeping pushes
            // and pops paired.
            gs.PushSmoothingMode(SmoothingMode.AntiAlias);
            try
            {
                using (Pen axis = new Pen(Color.FromArgb(255, 80, 80, 80)))
                {
                    graphics.DrawLine(axis, area.Left, area.Bottom, area.Right, area.Bottom);
                    // The vertical line marks where the dot is in time.
                    graphics.DrawLine(axis, dot.X, area.Top, dot.X, area.Bottom);
                }
                using (Pen curve = new Pen(Color.FromArgb(255, 120, 190, 255), 2))
                {
                    graphics.DrawLines(curve, points);
                }
                using (Brush brush = new SolidBrush(Color.White))
                {
                    graphics.FillEllipse(brush, dot.X - 3, dot.Y - 3, 6, 6);
                }
            }
            finally
            {
                gs.PopSmoothingMode();
            }
        }

        protected override string DefaultItemName(BlockCollectionItem item)
        {
            return item.Block != null && item.Block.Function != null ? item.Block.Function.Description : "Curve";
        }

        /// <summary>
        /// The block's function at u (0..1 across the block), applied to 0 (to 1 for a block that
        /// multiplies).
        /// </summary>
        private static double Evaluate(Block block, double u)
        {
            Evaluator function = block.Function;
            // An Add curve starts from 0 and a Multiply curve from 1, as in Block.Combine; Join
            // and Initial curves also start from 0 here, since a preview has no value underneath.
            function.InitialValue = block.CombineOp == Block.CombineMode.Multiply ? 1 : 0;
            double value = function.Evaluate(u);
            // A NaN or infinite sample would break the min and max and the point maths, so it
            // counts as 0.
            return double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
        }

        private static PointF ToArea(RectangleF area, double x, double y)
        {
            // Screen y grows downwards, so y is measured up from the area's bottom.
            return new PointF((float)(area.Left + x * area.Width), (float)(area.Bottom - y * area.Height));
        }

        private static IEnumerable<BlockCollectionItem> CreateBuiltInItems()
        {
            // The item constructor clones each block, so these instances do not end up in the
            // items.
            yield return new BlockCollectionItem(new Block(0, 1, 1, new LinearRamp(1), Block.CombineMode.Join), "Linear ramp");
            yield return new BlockCollectionItem(new Block(0, 1, 1, new Ramp(1, Ramp.Shape.SmoothStep), Block.CombineMode.Join), "Smooth ramp");
            yield return new BlockCollectionItem(new Block(0, 1, 1, new PulseEvaluator(), Block.CombineMode.Add), "Pulse");
        }
    }

    /// <summary>
    /// A curve preset: a block (with its function and children).
    /// </summary>
    public class BlockCollectionItem : PresetItem
    {
        public BlockCollectionItem()
        {
        }

        /// <summary>
        /// An item holding a copy of block.
        /// </summary>
        public BlockCollectionItem(Block block, string name)
        {
            // The clone keeps the preset apart from the block it was made from, so later edits to
            // one do not reach the other.
            Block = block != null ? block.Clone() : null;
            Name = name;
        }

        public Block Block { get; set; }

        protected internal override object Payload
        {
            get { return Block; }
        }
    }
}
