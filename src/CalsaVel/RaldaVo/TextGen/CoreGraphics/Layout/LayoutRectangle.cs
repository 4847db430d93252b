namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout
{
    /// <summary>
    /// Where a node sits in its parent: any of the edges and sizes may be null (unset). An axis
    /// with neither an edge nor a size fills the parent; one edge alone stretches to the far side.
    /// </summary>
    public class LayoutRectangle
    {
        public enum Preset
        {
            FillParent,
            TOP_LEFT,
        }

        public LayoutRectangle()
        {
        }

        public LayoutRectangle(Preset preset)
        {
            Left = new LayoutValue(0);
            Top = new LayoutValue(0);
            if (preset == Preset.FillParent)
            {
                Right = new LayoutValue(0);
                Bottom = new LayoutValue(0);
            }
        }

        public LayoutValue Left { get; set; }

        public LayoutValue Top { get; set; }

        public LayoutValue Right { get; set; }

        public LayoutValue Bottom { get; set; }

        public LayoutValue Width { get; set; }

        public LayoutValue Height { get; set; }

        public LayoutRectangle Clone()
        {
            LayoutRectangle copy = new LayoutRectangle();
            copy.Left = Copy(Left);
            copy.Top = Copy(Top);
            copy.Right = Copy(Right);
            copy.Bottom = Copy(Bottom);
            copy.Width = Copy(Width);
            copy.Height = Copy(Height);
            return copy;
        }

        /// <summary>
        /// Resolves one axis: near edge, far edge and size within a parent extent.
        /// </summary>
        internal static void Resolve(LayoutValue near, LayoutValue far, LayoutValue size, double extent, double emSize, out double start, out double length)
        {
            double n = near != null ? near.GetValue(LayoutValue.UnitType.Pixels, emSize, extent) : 0;
            double f = far != null ? far.GetValue(LayoutValue.UnitType.Pixels, emSize, extent) : 0;
            if (size != null)
            {
                length = size.GetValue(LayoutValue.UnitType.Pixels, emSize, extent);
                if (near == null && far != null)
                {
                    start = extent - f - length;
                }
                else if (near == null)
                {
                    start = (extent - length) / 2;
                }
                else
                {
                    start = n;
                }
            }
            else
            {
                start = n;
                length = extent - n - f;
            }
        }

        private static LayoutValue Copy(LayoutValue value)
        {
            return value == null ? null : value.Clone();
        }
    }
}
