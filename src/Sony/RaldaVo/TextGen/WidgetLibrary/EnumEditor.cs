/*
 * EnumEditor edits an enum-typed bound property through a Combo filled with display names of the
 * enum's fields. A display name comes from a DisplayAttribute on the enum field. Failing that,
 * when the bound property's DisplayAttribute sets LookupEnumDisplayName, it comes from a resource
 * lookup by field name; otherwise it is the raw field name. On a data context change the combo is
 * built or reused and given the current value. A combo change maps the display name back to a
 * field name and writes it to the binding, while ExternalUpdate brings outside changes back into
 * the combo.
 */
using System;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CorePrimitives;
using System.Windows.Forms;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using System.Reflection;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public class EnumEditor : Editor
    {
        /// <summary>
        /// A null or empty skin name falls back to "#fullclient.xml".
        /// </summary>
        public EnumEditor(StyleSheet stylesheet, string skin)
            : base(stylesheet, (skin == null || skin == string.Empty) ? "#fullclient.xml" : skin)
        {
        }

        public override bool IsSupportedType(Type type)
        {
            return type.IsEnum;
        }

        /// <summary>
        /// Returns an empty string when enumstring names no field of type, e.g. for a combined
        /// flags value whose ToString is "A, B".
        /// </summary>
        private string GetFriendlyName(Type type, string enumstring)
        {
            foreach(FieldInfo fi in type.GetFields() )
            {
                if (enumstring == fi.Name)
                {
                    DisplayAttribute[] attrib = ((DisplayAttribute[])fi.GetCustomAttributes(typeof(DisplayAttribute), true));
                    if ( (attrib != null) && (attrib.Length > 0) )
                    {
                        return ResManager.GetDisplayString(type, attrib[0].DisplayName);
                    }

                    //For enums that do no have a resource string individually assigned, and the binding PropertyInfo has the
                    //LookupEnumDisplayName flag set, we use the enum class to look up the display name. 
                    DataBinding.PropertyChain pc = new DataBinding.PropertyChain(ActiveDataContext, Binding);
                    if (pc.LastItem.Info != null)
                    {
                        object[] attribArray = pc.LastItem.Info.GetCustomAttributes(typeof(DisplayAttribute), true);
                        if (attribArray.Length > 0)
                        {
                            DisplayAttribute propInfoDisplayAttribute = (DisplayAttribute)attribArray[0];
                            if (propInfoDisplayAttribute.LookupEnumDisplayName)
                            {
                                return ResManager.GetDisplayString(pc.LastItem.Info.DeclaringType, fi.Name);
                            }
                        }
                    }                     
                    return fi.Name;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Inverts GetFriendlyName by trying every field and returning the first whose display name
        /// equals friendlyName, so two fields sharing a display name map to the earlier one; empty
        /// string when none match.
        /// </summary>
        private string ConvertToEnumString(Type type, string friendlyName)
        {
            foreach (FieldInfo fi in type.GetFields())
            {
                if (GetFriendlyName(type, fi.Name) == friendlyName)
                {
                    return fi.Name;
                }
            }
            return string.Empty;
        }

        public override void OnDataContextChange(bool typechange)
        {
            object dc = ActiveDataContext;
            if ((dc != null) && (string.Empty != Binding))
            {
                object obj = DataBinding.GetProperty(dc, Binding);
                Type type = obj.GetType();
                if (type.IsEnum)
                {
                    CanvasNode client = (CanvasNode)(Skin.FindChildById("client"));

                    if (typechange)
                    {
                        //remove the visuals - will be remade later
                        client.RemoveChildById("combo");
                    }

                    Combo combo = (Combo)client.FindChildById("combo");
                    if (combo == null)
                    {
                        //this is a fresh creation
                        combo = new Combo();
                        combo.Visible = true;

                        //put all the enum values in the combo
                        foreach (FieldInfo fi in type.GetFields())
                        {
                            // Special-name fields such as the enum's value__ backing field are
                            // kept out of the list.
                            if (!fi.IsSpecialName)
                            {
                                combo.Add(GetFriendlyName(type, fi.Name));
                            }
                        }
                        combo.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.Fill);
                        combo.Id = "combo";
                        combo.Changed += new ChangeHandler(combo_Changed);

                        //setting the value
                        combo.Selected = GetFriendlyName(type, obj.ToString());

                        client.Add(combo);
                    }
                    // Applied on every call so the combo follows the editor's read protection,
                    // which also stops the popup through Combo's hit test.
                    combo.ReadProtect = ReadProtect;

                    //now lets set the initial value
                    combo.Selected = GetFriendlyName(type, obj.ToString());

                }
            }
        }

        /// <summary>
        /// A null or empty binding, or one starting with this editor's Binding (so a longer nested
        /// path also matches), refreshes the combo; returns true only when the shown display name
        /// actually changed.
        /// </summary>
        public override bool ExternalUpdate(string binding)
        {
            if ((string.IsNullOrEmpty(binding)) || (binding.StartsWith(Binding)))
            {
                // value updated, lets sync. controls
                object value = AttachedProperty;
                Combo combo = (Combo)(Skin.FindChildById("combo"));
                string stringval = GetFriendlyName(value.GetType(), value.ToString());
                if ((string)combo.Selected != stringval)
                {
                    combo.Selected = stringval;
                    return true;
                }
            }
            return false;
        }

        private void combo_Changed(Node editor, ChangeDetails change)
        {
            object dc = ActiveDataContext;
            bool changed = false;
            if ((dc != null) && (string.Empty != Binding))
            {
                Combo combo = (Combo)(editor);
                object obj = DataBinding.GetProperty(dc, Binding);
                // The enum field name is written as a string; the current property value is read
                // only to learn the enum type.
                DataBinding.SetProperty(dc, Binding, ConvertToEnumString(obj.GetType(), combo.Selected.ToString()), out changed);
            }
            // NotifyChange runs even without a data context, in which case changed stays false.
            NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Update, changed));
        }
    }
}
