using System.Collections.Generic;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    public partial class Timeline
    {
        /// <summary>
        /// Keeping rows bound by index paths in step with the lists they point into. All of these
        /// work on this row and its descendants and return the number of rows they changed.
        /// </summary>
        public partial class Row
        {
            /// <summary>
            /// Shifts by delta the element index that follows listPath in every enabled row bound
            /// at or below "listPath.[i]" with i &gt;= fromIndex: after an insert at n call it with
            /// (n, +1), after a removal of n with (n + 1, -1) (or (n, -1) once n's rows are gone).
            /// </summary>
            public int RippleIndices(string listPath, int fromIndex, int delta)
            {
                return Ripple(listPath, fromIndex, delta, null);
            }

            /// <summary>
            /// Rebinds rows at or below "listPath.[oldIndex]" to "listPath.[newIndex]", disabled
            /// ones included; e.g. a template row saved with index -1 is placed at its new index.
            /// </summary>
            public int ReplaceIndices(string listPath, int oldIndex, int newIndex)
            {
                int count = 0;
                foreach (Row row in Flatten())
                {
                    int index;
                    int end;
                    if (Paths.TryMatchElement(row.binding, listPath, out index, out end) && index == oldIndex)
                    {
                        row.binding = Paths.ReplaceElement(row.binding, listPath, newIndex, end);
                        count++;
                    }
                }
                return count;
            }

            /// <summary>
            /// Parks the enabled rows bound at or below editBase (the element being deleted) under
            /// key: they are disabled, keep their binding and are skipped by ripples until EnableRow
            /// brings them back or RemoveDisabledChildRows drops them.
            /// </summary>
            public int DisableRow(string editBase, long key)
            {
                int count = 0;
                foreach (Row row in Flatten())
                {
                    if (row != this && !row.Disabled && Paths.IsAtOrUnder(row.binding, editBase))
                    {
                        row.Disabled = true;
                        row.DisabledKey = key;
                        row.DisabledBase = editBase;
                        count++;
                    }
                }
                return count;
            }

            /// <summary>
            /// Brings back the rows parked under key, rebound from the path they were parked from to
            /// newBase, and moves them under the groups of their new path.
            /// </summary>
            public int EnableRow(long key, string newBase)
            {
                List<Row> enabled = new List<Row>();
                foreach (Row row in Flatten())
                {
                    if (row != this && row.Disabled && row.DisabledKey == key && row.DisabledBase != null
                        && Paths.IsAtOrUnder(row.binding, row.DisabledBase))
                    {
                        row.binding = newBase + row.binding.Substring(row.DisabledBase.Length);
                        row.Disabled = false;
                        row.DisabledKey = 0;
                        row.DisabledBase = null;
                        enabled.Add(row);
                    }
                }
                Rehome(enabled, null);
                return enabled.Count;
            }

            /// <summary>
            /// Moves the rows of one list element to another place, as a list move: the element at
            /// fromBase ("list.[a]") is taken out, so the elements after it close up, and put in at
            /// toBase ("list2.[b]", b counted after the removal), so the elements from b on open up.
            /// The two lists may be the same.
            /// </summary>
            public int Move(object dataContext, string fromBase, string toBase)
            {
                string fromList;
                string toList;
                int fromIndex;
                int toIndex;
                if (fromBase == toBase
                    || !Paths.TrySplitElementPath(fromBase, out fromList, out fromIndex)
                    || !Paths.TrySplitElementPath(toBase, out toList, out toIndex))
                {
                    return 0;
                }

                List<Row> moving = new List<Row>();
                foreach (Row row in Flatten())
                {
                    if (row != this && !row.Disabled && Paths.IsAtOrUnder(row.binding, fromBase))
                    {
                        moving.Add(row);
                    }
                }

                HashSet<Row> exclude = new HashSet<Row>(moving);
                int count = Ripple(fromList, fromIndex + 1, -1, exclude);
                count += Ripple(toList, toIndex, +1, exclude);

                foreach (Row row in moving)
                {
                    row.binding = toBase + row.binding.Substring(fromBase.Length);
                }
                Rehome(moving, dataContext);
                return count + moving.Count;
            }

            /// <summary>
            /// Removes the disabled rows (with their descendants) and raises their RemoveNotify.
            /// </summary>
            /// <returns>The number of rows removed.</returns>
            public int RemoveDisabledChildRows()
            {
                int count = 0;
                foreach (Row row in Flatten())
                {
                    if (row != this && row.Disabled && row.parent != null && !row.parent.IsDisabled(true))
                    {
                        count += row.Flatten().Count;
                        row.parent.RemoveChild(row, false, true);
                    }
                }
                return count;
            }

            private int Ripple(string listPath, int fromIndex, int delta, HashSet<Row> exclude)
            {
                int count = 0;
                HashSet<Row> parents = new HashSet<Row>();
                foreach (Row row in Flatten())
                {
                    if (row.Disabled || (exclude != null && exclude.Contains(row)))
                    {
                        continue;
                    }
                    int index;
                    int end;
                    if (Paths.TryMatchElement(row.binding, listPath, out index, out end) && index >= fromIndex)
                    {
                        row.binding = Paths.ReplaceElement(row.binding, listPath, index + delta, end);
                        if (row.parent != null)
                        {
                            parents.Add(row.parent);
                        }
                        count++;
                    }
                }
                foreach (Row parent in parents)
                {
                    parent.SortElements();
                }
                return count;
            }

            /// <summary>
            /// Re-inserts the topmost of rows (whose bindings changed) under the groups of their
            /// bindings.
            /// </summary>
            private void Rehome(List<Row> rows, object dataContext)
            {
                HashSet<Row> set = new HashSet<Row>(rows);
                foreach (Row row in rows)
                {
                    if (row.parent == null || !set.Contains(row.parent))
                    {
                        AddRow(dataContext, row);
                    }
                }
            }

            /// <summary>
            /// Puts the list-element children back in index order; the others keep their places.
            /// </summary>
            private void SortElements()
            {
                List<int> slots = new List<int>();
                List<KeyValuePair<int, Row>> sorted = new List<KeyValuePair<int, Row>>();
                for (int i = 0; i < children.Count; i++)
                {
                    int index;
                    if (children[i].TryGetOwnIndex(out index))
                    {
                        slots.Add(i);
                        sorted.Add(new KeyValuePair<int, Row>(index, children[i]));
                    }
                }

                // Insertion sort, stable: equal indices keep their order.
                for (int i = 1; i < sorted.Count; i++)
                {
                    KeyValuePair<int, Row> item = sorted[i];
                    int j = i - 1;
                    while (j >= 0 && sorted[j].Key > item.Key)
                    {
                        sorted[j + 1] = sorted[j];
                        j--;
                    }
                    sorted[j + 1] = item;
                }

                List<Row> order = new List<Row>(children);
                bool changed = false;
                for (int i = 0; i < slots.Count; i++)
                {
                    if (order[slots[i]] != sorted[i].Value)
                    {
                        order[slots[i]] = sorted[i].Value;
                        changed = true;
                    }
                }
                if (changed)
                {
                    children.Clear();
                    foreach (Row row in order)
                    {
                        children.Add(row);
                    }
                }
            }
        }
    }
}
