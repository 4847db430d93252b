/*
 * Holds a row's values in a SortedList keyed by position, and turns them to and from XML. The
 * serializer skips Points and uses SerializedPoints instead, which converts each value through
 * Entry.From on writing and Entry.ToValue on reading. Values Entry cannot hold are dropped on
 * writing, and entries that cannot be turned back into a value are dropped on reading. A round
 * trip therefore keeps only colours, numbers, booleans, strings and enum values. IsEquivalent and
 * Clone treat colours specially through IRowHelper.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// Values of any kind at positions 0..1; a value holds from its position to the next.
    /// </summary>
    [XmlInclude(typeof(GradientRow))]
    public class ObjectRow : IRow
    {
        private SortedList<double, object> points = new SortedList<double, object>();

        [XmlIgnore]
        public SortedList<double, object> Points
        {
            get { return points; }
            // A null assignment becomes an empty list, so Points is never null for the helpers
            // that read it.
            set { points = value ?? new SortedList<double, object>(); }
        }

        /// <summary>
        /// Points in XML form. Colours, numbers, booleans, strings and enum values are kept;
        /// other values are left out.
        /// </summary>
        [XmlArray("Points")]
        [XmlArrayItem("Point")]
        public Entry[] SerializedPoints
        {
            get
            {
                List<Entry> entries = new List<Entry>();
                foreach (KeyValuePair<double, object> pair in points)
                {
                    // Entry.From returns null for a value it cannot write, so such points are
                    // missing from the XML while they stay in memory.
                    Entry entry = Entry.From(pair.Key, pair.Value);
                    if (entry != null)
                    {
                        entries.Add(entry);
                    }
                }
                return entries.ToArray();
            }
            set
            {
                // Assigning replaces the whole list, and a null array leaves the row empty.
                points = new SortedList<double, object>();
                if (value == null)
                {
                    return;
                }
                foreach (Entry entry in value)
                {
                    object item = entry.ToValue();
                    if (item != null)
                    {
                        // The indexer is used instead of Add, so two entries at the same position
                        // keep the later one rather than throwing.
                        points[entry.Position] = item;
                    }
                }
            }
        }

        /// <summary>
        /// Whether the first keyframe stays at the start of the row; the row's property popup edits it.
        /// </summary>
        [CorePrimitives.Display("Lock first key", 0)]
        public bool LockFirstPointAtOrigin { get; set; }

        public virtual bool IsEquivalent(object a, object b)
        {
            if (a == null || b == null)
            {
                // Two nulls are equivalent; a null and a value are not.
                return a == null && b == null;
            }
            XmlColorFloat colorA = IRowHelper.AsColor(a);
            XmlColorFloat colorB = IRowHelper.AsColor(b);
            if (colorA != null && colorB != null)
            {
                // Colours compare by their 8-bit ARGB, so float colours that round to the same
                // 8-bit colour count as the same.
                return colorA.Color.ToArgb() == colorB.Color.ToArgb();
            }
            // Other values use object.Equals, so two boxed doubles of equal value match, but an
            // int 1 and a double 1 do not.
            return Equals(a, b);
        }

        /// <summary>
        /// A copy with its own point list (colour values copied too).
        /// </summary>
        public virtual ObjectRow Clone()
        {
            // MemberwiseClone would share the point list, so the copy gets its own list. Colours
            // are copied by IRowHelper.CopyValue; other values are passed on as they are.
            ObjectRow copy = (ObjectRow)MemberwiseClone();
            copy.points = new SortedList<double, object>();
            foreach (KeyValuePair<double, object> pair in points)
            {
                copy.points.Add(pair.Key, IRowHelper.CopyValue(pair.Value));
            }
            return copy;
        }

        /// <summary>
        /// One point in XML form.
        /// </summary>
        [XmlType("KeyframePoint")]
        public class Entry
        {
            [XmlAttribute]
            public double Position { get; set; }

            /// <summary>
            /// The serializer picks the element name from the runtime type of Value. For example, a
            /// double is written as Number and read back as a double.
            /// </summary>
            [XmlElement("Color", typeof(XmlColorFloat))]
            [XmlElement("Number", typeof(double))]
            [XmlElement("Integer", typeof(int))]
            [XmlElement("Boolean", typeof(bool))]
            [XmlElement("Text", typeof(string))]
            public object Value { get; set; }

            /// <summary>
            /// For an enum value: its type's assembly-qualified name (Value is then the name).
            /// </summary>
            [XmlAttribute]
            public string EnumType { get; set; }

            internal static Entry From(double position, object value)
            {
                Entry entry = new Entry();
                entry.Position = position;
                if (value is Enum)
                {
                    // An enum is stored as its name together with its type, so it can be parsed
                    // back into the same enum type.
                    entry.EnumType = value.GetType().AssemblyQualifiedName;
                    entry.Value = value.ToString();
                }
                else if (value is XmlColorFloat || value is double || value is int || value is bool || value is string)
                {
                    entry.Value = value;
                }
                else if (value is XmlColor)
                {
                    // An XmlColor is written in its float form, so it reads back as an
                    // XmlColorFloat.
                    entry.Value = ((XmlColor)value).XmlColorFloat;
                }
                else
                {
                    return null;
                }
                return entry;
            }

            internal object ToValue()
            {
                // Without EnumType, Value is returned as the serializer read it.
                if (string.IsNullOrEmpty(EnumType))
                {
                    return Value;
                }
                // Passing false makes an unknown type name give null instead of throwing.
                Type type = Type.GetType(EnumType, false);
                if (type == null || !type.IsEnum || !(Value is string))
                {
                    return null;
                }
                try
                {
                    // Enum.Parse throws ArgumentException for a name the enum lacks; that point is
                    // then left out like any other unreadable entry.
                    return Enum.Parse(type, (string)Value);
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }
        }
    }
}
