/*
 * StringListEditor edits a string property by showing its value in a Combo or a Tabs widget placed
 * under the skin's "client" node, choosing between them by the property's StringListAttribute
 * category. OnDataContextChange reads the bound value and attribute, and builds the widget only
 * when it is missing or when typechange has removed it. Items come from the shared label list,
 * which a dictionary named by the attribute's DictionaryBinding can replace, so that stored keys
 * are shown as labels. value_Changed maps the chosen label back to its key and writes it through
 * DataBinding, and ExternalUpdate re-selects the current value. Tabs shows each added object as a
 * Check child with id "check_N" and marks the selected one by its Enabled flag.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;

using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Render;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    public class StringListEditor : Editor
    {
        /// <summary>
        /// A null or empty skin falls back to "#fullclient.xml".
        /// </summary>
        public StringListEditor(CalsaVel.RaldaVo.TextGen.CoreUI.StyleSheet stylesheet, string skin)
            : base(stylesheet, (skin == null || skin == string.Empty) ? "#fullclient.xml" : skin)
        {
        }

        public override bool IsSupportedType(System.Type type)
        {
            // IsAssignableFrom is true for string and for every type string derives from or
            // implements, so an object-typed property also counts as supported.
            return type.IsAssignableFrom(typeof(string));
        }


        //------------------------------------------------------------------------
        // Public Interface Functions

        public void ClearList()
        {
            // Only the label list is cleared; a Combo or Tabs that already exists keeps its items
            // until it is rebuilt.
            list.Clear();
        }

        public void AddListItem(string item)
        {
            // Added labels reach a widget only when the next Combo or Tabs is created, and they
            // are discarded if a DictionaryBinding resolves to a dictionary at that point.
            list.Add(item);
        }

        //------------------------------------------------------------------------
        // ComboBoxCreated

        /// <summary>
        /// Triggered when combo box is created.
        /// </summary>
        protected event ComboBoxCreatedHander ComboBoxCreated;
        /// <summary>
        /// Raised only for a newly built Combo, after it has been filled, selected and added to the
        /// client node.
        /// </summary>
        protected delegate void ComboBoxCreatedHander(Combo combo);


        //------------------------------------------------------------------------
        // ExternalUpdate

        public override bool ExternalUpdate(string binding)
        {
            // A null or empty binding refreshes unconditionally; otherwise the changed binding
            // must begin with this editor's Binding, so "Item.Color" refreshes an editor bound to
            // "Item".
            if (string.IsNullOrEmpty(binding) || binding.StartsWith(Binding))
            {
                CanvasNode client = (CanvasNode)Skin.FindChildById("client");

                // The combo is tried first, and once it is updated the tabs lookup is skipped.
                Combo combo = (Combo)client.FindChildById("combo");
                if (combo != null)
                {
                    combo.Selected = DisplayFromValue(AttachedProperty.ToString());
                    return true;
                }

                Tabs tabs = (Tabs)client.FindChildById("tabs");
                if (tabs != null)
                {
                    tabs.Selected = DisplayFromValue(AttachedProperty.ToString());
                    return true;
                }
            }
            // Also reached when neither widget exists yet, so the caller sees no update.
            return false;
        }


        //------------------------------------------------------------------------
        // DataContext

        private Dictionary<string, string> dictionary = null;
        /// <summary>
        /// Display labels in the order they are added to a new widget; with a dictionary they are
        /// its values.
        /// </summary>
        private List<string> list = new List<string>();

        /// <summary>
        /// Runs only while a widget is being created, so the dictionary and list are refreshed once
        /// per build, and the lookup path is Binding + ".&lt;" + DictionaryBinding.
        /// </summary>
        private void AddDictionaryEntries(StringListAttribute attrib)
        {
            if (dictionary != null)
            {
                // The list still holds the labels of the previous dictionary.
                list.Clear();
                dictionary = null;
            }
            if (attrib != null && !String.IsNullOrEmpty(attrib.DictionaryBinding))
            {
                // The resolved object must be a Dictionary<string, string>, since any other type
                // makes this cast throw.
                dictionary = (Dictionary<string, string>)DataBinding.GetProperty(ActiveDataContext, Binding + ".<" + attrib.DictionaryBinding);
                if (dictionary != null)
                {
                    list.Clear();
                    foreach (string item in dictionary.Values)
                        list.Add(item);
                }
            }            
        }

        /// <summary>
        /// Linear search over the values; with {"r":"Red"}, "Red" returns "r", while an unmatched
        /// label such as "Blue" is returned unchanged. If two keys share a label, the first one
        /// enumerated wins.
        /// </summary>
        private string ValueFromDisplay(string display)
        {
            if (dictionary != null)
            {
                foreach (KeyValuePair<string, string> kvp in dictionary)
                {
                    if (kvp.Value == display)
                        return kvp.Key;
                }
            }
            return display;
        }
        /// <summary>
        /// The reverse of ValueFromDisplay: with {"r":"Red"}, "r" becomes "Red", and a key missing
        /// from the dictionary is shown as is.
        /// </summary>
        private string DisplayFromValue(string value)
        {
            if (dictionary != null)
            {
                if (dictionary.ContainsKey(value))
                    return dictionary[value];
            }
            return value;
        }

        /// <summary>
        /// typechange removes both widgets, so the lookups below find nothing and build fresh ones
        /// from the current attribute.
        /// </summary>
        public override void OnDataContextChange(bool typechange)
        {
            object p = ActiveDataContext;
            if (p != null && String.Empty != Binding)
            {
                object value = DataBinding.GetProperty(p, Binding);
                StringListAttribute attrib = (StringListAttribute)DataBinding.GetAttribute(p, Binding, typeof(StringListAttribute));
                CanvasNode client = (CanvasNode)Skin.FindChildById("client");

                // A property without StringListAttribute defaults to a combo box.
                if (attrib == null || attrib.Category == StringListAttribute.StringListCategory.ComboBox)
                {
                    if (typechange)
                    {
                        client.RemoveChildById("combo");
                        client.RemoveChildById("tabs");
                    }

                    Combo combo = (Combo)client.FindChildById("combo");
                    if (combo == null)
                    {
                        string comboId = "combo";

                        combo = new Combo();
                        combo.Visible = true;
                        combo.ReadProtect = ReadProtect;

                        // Must run before the items are copied, because it may replace the list's
                        // contents with dictionary labels.
                        AddDictionaryEntries(attrib);
                        foreach (string item in list)
                            combo.Add(item);
                        // Caps the combo at 21 world units high.
                        combo.MaxHeight = new LayoutValue(21, LayoutValue.UnitType.World);

                        combo.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Full);
                        combo.Id = comboId;

                        // Attached before client.Add so that user selections are written back
                        // through value_Changed.
                        combo.Changed += new ChangeHandler(value_Changed);
                        combo.Selected = DisplayFromValue(value.ToString());
                        client.Add(combo);

                        if (ComboBoxCreated != null)
                        {
                            ComboBoxCreated(combo);
                        }
                    }
                    else
                    {
                        // Existing combo: the items stay as they were built, and only protection
                        // and selection are refreshed.
                        combo.ReadProtect = ReadProtect;
                        combo.Selected = DisplayFromValue(value.ToString());
                    }
                }
                else
                {
                    string tabsId = "tabs";

                    if (typechange)
                    {
                        client.RemoveChildById(tabsId);
                        client.RemoveChildById("combo");
                    }

                    Tabs tabs = (Tabs)client.FindChildById(tabsId);
                    if (tabs == null)
                    {
                        // The widget is built through the stylesheet under the client node with id
                        // "tabs" and value_Changed as its change handler.
                        tabs = (Tabs)StyleSheet.CreateWidget(client, -1, typeof(Tabs), null, string.Empty, typeof(string), true, tabsId, value_Changed);

                        AddDictionaryEntries(attrib);
                        foreach (string item in list)
                            tabs.Add(item);

                        tabs.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Full);
                        tabs.Selected = DisplayFromValue(value.ToString());
                    }
                    else
                    {                        
                        tabs.ReadProtect = ReadProtect;
                        tabs.Selected = DisplayFromValue(value.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Reads the selection from a Combo, or otherwise treats the sender as Tabs, converts a
        /// null selection to an empty string, maps the label to its key and writes it. NotifyChange
        /// runs even when there is no data context or binding.
        /// </summary>
        void value_Changed(Node editor, ChangeDetails change)
        {
            object p = ActiveDataContext;
            bool changed = false;
            if (p != null && String.Empty != Binding)
            {
                object value = null;
                if (editor is Combo)
                {
                    value = ((Combo)editor).Selected;
                }
                else
                {
                    value = ((Tabs)editor).Selected;
                }
                string valstring = ValueFromDisplay((value != null) ? value.ToString() : String.Empty);

                DataBinding.SetProperty(p, Binding, valstring, out changed);
            }
            NotifyChange(change);
        }
    }

    /// <summary>
    /// Single-choice tab strip: objects added by Add appear as Check children, and the one equal to
    /// Selected is the only enabled one.
    /// </summary>
    public class Tabs : Editor
    {
        /// <summary>
        /// A null or empty skin falls back to "#tabcontainer.xml"; the subhittest handler blocks
        /// clicks while ReadProtect is set.
        /// </summary>
        public Tabs(CalsaVel.RaldaVo.TextGen.CoreUI.StyleSheet stylesheet, string skin)
            : base(stylesheet, (skin == null || skin == string.Empty) ? "#tabcontainer.xml" : skin)
        {
            this.Subhittest += new SubHittestHandler(Tabs_Subhittest);
        }

        private object selected = null;

        public object Selected
        {
            get { return selected; }
            set
            {
                // Indices come from the list, and null or unknown objects give -1, an id that Add
                // never assigns. With list ["A","B"] and "A" selected, setting "B" disables
                // check_0 and enables check_1.
                int previndex = (selected == null) ? -1 : list.IndexOf(selected);
                int newindex = list.IndexOf(value);
                selected = value;
                CanvasNode client = (CanvasNode)Skin.FindChildById("client");
                if (client != null)
                {
                    // These ids must match the "check_" + index names created in Add.
                    Check prev_check = (Check)client.FindChildById("check_" + previndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Check new_check = (Check)client.FindChildById("check_" + newindex.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    if (prev_check != null)
                        prev_check.Enabled = false;
                    if (new_check != null)
                        new_check.Enabled = true;
                }
            }
        }


        /// <summary>
        /// When true, unchecking the selected tab clears the selection instead of keeping it
        /// checked.
        /// </summary>
        private bool allowNullSelection = false;
        public bool AllowNullSelection
        {
            get { return allowNullSelection; }
            set { allowNullSelection = value; }
        }


        /// <summary>
        /// When the client node exists, list index i corresponds to the check with id "check_i".
        /// </summary>
        private ArrayList list = new ArrayList();

        public void Add(object obj)
        {
            CanvasNode client = (CanvasNode)Skin.FindChildById("client");
            if (client != null)
            {
                // The name uses the count before the object is appended, so the first item gets
                // "check_0".
                string name = "check_" + list.Count.ToString();
                string skinname = StyleSheet.GetSkin(this, typeof(Check), name);
                // The stylesheet may supply a per-item skin, and "#tab.xml" is used when it
                // returns an empty string.
                Check check = new Check(StyleSheet, (skinname == String.Empty) ? "#tab.xml" : skinname);
                check.Text = obj.ToString();
                check.Id = name;
                check.Visible = true;
                // New tabs start unchecked; only the Selected setter enables one.
                check.Enabled = false;

                double spacing = 0;
                LayoutFrame frame = new LayoutFrame(0, spacing, 0, 0, LayoutValue.UnitType.World);
                LayoutRectangle rectangle = new LayoutRectangle();
                // Width is 8 world units less the spacing (0 here), and height fills the parent.
                rectangle.Width = new LayoutValue(8, LayoutValue.UnitType.World, -spacing, LayoutValue.UnitType.World);
                rectangle.Height = new LayoutValue(1, LayoutValue.UnitType.Fraction);

                check.Box.Min = new LayoutSize(4, 1, LayoutValue.UnitType.World);
                check.Box.Inlined = true;
                check.Box.ContentRectangle = rectangle;
                check.Box.Margin = frame;

                check.ChangeOnMouseDown = true;
                check.Changed += new ChangeHandler(check_Changed);
                client.Add(check);
            }
            // The object is recorded even without a client node, so the list can grow without a
            // matching check.
            list.Add(obj);
        }
        
        // Handle read protection
        CalsaVel.RaldaVo.TextGen.CoreGraphics.Node Tabs_Subhittest(CalsaVel.RaldaVo.TextGen.CoreGraphics.Node subnode, bool dragDropTest)
        {
            // Returning null while ReadProtect is set keeps subnodes from being hit, so the checks
            // cannot be toggled.
            if (ReadProtect)
                return null;
            return subnode;
        }

        /// <summary>
        /// Matches by ToString text against the check label and returns the first match, or null.
        /// </summary>
        object FindMatch(string text)
        {
            foreach (object obj in list)
            {
                if (obj.ToString() == text)
                    return obj;
            }
            return null;
        }

        /// <summary>
        /// By the time this runs, the check's Enabled flag already holds its new state. Unchecking
        /// with AllowNullSelection clears the selection, while unchecking the current tab without
        /// it re-checks the tab and returns. Otherwise the matched object becomes Selected, which
        /// disables the previous check.
        /// </summary>
        void check_Changed(Node editor, ChangeDetails change)
        {
            Check check = (Check)editor;
            object newval = FindMatch(check.Text);
            if (allowNullSelection && !check.Enabled)
            {
                // Allow nulling
                newval = null;
            }
            else if (newval != null && selected == newval)
            {
                // Ensure that the selected change always stays checked
                check.Enabled = true;
                return;
            }
            Selected = newval;
            // Raised after Selected is updated, so handlers that read Selected see the new object.
            NotifyChange(ChangeDetails.Undefined);
        }
    }
}
