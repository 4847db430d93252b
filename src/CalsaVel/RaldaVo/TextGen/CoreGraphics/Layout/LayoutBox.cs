namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout
{
    /// <summary>
    /// The layout of a canvas node: its rectangle in the parent, a margin inside it, size limits,
    /// and whether it flows after its inlined siblings instead of taking its own position.
    /// </summary>
    public class LayoutBox
    {
        private LayoutRectangle contentRectangle = new LayoutRectangle();

        public LayoutRectangle ContentRectangle
        {
            get { return contentRectangle; }
            set { contentRectangle = value ?? new LayoutRectangle(); }
        }

        public LayoutFrame Margin { get; set; }

        public LayoutSize Min { get; set; }

        public LayoutSize Max { get; set; }

        public bool Inlined { get; set; }

        public LayoutBox Clone()
        {
            LayoutBox copy = (LayoutBox)MemberwiseClone();
            copy.contentRectangle = contentRectangle.Clone();
            return copy;
        }
    }
}
