using System;
using System.Collections.Generic;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics;
using System.Windows.Forms;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using System.Resources;
using Sony.RaldaVo.TextGen.CorePrimitives;
using System.Reflection;


namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    ///<summary>
    ///Widget for selecting from a list of strings.  Lists are expressed
    ///in XML schema as an enumeration with the "idmeaningpair:" prefix,
    ///or with the StringList attribute.  Presentation varies with
    ///the size and "category" of list.  List is presented with clickable
    ///tabs when possible, with a dropdown combo box as fallback.
    ///</summary>
    public class StringListEditor : Editor
    {
        public StringListEditor(StyleSheet stylesheet, string skin)
            : base(stylesheet, skin == null || skin == String.Empty? "#fullclient.xml" : skin)
        {
        }

        public override bool IsSupportedType(Type type)
        {
            // Accepts string and any base type of string, such as object.
            return type.IsAssignableFrom(typeof(string));
        }

        public void ClearList()
        {
            list.Clear();
        }

        public void AddListItem(string item)
        {
            list.Add(item);
        }

        List<string> list = new List<string>();
        protected delegate void ComboBoxCreatedHander(Combo combo);
        protected event ComboBoxCreatedHander ComboBoxCreated;

        // attempts to update the display ignoring onDataContextChanged.
        // this is usually called from a preview where the value of the 
        // binding changed but we don't need to completely update the editor
        // as such.
        public override bool ExternalUpdate(string binding)
        {
            // A null or empty binding, or any binding under this editor's binding path, refreshes
            // the selection only; the widgets are not rebuilt.
            if (string.IsNullOrEmpty(binding) || binding.StartsWith(Binding))
            {
                CanvasNode client = (CanvasNode)Skin.FindChildById("client");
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
            return false;
        }

        // a dictionary can be used to specify a list that has
        // different display values; most useful for StringListAttribute.
        // the display values are put in list, and the keys in the dictionary
        // are expected to map to the actual value stored in the base_type.
        // for example, the list is:
        //      {"Variant 1", "Variant 2", "Variant 3"}
        // and the corresponding dictionary entries are:
        //      {"FX_0001" : "Variant 1", "FX_0002" : "Variant 2", "FX_0003" : "Variant 3"}
        Dictionary<string, string> dictionary;
        private void AddDictionaryEntries(StringListAttribute attrib)
        {
            if (attrib != null && !string.IsNullOrEmpty(attrib.DictionaryBinding))
            {
                // The ".<" suffix looks up the dictionary beside the bound property. When it is
                // found, its display values replace the list.
                dictionary = (Dictionary<string,string>)DataBinding.GetProperty(ActiveDataContext, Binding + ".<" + attrib.DictionaryBinding);
                if (dictionary != null)
                {
                    list.Clear();
                    foreach (string value in dictionary.Values)
                    {
                        list.Add(value);
                    }
                }
            }
        }

        // get the key to store given a display value; string pass through if no dictionary
        string ValueFromDisplay(string display)
        {
            // This is a linear reverse lookup; if two keys share a display value, the first one in
            // enumeration order is stored.
            if (dictionary != null)
            {
                foreach (KeyValuePair<string, string> entry in dictionary)
                {
                    if (entry.Value == display)
                    {
                        return entry.Key;
                    }
                }
            }

            return display;
        }

        // get the display value given a value; string pass through if no dictionary
        string DisplayFromValue(string value)
        {
            // Unknown values are shown as they are, which keeps a value outside the list visible.
            if (dictionary != null && dictionary.ContainsKey(value))
            {
                return dictionary[value];
            }

            return value;
        }

        public override void OnDataContextChange(bool typechange)
        {
            object dataContext = ActiveDataContext;

            if (dataContext != null && String.Empty != Binding)
            {
                object dataObject = DataBinding.GetProperty(dataContext, Binding);
                StringListAttribute stringListAttrib = (StringListAttribute)DataBinding.GetAttribute(dataContext, Binding, typeof(StringListAttribute));
                CanvasNode client = (CanvasNode)Skin.FindChildById("client");
                
                // With no StringList attribute the combo is used; tabs are used only when the
                // category asks for them.
                if (stringListAttrib == null || stringListAttrib.Category == StringListAttribute.StringListCategory.ComboBox)
                {
                    // A type change drops the existing widget so it is rebuilt with the new list.
                    if (typechange)
                    {
                        client.RemoveChildById("combo");
                    }

                    
                    Combo combo = (Combo)client.FindChildById("combo");

                    if (combo == null)
                    {
                        string id = "combo";
                        combo = new Combo();
                        combo.Visible = true;

                        // The dictionary entries must be loaded before items are added, since they
                        // replace the list contents.
                        AddDictionaryEntries(stringListAttrib);

                        foreach (string item in list)
                        {
                            combo.Add(item);
                        }

                        combo.MaxHeight = new LayoutValue(21, LayoutValue.UnitType.Pixels);
                        combo.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Content);
                        combo.Id = id;
                        combo.Changed += new ChangeHandler(value_Changed);
                        // The selection is set before Add, so the initial value is shown as soon
                        // as the combo joins the tree.
                        combo.Selected = DisplayFromValue(dataObject.ToString());
                        client.Add(combo);

                        // this is an atrocity... but I couldn't
                        // find another way to allow the PatternStrategyAreaTab to
                        // hook the combo box events and populate the list with
                        // the available Strategies without recreating the combo
                        // box to accommodate the change in list size.
                        if (ComboBoxCreated != null)
                        {
                            ComboBoxCreated(combo);
                        }
                    }
                    else
                    {
                        // For a reused widget only read protection and the selection are
                        // refreshed; the items stay as first built.
                        combo.ReadProtect = ReadProtect;
                        combo.Selected = DisplayFromValue(dataObject.ToString());
                    }
                }
                else
                {
                    string id = "tabs";

                    if (typechange)
                    {
                        client.RemoveChildById(id);
                    }
                    
                    Tabs tabs = (Tabs)client.FindChildById(id);

                    if (tabs == null)
                    {
                        tabs = (Tabs)StyleSheet.CreateWidget(client, -1, typeof(Tabs), null, string.Empty, typeof(string), true, id, new ChangeHandler(value_Changed));

                        AddDictionaryEntries(stringListAttrib);

                        foreach (string item in list)
                        {
                            tabs.Add(item);
                        }

                        tabs.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Content);
                        tabs.Selected = DisplayFromValue(dataObject.ToString());
                    }
                    else
                    {
                        tabs.ReadProtect = ReadProtect;
                        tabs.Selected = DisplayFromValue(dataObject.ToString());
                    }
                }
            }
        }

        void value_Changed(Node editor, ChangeDetails change)
        {
            object dataContext = ActiveDataContext;
            bool prevent = false;

            if (dataContext != null && String.Empty != Binding)
            {
                object value_o = null;
                if (editor is Combo)
                {
                    value_o = ((Combo)editor).Selected;
                }
                else
                {
                    value_o = ((Tabs)editor).Selected;
                }

                // A null selection is stored as an empty string, mapped back through the
                // dictionary if there is one.
                string value = ValueFromDisplay(value_o != null ? value_o.ToString() : String.Empty);

                DataBinding.SetProperty(dataContext, Binding, value, out prevent);
            }

            // Change notification runs even when there is no data context, or when SetProperty set
            // "prevent".
            NotifyChange(change);
        }
    }
}
