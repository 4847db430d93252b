using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText
{
    /// <summary>
    /// The font of a span at its em size, with its metrics in text units (the units of the em
    /// size). Metrics come from GDI+: ascent and descent are the font's cell ascent and descent,
    /// advances are typographic string widths measured one text element at a time.
    /// </summary>
    public class MetaTextTypeface
    {
        private readonly FontEntry entry;

        internal MetaTextTypeface(string family, FontStyle style, double emSize)
        {
            entry = FontEntry.Get(family, style);
            EmSize = emSize;
        }

        internal double EmSize { get; private set; }

        /// <summary>
        /// Distance from the baseline up to the top of the font's cell.
        /// </summary>
        internal double Ascent
        {
            get { return entry.Ascent * EmSize; }
        }

        /// <summary>
        /// Distance from the baseline down to the bottom of the font's cell.
        /// </summary>
        internal double Descent
        {
            get { return entry.Descent * EmSize; }
        }

        /// <summary>
        /// Extra space the font asks for between the descent of one line and the ascent of the next.
        /// </summary>
        internal double LineGap
        {
            get { return entry.LineGap * EmSize; }
        }

        /// <summary>
        /// Position of an underline relative to the baseline, counted upwards as font tables do, so
        /// it is negative (below the baseline); GDI+ does not report it, it is a tenth of the em.
        /// </summary>
        public double UnderlinePosition
        {
            get { return -0.1 * EmSize; }
        }

        internal double Advance(string element)
        {
            return entry.Advance(element) * EmSize;
        }

        /// <summary>
        /// The outline of element with its baseline at y = 0 and its pen start at x = 0, in text
        /// units. The caller owns the path.
        /// </summary>
        internal GraphicsPath CreateGlyphPath(string element)
        {
            GraphicsPath path = entry.GlyphPath(element);
            float scale = (float)(EmSize / FontEntry.ReferenceSize);
            using (Matrix matrix = new Matrix(scale, 0, 0, scale, 0, 0))
            {
                path.Transform(matrix);
            }
            return path;
        }

        /// <summary>
        /// A font family and style with em-relative metrics, shared by every span that uses them.
        /// All GDI+ work goes through one lock, because text may be laid out on a render thread.
        /// </summary>
        private class FontEntry
        {
            public const float ReferenceSize = 100f;

            private static readonly object Sync = new object();
            private static readonly Dictionary<string, FontEntry> Entries = new Dictionary<string, FontEntry>();
            private static Bitmap measureBitmap;
            private static Graphics measureGraphics;
            private static StringFormat format;

            private readonly FontFamily family;
            private readonly FontStyle style;
            private readonly Font font;
            private readonly float baseline;
            private readonly Dictionary<string, double> advances = new Dictionary<string, double>();
            private readonly Dictionary<string, GraphicsPath> glyphs = new Dictionary<string, GraphicsPath>();

            private FontEntry(FontFamily family, FontStyle style)
            {
                this.family = family;
                this.style = style;
                float em = family.GetEmHeight(style);
                Ascent = family.GetCellAscent(style) / em;
                Descent = family.GetCellDescent(style) / em;
                LineGap = Math.Max(0, family.GetLineSpacing(style) / em - Ascent - Descent);
                font = new Font(family, ReferenceSize, style, GraphicsUnit.Pixel);

                // Where GraphicsPath.AddString puts the baseline below its origin. GDI+ puts it one
                // cell ascent down, but libgdiplus does not always, so it is read off the bottom of
                // an "H", which sits on the baseline.
                baseline = (float)(Ascent * ReferenceSize);
                EnsureMeasureGraphics();
                using (GraphicsPath probe = new GraphicsPath())
                {
                    probe.AddString("H", family, (int)style, ReferenceSize, PointF.Empty, format);
                    RectangleF bounds = probe.GetBounds();
                    if (probe.PointCount > 0 && bounds.Height > 0)
                    {
                        baseline = bounds.Bottom;
                    }
                }
            }

            public double Ascent { get; private set; }

            public double Descent { get; private set; }

            public double LineGap { get; private set; }

            public static FontEntry Get(string familyName, FontStyle style)
            {
                string key = (familyName ?? string.Empty) + "|" + (int)style;
                lock (Sync)
                {
                    FontEntry entry;
                    if (!Entries.TryGetValue(key, out entry))
                    {
                        FontFamily family = ResolveFamily(familyName);
                        FontStyle available = style;
                        if (!family.IsStyleAvailable(available))
                        {
                            available = family.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FirstStyle(family);
                        }
                        entry = new FontEntry(family, available);
                        Entries.Add(key, entry);
                    }
                    return entry;
                }
            }

            public double Advance(string element)
            {
                lock (Sync)
                {
                    double advance;
                    if (!advances.TryGetValue(element, out advance))
                    {
                        EnsureMeasureGraphics();
                        advance = measureGraphics.MeasureString(element, font, PointF.Empty, format).Width / ReferenceSize;
                        advances.Add(element, advance);
                    }
                    return advance;
                }
            }

            public GraphicsPath GlyphPath(string element)
            {
                lock (Sync)
                {
                    GraphicsPath path;
                    if (!glyphs.TryGetValue(element, out path))
                    {
                        EnsureMeasureGraphics();
                        path = new GraphicsPath();
                        path.AddString(element, family, (int)style, ReferenceSize, new PointF(0, -baseline), format);
                        glyphs.Add(element, path);
                    }
                    return (GraphicsPath)path.Clone();
                }
            }

            private static void EnsureMeasureGraphics()
            {
                if (measureGraphics == null)
                {
                    measureBitmap = new Bitmap(1, 1);
                    measureGraphics = Graphics.FromImage(measureBitmap);
                    format = (StringFormat)StringFormat.GenericTypographic.Clone();
                    format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
                }
            }

            private static FontFamily ResolveFamily(string name)
            {
                if (!string.IsNullOrEmpty(name))
                {
                    try
                    {
                        return new FontFamily(name);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                return FontFamily.GenericSansSerif;
            }

            private static FontStyle FirstStyle(FontFamily family)
            {
                foreach (FontStyle candidate in new[] { FontStyle.Bold, FontStyle.Italic, FontStyle.Bold | FontStyle.Italic })
                {
                    if (family.IsStyleAvailable(candidate))
                    {
                        return candidate;
                    }
                }
                return FontStyle.Regular;
            }
        }
    }
}
