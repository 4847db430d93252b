using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// Animates properties of objects: a tree of rows (<see cref="RowContainer"/>), each bound to an
    /// object and a property path, evaluated at a time and written back onto the objects.
    /// <para>
    /// Time units: with a finite <see cref="Range"/> (a document of that many seconds) a row works in
    /// row-local time 0..1, its span of the timeline (see <see cref="Row.GetRelativeRange"/>), and
    /// blocks and curve points are placed in that unit. With an infinite Range (the default, used for
    /// UI animations) row time is the timeline time in seconds, so a block made with
    /// <c>new Block(now, 0.25, ...)</c> runs for a quarter second from now.
    /// </para>
    /// </summary>
    public partial class Timeline
    {
        private const double TicksPerSecond = TimeSpan.TicksPerSecond;

        private double range = double.PositiveInfinity;
        private double time;
        private double evaluatedTime = double.NaN;
        private Row rowContainer = new Row();

        /// <summary>
        /// Length of the timeline in seconds; infinite for an open-ended (UI) timeline.
        /// </summary>
        public double Range
        {
            get { return range; }
            set { range = value; }
        }

        /// <summary>
        /// The current time in seconds. Setting it only stores it; UpdateTime or UpdateTick
        /// evaluates the rows.
        /// </summary>
        public double Time
        {
            get { return time; }
            set { time = value; }
        }

        /// <summary>
        /// <see cref="Time"/> in ticks of 100 ns.
        /// </summary>
        [XmlIgnore]
        public long Tick
        {
            get { return (long)Math.Round(time * TicksPerSecond); }
        }

        /// <summary>
        /// The latest time, in seconds, at which some row still changes: the end of the last block
        /// or the last curve point or key. 0 when nothing is animated.
        /// </summary>
        [XmlIgnore]
        public double LastChangeTime
        {
            get
            {
                double last = 0;
                foreach (Row row in rowContainer.Flatten())
                {
                    double local = row.LastKeyTime;
                    if (double.IsNaN(local) || double.IsInfinity(local))
                    {
                        continue;
                    }
                    double t;
                    if (IsOpenEnded)
                    {
                        t = local;
                    }
                    else
                    {
                        Range span = row.GetRelativeRange(null, false);
                        t = (span.Start + local * span.Length) * range;
                    }
                    last = Math.Max(last, t);
                }
                return last;
            }
        }

        /// <summary>
        /// The root row (a group); it is never shown and has Level -1.
        /// </summary>
        public Row RowContainer
        {
            get { return rowContainer; }
            set { rowContainer = value ?? new Row(); }
        }

        private bool IsOpenEnded
        {
            get { return double.IsInfinity(range) || double.IsNaN(range) || range <= 0; }
        }

        public Row AddRow(object dataContext, string path, bool replace)
        {
            return AddRow(dataContext, path, replace, false);
        }

        /// <summary>
        /// Returns the row bound to dataContext and path, creating it when there is none. A path
        /// that ends in an element (<c>MetaTextNodes.[2]</c>) gives a group row, a numeric property a
        /// <see cref="ValueRow"/> (its InitialValue read from the property), anything else a
        /// <see cref="KeyframeRow"/>. The new row still needs its Initialize call.
        /// </summary>
        /// <param name="replace">
        /// Remove an existing row for the same object and path first (raising its RemoveNotify)
        /// instead of returning it.
        /// </param>
        /// <param name="grouped">
        /// Nest the row by the path's list structure: <c>MetaTextNodes.[0].Lines.[2].Opacity</c> goes
        /// under the item group <c>MetaTextNodes.[0].Lines.[2]</c>, inside the (unshown) container
        /// row <c>MetaTextNodes.[0].Lines</c>, inside the item group <c>MetaTextNodes.[0]</c> (Level 1),
        /// inside the container <c>MetaTextNodes</c>. Missing groups are created. Without it the row
        /// is a direct child of the root, as UI animation rows are.
        /// </param>
        public Row AddRow(object dataContext, string path, bool replace, bool grouped)
        {
            path = path ?? string.Empty;
            Row existing = rowContainer.FindRow(dataContext, path, grouped);
            if (existing != null)
            {
                if (!replace)
                {
                    return existing;
                }
                existing.Parent.RemoveChild(existing, false, true);
            }

            Row row = Row.CreateFor(dataContext, path);
            if (grouped)
            {
                rowContainer.AddRow(dataContext, row);
            }
            else
            {
                row.DataContext = dataContext;
                rowContainer.InsertChild(row);
                row.ComputeDescription();
            }
            return row;
        }

        /// <summary>
        /// The enabled row bound to dataContext (by reference) and path; recursive searches the whole
        /// tree, otherwise only the root's children. Null when there is none.
        /// </summary>
        public Row FindRow(object dataContext, string path, bool recursive)
        {
            return rowContainer.FindRow(dataContext, path, recursive);
        }

        /// <summary>
        /// Removes the row found as by FindRow, with its descendants, and raises their RemoveNotify.
        /// </summary>
        /// <param name="restoreValue">First write the rows' initial values back to the objects.</param>
        public bool RemoveRow(object dataContext, string path, bool recursive, bool restoreValue)
        {
            return rowContainer.RemoveRow(dataContext, path, recursive, restoreValue);
        }

        /// <summary>
        /// Sets Time and writes every enabled row's value at that time onto its object. Rows made
        /// with autoRemove whose blocks have all ended get their final value written and are then
        /// removed (raising RemoveNotify). Without force nothing happens when the rows were already
        /// evaluated at this time.
        /// </summary>
        /// <returns>Whether any property value changed.</returns>
        public bool UpdateTime(double time, bool force)
        {
            if (!force && time == evaluatedTime)
            {
                return false;
            }
            this.time = time;
            evaluatedTime = time;

            bool changed = false;
            List<Row> finished = new List<Row>();
            foreach (Row row in rowContainer.Flatten())
            {
                if (row.Parent == null && row != rowContainer)
                {
                    // Removed by a callback during this pass.
                    continue;
                }
                if (row.IsDisabled(true))
                {
                    continue;
                }
                double local = ToRowTime(row, time);
                if (row.Apply(local))
                {
                    changed = true;
                }
                ValueRow valueRow = row as ValueRow;
                if (valueRow != null && valueRow.AutoRemove && local >= valueRow.EndTime)
                {
                    finished.Add(valueRow);
                }
            }

            foreach (Row row in finished)
            {
                if (row.Parent != null)
                {
                    row.Parent.RemoveChild(row, false, true);
                }
            }
            return changed;
        }

        /// <summary>
        /// UpdateTime at tick (100 ns units).
        /// </summary>
        /// <returns>Whether any property value changed.</returns>
        public bool UpdateTick(long tick, bool force)
        {
            return UpdateTime(tick / TicksPerSecond, force);
        }

        /// <summary>
        /// Timeline time to the row's local time: seconds on an open-ended timeline, otherwise the
        /// position within the row's span, 0..1.
        /// </summary>
        private double ToRowTime(Row row, double seconds)
        {
            if (IsOpenEnded)
            {
                return seconds;
            }
            Range span = row.GetRelativeRange(null, false);
            double normalized = seconds / range;
            if (span.Length <= 0)
            {
                return normalized >= span.Start ? 1 : 0;
            }
            double position = (normalized - span.Start) / span.Length;
            return Math.Max(0, Math.Min(1, position));
        }
    }
}
