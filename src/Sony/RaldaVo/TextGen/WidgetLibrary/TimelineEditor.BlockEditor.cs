/*
 * Handles mouse work on a timeline of blocks: rubber-band time selection, click selection of
 * blocks and evaluator points, trimming a block's left or right edge, and moving selected blocks
 * directly or as a deferred drag. Times are fractions of the editor width, mostly kept within 0 to
 * 1. A gesture runs BeginDrag, then Drag per mouse move, then EndDrag. These feed the staged edit
 * protocol in EditOperation: Begin snapshots the selected blocks, Measure narrows a shared delta,
 * Inner applies it, and End or EndCancel finishes. Fields such as dragBlockEditor, subhit,
 * dragAnchor, dragAnchors, deferDrag and deferDragOffset carry state between these calls.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Xml;


using Sony.RaldaVo.TextGen.CorePrimitives;
using KeyFrame = Sony.RaldaVo.TextGen.CorePrimitives.KeyFrameSystem.KeyFrame;
using Color = Sony.RaldaVo.TextGen.CoreGraphics.Color;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Graphics = Sony.RaldaVo.TextGen.CoreGraphics.Graphics;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public partial class TimelineEditor : Editor, ITemporalEditor
    {

        public partial class BlockEditor : Editor, ITemporalEditor
        {
            #region Overrides

            /// <summary>
            /// Every branch returns the hit subnode as it is, whether it is the drag-drop target,
            /// the expand node or any other part.
            /// </summary>
            private Node BlockEditor_Subhittest(Node subnode, bool dragDropTest)
            {
                if (subnode.Id == "dragdroptarget")
                    return subnode;

                if (subnode.Id == "expand")
                {
                    return subnode;
                }
                return subnode;
            }

            /// <summary>
            /// A drag is promoted only when the hit node's enclosing BlockEditor is this editor and
            /// the attached block is not a root block. The hit part's id is then stored for the
            /// parent's BeginDrag to read.
            /// </summary>
            public override bool PromoteDrag(Node subhit)
            {
                BlockEditor editor = (BlockEditor)subhit.GetContainerOfType(typeof(BlockEditor));
                Block block = (Block)this.AttachedProperty;
                if (this.Equals(editor) )
                {
                    // Blocks which don't support IsRootBlock support drag/drop
                    if ((block != null) && (block.IsRootBlock))
                        return false;

                    // The parent's BlockEditor_BeginDrag copies this id into its own subhit and
                    // chooses trim-left, trim-right, expand or move from it.
                    editor.subhit = subhit.Id;
                    return true;

                }
                return false;
            }

            /// <summary>
            /// A hit on this editor's own surface starts a rubber-band selection. A hit inside a
            /// child block editor starts an edit of that block. A hit with no enclosing editor does
            /// nothing.
            /// </summary>
            private void BlockEditor_BeginDrag(Node hit, bool right)
            {
                BlockEditor editor = (BlockEditor)hit.GetContainerOfType(typeof(BlockEditor));
                if (editor == this)
                {
                    dragBlockEditor = this;
                    // Each drag gets a new generation tag. DetermineDragSelectionState marks items
                    // picked by this drag with the tag, so it can drop them again when the range
                    // shrinks and leave earlier selections alone.
                    selectionGeneration++;
                    extendSelection = ExtendSelectionCheck();
                }
                else if (editor != null)
                {
                    Block block = (Block)DataBinding.GetProperty(editor.ActiveDataContext, editor.Binding);

                    dragBlockEditor = editor;
                    subhit = editor.subhit;

                    switch (subhit)
                    {
                        case "leftedge":
                            // Saving both start and length lets Drag keep the right edge fixed at
                            // dragAnchor + dragAnchor2 while the left edge moves.
                            dragAnchor = block.Start;
                            dragAnchor2 = block.Length;
                            // The dragged editor is passed as the object to skip, so the trim
                            // applies to this block and not to a wider selection.
                            TemporalEditorHelpers.DeselectAll(this, null, editor);
                            TemporalEditorHelpers.Edit(this, null, TemporalEdit.Move, EditStage.Begin, block.Start, 0.0, 0.0);
                            break;
                        case "rightedge":
                            // A right-edge trim changes only the length, so only the original
                            // length is saved.
                            dragAnchor = block.Length;
                            TemporalEditorHelpers.DeselectAll(this, null, editor);
                            TemporalEditorHelpers.Edit(this, null, TemporalEdit.Move, EditStage.Begin, (block.Start + block.Length), 0.0, 0.0);
                            break;
                        case "expand":
                            // Clearing dragBlockEditor makes Drag and EndDrag ignore this gesture.
                            // The BeginEdit notification below is still sent.
                            dragBlockEditor = null;
                            break;
                        default:
                            // A right-button drag starts a deferred drag and returns early, so no
                            // BeginEdit change notification is sent for it.
                            if (right)
                            {
                                TemporalEditorHelpers.Edit(this, null, TemporalEdit.DeferDrag, EditStage.Begin, block.Start, 0.0, 0.0);
                                return;
                            }
                            else
                            {
                                TemporalEditorHelpers.Edit(this, null, TemporalEdit.Move, EditStage.Begin, block.Start, 0.0, 0.0);
                            }
                            break;
                    }

                    NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.BeginEdit));
                }
            }

            /// <summary>
            /// When EndDrag cancels, it calls this with a zero delta and a null MouseState. That
            /// call only reaches the child-block branch, which never reads ms.
            /// </summary>
            private void BlockEditor_Drag(System.Drawing.Point ptDelta, Widget.MouseState ms)
            {
                if (dragBlockEditor == this)
                {
                    float x = ms.XFloat / Dimensions.Width;
                    // finish is x moved back by the delta. If x is 0.75 and the delta is a quarter
                    // of the width, finish is 0.5, so the range is anchor 0.5 with length 0.25.
                    // Min and Max give the same range when dragging leftwards.
                    float finish = x - ptDelta.X / Dimensions.Width;

                    dragAnchor = Math.Min(x, finish);
                    // The floor of 1e-05 keeps the range from being empty, so a press without
                    // movement still selects items at that spot.
                    dragSelection = Math.Max(Math.Abs(x - finish), 1e-05);

                    UpdateDragSelection(selectionGeneration, dragAnchor, dragSelection, extendSelection);

                    // The highlight node is optional. Without it, only the selection states
                    // change.
                    CanvasNode timeselection = (CanvasNode)Skin.FindChildById("timeselection");
                    if(timeselection != null)
                    {
                        if (!timeselection.Visible)
                        timeselection.Visible = true;
                        timeselection.Box.ContentRectangle.Left.Value = dragAnchor;
                        timeselection.Box.ContentRectangle.Width.Value = dragSelection;
                        timeselection.ApplyLayoutChange();
                    }

                    if (bp != null)
                    {
                        // The value passed is the pointer position clamped to 0..1, even when the
                        // mouse leaves the editor.
                        bp(Macro.bound(x, 0.0, 1.0));
                    }
                }
                else if (dragBlockEditor != null)
                {
                    Block block = (Block)DataBinding.GetProperty(dragBlockEditor.ActiveDataContext, dragBlockEditor.Binding);
                    // dx is passed by reference through the Measure stage, so the edit helpers may
                    // narrow it before it is applied.
                    double dx = ptDelta.X / Dimensions.Width;

                    double ydelta = 0.0;

                    switch (subhit)
                    {
                        case "leftedge":
                            TemporalEditorHelpers.Edit(this, null, TemporalEdit.TrimStart, EditStage.Measure, 0.0, ref dx, ref ydelta);
                            // The start is kept between 0 and 0.01 before the fixed right edge,
                            // and the length is recomputed so that edge stays put. For start 0.2,
                            // length 0.3 and dx 0.35, the start becomes bound(0.55, 0, 0.49) =
                            // 0.49 and the length becomes 0.01.
                            block.Start = Macro.bound(dragAnchor + dx, 0.0, (dragAnchor + dragAnchor2) - 0.01);
                            block.Length = (dragAnchor + dragAnchor2) - block.Start;
                            OnBlockChange(block);
                            break;
                        case "rightedge":
                            TemporalEditorHelpers.Edit(this, null, TemporalEdit.TrimLength, EditStage.Measure, 0.0, ref dx, ref ydelta);
                            // The length is held within [0.01, 1.0]. For length 0.3 and dx -0.4,
                            // the result is 0.01 instead of a negative value.
                            block.Length = Macro.bound(dragAnchor + dx, 0.01, 1.0);
                            OnBlockChange(block);
                            break;
                        default:
                            // Measure first narrows dx to an amount every selected item accepts,
                            // and then Inner applies that same dx. Without the Measure pass, Inner
                            // would clamp each block separately, and the spacing between the
                            // selected blocks would change.
                            TemporalEditorHelpers.Edit(this, null, (deferDrag) ? TemporalEdit.DeferDrag : TemporalEdit.Move, EditStage.Measure, 0.0, ref dx, ref ydelta);
                            TemporalEditorHelpers.Edit(this, null, (deferDrag) ? TemporalEdit.DeferDrag : TemporalEdit.Move, EditStage.Inner, 0.0, ref dx, ref ydelta);
                            break;
                    }

                    Update(true);
                    // A deferred drag only stores an offset and does not move any block, so no
                    // Drag notification is sent until the commit.
                    if (!deferDrag)
                    {
                        NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Drag));
                    }
                }
            }

            /// <summary>
            /// On a normal finish, this opens the context menu at the mouse position converted to
            /// screen coordinates. On cancel, it ends the deferred drag with EndCancel, which skips
            /// the commit and resets deferDrag and the offset.
            /// </summary>
            private void BlockEditor_EndDeferDrag(bool cancel)
            {
                if (deferDrag)
                {
                    if (!cancel)
                    {
                        PointF pos = Convert(WidgetHost.MouseClientPosition, CoordinateSpace.Screen);
                        WidgetHost.PopContextMenu(this, pos, null);
                    }
                    else
                    {
                        BlockEditor_EndDeferDrag(TemporalEdit.DeferDrag, true);
                    }
                }
            }
            /// <summary>
            /// Sends End or EndCancel for the given operation with zero anchor and deltas. Passing
            /// DeferCopy makes EndEdit commit clones rather than move the originals.
            /// </summary>
            private void BlockEditor_EndDeferDrag(TemporalEdit operation, bool cancel)
            {
                TemporalEditorHelpers.Edit(this, null, operation, cancel ? EditStage.EndCancel : EditStage.End, 0, 0, 0);
            }

            /// <summary>
            /// Ends whichever of the three modes BeginDrag started. dragBlockEditor is cleared
            /// afterwards in every case.
            /// </summary>
            private void BlockEditor_EndDrag(bool cancel)
            {
                if (deferDrag)
                {
                    BlockEditor_EndDeferDrag(cancel);
                }
                else if (dragBlockEditor == this)
                {
                    CanvasNode timeselection = (CanvasNode)Skin.FindChildById("timeselection");

                    if (timeselection != null)
                    {
                        // Ending a rubber-band drag only hides the highlight. The item selections
                        // it produced remain.
                        timeselection.Visible = false;
                    }
                }
                else if (dragBlockEditor != null)
                {
                    DragEnded(0);
                    if (cancel)
                    {
                        // Replaying Drag with a zero delta restores the block before the End
                        // stage. For leftedge the start goes back to dragAnchor and the length to
                        // dragAnchor2. For rightedge the length goes back to dragAnchor. For a
                        // move, Inner with dx 0 returns each item to its saved start.
                        BlockEditor_Drag(new System.Drawing.Point(0, 0), null);
                    }
                    TemporalEditorHelpers.Edit(this, null, TemporalEdit.Move, cancel ? EditStage.EndCancel : EditStage.End, 0.0, 0.0, 0.0);

                    NotifyChange(new ChangeDetails(cancel ? ChangeDetails.CategoryEnum.CancelEdit : ChangeDetails.CategoryEnum.EndEdit));
                }
                // Because this is cleared, a later Drag without a new BeginDrag changes nothing.
                dragBlockEditor = null;
            }
            #endregion

            #region Public methods
            /// <summary>
            /// The range is inclusive at both ends. Inside it, only an unselected item is picked,
            /// and it gets the generation tag. Outside it, an item tagged with this generation is
            /// dropped. Other items are dropped unless extend is set. With generation 5, an item
            /// tagged 3 outside the range stays at 3 when extending and goes to 0 otherwise.
            /// </summary>
            private int DetermineDragSelectionState(int generation, double start, double length, bool extend,
                                                    double position, int selectionState)
            {
                int result = selectionState;
                if ((position >= start) && (position <= (start + length)))
                {
                    // Begin a new selection
                    if (selectionState == 0)
                    {
                        result = generation;
                    }
                }
                else if (selectionState == generation)
                {
                    result = 0;
                }
                else if (!extend)
                {
                    result = 0;
                }
                return result;
            }

            /// <summary>
            /// Points are tested by their left position. Blocks are tested by their left edge and
            /// then, if still unselected, by their right edge, so a block is picked when either
            /// edge lies in the range. Every child block must have an editor in the skin, because
            /// the lookup result is used without a null check.
            /// </summary>
            private void UpdateDragSelection(int generation, double start, double length, bool extend)
            {
                EvaluatorEditor function = (EvaluatorEditor)Skin.FindChildById("editor_Function");
                if (function != null)
                {
                    foreach (EvaluatorEditor.PointEditor p in function.Points)
                    {
                        p.Selection = DetermineDragSelectionState(generation, start, length, extend,
                                                                  p.Box.ContentRectangle.Left.Value, p.Selection);
                    }
                }

                Block rootBlock = (Block)AttachedProperty;
                if (rootBlock != null)
                {
                    foreach (Block block in rootBlock.Children)
                    {
                        BlockEditor blockEditor = (BlockEditor)Skin.FindChildById(BlockEditorId(block));
                        blockEditor.Selection = DetermineDragSelectionState(generation, start, length, extend,
                                                                            blockEditor.Box.ContentRectangle.Left.Value,
                                                                            blockEditor.Selection);

                        if (blockEditor.Selection == 0)
                        {
                            // A block dropped because its left edge left the range can be picked
                            // again here when its right edge is still inside.
                            blockEditor.Selection = DetermineDragSelectionState(generation, start, length, extend,
                                                                                blockEditor.Box.ContentRectangle.Right.Value,
                                                                                blockEditor.Selection);
                        }
                    }
                }
                Invalidate();
            }

            /// <summary>
            /// Selection values toggle between 0 and 1. On mouse down without extend, the hit item
            /// becomes 1, and the other items clear when the hit item was unselected. With extend,
            /// the hit item toggles on mouse down while at most one item is selected, and on mouse
            /// up when more are. A mouse down that hits nothing and has no extend clears every
            /// item.
            /// </summary>
            private int DetermineMouseSelectionState(object obj, object objHit, int selectedItems, int selectionState,
                                                     bool newSelection, bool extend, bool mouseUp)
            {
                int result = selectionState;
                if (objHit != null)
                {
                    if (mouseUp)
                    {
                        if ((selectedItems <= 1) && (!extend))
                        {
                            result = 0;
                        }
                        else if ((obj == objHit) && (selectedItems > 1))
                        {
                            if (extend)
                            {
                                result = (selectionState > 0) ? 0 : 1;
                            }
                        }
                    }
                    else if (obj == objHit)
                    {
                        if (extend)
                        {
                            if (selectedItems <= 1)
                            {
                                result = (selectionState > 0) ? 0 : 1;
                            }
                        }
                        else
                        {
                            result = 1;
                        }
                    }
                    else if (!extend)
                    {
                        if (newSelection)
                        {
                            result = 0;
                        }
                    }
                }
                else if (!mouseUp && !extend)
                {
                    result = 0;
                }
                return result;
            }

            /// <summary>
            /// Counts the child block editors with a nonzero selection. Returns 0 when no block is
            /// attached.
            /// </summary>
            public int BlockSelectionCount
            {
                get
                {
                    Block rootBlock = (Block)AttachedProperty;
                    if (rootBlock != null)
                    {
                        int count = 0;
                        foreach (Block block in rootBlock.Children)
                        {
                            BlockEditor blockEditor = (BlockEditor)Skin.FindChildById(BlockEditorId(block));
                            if (blockEditor.selection != 0)
                                count++;
                        }
                        return count;
                    }
                    return 0;
                }
            }

            /// <summary>
            /// Each block covers the half-open span [left, right), so a position on a shared edge
            /// belongs to the block that starts there. When blocks overlap, the first one in
            /// Children wins.
            /// </summary>
            public BlockEditor HittestBlocks(double position)
            {
                Block rootBlock = (Block)AttachedProperty;
                if (rootBlock != null)
                {
                    foreach (Block block in rootBlock.Children)
                    {
                        BlockEditor blockEditor = (BlockEditor)Skin.FindChildById(BlockEditorId(block));
                        if ((position >= blockEditor.Box.ContentRectangle.Left.Value) &&
                            (position < blockEditor.Box.ContentRectangle.Right.Value))
                        {
                            return blockEditor;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Evaluator points take priority: blocks are searched only when no point is at the
            /// position. count is the combined total of selected points and blocks, and both kinds
            /// are decided together.
            /// </summary>
            private void UpdateSelection(double position, bool mouseUp)
            {
                Block rootBlock = (Block)AttachedProperty;
                if (rootBlock != null)
                {
                    EvaluatorEditor function = (EvaluatorEditor)Skin.FindChildById("editor_Function");
                    bool extend = ExtendSelectionCheck();
                    int comboCount = function.SelectionCount;
                    int blockCount = this.BlockSelectionCount;

                    EvaluatorEditor.PointEditor ksHit = function.HittestPoints(position);
                    BlockEditor blockHit = (ksHit == null) ? HittestBlocks(position) : null;
                    object objHit = (ksHit != null) ? (object)ksHit : (object)blockHit;
                    bool newSelection = false;
                    int count = comboCount + blockCount;
                    if (objHit != null)
                    {
                        if ((ksHit != null) && (ksHit.Selection == 0))
                        {
                            newSelection = true;
                        }
                        else if ((blockHit != null) && (blockHit.selection == 0))
                        {
                            newSelection = true;
                        }
                    }

                    // A plain press on an unselected item takes the fast path: everything else is
                    // deselected and only that item is selected.
                    if (newSelection && (!extend) && (!mouseUp))
                    {
                        TemporalEditorHelpers.DeselectAll(this, null, objHit);
                        if (ksHit != null)
                        {
                            ksHit.Selection = 1;
                        }
 
                        else if (blockHit != null)
                        {
                            blockHit.Selection = 1;

                        }
                    }
                    else
                    {
                        foreach (EvaluatorEditor.PointEditor p in function.Points)
                        {
                            p.Selection = DetermineMouseSelectionState(p, objHit, count, p.Selection,
                                                                       newSelection, extend, mouseUp);
                        }
                        foreach (Block block in rootBlock.Children)
                        {
                            BlockEditor blockEditor = (BlockEditor)Skin.FindChildById(BlockEditorId(block));
                            blockEditor.Selection = DetermineMouseSelectionState(blockEditor, objHit, count,
                                                                                 blockEditor.selection, newSelection,
                                                                                 extend, mouseUp);
                        }
                    }
                }
            }
            #endregion
            #region ITemporalEditor
            /// <summary>
            /// Timeline editor does not act as an ITemporalEditor
            /// when it is attached to the root block.
            /// </summary>
            public bool RootTemporalEditor
            {
                // The getter returns false only for an attached root block. It also returns true
                // when nothing is attached.
                get
                {
                    Block rootBlock = (Block)AttachedProperty;
                    if ((rootBlock != null) && (rootBlock.IsRootBlock))
                        return false;

                    return true;
                }
            }


            /// <summary>
            /// Clears the evaluator points and then every child block editor other than skip,
            /// recursing into each one. Missing editors are passed over here, unlike in the other
            /// loops over Children.
            /// </summary>
            public void DeselectAll(object skip)
            {
                Block rootBlock = (Block)AttachedProperty;
                if (rootBlock != null)
                {
                    EvaluatorEditor function = (EvaluatorEditor)Skin.FindChildById("editor_Function");
                    function.DeselectAll(skip);

                    foreach (Block block in rootBlock.Children)
                    {
                        BlockEditor blockEditor = (BlockEditor)Skin.FindChildById(BlockEditorId(block));
                        if ((blockEditor != skip) && (blockEditor != null))
                        {
                            blockEditor.Selection = 0;
                            blockEditor.DeselectAll(skip);
                        }
                    }
                }
            }

            public void SetTimeSelection(double start, double length)
            {
            }

            /// <summary>
            /// Clearing first keeps items from a previous edit out of this one. Each selected child
            /// block's start at this moment is saved as item.T. Move, DeferDrag and the commit
            /// measure their delta from these saved starts, so each delta is the total since Begin.
            /// With no attached block, the list stays empty and Edit does nothing.
            /// </summary>
            private void BeginEdit(TemporalEdit edit)
            {
                dragAnchors.Clear();

                Block rootBlock = (Block)AttachedProperty;
                if (rootBlock != null)
                {
                    // deferDrag is set before the snapshot. From then on, Drag and EndDrag route
                    // through the deferred path until EndEdit resets it.
                    if (edit == TemporalEdit.DeferDrag)
                        deferDrag = true;

                    int children = rootBlock.Children.Count;
                    for (int nLoop = 0; nLoop < children; nLoop++)
                    {
                        Block block = rootBlock.Children[nLoop];
                        BlockEditor blockEditor = (BlockEditor)Skin.FindChildById(BlockEditorId(block));
                        if (blockEditor.Selection != 0)
                        {
                            dragAnchors.Add(new DragItem(block.Start, blockEditor, block));
                        }
                    }
                }
            }

            private void Edit(TemporalEdit edit, ref double delta, ref double ydelta, ref int changes, bool measureOnly)
            {
                if (dragAnchors.Count == 0)
                    return;

                // changes grows by the number of snapshotted items whenever there are any. EndEdit
                // and EditOperation use that increase to decide whether to repaint.
                changes += dragAnchors.Count;
                Block rootBlock = (Block)AttachedProperty;
                switch (edit)
                {
                    case TemporalEdit.Delete:
                        foreach (DragItem item in dragAnchors)
                        {
                            rootBlock.RemoveBlock(item.Block);
                            item.Editor.Parent.RemoveChildById(item.Editor.Id);
                        }
                        break;
                    case TemporalEdit.Move:
                        foreach (DragItem item in dragAnchors)
                        {
                            // The start is limited to [0, 1 - length/2], so a block may run past
                            // the end by up to half its length. For T 0.6, length 0.4 and delta
                            // 0.3, the start is bound(0.9, 0, 0.8) = 0.8. In measure mode, delta
                            // becomes 0.2.
                            double start = Macro.bound(item.T + delta, 0.0, (1.0 - (item.Block.Length / 2.0)));
                            if (measureOnly)
                            {
                                delta = start - item.T;
                            }
                            else
                            {
                                item.Block.Start = start;
                                item.Editor.Box.ContentRectangle.Left = new LayoutValue(item.Block.Start);
                                item.Editor.Box.ContentRectangle.Right = new LayoutValue(item.Block.Start + item.Block.Length);
                            }
                        }
                        // Resorting, layout and repainting happen once, after all items have
                        // moved.
                        if (!measureOnly)
                        {
                            ResortBlocks();
                            Skin.ApplyLayoutChange();
                            Invalidate();
                        }
                        break;
                    case TemporalEdit.DeferDrag:
                        if (measureOnly)
                        {
                            foreach (DragItem item in dragAnchors)
                            {
                                // Uses the same bounds as Move, but only narrows the delta. For T
                                // 0.1, a delta of -0.3 becomes -0.1. Each item narrows the delta
                                // further, so the result fits every item.
                                delta = Macro.bound(delta, -item.T, (1.0 - (item.T + item.Block.Length / 2)));
                            }
                        }
                        else
                        {
                            // Blocks stay where they are. Only the offset is stored for drawing
                            // until DeferDragCommit applies it.
                            deferDragOffset = delta;
                            Invalidate();
                        }
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// The stored offset is applied without clamping, so it depends on the Measure stage
            /// having narrowed it already.
            /// </summary>
            private void DeferDragCommit(bool copy)
            {
                if (dragAnchors.Count > 0)
                {
                    Block rootBlock = (Block) AttachedProperty;
                    foreach (DragItem item in dragAnchors)
                    {
                        if (copy)
                        {
                            // A copy is a cloned block added at the offset start. Its editor is
                            // built under innerClient at level 1, so it gets no nested child
                            // editors. It is wired to this editor's handlers, and the selection
                            // moves from the original to the copy.
                            Block block = item.Block.Clone();
                            block.Start = item.T + deferDragOffset;
                            rootBlock.AddBlock(block, false);
                            CanvasNode canvas = (CanvasNode)Skin.FindChildById("innerClient");
                            BlockEditor newBlockEditor = CreateBlockEditor(StyleSheet, block, VerticalRange,
                                                                           canvas, true, 1, BlockEditors_Changed);
                            newBlockEditor.Clicked += BlockEditors_Clicked;
                            newBlockEditor.Pressed += BlockEditors_Pressed;
                            item.Editor.Selection = 0;
                            newBlockEditor.Selection = 1;
                        }
                        else
                        {
                            item.Block.Start = item.T + deferDragOffset;

                            item.Editor.Box.ContentRectangle.Left = new LayoutValue(item.Block.Start);
                            item.Editor.Box.ContentRectangle.Right = new LayoutValue(item.Block.Start + item.Block.Length);
                        }
                    }
                    ResortBlocks();
                    Skin.ApplyLayoutChange();
                    Invalidate();
                }
            }

            private void EndEdit(TemporalEdit edit, bool cancel, ref int changes)
            {
                // Deferred operations commit unless cancelled. Both outcomes reset deferDrag and
                // the offset.
                if ((edit == TemporalEdit.DeferCopy) || (edit == TemporalEdit.DeferDrag))
                {
                    if (!cancel)
                    {
                        DeferDragCommit(edit == TemporalEdit.DeferCopy);
                    }
                    deferDrag = false;
                    deferDragOffset = 0.0;
                    Invalidate();
                }
                else if (cancel)
                {
                    int oldChanges = changes;
                    double oldDelta = 0.0;
                    double oldYDelta = 0.0;
                    // In apply mode with a zero delta, a cancelled Move puts every item back at
                    // its saved start.
                    Edit(edit, ref oldDelta, ref oldYDelta, ref changes, false);

                    if (oldChanges != changes)
                    {
                        Invalidate();
                    }
                }
            }

            /// <summary>
            /// Begin and OneShot take the snapshot. OneShot, Inner and Measure run Edit, which only
            /// narrows the delta on Measure. End and EndCancel finish the edit. Blocks are handled
            /// before the evaluator editor, and it then receives the same delta, which the blocks
            /// may have narrowed.
            /// </summary>
            public void EditOperation(TemporalEdit edit, EditStage editStage, double anchorT,
                                      ref double delta, ref double ydelta)
            {
                int changes = 0;

                if ((editStage == EditStage.Begin) || (editStage == EditStage.OneShot))
                {
                    BeginEdit(edit);
                }

                if ((editStage == EditStage.OneShot) || (editStage == EditStage.Inner) || (editStage == EditStage.Measure))
                {
                    Edit(edit, ref delta, ref ydelta, ref changes, (editStage == EditStage.Measure));
                }

                if ((editStage == EditStage.End) || (editStage == EditStage.EndCancel))
                {
                    EndEdit(edit, editStage == EditStage.EndCancel, ref changes);
                }

                EvaluatorEditor function = (EvaluatorEditor)Skin.FindChildById("editor_Function");
                // The evaluator editor is used without a null check, so the skin must contain
                // editor_Function.
                function.EditOperation(edit, editStage, anchorT, ref delta, ref ydelta);

                if ((changes > 0) && (editStage != EditStage.Measure))
                {
                    Invalidate();
                }

            }
            #endregion
            #region methods
            /// <summary>
            /// On a root block, the press position becomes a fraction of the width and updates the
            /// selection as a mouse down. On any other block, all of its children are deselected.
            /// </summary>
            private void BlockEditor_MouseDown(Node hit, Widget.MouseState ms)
            {
                Block rootBlock = (Block) AttachedProperty;
                if (rootBlock != null)
                {
                    if (rootBlock.IsRootBlock)
                    {
                        double position = (ms.XFloat / Dimensions.Width);
                        UpdateSelection(position, false);
                        if (bp != null)
                        {
                            bp(position);
                        }
                    }
                    else
                    {
                        DeselectAll(null);
                    }
                    if (bn != null)
                    {
                        bn(this, true, ExtendSelectionCheck());
                    }
                }
            }
            /// <summary>
            /// The root block always uses one fixed id. Other ids use UniqueId formatted with the
            /// invariant culture, so an id does not change with locale. Every FindChildById lookup
            /// in this class relies on these ids being unique within the skin.
            /// </summary>
            public static string BlockEditorId(Block block)
            {
                if (block.IsRootBlock)
                {
                    return "rootblockeditor";
                }
                return "blockeditor_" + block.UniqueId.ToString(CultureInfo.InvariantCulture);
            }
            /// <summary>
            /// The editor is added to uiContext and then given its id, its block as the data
            /// context, and the change handler. With setLayout, its horizontal span runs from Start
            /// to Start + Length, the same span that Edit and DeferDragCommit set later.
            /// </summary>
            public static BlockEditor CreateBlockEditor(StyleSheet stylesheet, Block block, Range vRange, CanvasNode uiContext,
                                                        bool setLayout, Int32 level, ChangeHandler changeHandler)
            {
                string id = BlockEditorId(block);
                BlockEditor result = new BlockEditor(stylesheet, stylesheet.GetSkin(uiContext, typeof(BlockEditor), id));
                uiContext.Add((Node)result);
                result.Id = id;
                result.Binding = String.Empty;
                result.Visible = true;
                Editor container = (Editor) uiContext.GetContainerOfType(typeof (Editor));
                result.DataContext = block;
                result.VerticalRange = vRange;
                result.Changed += changeHandler;
                if (setLayout)
                {
                    result.Box.ContentRectangle = new LayoutRectangle(new LayoutValue(0.0),
                                                                      new LayoutValue(block.Start + block.Length),
                                                                      new LayoutValue(1.0), new LayoutValue(block.Start));
                }

                // Only a level-0 editor becomes a drop target and builds editors for its children,
                // each at level 1. Nesting therefore stops one level down. Each child's events are
                // wired to the new parent, not to the caller.
                if (level == 0)
                {
                    result.DropTarget = true;
                    CanvasNode canvas = (CanvasNode)result.FindChildById("innerClient");
                    foreach (Block childBlock in block.Children)
                    {
                        BlockEditor newBlockEditor = CreateBlockEditor(stylesheet, childBlock, vRange, canvas,
                                                                       true, level+1, result.BlockEditors_Changed);
                        newBlockEditor.Pressed += result.BlockEditors_Pressed;
                        newBlockEditor.Clicked += result.BlockEditors_Clicked;
                    }
                }

                return result;
            }
            #region Event handlers

            /// <summary>
            /// A null editor clears all selections. Otherwise the selection is updated at the
            /// editor's midpoint, so HittestBlocks finds this block unless an evaluator point lies
            /// there. A release (mouseDown false) is handled as a mouse up.
            /// </summary>
            private void BlockEditors_Pressed(BlockEditor editor, bool mouseDown, bool extendSelection)
            {
                if (editor == null)
                {
                    DeselectAll(null);
                    return;
                }
                else
                {
                    UpdateSelection((editor.Box.ContentRectangle.Left.Value + editor.Box.ContentRectangle.Right.Value) / 2.0,
                                    !mouseDown);
                }
            }

            /// <summary>
            /// Passes the clicked position on unchanged when a handler is set.
            /// </summary>
            private void BlockEditors_Clicked(double position)
            {
                if (bo != null)
                {
                    bo(position);
                }
            }

            /// <summary>
            /// Repaints and then passes the child's change details on to this editor's listeners.
            /// </summary>
            private void BlockEditors_Changed(Editor editor, ChangeDetails change)
            {
                Invalidate();
                NotifyChange(change);
            }
            #endregion
            #endregion
        }
    }
}
