namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout
{
    /// <summary>
    /// Where a node sits in its parent. Left and Top place the near edges, Right and Bottom the far
    /// edges, all measured from the parent's top-left corner; Width and Height give sizes. Any of them
    /// may be null. An axis with nothing set fills the parent; a vertical axis with only a height
    /// flows the node below the siblings flowed before it.
    /// </summary>
    public class LayoutRectangle
    {
        public enum Preset
        {
            FillParent,
            StretchAll = FillParent,
            Full = FillParent,
            TOP_LEFT,
            CanvasZero = TOP_LEFT,
            Percentage100100_RelGrowFlow = FillParent,
            Match,
        }

        public LayoutRectangle()
        {
        }

        public LayoutRectangle(Preset preset)
        {
            if (preset == Preset.Match)
            {
                Width = new LayoutValue(1, LayoutValue.UnitType.Ratio);
                Height = new LayoutValue(1, LayoutValue.UnitType.Ratio);
                return;
            }
            Left = new LayoutValue(0);
            Top = new LayoutValue(0);
            if (preset == Preset.FillParent)
            {
                Right = new LayoutValue(1, LayoutValue.UnitType.Ratio);
                Bottom = new LayoutValue(1, LayoutValue.UnitType.Ratio);
            }
        }

        /// <summary>
        /// A node that flows below its flowed siblings, with a width and a height; a null height
        /// makes it as high as what it holds.
        /// </summary>
        public LayoutRectangle(LayoutValue width, LayoutValue height)
        {
            Width = width;
            Height = height;
            GrowToContent = height == null;
        }

        public LayoutRectangle(LayoutValue top, LayoutValue right, LayoutValue bottom, LayoutValue left)
        {
            Top = top;
            Right = right;
            Bottom = bottom;
            Left = left;
        }

        public LayoutRectangle(float left, float top, float width, float height)
        {
            Left = new LayoutValue(left);
            Top = new LayoutValue(top);
            Width = new LayoutValue(width);
            Height = new LayoutValue(height);
        }

        public LayoutValue Left { get; set; }

        public LayoutValue Top { get; set; }

        public LayoutValue Right { get; set; }

        public LayoutValue Bottom { get; set; }

        public LayoutValue Width { get; set; }

        public LayoutValue Height { get; set; }

        /// <summary>
        /// Whether the node flows below its flowed siblings and is as high as what it holds.
        /// </summary>
        internal bool GrowToContent { get; set; }

        public LayoutRectangle Clone()
        {
            LayoutRectangle copy = new LayoutRectangle();
            copy.Left = Copy(Left);
            copy.Top = Copy(Top);
            copy.Right = Copy(Right);
            copy.Bottom = Copy(Bottom);
            copy.Width = Copy(Width);
            copy.Height = Copy(Height);
            copy.GrowToContent = GrowToContent;
            return copy;
        }

        /// <summary>
        /// Resolves one axis within a parent extent; flows is set when only a size is given.
        /// </summary>
        internal static void Resolve(LayoutValue near, LayoutValue far, LayoutValue size, double extent, double emSize, out double start, out double length, out bool flows)
        {
            double n = Pixels(near, emSize, extent), f = Pixels(far, emSize, extent), s = Pixels(size, emSize, extent);
            flows = false;
            if (near != null)
            {
                start = n;
                length = far != null ? f - n : size != null ? s : extent - n;
            }
            else if (far != null)
            {
                length = size != null ? s : f;
                start = f - length;
            }
            else
            {
                start = 0;
                length = size != null ? s : extent;
                flows = size != null;
            }
        }

        internal static double Pixels(LayoutValue value, double emSize, double reference)
        {
            return value != null ? value.GetValue(LayoutValue.UnitType.Pixels, emSize, reference) : 0;
        }

        private static LayoutValue Copy(LayoutValue value)
        {
            return value == null ? null : value.Clone();
        }
    }
}
