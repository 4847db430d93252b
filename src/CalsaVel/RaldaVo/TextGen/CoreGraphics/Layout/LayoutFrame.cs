/*
 * Holds one inset length per side of a box, each a LayoutValue. The constructors give all four
 * sides one shared unit, which is pixels unless another is passed.
 */
namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout
{
    /// <summary>
    /// Four insets, given top, right, bottom, left.
    /// </summary>
    public class LayoutFrame
    {
        public LayoutFrame(double top, double right, double bottom, double left)
            : this(top, right, bottom, left, LayoutValue.UnitType.Pixels)
        {
        }

        public LayoutFrame(double top, double right, double bottom, double left, LayoutValue.UnitType type)
        {
            // Each side gets its own LayoutValue, so changing one side later leaves the others as
            // they were.
            Top = new LayoutValue(top, type);
            Right = new LayoutValue(right, type);
            Bottom = new LayoutValue(bottom, type);
            Left = new LayoutValue(left, type);
        }

        public LayoutValue Left { get; set; }

        public LayoutValue Top { get; set; }

        public LayoutValue Right { get; set; }

        public LayoutValue Bottom { get; set; }
    }
}
