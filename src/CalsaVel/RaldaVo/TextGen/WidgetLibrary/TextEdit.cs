/*
 * TextEdit is a widget that shows text held in its skin's "text" node and edits it through a popup
 * EditForm placed over that node. A left click, or Enter or Space, calls EditText, which stores
 * the result callback in the form's InstanceData. When the popup is dismissed, the static handler
 * passes the text back to TextEdit_EditResult, which updates Text and raises TextChanged. While
 * ReadProtect is set, a Selectable edit raises Selected instead of editing, and a non-selectable
 * one ignores input. The "hover", "editable" and "readprotect" activation tags mirror this state
 * for the skin.
 */
using System;
using System.Text;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Render;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    public class TextEdit : Widget
    {
        /// <summary>
        /// The handlers are attached first, and LoadSkin must run before any FindChildById call,
        /// because the "text" node comes from the skin.
        /// </summary>
        public TextEdit()
        {
            Subhittest += new SubHittestHandler(TextEdit_Subhittest);
            MouseEnter += new MouseEnterHandler(TextEdit_MouseEnter);
            MouseLeave += new MouseLeaveHandler(TextEdit_MouseLeave);
            FocusChanged += new FocusHandler(TextEdit_FocusChanged);
            KeyDown += new KeyHandler(TextEdit_KeyDown);
            Click += new ClickHandler(TextEdit_Click);
            ReadProtectionChanged += new ReadProtectionChangeHandler(TextEdit_ReadProtectionChanged);

            LoadSkin(this, "textedit.xml", "texteditskin");
            TextNode text = (TextNode)Skin.FindChildById("text");
            // Keeps the text fill colour that the skin defines.
            color = text.Style.Fill.Color;

            TabStop = true;
            // The "editable" tag is on whenever Selectable is false, and it is recomputed on every
            // change of Selectable or read protection.
            ToggleActivationTags("editable", !Selectable);
        }

        //------------------------------------------------------------------------
        // Selectable

        bool selectable;

        public bool Selectable
        {
            get { return selectable; }
            set
            {
                selectable = value;
                ToggleActivationTags("editable", !Selectable);
            }
        }


        //------------------------------------------------------------------------
        // Text

        public string Text
        {
            get
            {
                // Every accessor looks up "text" again instead of caching it, and every setter
                // invalidates the node so it is redrawn.
                TextNode text = (TextNode)Skin.FindChildById("text");
                return text.Text;
            }
            set
            {
                TextNode text = (TextNode)Skin.FindChildById("text");
                text.Text = value;
                text.Invalidate();
            }
        }

        public StringAlignment HorizontalAlignment
        {
            get
            {
                TextNode text = (TextNode)Skin.FindChildById("text");
                return text.HorizontalAlignment;
            }
            set
            {
                TextNode text = (TextNode)Skin.FindChildById("text");
                text.HorizontalAlignment = value;
                text.Invalidate();
            }
        }

        public StringAlignment VerticalAlignment
        {
            get
            {
                TextNode text = (TextNode)Skin.FindChildById("text");
                return text.VerticalAlignment;
            }
            set
            {
                TextNode text = (TextNode)Skin.FindChildById("text");
                text.VerticalAlignment = value;
                text.Invalidate();
            }
        }

        //------------------------------------------------------------------------
        // Events

        /// <summary>
        /// Triggered when the text edit has floated above.
        /// </summary>
        public delegate void HoverHandler(TextEdit tedit);
        public event HoverHandler Hover;

        /// <summary>
        /// Triggered when the text edit is selected.
        /// </summary>
        public delegate void SelectHandler(TextEdit tedit);
        public event SelectHandler Selected;

        /// <summary>
        /// Triggered when the text changes.
        /// </summary>
        public delegate void ChangeHandler(TextEdit tedit);
        public event ChangeHandler TextChanged;

        //------------------------------------------------------------------------
        // Color

        public XmlColor BackgroundColor
        {
            get
            {
                RectangleNode background = (RectangleNode)Skin.FindChildById("background");
                return XmlColor.FromColor(background.Style.Fill.Color);
            }
            set
            {
                // Same lookup-and-invalidate pattern as the text properties, but on the skin's
                // "background" rectangle.
                RectangleNode background = (RectangleNode)Skin.FindChildById("background");
                background.Style.Fill = value;
                background.Invalidate();
            }
        }

        private System.Drawing.Color color = System.Drawing.Color.FromArgb(255, 0, 0, 0);
        public XmlColor Color
        {
            get
            {
                TextNode text = (TextNode)Skin.FindChildById("text");
                return XmlColor.FromColor(text.Style.Fill.Color);
            }
            set
            {
                TextNode text = (TextNode)Skin.FindChildById("text");
                text.Style.Fill = value;
                text.Invalidate();
            }
        }


        //------------------------------------------------------------------------
        // MouseEnter

        void TextEdit_MouseEnter(Node hit)
        {
            // The "hover" tag is set before Hover is raised, and TextEdit_MouseLeave clears it
            // again.
            ToggleActivationTags("hover", true);
            if (Hover != null)
            {
                Hover(this);
            }
        }


        //------------------------------------------------------------------------
        // MouseLeave

        void TextEdit_MouseLeave()
        {
            ToggleActivationTags("hover", false);
        }


        //------------------------------------------------------------------------
        // Click

        void TextEdit_Click(Node hit, bool right)
        {
            // Any exception raised while handling the click or opening the popup is swallowed
            // here.
            try
            {
                if (!right)
                {
                    // Read-protected and selectable: the click only reports selection and opens no
                    // editor.
                    if (ReadProtect && Selectable)
                    {
                        if (Selected != null)
                        {
                            Selected(this);
                        }
                    }
                    else
                    {
                        TextNode text = (TextNode)Skin.FindChildById("text");
                        Node parent = text;
                        RectangleF rectf = text.RectangleF;
                        // The popup is seeded with the current Text and the text node's font and
                        // alignment, and it covers the node's rectangle.
                        EditText(WidgetHost, this, parent, rectf, Text, text.Font, text.HorizontalAlignment, TextEdit_EditResult);

                        // Discard clicks on item that triggered popup.
                        Popup.MouseEvent(new Point(0, 0), true);
                        Popup.MouseEvent(new Point(0, 0), false);
                    }
                }
            }
            catch (Exception)
            {

            }
        }


        //------------------------------------------------------------------------

        public delegate void EditTextResult(string text, bool cancelled);

        /// <summary>
        /// Only a confirmed, non-empty and different text is applied, so "abc" replaced by "abd"
        /// raises TextChanged, while an empty or cancelled edit changes nothing.
        /// </summary>
        void TextEdit_EditResult(string text, bool cancelled)
        {
            if (!cancelled && !string.IsNullOrEmpty(text) && text != Text)
            {
                Text = text;
                if (TextChanged != null)
                {
                    TextChanged(this);
                }
            }
        }

        /// <summary>
        /// Static so that Popup can call it without an instance; the EditTextResult stored in
        /// InstanceData leads back to the editing widget.
        /// </summary>
        private static void EditText_DismissHandler(object sender, Form popupForm, bool external)
        {
            EditForm editor = (EditForm)popupForm;
            EditTextResult result = (EditTextResult)editor.InstanceData;
            if (result != null)
            {
                result(editor.Text, editor.Cancelled);
            }
        }

        /// <summary>
        /// Edit text, with text of rectfTextBox.
        /// </summary>
        public static void EditText(WidgetHost host, Widget parentWidget, CalsaVel.RaldaVo.TextGen.CoreGraphics.Node parent, RectangleF rectfTextBox, string text, Font font, StringAlignment horizontalAlignment, EditTextResult resultHandler)
        {
            // A null font leaves the EditForm's default font in place.
            EditForm editor = new EditForm();
            if (font != null)
            {
                editor.TextBox.Font = font;
            }
            editor.InstanceData = resultHandler;
            editor.Text = text;
            editor.HorizontalAlignment = horizontalAlignment;
            Popup popup = new Popup(editor, EditText_DismissHandler);
            // The popup size comes from converting the rectangle through parent.Convert, and its
            // screen position from host.ConvertToScreen of the rectangle's top-left corner.
            RectangleF rectfScreen = parent.Convert(rectfTextBox, 11u);
            PointF point = host.ConvertToScreen(rectfTextBox.Location, parent);
            // Set before the popup is shown, together with host.Handle and FocusRestoreMsg, so the
            // host knows which widget to return to.
            host.DefaultWidget = parentWidget;
            // Coordinates are rounded to whole pixels, and the width is reduced by one.
            popup.Show(
                new Point((int)Math.Round(point.X), (int)Math.Round(point.Y)),
                new Size((int)Math.Round(rectfScreen.Width - 1), (int)Math.Round(rectfScreen.Height)),
                host.Handle, WidgetHost.FocusRestoreMsg);
        }


        //------------------------------------------------------------------------
        // Subhittest

        Node TextEdit_Subhittest(Node subnode, bool dragDropTest)
        {
            // Hits are blocked only when the widget is read protected and not selectable; a
            // selectable protected edit still receives clicks so it can raise Selected.
            if (ReadProtect && !Selectable)
                return null;
            return subnode;
        }


        //------------------------------------------------------------------------
        // ReadProtectionChanged

        void TextEdit_ReadProtectionChanged(bool readprotect)
        {
            // Recomputing "editable" here keeps the tag in step when read protection changes
            // without Selectable changing.
            ToggleActivationTags("readprotect", readprotect);
            ToggleActivationTags("editable", !Selectable);
        }


        //------------------------------------------------------------------------
        // FocusChanged

        void TextEdit_FocusChanged(Node node, bool gained)
        {
        }


        //------------------------------------------------------------------------
        // KeyDown

        void TextEdit_KeyDown(KeyEventArgs e)
        {
            Keys code = e.KeyCode;
            // Enter or Space acts as a left click, except in the same protected, non-selectable
            // case that Subhittest blocks, and the key is then marked handled.
            if ((code == Keys.Enter || code == Keys.Space) && !(ReadProtect && !Selectable))
            {
                TextEdit_Click(null, false);
                e.Handled = true;
            }
        }
    }
}
