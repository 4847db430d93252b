/*
 * A palette editor that lays a fixed set of characters out as a grid of text cells inside its
 * skin's "client" node. A click on a cell writes a CharacterEntry for that character to the bound
 * property of the active data context and then raises a change. SetSpanProperties swaps the font
 * family of every cell in place. It also records the family, so later entries carry the family the
 * user actually saw.
 */
using System;
using System.Drawing;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    /// <summary>
    /// A grid of punctuation and symbol characters shown in the font of the text being edited. A
    /// click writes the chosen character, as a new CharacterEntry, to the bound property.
    /// </summary>
    public class CharacterPalette : Editor
    {
        /// <summary>
        /// A character picked from the palette, with the font family it was shown in.
        /// </summary>
        public class CharacterEntry
        {
            /// <summary>
            /// Unicode category name of the character, filled in by the click handler.
            /// </summary>
            private readonly string description;
            /// <summary>
            /// Family the character was displayed in when it was picked.
            /// </summary>
            private readonly string fontFamily;
            private readonly char character;

            public CharacterEntry(string description, string fontFamily, char character)
            {
                this.description = description;
                this.fontFamily = fontFamily;
                this.character = character;
            }

            public char Character
            {
                get { return character; }
            }

            public override string ToString()
            {
                // Joins character, description and family with single spaces. For example, '!'
                // picked in a family F gives "! OtherPunctuation F".
                return character + " " + description + " " + fontFamily;
            }
        }

        /// <summary>
        /// Skin used when the caller passes a null or empty skin.
        /// </summary>
        private const string defaultUri = "#characterpalette.xml";
        /// <summary>
        /// Each character becomes one cell, in string order. The cell index drives both its grid
        /// position and its "char_" id.
        /// </summary>
        private const string characters = "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~¡¢£¥§©«®°±¶·»¿×÷–—‘’‚“”„†‡•…‰′″‹›€™←↑→↓↔∞≈≠≤≥■□▲▼◆○●★☆♠♣♥♦♪✓";
        /// <summary>
        /// Cell i sits at column i % 12 and row i / 12. With 1.8 em cells, i = 13 lands at left 1.8
        /// em, top 1.8 em.
        /// </summary>
        private const int columns = 12;

        /// <summary>
        /// Starts as the generic sans-serif name and changes only through SetSpanProperties.
        /// </summary>
        private string fontFamily = FontFamily.GenericSansSerif.Name;

        public CharacterPalette(StyleSheet stylesheet, string skin)
            : base(stylesheet, string.IsNullOrEmpty(skin) ? defaultUri : skin)
        {
            // The cells go under the skin's "client" node. SetSpanProperties looks that node up
            // again to reach them.
            CanvasNode client = (CanvasNode)Skin.FindChildById("client");
            for (int i = 0; i < characters.Length; i++)
            {
                TextNode cell = new TextNode();
                // The "char_" prefix is how the click handler tells character cells from other
                // skin nodes.
                cell.Id = "char_" + i;
                cell.Text = characters[i].ToString();
                cell.HorizontalAlignment = StringAlignment.Center;
                cell.Box.ContentRectangle = new LayoutRectangle();
                cell.Box.ContentRectangle.Left = new LayoutValue(1.8 * (i % columns), LayoutValue.UnitType.Em);
                cell.Box.ContentRectangle.Top = new LayoutValue(1.8 * (i / columns), LayoutValue.UnitType.Em);
                cell.Box.ContentRectangle.Width = new LayoutValue(1.8, LayoutValue.UnitType.Em);
                cell.Box.ContentRectangle.Height = new LayoutValue(1.8, LayoutValue.UnitType.Em);
                client.Add(cell);
            }
            // The minimum width fits all 12 columns (21.6 em). The row count is a ceiling
            // division, so a partial last row still gets space; 25 characters would give (25 + 11)
            // / 12 = 3 rows, or 5.4 em.
            Box.Min = new LayoutSize(1.8 * columns, 1.8 * ((characters.Length + columns - 1) / columns), LayoutValue.UnitType.Em);
            Click += new ClickHandler(CharacterPalette_Click);
        }

        /// <summary>
        /// Shows the characters in the font family of the given span properties.
        /// </summary>
        public void SetSpanProperties(MetaTextSpanProperties properties)
        {
            fontFamily = properties.FontFamily;
            CanvasNode client = (CanvasNode)Skin.FindChildById("client");
            // Every child of the client node is cast to TextNode, so anything else placed there
            // would throw here.
            foreach (Node node in client.Children)
            {
                TextNode cell = (TextNode)node;
                // Only the family changes; each cell keeps its own size and style, taken in
                // pixels.
                cell.Font = new Font(fontFamily, cell.Font.Size, cell.Font.Style, GraphicsUnit.Pixel);
            }
            // The new fonts show only after this repaint request.
            Invalidate();
        }

        private void CharacterPalette_Click(Node hit, bool right)
        {
            object context = ActiveDataContext;
            // Right clicks, misses, non-cell nodes, a missing data context and read protection all
            // leave the property untouched and raise no change.
            if (right || hit == null || !hit.Id.StartsWith("char_") || context == null || ReadProtect)
            {
                return;
            }
            // A cell's text holds exactly its one character, so the first char is the one picked.
            char c = ((TextNode)hit).Text[0];
            // A new entry is written on each click, so listeners always receive a fresh object.
            DataBinding.SetProperty(context, Binding, new CharacterEntry(char.GetUnicodeCategory(c).ToString(), fontFamily, c));
            NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.ValueChanged));
        }
    }
}
