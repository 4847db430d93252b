/*
 * Draws and lays out one timeline row and its label. The row editor draws three layers: a zero
 * line for value rows, the row's sampled signal curve, and shading for muted or disabled rows and
 * for time outside the row's active range. When the timeline view changes, the row editor moves
 * its block, keyframe or range child so that it spans the row's active range. Each handler reads
 * the bound Row again through DataBinding.GetProperty(ActiveDataContext, Binding) instead of
 * keeping it in a field. The label shows a shortened description, blocks hit tests on disabled
 * rows, and turns clicks on its child editors into row events.
 */
using System;
using System.Drawing;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Bindings;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.Timeline;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreUI.EditLibrary;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public partial class TimelineEditor : Editor, ITemporalEditor
    {
        public partial class RowEditor : Editor, ITemporalEditor
        {
            /// <summary>
            /// Maps value 0 onto the graph height, with nominal Start at the bottom and End at the
            /// top. For example, with a range of -1..1 (Start -1, Length 2) and a height of 100, y1
            /// = (1 - 1/2) * 100 = 50. The line is skipped for a range of 0..1 within 1e-9, where
            /// zero lies on the bottom edge.
            /// </summary>
            void RowEditor_DrawCoordinateSystem(GraphicsState gs)
            {
                Row row = DataBinding.GetProperty(ActiveDataContext, Binding) as Row;

                if (row == null || row.Type != Row.RowType.Value)
                    return;

                ValueRow valueRow = (ValueRow)row;

                if (!valueRow.NominalRange.Equals(new Range(0.0, 1.0), 1e-9))
                {
                    CanvasNode graphArea = (CanvasNode)Skin.FindChildById("graphArea");

                    Range nominalRange = valueRow.NominalRange;
                    // The line spans the row's full width, while its height comes from graphArea.
                    float x1 = 0, x2 = Dimensions.Width;
                    float y1 = (float)((1 - (0 - nominalRange.Start) / nominalRange.Length) * graphArea.Dimensions.Height);

                    using (Pen p = new Pen(Color.FromArgb(32, 16, 16, 16)))
                    {
                        gs.Graphics.DrawLine(p, x1, y1, x2, y1);
                    }
                }
            }

            void RowEditor_DrawSignal(GraphicsState gs)
            {
                Row row = DataBinding.GetProperty(ActiveDataContext, Binding) as Row;

                if (row != null)
                {
                    Range relativeRange = row.GetRelativeRange(null, true);

                    if (row.Type == Row.RowType.Value)
                    {
                        ValueRow valueRow = (ValueRow)row;
                        Range nominalRange = valueRow.NominalRange;
                        CanvasNode graphArea = (CanvasNode)Skin.FindChildById("graphArea");
                        CanvasNode graphStyle = (CanvasNode)Skin.FindChildById("graphStyle");
                        CanvasNode curveStyle = (CanvasNode)Skin.FindChildById("curveStyle");
                        // sampleStep is the time covered by 1.5 pixels of graph width. With a view
                        // length of 10 and a width of 300, the step is 0.05. sampleCount adds 3
                        // samples beyond the range length, so a relative length of 1 gives 20 + 3
                        // = 23 points.
                        double sampleStep = 1.5 * timelineEditor.view.Length / graphArea.Dimensions.Width;
                        int sampleCount = (int)(relativeRange.Length / sampleStep) + 3;
                        double t = relativeRange.Start;

                        {
                            double i;
                            // xs is pixels per time unit, so a time maps to x = (time - view
                            // start) * xs.
                            double xs = (float)graphArea.Dimensions.Width / timelineEditor.view.Length;
                            double s = timelineEditor.view.Start;
                            // With no blocks in the container, the evaluator pass alone is drawn,
                            // using graphStyle. Otherwise that pass uses curveStyle and a second
                            // pass is drawn on top.
                            bool straightLine = valueRow.BlockContainer.Children.Count == 0;
                            double h = graphArea.Dimensions.Height;
                            Evaluator evaluator = valueRow.BlockContainer.Function;
                            PointF[] points = new PointF[sampleCount];
                            // Floors the start to a multiple of sampleStep, so that sample times
                            // sit on a fixed grid of step multiples wherever the range starts.
                            double timeAtValue = Math.Floor(t / sampleStep) * sampleStep;

                            // The evaluator takes the row's initial value before any sample is
                            // evaluated.
                            evaluator.InitialValue = valueRow.InitialValue;

                            for (i = 0; i < sampleCount; i++)
                            {
                                // The sample time is remapped into the row's range with RemapRange
                                // before the block function is evaluated.
                                double v = evaluator.Evaluate(valueRow.RemapRange(timeAtValue, relativeRange));

                                double x = (timeAtValue - s) * xs;
                                // Uses the same value-to-height mapping as the zero line, so
                                // values outside the nominal range fall above or below the graph.
                                double y = (1 - (v - nominalRange.Start) / nominalRange.Length) * h;

                                // i is a double, so it is cast to index the array.
                                points[(int)i] = new PointF((float)x, (float)y);
                                timeAtValue += sampleStep;
                            }

                            using (Pen p = straightLine ? graphStyle.Style.CreateStroke(graphStyle) : curveStyle.Style.CreateStroke(curveStyle))
                            {
                                gs.Graphics.DrawLines(p, points);
                            }

                            // The second pass reuses the same time grid and points array,
                            // overwriting the curve points after they are drawn. It samples
                            // ValueAt(..., false) and strokes the result with graphStyle.
                            if (!straightLine) // curved line
                            {
                                double valueAtTime = Math.Floor(t / sampleStep) * sampleStep;

                                for (i = 0; i < sampleCount; i++)
                                {
                                    double v = valueRow.ValueAt(valueAtTime, relativeRange, false);

                                    double x = (valueAtTime - s) * xs;
                                    double y = (1 - (v - nominalRange.Start) / nominalRange.Length) * h;

                                    points[(int)i] = new PointF((float)x, (float)y);
                                    valueAtTime += sampleStep;
                                }

                                using (Pen p = graphStyle.Style.CreateStroke(graphStyle))
                                {
                                    gs.Graphics.DrawLines(p, points);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// When a row is both disabled and muted, the disabled style wins. After that, the
            /// parts of the row outside its relative range are darkened.
            /// </summary>
            void RowEditor_DrawOverlays(GraphicsState gs)
            {
                Row row = DataBinding.GetProperty(ActiveDataContext, Binding) as Row;

                if (row == null)
                    return;

                if (row.IsMuted(true) || row.IsDisabled(true))
                {
                    CanvasNode styleNode = (CanvasNode)Skin.FindChildById(row.IsDisabled(true) ? "disabledStyle" : "muteStyle");

                    if (styleNode != null)
                    {
                        using (Brush b = ((ShapeNode)styleNode).Style.CreateFillBrush(styleNode))
                        {
                            if (b != null)
                                gs.Graphics.FillRectangle(b, 0, 0, Dimensions.Width, Dimensions.Height);
                        }
                    }
                }

                {
                    // Unlike the signal and layout code, this passes false as the second argument
                    // to GetRelativeRange.
                    Range relativeRange = row.GetRelativeRange(null, false);

                    // The relative range is treated as a fraction of the timeline: a range with
                    // Start 0 and Length 1 covers everything, so nothing is shaded.
                    if (relativeRange.Start > 0 || relativeRange.Length < 1) // draw shader in regions excluding range
                    {
                        CanvasNode client = (CanvasNode)Skin.FindChildById("client");
                        // The fraction times timelineEditor.Range gives a time, which is
                        // normalized against the view and scaled to pixels. With Range 100, a
                        // relative range of 0.2..0.6 and a view showing the whole timeline, x1 =
                        // 0.2 * Width and x2 = 0.6 * Width.
                        double x1 = timelineEditor.TimeToNormalizedValue(relativeRange.Start * timelineEditor.Range) * Dimensions.Width;
                        double x2 = timelineEditor.TimeToNormalizedValue(relativeRange.End * timelineEditor.Range) * Dimensions.Width;

                        using (Brush b = new SolidBrush(Color.FromArgb(100, Color.Black)))
                        {
                            // The left band is drawn only if the range starts to the right of the
                            // row's left edge. The right band is drawn only if the range ends
                            // before the row width, and it extends to the client's width.
                            if (x1 > 0)
                                gs.Graphics.FillRectangle(b, 0, 0, (float)x1, client.Dimensions.Height);

                            if (x2 < Dimensions.Width)
                                gs.Graphics.FillRectangle(b, (float)x2, 0, client.Dimensions.Width - (float)x2, client.Dimensions.Height);
                        }
                    }
                }
            }

            /// <summary>
            /// Detaching the editor removes its ViewChanged handler, so that the timeline stops
            /// calling back into an editor that has no host.
            /// </summary>
            void RowEditor_HostChanged()
            {
                if (Host == null)
                    timelineEditor.ViewChanged -= timelineEditor_ViewChanged;
            }

            /// <summary>
            /// Recomputes the row's range as ratios of the current view. The rectangle in parent
            /// units is bounded vertically by 0 and 1 and horizontally by leftRatio and rightRatio,
            /// and is applied to the child matching the row type.
            /// </summary>
            void timelineEditor_ViewChanged()
            {
                object d = ActiveDataContext;

                if (d != null)
                {
                    Row row = DataBinding.GetProperty(d, Binding) as Row;

                    if (row != null)
                    {
                        Range relativeRange = row.GetRelativeRange(null, true);
                        double leftRatio = timelineEditor.TimeToNormalizedValue(relativeRange.Start * timelineEditor.Range);
                        double rightRatio = timelineEditor.TimeToNormalizedValue(relativeRange.End * timelineEditor.Range);

                        if (row.Type == Row.RowType.Value)
                        {
                            ValueRow valueRow = (ValueRow)row;
                            // The block editor is looked up by an id derived from the block
                            // container and is used without a null check. The range editor below
                            // is null-checked.
                            BlockEditor blockEditor = (BlockEditor)Skin.FindChildById(BlockEditor.BlockEditorId(valueRow.BlockContainer));

                            blockEditor.Box.ContentRectangle = new LayoutRectangle(
                                new LayoutValue(0, LayoutValue.UnitType.Parent),
                                new LayoutValue(rightRatio, LayoutValue.UnitType.Parent),
                                new LayoutValue(1, LayoutValue.UnitType.Parent),
                                new LayoutValue(leftRatio, LayoutValue.UnitType.Parent));
                        }
                        else if (row.Type == Row.RowType.KeyFrame)
                        {
                            IRowEditor keyframe = (IRowEditor)Skin.FindChildById("keyframe");

                            ((CanvasNode)keyframe).Box.ContentRectangle = new LayoutRectangle(
                                new LayoutValue(0, LayoutValue.UnitType.Parent),
                                new LayoutValue(rightRatio, LayoutValue.UnitType.Parent),
                                new LayoutValue(1, LayoutValue.UnitType.Parent),
                                new LayoutValue(leftRatio, LayoutValue.UnitType.Parent));
                        }
                        else if (row.Type == Row.RowType.Range)
                        {
                            RangeEditor rangeEditor = (RangeEditor)Skin.FindChildById("range");

                            if (rangeEditor != null)
                            {
                                rangeEditor.Box.ContentRectangle = new LayoutRectangle(
                                    new LayoutValue(0, LayoutValue.UnitType.Parent),
                                    new LayoutValue(rightRatio, LayoutValue.UnitType.Parent),
                                    new LayoutValue(1, LayoutValue.UnitType.Parent),
                                    new LayoutValue(leftRatio, LayoutValue.UnitType.Parent));
                            }
                        }
                    }
                }
            }
        }

        public partial class RowLabel : Editor
        {
            /// <summary>
            /// Set through AttachedRow. While it is null, hit tests pass through, overlays are
            /// skipped and the description is left unchanged.
            /// </summary>
            Row row;
            bool oddShading;

            /// <summary>
            /// A null or empty skin falls back to the default leaf label skin. The overlay hooks
            /// into the client's PostDraw, so it paints after the client's own content.
            /// </summary>
            public RowLabel(StyleSheet stylesheet, string skin)
                : base(stylesheet, string.IsNullOrEmpty(skin) ? "#timeline.rowlabel.leaf.xml" : skin)
            {
                CanvasNode client = (CanvasNode)Skin.FindChildById("client");

                if (client != null)
                    client.PostDraw += new Node.DrawHandler(RowLabel_DrawOverlays);

                Subhittest += RowLabel_Subhittest;
            }

            /// <summary>
            /// Returning null for a disabled row suppresses hits on every subnode, drag-and-drop
            /// tests included.
            /// </summary>
            Node RowLabel_Subhittest(Node subnode, bool dragDropTest)
            {
                if (row != null && row.IsDisabled(true))
                    return null;

                return subnode;
            }

            /// <summary>
            /// Only a row disabled in its own right gets the overlay. A row disabled only through a
            /// disabled parent is left unshaded.
            /// </summary>
            void RowLabel_DrawOverlays(GraphicsState gs)
            {
                if (row != null)
                {
                    bool parentDisabled = row.Parent != null && row.Parent.IsDisabled(true);

                    if (row.Disabled && !parentDisabled)
                    {
                        CanvasNode styleNode = (CanvasNode)Skin.FindChildById("disabledStyle");

                        if (styleNode != null)
                        {
                            using (Brush b = ((ShapeNode)styleNode).Style.CreateFillBrush(styleNode))
                            {
                                if (b != null)
                                    gs.Graphics.FillRectangle(b, 0, 0, Dimensions.Width, Dimensions.Height);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Setting the row refreshes the label text at once.
            /// </summary>
            public Row AttachedRow
            {
                get { return row; }

                set
                {
                    row = value;

                    UpdateDescription();
                }
            }

            /// <summary>
            /// A list item whose parent has a description is shown as "Parent: Child", for example
            /// "Color: Red". Text longer than 20 characters keeps its first 20 characters plus
            /// "...", so "Position Offset Amount X" becomes "Position Offset Amou...".
            /// </summary>
            public void UpdateDescription()
            {
                if (row != null)
                {
                    TextNode text = (TextNode)Skin.FindChildById("text");

                    if (text != null)
                    {
                        string desc;

                        if (row.IsListItem && row.Parent != null && !string.IsNullOrEmpty(row.Parent.Description))
                        {
                            desc = row.Parent.Description + ": " + row.Description;
                        }
                        else
                        {
                            desc = row.Description;
                        }

                        if (desc.Length > 20)
                            desc = desc.Substring(0, 20) + "...";

                        text.Text = desc;
                    }
                }
            }

            public delegate void RowChangeHandler(Row row);

            public event RowChangeHandler RowExpandToggleChanged;
            public event RowChangeHandler RowMaximizeChanged;
            public event RowChangeHandler RowMuteChanged;
            public event RowChangeHandler RowDeleted;

            public delegate void RowChangeHandlerEx(Row row, Editor editor);

            public event RowChangeHandlerEx RowCascadeChanged;
            public event RowChangeHandlerEx RowCascadePopup;
            public event RowChangeHandlerEx RowSaveClicked;

            /// <summary>
            /// Dispatches on the id of the child editor that changed. Only delete, mute and cascade
            /// forward the change through NotifyChange; the other ids only raise their event. Each
            /// event is checked for subscribers before it is raised.
            /// </summary>
            void RowLabel_Changed(Editor editor, ChangeDetails change)
            {
                bool updateTemplateProject = false;

                if (editor.Id == "expand") // show/hide the expanded low-level canvas
                {
                    CanvasNode lowLevelCanvas = (CanvasNode)Skin.FindChildById("innerclient");

                    // Visibility follows row.Expanded as it is when the change arrives.
                    if (lowLevelCanvas != null)
                        lowLevelCanvas.Visible = row.Expanded;

                    if (RowExpandToggleChanged != null)
                        RowExpandToggleChanged(row);
                }
                else if (editor.Id == "delete")
                {
                    // The row must have a parent here. RowDeleted receives the row returned by
                    // RemoveChild, not the row field.
                    Row parent = row.Parent;
                    Row removedChild = parent.RemoveChild(row, true, true);

                    if (RowDeleted != null)
                        RowDeleted(removedChild);

                    updateTemplateProject = true;
                }
                else if (editor.Id == "maximize") // enlarge this row
                {
                    if (RowMaximizeChanged != null)
                        RowMaximizeChanged(row);
                }
                else if (editor.Id == "mute")
                {
                    if (RowMuteChanged != null)
                        RowMuteChanged(row);

                    updateTemplateProject = true;
                }
                else if (editor.Id == "save")
                {
                    if (RowSaveClicked != null)
                        RowSaveClicked(row, editor);
                }
                else if (editor.Id == "cascade")
                {
                    if (RowCascadeChanged != null)
                        RowCascadeChanged(row, editor);

                    updateTemplateProject = true;
                }
                else if (editor.Id == "cascadepopup")
                {
                    if (RowCascadePopup != null)
                        RowCascadePopup(row, editor);
                }

                if (updateTemplateProject)
                    NotifyChange(change);
            }
        }
    }
}
