using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    /// <summary>
    /// Reads and writes values inside an object graph through a path of dot-separated segments:
    /// <list type="bullet">
    /// <item><c>Name</c>: a public instance property of the current object.</item>
    /// <item><c>[3]</c>: element 3 of the current object (a one-dimensional array, an IList or a
    /// type with an int indexer).</item>
    /// <item><c>["Key"]</c>: the element under a string key (an IDictionary or a type with a string
    /// indexer). An unquoted key that is not an integer is taken as a string too.</item>
    /// <item><c>&lt;Name</c>: property Name of the object that owns the previous segment, i.e. a
    /// sibling of it; each further '&lt;' climbs one more level.</item>
    /// </list>
    /// The empty path, and an empty segment, stand for the current object. A path that cannot be
    /// followed (a missing property, a null on the way, an index out of range, a missing key)
    /// makes the getters return null rather than throw.
    /// </summary>
    public class DataBinding
    {
        /// <summary>
        /// The value at path, or null when the path cannot be followed.
        /// </summary>
        public static object GetProperty(object obj, string path)
        {
            PropertyChain chain = new PropertyChain(obj, path);
            return chain.IsResolved ? chain.LastItem.Value : null;
        }

        /// <summary>
        /// The value at path converted to type when it is not one already (for example a float
        /// property read as double). Null when the path cannot be followed or the conversion fails.
        /// </summary>
        public static object GetProperty(object obj, string path, Type type)
        {
            object value = GetProperty(obj, path);
            if (value == null)
            {
                return null;
            }
            object converted;
            return TryConvert(value, type, out converted) ? converted : null;
        }

        public static object SetProperty(object obj, string path, object value)
        {
            return SetProperty(obj, path, value, out _);
        }

        /// <summary>
        /// Stores value in the property (or element) at the end of path, converting it to the
        /// property's type when needed, e.g. the text "12" for an int property. Structs on the way
        /// are written back into their owners so the change reaches the graph.
        /// </summary>
        /// <returns>
        /// The value the property holds afterwards, read back, which may differ from value. When
        /// the value cannot be converted, or the property cannot be written, nothing changes and
        /// the current value is returned. Null when the path cannot be followed.
        /// </returns>
        /// <param name="changed">
        /// Whether the returned value differs (by Equals) from the one held before.
        /// </param>
        public static object SetProperty(object obj, string path, object value, out bool changed)
        {
            changed = false;
            PropertyChain chain = new PropertyChain(obj, path);
            if (!chain.IsResolved)
            {
                return null;
            }

            PropertyChain.Item last = chain.LastItem;
            object before = last.Value;
            object converted;
            if (!last.CanWrite || !TryConvert(value, last.Type, out converted))
            {
                return before;
            }

            try
            {
                last.Write(converted);
            }
            catch (TargetInvocationException e)
            {
                // A setter that refuses the value as badly formed (an unknown colour name) has a
                // value that cannot be converted.
                if (!(e.InnerException is FormatException))
                {
                    throw;
                }
                return before;
            }

            // The write went into a boxed copy when the owner is a struct: store that copy back
            // into its own owner, and so on up while the owners are structs.
            PropertyChain.Item item = last;
            while (item.Parent != null && item.Owner.GetType().IsValueType && item.Parent.CanWrite)
            {
                item.Parent.Write(item.Owner);
                item = item.Parent;
            }

            PropertyChain after = new PropertyChain(obj, path);
            object result = after.IsResolved ? after.LastItem.Value : last.GetProperty(null);
            changed = !Equals(before, result);
            return result;
        }

        /// <summary>
        /// The attributeType attribute on the property at the end of path, including one declared
        /// on an overridden base property. When the property has none and holds an enum value, the
        /// attribute on that enum field. Null otherwise.
        /// </summary>
        public static object GetAttribute(object obj, string path, Type attributeType)
        {
            PropertyChain chain = new PropertyChain(obj, path);
            if (!chain.IsResolved)
            {
                return null;
            }

            PropertyInfo info = chain.LastItem.Info;
            if (info != null)
            {
                System.Attribute[] attributes = System.Attribute.GetCustomAttributes(info, attributeType, true);
                if (attributes.Length > 0)
                {
                    return attributes[0];
                }
            }

            object value = chain.LastItem.Value;
            if (value is Enum)
            {
                FieldInfo field = value.GetType().GetField(value.ToString(), BindingFlags.Public | BindingFlags.Static);
                if (field != null)
                {
                    System.Attribute[] attributes = System.Attribute.GetCustomAttributes(field, attributeType, true);
                    if (attributes.Length > 0)
                    {
                        return attributes[0];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The object that owns the last segment of path. Null for the empty path or when the path
        /// cannot be followed.
        /// </summary>
        public static object GetPropertyParent(object obj, string path)
        {
            PropertyChain chain = new PropertyChain(obj, path);
            return chain.IsResolved && chain.LastItem.Parent != null ? chain.LastItem.Owner : null;
        }

        /// <summary>
        /// The path segment that selects element index, e.g. "[3]".
        /// </summary>
        /// <param name="type">
        /// The element type; the segment does not depend on it, so it may be null.
        /// </param>
        public static string IndexPropertyString(Type type, int index)
        {
            return "[" + index.ToString(CultureInfo.InvariantCulture) + "]";
        }

        /// <summary>
        /// Whether the whole path can be followed from obj. The last property may hold null.
        /// </summary>
        public static bool Exists(object obj, string path)
        {
            return obj != null && new PropertyChain(obj, path).IsResolved;
        }

        /// <summary>
        /// Converts value to target. Null converts to reference and nullable types only.
        /// </summary>
        private static bool TryConvert(object value, Type target, out object result)
        {
            result = value;
            if (target == null || target == typeof(object))
            {
                return true;
            }

            Type type = Nullable.GetUnderlyingType(target) ?? target;
            if (value == null)
            {
                return !target.IsValueType || type != target;
            }
            if (type.IsInstanceOfType(value))
            {
                return true;
            }

            try
            {
                result = ChangeType(value, type);
                return true;
            }
            catch (Exception)
            {
                // Catch-all on purpose: the number converters report bad text as a plain
                // System.Exception, and any failure here means "keep the old value".
                result = null;
                return false;
            }
        }

        private static object ChangeType(object value, Type type)
        {
            if (type.IsEnum && !(value is string) && value is IConvertible)
            {
                return Enum.ToObject(type, value);
            }

            TypeConverter converter = TypeDescriptor.GetConverter(type);
            if (converter.CanConvertFrom(value.GetType()))
            {
                return converter.ConvertFrom(null, CultureInfo.InvariantCulture, value);
            }

            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
            {
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }

            TypeConverter source = TypeDescriptor.GetConverter(value);
            if (source.CanConvertTo(type))
            {
                return source.ConvertTo(null, CultureInfo.InvariantCulture, value, type);
            }

            throw new InvalidCastException("Cannot convert " + value.GetType().FullName + " to " + type.FullName + ".");
        }

        /// <summary>
        /// Uniform access to an IList or an IList&lt;T&gt; whose element type is not known at
        /// compile time.
        /// </summary>
        public class GenericList
        {
            private readonly IListAccess access;

            /// <summary>
            /// Wraps list, which must implement IList or IList&lt;T&gt;. A null list is treated as
            /// an empty list that cannot grow.
            /// </summary>
            public GenericList(object list)
            {
                if (list == null)
                {
                    access = new ListAccess(new object[0]);
                    return;
                }

                IList plain = list as IList;
                if (plain != null)
                {
                    access = new ListAccess(plain);
                    return;
                }

                foreach (Type face in list.GetType().GetInterfaces())
                {
                    if (face.IsGenericType && face.GetGenericTypeDefinition() == typeof(IList<>))
                    {
                        Type accessType = typeof(TypedListAccess<>).MakeGenericType(face.GetGenericArguments()[0]);
                        access = (IListAccess)Activator.CreateInstance(accessType, list);
                        return;
                    }
                }

                throw new ArgumentException("Not a list: " + list.GetType().FullName, "list");
            }

            public int Count
            {
                get { return access.Count; }
            }

            public object GetItem(int index)
            {
                return access.GetItem(index);
            }

            public void Insert(int index, object item)
            {
                access.Insert(index, item);
            }

            public void RemoveAt(int index)
            {
                access.RemoveAt(index);
            }

            private interface IListAccess
            {
                int Count { get; }

                object GetItem(int index);

                void Insert(int index, object item);

                void RemoveAt(int index);
            }

            private sealed class ListAccess : IListAccess
            {
                private readonly IList list;

                public ListAccess(IList list)
                {
                    this.list = list;
                }

                public int Count
                {
                    get { return list.Count; }
                }

                public object GetItem(int index)
                {
                    return list[index];
                }

                public void Insert(int index, object item)
                {
                    list.Insert(index, item);
                }

                public void RemoveAt(int index)
                {
                    list.RemoveAt(index);
                }
            }

            private sealed class TypedListAccess<T> : IListAccess
            {
                private readonly IList<T> list;

                public TypedListAccess(IList<T> list)
                {
                    this.list = list;
                }

                public int Count
                {
                    get { return list.Count; }
                }

                public object GetItem(int index)
                {
                    return list[index];
                }

                public void Insert(int index, object item)
                {
                    list.Insert(index, (T)item);
                }

                public void RemoveAt(int index)
                {
                    list.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// A path followed from an object, one Item per segment.
        /// </summary>
        public class PropertyChain
        {
            private readonly Item last;

            public PropertyChain(object obj, string path)
            {
                List<string> segments = SplitPath(path);
                if (segments == null)
                {
                    return;
                }

                Item current = new Item(obj);
                foreach (string segment in segments)
                {
                    current = Resolve(current, segment);
                    if (current == null)
                    {
                        return;
                    }
                }
                last = current;
            }

            /// <summary>
            /// The item for the last segment (for the empty path, the object itself). When the
            /// path cannot be followed, an item with no Info whose value is null.
            /// </summary>
            public Item LastItem
            {
                get { return last ?? new Item(null); }
            }

            /// <summary>
            /// The declared type of the last property or element (the object's own type for the
            /// empty path); null when the path cannot be followed.
            /// </summary>
            public Type LastPropertyType
            {
                get { return last != null ? last.Type : null; }
            }

            internal bool IsResolved
            {
                get { return last != null; }
            }

            /// <summary>
            /// Splits at dots outside brackets and quotes; null when a bracket or quote is left
            /// open.
            /// </summary>
            private static List<string> SplitPath(string path)
            {
                List<string> segments = new List<string>();
                if (string.IsNullOrEmpty(path))
                {
                    return segments;
                }

                bool inBrackets = false;
                bool inQuotes = false;
                int start = 0;
                for (int i = 0; i < path.Length; i++)
                {
                    char c = path[i];
                    if (inQuotes)
                    {
                        inQuotes = c != '"';
                    }
                    else if (c == '"' && inBrackets)
                    {
                        inQuotes = true;
                    }
                    else if (c == '[')
                    {
                        inBrackets = true;
                    }
                    else if (c == ']')
                    {
                        inBrackets = false;
                    }
                    else if (c == '.' && !inBrackets)
                    {
                        segments.Add(path.Substring(start, i - start));
                        start = i + 1;
                    }
                }
                if (inBrackets || inQuotes)
                {
                    return null;
                }
                segments.Add(path.Substring(start));
                return segments;
            }

            private static Item Resolve(Item current, string segment)
            {
                string name = segment.Trim();
                while (name.StartsWith("<", StringComparison.Ordinal))
                {
                    current = current.Parent;
                    if (current == null)
                    {
                        return null;
                    }
                    name = name.Substring(1).TrimStart();
                }
                if (name.Length == 0)
                {
                    return current;
                }
                if (current.Value == null)
                {
                    return null;
                }

                if (name[0] == '[')
                {
                    if (name[name.Length - 1] != ']')
                    {
                        return null;
                    }
                    return Item.ForElement(current, ParseKey(name.Substring(1, name.Length - 2).Trim()));
                }
                return Item.ForProperty(current, name);
            }

            private static object ParseKey(string text)
            {
                if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
                {
                    return text.Substring(1, text.Length - 2);
                }
                int index;
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
                {
                    return index;
                }
                return text;
            }

            /// <summary>
            /// One step of a chain: a property, or an element, of the value of the previous step.
            /// </summary>
            public class Item
            {
                private const BindingFlags DeclaredPublic =
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;

                private readonly Access access;
                private readonly object key;

                internal Item(object root)
                {
                    access = Access.Root;
                    Value = root;
                    Type = root != null ? root.GetType() : null;
                }

                private Item(Item parent, Access access, PropertyInfo info, object key, Type type)
                {
                    Parent = parent;
                    this.access = access;
                    Info = info;
                    this.key = key;
                    Type = type;
                    Value = Read();
                }

                private enum Access
                {
                    Root,
                    Property,
                    Indexer,
                    Array,
                    List,
                    Dictionary,
                }

                /// <summary>
                /// The property read by this step: a named property or an indexer. Null for the
                /// object itself and for elements reached through an array, IList or IDictionary.
                /// </summary>
                public PropertyInfo Info { get; }

                /// <summary>
                /// The step whose value owns this one; null for the object itself.
                /// </summary>
                internal Item Parent { get; }

                internal object Owner
                {
                    get { return Parent.Value; }
                }

                /// <summary>
                /// The value read when the chain was resolved.
                /// </summary>
                internal object Value { get; }

                internal Type Type { get; }

                internal bool CanWrite
                {
                    get
                    {
                        switch (access)
                        {
                            case Access.Property:
                            case Access.Indexer:
                                return Info.GetSetMethod() != null;
                            case Access.Array:
                                return true;
                            case Access.List:
                                return !((IList)Owner).IsReadOnly;
                            case Access.Dictionary:
                                return !((IDictionary)Owner).IsReadOnly;
                            default:
                                return false;
                        }
                    }
                }

                /// <summary>
                /// Reads this step's value now. With a non-null index, reads the element of that
                /// value at index (an int or a string key) instead, or null when there is none.
                /// </summary>
                public object GetProperty(object index)
                {
                    object value = Read();
                    if (index == null)
                    {
                        return value;
                    }
                    if (value == null)
                    {
                        return null;
                    }
                    Item element = ForElement(new Item(value), index);
                    return element != null ? element.Value : null;
                }

                internal static Item ForProperty(Item parent, string name)
                {
                    PropertyInfo info = FindProperty(parent.Value.GetType(), name);
                    if (info == null || info.GetGetMethod() == null)
                    {
                        return null;
                    }
                    return Create(parent, Access.Property, info, null, info.PropertyType);
                }

                internal static Item ForElement(Item parent, object key)
                {
                    object owner = parent.Value;
                    if (key is int)
                    {
                        int index = (int)key;
                        Array array = owner as Array;
                        if (array != null)
                        {
                            if (array.Rank != 1 || index < 0 || index >= array.Length)
                            {
                                return null;
                            }
                            return Create(parent, Access.Array, null, key, owner.GetType().GetElementType());
                        }
                        ICollection collection = owner as ICollection;
                        if (collection != null && (index < 0 || index >= collection.Count))
                        {
                            return null;
                        }
                    }
                    else
                    {
                        IDictionary dictionary = owner as IDictionary;
                        if (dictionary != null && !dictionary.Contains(key))
                        {
                            return null;
                        }
                    }

                    PropertyInfo indexer = FindIndexer(owner.GetType(), key.GetType());
                    if (indexer != null)
                    {
                        return Create(parent, Access.Indexer, indexer, key, indexer.PropertyType);
                    }
                    if (key is int && owner is IList)
                    {
                        return Create(parent, Access.List, null, key, typeof(object));
                    }
                    if (owner is IDictionary)
                    {
                        return Create(parent, Access.Dictionary, null, key, typeof(object));
                    }
                    return null;
                }

                internal void Write(object value)
                {
                    switch (access)
                    {
                        case Access.Property:
                            Info.SetValue(Owner, value, null);
                            break;
                        case Access.Indexer:
                            Info.SetValue(Owner, value, new object[] { key });
                            break;
                        case Access.Array:
                            ((Array)Owner).SetValue(value, (int)key);
                            break;
                        case Access.List:
                            ((IList)Owner)[(int)key] = value;
                            break;
                        case Access.Dictionary:
                            ((IDictionary)Owner)[key] = value;
                            break;
                        default:
                            throw new InvalidOperationException("The object at the root of a path cannot be replaced.");
                    }
                }

                /// <summary>
                /// Null when reading fails, e.g. an indexer that throws for a missing key.
                /// </summary>
                private static Item Create(Item parent, Access access, PropertyInfo info, object key, Type type)
                {
                    try
                    {
                        return new Item(parent, access, info, key, type);
                    }
                    catch (TargetInvocationException)
                    {
                        return null;
                    }
                }

                /// <summary>
                /// The most derived public instance property called name, so a property hidden
                /// with "new" does not make the lookup ambiguous.
                /// </summary>
                private static PropertyInfo FindProperty(Type type, string name)
                {
                    for (Type t = type; t != null; t = t.BaseType)
                    {
                        foreach (PropertyInfo info in t.GetProperties(DeclaredPublic))
                        {
                            if (info.Name == name && info.GetIndexParameters().Length == 0)
                            {
                                return info;
                            }
                        }
                    }
                    return null;
                }

                private static PropertyInfo FindIndexer(Type type, Type keyType)
                {
                    for (Type t = type; t != null; t = t.BaseType)
                    {
                        foreach (PropertyInfo info in t.GetProperties(DeclaredPublic))
                        {
                            ParameterInfo[] parameters = info.GetIndexParameters();
                            if (parameters.Length == 1 && parameters[0].ParameterType == keyType
                                && info.GetGetMethod() != null)
                            {
                                return info;
                            }
                        }
                    }
                    return null;
                }

                private object Read()
                {
                    switch (access)
                    {
                        case Access.Property:
                            return Info.GetValue(Owner, null);
                        case Access.Indexer:
                            return Info.GetValue(Owner, new object[] { key });
                        case Access.Array:
                            return ((Array)Owner).GetValue((int)key);
                        case Access.List:
                            return ((IList)Owner)[(int)key];
                        case Access.Dictionary:
                            return ((IDictionary)Owner)[key];
                        default:
                            return Value;
                    }
                }
            }
        }
    }
}
