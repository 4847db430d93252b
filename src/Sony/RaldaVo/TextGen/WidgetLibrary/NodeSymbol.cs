/*
 * NodeSymbol is a clickable widget for a single Node. It loads a skin chosen by its shape and
 * shows the node's type name, plus any Id on a second line, in an internal or external text slot
 * picked by the text mode. Hovering and clicking toggle skin activation tags. The first click
 * builds an editor for the node through StyleSheet.CreateWidgets, and later clicks hide or re-show
 * that same editor. Changes reported through editor_Changed invalidate the node, and
 * peer-modifying changes also refresh the editor.
 */
namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D; // GraphicsPath
    using System.Globalization;
    using System.Windows.Forms; // Keys
    using Sony.RaldaVo.TextGen.CoreGraphics;
    using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
    using Sony.RaldaVo.TextGen.CoreUI;

    class NodeSymbol : Widget
    {
        public enum Shape
        {
            Ellipse, Box
        }

        public enum TextMode
        {
            Disabled, Internal, External
        }

        /// <summary>
        /// The order matters: the SymbolShape setter loads the skin, SymbolTextMode toggles its
        /// tags, and UpdateText then fills the skin's text nodes. UpdateText reads node's type, so
        /// node must not be null.
        /// </summary>
        public NodeSymbol(Node node, Shape shape, TextMode textMode)
        {
            this.node = node;
            SymbolShape = shape;
            SymbolTextMode = textMode;

            UpdateText();

            this.MouseEnter += NodeSymbol_MouseEnter;
            this.MouseLeave += NodeSymbol_MouseLeave;
            this.Click += NodeSymbol_Click;
            // The static counter is pre-incremented, so the first instance gets 1 and the second
            // gets 2.
            iid = ++UniqueId;
        }

        /// <summary>
        /// Assigning a node does not rerun UpdateText and does not touch an editor that already
        /// exists.
        /// </summary>
        public Node NodeSymbolNode
        {
            get
            {
                return node;
            }
            set
            {
                node = value;
            }
        }

        /// <summary>
        /// Works as a toggle. A visible editor is hidden and the active tag is cleared. Otherwise,
        /// if there is a node, the editor is created on first use or shown again, and the active
        /// tag is set. The right-button flag is not read.
        /// </summary>
        void NodeSymbol_Click(Node hit, bool right)
        {
            if (editor != null && editor.Visible)
            {
                editor.Visible = false;
                ToggleActivationTags("active", false);
            }
            else if (node != null)
            {
                if (editor == null)
                {
                    List<Widget> children = new List<Widget>();

                    // The invariant culture keeps the digits independent of locale; for example,
                    // instance 3 gives NodeSymbolNode_3.
                    string uniqueId = "NodeSymbolNode_" + iid.ToString(CultureInfo.InvariantCulture);
                    StyleSheet.CreateWidgets(children, this.Root, -1, Factory.GetEditorType, this, node.GetType(),
                                             "NodeSymbolNode", uniqueId, string.Empty, true
                                             , editor_Changed, null);

                    // The new editor is taken from the first slot of the list that CreateWidgets
                    // filled; an empty list would make this line throw.
                    editor = (Editor) children[0];
                    // set editor size.
                    editor.Resize(440, 360);
                    editor.Pin(40, 20);
                    editor.Visible = true;
                }
                else
                {
                    editor.Visible = true;
                }

                ToggleActivationTags("active", true);
            }
        }

        /// <summary>
        /// The node is invalidated for every change. Data and layout refresh, followed by focus
        /// restore, run only for a defined change marked PeerModifier. The parameter named editor
        /// hides the field, so the field is reached through this.editor. Any exception is caught
        /// and discarded without being reported.
        /// </summary>
        void editor_Changed(Editor editor, Editor.ChangeDetails change)
        {
            try
            {
                node.Invalidate();

                if (change != Editor.ChangeDetails.Undefined && change.PeerModifier && this.editor != null)
                {
                    this.editor.OnDataContextChange(true);

                    this.editor.ApplyLayoutChange();

                    // The cast assumes the host is a WidgetHost; if it is not, the cast throws and
                    // the catch below absorbs the exception.
                    WidgetHost host = (WidgetHost)this.editor.Host;
                    host.RestoreFocus();
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// A wide symbol gets the middle of its left edge, a tall one the middle of its top edge,
        /// and a near-square one its centre; the 0.01 margin counts tiny differences as square. For
        /// example, 100×40 gives (0, 20), 40×100 gives (20, 0), and 40×40.005 gives the centre.
        /// </summary>
        public PointD InputPinLocation
        {
            get
            {
                if (Dimensions.Width > (Dimensions.Height + 0.01))
                    return PointD.FromXY(0.0, Dimensions.Height / 2);
                else if (Dimensions.Height > (Dimensions.Width + 0.01))
                    return PointD.FromXY(Dimensions.Width / 2, 0.0);
                else
                    return PointD.FromXY(Dimensions.Width / 2, Dimensions.Height / 2);
            }
        }

        /// <summary>
        /// This mirrors InputPinLocation on the opposite edge: 100×40 gives (100, 20), 40×100 gives
        /// (20, 100), and a square gives its centre.
        /// </summary>
        public PointD OutputPinLocation
        {
            get
            {
                if (Dimensions.Width > (Dimensions.Height + 0.01))
                    return PointD.FromXY(Dimensions.Width, Dimensions.Height / 2);
                else if (Dimensions.Height > (Dimensions.Width + 0.01))
                    return PointD.FromXY(Dimensions.Width / 2, Dimensions.Height);
                else
                    return PointD.FromXY(Dimensions.Width / 2, Dimensions.Height / 2);
            }
        }

        /// <summary>
        /// Fills and strokes an ellipse over the widget rectangle, using a half-transparent grey
        /// fill and a half-transparent black outline of width 1.5. A brush or pen the style returns
        /// as null is skipped.
        /// </summary>
        void NodeSymbol_Draw(Sony.RaldaVo.TextGen.CoreGraphics.GraphicsState gs)
        {
            ShapeNodeStyle symbolSkin = new ShapeNodeStyle(Color.FromArgb(128, 200, 200, 200),
                                                            Color.FromArgb(128, 0, 0, 0), 1.5f);

            using (Brush b = symbolSkin.CreateFillBrush(this))
            {
                if (b != null)
                    gs.Graphics.FillEllipse(b, RectangleF);
            }
            using (Pen p = symbolSkin.CreateStroke(this))
            {
                if (p != null)
                    gs.Graphics.DrawEllipse(p, RectangleF);
            }
        }

        public Shape SymbolShape
        {
            get
            {
                return shape;
            }
            set
            {
                // Ellipse loads nodesimple.xml and every other shape loads nodesymbol.xml; the
                // skin is reloaded even when the value has not changed.
                if (value == Shape.Ellipse)
                {
                    LoadSkin(this, "nodesimple.xml", "skin");
                }
                else
                {
                    LoadSkin(this, "nodesymbol.xml", "skin");
                }

                shape = value;
            }
        }

        public TextMode SymbolTextMode
        {
            get { return textMode; }
            set
            {
                textMode = value;

                // Internal and External each enable one text slot and disable the other; Disabled
                // clears the combined tag text.externaltext in a single call.
                switch (value)
                {
                    case TextMode.Disabled:
                        {
                            ToggleActivationTags("text.externaltext", false);
                            break;
                        }
                    case TextMode.External:
                        {
                            ToggleActivationTags("text", false);
                            ToggleActivationTags("externaltext", true);
                            break;
                        }
                    case TextMode.Internal:
                        {
                            ToggleActivationTags("text", true);
                            ToggleActivationTags("externaltext", false);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// The label is the type name, with any non-empty Id added after a newline in parentheses;
        /// for example, a RectangleNode with Id r1 gives "RectangleNode", a newline, then "(r1)".
        /// Both slots get the same label. A missing slot is skipped, but a found child that is not
        /// a TextNode makes the cast throw.
        /// </summary>
        private void UpdateText()
        {
            string nodeLabel = node.GetType().Name;
            if (node.Id != null && node.Id != string.Empty)
                nodeLabel += ("\n(" + node.Id + ")");

            Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.TextNode tn = (Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.TextNode)Skin.FindChildById("text");
            if (tn != null)
            {
                tn.Text = nodeLabel;
            }

            Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.TextNode tn2 = (Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.TextNode)Skin.FindChildById("externaltext");
            if (tn2 != null)
            {
                tn2.Text = nodeLabel;
            }
        }

        void NodeSymbol_MouseEnter(Node hit)
        {
            ToggleActivationTags("hover", true);
        }

        void NodeSymbol_MouseLeave()
        {
            ToggleActivationTags("hover", false);
        }

        private Node node;
        private Editor editor;
        private Shape shape;
        private TextMode textMode;

        /// <summary>
        /// Copied from UniqueId at construction and used only to build the editor's unique id.
        /// </summary>
        private int iid;
        private static int UniqueId;
    }
}
