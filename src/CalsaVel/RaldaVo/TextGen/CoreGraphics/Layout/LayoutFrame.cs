namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout
{
    /// <summary>
    /// Four insets, one per edge.
    /// </summary>
    public class LayoutFrame
    {
        public LayoutFrame(double left, double top, double right, double bottom)
            : this(left, top, right, bottom, LayoutValue.UnitType.Pixels)
        {
        }

        public LayoutFrame(double left, double top, double right, double bottom, LayoutValue.UnitType type)
        {
            Left = new LayoutValue(left, type);
            Top = new LayoutValue(top, type);
            Right = new LayoutValue(right, type);
            Bottom = new LayoutValue(bottom, type);
        }

        public LayoutValue Left { get; set; }

        public LayoutValue Top { get; set; }

        public LayoutValue Right { get; set; }

        public LayoutValue Bottom { get; set; }
    }
}
