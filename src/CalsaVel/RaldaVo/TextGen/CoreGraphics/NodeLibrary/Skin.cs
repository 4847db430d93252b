/*
 * Builds a tree of canvas nodes from an XML skin file embedded in the assembly. Load finds the
 * starting element and runs Build, which walks the XML. Build makes a node for each child element
 * and applies each plain attribute straight away. Attributes that carry tags are set aside, and
 * ApplyTags later picks the winning value for each one and applies only values that changed. Apply
 * turns one name and value pair into a property setting, and ParseValue reads the layout units.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;

using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// The root of a skin: a node tree read from one of the embedded skin files (Skins/*.xml).
    /// Elements: skin and node (containers), rect, text, path, image. An attribute written "name.tag" (or
    /// "name.tag1.tag2") applies only while all those activation tags are on, over the plain value.
    /// </summary>
    public class Skin : CanvasNode
    {
        private class TaggedAttribute
        {
            public CanvasNode Node;
            public string Name;
            public string Value;
            public string[] Tags;
        }

        /// <summary>
        /// Kept in document order, because ApplyTags lets the last matching entry for an attribute
        /// win.
        /// </summary>
        private readonly List<TaggedAttribute> tagged = new List<TaggedAttribute>();
        /// <summary>
        /// Holds the value the skin last set for each node and attribute pair. Build fills it with
        /// the plain values, so ApplyTags does not apply those values a second time.
        /// </summary>
        private readonly Dictionary<KeyValuePair<CanvasNode, string>, string> applied = new Dictionary<KeyValuePair<CanvasNode, string>, string>();
        /// <summary>
        /// Holds each node's untagged values. ApplyTags falls back to these when none of an
        /// attribute's tagged values is active.
        /// </summary>
        private readonly Dictionary<CanvasNode, Dictionary<string, string>> plain = new Dictionary<CanvasNode, Dictionary<string, string>>();

        internal static Stream OpenResource(string file)
        {
            // Resources are named with a "Skins." prefix. A missing resource gives null, which
            // Load turns into an exception and SvgImport.Exists reports as false.
            return typeof(Skin).Assembly.GetManifestResourceStream("Skins." + file);
        }

        /// <summary>
        /// Reads the element with id rootId (the document element when rootId is null) of a skin file.
        /// </summary>
        public static Skin Load(string file, string rootId)
        {
            XmlDocument doc = new XmlDocument();
            using (Stream stream = OpenResource(file))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("No skin named " + file, file);
                }
                doc.Load(stream);
            }
            XmlElement root = doc.DocumentElement;
            // If rootId is null or empty, or the document element already has that id, the
            // document element is used as it is.
            if (!string.IsNullOrEmpty(rootId) && root.GetAttribute("id") != rootId)
            {
                // Searches the whole document and takes the first element whose id attribute
                // matches.
                root = (XmlElement)root.SelectSingleNode("//*[@id='" + rootId + "']");
                if (root == null)
                {
                    throw new InvalidDataException("Skin " + file + " has no element " + rootId);
                }
            }
            Skin skin = new Skin();
            // The Skin object is both the builder and the root node. The starting element's
            // attributes go on the Skin itself, and its name is never passed to Create.
            skin.Build(skin, root);
            skin.ApplyTags(new HashSet<string>());
            return skin;
        }

        private void Build(CanvasNode node, XmlElement element)
        {
            foreach (XmlAttribute attribute in element.Attributes)
            {
                // For example, "fill.hover.pressed" gives the name "fill" and the tags ["hover",
                // "pressed"]. A name with no dot gives a single part and counts as plain.
                string[] parts = attribute.Name.Split('.');
                if (parts.Length > 1)
                {
                    TaggedAttribute t = new TaggedAttribute();
                    t.Node = node;
                    t.Name = parts[0];
                    t.Value = attribute.Value;
                    t.Tags = new string[parts.Length - 1];
                    Array.Copy(parts, 1, t.Tags, 0, t.Tags.Length);
                    tagged.Add(t);
                }
                else
                {
                    if (!plain.ContainsKey(node))
                    {
                        plain[node] = new Dictionary<string, string>();
                    }
                    plain[node][attribute.Name] = attribute.Value;
                    // Seeding applied here means ApplyTags sees this value as already set and
                    // leaves it alone until some tagged value replaces it.
                    applied[new KeyValuePair<CanvasNode, string>(node, attribute.Name)] = attribute.Value;
                    Apply(node, attribute.Name, attribute.Value);
                }
            }
            foreach (XmlNode child in element.ChildNodes)
            {
                XmlElement e = child as XmlElement;
                if (e != null)
                {
                    CanvasNode created = Create(e.Name);
                    // The child is attached before its own attributes and children are read, so
                    // the tree grows depth first in document order.
                    node.Add(created);
                    Build(created, e);
                }
            }
        }

        private static CanvasNode Create(string name)
        {
            switch (name)
            {
                case "node":
                    return new CanvasNode();
                case "rect":
                    return new RectangleNode();
                case "text":
                    return new TextNode();
                case "path":
                    return new PathNode();
                case "image":
                    return new ImageNode();
            }
            // Any element name outside the five in this switch stops the load.
            throw new InvalidDataException("Unknown skin element " + name);
        }

        /// <summary>
        /// Gives each attribute that has tagged values the last of them whose tags are all active, or
        /// else its plain value. Only a value that differs from the one the tags gave before is
        /// applied, so what code sets on a node stays until the tags change that attribute.
        /// </summary>
        public void ApplyTags(ICollection<string> active)
        {
            // Starts each attribute at its plain value, or at null when there is none. Each tagged
            // entry whose tags are all active then overwrites it, so the last match in document
            // order wins.
            Dictionary<KeyValuePair<CanvasNode, string>, string> wanted = new Dictionary<KeyValuePair<CanvasNode, string>, string>();
            foreach (TaggedAttribute t in tagged)
            {
                KeyValuePair<CanvasNode, string> key = new KeyValuePair<CanvasNode, string>(t.Node, t.Name);
                if (!wanted.ContainsKey(key))
                {
                    Dictionary<string, string> values;
                    string value = null;
                    if (plain.TryGetValue(t.Node, out values))
                    {
                        values.TryGetValue(t.Name, out value);
                    }
                    wanted[key] = value;
                }
                // An entry for "fill.a.b" matches only when both "a" and "b" are in active.
                if (Array.TrueForAll(t.Tags, active.Contains))
                {
                    wanted[key] = t.Value;
                }
            }
            bool changed = false;
            foreach (KeyValuePair<KeyValuePair<CanvasNode, string>, string> w in wanted)
            {
                string last;
                applied.TryGetValue(w.Key, out last);
                // A null wanted value, meaning no plain value and no active tag, leaves the
                // attribute with whatever it last had.
                if (w.Value != null && w.Value != last)
                {
                    Apply(w.Key.Key, w.Key.Value, w.Value);
                    applied[w.Key] = w.Value;
                    changed = true;
                }
            }
            // Only a change repaints: a widget may set its tags while being laid out, which
            // happens on every paint, and an unconditional repaint would never let the host idle.
            if (changed)
            {
                Invalidate();
            }
        }

        public int CountTagMatches(string tag)
        {
            // Counts the tagged attribute entries that mention this tag, whatever their other tags
            // are.
            return tagged.FindAll(t => Array.IndexOf(t.Tags, tag) >= 0).Count;
        }

        private static void Apply(CanvasNode node, string name, string value)
        {
            LayoutRectangle cr = node.Box.ContentRectangle;
            TextNode text = node as TextNode;
            switch (name)
            {
                case "id":
                    node.Id = value;
                    break;
                case "left":
                    cr.Left = ParseValue(value);
                    break;
                case "top":
                    cr.Top = ParseValue(value);
                    break;
                case "right":
                    cr.Right = ParseValue(value);
                    break;
                case "bottom":
                    cr.Bottom = ParseValue(value);
                    break;
                case "width":
                    cr.Width = ParseValue(value);
                    break;
                case "height":
                    cr.Height = ParseValue(value);
                    break;
                case "inlined":
                    node.Box.Inlined = bool.Parse(value);
                    break;
                case "visible":
                    node.Visible = bool.Parse(value);
                    break;
                case "autoscroll":
                    node.AutoScroll = bool.Parse(value);
                    break;
                case "clip":
                    node.Clip = bool.Parse(value);
                    break;
                case "clipsides":
                    node.ClipSides = bool.Parse(value);
                    break;
                case "hittarget":
                    node.HitTarget = bool.Parse(value);
                    break;
                case "opacity":
                    // Numbers are read with the invariant culture, so "0.5" parses the same way
                    // under any system locale.
                    node.Opacity = double.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case "fill":
                    StyleOf(node).Fill = ParseColor(value);
                    break;
                case "stroke":
                    StyleOf(node).Stroke = ParseColor(value);
                    break;
                case "strokewidth":
                    StyleOf(node).StrokeWidth = float.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case "radius":
                    ((RectangleNode)node).XRadius = ((RectangleNode)node).YRadius = float.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case "text":
                    text.Text = value;
                    break;
                case "size":
                    // Keeps the font family and style and sets the new size in pixels.
                    text.Font = new Font(text.Font.FontFamily, float.Parse(value, CultureInfo.InvariantCulture), text.Font.Style, GraphicsUnit.Pixel);
                    break;
                case "bold":
                    // Sets the whole style: true gives Bold and false gives Regular, so any other
                    // style flags are dropped.
                    text.Font = new Font(text.Font, bool.Parse(value) ? FontStyle.Bold : FontStyle.Regular);
                    break;
                case "align":
                    // The parse ignores case, so "center" and "Center" both give
                    // StringAlignment.Center.
                    text.HorizontalAlignment = (StringAlignment)Enum.Parse(typeof(StringAlignment), value, true);
                    break;
                case "valign":
                    text.VerticalAlignment = (StringAlignment)Enum.Parse(typeof(StringAlignment), value, true);
                    break;
                default:
                    throw new InvalidDataException("Unknown skin attribute " + name);
            }
        }

        /// <summary>
        /// Creates a default style on first use, so fill, stroke and strokewidth work on nodes that
        /// have no style yet.
        /// </summary>
        private static ShapeNodeStyle StyleOf(CanvasNode node)
        {
            if (node.Style == null)
            {
                node.Style = new ShapeNodeStyle();
            }
            return node.Style;
        }

        /// <summary>
        /// The string goes into DisplayString unchanged, and XmlColor does any conversion.
        /// </summary>
        private static XmlColor ParseColor(string value)
        {
            XmlColor color = new XmlColor();
            color.DisplayString = value;
            return color;
        }

        /// <summary>
        /// "12" or "12px" is in pixels, "1.5em" in ems and "0.5r" a fraction of the parent; an offset
        /// may follow, as in "1r-3" or "1r-1.5em".
        /// </summary>
        internal static LayoutValue ParseValue(string value)
        {
            // Takes the last '-' or '+' that is not at the start. "1r-3" splits into "1r" and
            // "-3", while "-3" (split at 0) is read as a single negative pixel value.
            int split = Math.Max(value.LastIndexOf('-'), value.LastIndexOf('+'));
            if (split > 0)
            {
                LayoutValue main = ParseValue(value.Substring(0, split));
                // The offset keeps its sign. For example, "-1.5em" becomes an Em value of -1.5.
                LayoutValue offset = ParseValue(value.Substring(split));
                return new LayoutValue(main.Value, main.Type, offset.Value, offset.Type);
            }
            LayoutValue.UnitType type = LayoutValue.UnitType.Pixels;
            string number = value.Trim();
            // The unit suffix is removed before the number is parsed, and a value with no suffix
            // stays in pixels. For example, "0.5r" gives a Ratio of 0.5.
            if (number.EndsWith("em"))
            {
                type = LayoutValue.UnitType.Em;
                number = number.Substring(0, number.Length - 2);
            }
            else if (number.EndsWith("r"))
            {
                type = LayoutValue.UnitType.Ratio;
                number = number.Substring(0, number.Length - 1);
            }
            else if (number.EndsWith("px"))
            {
                number = number.Substring(0, number.Length - 2);
            }
            return new LayoutValue(double.Parse(number, CultureInfo.InvariantCulture), type);
        }
    }
}
