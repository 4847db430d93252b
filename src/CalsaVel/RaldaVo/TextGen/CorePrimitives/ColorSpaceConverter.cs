using System;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    /// <summary>
    /// Converts colour triplets from one colour space to another. RGB components and HSV
    /// saturation and value range from 0 to 1; HSV hue is in degrees from 0 to 360.
    /// </summary>
    public class ColorSpaceConverter
    {
        public enum ColorSpace
        {
            RGB,
            HSV,
        }

        private readonly ColorSpace from;
        private readonly ColorSpace to;

        public ColorSpaceConverter(ColorSpace from, ColorSpace to)
        {
            CheckDefined(from, "from");
            CheckDefined(to, "to");

            this.from = from;
            this.to = to;
        }

        /// <summary>
        /// Converts (a, b, c), in the order of the source space, into (x, y, z) in the order of the
        /// target space. When both spaces are the same the values are copied unchanged. Values
        /// outside the nominal ranges are not clamped; a hue outside 0..360 is wrapped onto the
        /// circle, and the hue produced is always in 0..360 (excluding 360), 0 for greys.
        /// </summary>
        public void Convert(float a, float b, float c, out float x, out float y, out float z)
        {
            if (from == to)
            {
                x = a;
                y = b;
                z = c;
            }
            else if (from == ColorSpace.RGB)
            {
                RgbToHsv(a, b, c, out x, out y, out z);
            }
            else
            {
                HsvToRgb(a, b, c, out x, out y, out z);
            }
        }

        private static void CheckDefined(ColorSpace space, string paramName)
        {
            if (space != ColorSpace.RGB && space != ColorSpace.HSV)
            {
                throw new ArgumentOutOfRangeException(paramName, space, "Unknown colour space.");
            }
        }

        private static void RgbToHsv(float r, float g, float b, out float h, out float s, out float v)
        {
            float max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b));
            float delta = max - min;

            v = max;
            s = max > 0 ? delta / max : 0;

            if (delta <= 0)
            {
                h = 0;
                return;
            }

            float sector;
            if (max == r)
            {
                sector = (g - b) / delta;
            }
            else if (max == g)
            {
                sector = 2 + (b - r) / delta;
            }
            else
            {
                sector = 4 + (r - g) / delta;
            }

            h = WrapDegrees(sector * 60);
        }

        private static void HsvToRgb(float h, float s, float v, out float r, out float g, out float b)
        {
            float sector = WrapDegrees(h) / 60;
            int i = (int)Math.Floor(sector);
            float f = sector - i;

            float p = v * (1 - s);
            float q = v * (1 - s * f);
            float t = v * (1 - s * (1 - f));

            switch (i)
            {
                case 0:
                    r = v;
                    g = t;
                    b = p;
                    break;
                case 1:
                    r = q;
                    g = v;
                    b = p;
                    break;
                case 2:
                    r = p;
                    g = v;
                    b = t;
                    break;
                case 3:
                    r = p;
                    g = q;
                    b = v;
                    break;
                case 4:
                    r = t;
                    g = p;
                    b = v;
                    break;
                default:
                    r = v;
                    g = p;
                    b = q;
                    break;
            }
        }

        /// <summary>
        /// Maps any angle into [0, 360); NaN and infinities give 0.
        /// </summary>
        private static float WrapDegrees(float degrees)
        {
            if (float.IsNaN(degrees) || float.IsInfinity(degrees))
            {
                return 0;
            }

            float wrapped = degrees % 360;
            if (wrapped < 0)
            {
                wrapped += 360;
            }

            // A tiny negative angle plus 360 can round up to exactly 360 in float.
            return wrapped >= 360 ? 0 : wrapped;
        }
    }
}
