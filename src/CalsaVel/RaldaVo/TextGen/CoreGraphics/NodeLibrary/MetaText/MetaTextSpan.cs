using System;
using System.Globalization;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText
{
    /// <summary>
    /// A run of text with one look. Line breaks are bare '\n'.
    /// </summary>
    [Serializable]
    public class MetaTextSpan
    {
        public MetaTextSpan()
        {
            Text = string.Empty;
            Properties = new MetaTextSpanProperties();
        }

        internal MetaTextSpan(string text, MetaTextSpanProperties properties)
        {
            Text = text ?? string.Empty;
            Properties = properties;
        }

        public MetaTextSpan(string text, string fontFamily, MetaTextSpanProperties.FontStyleEnum fontStyle, MetaTextSpanProperties.FontWeightEnum fontWeight, double emSize)
            : this(text, new MetaTextSpanProperties(fontFamily, fontStyle, fontWeight, emSize))
        {
        }

        [XmlAttribute]
        public string Text { get; set; }

        public MetaTextSpanProperties Properties { get; set; }

        /// <summary>
        /// Start of the text element (a character with its combining marks, or a surrogate pair)
        /// that ends at or before index; 0 when there is none.
        /// </summary>
        public static int PreviousTextElementIndex(string text, int index)
        {
            int previous = 0;
            foreach (int start in StringInfo.ParseCombiningCharacters(text))
            {
                if (start >= index)
                {
                    break;
                }
                previous = start;
            }
            return previous;
        }

        /// <summary>
        /// Start of the first text element after index, or the text length when index is in the
        /// last one.
        /// </summary>
        public static int NextTextElementIndex(string text, int index)
        {
            foreach (int start in StringInfo.ParseCombiningCharacters(text))
            {
                if (start > index)
                {
                    return start;
                }
            }
            return text.Length;
        }
    }
}
