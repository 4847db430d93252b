/*
 * Implements a text label widget whose behaviour is driven by a loaded skin: text, colours and
 * buttons live in skin nodes that are looked up by id, and features are switched on by toggling
 * activation tags. A label starts on a light skin when no skin name is given and swaps to the full
 * skin the first time a feature needs it, keeping its text and colour. Mouse, focus and key
 * handlers hooked in the constructor handle expand/collapse for section labels, click-to-rename
 * and the Delete key. Delete, save, favourites and check buttons are created lazily inside
 * optional skin containers, and the label passes their presses on through its own events.
 */
using System;
using System.Windows.Forms;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.WidgetLibrary.Resources;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public class Label : Widget
    {
        public delegate void ExpandCollapseHandler(Label label, bool expand);
        public delegate void CheckChangeHandler(Label label, bool check);
        public delegate void DeleteHandler(Label label);
        public delegate void RenameHandler(Label label, string name);
        public delegate void SaveHandler(Label label);
        public delegate void FavoritesHandler(Label label);
        public delegate void SelectHandler(Label label);

        /// <summary>
        /// Handlers are hooked before SectionLabel, Expanded and Text are assigned, and those
        /// setters run only after a skin is loaded because each one reads or tags skin nodes.
        /// </summary>
        public Label(StyleSheet stylesheet, string skin, string label, bool sectionLabel, bool expanded)
        {
            // A null or empty skin name selects the light skin; liteSkin records this so that
            // LoadFullSkin can upgrade it later.
            if ((skin == null) || (skin == string.Empty))
            {
                LoadSkin(this, "label.lite.xml", "skin");
                liteSkin = true;
            }
            else
            {
                // A leading '#' decides whether this label or null is passed as LoadSkin's first
                // argument; the '#' is trimmed either way, so "#a.xml" and "a.xml" load the same
                // file name.
                LoadSkin(skin.StartsWith("#") ? this : null, skin.TrimStart('#'), "skin");
                liteSkin = false;
            }

            Subhittest += new SubHittestHandler(Label_Subhittest);
            MouseEnter += new MouseEnterHandler(Label_MouseEnter);
            MouseLeave += new MouseLeaveHandler(Label_MouseLeave);
            FocusChanged += new FocusHandler(Label_FocusChanged);
            MouseDownEx += new MouseDownExHandler(Label_MouseDownEx);
            Click += new ClickHandler(Label_Click);
            KeyDown += new KeyHandler(Label_KeyDown);
            DoubleClick += new DoubleClickHandler(Label_DoubleClick);

            SectionLabel = sectionLabel;
            Expanded = expanded;
            Text = label;
        }

        /// <summary>
        /// Does nothing once the full skin is in place. Color and Text are read before the reload
        /// and written back after it, so values set while on the light skin carry over to the full
        /// one.
        /// </summary>
        public void LoadFullSkin()
        {
            if (liteSkin)
            {
                XmlColor saveColor = Color;
                string saveText = Text;

                LoadSkin(this, "label.xml", "skin");

                Color = saveColor;
                Text = saveText;

                liteSkin = false;
            }
        }

        /// <summary>
        /// Runs only for a check bound through SetCheckDataBinding: it writes the check's Enabled
        /// value back to the bound property and then raises CheckChanged with the same value.
        /// </summary>
        private void check_Changed(Editor editor, Editor.ChangeDetails change)
        {
            Check check = (Check)editor;

            if (checkDataContext != null)
            {
                DataBinding.SetProperty(checkDataContext, checkDataBinding, check.Enabled);

                if (CheckChanged != null)
                {
                    CheckChanged(this, check.Enabled);
                }
            }
        }

        /// <summary>
        /// Creates an empty, non-section, expanded label.
        /// </summary>
        public Label(StyleSheet stylesheet, string skin)
            : this(stylesheet, skin, string.Empty, false, true)
        { }

        /// <summary>
        /// Looks up the node with id "text" on every access and casts it, so any skin used must
        /// provide a TextNode with that id.
        /// </summary>
        public string Text
        {
            get
            {
                TextNode tn = (TextNode)Skin.FindChildById("text");
                return (tn.Text);
            }
            set
            {
                TextNode tn = (TextNode)Skin.FindChildById("text");
                tn.Text = value;
            }
        }

        public XmlColor Color
        {
            get
            {
                TextNode tn = (TextNode)Skin.FindChildById("text");
                return (XmlColor.FromColor(tn.Style.Fill.Color));
            }
            set
            {
                TextNode tn = (TextNode)Skin.FindChildById("text");
                tn.Style.Fill = value;
            }
        }

        /// <summary>
        /// The getter never forces the full skin: on the light skin it returns fully transparent
        /// black (all four ARGB components 0). The setter first upgrades to the full skin and only
        /// then looks up the "background" rectangle.
        /// </summary>
        public XmlColor BackgroundColor
        {
            get
            {
                if (liteSkin)
                {
                    return XmlColor.FromArgb(0, 0, 0, 0);
                }
                else
                {
                    RectangleNode tn = (RectangleNode)Skin.FindChildById("background");
                    return (XmlColor.FromColor(tn.Style.Fill.Color));
                }
            }
            set
            {
                LoadFullSkin();

                RectangleNode tn = (RectangleNode)Skin.FindChildById("background");
                tn.Style.Fill = value;
            }
        }

        public TextNode TextNode
        {
            get
            {
                return ((TextNode)Skin.FindChildById("text"));
            }
        }

        /// <summary>
        /// Changing the value upgrades the skin, makes the label a tab stop only when it is a
        /// section label, and re-applies the current expanded state so the expanded/collapsed tags
        /// match the new mode.
        /// </summary>
        public bool SectionLabel
        {
            get { return (sectionLabel); }
            set
            {
                if (sectionLabel != value)
                {
                    LoadFullSkin();

                    TabStop = value;
                    sectionLabel = value;
                    ToggleActivationTags("sectionlabel", value);
                    ToggleActivationTags("toggle", value);
                    SetExpandedState(expanded);
                }
            }
        }

        /// <summary>
        /// Only setting true forces the full skin; setting false on a light skin keeps it light but
        /// still toggles the "dragsource" tag.
        /// </summary>
        public override bool DragSource
        {
            get
            {
                return base.DragSource;
            }

            set
            {
                if (value != false)
                {
                    LoadFullSkin();
                }

                base.DragSource = value;

                ToggleActivationTags("dragsource", value);
            }
        }

        /// <summary>
        /// ShowDeleteButton runs on every set, including false; it creates the button only if the
        /// skin has a "deletecontainer" and the button is not already in it.
        /// </summary>
        public bool Deleteable
        {
            get { return (deleteable); }
            set
            {
                if (value != false)
                {
                    LoadFullSkin();
                }

                deleteable = value;
                ToggleActivationTags("delete", value);

                ShowDeleteButton();
            }
        }

        public bool Saveable
        {
            get { return (saveable); }
            set
            {
                if (value != false)
                {
                    LoadFullSkin();
                }

                saveable = value;
                ToggleActivationTags("save", value);

                ShowSaveButton();
            }
        }

        public bool Renameable
        {
            get { return (renameable); }
            set
            {
                renameable = value;
            }
        }

        public event ExpandCollapseHandler ExpandCollapseChanged;
        public event CheckChangeHandler CheckChanged;
        public event DeleteHandler Delete;
        public event RenameHandler Rename;
        public event SaveHandler Save;
        public event FavoritesHandler Favorites;
        public event SelectHandler Select;

        /// <summary>
        /// A label that is not a section label always reports true here, whatever the field holds.
        /// The setter compares against the field, not the getter.
        /// </summary>
        public bool Expanded
        {
            get { return ((!sectionLabel) ? true : expanded); }
            set
            {
                if (expanded != value)
                {
                    LoadFullSkin();

                    SetExpandedState(value);
                }
            }
        }

        /// <summary>
        /// Setting true upgrades the skin and syncs the check's state; setting false only clears
        /// the "checkmark" tag and leaves any existing check in place.
        /// </summary>
        public bool ShowCheckMark
        {
            get { return (showCheckMark); }
            set
            {
                if (value != false)
                {
                    LoadFullSkin();
                }

                showCheckMark = value;
                ToggleActivationTags("checkmark", value);

                if (value != false)
                {
                    SetCheckState();
                }
            }
        }

        /// <summary>
        /// Replaces the context and property path used by the check, then creates or refreshes the
        /// check from the bound value.
        /// </summary>
        public void SetCheckDataBinding(object datacontext, string binding)
        {
            checkDataContext = datacontext;
            checkDataBinding = binding;

            SetCheckState();
        }

        /// <summary>
        /// Does nothing unless Renameable is set. The inline editor is placed over the text node's
        /// rectangle with its font and alignment, and its result comes back through Label_Renamed.
        /// </summary>
        public void BeginRename()
        {
            if (renameable)
            {
                TextNode tn = (TextNode)Skin.FindChildById("text");

                TextEdit.EditText(WidgetHost, this, tn, tn.RectangleF, tn.Text, tn.Font, tn.HorizontalAlignment, new TextEdit.EditTextResult(Label_Renamed));
            }
        }

        /// <summary>
        /// Each press of the created button raises Delete; without subscribers the press is
        /// dropped.
        /// </summary>
        private void ShowDeleteButton()
        {
            CanvasNode container = (CanvasNode)Skin.FindChildById("deletecontainer");

            if (container != null)
            {
                Check check = (Check)container.FindChildById("label_delete");

                if (check == null)
                {
                    check = (Check)StyleSheet.CreateWidget(container, -1, typeof(Check), null, string.Empty, typeof(bool), true, "label_delete", new Editor.ChangeHandler(delete_Pressed));
                    check.TooltipText = Tooltips.DeleteItem;
                }
            }
        }

        /// <summary>
        /// The save and favourites containers are looked up separately, so a skin may provide
        /// either, both or neither; each button is created at most once per container.
        /// </summary>
        private void ShowSaveButton()
        {
            CanvasNode container = (CanvasNode)Skin.FindChildById("savecontainer");
            Check check;

            if (container != null)
            {
                check = (Check)container.FindChildById("label_save");

                if (check == null)
                {
                    check = (Check)StyleSheet.CreateWidget(container, -1, typeof(Check), null, string.Empty, typeof(bool), true, "label_save", new Editor.ChangeHandler(save_Pressed));
                    check.TooltipText = Tooltips.SaveToCollection;
                }
            }

            container = (CanvasNode)Skin.FindChildById("favoritescontainer");

            if (container != null)
            {
                Check check2 = (Check)container.FindChildById("label_favorites");

                if (check2 == null)
                {
                    check2 = (Check)StyleSheet.CreateWidget(container, -1, typeof(Check), null, string.Empty, typeof(bool), true, "label_favorites", new Editor.ChangeHandler(favorites_Pressed));
                    check2.TooltipText = Tooltips.Collections;
                }
            }
        }

        private void delete_Pressed(Editor editor, Editor.ChangeDetails change)
        {
            if (Delete != null)
            {
                Delete(this);
            }
        }

        private void save_Pressed(Editor editor, Editor.ChangeDetails change)
        {
            if (Save != null)
            {
                Save(this);
            }
        }

        private void favorites_Pressed(Editor editor, Editor.ChangeDetails change)
        {
            if (Favorites != null)
            {
                Favorites(this);
            }
        }

        /// <summary>
        /// Needs a data context: without one nothing is created or updated. The check is built
        /// once, filling its container, and on every call its Enabled value is reloaded from the
        /// bound property, which must hold a bool.
        /// </summary>
        private void SetCheckState()
        {
            if (checkDataContext != null)
            {
                CanvasNode container = (CanvasNode)Skin.FindChildById("checkcontainer");

                if (container != null)
                {
                    Check check = (Check)container.FindChildById("label_check");

                    if (check == null)
                    {
                        check = new Check(StyleSheet, null);
                        check.Id = "label_check";
                        check.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Fill);
                        check.Visible = true;
                        container.Add(check);
                        check.Changed += new Editor.ChangeHandler(check_Changed);
                        check.TooltipText = Tooltips.Enable;
                    }

                    check.Enabled = (bool)DataBinding.GetProperty(checkDataContext, checkDataBinding);
                }
            }
        }

        /// <summary>
        /// The event fires only for section labels, and the field is assigned after it, so a
        /// handler that reads Expanded during the event still sees the previous value.
        /// </summary>
        private void SetExpandedState(bool state)
        {
            ToggleActivationTags("expanded", state);
            ToggleActivationTags("collapsed", !state);

            if ((ExpandCollapseChanged != null) && (sectionLabel != false))
            {
                ExpandCollapseChanged(this, state);
            }

            expanded = state;
        }

        /// <summary>
        /// The default focus outline is drawn only when no "focus" tag is matched, so a skin that
        /// styles focus itself replaces it.
        /// </summary>
        protected override void DrawFocus(GraphicsState gs)
        {
            if (CountTagMatches("focus") == 0)
            {
                base.DrawFocus(gs);
            }
        }

        private void Label_FocusChanged(Node node, bool gained)
        {
            ToggleActivationTags("focus", gained);
        }

        /// <summary>
        /// Records whether focus was already on this label or on one of its descendants before the
        /// press; Label_Click uses this so that the first click only focuses a label and a later
        /// click starts a rename.
        /// </summary>
        private void Label_MouseDownEx(Node hit, Widget previousFocus, Widget.MouseState ms)
        {
            if (previousFocus != null)
            {
                if ((previousFocus == this) || ((Node)previousFocus).IsDescendantOf((Node)this))
                {
                    hadFocusOnMouseDown = true;
                    return;
                }
            }

            hadFocusOnMouseDown = false;
        }

        /// <summary>
        /// Right clicks are ignored. Section labels toggle on a left click and are never renamed by
        /// clicking.
        /// </summary>
        private void Label_Click(Node hit, bool right)
        {
            if (!right)
            {
                if (sectionLabel)
                {
                    Expanded = !Expanded;
                }
                else if (renameable && hadFocusOnMouseDown)
                {
                    BeginRename();
                }
            }
        }

        private void Label_DoubleClick(Node hit, Widget.MouseState ms)
        {
            if (Select != null)
            {
                Select(this);
            }
        }

        /// <summary>
        /// Ignores cancelled edits, empty text and unchanged text; for example, editing "Title" and
        /// committing "Title" raises no Rename event.
        /// </summary>
        private void Label_Renamed(string text, bool cancelled)
        {
            if ((!cancelled) && (!string.IsNullOrEmpty(text) && (text != Text)))
            {
                Text = text;

                if (Rename != null)
                {
                    Rename(this, text);
                }
            }
        }

        private void Label_MouseLeave()
        {
            ToggleActivationTags("hover", false);
        }

        private void Label_MouseEnter(Node hit)
        {
            ToggleActivationTags("hover", true);
        }

        /// <summary>
        /// Plain labels that are not drag sources return null so their child nodes are not hit
        /// separately; section labels and drag sources pass the sub-node through.
        /// </summary>
        private Node Label_Subhittest(Node subnode, bool dragDropTest)
        {
            return (((!sectionLabel) && (!DragSource)) ? null : subnode);
        }

        private void Label_KeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:
                case Keys.Space:
                    Expanded = !Expanded;
                    e.Handled = true;
                    break;

                // The key is marked handled whenever the label is deleteable, even when Delete has
                // no subscribers; otherwise it is left for other handlers.
                case Keys.Delete:
                    if (deleteable)
                    {
                        if (Delete != null)
                        {
                            Delete(this);
                        }

                        e.Handled = true;
                    }
                    break;
            }
        }

        private bool sectionLabel = false;
        private bool expanded = true;
        /// <summary>
        /// Set in every constructor path before any property reads it.
        /// </summary>
        private bool liteSkin;
        private bool showCheckMark;
        /// <summary>
        /// Null until SetCheckDataBinding is called; while null, check syncing and write-back are
        /// skipped.
        /// </summary>
        private object checkDataContext = null;
        private string checkDataBinding = string.Empty;
        private bool deleteable = false;
        private bool renameable = false;
        private bool saveable = false;
        private bool hadFocusOnMouseDown = false;
    }
}
