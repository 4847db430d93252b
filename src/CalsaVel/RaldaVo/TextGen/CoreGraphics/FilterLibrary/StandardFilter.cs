using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using GdiPixelFormat = System.Drawing.Imaging.PixelFormat;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary
{
    /// <summary>
    /// An effect drawn beneath a text block: the block's coverage (its alpha) is spread, softened,
    /// coloured and offset, and the result is composited under the text. Sizes are in canvas units
    /// (RenderSettings.CanvasHeight units make the frame's height), so an effect keeps its look at
    /// any zoom.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(DropShadowFilter))]
    [XmlInclude(typeof(GlowFilter))]
    [XmlInclude(typeof(OutlineFilter))]
    public abstract class StandardFilter : ICloneable
    {
        protected StandardFilter()
        {
            Enabled = true;
            Color = XmlColor.FromColor(System.Drawing.Color.Black);
            Opacity = 1;
        }

        [XmlAttribute]
        [Display("Enabled", 0)]
        public bool Enabled { get; set; }

        [Display("Colour", 1)]
        public XmlColor Color { get; set; }

        [XmlAttribute]
        [Display("Opacity", 2)]
        [Number(0, 1, 1, DisplayScaler = 100)]
        public double Opacity { get; set; }

        public object Clone()
        {
            StandardFilter copy = (StandardFilter)MemberwiseClone();
            copy.Color = XmlColor.FromColor(Color);
            return copy;
        }

        /// <summary>
        /// The shape of the effect at a scale of pixelsPerUnit: how far the coverage grows
        /// (spread) and how soft its edge is (blur), both in pixels; the offset in pixels; and a
        /// gain that the softened coverage is multiplied by.
        /// </summary>
        protected abstract void GetMask(double pixelsPerUnit, out double spread, out double blur, out PointF offset, out double gain);

        /// <summary>
        /// Draws the effect of the text drawn in layer (a Format32bppArgb image) onto target, with
        /// the layer's top left corner at location.
        /// </summary>
        internal void Render(Graphics target, Bitmap layer, PointF location, double pixelsPerUnit)
        {
            double spread;
            double blur;
            PointF offset;
            double gain;
            GetMask(pixelsPerUnit, out spread, out blur, out offset, out gain);

            Color color = Color;
            double strength = Math.Max(0, Math.Min(1, Opacity)) * color.A / 255.0 * gain;
            if (strength <= 0)
            {
                return;
            }

            int width = layer.Width;
            int height = layer.Height;
            byte[] pixels = ReadPixels(layer);
            byte[] alpha = new byte[width * height];
            for (int i = 0; i < alpha.Length; i++)
            {
                alpha[i] = pixels[i * 4 + 3];
            }

            int spreadRadius = (int)Math.Round(spread);
            if (spreadRadius > 0)
            {
                MaxFilter(alpha, width, height, spreadRadius);
            }
            int boxRadius = (int)Math.Ceiling(blur / 3);
            for (int pass = 0; pass < 3 && boxRadius > 0; pass++)
            {
                BoxBlur(alpha, width, height, boxRadius);
            }

            for (int i = 0; i < alpha.Length; i++)
            {
                int index = i * 4;
                pixels[index] = color.B;
                pixels[index + 1] = color.G;
                pixels[index + 2] = color.R;
                pixels[index + 3] = (byte)Math.Min(255, (int)(alpha[i] * strength + 0.5));
            }

            using (Bitmap mask = new Bitmap(width, height, GdiPixelFormat.Format32bppArgb))
            {
                WritePixels(mask, pixels);
                target.DrawImage(mask, location.X + offset.X, location.Y + offset.Y, width, height);
            }
        }

        private static byte[] ReadPixels(Bitmap bitmap)
        {
            Rectangle all = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData data = bitmap.LockBits(all, ImageLockMode.ReadOnly, GdiPixelFormat.Format32bppArgb);
            try
            {
                byte[] pixels = new byte[bitmap.Width * bitmap.Height * 4];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * bitmap.Width * 4, bitmap.Width * 4);
                }
                return pixels;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        private static void WritePixels(Bitmap bitmap, byte[] pixels)
        {
            Rectangle all = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData data = bitmap.LockBits(all, ImageLockMode.WriteOnly, GdiPixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(pixels, y * bitmap.Width * 4, data.Scan0 + y * data.Stride, bitmap.Width * 4);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// Grows the coverage by radius pixels (a square max filter, rows then columns), in time
        /// independent of the radius (van Herk / Gil-Werman).
        /// </summary>
        private static void MaxFilter(byte[] values, int width, int height, int radius)
        {
            int longest = Math.Max(width, height) + 2 * radius;
            byte[] line = new byte[longest];
            byte[] prefix = new byte[longest];
            byte[] suffix = new byte[longest];
            for (int y = 0; y < height; y++)
            {
                MaxFilterLine(values, y * width, 1, width, radius, line, prefix, suffix);
            }
            for (int x = 0; x < width; x++)
            {
                MaxFilterLine(values, x, width, height, radius, line, prefix, suffix);
            }
        }

        private static void MaxFilterLine(byte[] values, int start, int step, int count, int radius, byte[] line, byte[] prefix, byte[] suffix)
        {
            // The line is padded with radius zeros at each end, so every window has full width.
            int padded = count + 2 * radius;
            int window = 2 * radius + 1;
            Array.Clear(line, 0, padded);
            for (int i = 0; i < count; i++)
            {
                line[i + radius] = values[start + i * step];
            }
            for (int i = 0; i < padded; i++)
            {
                prefix[i] = (i % window == 0) ? line[i] : Math.Max(prefix[i - 1], line[i]);
            }
            for (int i = padded - 1; i >= 0; i--)
            {
                suffix[i] = (i == padded - 1 || (i + 1) % window == 0) ? line[i] : Math.Max(suffix[i + 1], line[i]);
            }
            for (int i = 0; i < count; i++)
            {
                // Window [i, i + 2 * radius] in padded coordinates is centred on element i.
                values[start + i * step] = Math.Max(suffix[i], prefix[i + 2 * radius]);
            }
        }

        /// <summary>
        /// One box blur pass of the given radius, rows then columns; outside the image counts as 0.
        /// </summary>
        private static void BoxBlur(byte[] values, int width, int height, int radius)
        {
            int[] line = new int[Math.Max(width, height)];
            for (int y = 0; y < height; y++)
            {
                BoxBlurLine(values, y * width, 1, width, radius, line);
            }
            for (int x = 0; x < width; x++)
            {
                BoxBlurLine(values, x, width, height, radius, line);
            }
        }

        private static void BoxBlurLine(byte[] values, int start, int step, int count, int radius, int[] line)
        {
            for (int i = 0; i < count; i++)
            {
                line[i] = values[start + i * step];
            }
            int window = 2 * radius + 1;
            int sum = 0;
            for (int i = 0; i < radius && i < count; i++)
            {
                sum += line[i];
            }
            for (int i = 0; i < count; i++)
            {
                int enter = i + radius;
                int leave = i - radius - 1;
                if (enter < count)
                {
                    sum += line[enter];
                }
                if (leave >= 0)
                {
                    sum -= line[leave];
                }
                values[start + i * step] = (byte)((sum + window / 2) / window);
            }
        }
    }

    /// <summary>
    /// A soft copy of the text in the filter's colour, offset by Distance in the direction Angle
    /// (degrees; 0 is to the right, 90 straight down).
    /// </summary>
    [Serializable]
    public class DropShadowFilter : StandardFilter
    {
        public DropShadowFilter()
        {
            Opacity = 0.7;
            Distance = 0.2;
            Angle = 45;
            Softness = 0.15;
        }

        [XmlAttribute]
        [Display("Distance", 3)]
        [Number(0, 2, 0.2)]
        public double Distance { get; set; }

        [XmlAttribute]
        [Display("Angle", 4)]
        [Number(0, 360, 45)]
        public double Angle { get; set; }

        [XmlAttribute]
        [Display("Softness", 5)]
        [Number(0, 2, 0.15)]
        public double Softness { get; set; }

        protected override void GetMask(double pixelsPerUnit, out double spread, out double blur, out PointF offset, out double gain)
        {
            double radians = Angle * Math.PI / 180;
            double distance = Distance * pixelsPerUnit;
            spread = 0;
            blur = Softness * pixelsPerUnit;
            offset = new PointF((float)(Math.Cos(radians) * distance), (float)(Math.Sin(radians) * distance));
            gain = 1;
        }

        public override string ToString()
        {
            return "Drop shadow";
        }
    }

    /// <summary>
    /// A soft halo of the filter's colour around the text, reaching out about Radius.
    /// </summary>
    [Serializable]
    public class GlowFilter : StandardFilter
    {
        public GlowFilter()
        {
            Color = XmlColor.FromArgb(255, 255, 220, 120);
            Opacity = 0.9;
            Radius = 0.5;
        }

        [XmlAttribute]
        [Display("Radius", 3)]
        [Number(0, 3, 0.5)]
        public double Radius { get; set; }

        protected override void GetMask(double pixelsPerUnit, out double spread, out double blur, out PointF offset, out double gain)
        {
            spread = Radius * pixelsPerUnit * 0.3;
            blur = Radius * pixelsPerUnit;
            offset = PointF.Empty;
            gain = 1.5;
        }

        public override string ToString()
        {
            return "Glow";
        }
    }

    /// <summary>
    /// A solid edge of the filter's colour, Width thick, around the text.
    /// </summary>
    [Serializable]
    public class OutlineFilter : StandardFilter
    {
        public OutlineFilter()
        {
            Width = 0.08;
        }

        [XmlAttribute]
        [Display("Width", 3)]
        [Number(0, 1, 0.08)]
        public double Width { get; set; }

        protected override void GetMask(double pixelsPerUnit, out double spread, out double blur, out PointF offset, out double gain)
        {
            spread = Width * pixelsPerUnit;
            // A one pixel blur keeps the grown edge anti-aliased.
            blur = spread > 0 ? 1 : 0;
            offset = PointF.Empty;
            gain = 1;
        }

        public override string ToString()
        {
            return "Outline";
        }
    }
}
