/*
 * Turns the basic shapes of an SVG file embedded with the skins into PathNode children of a target
 * node. ImportInto loads the document and reads its viewBox. It then visits every element at any
 * depth in document order. Shape builds a GraphicsPath for the element kinds it knows and returns
 * null for the rest, which are skipped. Each shape becomes a PathNode that takes no hits, is
 * filled from the element's own fill attribute and has no stroke. The result is a flat list under
 * target, whatever the SVG's nesting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using System.Xml;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// An SVG file among the embedded skin files. Imports the filled shapes it holds: path (with the
    /// M, L, H, V, C and Z commands, absolute or relative), rect, circle and polygon elements.
    /// </summary>
    public class SvgImport
    {
        private readonly string path;

        public SvgImport(string path)
        {
            // A leading '#' is stripped, so "#icon.svg" and "icon.svg" open the same resource.
            this.path = path.TrimStart('#');
        }

        public bool Exists(object owner)
        {
            return Skin.OpenResource(path) != null;
        }

        internal void ImportInto(CanvasNode target)
        {
            XmlDocument doc = new XmlDocument();
            using (Stream stream = Skin.OpenResource(path))
            {
                doc.Load(stream);
            }
            RectangleF viewBox = RectangleF.Empty;
            // Split pulls out the numbers whatever the separators, so "0 0 24 24" and "0,0,24,24"
            // both give four values. Any other count leaves the viewBox empty.
            string[] box = Split(doc.DocumentElement.GetAttribute("viewBox"));
            if (box.Length == 4)
            {
                viewBox = new RectangleF(Number(box[0]), Number(box[1]), Number(box[2]), Number(box[3]));
            }
            foreach (XmlElement element in doc.DocumentElement.SelectNodes("//*"))
            {
                GraphicsPath shape = Shape(element);
                if (shape == null)
                {
                    continue;
                }
                PathNode node = new PathNode();
                node.Path = shape;
                node.ViewBox = viewBox;
                node.HitTarget = false;
                string fill = element.GetAttribute("fill");
                XmlColor color = new XmlColor();
                // An empty fill attribute falls back to the fixed colour string here. "none" is
                // dealt with on the next line.
                color.DisplayString = fill.Length > 0 && fill != "none" ? fill : "#FF000000";
                // Fill "none" gives a transparent fill. The stroke is transparent with width 0, so
                // only the fill is drawn.
                node.Style = new ShapeNodeStyle(fill == "none" ? Color.Transparent : color.Color, Color.Transparent, 0);
                target.Add(node);
            }
        }

        private static GraphicsPath Shape(XmlElement element)
        {
            GraphicsPath shape = new GraphicsPath();
            switch (element.LocalName)
            {
                case "rect":
                    // Attr reads a missing attribute as 0, so a rect without x or y starts at the
                    // origin.
                    shape.AddRectangle(new RectangleF(Attr(element, "x"), Attr(element, "y"), Attr(element, "width"), Attr(element, "height")));
                    return shape;
                case "circle":
                    float r = Attr(element, "r");
                    // GDI+ takes the bounding box. For example, cx=10, cy=10, r=4 gives an ellipse
                    // at (6,6) that is 8 by 8.
                    shape.AddEllipse(Attr(element, "cx") - r, Attr(element, "cy") - r, 2 * r, 2 * r);
                    return shape;
                case "polygon":
                    string[] v = Split(element.GetAttribute("points"));
                    List<PointF> points = new List<PointF>();
                    // Numbers are read in x,y pairs. An odd last number is dropped.
                    for (int i = 0; i + 1 < v.Length; i += 2)
                    {
                        points.Add(new PointF(Number(v[i]), Number(v[i + 1])));
                    }
                    shape.AddPolygon(points.ToArray());
                    return shape;
                case "path":
                    AddPathData(shape, element.GetAttribute("d"));
                    return shape;
            }
            return null;
        }

        private static void AddPathData(GraphicsPath shape, string data)
        {
            PointF current = PointF.Empty, start = PointF.Empty;
            // Each match is one command letter plus the argument text up to the next command
            // letter. The letter 'e' used in exponents is not a command, so numbers like "1e-3"
            // stay whole.
            foreach (Match m in Regex.Matches(data, @"([MLHVCZmlhvcz])([^MLHVCZmlhvcz]*)"))
            {
                char cmd = m.Groups[1].Value[0];
                // A lowercase letter makes the coordinates relative to the current point.
                bool rel = char.IsLower(cmd);
                string[] a = Split(m.Groups[2].Value);
                int i = 0;
                switch (char.ToUpper(cmd))
                {
                    case 'M':
                        shape.StartFigure();
                        current = start = Point(a, ref i, rel, current);
                        // Extra pairs after the first one in a move are drawn as lines, as SVG
                        // treats them.
                        while (i + 1 < a.Length)
                        {
                            PointF next = Point(a, ref i, rel, current);
                            shape.AddLine(current, next);
                            current = next;
                        }
                        break;
                    case 'L':
                        while (i + 1 < a.Length)
                        {
                            PointF next = Point(a, ref i, rel, current);
                            shape.AddLine(current, next);
                            current = next;
                        }
                        break;
                    case 'H':
                    case 'V':
                        // Each number is its own step. For example, relative "h 5 5" from x=0
                        // draws to x=5 and then to x=10.
                        for (; i < a.Length; i++)
                        {
                            float value = Number(a[i]);
                            PointF next = char.ToUpper(cmd) == 'H'
                                ? new PointF(rel ? current.X + value : value, current.Y)
                                : new PointF(current.X, rel ? current.Y + value : value);
                            shape.AddLine(current, next);
                            current = next;
                        }
                        break;
                    case 'C':
                        // Each curve needs six numbers. All three points of a relative curve use
                        // the same current point, because current changes only after the segment
                        // is added.
                        while (i + 5 < a.Length)
                        {
                            PointF c1 = Point(a, ref i, rel, current), c2 = Point(a, ref i, rel, current), end = Point(a, ref i, rel, current);
                            shape.AddBezier(current, c1, c2, end);
                            current = end;
                        }
                        break;
                    case 'Z':
                        shape.CloseFigure();
                        // Closing returns the current point to the subpath start, so a relative
                        // command that follows is measured from there.
                        current = start;
                        break;
                }
            }
        }

        private static PointF Point(string[] a, ref int i, bool relative, PointF current)
        {
            // Reads a[i] and a[i+1] and moves i past both.
            PointF p = new PointF(Number(a[i]), Number(a[i + 1]));
            i += 2;
            return relative ? new PointF(p.X + current.X, p.Y + current.Y) : p;
        }

        private static float Attr(XmlElement element, string name)
        {
            string value = element.GetAttribute(name);
            return value.Length == 0 ? 0 : Number(value);
        }

        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        private static string[] Split(string text)
        {
            // Picks out signed decimals with optional exponents, so "10-5" gives "10" and "-5". A
            // leading '+' is not matched, so "+3" gives "3".
            return Regex.Matches(text ?? string.Empty, @"-?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?")
                .Cast<Match>().Select(m => m.Value).ToArray();
        }
    }
}
