using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText
{
    /// <summary>
    /// The look of a run of text. EmSize is in text units (see RenderSettings.CanvasHeight);
    /// Tracking is extra space after every character, as a fraction of the em. Kerning is the
    /// interface's view of the kerning of the character at the cursor (a fraction of the em);
    /// it does not take part in layout on its own and is not saved.
    /// </summary>
    [Serializable]
    public class MetaTextSpanProperties
    {
        public enum FontStyleEnum
        {
            Regular,
            Italic,
        }

        public enum FontWeightEnum
        {
            Normal,
            Regular = Normal,
            Bold,
        }

        private string fontFamily;
        private FontStyleEnum fontStyle;
        private FontWeightEnum fontWeight;
        private double emSize;
        private MetaTextTypeface typeface;

        public MetaTextSpanProperties()
            : this("Arial", FontStyleEnum.Regular, FontWeightEnum.Normal, 2.0)
        {
        }

        public MetaTextSpanProperties(string fontFamily, FontStyleEnum fontStyle, FontWeightEnum fontWeight, double emSize)
        {
            FontFamily = fontFamily;
            FontStyle = fontStyle;
            FontWeight = fontWeight;
            EmSize = emSize;
            Fill = XmlColor.FromColor(Color.White);
        }

        [XmlAttribute]
        [Display("Font", 0)]
        public string FontFamily
        {
            get { return fontFamily; }
            set
            {
                fontFamily = value;
                typeface = null;
            }
        }

        [XmlAttribute]
        [Display("Style", 1)]
        public FontStyleEnum FontStyle
        {
            get { return fontStyle; }
            set
            {
                fontStyle = value;
                typeface = null;
            }
        }

        [XmlAttribute]
        [Display("Weight", 2)]
        public FontWeightEnum FontWeight
        {
            get { return fontWeight; }
            set
            {
                fontWeight = value;
                typeface = null;
            }
        }

        [XmlAttribute]
        [Display("Size", 3)]
        [Number(0.25, 10, 2)]
        public double EmSize
        {
            get { return emSize; }
            set
            {
                emSize = value;
                typeface = null;
            }
        }

        [XmlAttribute]
        [DefaultValue(0.0)]
        [Display("Tracking", 4)]
        public double Tracking { get; set; }

        [XmlIgnore]
        [Display("Kerning", 5)]
        public double Kerning { get; set; }

        [Display("Colour", 6)]
        public XmlColor Fill { get; set; }

        [XmlIgnore]
        public MetaTextTypeface Typeface
        {
            get
            {
                if (typeface == null)
                {
                    System.Drawing.FontStyle style = System.Drawing.FontStyle.Regular;
                    if (fontWeight == FontWeightEnum.Bold)
                    {
                        style |= System.Drawing.FontStyle.Bold;
                    }
                    if (fontStyle == FontStyleEnum.Italic)
                    {
                        style |= System.Drawing.FontStyle.Italic;
                    }
                    typeface = new MetaTextTypeface(fontFamily, style, emSize);
                }
                return typeface;
            }
        }

        public MetaTextSpanProperties Clone()
        {
            MetaTextSpanProperties copy = new MetaTextSpanProperties(fontFamily, fontStyle, fontWeight, emSize);
            copy.Tracking = Tracking;
            copy.Kerning = Kerning;
            copy.Fill = XmlColor.FromColor(Fill);
            return copy;
        }

        /// <summary>
        /// True when text in either would look the same (Kerning does not count).
        /// </summary>
        internal bool HasSameStyle(MetaTextSpanProperties other)
        {
            return other != null && fontFamily == other.fontFamily && fontStyle == other.fontStyle
                && fontWeight == other.fontWeight && emSize == other.emSize && Tracking == other.Tracking
                && ((Color)Fill).ToArgb() == ((Color)other.Fill).ToArgb();
        }

        /// <summary>
        /// Copies the property named by the first segment of path (e.g. "EmSize" or "Fill.Color")
        /// from source; returns false when there is no such writable property.
        /// </summary>
        internal bool CopyProperty(string path, MetaTextSpanProperties source)
        {
            string name = path.Split('.')[0];
            PropertyInfo info = typeof(MetaTextSpanProperties).GetProperty(name);
            if (info == null || !info.CanWrite || info.Name == "Kerning")
            {
                return false;
            }
            object value = info.GetValue(source, null);
            XmlColor color = value as XmlColor;
            if (color != null)
            {
                value = XmlColor.FromColor(color);
            }
            info.SetValue(this, value, null);
            return true;
        }
    }
}
