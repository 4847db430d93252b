/*
 * Pairs a width and a height as separate layout lengths, both built in one unit, as a box's Min
 * and Max limits use.
 */
namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout
{
    public class LayoutSize
    {
        public LayoutSize(double width, double height, LayoutValue.UnitType type)
        {
            Width = new LayoutValue(width, type);
            Height = new LayoutValue(height, type);
        }

        public LayoutValue Width { get; set; }

        public LayoutValue Height { get; set; }
    }
}
