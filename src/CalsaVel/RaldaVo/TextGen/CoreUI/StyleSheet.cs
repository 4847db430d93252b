using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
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

            internal List<KeyValuePair<string, string>> Properties { get; private set; }

            public bool IsMatch(Node context, Type type, string id)
            {
                return Matches(Class, type != null ? type.Name : string.Empty) && Matches(Id, id ?? string.Empty);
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
        /// Creates a widget of type with the skin the stylesheet gives it, puts it into parent at index
        /// (-1 appends), binds it to binding in dataContext and hooks changeHandler to its changes. A
        /// widget that may not write its value is read-protected.
        /// </summary>
        public Widget CreateWidget(Node parent, int index, Type type, object dataContext, string binding, Type bindingType, bool writeable, string id, Editor.ChangeHandler changeHandler)
        {
            string skin = GetSkin(parent, type, id);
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
    }
}
