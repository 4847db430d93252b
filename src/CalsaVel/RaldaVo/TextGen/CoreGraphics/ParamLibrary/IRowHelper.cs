using System;
using System.Collections.Generic;
using System.Drawing;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// Reading and editing the points of an <see cref="IRow"/>. Positions within 1e-9 of a key
    /// count as that key. Colours (XmlColor, XmlColorFloat or Color) are stored as XmlColorFloat copies
    /// and blend linearly between keys; other values hold from their key to the next.
    /// </summary>
    public static class IRowHelper
    {
        private const double SamePosition = 1e-9;
        private const double Gap = 1e-6;

        /// <summary>
        /// The value at position: the first key's value before it, the last key's after it; null
        /// for a row without points. Colours are returned as new XmlColorFloat objects.
        /// </summary>
        public static object GetValue(IRow row, double position)
        {
            SortedList<double, object> points = row.Points;
            if (points.Count == 0)
            {
                return null;
            }

            int index = -1;
            for (int i = 0; i < points.Count && points.Keys[i] <= position + SamePosition; i++)
            {
                index = i;
            }
            if (index < 0)
            {
                return CopyValue(points.Values[0]);
            }
            if (index >= points.Count - 1)
            {
                return CopyValue(points.Values[points.Count - 1]);
            }

            XmlColorFloat a = AsColor(points.Values[index]);
            XmlColorFloat b = AsColor(points.Values[index + 1]);
            double width = points.Keys[index + 1] - points.Keys[index];
            if (a != null && b != null && width > 0)
            {
                float u = (float)Math.Max(0, Math.Min(1, (position - points.Keys[index]) / width));
                return XmlColorFloat.FromArgb(
                    a.Alpha + (b.Alpha - a.Alpha) * u,
                    a.Red + (b.Red - a.Red) * u,
                    a.Green + (b.Green - a.Green) * u,
                    a.Blue + (b.Blue - a.Blue) * u);
            }
            return CopyValue(points.Values[index]);
        }

        /// <summary>
        /// Sets the value of the key at position, adding the key when there is none.
        /// </summary>
        public static void SetValue(IRow row, object value, double position)
        {
            int index = Macro.FindIndexOf(row.Points.Keys, position, SamePosition);
            double key = index >= 0 ? row.Points.Keys[index] : position;
            row.Points[key] = CopyValue(value);
        }

        /// <summary>
        /// Adds a key at position holding the value there, so the row does not change. Null when
        /// a key is already there or the row has no value to copy.
        /// </summary>
        public static KeyValuePair<double, object>? AddPoint(IRow row, double position)
        {
            if (Macro.FindIndexOf(row.Points.Keys, position, SamePosition) >= 0)
            {
                return null;
            }
            object value = GetValue(row, position);
            if (value == null)
            {
                return null;
            }
            row.Points[position] = value;
            return new KeyValuePair<double, object>(position, value);
        }

        /// <summary>
        /// Moves the key at from to to (within min..max) and returns where it went. With clamp it
        /// stays between its neighbours; without, it may pass them (never landing on another key).
        /// A first key locked at the origin does not move, and no key passes it.
        /// </summary>
        public static double MovePoint(IRow row, double from, double to, bool clamp, double min, double max)
        {
            SortedList<double, object> points = row.Points;
            int index = Macro.FindIndexOf(points.Keys, from, SamePosition);
            if (index < 0)
            {
                return from;
            }
            if (row.LockFirstPointAtOrigin && index == 0)
            {
                return points.Keys[0];
            }

            double target = Math.Max(min, Math.Min(max, to));
            if (clamp)
            {
                double low = index > 0 ? Math.Max(min, points.Keys[index - 1] + Gap) : min;
                double high = index < points.Count - 1 ? Math.Min(max, points.Keys[index + 1] - Gap) : max;
                target = low > high ? points.Keys[index] : Math.Max(low, Math.Min(high, target));
            }
            else if (row.LockFirstPointAtOrigin)
            {
                target = Math.Max(target, points.Keys[0] + Gap);
            }

            object value = points.Values[index];
            points.RemoveAt(index);
            double step = to < from ? Gap : -Gap;
            for (int guard = 0; guard < 1000 && Macro.FindIndexOf(points.Keys, target, SamePosition) >= 0; guard++)
            {
                target += step;
            }
            points[target] = value;
            return target;
        }

        internal static XmlColorFloat AsColor(object value)
        {
            XmlColorFloat color = value as XmlColorFloat;
            if (color != null)
            {
                return color;
            }
            XmlColor color8 = value as XmlColor;
            if (color8 != null)
            {
                return color8.XmlColorFloat;
            }
            return value is Color ? XmlColor.FromColor((Color)value).XmlColorFloat : null;
        }

        /// <summary>
        /// Colours as new XmlColorFloat objects; other values as they are.
        /// </summary>
        internal static object CopyValue(object value)
        {
            XmlColorFloat color = AsColor(value);
            return color != null ? XmlColorFloat.FromArgb(color.Alpha, color.Red, color.Green, color.Blue) : value;
        }

        /// <summary>
        /// value in the colour class a property of type wants.
        /// </summary>
        internal static object ConvertTo(object value, Type type)
        {
            XmlColorFloat color = AsColor(value);
            if (color == null)
            {
                return value;
            }
            if (type == typeof(XmlColor))
            {
                return color.XmlColor;
            }
            if (type == typeof(Color))
            {
                return color.Color;
            }
            return XmlColorFloat.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
        }
    }
}
