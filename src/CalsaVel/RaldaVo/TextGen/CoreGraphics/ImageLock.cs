using System;
using System.Drawing;
using System.Runtime.InteropServices;

using PixelFormat = CalsaVel.RaldaVo.TextGen.CorePrimitives.PixelFormat;
using GdiPixelFormat = System.Drawing.Imaging.PixelFormat;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// An image buffer that owns its pixel memory (4 bytes per pixel, rows of Width * 4 bytes).
    /// <see cref="Bitmap"/> draws into and reads from that memory; so does every bitmap that
    /// <see cref="ImageManager.BitmapFromImageLock"/> makes for it. Disposing the lock frees the
    /// memory, after which those bitmaps must not be used. Get one from <see cref="ImageManager"/>.
    /// </summary>
    public sealed class ImageLock : IDisposable
    {
        private const int BytesPerPixel = 4;

        private readonly int width;
        private readonly int height;
        private readonly int stride;
        private readonly PixelFormat format;
        private readonly long byteCount;
        private IntPtr scan0;
        private Bitmap bitmap;

        internal ImageLock(int width, int height, PixelFormat format)
        {
            if (width <= 0)
            {
                throw new ArgumentOutOfRangeException("width", width, "An image needs at least one column.");
            }
            if (height <= 0)
            {
                throw new ArgumentOutOfRangeException("height", height, "An image needs at least one row.");
            }

            this.width = width;
            this.height = height;
            this.format = format;
            stride = checked(width * BytesPerPixel);
            byteCount = (long)stride * height;

            GdiPixelFormat gdiFormat = ToGdiPixelFormat(format);
            scan0 = Marshal.AllocHGlobal(new IntPtr(byteCount));
            GC.AddMemoryPressure(byteCount);
            try
            {
                Clear();
                bitmap = new Bitmap(width, height, stride, gdiFormat, scan0);
                // Whoever still holds the bitmap keeps the memory it points at alive.
                bitmap.Tag = this;
            }
            catch
            {
                Free(true);
                GC.SuppressFinalize(this);
                throw;
            }
        }

        ~ImageLock()
        {
            Free(false);
        }

        public int Width
        {
            get { return width; }
        }

        public int Height
        {
            get { return height; }
        }

        public PixelFormat PixelFormat
        {
            get { return format; }
        }

        /// <summary>
        /// The GDI+ view of the pixels, owned by the lock: draw into it with Graphics.FromImage,
        /// but do not dispose it.
        /// </summary>
        public Bitmap Bitmap
        {
            get
            {
                CheckAlive();
                return bitmap;
            }
        }

        internal int Stride
        {
            get { return stride; }
        }

        internal IntPtr Scan0
        {
            get
            {
                CheckAlive();
                return scan0;
            }
        }

        public void Dispose()
        {
            Free(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The layout the memory is kept in. Straight alpha is stored premultiplied: libgdiplus
        /// copies a Format32bppArgb bitmap made over given memory into a buffer of its own, so
        /// neither drawing nor the other bitmaps over the same memory would see each other.
        /// </summary>
        internal static GdiPixelFormat ToGdiPixelFormat(PixelFormat format)
        {
            switch (format)
            {
                case PixelFormat.ARGB32_NonPremultiplied:
                    return GdiPixelFormat.Format32bppPArgb;
                case PixelFormat.RGB32:
                    return GdiPixelFormat.Format32bppRgb;
                default:
                    throw new ArgumentOutOfRangeException("format", format, "Unknown pixel format.");
            }
        }

        /// <summary>
        /// Sets every byte to 0: transparent black.
        /// </summary>
        private void Clear()
        {
            byte[] zeroRow = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(zeroRow, 0, scan0 + y * stride, stride);
            }
        }

        private void CheckAlive()
        {
            if (scan0 == IntPtr.Zero)
            {
                throw new ObjectDisposedException("ImageLock");
            }
        }

        private void Free(bool disposing)
        {
            // From the finalizer the bitmap is left to its own finalizer; the memory it points at is
            // released either way.
            if (disposing && bitmap != null)
            {
                bitmap.Dispose();
            }
            bitmap = null;

            if (scan0 != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(scan0);
                scan0 = IntPtr.Zero;
                GC.RemoveMemoryPressure(byteCount);
            }
        }
    }
}
