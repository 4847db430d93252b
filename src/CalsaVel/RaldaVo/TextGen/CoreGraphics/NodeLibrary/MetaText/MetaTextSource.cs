using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText
{
    /// <summary>
    /// The text of a block as spans. Positions count UTF-16 characters over all spans; line
    /// breaks are '\n'. The source always holds at least one span, which keeps the look of an
    /// empty text.
    /// </summary>
    [Serializable]
    public class MetaTextSource
    {
        private List<MetaTextSpan> spans = new List<MetaTextSpan>();
        private MetaTextSpanProperties activeSpanProperties;
        private bool activeSpanPropertiesAssigned;

        public MetaTextSource()
        {
        }

        public MetaTextSource(MetaTextSpan span)
        {
            spans.Add(span);
        }

        public List<MetaTextSpan> Spans
        {
            get { return spans; }
            set { spans = value ?? new List<MetaTextSpan>(); }
        }

        [XmlIgnore]
        public int TextLength
        {
            get
            {
                int length = 0;
                foreach (MetaTextSpan span in spans)
                {
                    length += span.Text.Length;
                }
                return length;
            }
        }

        /// <summary>
        /// The look for what is typed next. The editor sets it to a copy of the span at the cursor;
        /// once set, text inserted where the span differs from it gets a span of its own. Until it
        /// is set it reads as a copy of the first span's properties.
        /// </summary>
        [XmlIgnore]
        public MetaTextSpanProperties ActiveSpanProperties
        {
            get
            {
                if (activeSpanProperties == null)
                {
                    activeSpanProperties = FirstProperties().Clone();
                }
                return activeSpanProperties;
            }
            set
            {
                activeSpanProperties = value;
                activeSpanPropertiesAssigned = value != null;
            }
        }

        public string SubString(int start, int length)
        {
            string text = Text;
            start = Math.Max(0, Math.Min(start, text.Length));
            length = Math.Max(0, Math.Min(length, text.Length - start));
            return text.Substring(start, length);
        }

        /// <summary>
        /// The index of the span whose look an edit at cursor takes: with a selection the span of
        /// its first character, otherwise the span of the character before the cursor (the first
        /// span at position 0). index receives the edit position relative to that span's start.
        /// Returns -1 when there are no spans.
        /// </summary>
        public int GetEditSpanIndex(int cursor, int selection, out int index)
        {
            index = 0;
            if (spans.Count == 0)
            {
                return -1;
            }
            int position = selection != 0 ? Math.Min(cursor, cursor + selection) : cursor;
            int probe = selection != 0 ? position : position - 1;
            int spanStart;
            int spanIndex = probe < 0 ? FirstNonEmpty(out spanStart) : SpanIndexAt(probe, out spanStart);
            index = position - spanStart;
            return spanIndex;
        }

        [XmlIgnore]
        internal string Text
        {
            get
            {
                StringBuilder builder = new StringBuilder();
                foreach (MetaTextSpan span in spans)
                {
                    builder.Append(span.Text);
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// The span holding the character at position (the last span for positions past the end).
        /// </summary>
        internal MetaTextSpan SpanAt(int position)
        {
            int index = SpanIndexAt(position, out _);
            return index >= 0 ? spans[index] : null;
        }

        internal void Insert(int position, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            EnsureSpan();
            position = Math.Max(0, Math.Min(position, TextLength));
            int offset;
            int spanIndex = GetEditSpanIndex(position, 0, out offset);
            MetaTextSpan span = spans[spanIndex];
            if (activeSpanPropertiesAssigned && !activeSpanProperties.HasSameStyle(span.Properties))
            {
                MetaTextSpanProperties properties = activeSpanProperties.Clone();
                properties.Kerning = 0;
                MetaTextSpan inserted = new MetaTextSpan(text, properties);
                if (offset <= 0)
                {
                    spans.Insert(spanIndex, inserted);
                }
                else if (offset >= span.Text.Length)
                {
                    spans.Insert(spanIndex + 1, inserted);
                }
                else
                {
                    MetaTextSpan tail = new MetaTextSpan(span.Text.Substring(offset), span.Properties.Clone());
                    span.Text = span.Text.Substring(0, offset);
                    spans.Insert(spanIndex + 1, inserted);
                    spans.Insert(spanIndex + 2, tail);
                }
            }
            else
            {
                span.Text = span.Text.Insert(offset, text);
            }
            Normalize();
        }

        internal void Delete(int start, int length)
        {
            int end = Math.Min(TextLength, start + length);
            start = Math.Max(0, start);
            int spanStart = 0;
            foreach (MetaTextSpan span in spans)
            {
                // Positions stay those of the text before the delete.
                int spanEnd = spanStart + span.Text.Length;
                int from = Math.Max(start, spanStart);
                int to = Math.Min(end, spanEnd);
                if (to > from)
                {
                    span.Text = span.Text.Remove(from - spanStart, to - from);
                }
                spanStart = spanEnd;
            }
            Normalize();
        }

        /// <summary>
        /// Replaces length characters from start with text, in the span that holds start when the
        /// range lies in it (so the text keeps that span's look).
        /// </summary>
        internal void Replace(int start, int length, string text)
        {
            int spanStart;
            int index = SpanIndexAt(start, out spanStart);
            if (index >= 0 && start - spanStart + length <= spans[index].Text.Length)
            {
                MetaTextSpan span = spans[index];
                span.Text = span.Text.Remove(start - spanStart, length).Insert(start - spanStart, text);
                Normalize();
                return;
            }
            Delete(start, length);
            Insert(start, text);
        }

        /// <summary>
        /// Sets the property named by path (see MetaTextSpanProperties.CopyProperty) on the text
        /// from start to start + length, taking its value from source; spans are split at the ends
        /// of the range as needed.
        /// </summary>
        internal void ApplyProperty(int start, int length, string path, MetaTextSpanProperties source)
        {
            int end = Math.Min(TextLength, start + length);
            start = Math.Max(0, start);
            if (end <= start)
            {
                return;
            }
            Split(start);
            Split(end);
            int spanStart = 0;
            foreach (MetaTextSpan span in spans)
            {
                int spanEnd = spanStart + span.Text.Length;
                if (spanStart >= start && spanEnd <= end && span.Text.Length > 0)
                {
                    span.Properties.CopyProperty(path, source);
                }
                spanStart = spanEnd;
            }
            Normalize();
        }

        private void Split(int position)
        {
            int spanStart = 0;
            for (int i = 0; i < spans.Count; i++)
            {
                MetaTextSpan span = spans[i];
                int spanEnd = spanStart + span.Text.Length;
                if (position > spanStart && position < spanEnd)
                {
                    MetaTextSpan tail = new MetaTextSpan(span.Text.Substring(position - spanStart), span.Properties.Clone());
                    span.Text = span.Text.Substring(0, position - spanStart);
                    spans.Insert(i + 1, tail);
                    return;
                }
                spanStart = spanEnd;
            }
        }

        /// <summary>
        /// Drops empty spans (keeping one when all are empty) and joins neighbours that look alike.
        /// </summary>
        private void Normalize()
        {
            EnsureSpan();
            MetaTextSpan keep = spans[0];
            spans.RemoveAll(s => s.Text.Length == 0);
            if (spans.Count == 0)
            {
                spans.Add(keep);
                return;
            }
            for (int i = spans.Count - 1; i > 0; i--)
            {
                if (spans[i - 1].Properties.HasSameStyle(spans[i].Properties))
                {
                    spans[i - 1].Text += spans[i].Text;
                    spans.RemoveAt(i);
                }
            }
        }

        private void EnsureSpan()
        {
            if (spans.Count == 0)
            {
                spans.Add(new MetaTextSpan(string.Empty, activeSpanProperties != null ? activeSpanProperties.Clone() : new MetaTextSpanProperties()));
            }
            foreach (MetaTextSpan span in spans)
            {
                if (span.Text == null)
                {
                    span.Text = string.Empty;
                }
                if (span.Properties == null)
                {
                    span.Properties = new MetaTextSpanProperties();
                }
            }
        }

        private MetaTextSpanProperties FirstProperties()
        {
            EnsureSpan();
            return spans[0].Properties;
        }

        private int SpanIndexAt(int position, out int spanStart)
        {
            spanStart = 0;
            int lastNonEmpty = -1;
            int lastStart = 0;
            for (int i = 0; i < spans.Count; i++)
            {
                int length = spans[i].Text.Length;
                if (length > 0)
                {
                    if (position < spanStart + length)
                    {
                        return i;
                    }
                    lastNonEmpty = i;
                    lastStart = spanStart;
                }
                spanStart += length;
            }
            if (lastNonEmpty >= 0)
            {
                spanStart = lastStart;
                return lastNonEmpty;
            }
            spanStart = 0;
            return spans.Count > 0 ? 0 : -1;
        }

        private int FirstNonEmpty(out int spanStart)
        {
            spanStart = 0;
            for (int i = 0; i < spans.Count; i++)
            {
                if (spans[i].Text.Length > 0)
                {
                    return i;
                }
            }
            return spans.Count > 0 ? 0 : -1;
        }
    }
}
