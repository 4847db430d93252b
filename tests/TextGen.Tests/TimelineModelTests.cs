/*
 * Tests for a timeline model that binds rows to property paths on a Doc object and writes values
 * into it as time advances. Value rows combine a curve with blocks. Keyframe rows step or blend
 * non-numeric values. Group rows nest rows by list element and can be rippled, parked, moved and
 * replaced. The tests also check that a timeline keeps its shape and output through an XML round
 * trip, and they edit curve and keyframe points directly. The Doc and Item fixtures are the bound
 * data, and CurveRow and Function are shortcuts for building and reading value rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using Xunit;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    public class TimelineModelTests
    {
        /// <summary>
        /// Element fixture with one property for each kind of row used here: a double gets a value
        /// row, while the colour and the enum get keyframe rows, and the colour's keyframe
        /// container turns out to be a GradientRow.
        /// </summary>
        public class Item
        {
            public double Value { get; set; }

            public XmlColor Color { get; set; }

            public DayOfWeek Day { get; set; }
        }

        public class Doc
        {
            /// <summary>
            /// Three items are created up front so that the paths Items.[0] to Items.[2] resolve;
            /// the ripple and move tests count on exactly three elements.
            /// </summary>
            public Doc()
            {
                Items = new List<Item> { new Item(), new Item(), new Item() };
            }

            public double X { get; set; }

            public List<Item> Items { get; set; }
        }

        /// <summary>
        /// Adds a value row for path and gives it a curve built from positionValues read as
        /// (position, value) pairs, so 0, 0, 1, 10 yields points (0, 0) and (1, 10). An odd count
        /// makes positionValues[i + 1] throw IndexOutOfRangeException.
        /// </summary>
        private static Timeline.ValueRow CurveRow(Timeline timeline, Doc doc, string path, params double[] positionValues)
        {
            // The cast throws InvalidCastException if AddRow returns any other row kind for this
            // path.
            Timeline.ValueRow row = (Timeline.ValueRow)timeline.AddRow(doc, path, false, true);
            CompositeCurve curve = new CompositeCurve();
            for (int i = 0; i < positionValues.Length; i += 2)
            {
                curve.Points.Add(new ControlValue { Position = positionValues[i], Value = positionValues[i + 1] });
            }
            row.Initialize(null, curve, null, false, false);
            return row;
        }

        [Fact]
        public void BlocksCombineOverTheRowCurveInsideTheirSpan()
        {
            Timeline.ValueRow row = new Timeline.ValueRow();
            row.Initialize(null, new CompositeCurve(new ControlValue { Value = 2 }, true), null, false, false);
            Block root = row.BlockContainer;
            root.AddBlock(new Block(0.5, 0.25, 1, new ConstantEvaluator { Value = 3 }, Block.CombineMode.Multiply), true);
            root.AddBlock(new Block(0.1, 0.2, 1, new ConstantEvaluator { Value = 1 }, Block.CombineMode.Add), true);
            root.AddBlock(new Block(0.8, 0.2, 0.5, new LinearRamp(10), Block.CombineMode.Join), true);

            Assert.True(root.IsRootBlock);
            // Blocks come back ordered by Start, not by the order they were added.
            Assert.Equal(new[] { 0.1, 0.5, 0.8 }, root.Children.ConvertAll(b => b.Start));
            // At 0.05 no block covers the time, so the row curve's constant 2 shows through.
            Assert.Equal(2, row.ValueAt(0.05, null, false), 9);
            // Inside the Add block the result is 2 + 1 = 3; inside the Multiply block it is 2 * 3
            // = 6.
            Assert.Equal(3, row.ValueAt(0.2, null, false), 9);
            Assert.Equal(6, row.ValueAt(0.6, null, false), 9);
            // Join ramps from the value underneath (2) towards 10; Mix 0.5 keeps half of that.
            Assert.Equal(2 + (6 - 2) * 0.5, row.ValueAt(0.9, null, false), 9);
            // Passing a Range is consistent with rescaling time into that span first: (0.95 - 0.8)
            // / 0.25 = 0.6, which falls in the Multiply block and gives 6.
            Assert.Equal(6, row.ValueAt(0.95, new Range(0.8, 0.25), false), 9);
        }

        [Fact]
        public void UiRowsRunInSecondsWriteTheirValueAndRemoveThemselves()
        {
            Timeline timeline = new Timeline();
            Doc doc = new Doc { X = 4 };
            Timeline.ValueRow row = (Timeline.ValueRow)timeline.AddRow(doc, "X", true);
            int changes = 0;
            Action changed = () => changes++;
            // The fade block starts at 100 s and lasts 2 s. It ramps X from its initial 4 towards
            // 0, and changed is counted once on each of the three updates below.
            row.Initialize("fade", null, new Block(100, 2, 1, new Ramp(0, Ramp.Shape.SmoothStep), Block.CombineMode.Initial), true, true, changed);
            List<Timeline.Row> removed = new List<Timeline.Row>();
            row.RemoveNotify += removed.Add;

            // Adding a row for the same object and path returns the existing row rather than a
            // second one.
            Assert.Same(row, timeline.AddRow(doc, "X", false));
            timeline.UpdateTime(101, false);
            // Halfway through the fade the smooth-step is at 0.5, so X = 4 - 4 * 0.5 = 2.
            Assert.Equal(2, doc.X, 9);
            row.Muted = true;
            timeline.UpdateTime(101.5, false);
            // While muted, the row puts back X's initial value of 4.
            Assert.Equal(4, doc.X, 9);
            row.Muted = false;
            // Past the block's end at 102 s, the row writes its final 0, raises RemoveNotify once
            // and leaves the container empty. UpdateTime returns true because something changed;
            // the repeat call at 103 returns false.
            Assert.True(timeline.UpdateTime(103, false));
            Assert.Equal(0, doc.X, 9);
            Assert.Equal(new[] { row }, removed);
            Assert.Empty(timeline.RowContainer.Children);
            Assert.Equal(3, changes);
            Assert.False(timeline.UpdateTime(103, false));

            Timeline.ValueRow blink = (Timeline.ValueRow)timeline.AddRow(doc, "X", true, false);
            blink.Initialize("blink", null, new Block(0, 10, 1, new PulseEvaluator { StartValue = 1, EndValue = 0, Loops = 10 }, Block.CombineMode.Join), true, true);
            timeline.UpdateTime(0.75, false);
            // The blink row loops a 1-to-0 pulse ten times over 10 s; at 0.75 s the written value
            // is 0.5.
            Assert.Equal(0.5, doc.X, 9);
            // Removing the row writes 0 to X but leaves the timeline's Time at 0.75.
            Assert.True(timeline.RemoveRow(doc, "X", false, true));
            Assert.Equal(0, doc.X, 9);
            Assert.Equal(0.75, timeline.Time);
        }

        [Fact]
        public void GroupedRowsNestByListElementsAndFollowTheirGroupsSpan()
        {
            Timeline timeline = new Timeline { Range = 10 };
            Doc doc = new Doc();
            Timeline.ValueRow value = CurveRow(timeline, doc, "Items.[1].Value", 0, 0, 1, 10);
            Timeline.Row block = timeline.AddRow(doc, "Items.[1]", false, true);
            // The value row's path creates an Items container, and the Items.[1] group row sits
            // under it.
            Timeline.Row container = timeline.RowContainer.Children[0];

            Assert.Equal("Items", container.Binding);
            Assert.True(container.IsContainer);
            Assert.Same(block, container.Children[0]);
            Assert.Same(block, value.Parent);
            // Levels run from -1 at the root down to 2 at the leaf. A list element's description
            // is the index plus one, so [1] shows as "2".
            Assert.Equal(new[] { -1, 0, 1, 2 }, new[] { timeline.RowContainer.Level, container.Level, block.Level, value.Level });
            Assert.True(block.IsListItem && block.IsCascadeable && value.IsLeaf);
            Assert.Equal("2", block.Description);
            Assert.Equal("Value", value.Description);

            // The group now covers relative 0.5 to 1, which is 5 s to 10 s of the 10 s range. At
            // 7.5 s the child is halfway through: (0.75 - 0.5) / 0.5 = 0.5, and the 0-to-10 curve
            // gives 5.
            block.Range = new Range(0.5, 0.5);
            timeline.UpdateTime(7.5, false);
            Assert.Equal(5, doc.Items[1].Value, 9);
            timeline.UpdateTime(2, false);
            // At 2 s, before the group starts, the curve's start value 0 is written.
            Assert.Equal(0, doc.Items[1].Value, 9);
            // The last change is at the group's end, 1 * 10 = 10 s.
            Assert.Equal(10, timeline.LastChangeTime, 9);
            Assert.Equal(0.5, value.GetRelativeRange(null, true).Start);
            // A child-relative time of 0.5 maps into the group's span as 0.5 + 0.5 * 0.5 = 0.75.
            Assert.Equal(0.75, value.GetRelativeTime(0.5, null, false));
            Assert.Equal(0, block.GetRelativeRange(null, true).Start);

            // Collapsing the group hides its child. Once muted, the group leaves the value at the
            // 0 written at 2 s.
            block.Expanded = false;
            Assert.True(value.IsHidden);
            block.Muted = true;
            timeline.UpdateTime(9, false);
            Assert.Equal(0, doc.Items[1].Value, 9);
        }

        [Fact]
        public void IndexPathsRippleParkMoveAndReplace()
        {
            Timeline timeline = new Timeline { Range = 10 };
            Doc doc = new Doc();
            Timeline.Row root = timeline.RowContainer;
            // Each single-point curve is a constant, so the values 1, 2 and 3 tag the rows that
            // started as elements 0, 1 and 2 as they move.
            CurveRow(timeline, doc, "Items.[0].Value", 0, 1);
            CurveRow(timeline, doc, "Items.[1].Value", 0, 2);
            CurveRow(timeline, doc, "Items.[2].Value", 0, 3);
            // Reads the binding of the first row under the i-th group of the Items container.
            Func<int, string> at = i => root.Children[0].Children[i].Children[0].Binding;

            // Shifting indices from 1 up by one renames two groups and their value rows, four rows
            // in all, leaving [0], [2] and [3].
            Assert.Equal(4, root.RippleIndices("Items", 1, 1));
            Assert.Equal(new[] { "Items.[0].Value", "Items.[2].Value", "Items.[3].Value" }, new[] { at(0), at(1), at(2) });

            // Element 2 is deleted (its rows parked under key 7) and then put back.
            Assert.Equal(2, root.DisableRow("Items.[2]", 7));
            // Closing [3] down to [2] renames only the two live rows. The row now found at
            // Items.[2] carries value 3, while the parked rows keep their old path.
            Assert.Equal(2, root.RippleIndices("Items", 3, -1));
            Assert.Equal(3, Function(timeline.FindRow(doc, "Items.[2].Value", true)).Evaluate(0));
            Assert.Equal(2, root.RippleIndices("Items", 2, 1));
            // Opening [2] again makes room, so the parked group and its value row come back as
            // Items.[2].
            Assert.Equal(2, root.EnableRow(7, "Items.[2]"));
            Assert.Equal(new[] { "Items.[0].Value", "Items.[2].Value", "Items.[3].Value" }, new[] { at(0), at(1), at(2) });

            // A list move: [2] and [3] close up behind [0], then [2] on opens up for it.
            Assert.Equal(8, root.Move(doc, "Items.[0]", "Items.[2]"));
            Assert.Equal(new[] { "Items.[1].Value", "Items.[2].Value", "Items.[3].Value" }, new[] { at(0), at(1), at(2) });
            // After the move the second group, now Items.[2], holds the rows that started as
            // element 0, which evaluate to 1.
            Assert.Equal(1, Function(root.Children[0].Children[1].Children[0]).Evaluate(0));

            root.DisableRow("Items.[1]", 9);
            // Parked rows are dropped for good; the group and value row parked under key 9 make
            // two.
            Assert.Equal(2, root.RemoveDisabledChildRows());
            Timeline.Row copy = root.Children[0].Children[0].Clone();
            // The clone's two rows are renamed from index 2 to -1, and then from -1 to 0, before
            // the clone is added back.
            Assert.Equal(2, copy.ReplaceIndices("Items", 2, -1));
            copy.ReplaceIndices("Items", -1, 0);
            root.AddRow(doc, copy);
            Assert.Equal("Items.[0]", root.Children[0].Children[0].Binding);
            timeline.UpdateTime(1, false);
            // The re-added rows drive element 0 with the curve value 1 they carried.
            Assert.Equal(1, doc.Items[0].Value, 9);
        }

        [Fact]
        public void TimelineSurvivesAnXmlRoundTrip()
        {
            Timeline timeline = new Timeline { Range = 10 };
            Doc doc = new Doc();
            doc.Items[0].Color = XmlColor.FromArgb(255, 0, 0, 0);
            Timeline.ValueRow value = CurveRow(timeline, doc, "Items.[0].Value", 0, 0, 1, 8);
            ((CompositeCurve)value.BlockContainer.Function).Points[0].Type = ControlValue.SegmentType.Smooth;
            value.BlockContainer.AddBlock(new Block(0.5, 0.5, 1, new Spline(Spline.SplineType.Linear), Block.CombineMode.Add), true);
            ((Spline)value.BlockContainer.Children[0].Function).AddValue(1, 2);
            Timeline.KeyframeRow color = (Timeline.KeyframeRow)timeline.AddRow(doc, "Items.[0].Color", false, true);
            color.Initialize();
            // Colour keyframes accept XmlColorFloat even though the bound property is an XmlColor.
            IRowHelper.SetValue(color.KeyframeContainer, XmlColorFloat.FromArgb(1, 1, 1, 1), 1);
            Timeline.KeyframeRow day = (Timeline.KeyframeRow)timeline.AddRow(doc, "Items.[0].Day", false, true);
            day.Initialize();
            IRowHelper.SetValue(day.KeyframeContainer, DayOfWeek.Friday, 0.5);
            // Turns on cascading for the group row above the value row, which the copy must report
            // after deserializing.
            value.Parent.Cascade.Enabled = true;

            XmlSerializer serializer = new XmlSerializer(typeof(Timeline));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, timeline);
            Timeline copy = (Timeline)serializer.Deserialize(new StringReader(writer.ToString()));
            // Serializing the copy again gives exactly the same text as the original.
            Assert.Equal(writer.ToString(), Serialize(serializer, copy));
            Doc other = new Doc();
            // Rebinding the root's DataContext points the copy at a fresh Doc; the checks that
            // follow read other, not doc.
            copy.RowContainer.DataContext = other;

            Assert.True(copy.RowContainer.HasCascadingRows());
            Assert.IsType<GradientRow>(((Timeline.KeyframeRow)copy.FindRow(other, "Items.[0].Color", true)).KeyframeContainer);
            Assert.Equal(2, copy.FindRow(other, "Items.[0].Value", true).Level);
            copy.UpdateTime(7.5, false);
            timeline.UpdateTime(7.5, false);
            Assert.Equal(doc.Items[0].Value, other.Items[0].Value, 9);
            Assert.Equal(doc.Items[0].Color.Color, other.Items[0].Color.Color);
            // At 7.5 s, or 0.75 of the range, the Friday keyframe at 0.5 is already in effect.
            Assert.Equal(DayOfWeek.Friday, other.Items[0].Day);
        }

        [Fact]
        public void CurvePointsAreAddedMovedCopiedAndRemovedInOrder()
        {
            CompositeCurve curve = new CompositeCurve(new ControlValue { Value = 1 }, true);
            IEditableCurve editable = curve;
            // AddPointAt returns the new point's index in the sorted point list.
            int last = editable.AddPointAt(1);
            curve.Points[last].Value = 5;
            int middle = editable.AddPointAt(0.5);

            Assert.Equal(1, middle);
            // A point added at 0.5 takes the interpolated value halfway between 1 and 5, which is
            // 3; adding at 0.5 again returns the same index instead of a duplicate.
            Assert.Equal(3, editable.PointValue(middle), 9);
            Assert.Equal(middle, editable.AddPointAt(0.5));
            object point = editable.PointObject(middle);
            // With the flag set to true, the call reports the target clamped to just below the
            // upper bound, 1 - 1e-6, but the point stays at 0.5.
            Assert.Equal(1 - 1e-6, editable.MovePoint(point, 2, true, 0, 1), 9);
            Assert.Equal(0.5, editable.PointPosition(middle));
            Assert.Equal(0.25, editable.MovePoint(point, 0.25, false, 0, 1));
            // The first point keeps position 0 when asked to move to 0.3.
            Assert.Equal(0, editable.MovePoint(editable.PointObject(0), 0.3, false, 0, 1));
            Assert.Equal(0.75, editable.CopyPoint(point, 0.75, 0, 1));
            Assert.Equal(new[] { 0, 0.25, 0.75, 1 }, curve.Points.ConvertAll(p => p.Position));
            editable.RemovePoint(0);
            editable.RemovePoint(2);
            // Four points and two RemovePoint calls leave three, so exactly one of the calls
            // removes nothing.
            Assert.Equal(3, editable.PointCount);

            bool left;
            bool right;
            bool adjusted;
            curve.Points[0].Type = ControlValue.SegmentType.Hermite;
            curve.Points[1].LockedTangents = false;
            // The shown tangents for point 1 are the left only, and adjusted is reported true.
            editable.QueryShowTangents(1, out left, out right, out adjusted);
            Assert.True(left && !right && adjusted);
            Assert.Equal("Value", editable.ValueBinding);
            Assert.Equal("LeftSlope", editable.LeftControlBinding);
        }

        [Fact]
        public void KeyframeRowsStepValuesAndBlendColours()
        {
            GradientRow gradient = new GradientRow();
            IRowHelper.SetValue(gradient, XmlColor.FromArgb(255, 0, 0, 0), 0);
            // The gradient takes both XmlColor and XmlColorFloat stops; halfway between black and
            // red the red channel is 0.5.
            IRowHelper.SetValue(gradient, XmlColorFloat.FromArgb(1, 1, 0, 0), 1);
            XmlColorFloat mid = (XmlColorFloat)IRowHelper.GetValue(gradient, 0.5);
            Assert.Equal(0.5f, mid.Red, 5);
            Assert.NotNull(IRowHelper.AddPoint(gradient, 0.5));
            // A second point at an occupied position is refused with null.
            Assert.Null(IRowHelper.AddPoint(gradient, 0.5));
            Assert.Equal(1 - 1e-6, IRowHelper.MovePoint(gradient, 0.5, 1.2, true, 0, 1), 9);
            using (System.Drawing.Brush brush = gradient.CreateBrush(0, 100))
            {
                Assert.NotNull(brush);
            }

            // Object rows step rather than blend, so Monday holds until the Friday key at 0.6.
            // With the first point locked at the origin, moving it to 0.3 returns 0.
            ObjectRow days = new ObjectRow { LockFirstPointAtOrigin = true };
            IRowHelper.SetValue(days, DayOfWeek.Monday, 0);
            IRowHelper.SetValue(days, DayOfWeek.Friday, 0.6);
            Assert.Equal(DayOfWeek.Monday, IRowHelper.GetValue(days, 0.59));
            Assert.Equal(0, IRowHelper.MovePoint(days, 0, 0.3, false, 0, 1));
            // Moving Friday's key to 0.2 makes it take effect by 0.3.
            Assert.Equal(0.2, IRowHelper.MovePoint(days, 0.6, 0.2, false, 0, 1));
            Assert.Equal(DayOfWeek.Friday, IRowHelper.GetValue(days, 0.3));
        }

        /// <summary>
        /// Returns a value row's evaluator; the cast throws InvalidCastException for any other row
        /// kind.
        /// </summary>
        private static Evaluator Function(Timeline.Row row)
        {
            return ((Timeline.ValueRow)row).BlockContainer.Function;
        }

        /// <summary>
        /// Writes the timeline to XML text so that the round-trip test can compare two outputs as
        /// strings.
        /// </summary>
        private static string Serialize(XmlSerializer serializer, Timeline timeline)
        {
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, timeline);
            return writer.ToString();
        }
    }
}
