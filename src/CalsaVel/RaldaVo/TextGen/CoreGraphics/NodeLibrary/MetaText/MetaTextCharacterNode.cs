using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText
{
    /// <summary>
    /// One text element of the block (a character with its combining marks, or a surrogate pair);
    /// line breaks have no character node. Its own space has the pen position at x = 0 and the
    /// baseline at y = 0, Y down; its box runs from 0 to its advance.
    /// </summary>
    [Serializable]
    public class MetaTextCharacterNode : MetaTextSubNode
    {
        private readonly List<string> glyphs = new List<string>();

        public MetaTextCharacterNode()
        {
            Text = string.Empty;
            LineLayout = new Matrix2D();
        }

        [XmlIgnore]
        public MetaTextWordNode Parent { get; internal set; }

        /// <summary>
        /// Manual kerning before this character, as a fraction of the em: it moves this character
        /// and the rest of its line.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(0.0)]
        public double Kerning { get; set; }

        [XmlIgnore]
        public int TextLength
        {
            get { return Text.Length; }
        }

        [XmlIgnore]
        public bool IsWhiteSpace
        {
            get { return Text.Length > 0 && char.IsWhiteSpace(Text, 0); }
        }

        /// <summary>
        /// The glyphs the character stands for: its text element (white space included, it has an
        /// advance), or nothing for invisible format and control characters.
        /// </summary>
        [XmlIgnore]
        public List<string> Glyphs
        {
            get { return glyphs; }
        }

        [XmlIgnore]
        public MetaTextSpan Span { get; internal set; }

        [XmlIgnore]
        public override string ContextDescription
        {
            get { return "Character '" + Text + "'"; }
        }

        /// <summary>
        /// The character's text element.
        /// </summary>
        [XmlIgnore]
        internal string Text { get; private set; }

        /// <summary>
        /// Pen advance, kerning excluded, tracking included.
        /// </summary>
        internal double Advance { get; set; }

        /// <summary>
        /// Maps the character's space to its line's space (a shift along the line, or a place on
        /// the text path).
        /// </summary>
        internal Matrix2D LineLayout { get; set; }

        /// <summary>
        /// Extra transform of the outline inside the character's box (upright glyphs in vertical
        /// text); null when there is none.
        /// </summary>
        internal Matrix2D GlyphTransform { get; set; }

        public Range GetHorizontalExtent()
        {
            return new Range(0, Advance);
        }

        public override Range GetHorizontalExtent(bool ignoreEmpty, bool lineSpace)
        {
            if (!lineSpace)
            {
                return GetHorizontalExtent();
            }
            return MapRange(LineLayout, GetHorizontalExtent(), GetVerticalExtent(TextVerticalExtent.TextVerticalExtentLine), false);
        }

        /// <summary>
        /// Ascent: from the character's own font ascent down to the baseline. Line: the whole
        /// height of its line.
        /// </summary>
        public override Range GetVerticalExtent(TextVerticalExtent extent)
        {
            if (extent == TextVerticalExtent.Ascent || Parent == null || Parent.Parent == null)
            {
                double ascent = Span != null ? Span.Properties.Typeface.Ascent : 0;
                if (extent == TextVerticalExtent.Ascent)
                {
                    return new Range(-ascent, ascent);
                }
                double descent = Span != null ? Span.Properties.Typeface.Descent : 0;
                return new Range(-ascent, ascent + descent);
            }
            return Parent.Parent.GetVerticalExtent(extent);
        }

        internal void SetText(string text)
        {
            Text = text;
            glyphs.Clear();
            if (text.Length == 0)
            {
                return;
            }
            UnicodeCategory category = char.GetUnicodeCategory(text, 0);
            if (category != UnicodeCategory.Format && category != UnicodeCategory.Control)
            {
                glyphs.Add(text);
            }
        }
    }
}
