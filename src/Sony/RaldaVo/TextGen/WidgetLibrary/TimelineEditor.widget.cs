/*
 * Lets the user add, place, size and edit curve blocks on a timeline, and hosts the per-row
 * editors that lay the timeline out. A new block comes from a dropped or palette-chosen collection
 * item. It is cloned into the bound parent block, follows the pointer while dragged, and is then
 * stretched in a capture phase between its start and the pointer until a click or Escape ends the
 * phase. The dragDropBlock and dropPosition fields carry that block across the drag-enter, over,
 * drop, capture and leave handlers. RowEditor builds a curve, keyframe or range sub-editor for its
 * row and forwards selection, edit and update calls to it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using CorePrimitives = Sony.RaldaVo.TextGen.CorePrimitives;
using CoreUI = Sony.RaldaVo.TextGen.CoreUI;
using CoreGraphics = Sony.RaldaVo.TextGen.CoreGraphics;

using FilterLibrary = Sony.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using Layout = Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using NodeLibrary = Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using ParamLibrary = Sony.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using Timeline = Sony.RaldaVo.TextGen.CoreGraphics.Timeline;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public partial class TimelineEditor : CoreUI.Editor, ITemporalEditor
    {
        // encapsulation of a curve block
        public partial class BlockEditor : CoreUI.Editor, ITemporalEditor
        {
            #region Signature
            /// <summary>
            /// ClickHandler and ScrubHandler share one signature, so one method can handle both
            /// events, as RowEditor does when it wires Clicked and Scrubbed to editor_Scrubbed.
            /// </summary>
            public delegate void ClickHandler(double position);
            /// <summary>
            /// Raised with the pressing editor, or with null when an operation is cancelled;
            /// extendSelection tells listeners whether to keep selections held elsewhere.
            /// </summary>
            public delegate void PressHandler(BlockEditor editor, bool mouseDown, bool extendSelection);
            public delegate void ScrubHandler(double position);
            #endregion Signature
            #region Drawing
            /// <summary>
            /// Read-only record that pairs a time with a block and the editor showing that block.
            /// </summary>
            private class DragItem
            {
                public readonly double T;
                public readonly BlockEditor Editor;
                public readonly CoreGraphics.Block Block;

                public DragItem(double t, BlockEditor editor, CoreGraphics.Block block)
                {
                    this.T = t;
                    this.Editor = editor;
                    this.Block = block;
                }
            }
            #endregion
            #region Skin Interface (passive)
            // drag & drop operation completely processed at this point (mouse up, or press)
            private void BlockEditor_PostDrop(PointF ptf)
            {
                if (dragDropBlock != null)
                {
                    // The block's editor is looked up by the id derived from the block, so it must
                    // still be a child of the skin.
                    BlockEditor editor = (BlockEditor)Skin.FindChildById(BlockEditorId(dragDropBlock));
                    // Turns the pointer X into a fraction of the editor width, the unit that block
                    // Start and Length use.
                    double pos = ptf.X / Dimensions.Width;
                    // The small tolerance makes a pointer exactly at the anchor count as dragging
                    // right. For example, with dropPosition 0.3 and the pointer at 0.5, Start
                    // stays 0.3 and Length becomes 0.2, and the end handle is highlighted.
                    if (pos > dropPosition - 0.00001)
                    {
                        editor.ToggleActivationTags("startedit", false);
                        editor.ToggleActivationTags("endedit", true);
                        dragDropBlock.Start = dropPosition;
                        // Length is clamped above zero, so a pointer at or just left of the anchor
                        // still leaves a visible block.
                        dragDropBlock.Length = Math.Max(pos - dropPosition, 0.00001);
                    }
                    else
                    {
                        // Pointer left of the anchor: the anchor becomes the end. With
                        // dropPosition 0.3 and the pointer at 0.1, Start becomes 0.1 and Length
                        // 0.2, and the start handle is highlighted.
                        editor.ToggleActivationTags("startedit", true);
                        editor.ToggleActivationTags("endedit", false);
                        dragDropBlock.Start = pos;
                        dragDropBlock.Length = dropPosition - pos;
                    }

                    // Moves the block's editor to the new span and restores the z-order after each
                    // resize.
                    OnBlockChange(dragDropBlock);
                }
            }

            // Mouse event handler during Capture mode
            private bool BlockEditor_PostDropEventHandler(MouseEventArgs me, KeyEventArgs ke, PointF ptf)
            {
                // Only a left or right mouse event or the Escape key ends the capture phase; other
                // input is ignored and capture goes on.
                bool processEvent = (me != null && (me.Button == MouseButtons.Left || me.Button == MouseButtons.Right)) || (ke != null && ke.KeyCode == Keys.Escape);
                if (processEvent)
                {
                    // clean up any temporary drop elements
                    if (dragDropBlock != null)
                    {
                        BlockEditor editor = (BlockEditor)Skin.FindChildById(BlockEditorId(dragDropBlock));
                        // Clears the edge highlights and the drag look set in AddNewBlock.
                        editor.ToggleActivationTags("startedit.endedit", false);
                        editor.ToggleActivationTags("dragmode", false);
                        // Adds an animation row bound to the new editor's opacity effect. The
                        // editor was set to half opacity when created, and this row gives it a
                        // fade-in block that starts at the current animation time.
                        Timeline.ValueRow row = (Timeline.ValueRow)WidgetHost.AnimationTimeline.AddRow(editor, "Effects.[\"Opacity\"].Value", true, false);
                        row.Initialize("fade-in", null, new CoreGraphics.Block(WidgetHost.AnimationTime, 0.25, 1.0, new ParamLibrary.LinearRamp(1.0)), true, true, editor.InvalidationDelegate);
                        // Reported as user input once per finished placement, not on each resize
                        // during capture.
                        NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.UserInput));

                        // cleanup
                        dragDropBlock = null;
                    }
                    return false;   // no more processing
                }
                return true;    // continue capture mode
            }
            #endregion Skin Interface (passive)
            #region Skin Interface (active)
            // processing for drop over this route
            private void BlockEditor_DragDropDrop(IDataObject data, PointF ptf)
            {
                if (dragDropBlock != null)
                {
                    // Re-enables the overlay that BlockEditor_DragDropEnter disabled.
                    WidgetHost.DisableOverlay(false);
                    // The start after the drag-over phase becomes the fixed anchor.
                    // BlockEditor_PostDrop measures the pointer against it to set the block's
                    // span.
                    dropPosition = dragDropBlock.Start;
                    // Control then passes to capture mode: BlockEditor_PostDrop resizes the block
                    // and BlockEditor_PostDropEventHandler decides when capture ends.
                    WidgetHost.EnterCaptureMode(this, new CoreUI.WidgetHost.CaptureHandler(BlockEditor_PostDrop), new CoreUI.WidgetHost.CaptureEventHandler(BlockEditor_PostDropEventHandler));
                }
            }

            // Drop query to determine if tne new block dragged over this route can be accepted
            private void BlockEditor_DragDropQuery(IDataObject data, PointF ptf, ref bool allow)
            {
                // Only block collection items are accepted; for any other data, allow keeps the
                // value the caller passed in.
                if (data.GetDataPresent(typeof(CoreGraphics.BlockCollectionItem)))
                {
                    allow = true;
                }
            }

            private void ResortBlocks()
            {
                // The bound parent block holds the children whose editors are reordered.
                CoreGraphics.Block block = (CoreGraphics.Block)CorePrimitives.DataBinding.GetProperty(ActiveDataContext, Binding);
                // Children are sorted first, so each child's index becomes its editor's ZOrder.
                block.Resort(false);

                CoreGraphics.Node lastGroup = null;
                for (int i = 0; i < block.Children.Count; i++)
                {
                    CoreGraphics.Block child = block.Children[i];
                    BlockEditor editor = (BlockEditor)Skin.FindChildById(BlockEditorId(child));
                    editor.ZOrder = i;
                    // The parent node of the last child's editor is the node that gets resorted
                    // afterwards.
                    lastGroup = editor.Parent;
                }
                lastGroup.Resort();
            }
            #endregion Skin Interface
            #region Useful Co-routines
            // re-arrange block layout to reflect new time allocation
            private void OnBlockChange(CoreGraphics.Block block)
            {
                if (block != null)
                {
                    BlockEditor editor = (BlockEditor)Skin.FindChildById(BlockEditorId(block));
                    // Left and Right are relative layout values, so a block with Start 0.2 and
                    // Length 0.1 spans 20% to 30% of the row width.
                    editor.Box.ContentRectangle.Left = new Layout.LayoutValue(block.Start, Layout.LayoutValue.UnitType.Relative);
                    editor.Box.ContentRectangle.Right = new Layout.LayoutValue(block.Start + block.Length, Layout.LayoutValue.UnitType.Relative);
                    ResortBlocks();
                }
                // Runs even when block is null, as after a drag-leave removal, so the layout
                // reflects the removed editor.
                Skin.ApplyLayoutChange();
            }

            // process drop target, and create a new curve based on the item dropped here
            private CoreGraphics.Block AddNewBlock(CoreGraphics.BlockCollectionItem blockItem, PointF ptf)
            {
                // The dropped item's block is cloned, so changes here never touch the collection's
                // template block.
                CoreGraphics.Block newBlock = blockItem.Block.Clone();
                CoreGraphics.Block parent = (CoreGraphics.Block)CorePrimitives.DataBinding.GetProperty(ActiveDataContext, Binding);
                // The block starts DragDropLeadIn pixels left of the pointer, clamped at the row's
                // left edge. With width 400, X 100 and a lead-in of 10, Start is 90/400 = 0.225.
                newBlock.Start = Math.Max((ptf.X - DragDropLeadIn) / Dimensions.Width, 0);
                // The end is DragDropLeadIn pixels right of the pointer. In the same example,
                // Length is 110/400 − 0.225 = 0.05; at X 5, Start clamps to 0 and Length becomes
                // 15/400 = 0.0375.
                newBlock.Length = (ptf.X + DragDropLeadIn) / Dimensions.Width - newBlock.Start;

                // after adding the new widget to the block, the "Start" position might have change
                // if overlaps an existing block
                parent.AddBlock(newBlock, true);

                // create widget to render graph
                NodeLibrary.CanvasNode layout = (NodeLibrary.CanvasNode)Skin.FindChildById("innerClient");
                // The editor is created after AddBlock, so it is built over the block's possibly
                // shifted position inside the "innerClient" canvas.
                BlockEditor curveEditor = CreateBlockEditor(StyleSheet, newBlock, VerticalRange, layout, true, 1, new CoreUI.Editor.ChangeHandler(BlockEditors_Changed));
                curveEditor.Clicked += new BlockEditor.ClickHandler(BlockEditors_Clicked);
                curveEditor.Pressed += new BlockEditor.PressHandler(BlockEditors_Pressed);

                // The drag look and half opacity mark the block as provisional until
                // BlockEditor_PostDropEventHandler clears the tags and adds the fade-in.
                curveEditor.ToggleActivationTags("dragmode", true);
                curveEditor.AddEffect("Opacity");
                CorePrimitives.DataBinding.SetProperty(curveEditor, "Effects.[\"Opacity\"].Value", 0.5);

                return newBlock;
            }

            // process drop target, and create a new curve based on the item dropped here
            private void BlockEditor_DragDropEnter(IDataObject data, PointF ptf)
            {
                // Other data types are ignored, matching BlockEditor_DragDropQuery.
                if (data.GetDataPresent(typeof(CoreGraphics.BlockCollectionItem)))
                {
                    // The overlay stays disabled during the drag and is re-enabled on drop or
                    // leave.
                    WidgetHost.DisableOverlay(true);
                    CoreGraphics.BlockCollectionItem blockItem = (CoreGraphics.BlockCollectionItem)data.GetData(typeof(CoreGraphics.BlockCollectionItem));
                    try
                    {
                        CoreGraphics.Block newBlock = AddNewBlock(blockItem, ptf);
                        // dragDropBlock is set only if AddNewBlock returns. If it throws, the
                        // field keeps its earlier value, so the over, drop and leave handlers see
                        // no new block.
                        dragDropBlock = newBlock;
                        OnBlockChange(newBlock);
                    }
                    catch (Exception)
                    {
                        // guarantees that any exception thrown in the block link and creation logic is caught
                        // error containment
                    }
                }
            }

            // processing while drag & drop is in progress
            private void BlockEditor_DragDropOver(IDataObject data, PointF ptf)
            {
                if (dragDropBlock != null)
                {
                    // Only Start follows the pointer, with the same lead-in offset and left clamp
                    // as AddNewBlock; Length keeps its value, so the block slides without
                    // resizing.
                    dragDropBlock.Start = Math.Max((ptf.X - DragDropLeadIn) / Dimensions.Width, 0);
                    OnBlockChange(dragDropBlock);
                }
            }

            // drop target rescinded
            private void BlockEditor_DragDropLeave()
            {
                if (dragDropBlock != null)
                {
                    // remove child
                    Skin.RemoveChildById(BlockEditorId(dragDropBlock));
                    CoreGraphics.Block block = (CoreGraphics.Block)CorePrimitives.DataBinding.GetProperty(ActiveDataContext, Binding);
                    block.RemoveBlock(dragDropBlock);
                    OnBlockChange(null);

                    // cleanup
                    dragDropBlock = null;
                    WidgetHost.DisableOverlay(false);
                }
            }

            // stop drag & drop operation if the route is destroyed
            private void BlockEditor_HostChanged()
            {
                if (Host == null)
                {
                    // Any popup editor opened by this block editor is dismissed once it has no
                    // host.
                    Factory.DismissPopupEditor(this);
                }
            }

            // mouse is leaving the skin -- unhighlight any end-points
            private void BlockEditor_MouseLeave()
            {
                // Clears every hover and edge tag set by BlockEditor_MouseEnter, including
                // levelhover.
                ToggleActivationTags("hover.levelhover.startedit.endedit", false);
            }
            #endregion Useful Co-routines

            #region Editor Widget handling

            private void BlockEditor_MouseEnter(CoreGraphics.Node hit)
            {
                // Every hit gets "hover". Only the edge nodes also add their edit tag and fade in
                // at 0.07; any other node turns on at fade rate 0.
                string tag = "hover";
                double fadeRate = 0;
                switch (hit.Id)
                {
                    case "leftedge":
                        tag += ".startedit";
                        fadeRate = 0.07;
                        break;

                    case "rightedge":
                        tag += ".endedit";
                        fadeRate = 0.07;
                        break;
                }
                ToggleActivationTags(tag, true, fadeRate);
            }

            // invoke the pop-up editor and wire up a delegate to receive editor updates
            private void BlockEditor_PopModalEditor(CoreGraphics.Block block, CoreGraphics.Node anchor)
            {
                // A block with no Function gets an empty title in the popup.
                string details = (block.Function == null) ? String.Empty : block.Function.Description;
                // The popup sits 10 units right of the anchor node. Its changes come back through
                // PopupEditor_Changed, which redraws and passes the change on.
                Factory.PopupModalEditor(details, block, String.Empty, this, anchor, new PointF(10, 0), false, new CoreUI.Editor.ChangeHandler(PopupEditor_Changed), null);
            }

            // route a click event to the appropriate editor widget
            private void BlockEditor_Click(CoreGraphics.Node hit, bool right)
            {
                // The attached property must be a Block, because the cast throws otherwise; a null
                // value ignores the click.
                CoreGraphics.Block block = (CoreGraphics.Block)AttachedProperty;
                if (block != null)
                {
                    // A left click on the expand node opens the block's property popup, whether or
                    // not the block is the root.
                    if (hit.Id == "expand" && !right)
                    {
                        // operation cancelled -- tell controller to cancel operation
                        bn?.Invoke(null, false, false);
                        BlockEditor_PopModalEditor(block, hit);
                    }
                    else
                    {
                        // On the root block only a right click acts; a left click on it does
                        // nothing.
                        if (block.IsRootBlock)
                        {
                            if (right) // context-menu
                            {
                                // The mouse position is saved so that choosing AddCurve from the
                                // menu can place the new block where the user right-clicked.
                                ptfContextMenuClick = new PointF(WidgetHost.MouseClientPosition.X, WidgetHost.MouseClientPosition.Y);
                                // convert form client coordinate to control coordinate
                                ptfContextMenuClick = Convert(ptfContextMenuClick, 27u);
                                WidgetHost.PopContextMenu(this, block);
                            }
                        }
                        else
                        {
                            bn?.Invoke(this, false, ExtendSelectionCheck());
                            if(!right)
                            {
                                // A left click on an edge reports the time of that edge: the end
                                // for the right edge, Start for the left.
                                if (hit.Id == "rightedge")
                                {
                                    bo?.Invoke(block.Start + block.Length);
                                }
                                else if (hit.Id == "leftedge")
                                {
                                    bo?.Invoke(block.Start);
                                }
                            }
                            if (right)
                            {
                                WidgetHost.PopContextMenu(this, block);
                            }
                        }
                    }
                }
            }
            #endregion

            #region Menus

            // request a context menu to be created
            public override ContextMenu CreateContextMenu(object context)
            {
                // A Block context gets block menus: AddCurve for the root, and Delete,
                // SaveToCurves and PropertiesDlg for other blocks. Any other context gets the
                // Move, Copy and Cancel menu for a deferred drag.
                if (context is CoreGraphics.Block)
                {
                    CoreGraphics.Block block = (CoreGraphics.Block)context;
                    ContextMenu menu = new ContextMenu();
                    if (block.IsRootBlock)
                    {
                        menu.MenuItems.Add(Resources.Menus.AddCurve);
                    }
                    else
                    {
                        menu.MenuItems.Add(Resources.Menus.Delete);
                        menu.MenuItems.Add(Resources.Menus.SaveToCurves);
                        menu.MenuItems.Add(@"-");
                        menu.MenuItems.Add(Resources.Menus.PropertiesDlg);
                    }
                    return menu;
                }
                else
                {
                    ContextMenu menu = new ContextMenu();
                    menu.MenuItems.Add(Resources.Menus.Move);
                    menu.MenuItems.Add(Resources.Menus.Copy);
                    menu.MenuItems.Add(@"-");
                    menu.MenuItems.Add(Resources.Menus.Cancel);
                    return menu;
                }
            }

            // callback to dismiss a context menu
            public override void OnContextMenuDismiss(object context)
            {
                if (context is CoreGraphics.Block)
                {
                    // do nothing
                }
                else
                {
                    // Closing the deferred-drag menu without a choice ends the deferred drag as
                    // cancelled.
                    BlockEditor_EndDeferDrag(TemporalEdit.DeferDrag, true);
                }
            }

            // selection from one of the mini-menus created
            public override void OnContextMenuSelect(MenuItem item, object context)
            {
                if (context is CoreGraphics.Block)
                {
                    CoreGraphics.Block block = (CoreGraphics.Block)context;
                    if (block.IsRootBlock)
                    {
                        // Menu items are matched by their text against the resource strings, so a
                        // change to the menu text must also be made in CreateContextMenu.
                        if (item.Text == Resources.Menus.AddCurve)
                        {
                            Point position = new Point((int)ptfContextMenuClick.X, (int)ptfContextMenuClick.Y);
                            // Opens the curve palette at the saved right-click point; the chosen
                            // item arrives in Collection_Selected.
                            PaletteManager.ShowPalettePopup(this, Resources.DisplayStrings._Curves, CoreGraphics.BlockCollection.Instance, this, position, new PaletteManager.CollectionItemSelectedHandler(Collection_Selected));
                        }
                        else
                        {
                            // do nothing
                        }
                    }
                    else
                    {
                        if (item.Text == Resources.Menus.Delete)
                        {
                            // Selection is set before the delete edit goes through the nearest
                            // ancestor implementing ITemporalEditor, as a one-shot edit with zero
                            // time and anchor values.
                            Selection = 1;
                            TemporalEditorHelpers.Edit(GetParentOfType(typeof(ITemporalEditor)), null, TemporalEdit.Delete, EditStage.OneShot, 0, 0, 0);
                            NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.UserInput));
                        }
                        else if (item.Text == Resources.Menus.SaveToCurves)
                        {
                            // Saves a wrapper with an empty name around this block into the shared
                            // block collection.
                            CoreGraphics.BlockCollection.Instance.Save(new CoreGraphics.BlockCollectionItem(block, String.Empty), String.Empty, true, this);
                        }
                        else if (item.Text == Resources.Menus.PropertiesDlg)
                        {
                            BlockEditor_PopModalEditor(block, FindChildById("expand"));
                        }
                        else
                        {
                            // do nothing
                        }
                    }
                }
                else
                {
                    // An empty text or Cancel cancels. Any other choice finishes the deferred
                    // drag, as Copy if Copy was chosen and as Move otherwise.
                    bool cancel = (string.IsNullOrEmpty(item.Text) || (item.Text == Resources.Menus.Cancel));
                    BlockEditor_EndDeferDrag(item.Text == Resources.Menus.Copy ? TemporalEdit.Copy : TemporalEdit.Move, cancel);
                }
            }

            #endregion Menus

            #region Palette Interface handlers

            private void Collection_Selected(CoreGraphics.ICollectionItem item)
            {
                if (item is CoreGraphics.BlockCollectionItem)
                {
                    // The block is placed at the point saved by the right click that opened the
                    // root context menu.
                    PointF ptf = this.ptfContextMenuClick;
                    CoreGraphics.Block newBlock = AddNewBlock((CoreGraphics.BlockCollectionItem)item, ptf);
                    dragDropBlock = newBlock;
                    // Clears the modal palette before capture starts, so the following clicks
                    // reach BlockEditor_PostDropEventHandler.
                    WidgetHost.ModalWidget = null;
                    // This path has no drag-enter or drag-over steps, so the anchor is the start
                    // chosen by AddNewBlock, after any shift made by AddBlock.
                    dropPosition = dragDropBlock.Start;
                    WidgetHost.EnterCaptureMode(this, new CoreUI.WidgetHost.CaptureHandler(BlockEditor_PostDrop), new CoreUI.WidgetHost.CaptureEventHandler(BlockEditor_PostDropEventHandler));
                }
            }

            #endregion

            #region Expanded Editor Events

            // editor has been updated; propagate change event
            private void PopupEditor_Changed(CoreUI.Editor editor, ChangeDetails change)
            {
                Invalidate();
                NotifyChange(change);
            }
            #endregion Expanded Editor Events
        }

        #region Sub-Editor definitions
        // when viewing raw ref params, we need to encapsulate the ref as an object
        private class ReferenceInteger
        {
            public Int32 Value;
            public ReferenceInteger(Int32 value)
            {
                Value = value;
            }
        }
        // editor for a single row of the timeline
        public partial class RowEditor : CoreUI.Editor, ITemporalEditor
        {
            private bool oddShading;
            private TimelineEditor timelineEditor;    // container editor
            private Timeline.Row row;
            private CoreUI.Editor editor;
            public RowEditor(CoreUI.StyleSheet stylesheet, string skin)
                : base(stylesheet, (skin == null || skin == String.Empty) ? @"#timeline.row.xml" : skin)
            {
                HostChanged += new CoreGraphics.Node.HostChangedHandler(RowEditor_HostChanged);

                // setup the coordinate system
                NodeLibrary.CanvasNode graphArea = (NodeLibrary.CanvasNode)Skin.FindChildById("graphArea");
                // The drawing hooks are attached only if the skin has these nodes; a skin without
                // them draws none of these layers.
                if (graphArea != null)
                {
                    graphArea.PreDraw += new CoreGraphics.Node.DrawHandler(RowEditor_DrawCoordinateSystem);
                    graphArea.PostDraw += new CoreGraphics.Node.DrawHandler(RowEditor_DrawSignal);
                }
                NodeLibrary.CanvasNode client = (NodeLibrary.CanvasNode)Skin.FindChildById("client");
                if (client != null)
                {
                    client.PostDraw += new CoreGraphics.Node.DrawHandler(RowEditor_DrawOverlays);
                }

                // if the row is disabled, reject this node in hit-testing (for editing)
                Subhittest += new CoreUI.Widget.SubHittestHandler(RowEditor_Subhittest);
            }

            private CoreGraphics.Node RowEditor_Subhittest(CoreGraphics.Node subnode, bool dragDropTest)
            {
                // Returning null removes the whole subtree from hit-testing, so a disabled row
                // cannot be clicked, dragged over or edited.
                if (row != null && row.IsDisabled(true))
                {
                    return (null);
                }
                else
                {
                    return (subnode);
                }
            }

            public Timeline.Row AttachedRow { get { return row; } set { row = value; } }

            public TimelineEditor TimelineEditorParent
            {
                get { return timelineEditor; }
                set
                {
                    // remove old wiring
                    if(timelineEditor != null)
                    {
                        // The handler is removed from the old parent before the field changes.
                        // Delegates are equal when target and method match, so the new delegate
                        // instance removes the one added earlier, and a reparented row gets no
                        // stale or duplicate ViewChanged events.
                        timelineEditor.ViewChanged -= new ViewChangeHandler(timelineEditor_ViewChanged);
                    }

                    // set up new wiring
                    timelineEditor = value;
                    if (timelineEditor != null)
                    {
                        timelineEditor.ViewChanged += new ViewChangeHandler(timelineEditor_ViewChanged);
                    }
                }
            }

            public bool OddShading
            {
                get { return oddShading; }
                set
                {
                    // The odd and even tags are always set opposite to each other, so exactly one
                    // shading style is active.
                    ToggleActivationTags(@"odd", value);
                    ToggleActivationTags(@"even", !value);
                    oddShading = value;
                }
            }

            // is the type edited by this subEditor, suitable for row editing at any level
            public override bool IsSupportedType(Type type)
            {
                // Types are compared by full name, so only the timeline Row type matches;
                // subclasses and other types do not.
                return(type.FullName == typeof(Sony.RaldaVo.TextGen.CoreGraphics.Timeline.Row).FullName);
            }


            // inform sub-editor that the data context object has changed
            public override void OnDataContextChange(bool typechange)
            {
                // extract sub-editor type from row
                Timeline.Row row = (Timeline.Row)AttachedProperty;
                // The row comes from AttachedProperty rather than the row field.
                if (row != null)
                {
                    NodeLibrary.CanvasNode container = (NodeLibrary.CanvasNode)Skin.FindChildById("client");

                    // create the sub-editor
                    if (row.Type == Timeline.Row.RowType.Curve)
                    {
                        Timeline.ValueRow curveRow = (Timeline.ValueRow)row;
                        // Any editor already holding this id is removed first, so repeated
                        // data-context changes replace the sub-editor instead of stacking copies.
                        container.RemoveChildById(BlockEditor.BlockEditorId(curveRow.BlockContainer));
                        BlockEditor newEditor = BlockEditor.CreateBlockEditor(StyleSheet, curveRow.BlockContainer, curveRow.NominalRange, container, false, 0, new CoreUI.Editor.ChangeHandler(ContainedEditor_Changed));
                        // Both a click and a scrub on the curve move the timeline cursor.
                        newEditor.Clicked += new BlockEditor.ClickHandler(editor_Scrubbed);
                        newEditor.Scrubbed += new BlockEditor.ScrubHandler(editor_Scrubbed);
                        newEditor.Pressed += new BlockEditor.PressHandler(editor_Pressed);
                        editor = newEditor;
                    }
                    else if (row.Type == Timeline.Row.RowType.KeyframePolling)
                    {
                        Timeline.KeyframeRow keyframeRow = (Timeline.KeyframeRow)row;
                        string id = @"keyframe";
                        container.RemoveChildById(id);
                        // use the stylesheet to create a class of widget
                        IRowEditor newEditor = (IRowEditor)StyleSheet.CreateWidget(container, -1, typeof(IRowEditor), keyframeRow, @"KeyframeContainer", typeof(ParamLibrary.IRow), true, id, new CoreUI.Editor.ChangeHandler(ContainedEditor_Changed));
                        editor = newEditor;
                    }
                    else if (row.Type == Timeline.Row.RowType.Default && row.Level == 1)
                    {
                        string id = @"range";
                        container.RemoveChildById(id);
                        RangeEditor newEditor = (RangeEditor)StyleSheet.CreateWidget(container, -1, typeof(RangeEditor), row, @"Range", typeof(CoreGraphics.Range), true, id, new CoreUI.Editor.ChangeHandler(ContainedEditor_Changed));
                        // The range editor is set to not update aggressively.
                        newEditor.AggressiveUpdate = false;
                        editor = newEditor;
                    }

                    if (timelineEditor != null)
                    {
                        // Brings the new sub-editor in line with the timeline's current view right
                        // away, without waiting for the next ViewChanged event.
                        timelineEditor_ViewChanged(); // propagate view changes for this row-editor
                    }
                }
            }
 

            #region Event handling for sub-editors
            private void editor_Pressed(BlockEditor editor, bool mouseDown, bool extendSelection)
            {
                if (timelineEditor != null)
                {
                    // A press without extend-selection clears the selection in every other row;
                    // this row editor is passed as the skip argument.
                    if (!extendSelection)
                    {
                        timelineEditor.DeselectAll(this);
                    }
                }
            }
            private void editor_Scrubbed(double position)
            {
                Timeline.Row row = (Timeline.Row)AttachedProperty;
                if (row != null)
                {
                    // The row maps the sub-editor position through GetRelativeTime, and the result
                    // is scaled by the timeline Range. A relative time of 0.25 with a Range of 8
                    // puts the cursor at 2.
                    position = row.GetRelativeTime(position);
                    timelineEditor.SetCursorPosition(position * timelineEditor.Range);
                }
            }

            #endregion Event handling for sub-editors

            #region ITemporalEditor Implementation

            public bool RootTemporalEditor { get { return false; } }

            /// <summary>
            /// Deselect the everything currently selected within this editor.
            /// </summary>
            /// <param name="skip">Blocks currently selected in this editor that should not be deselected.</param>
            public void DeselectAll(object skip)
            {
                // Each ITemporalEditor call is forwarded only when the current sub-editor
                // implements the interface; otherwise the call does nothing.
                if(editor != null && (editor is ITemporalEditor))
                {
                    ITemporalEditor tEditor = (ITemporalEditor)editor;
                    tEditor.DeselectAll(skip);
                }
            }

            /// <summary>
            /// Set a range of the timeline being shown in this editor as 'currently selected'.
            /// </summary>
            /// <param name="start">The start time of the selection within this editor.</param>
            /// <param name="length">The length of time of the selection within this editor.</param>
            public void SetTimeSelection(double start, double length)
            {
                if(editor != null && (editor is ITemporalEditor))
                {
                    ITemporalEditor tEditor = (ITemporalEditor)editor;
                    tEditor.SetTimeSelection(start, length);
                }                
            }

            /// <summary>
            /// Move, copy, change the length or delete the currently selected blocks or keyframes in this row.
            /// </summary>
            /// <param name="edit">The editing operation being performed.</param>
            /// <param name="editStage">The stage of the edit operation being performed. Defer, mouse-down, mouse-up, etc...</param>
            /// <param name="delta">The time delta that needs adjustment from the editor. If the editor makes no adjustment, then this is left unchanged.</param>
            public void EditOperation(TemporalEdit edit, EditStage editStage, double anchorT, ref double delta, ref double deltaY)
            {
                if(editor != null && (editor is ITemporalEditor))
                {
                    ITemporalEditor tEditor = (ITemporalEditor)editor;
                    // delta and deltaY pass through by reference, so any change the sub-editor
                    // makes reaches the caller; without a sub-editor they are left unchanged.
                    tEditor.EditOperation(edit, editStage, anchorT, ref delta, ref deltaY);
                }
            }
            #endregion

            #region Editor
            // data binding update from program has arrived
            public override bool ExternalUpdate(string binding)
            {
                Timeline.Row row = (Timeline.Row)AttachedProperty;
                // The update applies when the given binding is a substring of the row's binding.
                if (row != null && row.Binding.Contains(binding))
                {
                    // determine the type of child editor and route update logic accordingly
                    // this is not quite class-pure, but we returned a row class earlier and we don't want
                    // to re-acquire
                    if (row.Type == Timeline.Row.RowType.Curve)
                    {
                        Timeline.ValueRow curveRow = (Timeline.ValueRow)row;
                        BlockEditor childEditor = (BlockEditor)Skin.FindChildById(BlockEditor.BlockEditorId(curveRow.BlockContainer));
                        // The vertical range is refreshed from the row before the block editor
                        // updates, so the curve redraws at the row's current nominal range.
                        childEditor.VerticalRange = curveRow.NominalRange;
                        return childEditor.ExternalUpdate(null);
                    }
                    else if (row.Type == Timeline.Row.RowType.KeyframePolling)
                    {
                        IRowEditor childEditor = (IRowEditor)Skin.FindChildById(@"keyframe");
                        // The keyframe editor is updated, but its result is not returned; the
                        // method reports false for this case.
                        childEditor.ExternalUpdate(null);
                    }
                }
                return (false);
            }
            private void ContainedEditor_Changed(CoreUI.Editor editor, ChangeDetails change)
            {
                // The change is raised again with the original sub-editor as its source, so
                // listeners can tell which contained editor changed.
                NotifyChange(editor, change);
            }
            #endregion Editor
        }
        #endregion Sub-Editor definitions
    }
}
