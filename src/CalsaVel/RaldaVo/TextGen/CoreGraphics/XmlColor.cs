using System;
using System.Drawing;
using System.Globalization;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// An XML-serializable 8-bit ARGB colour. It is written as the attribute DisplayString in
    /// the form "#AARRGGBB". A new instance is transparent black.
    /// </summary>
    [Serializable]
    public class XmlColor
    {
        private Color color = Color.FromArgb(0, 0, 0, 0);

        public XmlColor()
        {
        }

        [XmlIgnore]
        public Color Color
        {
            get { return color; }
            set { color = value; }
        }

        /// <summary>
        /// The colour as "#AARRGGBB" in upper-case hex. Setting accepts "#AARRGGBB",
        /// "#RRGGBB" (opaque) or a known colour name such as "Red" (case does not matter;
        /// surrounding white space is ignored). Anything else throws
        /// <see cref="FormatException"/> and leaves the colour unchanged.
        /// </summary>
        [XmlAttribute]
        public string DisplayString
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}",
                    color.A, color.R, color.G, color.B);
            }
            set { color = Parse(value); }
        }

        /// <summary>
        /// The same colour with each component divided by 255.
        /// </summary>
        public XmlColorFloat XmlColorFloat
        {
            get
            {
                return XmlColorFloat.FromArgb(color.A / 255f, color.R / 255f, color.G / 255f,
                    color.B / 255f);
            }
        }

        public static XmlColor FromArgb(int alpha, int red, int green, int blue)
        {
            return FromColor(Color.FromArgb(alpha, red, green, blue));
        }

        public static XmlColor FromColor(Color color)
        {
            XmlColor result = new XmlColor();
            result.color = color;
            return result;
        }

        /// <summary>
        /// A null XmlColor converts to <see cref="Color.Empty"/>.
        /// </summary>
        public static implicit operator Color(XmlColor value)
        {
            return value == null ? Color.Empty : value.color;
        }

        public static implicit operator XmlColor(Color value)
        {
            return FromColor(value);
        }

        private static Color Parse(string text)
        {
            if (text == null)
            {
                throw new FormatException("A colour string must not be null.");
            }

            string trimmed = text.Trim();
            if (trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                string hex = trimmed.Substring(1);
                uint argb;
                if ((hex.Length != 8 && hex.Length != 6)
                    || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out argb))
                {
                    throw new FormatException(
                        "'" + text + "' is not a colour of the form #AARRGGBB or #RRGGBB.");
                }

                if (hex.Length == 6)
                {
                    argb |= 0xFF000000u;
                }
                return Color.FromArgb(unchecked((int)argb));
            }

            Color named = Color.FromName(trimmed);
            if (!named.IsKnownColor)
            {
                throw new FormatException("'" + text + "' is not a known colour name.");
            }
            return named;
        }
    }
}
