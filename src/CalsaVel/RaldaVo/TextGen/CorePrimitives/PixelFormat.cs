namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    /// <summary>
    /// What the pixels of an image buffer (<see cref="CoreGraphics.ImageLock"/>) hold. Every
    /// format takes 4 bytes per pixel.
    /// </summary>
    /// <remarks>
    /// This lives in CorePrimitives rather than CoreGraphics: a type named PixelFormat declared in
    /// CoreGraphics would hide System.Drawing.Imaging.PixelFormat from every file inside the
    /// CoreGraphics namespaces that names it unqualified (Histogram.cs does).
    /// </remarks>
    public enum PixelFormat
    {
        /// <summary>
        /// Colour with straight (not premultiplied) alpha, as GDI+ reads and writes it through
        /// the buffer's bitmaps. In memory the buffer keeps it premultiplied (GDI+
        /// Format32bppPArgb): that is the one layout with alpha that both GDI+ and Mono's
        /// libgdiplus draw into in place, which the buffer's shared bitmaps need.
        /// </summary>
        ARGB32_NonPremultiplied,

        /// <summary>
        /// Opaque colour; alpha is ignored (GDI+ Format32bppRgb).
        /// </summary>
        RGB32
    }
}
