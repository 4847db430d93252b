using System;
using System.Drawing;

using PixelFormat = CalsaVel.RaldaVo.TextGen.CorePrimitives.PixelFormat;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// Makes image buffers. Safe to call from any thread; the renderer calls it from the work
    /// queue's thread.
    /// </summary>
    public sealed class ImageManager
    {
        private static readonly ImageManager instance = new ImageManager();

        private ImageManager()
        {
        }

        public static ImageManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// A new buffer of transparent black pixels (all bytes 0).
        /// </summary>
        public ImageLock GetImageLock(int width, int height, PixelFormat format)
        {
            return new ImageLock(width, height, format);
        }

        /// <summary>
        /// A new buffer with every pixel set to the colour (see <see cref="Composite.Fill"/>).
        /// </summary>
        public ImageLock GetFilledImageLock(int width, int height, PixelFormat format, Color color)
        {
            ImageLock image = new ImageLock(width, height, format);
            if (color.ToArgb() != 0)
            {
                try
                {
                    Composite.Fill(image, color);
                }
                catch
                {
                    image.Dispose();
                    throw;
                }
            }
            return image;
        }

        /// <summary>
        /// A new GDI+ bitmap over the buffer's own pixels: what is drawn into it lands in the
        /// buffer. The caller disposes the bitmap, which leaves the buffer alone; the buffer must
        /// not be disposed while the bitmap is in use.
        /// </summary>
        public Bitmap BitmapFromImageLock(ImageLock image)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }

            Bitmap view = new Bitmap(image.Width, image.Height, image.Stride, ImageLock.ToGdiPixelFormat(image.PixelFormat), image.Scan0);
            view.Tag = image;
            return view;
        }
    }
}
