/*
 * Exercises the MetaTextNode model through its public members: layout of text into lines, words
 * and characters, and the edit operations an insert or delete reports. It also covers binding
 * paths, matrix composition, hit tests, span properties, Unicode combining, XML round trips, text
 * on a path, render settings and drawing. Every test builds its node with Block, one span at em
 * size 2.0. The nested Rows class replays edit operations against rows bound by path and checks
 * them after each edit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using Xunit;
using EditOperation = CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaTextNode.EditContext.EditOperation;

namespace CalsaVel.RaldaVo.TextGen.Tests
{
    public class MetaTextModelTests
    {
        /// <summary>
        /// A block with a single span at em size 2.0. Later tests rely on that size: doubling it to
        /// 4 doubles a width, and a kerning of 0.5 moves a character by 0.5 * 2.0.
        /// </summary>
        private static MetaTextNode Block(string text)
        {
            return new MetaTextNode(new MetaTextSource(new MetaTextSpan(text, "DejaVu Sans",
                MetaTextSpanProperties.FontStyleEnum.Regular, MetaTextSpanProperties.FontWeightEnum.Normal, 2.0)));
        }

        /// <summary>
        /// Flattens the layout to one array of word strings per line, so layouts can be compared by
        /// content.
        /// </summary>
        private static string[][] Words(MetaTextNode node)
        {
            return node.Lines.Select(l => l.Words.Select(w => w.ToString()).ToArray()).ToArray();
        }

        [Fact]
        public void LayoutSplitsLinesWordsAndCharacters()
        {
            MetaTextNode node = Block("  Hello big world\n\nab");

            Assert.Equal(new[] { new[] { "  ", "Hello ", "big ", "world" }, new string[0], new[] { "ab" } }, Words(node));
            Assert.True(node.Lines[0].Words[0].IsEmpty);
            Assert.True(node.Lines[1].IsEmpty);
            Assert.Equal(new[] { 0, 18, 19 }, node.Lines.Select(l => l.TextSourceIndex));
            Assert.Equal(17, node.Lines[0].GetTextLength());
            // Characters holds every character except the newlines, spaces included: 17 + 0 + 2 =
            // 19. That is why Characters[3] matches text index 3, and why index 17, a newline, has
            // no node.
            Assert.Equal(19, node.Characters.Count);
            Assert.Same(node.Lines[0].Words[1], node.FirstNonEmptyLine.FirstNonEmptyWord);
            Assert.Same(node.Characters[3], node.GetCharacterNode(3));
            Assert.Equal("Character 'b'", node.Lines[2].GetCharacterNode(1).ContextDescription);
            Assert.Null(node.GetCharacterNode(17));

            // Characters advance along their line; lines stack downwards.
            double[] starts = node.Lines[0].Words[1].Characters.Select(c => c.GetHorizontalExtent(true, true).Start).ToArray();
            Assert.True(starts.Zip(starts.Skip(1), (a, b) => b > a).All(x => x));
            Assert.True(node.Lines[0].MinY < 0 && node.Lines[0].MaxY > 0);
            Assert.True(node.Lines[2].ParentMatrix.DY > node.Lines[1].ParentMatrix.DY);
            Assert.Equal(0, node.GetVerticalExtent(TextVerticalExtent.Ascent).Start, 6);

            int line, word, character, offset;
            Assert.True(node.GetCharacterNodeIndices(20, false, out line, out word, out character, out offset));
            Assert.Equal(new[] { 2, 0, 1, 0 }, new[] { line, word, character, offset });
            // Index 17 is the first newline. Without the flag it does not resolve; with it, it
            // resolves to the last character of "world" (word 3, character 4) with offset 1, just
            // after that character.
            Assert.False(node.GetCharacterNodeIndices(17, false, out line, out word, out character, out offset));
            Assert.True(node.GetCharacterNodeIndices(17, true, out line, out word, out character, out offset));
            Assert.Equal(new[] { 0, 3, 4, 1 }, new[] { line, word, character, offset });

            List<string> visits = new List<string>();
            // The callback stops the walk once it returns false for index 18. Index 18, the second
            // newline, has no character node, so it is visited with c null.
            node.TraverseCharacterNodes((l, c, i, o) => { visits.Add(c == null ? "<" + i + ">" : c.ToString()); return i < 18; }, null);
            Assert.Equal("<18>", visits[visits.Count - 1]);
        }

        [Fact]
        public void EditsReportDeletesThenInsertsWithStableKeys()
        {
            MetaTextNode node = Block("Hello");
            List<EditOperation> ops = new List<EditOperation>();
            MetaTextNode.EditContext context = new MetaTextNode.EditContext(node);
            context.Edited += (n, op) => ops.Add(op);
            List<int> keys = node.Characters.Select(c => c.EditKey).ToList();

            // Inserting at index 2 splits "Hello" into "He " and "llo".
            node.Insert(2, " ", context, false);

            Assert.Equal(new[] { "He ", "llo" }, Words(node)[0]);
            // The characters after the cut are deleted from the highest index down, so the earlier
            // indices stay valid. Then the space, the new word (character index -1 stands for the
            // word itself) and its three characters are inserted. One EditEnd with -1 indices
            // closes the edit.
            string[] expected =
            {
                "Delete 0 0 4", "Delete 0 0 3", "Delete 0 0 2",
                "Insert 0 0 2", "Insert 0 1 -1", "Insert 0 1 0", "Insert 0 1 1", "Insert 0 1 2", "EditEnd -1 -1 -1",
            };
            Assert.Equal(expected, ops.Select(o => o.Type + " " + o.LineIndex + " " + o.WordIndex + " " + o.CharacterIndex));
            // The deleted 'o' (key 4) is the same node later inserted as character 2 of the new
            // word, so a moved character keeps its EditKey.
            Assert.Equal(keys[4], ops[0].SubNode.EditKey);
            Assert.Same(ops[0].SubNode, ops[7].SubNode);
            // After the insert, the space sits at character index 2, and the five original
            // characters keep their keys at indices 0, 1, 3, 4 and 5.
            Assert.Equal(keys, new[] { 0, 1, 3, 4, 5 }.Select(i => node.Characters[i].EditKey));

            ops.Clear();
            node.Delete(0, 1, context);
            // Deleting the first character needs no re-split, so only one delete and the EditEnd
            // are reported.
            Assert.Equal(new[] { "Delete 0 0 0", "EditEnd -1 -1 -1" }, ops.Select(o => o.Type + " " + o.LineIndex + " " + o.WordIndex + " " + o.CharacterIndex));
        }

        [Fact]
        public void EditOperationsKeepBoundRowsOnTheirSubNodes()
        {
            MetaTextNode node = Block("one two\nthree");
            Rows rows = new Rows(node);
            MetaTextNode.EditContext context = new MetaTextNode.EditContext(node);
            context.Edited += rows.Apply;

            // "one two" becomes "one x" and "ytwo", so both a line and a word change and rows must
            // move to the new line.
            node.Insert(4, "x\ny", context, false);      // split a line inside a word
            rows.Check();
            // Index 5 is now the inserted newline; deleting it joins the two lines into one again.
            node.Delete(5, 1, context);                  // join the lines again
            rows.Check();
            node.Insert(0, "  ", context, false);        // leading white space: a new empty word
            rows.Check();
            node.Insert(node.TextSource.TextLength, "\n\nend", context, false);
            rows.Check();
            node.Delete(3, 9, context);
            rows.Check();
            node.Delete(0, node.TextSource.TextLength, context);
            rows.Check();
            // Even after every character is deleted, one line remains.
            Assert.Single(node.Lines);
        }

        /// <summary>
        /// A stand-in for the timeline rows: one row per sub-node, bound by path, kept up to date
        /// the way TitlerEditor applies edit operations (ripple, park on delete, restore on insert).
        /// </summary>
        private class Rows
        {
            private readonly MetaTextNode node;
            /// <summary>
            /// Maps each path, such as "Lines.[0].Words.[1]", to the EditKey of the sub-node that
            /// was at that path when bound.
            /// </summary>
            private readonly Dictionary<string, int> bound = new Dictionary<string, int>();
            /// <summary>
            /// Rows removed with a deleted sub-node, grouped by that node's EditKey. Each row is
            /// kept as its path suffix relative to the node, with "" for the node itself.
            /// </summary>
            private readonly Dictionary<int, List<KeyValuePair<string, int>>> parked = new Dictionary<int, List<KeyValuePair<string, int>>>();

            public Rows(MetaTextNode node)
            {
                this.node = node;
                foreach (KeyValuePair<string, MetaTextSubNode> entry in Paths())
                {
                    bound[entry.Key] = entry.Value.EditKey;
                }
            }

            public void Apply(MetaTextNode n, EditOperation op)
            {
                // EditEnd carries no sub-node and no indices, so there is nothing to move.
                if (op.Type == EditOperation.EditType.EditEnd)
                {
                    return;
                }
                int index;
                // With true, the binding call returns the container path and gives the sub-node's
                // index in it separately.
                string container = n.MetaTextSubNodeBinding(op.SubNode, op.LineIndex, op.WordIndex, op.CharacterIndex, true, out index);
                string path = container + ".[" + index + "]";
                if (op.Type == EditOperation.EditType.Insert)
                {
                    // Later siblings move up by one first, so the freed slot can take the inserted
                    // node and its restored rows.
                    Ripple(container, index, 1);
                    List<KeyValuePair<string, int>> rowsOfKey;
                    if (parked.TryGetValue(op.SubNode.EditKey, out rowsOfKey))
                    {
                        foreach (KeyValuePair<string, int> row in rowsOfKey)
                        {
                            // A sub-node that was deleted and is inserted again gets back every
                            // row it had, now under its new path.
                            bound[path + row.Key] = row.Value;
                        }
                        parked.Remove(op.SubNode.EditKey);
                    }
                }
                else
                {
                    List<KeyValuePair<string, int>> rowsOfKey = new List<KeyValuePair<string, int>>();
                    // The "." in the prefix test keeps a delete at "Lines.[1]" from taking rows of
                    // "Lines.[10]".
                    foreach (string key in bound.Keys.Where(k => k == path || k.StartsWith(path + ".")).ToList())
                    {
                        rowsOfKey.Add(new KeyValuePair<string, int>(key.Substring(path.Length), bound[key]));
                        bound.Remove(key);
                    }
                    parked[op.SubNode.EditKey] = rowsOfKey;
                    // Later siblings move down by one. Deleting Characters.[2] of a five-character
                    // word moves [3] to [2] and [4] to [3].
                    Ripple(container, index + 1, -1);
                }
            }

            private void Ripple(string container, int from, int delta)
            {
                // Only direct children of the container match: the first index after this prefix
                // is parsed, and any deeper suffix after its closing bracket is carried along
                // unchanged.
                string prefix = container + ".[";
                // Moved keys are collected apart and added afterwards, so shifting [2] to [3]
                // cannot overwrite [3] before it has moved itself.
                Dictionary<string, int> moved = new Dictionary<string, int>();
                foreach (string key in bound.Keys.ToList())
                {
                    if (!key.StartsWith(prefix))
                    {
                        continue;
                    }
                    int close = key.IndexOf(']', prefix.Length);
                    int index = int.Parse(key.Substring(prefix.Length, close - prefix.Length));
                    if (index >= from)
                    {
                        moved[prefix + (index + delta) + key.Substring(close)] = bound[key];
                        bound.Remove(key);
                    }
                }
                foreach (KeyValuePair<string, int> entry in moved)
                {
                    bound[entry.Key] = entry.Value;
                }
            }

            /// <summary>
            /// Every sub-node that existed before has its row at its current path; new sub-nodes
            /// get rows for the next edit.
            /// </summary>
            public void Check()
            {
                Dictionary<string, MetaTextSubNode> paths = Paths();
                foreach (KeyValuePair<string, int> row in bound)
                {
                    Assert.True(paths.ContainsKey(row.Key), "row left at " + row.Key);
                    Assert.Equal(paths[row.Key].EditKey, row.Value);
                }
                HashSet<int> live = new HashSet<int>(paths.Values.Select(s => s.EditKey));
                // A parked key that is still live means a deleted sub-node came back without an
                // insert restoring its rows.
                Assert.DoesNotContain(parked.Keys, live.Contains);
                // Parked rows are dropped and every current path is bound again, so sub-nodes
                // created by the last edit are tracked too.
                parked.Clear();
                foreach (KeyValuePair<string, MetaTextSubNode> entry in paths)
                {
                    bound[entry.Key] = entry.Value.EditKey;
                }
            }

            private Dictionary<string, MetaTextSubNode> Paths()
            {
                Dictionary<string, MetaTextSubNode> paths = new Dictionary<string, MetaTextSubNode>();
                for (int l = 0; l < node.Lines.Count; l++)
                {
                    paths["Lines.[" + l + "]"] = node.Lines[l];
                    for (int w = 0; w < node.Lines[l].Words.Count; w++)
                    {
                        MetaTextWordNode word = node.Lines[l].Words[w];
                        paths["Lines.[" + l + "].Words.[" + w + "]"] = word;
                        for (int c = 0; c < word.Characters.Count; c++)
                        {
                            paths["Lines.[" + l + "].Words.[" + w + "].Characters.[" + c + "]"] = word.Characters[c];
                        }
                    }
                }
                return paths;
            }
        }

        [Fact]
        public void BindingPathsResolveThroughDataBinding()
        {
            MetaTextNode node = Block("ab cd\nef");
            int index;
            MetaTextCharacterNode d = node.Lines[0].Words[1].Characters[1];
            Assert.Equal("Lines.[0].Words.[1].Characters", node.MetaTextSubNodeBinding(d, 0, 1, 1, true, out index));
            Assert.Equal(1, index);
            // With false the call returns the full path, which DataBinding.GetProperty resolves
            // back to the same node.
            string full = node.MetaTextSubNodeBinding(d, 0, 1, 1, false, out index);
            Assert.Same(d, DataBinding.GetProperty(node, full));
            // A line is named by its line index alone; -1 fills the word and character indices.
            Assert.Equal("Lines.[1]", node.MetaTextSubNodeBinding(node.Lines[1], 1, -1, -1, false, out index));
            Assert.Same(node.Lines[1].EdTransform, DataBinding.GetProperty(node, "Lines.[1].EdTransform"));
        }

        [Fact]
        public void MatricesComposeViewBlockAndSubNodeTransforms()
        {
            Matrix2D m = new Matrix2D();
            // The scale applies to points before the translation: (1, 1) scales to (2, 2) and then
            // moves to (12, 2).
            m.Translate(10, 0);
            m.Scale(2, 2);
            Assert.Equal(new PointF(12, 2), m.TransformPoint(new PointF(1, 1)));
            Matrix2D r = new Matrix2D();
            r.Rotate(90);
            // A 90-degree turn maps the x axis onto +y, which is downwards in this y-down space.
            PointD down = r.TransformVector(new PointD(1, 0));
            Assert.Equal(0, down.X, 9);
            Assert.Equal(1, down.Y, 9);
            Matrix2D inverse = m.Clone();
            inverse.Invert();
            Assert.Equal(new PointF(1, 1), inverse.TransformPoint(new PointF(12, 2)));

            MetaTextNode node = Block("Hi");
            Matrix2D view = new Matrix2D(10, 0, 0, 10, 100, 50);
            node.ViewMatrix = view;
            node.EdTransform.Center = EditableMatrix.CenterPosition.TopLeft;
            node.EdTransform.Offset.X = 1;
            // With a scale of 10 and a view offset of (100, 50), the top-left origin lands at x =
            // 100 + 10 * 1 = 110 and y = 50 - 10 * 2 = 30.
            node.EdTransform.Offset.Y = 2;               // offsets are up-positive
            node.UpdateSubNodeMatrices();
            Assert.Equal(new PointD(110, 30), node.CookedMatrix.TransformPoint(new PointD(0, 0)));

            MetaTextCharacterNode i = node.Characters[1];
            double x = i.GetHorizontalExtent(true, true).Start;
            // The baseline of 'i' sits -MinY below the block's top and its horizontal start x to
            // the right, both scaled by 10 from the block origin.
            PointD baseline = new PointD(110 + 10 * x, 30 + 10 * -node.Lines[0].MinY);
            Assert.Equal(baseline.X, i.CookedMatrix.TransformPoint(new PointD(0, 0)).X, 4);
            Assert.Equal(baseline.Y, i.CookedMatrix.TransformPoint(new PointD(0, 0)).Y, 4);

            // A character turned half round about its middle; strength 0 brings it back.
            i.EdTransform.Rotation = Math.PI;
            node.UpdateSubNodeMatrices();
            // Half a turn about the character's middle carries its origin to the far edge, one
            // scaled width to the right of the baseline point.
            Assert.Equal(baseline.X + 10 * i.GetHorizontalExtent().Length, i.CookedMatrix.TransformPoint(new PointD(0, 0)).X, 3);
            node.CascadingRenderStrength = 0;
            // Here the assertion follows a change of CascadingRenderStrength with no further
            // UpdateSubNodeMatrices call.
            Assert.Equal(baseline.X, i.CookedMatrix.TransformPoint(new PointD(0, 0)).X, 3);

            // The editor's view of a sub-node: ParentMatrix followed by EdTransform about its box.
            Range h = i.GetHorizontalExtent(true, false);
            Range v = i.GetVerticalExtent(TextVerticalExtent.Ascent);
            Matrix2D editor = i.ParentMatrix.Clone();
            editor.Multiply(i.EdTransform.GetMatrix(h, v, 0, true));
            // Only x is compared, at an arbitrary point inside the character box, to six decimals.
            Assert.Equal(i.CookedMatrix.TransformPoint(new PointD(0.3, -0.2)).X, editor.TransformPoint(new PointD(0.3, -0.2)).X, 6);
        }

        [Fact]
        public void HitTestsFindCharactersAndTheBlock()
        {
            MetaTextNode node = Block("ab\ncd");
            node.ViewMatrix = new Matrix2D(10, 0, 0, 10, 0, 0);
            MetaTextCharacterNode d = node.Lines[1].Words[0].Characters[1];
            // The probe is the horizontal middle of 'd', half a unit above its baseline (negative
            // y is up), mapped to view space.
            PointF middle = d.CookedMatrix.TransformPoint(new PointF((float)d.GetHorizontalExtent().Length / 2, -0.5f));

            Assert.Same(d, node.HittestSubNodes(middle));
            Assert.Null(node.HittestSubNodes(new PointF(-500, -500)));
            Assert.True(node.HittestAgaintBoundingBox(middle));
            Assert.False(node.HittestAgaintBoundingBox(new PointF(-500, -500)));
        }

        [Fact]
        public void SpanPropertiesApplyToTheSelectionAndKerningToTheCursor()
        {
            MetaTextNode node = Block("abcd");
            double before = node.Characters[2].GetHorizontalExtent().Length;
            node.TextSource.ActiveSpanProperties = node.TextSource.Spans[0].Properties.Clone();
            node.TextSource.ActiveSpanProperties.EmSize = 4;
            // The cursor at 3 with a selection of -2 covers "bc" (indices 1 and 2), so only those
            // characters take em size 4 and the span splits three ways.
            node.ResolveSpanPropertyChange(3, -2, "EmSize", null);

            Assert.Equal(new[] { "a", "bc", "d" }, node.TextSource.Spans.Select(s => s.Text));
            Assert.Equal(2 * before, node.Characters[2].GetHorizontalExtent().Length, 6);
            int index;
            // Text index 2 falls in span 1 ("bc"), at index 1 within that span.
            Assert.Equal(1, node.TextSource.GetEditSpanIndex(2, 0, out index));
            Assert.Equal(1, index);

            double x = node.Characters[3].GetHorizontalExtent(true, true).Start;
            node.TextSource.ActiveSpanProperties.Kerning = 0.5;
            // With a zero-length selection, the kerning goes to the character at the cursor, 'd'.
            // It is measured in ems of its span, so it moves 'd' by 0.5 * 2.0 = 1.0.
            node.ResolveSpanPropertyChange(3, 0, "Kerning", null);
            Assert.Equal(0.5, node.Characters[3].Kerning);
            Assert.Equal(x + 0.5 * 2.0, node.Characters[3].GetHorizontalExtent(true, true).Start, 6);

            // Typing with a different active look makes a span of its own.
            node.Insert(4, "e", null, false);
            Assert.Equal(new[] { "a", "bc", "d", "e" }, node.TextSource.Spans.Select(s => s.Text));
            Assert.Equal(4.0, node.TextSource.Spans[3].Properties.EmSize);
        }

        [Fact]
        public void TextIsConvertedAndMarksCombineInPlace()
        {
            MetaTextNode node = Block("e");
            // CR LF and a lone CR become LF, a tab becomes a space, and the control character is
            // dropped.
            Assert.Equal("a\nb\nc d", node.ConvertToCompatibleText("a\r\nb\rc\td\u0001"));
            MetaTextCharacterNode e = node.Characters[0];
            // A combining acute accent after 'e' is merged into one precomposed character. The
            // character node stays the same object, so its key and transform survive.
            Assert.True(node.Combine(1, '\u0301'));
            // A length past the end returns the whole text, here the single precomposed character.
            Assert.Equal("\u00e9", node.TextSource.SubString(0, 5));
            Assert.Same(e, node.Characters[0]);
            // At position 0 there is no base character for the mark to join, so Combine returns
            // false.
            Assert.False(node.Combine(0, '\u0301'));
            // The 'e' and its combining mark form one text element, so stepping back from 'b' at 3
            // lands on 1, and stepping forward from 1 lands on 3.
            Assert.Equal(1, MetaTextSpan.PreviousTextElementIndex("ae\u0301b", 3));
            Assert.Equal(3, MetaTextSpan.NextTextElementIndex("ae\u0301b", 1));
        }

        [Fact]
        public void BlockSurvivesAnXmlRoundTrip()
        {
            MetaTextNode node = Block("  one two\n\nthree");
            node.Lines[0].Words[2].Characters[1].EdTransform.Offset.Y = 3;
            node.Lines[2].Selected = true;
            node.Selected = true;
            node.Path.Enabled = true;
            node.EdTransform.Rotation = 0.5;
            node.TextSource.Spans[0].Properties.Fill = XmlColor.FromArgb(255, 10, 20, 30);

            XmlSerializer serializer = new XmlSerializer(typeof(List<MetaTextNode>));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, new List<MetaTextNode> { node });
            // The list is serialized and read back as a new node.
            MetaTextNode copy = ((List<MetaTextNode>)serializer.Deserialize(new StringReader(writer.ToString())))[0];

            Assert.Equal(node.TextSource.SubString(0, 100), copy.TextSource.SubString(0, 100));
            Assert.Equal(Words(node), Words(copy));
            Assert.Equal(3, copy.Lines[0].Words[2].Characters[1].EdTransform.Offset.Y);
            Assert.True(copy.Lines[0].Words[2].Characters[0].EdTransform.IsIdentity);
            Assert.True(copy.Selected && copy.Lines[2].Selected && !copy.Lines[0].Selected);
            Assert.Equal(1, copy.SelectedChildren);
            Assert.True(copy.Path.Enabled);
            // The enabled path comes back with its two points.
            Assert.Equal(2, copy.Path.Points.Count);
            Assert.Equal(0.5, copy.EdTransform.Rotation);
            Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), ((Color)copy.TextSource.Spans[0].Properties.Fill).ToArgb());
            // Parent links are rebuilt on the deserialized node.
            Assert.Same(copy, copy.Lines[1].Parent);

            MetaTextNode clone = node.Clone();
            Assert.Equal(3, clone.Lines[0].Words[2].Characters[1].EdTransform.Offset.Y);
            // A clone copies the per-character transforms but gets new edit keys, so its edits
            // cannot be confused with the source's.
            Assert.NotEqual(node.Characters[0].EditKey, clone.Characters[0].EditKey);
        }

        [Fact]
        public void TextFollowsAnEnabledPath()
        {
            MetaTextNode node = Block("abc");
            MetaTextCharacterNode a = node.Characters[0];
            // On a straight baseline, the character's parent matrix has no rotation term.
            double straight = a.ParentMatrix.M12;
            node.Path.Enabled = true;
            node.UpdateSubNodeMatrices();
            Assert.Equal(0, straight, 9);
            Assert.True(node.Characters[0].ParentMatrix.M12 < -0.1);   // turned up along the arch

            MetaTextPath path = node.Path;
            MetaTextPath.Hit hit = path.Hittest(new Matrix2D(), 7, 0.5f, 1);
            Assert.NotNull(hit);
            Assert.Null(path.Hittest(new Matrix2D(), 7, 5, 1));
            BezierPoint inserted = path.Insert(hit);
            Assert.Equal(3, path.Points.Count);
            // The new point lies within 0.05 of the hit position.
            Assert.InRange((inserted.Center - hit.Position).Magnitude, 0, 0.05);
            inserted.Translate(1, 1, true);
            // Translate moved the new point by about one unit in x.
            Assert.InRange(inserted.X.Value - hit.Position.X, 0.95, 1.05);
            path.Delete(inserted);
            path.Delete(path.Points[0]);
            // After deleting the inserted point and the first point, two points remain.
            Assert.Equal(2, path.Points.Count);
        }

        [Fact]
        public void RenderSettingsMapTheCanvasToTheView()
        {
            RenderSettings settings = new RenderSettings(1.0, 1.0, 1.0, 0.84);
            settings.Width = 1600;
            settings.Height = 900;
            Matrix2D m = settings.CreateRenderingMatrix(true);
            // The canvas origin maps to the centre of the 1600 by 900 view.
            Assert.Equal(new PointD(800, 450), m.TransformPoint(new PointD(0, 0)));
            Assert.Equal(0.84 * 900 / RenderSettings.CanvasHeight, settings.UnitScaler, 9);
            RectangleF frame = settings.GetCanvasRectangle(16.0 / 9.0, false);
            // With factor 0.84, the canvas frame is 0.84 * 900 = 756 pixels high.
            Assert.Equal(0.84 * 900, frame.Height, 3);
            Assert.Equal(800, frame.X + frame.Width / 2, 3);

            // The canvas point under view pixel (1000, 300) before zooming; ZoomAbout must keep it
            // under that pixel.
            PointD under = Inverse(m).TransformPoint(new PointD(1000, 300));
            Assert.True(settings.ZoomAbout(1000, 300, 2));
            Assert.Equal(1000, settings.CreateRenderingMatrix(true).TransformPoint(under).X, 6);
            Assert.Equal(300, settings.CreateRenderingMatrix(true).TransformPoint(under).Y, 6);
            Assert.False(settings.ZoomAbout(0, 0, 2));
            settings.ZoomAbout(0, 0, 1000);
            // An oversized factor is clamped, so the zoom stops at ZoomMax.
            Assert.Equal(settings.ZoomMax, settings.Zoom);

            RenderSettings copy = settings.Clone();
            copy.OffsetX = 5;
            // Changing the clone's offset leaves the original as it was.
            Assert.NotEqual(5, settings.OffsetX);
        }

        [Fact]
        public void DrawFillsTheTextWithItsColourAndOpacity()
        {
            MetaTextNode node = Block("H");
            node.EdTransform.Center = EditableMatrix.CenterPosition.TopLeft;
            node.TextSource.Spans[0].Properties.Fill = XmlColor.FromColor(Color.Red);
            using (Bitmap bitmap = new Bitmap(60, 60))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Black);
                    // At scale 20 with offset (5, 5), the glyph crosses pixel row 30 of the black
                    // bitmap, so that row must hold strongly red pixels.
                    node.Draw(graphics, new Matrix2D(20, 0, 0, 20, 5, 5));
                }
                Assert.Contains(Enumerable.Range(0, 60), x => bitmap.GetPixel(x, 30).R > 200 && bitmap.GetPixel(x, 30).G < 50);

                // With OpacityAux at 0, drawing leaves the cleared black row untouched.
                node.OpacityAux = 0;
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Black);
                    node.Draw(graphics, new Matrix2D(20, 0, 0, 20, 5, 5));
                }
                Assert.True(Enumerable.Range(0, 60).All(x => bitmap.GetPixel(x, 30).R == 0));
            }
        }

        private static Matrix2D Inverse(Matrix2D m)
        {
            // Works on m.Clone() rather than on m, so Invert is never called on the caller's
            // matrix.
            Matrix2D inverse = m.Clone();
            inverse.Invert();
            return inverse;
        }
    }
}
