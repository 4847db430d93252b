/*
 * Combo shows a selected object's text in its skin and, on a left click or Enter/Space, opens a
 * dropdown popup that lists objects by their ToString text. The static Popup method builds the
 * dropdown form, sizes it and places it. It also stores the popup's form, list, dismiss callback
 * and focus callback in static fields, so only one popup's state is held at a time. Item clicks
 * and hovers in the dropdown are matched back to list objects by text, and DismissHandler reports
 * the chosen object, or a cancel when none was picked, to the dismiss callback. A Combo instance
 * passes its own Combo_PopupLeave and Combo_FocusTrack as those callbacks and turns them into its
 * Selected value, a change notification and its public events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreUI;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public class Combo : Editor
    {

        object selected = null;
        /// <summary>
        /// Setting null stores null but leaves the displayed text unchanged; any other value is
        /// shown through its ToString in the skin node with id "text".
        /// </summary>
        public object Selected
        {
            get { return selected; }
            set
            {
                selected = value;
                if (selected != null)
                {
                    TextNode tn = (TextNode)(Skin.FindChildById("text"));
                    tn.Text = value.ToString();
                }
            }
        }

        /// <summary>
        /// Items offered by this instance's dropdown, filled by Add and by PopulatePopupList
        /// handlers, which receive this same list object.
        /// </summary>
        List<object> list = new List<object>();
        public delegate void PopulatePopupListHandler(object defaultItem, List<object> list);
        public delegate void PopupDismissed(bool cancelled, object selected);
        public delegate void UserFocusChangeHandler(object item);
        public event UserFocusChangeHandler UserFocusChanged;
        public event PopulatePopupListHandler PopulatePopupList;
        public event PopupDismissed Dismissed;

        /// <summary>
        /// Optional limit on the dropdown height; null means unlimited, otherwise it is converted
        /// to pixels each time the popup opens.
        /// </summary>
        LayoutValue maxHeight = null;
        public LayoutValue MaxHeight
        {
            get { return maxHeight; }
            set { maxHeight = value; }
        }

        /// <summary>
        /// State of the currently open popup, shared by every Combo because the dropdown item
        /// handlers are static.
        /// </summary>
        static WidgetHostForm _modalForm = null;
        static PopupDismissed _modalDismiss = null;
        //keep the list here as I want populate dropdown to be a static api
        static List<object> _list = null;
        static object _selected = null;
        static UserFocusChangeHandler _focus = null;
            
        public void Add(object obj)
        {
            list.Add(obj);
        }

        public Combo()
        {
            // The skin supplies the "text" node that Selected, Combo_Enter and Combo_PopupLeave
            // look up by id.
            LoadSkin(this, "combo.xml", "comboskin");
            MouseDown += new MouseDownHandler(Combo_MouseDown);
            Subhittest += new SubHittestHandler(Combo_Subhittest);
            KeyDown += new KeyHandler(Combo_KeyDown);
            TabStop = true;
        }

        /// <summary>
        /// Builds and shows a dropdown for any reference node, not only a Combo: width sets the
        /// popup width, maxheight caps its height (infinity for no cap), and ptf is a point in
        /// referenceNode's coordinates where the popup is placed.
        /// </summary>
        public static void Popup(StyleSheet stylesheet, float width, float maxheight, Node referenceNode, PointF ptf, bool boundToHost, List<object> list, object defaultItem, PopupDismissed modalDismiss, UserFocusChangeHandler focus)
        {
            WidgetHost host = (WidgetHost)referenceNode.Host;

            WidgetHostForm popupform = new WidgetHostForm(stylesheet);
            Widget root = popupform.Host.RootWidget;
                                                          
            root.LoadSkin(typeof(Combo), "combo.dropdown.xml", "dropdown");
            PopulateDropdown((CanvasNode)root.Skin.FindChildById("client"), popupform.Host, list, defaultItem, focus);

            // Laying out with unlimited height first gives the dropdown's natural height, which is
            // then clamped, e.g. a natural height of 300 with maxheight 200 is resized to 200.
            root.Resize(width, float.PositiveInfinity);
            
            if (!float.IsInfinity(maxheight))
            {
                SizeF sz = root.Dimensions;
                if (sz.Height > maxheight)
                {
                    root.Resize(width, maxheight);
                }
            }

            // When bound, the position is adjusted in the host root widget's coordinates: with
            // host height 400, a 100-high popup at Y 350 moves up to Y 300, Y is kept at 0 or
            // more, and a popup overflowing the right edge is moved left by its own width.
            if (boundToHost)
            {
                // want popup fully contained within host, in case drawing outside causes issues
                Widget hp = host.RootWidget;
                PointF tlp = referenceNode.Convert(ptf, Direction.BottomLeft, hp);
                if (tlp.Y + root.Dimensions.Height > hp.Dimensions.Height)
                {
                    tlp.Y = hp.Dimensions.Height - root.Dimensions.Height;
                }
                tlp.Y = Math.Max(tlp.Y, 0);
                if (tlp.X + root.Dimensions.Width > hp.Dimensions.Width)
                {
                    tlp.X = tlp.X - root.Dimensions.Width;
                }
                ptf = referenceNode.Convert(tlp, Direction.TopLeft, hp);
            }
            PointF tlscreen = host.ConvertToScreen(ptf, referenceNode);

            SizeF tsz = root.Dimensions;
            // The window size is the layout size rounded to whole pixels, with one extra pixel
            // added to the height before rounding.
            Size popupsz = new Size((int)Math.Round(tsz.Width), (int)Math.Round(root.Dimensions.Height + 1));

            Popup popup = new Popup(popupform, DismissHandler);
            _modalForm = popupform;
            _modalDismiss = modalDismiss;
            _list = list;
            // Cleared so that a dismissal without any item being picked reports cancelled.
            _selected = null; // no selection accepted at this stage !escape
            _focus = focus;

            if (referenceNode is Widget)
            {
                host.DefaultWidget = (Widget)referenceNode;
            }

            popup.Show(new Point((int)Math.Round(tlscreen.X), (int)Math.Round(tlscreen.Y)), popupsz, host.Handle, WidgetHost.FocusRestoreMsg);
        }

        /// <summary>
        /// Clears the form, list and focus callback so the static state no longer points at the
        /// closed popup, then calls the dismiss callback with cancelled true exactly when no item
        /// was picked; _modalDismiss and _selected keep their values until the next Popup call.
        /// </summary>
        private static void DismissHandler(object sender, Form popupForm, bool external)
        {
            _modalForm = null;
            _list = null;
            _focus = null;

            if (_modalDismiss != null)
            {
                _modalDismiss((_selected == null), _selected);
            }
        }

        /// <summary>
        /// Returns the first object in the current popup list whose ToString equals the item's
        /// text, so duplicate texts resolve to the earliest object; null when nothing matches.
        /// </summary>
        private static object SelectionFromTextEdit(TextEdit tedit)
        {
            foreach (object o in _list)
            {
                if (o.ToString() == tedit.Text)
                {
                    return o;
                }
            }
            return null;
        }

        /// <summary>
        /// _selected is set before the form is closed so the dismissal reports this object; text
        /// that matches no object leaves the popup open.
        /// </summary>
        private static void Item_Selected(TextEdit tedit)
        {
            object item = SelectionFromTextEdit(tedit);
            if (item != null)
            {
                _selected = item;
                if (_modalForm != null)
                {
                    _modalForm.Close();
                }
            }
        }

        /// <summary>
        /// Hover and focus gain both end here and report the matched object, but only when a focus
        /// callback was given to Popup.
        /// </summary>
        private static void Item_Hover(TextEdit tedit)
        {
            if (_focus != null)
            {
                object item = SelectionFromTextEdit(tedit);
                if (item != null)
                {
                    _focus(item);
                }
            }
        }

        private static void Item_FocusChanged(Node node, bool gained)
        {
            if ( (gained) && (node is TextEdit) )
            {
                Item_Hover((TextEdit)node);
            }
        }

        /// <summary>
        /// Rebuilds the client canvas from scratch: each "-" entry becomes a thin separator and
        /// every other entry a read-protected, selectable TextEdit whose id counts only text items,
        /// so {"A","-","B"} gives item_0, a separator, then item_1.
        /// </summary>
        private static void PopulateDropdown(CanvasNode dropdown, WidgetHost host, List<object> list, object defaultItem, UserFocusChangeHandler focus)
        {
            dropdown.Visible = true;
            dropdown.RemoveAll();
            int cnt = 0;
            double spacing = 2;

            foreach (object obj in list)
            {
                LayoutRectangle rect = new LayoutRectangle();
                rect.Width = new LayoutValue(1, LayoutValue.UnitType.Percentage);
                // Each row is the full client width less 4 pixels, which is twice the 2-pixel
                // spacing.
                rect.Width.Offset = (spacing * -2);
                rect.Width.OffsetType = LayoutValue.UnitType.Pixel;
                if (obj.ToString() == "-")
                {
                    // separator requested
                    CanvasNode seperator = new CanvasNode("", true);
                    seperator.Style = new ShapeNodeStyle(Color.FromArgb(128, 128, 30, 30), Color.Empty, 0f);
                    rect.Height = new LayoutValue(0.5, LayoutValue.UnitType.Pixel);
                    seperator.Box.ContentRectangle = rect;
                    seperator.Box.Margin = new LayoutFrame(spacing * 4, spacing, spacing * 4, spacing, LayoutValue.UnitType.Pixel);
                    dropdown.Add(seperator);
                }
                else
                {
                    LayoutFrame mf = new LayoutFrame(spacing, spacing, spacing, spacing, LayoutValue.UnitType.Pixel);
                    rect.Height = new LayoutValue(1.5, LayoutValue.UnitType.EmSize);
                    TextEdit item = new TextEdit();
                    item.Text = obj.ToString();
                    item.Id = "item_" + cnt.ToString();
                    item.Visible = true;
                    item.ReadProtect = true;
                    item.Selectable = true;
                    item.Selected += new TextEdit.SelectHandler(Item_Selected);
                    // Hover and focus handlers are attached only when a focus callback exists.
                    if (focus != null)
                    {
                        item.Hover += new TextEdit.HoverHandler(Item_Hover);
                        item.FocusChanged += new FocusHandler(Item_FocusChanged);
                    }
                    item.Box.ContentRectangle = rect;
                    item.Box.Margin = mf;
                    dropdown.Add(item);
    
                    // The default item is matched by text; each matching item is highlighted with
                    // a translucent background, and the last match becomes the host's default
                    // widget.
                    if (defaultItem != null && defaultItem.ToString() == obj.ToString())
                    {
                        item.BackgroundColor = XmlColor.FromArgb(64, 99, 129, 181);
                        host.DefaultWidget = item;
                    }
                    cnt++;
                }
            }
        }
 
        /// <summary>
        /// Opens the dropdown at this combo's own origin and as wide as the combo, hiding the
        /// "text" node until Combo_PopupLeave shows it again.
        /// </summary>
        private void Combo_Enter()
        {
            // MaxHeight is converted to pixels using the stylesheet em size, with this combo's
            // height as the reference; null leaves the popup unlimited.
            float popupMaxHeight = this.MaxHeight == null ? float.PositiveInfinity : (float)this.MaxHeight.GetValue(LayoutValue.UnitType.Pixel, StyleSheet.EmSize, Dimensions.Height);

            TextNode tn = (TextNode)(Skin.FindChildById("text"));
            tn.Visible = false;

            // Handlers may fill or change the list just before it is shown, and they receive the
            // current selection as the default item.
            if (PopulatePopupList != null)
            {
                PopulatePopupList(selected, list);
            }
            Popup(StyleSheet, Dimensions.Width, popupMaxHeight, this, new PointF(0, 0), false, list, selected, Combo_PopupLeave, Combo_FocusTrack);
        }            

        void Combo_FocusTrack(object focusItem)
        {
            if (UserFocusChanged != null)
            {
                UserFocusChanged(focusItem);
            }
        }

        /// <summary>
        /// The parameter hides the field; an accepted pick goes through the Selected property so
        /// the shown text is updated before change listeners run, and Dismissed is raised for both
        /// outcomes.
        /// </summary>
        void Combo_PopupLeave(bool cancelled, object selected)
        {
            if (!cancelled)
            {
                Selected = selected;
                NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Update));
            }

            TextNode tn = (TextNode)(Skin.FindChildById("text"));
            tn.Visible = true;

            if (Dismissed != null)
            {
                Dismissed(cancelled, selected);
            }
        }

        void Combo_MouseDown(Node hit, MouseState ms)
        {
            if (ms.LeftButton)
            {
                Combo_Enter();
            }
        }

        /// <summary>
        /// Yields no hit node when read-protected, or when there are at most one item and no
        /// PopulatePopupList handler (e.g. a single Add and no handler); Combo_KeyDown applies the
        /// same test.
        /// </summary>
        Node Combo_Subhittest(Node subnode, bool dragDropTest)
        {
            if ((ReadProtect) || ((list.Count <= 1) && (PopulatePopupList == null)))
            {
                return null;
            }
            return subnode;
        }

        /// <summary>
        /// Only Enter and Space are handled, and they are marked handled only when the dropdown
        /// actually opens.
        /// </summary>
        void Combo_KeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            Keys key = e.KeyCode;
            switch (key)
            {
                case Keys.Enter:
                case Keys.Space:
                    // Same condition as the hit test.
                    if ((!ReadProtect) && ((list.Count > 1) || (PopulatePopupList != null)))
                    {
                        Combo_Enter();
                        e.Handled = true;
                    }
                    break;
            }
        }
    }
}
