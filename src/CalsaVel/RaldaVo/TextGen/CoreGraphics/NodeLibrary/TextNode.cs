/*
 * Draws one line of text in the node's rectangle with a brush taken from its style's fill. Text
 * that does not fit is cut with an ellipsis instead of wrapping. New nodes start with 12px generic
 * sans serif, black fill, near alignment across and centred alignment down. Skin's text, size,
 * bold, align and valign attributes set these members.
 */
using System.Drawing;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// A single run of text drawn in the node's rectangle with its style's fill colour.
    /// </summary>
    public class TextNode : CanvasNode
    {
        private string text = string.Empty;

        public TextNode()
        {
            Font = new Font(FontFamily.GenericSansSerif, 12, GraphicsUnit.Pixel);
            Style = new ShapeNodeStyle(Color.Black, Color.Transparent);
            HorizontalAlignment = StringAlignment.Near;
            VerticalAlignment = StringAlignment.Center;
        }

        public string Text
        {
            get { return text; }
            set
            {
                // Null becomes an empty string, so OnDraw's length check never gets a null.
                text = value ?? string.Empty;
                Invalidate();
            }
        }

        public Font Font { get; set; }

        /// <summary>
        /// Sets the font from "Family, 10px" (or "Family, 10" in points).
        /// </summary>
        public string FontDescriptor
        {
            set
            {
                string[] parts = value.Split(',');
                string size = parts[1].Trim();
                // "Arial, 10px" gives 10 pixels, and "Arial, 10" gives 10 points. The current font
                // style is kept.
                GraphicsUnit unit = size.EndsWith("px") ? GraphicsUnit.Pixel : GraphicsUnit.Point;
                Font = new Font(parts[0].Trim(), float.Parse(size.Replace("px", string.Empty), System.Globalization.CultureInfo.InvariantCulture), Font.Style, unit);
                Invalidate();
            }
        }

        public StringAlignment HorizontalAlignment { get; set; }

        public StringAlignment VerticalAlignment { get; set; }

        public StringFormat GetFormat()
        {
            // Returns a new StringFormat each time, so the caller must dispose it, as OnDraw does.
            StringFormat format = new StringFormat(StringFormatFlags.NoWrap);
            format.Alignment = HorizontalAlignment;
            format.LineAlignment = VerticalAlignment;
            format.Trimming = StringTrimming.EllipsisCharacter;
            return format;
        }

        public override void OnDraw(GraphicsState gs)
        {
            // Empty text returns before any brush or format is created.
            if (text.Length == 0)
            {
                return;
            }
            using (Brush brush = Style.CreateFillBrush(this))
            using (StringFormat format = GetFormat())
            {
                gs.Graphics.DrawString(text, Font, brush, RectangleF, format);
            }
        }
    }
}
