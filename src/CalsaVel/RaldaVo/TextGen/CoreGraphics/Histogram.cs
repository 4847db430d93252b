using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// Counts of a bitmap's pixels by 8-bit level, one array of 256 bins per channel. Colour
    /// values are read straight (not premultiplied) and alpha is ignored, so every pixel is
    /// counted once in each channel.
    /// </summary>
    public class Histogram
    {
        private const int Bins = 256;

        private readonly int samples;
        private readonly int max;
        private readonly int[] luma = new int[Bins];
        private readonly int[] red = new int[Bins];
        private readonly int[] green = new int[Bins];
        private readonly int[] blue = new int[Bins];

        public Histogram(Bitmap bitmap)
        {
            if (bitmap == null)
            {
                throw new ArgumentNullException("bitmap");
            }

            int width = bitmap.Width;
            int height = bitmap.Height;

            if (width > 0 && height > 0)
            {
                Count(bitmap, width, height);
            }

            samples = width * height;
            max = Math.Max(Math.Max(Largest(luma), Largest(red)), Math.Max(Largest(green), Largest(blue)));
        }

        /// <summary>
        /// Number of pixels counted.
        /// </summary>
        public int Samples
        {
            get { return samples; }
        }

        /// <summary>
        /// Largest bin count over all four channels, luma included, so one scale fits them all.
        /// </summary>
        public int Max
        {
            get { return max; }
        }

        /// <summary>
        /// Bins by luma, 0.299 R + 0.587 G + 0.114 B rounded to the nearest level.
        /// </summary>
        public int[] Luma
        {
            get { return luma; }
        }

        public int[] Red
        {
            get { return red; }
        }

        public int[] Green
        {
            get { return green; }
        }

        public int[] Blue
        {
            get { return blue; }
        }

        private void Count(Bitmap bitmap, int width, int height)
        {
            Rectangle area = new Rectangle(0, 0, width, height);
            BitmapData data = bitmap.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            try
            {
                int rowBytes = width * 4;
                byte[] row = new byte[rowBytes];

                for (int y = 0; y < height; y++)
                {
                    IntPtr rowStart = new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride);
                    Marshal.Copy(rowStart, row, 0, rowBytes);

                    // Format32bppArgb is laid out in memory as B, G, R, A.
                    for (int i = 0; i < rowBytes; i += 4)
                    {
                        int b = row[i];
                        int g = row[i + 1];
                        int r = row[i + 2];

                        red[r]++;
                        green[g]++;
                        blue[b]++;
                        luma[LumaLevel(r, g, b)]++;
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        private static int LumaLevel(int r, int g, int b)
        {
            int level = (int)Math.Round(0.299 * r + 0.587 * g + 0.114 * b, MidpointRounding.AwayFromZero);
            return Math.Min(level, Bins - 1);
        }

        private static int Largest(int[] bins)
        {
            int largest = 0;
            foreach (int count in bins)
            {
                if (count > largest)
                {
                    largest = count;
                }
            }

            return largest;
        }
    }
}
