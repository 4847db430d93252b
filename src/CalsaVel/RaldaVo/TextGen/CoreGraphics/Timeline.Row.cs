using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    public partial class Timeline
    {
        /// <summary>
        /// A row of the timeline, bound to a property path (<see cref="Binding"/>) of an object
        /// (<see cref="DataContext"/>). This class is the group row; ValueRow and KeyframeRow animate
        /// properties. Every row keeps its full path, e.g. "MetaTextNodes.[0].EdTransform.Rotation".
        /// </summary>
        [XmlType("TimelineRow")]
        [XmlInclude(typeof(ValueRow))]
        [XmlInclude(typeof(KeyframeRow))]
        public partial class Row : ParamLibrary.IDataContext
        {
            public enum RowType
            {
                Group,
                Parameter,
                Keyframed,
                Value = Parameter,
                Keyframe = Keyframed,
            }

            public enum WalkOrder
            {
                /// <summary>Depth first, each row before its children, as the rows are shown.</summary>
                Visual,
            }

            public delegate void NodeHandler(Row row, double time, params object[] args);

            public delegate void RemoveNotifyHandler(Row row);

            /// <summary>
            /// Raised when the row leaves its timeline: removed by RemoveRow or RemoveChild, replaced
            /// by AddRow, purged while disabled, or finished (autoRemove rows). Descendants of a
            /// removed row are notified too.
            /// </summary>
            public event RemoveNotifyHandler RemoveNotify;

            private RowCollection children;
            private Row parent;
            private int detachedLevel = -1;
            private object dataContext;
            private string binding = string.Empty;
            private string description = string.Empty;
            private Range range = new Range(0, 1);
            private CascadeSettings cascade = new CascadeSettings();

            public Row()
            {
                children = new RowCollection(this);
                RowHeight = 3.2;
                Expanded = true;
            }

            public virtual RowType Type
            {
                get { return RowType.Group; }
            }

            [XmlIgnore]
            public Row Parent
            {
                get { return parent; }
            }

            public RowCollection Children
            {
                get { return children; }
            }

            /// <summary>
            /// Depth below the root: the root is -1, its children 0, so a text block row
            /// ("MetaTextNodes.[i]", inside the "MetaTextNodes" container) is 1. A removed row keeps
            /// the level it had.
            /// </summary>
            [XmlIgnore]
            public int Level
            {
                get { return parent == null ? detachedLevel : parent.Level + 1; }
            }

            public string Binding
            {
                get { return binding; }
                set { binding = value ?? string.Empty; }
            }

            /// <summary>
            /// The object the binding starts from. Setting it sets it on all descendants too; a row
            /// without one uses its parent's (so a deserialized tree binds once the root's is set).
            /// </summary>
            [XmlIgnore]
            public object DataContext
            {
                get { return dataContext ?? (parent != null ? parent.DataContext : null); }
                set
                {
                    dataContext = value;
                    foreach (Row child in children)
                    {
                        child.DataContext = value;
                    }
                }
            }

            public string Description
            {
                get { return description; }
                set { description = value ?? string.Empty; }
            }

            /// <summary>
            /// Height of the row in em.
            /// </summary>
            public double RowHeight { get; set; }

            public bool Maximized { get; set; }

            public bool Expanded { get; set; }

            /// <summary>
            /// A muted row writes its value at row time 0 instead of the current time.
            /// </summary>
            public bool Muted { get; set; }

            /// <summary>
            /// A disabled row is parked (see DisableRow): it is not evaluated, found or rippled.
            /// </summary>
            public bool Disabled { get; set; }

            /// <summary>
            /// The key a disabled row was parked under.
            /// </summary>
            public long DisabledKey { get; set; }

            /// <summary>
            /// The path the row was parked from; EnableRow replaces it with the new one.
            /// </summary>
            public string DisabledBase { get; set; }

            /// <summary>
            /// The row's span within its parent's span, both 0..1.
            /// </summary>
            public Range Range
            {
                get { return range; }
                set { range = value ?? new Range(0, 1); }
            }

            public CascadeSettings Cascade
            {
                get { return cascade; }
                set { cascade = value ?? new CascadeSettings(); }
            }

            /// <summary>
            /// A group row for a list property ("MetaTextNodes"), or the root: it is not shown, and
            /// its children appear one level up.
            /// </summary>
            public bool IsContainer
            {
                get { return Type == RowType.Group && !IsListItem; }
            }

            public bool IsLeaf
            {
                get { return Type != RowType.Group; }
            }

            /// <summary>
            /// True when an ancestor is collapsed.
            /// </summary>
            public bool IsHidden
            {
                get
                {
                    for (Row row = parent; row != null; row = row.parent)
                    {
                        if (!row.Expanded)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }

            /// <summary>
            /// A group row for one element of a list ("MetaTextNodes.[0]").
            /// </summary>
            public bool IsListItem
            {
                get { return Type == RowType.Group && Paths.EndsWithElement(binding); }
            }

            public bool IsCascadeable
            {
                get { return IsListItem; }
            }

            public void Walk(double time, NodeHandler handler, WalkOrder order, params object[] args)
            {
                foreach (Row row in Flatten())
                {
                    handler(row, time, args);
                }
            }

            public bool IsDisabled(bool inherited)
            {
                if (Disabled)
                {
                    return true;
                }
                return inherited && parent != null && parent.IsDisabled(true);
            }

            public bool IsMuted(bool inherited)
            {
                if (Muted)
                {
                    return true;
                }
                return inherited && parent != null && parent.IsMuted(true);
            }

            public bool IsDescendantOf(Row ancestor)
            {
                for (Row row = parent; row != null; row = row.parent)
                {
                    if (row == ancestor)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// The row's span as a fraction of relativeTo's span (null: of the whole timeline),
            /// composing the Ranges of the row and its ancestors below relativeTo.
            /// </summary>
            /// <param name="parentSpan">
            /// Leave the row's own Range out: the span the row is laid out in, which is what a
            /// row's editor covers (a text block row's range editor spans its parent's span).
            /// </param>
            public Range GetRelativeRange(Row relativeTo, bool parentSpan)
            {
                double start = 0;
                double length = 1;
                for (Row row = parentSpan ? parent : this; row != null && row != relativeTo; row = row.parent)
                {
                    start = row.range.Start + start * row.range.Length;
                    length *= row.range.Length;
                }
                return new Range(start, length);
            }

            /// <summary>
            /// Maps time (0..1 within the span given by GetRelativeRange with the same arguments) to
            /// relativeTo's time.
            /// </summary>
            public double GetRelativeTime(double time, Row relativeTo, bool parentSpan)
            {
                Range span = GetRelativeRange(relativeTo, parentSpan);
                return span.Start + time * span.Length;
            }

            /// <summary>
            /// Removes child (with its descendants) and returns it; null when it is not a child.
            /// </summary>
            /// <param name="restoreValue">First write the rows' initial values back.</param>
            /// <param name="notify">Raise RemoveNotify on the removed rows.</param>
            public Row RemoveChild(Row child, bool restoreValue, bool notify)
            {
                if (child == null || child.parent != this)
                {
                    return null;
                }

                List<Row> removed = child.Flatten();
                if (restoreValue)
                {
                    foreach (Row row in removed)
                    {
                        if (!row.IsDisabled(true))
                        {
                            row.Restore();
                        }
                    }
                }

                children.Remove(child);

                if (notify)
                {
                    foreach (Row row in removed)
                    {
                        row.OnRemoved();
                    }
                }
                return child;
            }

            /// <summary>
            /// A deep copy without parent or RemoveNotify handlers; it keeps the DataContext.
            /// </summary>
            public virtual Row Clone()
            {
                Row copy = (Row)MemberwiseClone();
                copy.parent = null;
                copy.detachedLevel = -1;
                copy.RemoveNotify = null;
                copy.range = range.Clone();
                copy.cascade = new CascadeSettings { Enabled = cascade.Enabled };
                copy.children = new RowCollection(copy);
                foreach (Row child in children)
                {
                    copy.children.Add(child.Clone());
                }
                return copy;
            }

            /// <summary>
            /// The enabled row of this subtree (this one excluded) bound to dataContext (by
            /// reference) and path; without recursive only the children are searched.
            /// </summary>
            public Row FindRow(object dataContext, string path, bool recursive)
            {
                path = path ?? string.Empty;
                IEnumerable<Row> candidates = recursive ? (IEnumerable<Row>)Flatten() : children;
                foreach (Row row in candidates)
                {
                    if (row != this && !row.Disabled && row.binding == path && ReferenceEquals(row.DataContext, dataContext))
                    {
                        return row;
                    }
                }
                return null;
            }

            /// <summary>
            /// Removes the row found by FindRow and raises RemoveNotify on it and its descendants.
            /// </summary>
            public bool RemoveRow(object dataContext, string path, bool recursive, bool restoreValue)
            {
                Row row = FindRow(dataContext, path, recursive);
                if (row == null)
                {
                    return false;
                }
                row.parent.RemoveChild(row, restoreValue, true);
                return true;
            }

            /// <summary>
            /// Puts row (with its descendants) into this tree at the place its Binding asks for,
            /// creating missing groups (see Timeline.AddRow). An enabled row already bound to the same
            /// object and path is replaced. dataContext, when not null, is set on the row first.
            /// </summary>
            public Row AddRow(object dataContext, Row row)
            {
                if (row == null)
                {
                    return null;
                }
                if (dataContext != null)
                {
                    row.DataContext = dataContext;
                }
                object context = row.DataContext;

                Row existing = FindRow(context, row.binding, true);
                if (existing != null && existing != row)
                {
                    existing.parent.RemoveChild(existing, false, true);
                }

                Row target = EnsureGroups(context, row.binding);
                if (row.parent != null)
                {
                    row.parent.children.Remove(row);
                }
                target.InsertChild(row);
                row.ComputeDescription();
                return row;
            }

            /// <summary>
            /// True when a row of this subtree can cascade and has cascading switched on.
            /// </summary>
            public bool HasCascadingRows()
            {
                foreach (Row row in Flatten())
                {
                    if (row.IsCascadeable && row.cascade.Enabled)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Recomputes Description from the bound objects: a list element shows its
            /// "ContextDescription" when it has one, else its 1-based index; a container or property
            /// shows the DisplayAttribute name of the property, else the path below its group.
            /// </summary>
            public void UpdateDescriptions(bool recursive)
            {
                if (!Disabled)
                {
                    ComputeDescription();
                }
                if (recursive)
                {
                    foreach (Row child in children)
                    {
                        child.UpdateDescriptions(true);
                    }
                }
            }

            /// <summary>
            /// This row and its descendants, each before its children.
            /// </summary>
            internal List<Row> Flatten()
            {
                List<Row> rows = new List<Row>();
                Collect(rows);
                return rows;
            }

            /// <summary>
            /// Writes the value at row-local time onto the bound object.
            /// </summary>
            /// <returns>Whether the property value changed.</returns>
            internal virtual bool Apply(double localTime)
            {
                return false;
            }

            /// <summary>
            /// Writes the row's initial value onto the bound object.
            /// </summary>
            internal virtual void Restore()
            {
            }

            /// <summary>
            /// The latest row-local time at which the row's value changes; NaN when it never does.
            /// </summary>
            internal virtual double LastKeyTime
            {
                get { return double.NaN; }
            }

            internal static Row CreateFor(object dataContext, string path)
            {
                Row row;
                if (path.Length == 0 || Paths.EndsWithElement(path))
                {
                    row = new Row();
                }
                else
                {
                    Type type = dataContext != null ? new DataBinding.PropertyChain(dataContext, path).LastPropertyType : null;
                    if (type == null || IsNumeric(type))
                    {
                        row = new ValueRow();
                    }
                    else
                    {
                        row = new KeyframeRow();
                    }
                }
                row.binding = path;
                row.dataContext = dataContext;
                ValueRow valueRow = row as ValueRow;
                if (valueRow != null)
                {
                    valueRow.InitializeValue();
                }
                return row;
            }

            /// <summary>
            /// Adds child: list elements in index order among their siblings, other rows last.
            /// </summary>
            internal void InsertChild(Row child)
            {
                int index;
                if (child.TryGetOwnIndex(out index))
                {
                    for (int i = 0; i < children.Count; i++)
                    {
                        int other;
                        if (children[i].TryGetOwnIndex(out other) && other > index)
                        {
                            children.Insert(i, child);
                            return;
                        }
                    }
                }
                children.Add(child);
            }

            internal void ComputeDescription()
            {
                object context = DataContext;
                if (context == null || binding.Length == 0)
                {
                    return;
                }

                List<string> segments = Paths.Split(binding);
                string last = segments[segments.Count - 1];
                if (Paths.IsElement(last))
                {
                    object item = DataBinding.GetProperty(context, binding);
                    string text = item != null ? DataBinding.GetProperty(item, "ContextDescription") as string : null;
                    int index;
                    if (string.IsNullOrEmpty(text))
                    {
                        text = Paths.TryGetIndex(last, out index)
                            ? (index + 1).ToString(CultureInfo.InvariantCulture)
                            : last.Substring(1, last.Length - 2).Trim('"');
                    }
                    description = text;
                    return;
                }

                DisplayAttribute display = DataBinding.GetAttribute(context, binding, typeof(DisplayAttribute)) as DisplayAttribute;
                if (display != null && !string.IsNullOrEmpty(display.DisplayName))
                {
                    object owner = DataBinding.GetPropertyParent(context, binding);
                    description = ResManager.GetDisplayString(owner != null ? owner.GetType() : null, display.DisplayName);
                    return;
                }

                string groupPath = parent != null ? parent.binding : string.Empty;
                description = groupPath.Length > 0 && binding.StartsWith(groupPath + ".", StringComparison.Ordinal)
                    ? binding.Substring(groupPath.Length + 1)
                    : binding;
            }

            private static bool IsNumeric(Type type)
            {
                type = Nullable.GetUnderlyingType(type) ?? type;
                switch (System.Type.GetTypeCode(type))
                {
                    case TypeCode.Byte:
                    case TypeCode.SByte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                    case TypeCode.UInt64:
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return !type.IsEnum;
                    default:
                        return false;
                }
            }

            private void Collect(List<Row> rows)
            {
                rows.Add(this);
                foreach (Row child in children)
                {
                    child.Collect(rows);
                }
            }

            private void OnRemoved()
            {
                RemoveNotifyHandler handler = RemoveNotify;
                if (handler != null)
                {
                    handler(this);
                }
            }

            private bool TryGetOwnIndex(out int index)
            {
                index = 0;
                List<string> segments = Paths.Split(binding);
                return segments.Count > 0 && Paths.TryGetIndex(segments[segments.Count - 1], out index);
            }

            /// <summary>
            /// The group row under which a row bound to path belongs, created with its containers
            /// where missing.
            /// </summary>
            private Row EnsureGroups(object context, string path)
            {
                Row target = this;
                List<string> segments = Paths.Split(path);
                for (int i = 0; i < segments.Count - 1; i++)
                {
                    if (!Paths.IsElement(segments[i]))
                    {
                        continue;
                    }
                    if (i > 0)
                    {
                        target = target.EnsureChildGroup(context, Paths.Join(segments, i));
                    }
                    target = target.EnsureChildGroup(context, Paths.Join(segments, i + 1));
                }
                if (segments.Count > 1 && Paths.IsElement(segments[segments.Count - 1]))
                {
                    target = target.EnsureChildGroup(context, Paths.Join(segments, segments.Count - 1));
                }
                return target;
            }

            private Row EnsureChildGroup(object context, string path)
            {
                foreach (Row child in children)
                {
                    if (!child.Disabled && child.binding == path && ReferenceEquals(child.DataContext, context))
                    {
                        return child;
                    }
                }
                Row group = new Row();
                group.binding = path;
                group.dataContext = context;
                InsertChild(group);
                group.ComputeDescription();
                return group;
            }

            /// <summary>
            /// Cascade settings of a group row: whether its animation cascades over the elements
            /// below it.
            /// </summary>
            public class CascadeSettings
            {
                [Display("Enabled", 0)]
                public bool Enabled { get; set; }
            }

            /// <summary>
            /// The children of a row; adding a row makes this collection's owner its parent.
            /// </summary>
            public class RowCollection : System.Collections.ObjectModel.Collection<Row>
            {
                private readonly Row owner;

                public RowCollection()
                {
                }

                internal RowCollection(Row owner)
                {
                    this.owner = owner;
                }

                protected override void InsertItem(int index, Row item)
                {
                    Attach(item);
                    base.InsertItem(index, item);
                }

                protected override void SetItem(int index, Row item)
                {
                    Detach(this[index]);
                    Attach(item);
                    base.SetItem(index, item);
                }

                protected override void RemoveItem(int index)
                {
                    Detach(this[index]);
                    base.RemoveItem(index);
                }

                protected override void ClearItems()
                {
                    foreach (Row row in this)
                    {
                        Detach(row);
                    }
                    base.ClearItems();
                }

                private void Attach(Row item)
                {
                    if (item == null)
                    {
                        throw new ArgumentNullException("item");
                    }
                    if (item.parent != null && item.parent != owner)
                    {
                        item.parent.children.Remove(item);
                    }
                    item.parent = owner;
                }

                private void Detach(Row item)
                {
                    if (item != null && item.parent == owner)
                    {
                        item.detachedLevel = item.Level;
                        item.parent = null;
                    }
                }
            }
        }
    }
}
