/*
 * Handles the timeline editor's cursor, its three kinds of mouse drag, building a label and an
 * editor widget for each row, and pushing bound property values into rows.
 * TimelineEditor_BeginDrag decides what is being dragged and records dragItem, dragNode,
 * dragAnchor and dragItemUnit. TimelineEditor_Drag then applies each pointer delta relative to
 * that anchor, and TimelineEditor_EndDrag uses the same anchor to restore the start state on
 * cancel. ExternalUpdate walks the row tree with PropertyUpdate, and a shared counter tells it
 * whether any row was touched. CreateRowEditor registers each widget pair in rowEditors and
 * rowLabels, which FindRowEditor and FindRowLabel search.
 */
using System;
using System.Drawing;
using System.Globalization;

using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.Timeline;
using Sony.RaldaVo.TextGen.CoreUI;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public partial class TimelineEditor: Editor, ITemporalEditor
    {
        #region TimelineEditor methods

        private void UpdateCursorPosition()
        {
            // Only the horizontal layout value changes; the existing offset and offset type are
            // kept so the cursor's styling stays intact.
            Timeline tl = AttachedTimeline;
            CanvasNode cursor = Skin.FindChildById("cursor") as CanvasNode;
            double xPos = TimeToNormalizedValue(tl.Time);
            cursor.Box.ContentRectangle.Left = new LayoutValue(xPos, LayoutValue.UnitType.RowNormalized,
                cursor.Box.ContentRectangle.Left.Offset,
                cursor.Box.ContentRectangle.Left.OffsetType);
        }

        /// <summary>
        /// The position is normalized to the view row. Layout, timeline time, redraw and change
        /// notification all happen here in one step.
        /// </summary>
        private void ChangeCursorPos(double pos)
        {
            CanvasNode cursor = Skin.FindChildById("cursor") as CanvasNode;
            cursor.Box.ContentRectangle.Left = new LayoutValue(pos, LayoutValue.UnitType.RowNormalized,
                cursor.Box.ContentRectangle.Left.Offset,
                cursor.Box.ContentRectangle.Left.OffsetType);
            AttachedTimeline.Time = NormalizedValueToTime(pos);
            // The new Left value has no visible effect until the layout change is applied and the
            // node is updated.
            cursor.ApplyLayoutChange();
            cursor.Update(false);
            NotifyChange(ChangeDetails.Undefined);
        }

        private void TimelineEditor_EndDrag(bool cancel)
        {
            // On cancel, each drag kind returns to its anchor. For the splitter and the ruler, a
            // zero delta passed to TimelineEditor_Drag rebuilds the height or view from
            // dragAnchor, and the null MouseState is never read there.
            if (cancel)
                switch (dragItem)
                {
                    case DragItem.Cursor:
                        SetCursorPosition(NormalizedValueToTime(dragAnchor));
                        break;
                    case DragItem.RowSplitter:
                        TimelineEditor_Drag(new Point(), null);
                        break;
                    case DragItem.RulerDrag:
                        TimelineEditor_Drag(new Point(), null);
                        break;
                }
            NotifyChange(ChangeDetails.Undefined);
            // Undoes the muting done in TimelineEditor_BeginDrag, whether or not the drag was
            // cancelled.
            if (cursorBlink != null)
                cursorBlink.Muted = false;
        }

        private void TimelineEditor_Drag(Point ptDelta, MouseState ms)
        {
            switch (dragItem)
            {
                case DragItem.Cursor:
                    {
                        CanvasNode scrub = Skin.FindChildById("rulerscrub") as CanvasNode;
                        // The pixel delta is converted to a fraction of the scrub width. For
                        // example, anchor 0.25, delta 50 px and width 500 px give 0.35.
                        double newPos = dragAnchor + ptDelta.X / scrub.Dimensions.Width;
                        SetCursorPosition(NormalizedValueToTime(newPos));
                        break;
                    }
                case DragItem.RowSplitter:
                    {
                        // The anchor height is converted to pixels so the vertical delta can be
                        // added. The result is clamped between two em and the editor's full
                        // height, then converted back to the row's own unit. For example, with em
                        // 10, a 40 px anchor and a delta of -30, the height is 10, which is
                        // clamped to 20.
                        LayoutValue curHeight = new LayoutValue(dragAnchor, dragItemUnit);
                        double curHeightInPixel = curHeight.GetValue(LayoutValue.UnitType.Pixel, StyleSheet.EmSize, Dimensions.Height);
                        double pointerHeightInPixel = curHeightInPixel + ptDelta.Y;
                        double minHeightInPixel = 2 * StyleSheet.EmSize;
                        double maxHeightInPixel = curHeightInPixel + Dimensions.Height - curHeightInPixel;

                        LayoutValue pointerHeight = new LayoutValue(Macro.bound(pointerHeightInPixel, minHeightInPixel, maxHeightInPixel), LayoutValue.UnitType.Pixel);

                        RowLabel rowLabel = dragNode as RowLabel;
                        RowEditor rowEditor = FindRowEditor(rowLabel.AttachedRow);
                        rowLabel.Box.ContentRectangle.Height.Value = pointerHeight.GetValue(dragItemUnit, StyleSheet.EmSize, Dimensions.Height);
                        // The editor gets a clone so the label and editor do not share one
                        // LayoutValue object. The row keeps the height so rebuilt widgets pick it
                        // up.
                        rowEditor.Box.ContentRectangle.Height = rowLabel.Box.ContentRectangle.Height.Clone();
                        rowLabel.AttachedRow.RowHeight = rowLabel.Box.ContentRectangle.Height.Value;

                        // Relayout of the label canvas lets the rows below shift to the new
                        // height.
                        CanvasNode mainCanvas = Skin.FindChildById("label") as CanvasNode;
                        mainCanvas.ApplyLayoutChange();
                        mainCanvas.Update(false);

                        break;
                    }
                case DragItem.RulerDrag:
                    {
                        CanvasNode ruler = Skin.FindChildById("rulerticks") as CanvasNode;
                        // Dragging right moves the view earlier in time. With anchor 0.4, a 100 px
                        // delta, a 400 px ruler and view length 0.2, the start becomes 0.35. The
                        // start is clamped to [0, 1 - length] so the view never leaves the
                        // timeline.
                        double newPos = dragAnchor - ptDelta.X / ruler.Dimensions.Width * view.Length;
                        View = new Range(Macro.bound(newPos, 0.0, 1.0 - view.Length), view.Length);
                        break;
                    }
            }
        }

        private void TimelineEditor_BeginDrag(Node hit)
        {
            // Grabbing either the cursor or the ruler scrub starts a cursor drag anchored at the
            // cursor's current normalized left. A hit on none of these nodes leaves dragItem
            // unchanged.
            if (hit.Id == "cursor" || hit.Id == "rulerscrub")
            {
                CanvasNode cursor = Skin.FindChildById("cursor") as CanvasNode;
                dragItem = DragItem.Cursor;
                dragNode = cursor;
                dragAnchor = cursor.Box.ContentRectangle.Left.Value;
            }
            else if (hit.Id == "rulerticks")
            {
                dragItem = DragItem.RulerDrag;
                dragAnchor = view.Start;
            }
            else if (hit is RowLabel)
            {
                dragItem = DragItem.RowSplitter;
                dragNode = hit as CanvasNode;
                // The unit is stored so the drag can convert back to it and keep the row's height
                // in its original unit type.
                dragItemUnit = dragNode.Box.ContentRectangle.Height.Type;
                dragAnchor = dragNode.Box.ContentRectangle.Height.Value;
            }

            // Cursor blinking is paused for the duration of the drag.
            if (cursorBlink != null)
                cursorBlink.Muted = true;
        }

        private void ApplyAdditionalStyles(RowLabel label, RowEditor editor, int ixRow, Row row)
        {
            // Every label and editor starts at left 1 in row-normalized units.
            LayoutValue left = new LayoutValue(1, LayoutValue.UnitType.RowNormalized);

            if (editor != null)
            {
                // Only value rows use their stored height; every other row type gets a fixed 1.6
                // row-relative height for its editor.
                double editorHeight = (row.Type == Row.RowType.Value) ? row.RowHeight : 1.6;
                editor.Box.ContentRectangle = new LayoutRectangle(left,
                    new LayoutValue(editorHeight, LayoutValue.UnitType.RowRelativeHeight));
                // The shading alternates on the running row index, so rows 1, 3, 5 and so on are
                // shaded odd.
                editor.OddShading = !((ixRow % 2) == 0);
                editor.ReadProtect = false;
            }

            if (label != null)
            {
                LayoutValue labelHeight = (row.Type == Row.RowType.Value)
                    ? new LayoutValue(row.RowHeight, LayoutValue.UnitType.RowRelativeHeight)
                    : null;
                label.Box.ContentRectangle = new LayoutRectangle(left, labelHeight);
                label.OddShading = !((ixRow % 2) == 0);
            }
        }

        /// <summary>
        /// Expects editor to be the last child just added to parent. A sole child gets both first
        /// and last tags. Otherwise the last tag moves from the previous sibling to the new one.
        /// </summary>
        private void ToggleFirstLastItemTags(CanvasNode parent, Editor editor)
        {
            if (parent.Children.Count == 1)
            {
                editor.ToggleActivationTags("firstitem", true);
                editor.ToggleActivationTags("lastitem", true);
            }
            else
            {
                Editor prev = parent.Children[parent.Children.Count - 2] as Editor;
                prev.ToggleActivationTags("lastitem", false);
                editor.ToggleActivationTags("lastitem", true);
            }
        }

        /// <summary>
        /// Linear search by reference; returns null when no editor is attached to the row.
        /// </summary>
        private RowEditor FindRowEditor(Row row)
        {
            foreach(RowEditor rowEditor in rowEditors)
                if(rowEditor.AttachedRow == row)
                    return rowEditor;
            return null;
        }

        /// <summary>
        /// Same linear search over the labels; returns null when the row has no label.
        /// </summary>
        private RowLabel FindRowLabel(Row row)
        {
            foreach (RowLabel rowLabel in rowLabels)
                if (rowLabel.AttachedRow == row)
                    return rowLabel;
            return null;
        }

        /// <summary>
        /// Row walk callback. args must hold, in order, the binding name, the timeline and the
        /// shared counter, matching what ExternalUpdate passes.
        /// </summary>
        private void PropertyUpdate(Row row, double time, params object[] args)
        {
            string binding = (string)args[0];
            Timeline tl = (Timeline)args[1];
            ReferenceInteger nodes = (ReferenceInteger)args[2];

            if (!row.IsDisabled(true) && row.Binding.Contains(binding))
            {
                double normalizedTime = 0;
                // Muted rows keep time 0. Others map the time to the timeline fraction, then into
                // the row's relative range. For example, time 5 of range 10 is 0.5, and a row
                // range starting at 0.25 with length 0.5 gives 0.5. The result is clamped to [0,
                // 1].
                if (!row.IsMuted(true))
                {
                    Range relativeRange = row.GetRelativeRange(null, true);
                    normalizedTime = (time / tl.Range - relativeRange.Start) / relativeRange.Length;
                    normalizedTime = Macro.bound(normalizedTime, 0, 1);
                }

                if (row.Type == Row.RowType.Value) // Value row
                {
                    ValueRow vr = row as ValueRow;

                    double val = 0;

                    // While recording past time 0, a curve point is added only when the bound
                    // value differs from the curve's value at this time by more than 1e-08.
                    // Otherwise the row is reset to its initial value.
                    if (recordAutomation &&  time > 0)
                    {
                        if (vr.BlockContainer.Function != null && 
                            vr.BlockContainer.Function is IEditableCurve && 
                            !string.IsNullOrEmpty(binding))
                        {
                            IEditableCurve curve = vr.BlockContainer.Function as IEditableCurve;

                            // Compute the curve value at the normalized time position
                            double p = vr.BlockContainer.Function.Evaluate(normalizedTime);
                            object val_before = DataBinding.GetProperty(row.DataContext, row.Binding, typeof(double));
                            if (val_before != null)
                            {
                                val = (double)DataBinding.GetProperty(row.DataContext, row.Binding, typeof(double));
                                if (Macro.IsOutsideEpsilon(p, val, 1e-08))
                                {
                                    // AddPointAt returns the new point's index, and the bound
                                    // value is written into that point through the curve's value
                                    // binding.
                                    int indx = curve.AddPointAt(normalizedTime);

                                    DataBinding.SetProperty(curve.PointObject(indx), curve.ValueBinding, val);
                                }
                            }
                        }
                    }
                    else
                    {
                        vr.InitializeValue();
                        val = vr.InitialValue;
                    }

                    // Update the nominal range. This ensures that if there are new highs or lows, the curve
                    // will be rescaled appropriately.
                    double min = Math.Min(vr.NominalRange.Start, val);
                    // The range only ever widens. For example, a nominal range of start 0 and
                    // length 1 with a value of 1.5 becomes start 0 and length 1.5.
                    double max = Math.Max(vr.NominalRange.End, val);
                    vr.NominalRange = new Range(min, max - min);

                }
                else if (row.Type == Row.RowType.Keyframe) // Key frame row
                {
                    IRow keyframes = (row as KeyframeRow).KeyframeContainer;
                    // When not recording, keyframe rows are read and written at time 0.
                    double normalizedCurrentTime = (recordAutomation ? normalizedTime : 0);

                    object val_new = DataBinding.GetProperty(row.DataContext, row.Binding);
                    if (val_new != null)
                    {
                        object val_current = IRowHelper.GetValue(keyframes, normalizedCurrentTime);
                        // A keyframe is written only when the new value is not equivalent to the
                        // stored one, which avoids redundant keys.
                        if (!keyframes.IsEquivalent(val_new, val_current))
                            IRowHelper.SetValue(keyframes, val_new, normalizedCurrentTime);
                    }
                }

                // Row editor
                RowEditor editor = FindRowEditor(row);
                if (editor != null)
                    editor.ExternalUpdate(binding);

                // Counted through a ReferenceInteger so the total survives the walk and
                // ExternalUpdate can decide whether to redraw.
                nodes.Value++;
            }
        }

        public override bool ExternalUpdate(string binding)
        {
            // An empty binding or "RowContainer" rebuilds from the data context first. A null
            // binding still returns false afterward.
            if (string.IsNullOrEmpty(binding) || binding == "RowContainer")
            {
                OnDataContextChange(false);
                Invalidate();
            }

            Timeline tl = AttachedTimeline;
            if (binding == null || tl == null)
                return false;
            ReferenceInteger nodes = new ReferenceInteger(0);
            tl.RowContainer.Walk(tl.Time,
                new Row.NodeHandler(PropertyUpdate),
                Row.WalkOrder.PreOrder,
                binding, tl, nodes
                );
            if (nodes.Value > 0)
                Update(false);
            return nodes.Value > 0;
        }

        /// <summary>
        /// The time is clamped to [0, Range]. The view scrolls before the play state seeks to it.
        /// </summary>
        public void SetCursorPosition(double time)
        {
            time = Macro.bound(time, 0.0, Range);
            ScrollToShowCursor(time);
            playState.Seek(time, true);
        }

        public void ScrollToShowCursor(double time)
        {
            // No auto-scroll while the host holds mouse capture, such as during a cursor drag.
            if (WidgetHost.HasCapture)
                return;

            // A cursor before the view passes normalizedTime minus 95% of the view length; one
            // past the view passes normalizedTime minus 5%. For example, view start 0.5, length
            // 0.2 and cursor 0.8 passes 0.79.
            double normalizedTime = time / Range;
            if (normalizedTime < view.Start)
                rangeBar.Scroll(normalizedTime - 0.95 * view.Length);
            else if (normalizedTime > view.Start + view.Length)
                rangeBar.Scroll(normalizedTime - 0.05 * view.Length);
        }

        /// <summary>
        /// Stops at the first editor attached to the row.
        /// </summary>
        public void ScrollToShow(Row row)
        {
            foreach (RowEditor rw in rowEditors)
                if (rw.AttachedRow == row)
                {
                    Widget.ScrollToShow(rw);
                    break;
                }
        }

        /// <summary>
        /// Skin choice depends only on row type and root status. Any other type throws.
        /// </summary>
        private void GetSkinsFromRow(Row row, bool root, out string labelSkin, out string editorSkin)
        {
            switch (row.Type)
            {
                case Row.RowType.Container:
                    labelSkin = root ? "#timeline.rowlabel.root.xml" : "#timeline.rowlabel.normal.xml";
                    editorSkin = root ? "#timeline.row.header.xml" : "#timeline.row.composite.xml";
                    break;
                case Row.RowType.Keyframe:
                    labelSkin = "#timeline.rowlabel.keyframe.xml";
                    editorSkin = "#timeline.row.keyframe.xml";
                    break;
                case Row.RowType.Value:
                    labelSkin = "#timeline.rowlabel.leaf.xml";
                    editorSkin = "#timeline.row.xml";
                    break;
                default:
                    throw new NotImplementedException("Row type");
            }
        }

        private CanvasNode CreateRowEditor(Row row, CanvasNode labelCanvas, CanvasNode timelineCanvas, 
                ReferenceInteger index, int level)
        {
            // Rows without a parent, negative levels and container rows get no widgets. The label
            // canvas is returned so their children nest in the same canvas.
            if (row.Parent == null || level < 0 || row.IsContainer)
                return labelCanvas;

            // The running index makes widget ids unique, for example "label_3" and "editor_3".
            string name = index.Value.ToString(CultureInfo.InvariantCulture);
            string labelSkin;
            string editorSkin;

            // Level 1 rows are treated as root for skin selection.
            bool isRoot = (level == 1);

            GetSkinsFromRow(row, isRoot, out labelSkin, out editorSkin);
            RowLabel label = StyleSheet.CreateWidget(
                 labelCanvas, -1, typeof(RowLabel), row,
                string.Empty, row.GetType(),
                true, "label_" + name, labelSkin,
                rowLabel_Changed,
                RowLabel_PostConstruct, row
                ) as RowLabel;
            RowEditor editor = StyleSheet.CreateWidget(
                timelineCanvas, -1, typeof(RowEditor),
                row, string.Empty, row.GetType(), true,
                "editor_" + name, editorSkin,
                rowEditor_Changed, RowEditor_PostConstruct, row
                ) as RowEditor;

            // Apply additional styles
            ApplyAdditionalStyles(label, editor, index.Value, row);
            // Must run after the widgets are added, because the tagging treats the last child as
            // the new one.
            ToggleFirstLastItemTags(labelCanvas, label);
            ToggleFirstLastItemTags(timelineCanvas, editor);

            // Listen to events
            label.RowExpandToggleChanged += new RowLabel.RowChangeHandler(rowLabel_RowExpandToggleChanged);
            label.RowDeleted += new RowLabel.RowChangeHandler(rowLabel_RowDeleted);
            label.RowMuteChanged += new RowLabel.RowChangeHandler(rowLabel_RowMuteChanged);
            label.RowMaximizeChanged += new RowLabel.RowChangeHandler(rowLabel_RowMaximizeChanged);
            label.RowSaveClicked += new RowLabel.RowChangeHandlerEx(rowLabel_RowSaveClicked);

            label.RowCascadeChanged += new RowLabel.RowChangeHandlerEx(rowLabel_RowCascadeChanged);
            label.RowCascadePopup += new RowLabel.RowChangeHandlerEx(rowLabel_RowCascadePopup);

            if (row.IsHidden)
                editor.Visible = false;

            // Registered here so FindRowEditor, FindRowLabel and ScrollToShow can locate them
            // later.
            rowEditors.Add(editor);
            rowLabels.Add(label);
                     
            // Update the counter for the row label/editors, so the style sheets can determine
            // whether a row is odd or even and do shading accordingly.           
            ++index.Value;

            // A non-leaf row returns its label's "innerclient" node as the canvas for its
            // children; a leaf returns null.
            if(!row.IsLeaf)
                return ((label as CanvasNode).Skin.FindChildById("innerclient")) as CanvasNode;
            return null;
        }
        
        /// <summary>
        /// Invalidates this row's editor, then recurses through all descendants.
        /// </summary>
        private void invalidateRowEditors(Row row)
        {
            RowEditor editor = FindRowEditor(row);
            if(editor != null)
                editor.Invalidate();

            foreach (Row child in row.Children)
                invalidateRowEditors(child);
        }
        
        /// <summary>
        /// Saves only when the bound value is a MetaTextNode; other values are ignored.
        /// </summary>
        private void rowLabel_RowSaveClicked(Row row, Editor editor)
        {
            MetaTextNode text = DataBinding.GetProperty(row.DataContext, row.Binding) as MetaTextNode;
            if (text != null)
                MetaTextCollection.Instance.Save(new MetaTextCollectionItem(text, row, string.Empty), string.Empty, true, editor);
        }

        private void rowLabel_RowCascadeChanged(Row row, Editor editor)
        {
            bool enabled = row.Cascade.Enabled;
        }

        private void rowLabel_RowCascadePopup(Row row, Editor editor)
        {
            // The modal cascade editor opens at the centre of the clicked editor. Its changes are
            // relayed through cascadeEditor_Changed.
            Factory.PopupModalEditor(
                ResManager.GetDisplayString(typeof(TimelineEditor), "_Cascade_Settings"),
                row, "Cascade", this, editor,
                new PointF(editor.Dimensions.Width / 2, editor.Dimensions.Height / 2),
                true,
                cascadeEditor_Changed,
                null);
        }

        /// <summary>
        /// Forwards the popup's change notification as this editor's own.
        /// </summary>
        private void cascadeEditor_Changed(Editor editor, ChangeDetails change)
        {
            NotifyChange(editor, change);
        }

        /// <summary>
        /// Does nothing unless a row is maximized. Unhooking the dynamic layout and restoring
        /// auto-scroll return the middle rows to normal scrolling, and reset scrolls back to show
        /// them.
        /// </summary>
        private void LeaveMaximizedState(bool reset)
        {
            if (maximizedRow != null)
            {
                CanvasNode innerChannel = Skin.FindChildById("middlerows") as CanvasNode;
                innerChannel.DynamicLayout -= middle_DynamicLayout;
                innerChannel.AutoScroll = true;
                maximizedRow = null;
                if (reset)
                    Widget.ScrollToShow(innerChannel, null, true);
            }
        }

        #endregion
    }
}
