using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText
{
    /// <summary>
    /// A line of a block, up to (not including) its '\n'. Its own space has the line start at
    /// x = 0 and the baseline at y = 0, Y down; the block places it by LineLayout.
    /// </summary>
    [Serializable]
    public class MetaTextLineNode : MetaTextSubNode
    {
        private List<MetaTextWordNode> words = new List<MetaTextWordNode>();

        public MetaTextLineNode()
        {
            LineLayout = new Matrix2D();
        }

        public List<MetaTextWordNode> Words
        {
            get { return words; }
            set { words = value ?? new List<MetaTextWordNode>(); }
        }

        [XmlIgnore]
        public MetaTextNode Parent { get; internal set; }

        /// <summary>
        /// True when the line has no characters.
        /// </summary>
        [XmlIgnore]
        public bool IsEmpty
        {
            get { return TextLength == 0; }
        }

        /// <summary>
        /// The first word with something besides white space, else the first word (null for an
        /// empty line).
        /// </summary>
        [XmlIgnore]
        public MetaTextWordNode FirstNonEmptyWord
        {
            get
            {
                MetaTextWordNode word = words.Find(w => !w.IsEmpty);
                return word ?? (words.Count > 0 ? words[0] : null);
            }
        }

        /// <summary>
        /// Top of the line (minus its ascent), relative to the baseline.
        /// </summary>
        [XmlIgnore]
        public double MinY
        {
            get { return -Ascent; }
        }

        /// <summary>
        /// Bottom of the line (its descent), relative to the baseline.
        /// </summary>
        [XmlIgnore]
        public double MaxY
        {
            get { return Descent; }
        }

        [XmlIgnore]
        public int SelectedChildren
        {
            get { return words.FindAll(w => w.Selected).Count; }
        }

        [XmlIgnore]
        public override string ContextDescription
        {
            get
            {
                int index = Parent != null ? Parent.Lines.IndexOf(this) : -1;
                return "Line " + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " \"" + Text + "\"";
            }
        }

        internal int TextLength { get; set; }

        internal double Ascent { get; set; }

        internal double Descent { get; set; }

        internal double LineGap { get; set; }

        /// <summary>
        /// Maps the line's space to the block's space.
        /// </summary>
        internal Matrix2D LineLayout { get; set; }

        internal IEnumerable<MetaTextCharacterNode> Characters
        {
            get
            {
                foreach (MetaTextWordNode word in words)
                {
                    foreach (MetaTextCharacterNode character in word.Characters)
                    {
                        yield return character;
                    }
                }
            }
        }

        internal string Text
        {
            get
            {
                StringBuilder builder = new StringBuilder();
                foreach (MetaTextWordNode word in words)
                {
                    builder.Append(word.ToString());
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Length of the line's text, its line break not included.
        /// </summary>
        public int GetTextLength()
        {
            return TextLength;
        }

        /// <summary>
        /// The character holding the text position TextSourceIndex + offset, or null.
        /// </summary>
        public MetaTextCharacterNode GetCharacterNode(int offset)
        {
            int position = TextSourceIndex + offset;
            foreach (MetaTextCharacterNode character in Characters)
            {
                if (position >= character.TextSourceIndex && position < character.TextSourceIndex + character.TextLength)
                {
                    return character;
                }
            }
            return null;
        }

        public override Range GetHorizontalExtent(bool ignoreEmpty, bool lineSpace)
        {
            return CharacterExtent(Characters, ignoreEmpty);
        }

        public override Range GetVerticalExtent(TextVerticalExtent extent)
        {
            if (extent == TextVerticalExtent.Ascent)
            {
                return new Range(-Ascent, Ascent);
            }
            return new Range(-Ascent, Ascent + Descent);
        }

        /// <summary>
        /// Union of the characters' extents in line space; with ignoreEmpty white space counts only
        /// when there is nothing else. An empty list gives (0, 0).
        /// </summary>
        internal static Range CharacterExtent(IEnumerable<MetaTextCharacterNode> characters, bool ignoreEmpty)
        {
            Range all = null;
            Range visible = null;
            foreach (MetaTextCharacterNode character in characters)
            {
                Range extent = character.GetHorizontalExtent(true, true);
                all = Union(all, extent);
                if (!character.IsWhiteSpace)
                {
                    visible = Union(visible, extent);
                }
            }
            Range result = ignoreEmpty && visible != null ? visible : all;
            return result ?? new Range(0, 0);
        }
    }
}
