using System;
using System.Drawing;
using System.Globalization;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// An XML-serializable colour with float components, each nominally in 0..1. Values outside
    /// that range are kept as they are and only clamped when converted to 8-bit form.
    /// A new instance is transparent black.
    /// </summary>
    [Serializable]
    public class XmlColorFloat
    {
        private float red;
        private float green;
        private float blue;
        private float alpha;

        public XmlColorFloat()
        {
        }

        [XmlAttribute]
        public float Red
        {
            get { return red; }
            set { red = value; }
        }

        [XmlAttribute]
        public float Green
        {
            get { return green; }
            set { green = value; }
        }

        [XmlAttribute]
        public float Blue
        {
            get { return blue; }
            set { blue = value; }
        }

        [XmlAttribute]
        public float Alpha
        {
            get { return alpha; }
            set { alpha = value; }
        }

        /// <summary>
        /// The colour in 8-bit form: each component is clamped to 0..1 (NaN counts as 0),
        /// multiplied by 255 and rounded to the nearest integer.
        /// </summary>
        public XmlColor XmlColor
        {
            get { return XmlColor.FromColor(Color); }
        }

        /// <summary>
        /// The same conversion as <see cref="XmlColor"/>, as a <see cref="System.Drawing.Color"/>.
        /// </summary>
        public Color Color
        {
            get { return Color.FromArgb(ToByte(alpha), ToByte(red), ToByte(green), ToByte(blue)); }
        }

        public static XmlColorFloat FromArgb(float alpha, float red, float green, float blue)
        {
            XmlColorFloat result = new XmlColorFloat();
            result.alpha = alpha;
            result.red = red;
            result.green = green;
            result.blue = blue;
            return result;
        }

        /// <summary>
        /// For example "A=1, R=0.5, G=0, B=0.25" (invariant culture).
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "A={0}, R={1}, G={2}, B={3}",
                alpha, red, green, blue);
        }

        private static int ToByte(float component)
        {
            if (float.IsNaN(component) || component <= 0f)
            {
                return 0;
            }
            if (component >= 1f)
            {
                return 255;
            }
            return (int)Math.Round(component * 255.0, MidpointRounding.AwayFromZero);
        }
    }
}
