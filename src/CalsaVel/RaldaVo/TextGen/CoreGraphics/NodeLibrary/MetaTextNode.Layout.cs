/*
 * Rebuilds the block's line, word and character sub-nodes from the text source and positions them.
 * Relayout first copies the current tree into a Snapshot, then clears the live lists and rebuilds
 * them line by line. Old nodes are reused either through an EditMap that translates new text
 * positions into old ones, or by plain order after a document is read; a shared claimed set keeps
 * any node from being reused twice. Place then measures and positions the result. With an edit
 * context, ReportChanges compares the snapshot with the new tree; sub-nodes that were not reused
 * lose their Owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    public partial class MetaTextNode
    {
        /// <summary>
        /// How positions of the text now relate to the text of the last layout: one stretch from
        /// Start had Deleted characters removed and Inserted put in their place. With KeepStart the
        /// changed stretch still begins with the old element at Start (a mark combined into it).
        /// </summary>
        private class EditMap
        {
            /// <summary>
            /// Start, Deleted and Inserted are counts in UTF-16 chars, the same units as the text
            /// source's positions.
            /// </summary>
            public int Start;
            public int Deleted;
            public int Inserted;
            public bool KeepStart;

            /// <summary>
            /// Finds the single changed stretch as the longest common prefix plus the longest
            /// common suffix. For example, old "abc" and new "axc" give prefix 1 and suffix 1, so
            /// Start 1, Deleted 1, Inserted 1.
            /// </summary>
            public static EditMap Between(string oldText, string newText)
            {
                int prefix = 0;
                int shorter = Math.Min(oldText.Length, newText.Length);
                while (prefix < shorter && oldText[prefix] == newText[prefix])
                {
                    prefix++;
                }
                int suffix = 0;
                // The suffix may not reach into the prefix. For example, old "aa" and new "aaa"
                // give prefix 2 and a suffix limit of 0, so Start 2, Deleted 0, Inserted 1.
                // Identical texts give Start = length with nothing deleted or inserted, and ToOld
                // is then the identity.
                while (suffix < shorter - prefix && oldText[oldText.Length - 1 - suffix] == newText[newText.Length - 1 - suffix])
                {
                    suffix++;
                }
                return new EditMap
                {
                    Start = prefix,
                    Deleted = oldText.Length - prefix - suffix,
                    Inserted = newText.Length - prefix - suffix,
                };
            }

            /// <summary>
            /// The old position of a position of the new text, or -1 for new text.
            /// </summary>
            public int ToOld(int position)
            {
                // Positions before the change are unchanged.
                if (position < Start)
                {
                    return position;
                }
                if (position >= Start + Inserted)
                {
                    // Positions after the change shift by Deleted - Inserted. For example, with
                    // Start 2, Deleted 1 and Inserted 3, new position 7 maps to old position 5.
                    return position - Inserted + Deleted;
                }
                // Only for Combine: the combined element keeps its old start, so the character
                // node there is reused instead of replaced.
                if (KeepStart && position == Start && Deleted > 0)
                {
                    return Start;
                }
                return -1;
            }
        }

        /// <summary>
        /// The sub-node tree as it was before a layout, to adopt from and to compare with.
        /// </summary>
        private class Snapshot
        {
            /// <summary>
            /// Every list here is a copy, because Relayout clears lines, line.Words and
            /// word.Characters while it still needs the old structure for adoption and for
            /// ReportChanges.
            /// </summary>
            public readonly List<MetaTextLineNode> Lines;
            public readonly Dictionary<MetaTextLineNode, List<MetaTextWordNode>> Words = new Dictionary<MetaTextLineNode, List<MetaTextWordNode>>();
            public readonly Dictionary<MetaTextWordNode, List<MetaTextCharacterNode>> Characters = new Dictionary<MetaTextWordNode, List<MetaTextCharacterNode>>();
            public readonly Dictionary<MetaTextWordNode, MetaTextLineNode> LineOf = new Dictionary<MetaTextWordNode, MetaTextLineNode>();
            public readonly Dictionary<MetaTextCharacterNode, MetaTextWordNode> WordOf = new Dictionary<MetaTextCharacterNode, MetaTextWordNode>();
            public readonly List<MetaTextWordNode> AllWords = new List<MetaTextWordNode>();
            public readonly List<MetaTextCharacterNode> AllCharacters = new List<MetaTextCharacterNode>();
            /// <summary>
            /// Lookups by old TextSourceIndex, used to adopt lines and characters by position. On a
            /// duplicate index, the first node found wins.
            /// </summary>
            public readonly Dictionary<int, MetaTextLineNode> LineAt = new Dictionary<int, MetaTextLineNode>();
            public readonly Dictionary<int, MetaTextCharacterNode> CharacterAt = new Dictionary<int, MetaTextCharacterNode>();

            public Snapshot(IEnumerable<MetaTextLineNode> lines, bool positioned)
            {
                Lines = new List<MetaTextLineNode>(lines);
                foreach (MetaTextLineNode line in Lines)
                {
                    List<MetaTextWordNode> lineWords = new List<MetaTextWordNode>(line.Words);
                    Words[line] = lineWords;
                    // The position tables are filled only for a tree laid out from the current
                    // text; read sub-nodes are matched by order instead.
                    if (positioned && !LineAt.ContainsKey(line.TextSourceIndex))
                    {
                        LineAt.Add(line.TextSourceIndex, line);
                    }
                    foreach (MetaTextWordNode word in lineWords)
                    {
                        List<MetaTextCharacterNode> wordCharacters = new List<MetaTextCharacterNode>(word.Characters);
                        Characters[word] = wordCharacters;
                        LineOf[word] = line;
                        AllWords.Add(word);
                        foreach (MetaTextCharacterNode character in wordCharacters)
                        {
                            WordOf[character] = word;
                            AllCharacters.Add(character);
                            if (positioned && !CharacterAt.ContainsKey(character.TextSourceIndex))
                            {
                                CharacterAt.Add(character.TextSourceIndex, character);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits the text into lines, words and characters and places them. Sub-nodes of the last
        /// layout are reused for the text they still stand for: a character for the text element
        /// that starts where it started (through map), a line for the line that follows the same
        /// line break, a word for the first new word that holds one of its characters. After a
        /// document is read, the read sub-nodes are taken in order instead. With a context, the
        /// differences are reported as edit operations.
        /// </summary>
        private void Relayout(EditMap map, EditContext context)
        {
            // The layout becomes current here, but the matrices must still be recomputed from the
            // new placement.
            layoutDirty = false;
            matricesDirty = true;
            if (textSource == null)
            {
                textSource = new MetaTextSource();
            }
            string text = textSource.Text;
            // A block that was never laid out counts as having had empty text.
            string oldText = layoutText ?? string.Empty;
            // pendingLines holds sub-nodes read from a document. It is consumed by exactly one
            // layout, which matches nodes by ordinal rather than by position.
            bool byOrder = pendingLines != null;
            // The snapshot must be taken before the clears below.
            Snapshot old = new Snapshot(byOrder ? (IEnumerable<MetaTextLineNode>)pendingLines : lines, !byOrder);
            pendingLines = null;
            if (map == null)
            {
                // A null map comes from ResolveSpanPropertyChange, where the text is unchanged, so
                // the diff yields an identity map.
                map = EditMap.Between(oldText, text);
            }

            // Each old node may be reused at most once; Claim returns null for one already taken,
            // and a fresh node is made instead.
            HashSet<MetaTextSubNode> claimed = new HashSet<MetaTextSubNode>();
            lines.Clear();
            words.Clear();
            characters.Clear();

            // Split always yields at least one line, so empty text still has one empty line, and a
            // trailing '\n' adds an empty last line.
            string[] lineTexts = text.Split('\n');
            int lineStart = 0;
            int wordOrdinal = 0;
            int characterOrdinal = 0;
            for (int lineIndex = 0; lineIndex < lineTexts.Length; lineIndex++)
            {
                string lineText = lineTexts[lineIndex];
                // A line is either matched by order or adopted through the line break before it; a
                // reused line keeps its identity but gets fresh words.
                MetaTextLineNode line = Claim(byOrder ? ItemAt(old.Lines, lineIndex) : AdoptLine(old, lineIndex, lineStart, map, oldText), claimed)
                    ?? new MetaTextLineNode();
                line.Words.Clear();
                line.Parent = this;
                line.Owner = this;
                line.TextSourceIndex = lineStart;
                line.TextLength = lineText.Length;

                List<MetaTextCharacterNode> lineCharacters = new List<MetaTextCharacterNode>();
                // Character nodes stand for text elements (a base character with its combining
                // marks), not for single chars; an empty line gives no starts and so no
                // characters.
                int[] starts = StringInfo.ParseCombiningCharacters(lineText);
                for (int k = 0; k < starts.Length; k++)
                {
                    int end = k + 1 < starts.Length ? starts[k + 1] : lineText.Length;
                    int position = lineStart + starts[k];
                    MetaTextCharacterNode candidate;
                    if (byOrder)
                    {
                        candidate = ItemAt(old.AllCharacters, characterOrdinal++);
                    }
                    else
                    {
                        // Inserted text maps to -1, and no character was placed at -1, so it takes
                        // a new character node.
                        old.CharacterAt.TryGetValue(map.ToOld(position), out candidate);
                    }
                    MetaTextCharacterNode character = Claim(candidate, claimed) ?? new MetaTextCharacterNode();
                    character.SetText(lineText.Substring(starts[k], end - starts[k]));
                    character.TextSourceIndex = position;
                    character.Owner = this;
                    // Each character's look comes from the span at its start in the current text.
                    character.Span = textSource.SpanAt(position);
                    lineCharacters.Add(character);
                }

                foreach (List<MetaTextCharacterNode> group in GroupWords(lineCharacters))
                {
                    MetaTextWordNode candidate = null;
                    if (byOrder)
                    {
                        candidate = ItemAt(old.AllWords, wordOrdinal++);
                    }
                    else
                    {
                        foreach (MetaTextCharacterNode character in group)
                        {
                            MetaTextWordNode oldWord;
                            // A word is reused by its first group that holds one of its old
                            // characters. For example, when "abcd" is split into "ab cd", the
                            // first group takes the old word through 'a'. The second group finds
                            // that word already claimed and gets a new one.
                            if (old.WordOf.TryGetValue(character, out oldWord) && !claimed.Contains(oldWord))
                            {
                                candidate = oldWord;
                                break;
                            }
                        }
                    }
                    MetaTextWordNode word = Claim(candidate, claimed) ?? new MetaTextWordNode();
                    word.Characters.Clear();
                    word.Parent = line;
                    word.Owner = this;
                    // Groups are never empty, because GroupWords only creates a group while adding
                    // a character to it.
                    word.TextSourceIndex = group[0].TextSourceIndex;
                    foreach (MetaTextCharacterNode character in group)
                    {
                        character.Parent = word;
                        word.Characters.Add(character);
                        characters.Add(character);
                    }
                    line.Words.Add(word);
                    words.Add(word);
                }

                lines.Add(line);
                // The +1 skips the '\n' that Split removed, so lineStart stays a position in the
                // full text.
                lineStart += lineText.Length + 1;
            }

            // Placement needs the finished tree, with every character's Span already set.
            Place();
            // The laid-out text is stored so that the next Relayout can diff against it and
            // AdoptLine can find old line breaks.
            layoutText = text;

            foreach (MetaTextCharacterNode character in old.AllCharacters)
            {
                if (!claimed.Contains(character))
                {
                    // Sub-nodes that no longer stand for any text are detached from the block.
                    character.Owner = null;
                }
            }
            foreach (MetaTextWordNode word in old.AllWords)
            {
                if (!claimed.Contains(word))
                {
                    word.Owner = null;
                }
            }
            foreach (MetaTextLineNode line in old.Lines)
            {
                if (!claimed.Contains(line))
                {
                    line.Owner = null;
                }
            }

            // A read document is not an edit, so nothing is reported for it.
            if (context != null && !byOrder)
            {
                ReportChanges(context, old, claimed);
            }
        }

        private MetaTextLineNode AdoptLine(Snapshot old, int lineIndex, int lineStart, EditMap map, string oldText)
        {
            if (lineIndex == 0)
            {
                return old.Lines.Count > 0 ? old.Lines[0] : null;
            }
            int breakPosition = map.ToOld(lineStart - 1);
            MetaTextLineNode line;
            if (breakPosition >= 0 && breakPosition < oldText.Length && oldText[breakPosition] == '\n'
                && old.LineAt.TryGetValue(breakPosition + 1, out line))
            {
                return line;
            }
            return null;
        }

        /// <summary>
        /// Words of a line: each starts at its first non-white-space character after white space
        /// (or at the line start) and keeps the white space that follows it.
        /// </summary>
        private static List<List<MetaTextCharacterNode>> GroupWords(List<MetaTextCharacterNode> lineCharacters)
        {
            // Leading white space forms a word of its own. For example, " ab  cd " gives the
            // groups " ", "ab  " and "cd ", and an empty line gives no words.
            List<List<MetaTextCharacterNode>> groups = new List<List<MetaTextCharacterNode>>();
            List<MetaTextCharacterNode> group = null;
            bool previousWhite = false;
            foreach (MetaTextCharacterNode character in lineCharacters)
            {
                bool white = character.IsWhiteSpace;
                if (group == null || (!white && previousWhite))
                {
                    group = new List<MetaTextCharacterNode>();
                    groups.Add(group);
                }
                group.Add(character);
                previousWhite = white;
            }
            return groups;
        }

        /// <summary>
        /// Returns the node and marks it taken, or null when there is none or it was already taken,
        /// so callers fall back to a new node.
        /// </summary>
        private static T Claim<T>(T node, HashSet<MetaTextSubNode> claimed) where T : MetaTextSubNode
        {
            if (node == null || claimed.Contains(node))
            {
                return null;
            }
            claimed.Add(node);
            return node;
        }

        /// <summary>
        /// Out of range gives null, which makes a new node; this covers text with more elements
        /// than the read document had.
        /// </summary>
        private static T ItemAt<T>(List<T> list, int index) where T : class
        {
            return index < list.Count ? list[index] : null;
        }

        /// <summary>
        /// Measures the characters and places characters and lines. Characters advance along the
        /// line from x = 0 (each moved on by its kerning); lines stack down, the first with its top
        /// at y = 0, and are aligned against the widest line (trailing white space not counted).
        /// With an enabled path the characters sit on it instead.
        /// </summary>
        private void Place()
        {
            // Two passes are needed: the first measures every line, because alignment depends on
            // the widest line; the second positions the lines.
            int count = lines.Count;
            double[] widths = new double[count];
            double[][] positions = new double[count][];
            double maxWidth = 0;

            for (int i = 0; i < count; i++)
            {
                MetaTextLineNode line = lines[i];
                double ascent = 0, descent = 0, gap = 0;
                List<MetaTextCharacterNode> lineCharacters = new List<MetaTextCharacterNode>(line.Characters);
                // An empty line has no characters to give it a height, so it takes its metrics
                // from the span at its start, or from default properties when there is none.
                if (lineCharacters.Count == 0)
                {
                    MetaTextSpan span = textSource.SpanAt(line.TextSourceIndex);
                    MetaTextTypeface typeface = (span != null ? span.Properties : new MetaTextSpanProperties()).Typeface;
                    ascent = typeface.Ascent;
                    descent = typeface.Descent;
                    gap = typeface.LineGap;
                }

                positions[i] = new double[lineCharacters.Count];
                double x = 0;
                double visibleWidth = 0;
                for (int k = 0; k < lineCharacters.Count; k++)
                {
                    MetaTextCharacterNode character = lineCharacters[k];
                    MetaTextSpanProperties properties = character.Span.Properties;
                    MetaTextTypeface typeface = properties.Typeface;
                    double em = properties.EmSize;
                    ascent = Math.Max(ascent, typeface.Ascent);
                    descent = Math.Max(descent, typeface.Descent);
                    gap = Math.Max(gap, typeface.LineGap);

                    // Kerning and Tracking are in em units, scaled by each character's own EmSize;
                    // kerning shifts the character itself, while tracking widens its advance.
                    x += character.Kerning * em;
                    double glyphAdvance = typeface.Advance(character.Text);
                    double advance = (verticalOrientation ? em : glyphAdvance) + properties.Tracking * em;
                    character.Advance = advance;
                    character.GlyphTransform = null;
                    // In vertical orientation, each glyph is turned -90 degrees about its middle
                    // so that it fits the em-sized advance.
                    if (verticalOrientation && character.Glyphs.Count > 0)
                    {
                        double middle = (typeface.Descent - typeface.Ascent) / 2;
                        Matrix2D glyph = new Matrix2D();
                        glyph.Translate(advance / 2, middle);
                        glyph.Rotate(-90);
                        glyph.Translate(-glyphAdvance / 2, -middle);
                        character.GlyphTransform = glyph;
                    }
                    positions[i][k] = x;
                    x += advance;
                    if (!character.IsWhiteSpace)
                    {
                        // The visible width ends after the last non-white character, so trailing
                        // spaces never affect alignment.
                        visibleWidth = x;
                    }
                }
                line.Ascent = ascent;
                line.Descent = descent;
                line.LineGap = gap;
                widths[i] = visibleWidth;
                maxWidth = Math.Max(maxWidth, visibleWidth);
            }

            // A path needs at least two points to be followed.
            bool onPath = Path != null && Path.Enabled && Path.Points.Count >= 2;
            double firstBaseline = 0;
            double baseline = 0;
            for (int i = 0; i < count; i++)
            {
                MetaTextLineNode line = lines[i];
                if (i == 0)
                {
                    // The first baseline sits at the first line's ascent, which puts the top of
                    // the block at y = 0.
                    baseline = line.Ascent;
                    firstBaseline = baseline;
                }
                else
                {
                    MetaTextLineNode previous = lines[i - 1];
                    // The step is the previous descent, the larger of the two gaps and this
                    // ascent, scaled. For example, descent 3, gaps 2 and 1, ascent 10 and scaler 1
                    // give 15.
                    baseline += lineSpacingScaler * (previous.Descent + Math.Max(previous.LineGap, line.LineGap) + line.Ascent);
                }

                double align = 0;
                if (lineAlignment == LineAlignmentEnum.Center)
                {
                    align = (maxWidth - widths[i]) / 2;
                }
                else if (lineAlignment == LineAlignmentEnum.Right)
                {
                    align = maxWidth - widths[i];
                }
                Matrix2D lineLayout = new Matrix2D();
                lineLayout.Translate(align, baseline);
                line.LineLayout = lineLayout;

                int k = 0;
                foreach (MetaTextCharacterNode character in line.Characters)
                {
                    // The positions were stored in the order of line.Characters in the first pass,
                    // and this loop reads them back in that same order.
                    double x = positions[i][k++];
                    Matrix2D characterLayout = new Matrix2D();
                    if (onPath)
                    {
                        double degrees;
                        // The path is sampled at the character's middle, measured along the
                        // aligned line, and the returned angle turns it.
                        PointD point = Path.PointAt(align + x + character.Advance / 2, out degrees);
                        // The line's own translation is cancelled first, so the character lands on
                        // the path point. The offset baseline - firstBaseline then keeps later
                        // lines below the first.
                        characterLayout.Translate(-align, -baseline);
                        characterLayout.Translate(point.X, point.Y);
                        characterLayout.Rotate((float)degrees);
                        characterLayout.Translate(-character.Advance / 2, baseline - firstBaseline);
                    }
                    else
                    {
                        characterLayout.Translate(x, 0);
                    }
                    character.LineLayout = characterLayout;
                }
            }
        }
    }
}
