namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout
{
    /// <summary>
    /// A point given in layout units.
    /// </summary>
    public class LayoutPosition
    {
        public LayoutPosition(LayoutValue x, LayoutValue y)
        {
            X = x;
            Y = y;
        }

        public LayoutValue X { get; set; }

        public LayoutValue Y { get; set; }
    }
}
