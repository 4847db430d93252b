/*
 * Lets the user pick a font family name from a combo list, previewing each focused font and
 * restoring the original on cancel. Installed family names are gathered once into a static sorted
 * list shared by every instance. A static list of up to four recent names, loaded from and saved
 * to fontMRU.xml, appears above a "-" entry. Focusing an item writes it to the bound property and
 * keeps the prior value for a cancel, while confirming moves the choice to the front of the recent
 * list and saves it. One lock guards both static lists.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;

using System.Windows.Markup;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    public class FontSelector : StringListEditor
    {
        private static object FontListLock = new Object();

        private static List<string> FontDescriptions = new List<string>();
        private static List<string> FontMRU = new List<string>();

        /// <summary>
        /// Value of the bound property before the first preview of the current popup session; null
        /// means no preview has happened since the last dismissal.
        /// </summary>
        private object initialProperty = null;
        
        public FontSelector(StyleSheet stylesheet, string skin)
            : base(stylesheet, skin)
        {
            lock (FontListLock)
            {
                // Only the first constructor to get here builds the list; the lock keeps
                // concurrent constructors from filling it twice.
                if (FontDescriptions.Count == 0)
                {
                    var culture = System.Globalization.CultureInfo.CurrentCulture;
                    var xmlLang = XmlLanguage.GetLanguage(culture.IetfLanguageTag);

                    foreach (var family in Fonts.SystemFontFamilies)
                    {
                        // Uses the family's name in the current culture's language when it has
                        // one, otherwise its Source.
                        if (family.FamilyNames.ContainsKey(xmlLang))
                        {
                            FontDescriptions.Add(family.FamilyNames[xmlLang]);
                        }
                        else
                        {
                            FontDescriptions.Add(family.Source);
                        }
                    }

                    FontDescriptions.Sort();
                }
            }

            ComboBoxCreated += new StringListEditor.ComboBoxCreatedHander(FontSelector_ComboBoxCreated);
        }

        private void FontSelector_ComboBoxCreated(Combo combo)
        {
            combo.UserFocusChanged += new Combo.UserFocusChangeHandler(FontSelector_UserFocusChanged);
            combo.Dismissed += new Combo.PopupDismissed(FontSelector_Dismissed);
            combo.PopulatePopupList += new Combo.PopulatePopupListHandler(FontSelector_PopulatePopupList);
        }

        /// <summary>
        /// Example: with recent list [Arial, Gone], where Gone is not installed, and fonts [Arial,
        /// Calibri], the popup lists Arial, -, Calibri; Gone is skipped because only installed
        /// names are shown, and Arial is not repeated below the divider.
        /// </summary>
        private void FontSelector_PopulatePopupList(object selected, List<object> list)
        {
            lock (FontListLock)
            {
                list.Clear();

                // The file is read only while the list is empty, so when the load returns null the
                // list stays empty and the load is retried on the next open.
                if (FontMRU.Count == 0)
                {
                    object obj = TitlerEnvironment.LoadConfiguration("fontMRU.xml", typeof(List<string>));
                    if (obj != null)
                    {
                        FontMRU = (List<string>)obj;
                    }
                }

                if (selected != null)
                {
                    // The current selection is moved to the top before listing.
                    InsertIntoMRU(selected.ToString());
                }

                foreach (string s in FontMRU)
                {
                    if (FontDescriptions.Contains(s))
                    {
                        list.Add(s);
                    }
                }

                list.Add("-");

                foreach (string s in FontDescriptions)
                {
                    if (!FontMRU.Contains(s))
                    {
                        list.Add(s);
                    }
                }
            }
        }

        /// <summary>
        /// Inserting E into [A, B, C, D] gives [E, A, B, C], and inserting C into [A, B, C] gives
        /// [C, A, B]. Re-entering the lock when called from PopulatePopupList is allowed because C#
        /// locks are reentrant.
        /// </summary>
        private void InsertIntoMRU(string font)
        {
            lock (FontListLock)
            {
                if (FontMRU.Contains(font))
                {
                    FontMRU.Remove(font);
                }

                FontMRU.Insert(0, font);

                if (FontMRU.Count > 4)
                {
                    FontMRU.RemoveRange(4, FontMRU.Count - 4);
                }
            }
        }

        private void FontSelector_Dismissed(bool cancelled, object selected)
        {
            // After a preview, a cancel writes the original value back; otherwise a non-null
            // selection is recorded and the recent list saved.
            if (cancelled && initialProperty != null)
            {
                DataBinding.SetProperty(ActiveDataContext, Binding, initialProperty);
                NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.None));
            }
            else if (selected != null)
            {
                InsertIntoMRU(selected.ToString());
                TitlerEnvironment.SaveConfiguration("fontMRU.xml", FontMRU);
            }

            initialProperty = null;
        }

        /// <summary>
        /// Only the first preview stores the original, so after many focus changes a cancel still
        /// restores the value from before the popup opened.
        /// </summary>
        private void FontSelector_UserFocusChanged(Object item)
        {
            if (item != null)
            {
                if (initialProperty == null)
                {
                    initialProperty = AttachedProperty;
                }
                
                DataBinding.SetProperty(ActiveDataContext, Binding, item);
                NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Tag));
            }
        }

        public override bool IsSupportedType(Type type)
        {
            // True for string and for any type string is assignable to, such as object.
            return type.IsAssignableFrom(typeof(string));
        }

        public override bool ExternalUpdate(string binding)
        {
            return base.ExternalUpdate(binding);
        }
    }
}
