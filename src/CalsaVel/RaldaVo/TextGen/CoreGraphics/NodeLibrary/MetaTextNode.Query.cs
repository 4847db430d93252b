using System;
using System.Drawing;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    public partial class MetaTextNode
    {
        /// <summary>
        /// Called for each character in text order, and once with a null character for each empty
        /// line; returning false stops the walk.
        /// </summary>
        public delegate bool CharacterVisit(MetaTextLineNode line, MetaTextCharacterNode character, int textSourceIndex, object instance);

        /// <summary>
        /// The character holding text position index, or null (line breaks, positions outside the
        /// text).
        /// </summary>
        public MetaTextCharacterNode GetCharacterNode(int index)
        {
            foreach (MetaTextCharacterNode character in Characters)
            {
                if (index >= character.TextSourceIndex && index < character.TextSourceIndex + character.TextLength)
                {
                    return character;
                }
            }
            return null;
        }

        /// <summary>
        /// Locates the character holding text position index: its line, its word in that line, its
        /// place in that word, and index's offset inside it. With lineEnd a position at the end of a
        /// non-empty line gives that line's last character (offset = its length). Returns false,
        /// with every index -1, when there is no such character.
        /// </summary>
        public bool GetCharacterNodeIndices(int index, bool lineEnd, out int lineIndex, out int wordIndex, out int characterIndex, out int offset)
        {
            MetaTextCharacterNode found = GetCharacterNode(index);
            if (found == null && lineEnd)
            {
                foreach (MetaTextLineNode line in Lines)
                {
                    if (!line.IsEmpty && index == line.TextSourceIndex + line.TextLength)
                    {
                        MetaTextWordNode last = line.Words[line.Words.Count - 1];
                        found = last.Characters[last.Characters.Count - 1];
                        break;
                    }
                }
            }
            if (found == null)
            {
                lineIndex = wordIndex = characterIndex = offset = -1;
                return false;
            }
            MetaTextWordNode word = found.Parent;
            lineIndex = lines.IndexOf(word.Parent);
            wordIndex = word.Parent.Words.IndexOf(word);
            characterIndex = word.Characters.IndexOf(found);
            offset = index - found.TextSourceIndex;
            return true;
        }

        /// <summary>
        /// The topmost character whose box (its advance by its line's height, through its
        /// CookedMatrix) holds the view point, or null.
        /// </summary>
        public MetaTextCharacterNode HittestSubNodes(PointF point)
        {
            EnsureMatrices();
            for (int i = characters.Count - 1; i >= 0; i--)
            {
                MetaTextCharacterNode character = characters[i];
                if (character.Advance <= 0)
                {
                    continue;
                }
                Matrix2D inverse = character.CookedMatrix.Clone();
                inverse.Invert();
                PointD local = inverse.TransformPoint(new PointD(point));
                Range vertical = character.GetVerticalExtent(TextVerticalExtent.TextVerticalExtentLine);
                if (local.X >= 0 && local.X <= character.Advance && local.Y >= vertical.Start && local.Y <= vertical.End)
                {
                    return character;
                }
            }
            return null;
        }

        /// <summary>
        /// True when the view point lies in the block's box: its extent without outer white space,
        /// over the full height of its lines, widened to at least an ascent for an empty block.
        /// </summary>
        public bool HittestAgaintBoundingBox(PointF point)
        {
            EnsureMatrices();
            Matrix2D inverse = cookedMatrix.Clone();
            inverse.Invert();
            PointD local = inverse.TransformPoint(new PointD(point));
            Range horizontal = GetHorizontalExtent(true, false);
            Range vertical = GetVerticalExtent(TextVerticalExtent.TextVerticalExtentLine);
            double minimum = lines.Count > 0 ? lines[0].Ascent : 0;
            double width = Math.Max(horizontal.Length, minimum);
            return local.X >= horizontal.Start && local.X <= horizontal.Start + width
                && local.Y >= vertical.Start && local.Y <= vertical.End;
        }

        public void TraverseCharacterNodes(CharacterVisit visit, object instance)
        {
            foreach (MetaTextLineNode line in Lines)
            {
                if (line.IsEmpty)
                {
                    if (!visit(line, null, line.TextSourceIndex, instance))
                    {
                        return;
                    }
                    continue;
                }
                foreach (MetaTextCharacterNode character in line.Characters)
                {
                    if (!visit(line, character, character.TextSourceIndex, instance))
                    {
                        return;
                    }
                }
            }
        }
    }
}
