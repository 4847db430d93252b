using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// Says which skin a widget of a type and id gets and which properties it sets on it; read from
    /// the embedded file Skins/stylesheet.xml, one element per rule:
    /// &lt;element class="Check" id="label_*" skin="#file.xml" Property="value" .../&gt;.
    /// </summary>
    public class StyleSheet
    {
        /// <summary>
        /// A rule's filters: a type name and a widget id, each with '*' as a wildcard.
        /// </summary>
        public class Element
        {
            public Element(string classFilter, string idFilter)
            {
                Class = classFilter;
                Id = idFilter;
                Properties = new List<KeyValuePair<string, string>>();
            }

            public string Class { get; private set; }

            public string Id { get; private set; }

            internal string Skin { get; set; }

            /// <summary>
            /// A filter on the id of the context node (the widget that creates the one styled),
            /// from the rule's "context" attribute; empty matches any context.
            /// </summary>
            internal string Context { get; set; }

            internal List<KeyValuePair<string, string>> Properties { get; private set; }

            public bool IsMatch(Node context, Type type, string id)
            {
                return Matches(Class, type != null ? type.Name : string.Empty) && Matches(Id, id ?? string.Empty)
                    && Matches(Context, context != null ? context.Id ?? string.Empty : string.Empty);
            }

            private static bool Matches(string filter, string name)
            {
                if (string.IsNullOrEmpty(filter))
                {
                    return true;
                }
                return Regex.IsMatch(name, "^" + Regex.Escape(filter).Replace("\\*", ".*") + "$");
            }
        }

        private readonly List<Element> elements = new List<Element>();

        public StyleSheet()
        {
            EmSize = 12;
            XmlDocument doc = new XmlDocument();
            using (Stream stream = typeof(StyleSheet).Assembly.GetManifestResourceStream("Skins.stylesheet.xml"))
            {
                doc.Load(stream);
            }
            foreach (XmlElement e in doc.DocumentElement.SelectNodes("element"))
            {
                Element element = new Element(e.GetAttribute("class"), e.GetAttribute("id"));
                foreach (XmlAttribute attribute in e.Attributes)
                {
                    if (attribute.Name == "skin")
                    {
                        element.Skin = attribute.Value;
                    }
                    else if (attribute.Name == "context")
                    {
                        element.Context = attribute.Value;
                    }
                    else if (attribute.Name != "class" && attribute.Name != "id")
                    {
                        element.Properties.Add(new KeyValuePair<string, string>(attribute.Name, attribute.Value));
                    }
                }
                elements.Add(element);
            }
        }

        /// <summary>
        /// Pixels in one em.
        /// </summary>
        public double EmSize { get; set; }

        /// <summary>
        /// The skin of the first rule that matches and names one, or "" when none does.
        /// </summary>
        public string GetSkin(Node context, Type type, string id)
        {
            foreach (Element element in elements)
            {
                if (element.Skin != null && element.IsMatch(context, type, id))
                {
                    return element.Skin;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Sets on the widget the properties of every rule that matches it, in the file's order.
        /// </summary>
        public void ApplyStyleSheet(Node context, Widget widget)
        {
            foreach (Element element in elements)
            {
                if (element.IsMatch(context, widget.GetType(), widget.Id))
                {
                    foreach (KeyValuePair<string, string> property in element.Properties)
                    {
                        DataBinding.SetProperty(widget, property.Key, property.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the editor type for a property type; writeable tells whether the property can be set.
        /// </summary>
        public delegate Type EditorFactory(Type type, bool writeable);

        /// <summary>
        /// Runs on a new widget before its data context is set, with the arguments given to the
        /// method that creates it.
        /// </summary>
        public delegate void PostConstructionCallback(Widget widget, params object[] args);

        /// <summary>
        /// Creates a widget of type with the skin the stylesheet gives it, puts it into parent at index
        /// (-1 appends), binds it to binding in dataContext and hooks changeHandler to its changes. A
        /// widget that may not write its value is read-protected.
        /// </summary>
        public Widget CreateWidget(Node parent, int index, Type type, object dataContext, string binding, Type bindingType, bool writeable, string id, Editor.ChangeHandler changeHandler)
        {
            return CreateWidget(parent, index, type, dataContext, binding, bindingType, writeable, id, null, changeHandler, null);
        }

        /// <summary>
        /// As the shorter form, with a skin (the stylesheet's when null or empty) and a callback that
        /// runs before the data context is set.
        /// </summary>
        public Widget CreateWidget(Node parent, int index, Type type, object dataContext, string binding, Type bindingType, bool writeable, string id, string skin, Editor.ChangeHandler changeHandler, PostConstructionCallback callback, params object[] args)
        {
            if (string.IsNullOrEmpty(skin))
            {
                skin = GetSkin(parent, type, id);
            }
            Widget widget;
            ConstructorInfo typed = type.GetConstructor(new Type[] { typeof(StyleSheet), typeof(string), typeof(Type) });
            if (typed != null)
            {
                widget = (Widget)typed.Invoke(new object[] { this, skin, bindingType });
            }
            else if (type.GetConstructor(new Type[] { typeof(StyleSheet), typeof(string) }) != null)
            {
                widget = (Widget)Activator.CreateInstance(type, this, skin);
            }
            else
            {
                widget = (Widget)Activator.CreateInstance(type);
            }
            widget.Id = id;
            widget.Binding = binding;
            parent.Insert(index, widget);
            ApplyStyleSheet(parent, widget);
            widget.ReadProtect = !writeable;
            if (callback != null)
            {
                callback(widget, args);
            }
            if (dataContext != null)
            {
                widget.DataContext = dataContext;
            }
            Editor editor = widget as Editor;
            if (editor != null && changeHandler != null)
            {
                editor.Changed += changeHandler;
            }
            return widget;
        }

        /// <summary>
        /// Creates the label and the editor of one property of dataContext, as its DisplayAttribute
        /// names it; a property whose attribute says not to generate an editor gets none.
        /// </summary>
        public void CreateWidgets(List<Widget> widgets, Node parent, int index, EditorFactory factory, object dataContext, PropertyInfo property, Editor.ChangeHandler changeHandler, PostConstructionCallback callback)
        {
            DisplayAttribute display = (DisplayAttribute)Attribute.GetCustomAttribute(property, typeof(DisplayAttribute), true);
            if (display != null && !display.GenerateEditor)
            {
                return;
            }
            string label = display == null ? property.Name : display.DisplayName.Length == 0 ? string.Empty : ResManager.GetDisplayString(property.DeclaringType, display.DisplayName);
            CreateWidgets(widgets, parent, index, factory, dataContext, property.PropertyType, property.Name, string.Empty, label, property.CanWrite, changeHandler, callback);
        }

        public void CreateWidgets(List<Widget> widgets, Node parent, int index, EditorFactory factory, object dataContext, Type type, string binding, string id, string label, bool writeable, Editor.ChangeHandler changeHandler)
        {
            CreateWidgets(widgets, parent, index, factory, dataContext, type, binding, id, label, writeable, changeHandler, null);
        }

        /// <summary>
        /// Creates a row of a property sheet in parent at index (-1 appends): a label "label_" +
        /// binding with the label text, when there is one, and the editor the factory picks for type,
        /// "editor_" + binding, bound to binding in dataContext (its skin looked up by id when id is
        /// given). A plain editor sits right of its label; an editor of a whole object goes below
        /// it at full width and grows to what it holds. Both are added to widgets when given.
        /// </summary>
        public void CreateWidgets(List<Widget> widgets, Node parent, int index, EditorFactory factory, object dataContext, Type type, string binding, string id, string label, bool writeable, Editor.ChangeHandler changeHandler, PostConstructionCallback callback, params object[] args)
        {
            Type editorType = factory(type, writeable);
            string skin = GetSkin(parent, editorType, string.IsNullOrEmpty(id) ? "editor_" + binding : id);
            Widget editor = CreateWidget(parent, index, editorType, dataContext, binding, type, writeable, "editor_" + binding, skin, changeHandler, callback, args);
            Editor typed = editor as Editor;
            bool whole = typed != null && typed.IsMetaEditor;
            if (!string.IsNullOrEmpty(label))
            {
                string labelId = "label_" + binding;
                CoreGraphics.Node container = editor.Parent;
                Widget labelWidget = new WidgetLibrary.Label(this, GetSkin(parent, typeof(WidgetLibrary.Label), labelId), label, false, true);
                labelWidget.Id = labelId;
                container.Insert(container.Children.IndexOf(editor), labelWidget);
                ApplyStyleSheet(parent, labelWidget);
                labelWidget.Box.ContentRectangle = Row(whole ? 1 : 0.4);
                if (widgets != null)
                {
                    widgets.Add(labelWidget);
                }
            }
            editor.Box.ContentRectangle = whole ? new LayoutRectangle(new LayoutValue(1, LayoutValue.UnitType.Ratio), null) : Row(string.IsNullOrEmpty(label) ? 1 : 0.6);
            editor.Box.Inlined = !whole && !string.IsNullOrEmpty(label);
            if (widgets != null)
            {
                widgets.Add(editor);
            }
        }

        private LayoutRectangle Row(double width)
        {
            LayoutRectangle r = new LayoutRectangle();
            r.Width = new LayoutValue(width, LayoutValue.UnitType.Ratio);
            r.Height = new LayoutValue(1.75, LayoutValue.UnitType.Em);
            return r;
        }

        /// <summary>
        /// Each value of the enum type of value, with its display name.
        /// </summary>
        public Dictionary<object, string> CreateEnumDisplayNameDictionary(object value)
        {
            Dictionary<object, string> names = new Dictionary<object, string>();
            Type type = value.GetType();
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                DisplayAttribute display = (DisplayAttribute)Attribute.GetCustomAttribute(field, typeof(DisplayAttribute));
                names[field.GetValue(null)] = display != null ? ResManager.GetDisplayString(type, display.DisplayName) : field.Name;
            }
            return names;
        }
    }
}
