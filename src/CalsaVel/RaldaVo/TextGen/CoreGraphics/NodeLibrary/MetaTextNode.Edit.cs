using System;
using System.Collections.Generic;
using System.Text;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    public partial class MetaTextNode
    {
        /// <summary>
        /// Tracks the edits of a session so that what is bound to sub-nodes (timeline rows bound
        /// to "Lines.[l].Words.[w].Characters.[c]...") can follow them. Every Insert, Delete and
        /// ResolveSpanPropertyChange given a context reports, in this order:
        /// 1. a Delete for every sub-node that leaves its place, deepest and last first, with the
        ///    indices it has at that moment (so each index is valid after the deletes reported
        ///    before it): characters of a word before the word, words of a line before the line;
        /// 2. an Insert for every sub-node that takes a new place, in text order, parents before
        ///    children, with its final indices;
        /// 3. an EditEnd.
        /// A sub-node that moves (for example the characters of a word split in two, or the words of
        /// a line joined to the line above) is reported deleted from its old place and inserted at
        /// its new one, with the same SubNode and so the same EditKey: a listener parks what is
        /// bound to it on Delete and brings it back on Insert. Sub-nodes whose place only shifts
        /// because siblings before them came or went are not reported; a listener shifts the
        /// indices of the following siblings by one on every Insert and Delete.
        /// </summary>
        public class EditContext
        {
            public delegate void EditNotifyHandler(MetaTextNode node, EditOperation editOp);

            public event EditNotifyHandler Edited;

            private readonly MetaTextNode node;

            /// <summary>
            /// A context for edits of node.
            /// </summary>
            public EditContext(MetaTextNode node)
            {
                this.node = node;
            }

            internal void Raise(MetaTextNode source, EditOperation operation)
            {
                if (Edited != null)
                {
                    Edited(source ?? node, operation);
                }
            }

            /// <summary>
            /// One step of an edit. LineIndex, WordIndex and CharacterIndex locate SubNode (the
            /// indices below its level are -1); the To indices are the destination of a Move and
            /// -1 otherwise. An EditEnd has no SubNode.
            /// </summary>
            public class EditOperation
            {
                public enum EditType
                {
                    EditEnd,
                    Insert,
                    Delete,
                    Move,
                }

                internal EditOperation(EditType type, MetaTextSubNode subNode, int lineIndex, int wordIndex, int characterIndex)
                {
                    Type = type;
                    SubNode = subNode;
                    LineIndex = lineIndex;
                    WordIndex = wordIndex;
                    CharacterIndex = characterIndex;
                    LineIndexTo = -1;
                    WordIndexTo = -1;
                    CharacterIndexTo = -1;
                }

                public EditType Type { get; private set; }

                public MetaTextSubNode SubNode { get; private set; }

                public int LineIndex { get; private set; }

                public int WordIndex { get; private set; }

                public int CharacterIndex { get; private set; }

                public int LineIndexTo { get; private set; }

                public int WordIndexTo { get; private set; }

                public int CharacterIndexTo { get; private set; }
            }
        }

        /// <summary>
        /// Inserts text at position (bounded to the text); with convert it first goes through
        /// ConvertToCompatibleText. The text takes the look of the character before position, or
        /// the active span properties when they were set and differ from it.
        /// </summary>
        public void Insert(int position, string text, EditContext context, bool convert)
        {
            if (convert)
            {
                text = ConvertToCompatibleText(text);
            }
            EnsureLayout();
            if (!string.IsNullOrEmpty(text))
            {
                position = Math.Max(0, Math.Min(position, textSource.TextLength));
                textSource.Insert(position, text);
                Relayout(new EditMap { Start = position, Deleted = 0, Inserted = text.Length }, context);
            }
            EndEdit(context);
        }

        /// <summary>
        /// Deletes length characters from start (a negative length deletes before start).
        /// </summary>
        public void Delete(int start, int length, EditContext context)
        {
            EnsureLayout();
            if (length < 0)
            {
                start += length;
                length = -length;
            }
            int textLength = textSource.TextLength;
            int end = Math.Max(0, Math.Min(textLength, start + length));
            start = Math.Max(0, Math.Min(textLength, start));
            if (end > start)
            {
                textSource.Delete(start, end - start);
                Relayout(new EditMap { Start = start, Deleted = end - start, Inserted = 0 }, context);
            }
            EndEdit(context);
        }

        /// <summary>
        /// Applies a change of TextSource.ActiveSpanProperties to the text. property is the path
        /// below ActiveSpanProperties (its first part names the property). Kerning goes to the
        /// selected characters, or to the character at the cursor; any other property goes to the
        /// selected text, or to the whole look of an empty text. Without a selection the change
        /// otherwise only affects what is typed next.
        /// </summary>
        public void ResolveSpanPropertyChange(int cursor, int selection, string property, EditContext context)
        {
            EnsureLayout();
            MetaTextSpanProperties active = textSource.ActiveSpanProperties;
            int start = Math.Min(cursor, cursor + selection);
            int end = Math.Max(cursor, cursor + selection);
            string name = (property ?? string.Empty).Split('.')[0];
            if (name == "Kerning")
            {
                if (end == start)
                {
                    MetaTextCharacterNode character = GetCharacterNode(cursor);
                    if (character != null)
                    {
                        character.Kerning = active.Kerning;
                    }
                }
                else
                {
                    foreach (MetaTextCharacterNode character in characters)
                    {
                        if (character.TextSourceIndex >= start && character.TextSourceIndex < end)
                        {
                            character.Kerning = active.Kerning;
                        }
                    }
                }
            }
            else if (end > start)
            {
                textSource.ApplyProperty(start, end - start, property, active);
            }
            else if (textSource.TextLength == 0)
            {
                foreach (MetaTextSpan span in textSource.Spans)
                {
                    span.Properties.CopyProperty(property, active);
                }
            }
            Relayout(null, context);
            EndEdit(context);
        }

        /// <summary>
        /// Combines a combining mark with the text element before position: into one precomposed
        /// character where Unicode has one (the text length then stays), else by appending the
        /// mark. Returns false when there is no element before position on its line.
        /// </summary>
        public bool Combine(int position, char combiningMark)
        {
            EnsureLayout();
            string text = textSource.Text;
            if (position <= 0 || position > text.Length)
            {
                return false;
            }
            int previous = MetaTextSpan.PreviousTextElementIndex(text, position);
            if (text[previous] == '\n')
            {
                return false;
            }
            string element = text.Substring(previous, position - previous);
            string combined = (element + combiningMark).Normalize(NormalizationForm.FormC);
            textSource.Replace(previous, element.Length, combined);
            Relayout(new EditMap { Start = previous, Deleted = element.Length, Inserted = combined.Length, KeepStart = true }, null);
            return true;
        }

        /// <summary>
        /// Text as the block keeps it: line breaks of any kind become '\n', tabs a space, and other
        /// control characters are dropped.
        /// </summary>
        public string ConvertToCompatibleText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            text = text.Replace("\r\n", "\n").Replace('\r', '\n');
            StringBuilder builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c == '\n')
                {
                    builder.Append(c);
                }
                else if (c == '\t')
                {
                    builder.Append(' ');
                }
                else if (!char.IsControl(c))
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// The binding path of a sub-node below the block, e.g. "Lines.[1].Words.[0].Characters.[2]"
        /// for a character (only the indices of its level and above are used). With container the
        /// path stops at the list that holds the sub-node ("Lines.[1].Words.[0].Characters").
        /// nodeIndex receives the sub-node's index in that list; a null sub-node gives an empty
        /// path and -1.
        /// </summary>
        public string MetaTextSubNodeBinding(MetaTextSubNode subNode, int lineIndex, int wordIndex, int characterIndex, bool container, out int nodeIndex)
        {
            string path;
            string lineItem = nameof(Lines) + "." + DataBinding.IndexPropertyString(null, lineIndex);
            if (subNode is MetaTextLineNode)
            {
                path = nameof(Lines);
                nodeIndex = lineIndex;
            }
            else if (subNode is MetaTextWordNode)
            {
                path = lineItem + "." + nameof(MetaTextLineNode.Words);
                nodeIndex = wordIndex;
            }
            else if (subNode is MetaTextCharacterNode)
            {
                path = lineItem + "." + nameof(MetaTextLineNode.Words) + "." + DataBinding.IndexPropertyString(null, wordIndex)
                    + "." + nameof(MetaTextWordNode.Characters);
                nodeIndex = characterIndex;
            }
            else
            {
                nodeIndex = -1;
                return string.Empty;
            }
            if (!container)
            {
                path += "." + DataBinding.IndexPropertyString(null, nodeIndex);
            }
            return path;
        }

        /// <summary>
        /// Lays the block out again from its text, keeping every sub-node, and recomputes the
        /// matrices (for the end of an edit session).
        /// </summary>
        public void UpdateInternalStats()
        {
            UpdateSubNodeMatrices();
        }

        private void EndEdit(EditContext context)
        {
            if (context != null)
            {
                context.Raise(this, new EditContext.EditOperation(EditContext.EditOperation.EditType.EditEnd, null, -1, -1, -1));
            }
        }

        /// <summary>
        /// Reports the difference between the snapshot and the new layout (see EditContext).
        /// claimed holds the old sub-nodes that the new layout kept.
        /// </summary>
        private void ReportChanges(EditContext context, Snapshot old, HashSet<MetaTextSubNode> claimed)
        {
            Func<MetaTextLineNode, bool> lineKept = line => claimed.Contains(line);
            Func<MetaTextWordNode, bool> wordKept = word =>
            {
                MetaTextLineNode oldLine;
                return claimed.Contains(word) && old.LineOf.TryGetValue(word, out oldLine) && oldLine == word.Parent && lineKept(oldLine);
            };
            Func<MetaTextCharacterNode, bool> characterKept = character =>
            {
                MetaTextWordNode oldWord;
                return claimed.Contains(character) && old.WordOf.TryGetValue(character, out oldWord) && oldWord == character.Parent && wordKept(oldWord);
            };

            for (int l = old.Lines.Count - 1; l >= 0; l--)
            {
                MetaTextLineNode line = old.Lines[l];
                List<MetaTextWordNode> lineWords = old.Words[line];
                for (int w = lineWords.Count - 1; w >= 0; w--)
                {
                    MetaTextWordNode word = lineWords[w];
                    List<MetaTextCharacterNode> wordCharacters = old.Characters[word];
                    for (int c = wordCharacters.Count - 1; c >= 0; c--)
                    {
                        if (!characterKept(wordCharacters[c]))
                        {
                            Report(context, EditContext.EditOperation.EditType.Delete, wordCharacters[c], l, w, c);
                        }
                    }
                    if (!wordKept(word))
                    {
                        Report(context, EditContext.EditOperation.EditType.Delete, word, l, w, -1);
                    }
                }
                if (!lineKept(line))
                {
                    Report(context, EditContext.EditOperation.EditType.Delete, line, l, -1, -1);
                }
            }

            for (int l = 0; l < lines.Count; l++)
            {
                MetaTextLineNode line = lines[l];
                if (!lineKept(line))
                {
                    Report(context, EditContext.EditOperation.EditType.Insert, line, l, -1, -1);
                }
                for (int w = 0; w < line.Words.Count; w++)
                {
                    MetaTextWordNode word = line.Words[w];
                    if (!wordKept(word))
                    {
                        Report(context, EditContext.EditOperation.EditType.Insert, word, l, w, -1);
                    }
                    for (int c = 0; c < word.Characters.Count; c++)
                    {
                        if (!characterKept(word.Characters[c]))
                        {
                            Report(context, EditContext.EditOperation.EditType.Insert, word.Characters[c], l, w, c);
                        }
                    }
                }
            }
        }

        private void Report(EditContext context, EditContext.EditOperation.EditType type, MetaTextSubNode subNode, int line, int word, int character)
        {
            context.Raise(this, new EditContext.EditOperation(type, subNode, line, word, character));
        }
    }
}
