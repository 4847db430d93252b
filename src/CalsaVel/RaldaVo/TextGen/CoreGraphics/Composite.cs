using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// Pixel operations on image buffers.
    /// </summary>
    public static class Composite
    {
        /// <summary>
        /// Sets every pixel to the colour, alpha included: the colour replaces what was there
        /// rather than being blended over it.
        /// </summary>
        public static void Fill(ImageLock image, Color color)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }

            using (Graphics g = Graphics.FromImage(image.Bitmap))
            {
                g.Clear(color);
            }
        }

        /// <summary>
        /// Copies the source's pixels into the destination, alpha included, starting at the top
        /// left corner of both. When the sizes differ only the area both share is copied.
        /// </summary>
        public static void Copy(ImageLock destination, ImageLock source)
        {
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (destination == source)
            {
                return;
            }

            int width = Math.Min(destination.Width, source.Width);
            int height = Math.Min(destination.Height, source.Height);

            if (destination.PixelFormat == source.PixelFormat)
            {
                // Same layout: the bytes are copied as they are, row by row.
                int rowBytes = width * 4;
                byte[] row = new byte[rowBytes];
                IntPtr from = source.Scan0;
                IntPtr to = destination.Scan0;
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(from + y * source.Stride, row, 0, rowBytes);
                    Marshal.Copy(row, 0, to + y * destination.Stride, rowBytes);
                }
            }
            else
            {
                // Different layouts: GDI+ converts, replacing the destination pixels.
                using (Graphics g = Graphics.FromImage(destination.Bitmap))
                {
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    Rectangle area = new Rectangle(0, 0, width, height);
                    g.DrawImage(source.Bitmap, area, 0, 0, width, height, GraphicsUnit.Pixel);
                }
            }
        }

        /// <summary>
        /// Draws the image unscaled with its top left corner at (x, y) in the graphics' own
        /// coordinates, blended over what is there by its alpha.
        /// </summary>
        public static void Blt(Graphics graphics, ImageLock image, int x, int y)
        {
            if (graphics == null)
            {
                throw new ArgumentNullException("graphics");
            }
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }

            Rectangle target = new Rectangle(x, y, image.Width, image.Height);
            graphics.DrawImage(image.Bitmap, target, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
        }
    }
}
