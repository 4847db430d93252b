using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText
{
    /// <summary>
    /// A word: a run of non-white-space characters with the white space that follows it. White
    /// space at the start of a line forms a word of its own, an empty word. A word shares its
    /// line's space.
    /// </summary>
    [Serializable]
    public class MetaTextWordNode : MetaTextSubNode
    {
        private List<MetaTextCharacterNode> characters = new List<MetaTextCharacterNode>();

        public List<MetaTextCharacterNode> Characters
        {
            get { return characters; }
            set { characters = value ?? new List<MetaTextCharacterNode>(); }
        }

        [XmlIgnore]
        public MetaTextLineNode Parent { get; internal set; }

        /// <summary>
        /// True when the word holds nothing but white space.
        /// </summary>
        [XmlIgnore]
        public bool IsEmpty
        {
            get
            {
                foreach (MetaTextCharacterNode character in characters)
                {
                    if (!character.IsWhiteSpace)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        [XmlIgnore]
        public int SelectedChildren
        {
            get { return characters.FindAll(c => c.Selected).Count; }
        }

        [XmlIgnore]
        public override string ContextDescription
        {
            get { return "Word \"" + ToString().Trim() + "\""; }
        }

        public override Range GetHorizontalExtent(bool ignoreEmpty, bool lineSpace)
        {
            return MetaTextLineNode.CharacterExtent(characters, ignoreEmpty);
        }

        /// <summary>
        /// The band of the word's own characters (its line's when it has none).
        /// </summary>
        public override Range GetVerticalExtent(TextVerticalExtent extent)
        {
            Range result = null;
            foreach (MetaTextCharacterNode character in characters)
            {
                Range own = character.GetVerticalExtent(TextVerticalExtent.Ascent);
                if (extent == TextVerticalExtent.TextVerticalExtentLine && character.Span != null)
                {
                    own = new Range(own.Start, own.Length + character.Span.Properties.Typeface.Descent);
                }
                result = Union(result, own);
            }
            if (result == null && Parent != null)
            {
                return Parent.GetVerticalExtent(extent);
            }
            return result ?? new Range(0, 0);
        }

        /// <summary>
        /// The word's text, trailing white space included.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (MetaTextCharacterNode character in characters)
            {
                builder.Append(character.Text);
            }
            return builder.ToString();
        }
    }
}
