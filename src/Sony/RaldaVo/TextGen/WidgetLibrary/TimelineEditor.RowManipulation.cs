using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Xml.Serialization;

using Sony.RaldaVo.TextGen.CorePrimitives.GeometryPrimitives;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Timeline;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using Sony.RaldaVo.TextGen.CoreUI;

using Point = Sony.RaldaVo.TextGen.CorePrimitives.GeometryPrimitives.Point;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public partial class TimelineEditor: Editor, ITemporalEditor
    {
        #region Row Manipulation

        /// <summary>
        /// Handles a row's maximize flag being toggled, where the row is the one whose flag just
        /// changed. Maximizing saves the label's height and hooks middle_DynamicLayout so the row
        /// is stretched on each layout pass. Restoring leaves the maximized state and puts the
        /// saved height back on both widgets. Layout is applied before scrolling so that
        /// ScrollToShow works on the new geometry.
        /// </summary>
        private void rowLabel_RowMaximizeChanged(Timeline.Row row)
        {
            CanvasNode middle = (CanvasNode)this.Skin.FindChildById("middlerows");
            
            if (middle != null)
            {
                RowLabel rowLabel = FindRowLabel(row);
                // This is looked up from the row that was maximized before this call, because
                // maximizedRow is only reassigned further down. In the restore branch it is
                // therefore the editor whose height must be put back; in the maximize branch it is
                // not used.
                RowEditor rowEditor = FindRowEditor(this.maximizedRow);
                if (row.Maximized)
                {
                    this.maximizedRow = row;
                    // The label's height is cloned rather than referenced, so later layout writes
                    // to the live height do not change the saved value that the restore branch
                    // reapplies.
                    this.maximizeRestore = rowLabel.Box.ContentRectangle.Height.Clone();
                    middle.DynamicLayout += new CanvasNode.DynamicLayoutHandler(this.middle_DynamicLayout);
                }
                else
                {
                    this.LeaveMaximizedState(false);
                    // Label and editor each get their own clone of the saved height, so the two
                    // widgets never share one LayoutValue object.
                    rowLabel.Box.ContentRectangle.Height = this.maximizeRestore.Clone();
                    rowEditor.Box.ContentRectangle.Height = this.maximizeRestore.Clone();
                }

                this.middleRow_ScrollVisibilityChanged(false, 0.0, LayoutValue.UnitType.Percent);
                middle.ApplyLayoutChange();

                if (row.Maximized)
                {
                    ScrollToShow(middle, rowLabel, true);
                    // Auto scroll is frozen only after the maximized row has been scrolled into
                    // view, so the view stays on that row.
                    FreezeAutoScroll(middle);
                }
                else
                {
                    ScrollToShow(middle, rowLabel, true);
                }
            }
        }

        /// <summary>
        /// Runs on each layout pass of the middle canvas while a row is maximized. It stretches
        /// that row's label and editor to the canvas's full content height.
        /// </summary>
        private void middle_DynamicLayout(CanvasNode canvas, double layoutWidth, double layoutHeight)
        {
            if (this.maximizedRow != null)
            {
                // 'mock up' row fills mean container no matter what the saved height
                double pixelHeight = canvas.Box.ContentRectangle.Height.GetValue(LayoutValue.UnitType.Pixel, this.StyleSheet.EmSize, layoutHeight);
                // Example: if the canvas content resolves to 400 pixels and the label's height is
                // in pixels, the label's Value becomes 400.
                LayoutValue pixelMeasure = new LayoutValue(pixelHeight, LayoutValue.UnitType.Pixel);

                RowLabel rowLabel = (RowLabel)(FindRowLabel(this.maximizedRow));
                RowEditor row = (RowEditor)(FindRowEditor(this.maximizedRow));

                // Only Value is written, so the label keeps its own unit type. The pixel measure
                // is converted into that unit, with pixelHeight as the reference.
                rowLabel.Box.ContentRectangle.Height.Value = pixelMeasure.GetValue(rowLabel.Box.ContentRectangle.Height.Type, this.StyleSheet.EmSize, pixelHeight);
                // The editor copies the label's result as a clone, so both rows line up without
                // sharing one height object.
                row.Box.ContentRectangle.Height = rowLabel.Box.ContentRectangle.Height.Clone();
            }
        }

        private void rowLabel_RowMuteChanged(Timeline.Row row)
        {
            this.invalidateRowEditors(row);
            if (this.bk != null)
                this.bk(row);
        }

        /// <summary>
        /// Removes the deleted row's label and editor, together with those of every descendant row.
        /// Any maximized state is undone first, so the restore path can still find the widgets it
        /// resets.
        /// </summary>
        private void rowLabel_RowDeleted(Timeline.Row row)
        {
            if (this.maximizedRow != null)
            {
                // The currently maximized row is restored even when it is not the row being
                // deleted.
                this.maximizedRow.Maximized = false;
                this.rowLabel_RowMaximizeChanged(this.maximizedRow);
            }

            // The loop walks backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (int rowEditorCounter = this.rowEditors.Count - 1; rowEditorCounter >= 0; rowEditorCounter--)
            {
                RowEditor finding = this.rowEditors[rowEditorCounter];
                Timeline.Row compare = finding.AttachedRow;
                // A match is either the deleted row itself or any row beneath it, so a whole
                // subtree is cleared in one pass.
                if (compare == row || compare.IsDescendantOf(row))
                {
                    finding.Parent.RemoveChildById(finding.Id);
                    this.rowEditors.RemoveAt(rowEditorCounter);
                }
            }
            for (int rowLabelCounter = this.rowLabels.Count - 1; rowLabelCounter >= 0; rowLabelCounter--)
            {
                RowLabel finding = this.rowLabels[rowLabelCounter];
                Timeline.Row compare = finding.AttachedRow;
                if (compare == row || compare.IsDescendantOf(row))
                {
                    finding.Parent.RemoveChildById(finding.Id);
                    this.rowLabels.RemoveAt(rowLabelCounter);
                }
            }

            // Focus goes back to this editor, because the removed label may have held it.
            if (this.WidgetHost != null)
                this.WidgetHost.Focus = this;
            
            CanvasNode timeline = (CanvasNode)(this.Skin.FindChildById("timeline"));
            if (timeline != null)
                timeline.ApplyLayoutChange();

            if (this.bj != null)
                this.bj(row);
        }

        /// <summary>
        /// Only descendants of the toggled row are touched, not the row itself. Each descendant
        /// shows or hides according to its own IsHidden state, which keeps nested collapsed rows
        /// hidden.
        /// </summary>
        private void rowLabel_RowExpandToggleChanged(Timeline.Row row)
        {
            foreach (RowEditor rowEditor in this.rowEditors)
            {
                Timeline.Row compare = rowEditor.AttachedRow;
                if (compare.IsDescendantOf(row))
                    rowEditor.Visible = !compare.IsHidden;
            }
        }

        /// <summary>
        /// Called by stylesheet
        /// </summary>
        private void RowLabel_PostConstruct(Widget widget, params object[] args)
        {
            RowLabel rowLabel = (RowLabel)widget;
            // args[0] must be the Timeline.Row passed when the widget was created; any other type
            // makes the cast throw.
            rowLabel.AttachedRow = (Timeline.Row)(args[0]);
        }

        /// <summary>
        /// Called by stylesheet
        /// </summary>
        private void RowEditor_PostConstruct(Widget widget, params object[] args)
        {
            RowEditor rowEditor = (RowEditor)widget;
            rowEditor.AttachedRow = (Timeline.Row)(args[0]);
            // Unlike labels, editors also get a back reference to this TimelineEditor.
            rowEditor.TimelineEditorParent = this;
        }

        /// <summary>
        /// Builds widgets for a row and then for its children, depth first, in pre-order. The index
        /// object is shared across the whole walk, so numbering continues from one subtree to the
        /// next. If several rows are maximized, the last one visited is reported.
        /// </summary>
        private void RowCreationWalk(Timeline.Row row, CanvasNode labelCanvas, CanvasNode timelineCanvas, ref Timeline.Row maximizedRow, ReferenceInteger index, int level)
        {
            if (row.Maximized)
                maximizedRow = row;

            // CreateRowEditor returns the label canvas that this row's children are built into.
            labelCanvas = CreateRowEditor(row, labelCanvas, timelineCanvas, index, level);

            foreach (Timeline.Row child in row.Children)
            {
                RowCreationWalk(child, labelCanvas, timelineCanvas, ref maximizedRow, index, level + 1);
            }
        }

        public override void OnDataContextChange(bool typechange)
        {
            // Shut down any popup that may be active for a collection.
            // Otherwise, that collection's target will never be unhooked after the collection is shut down.
            Factory.DismissPopupEditor(this);

            // The skin must provide client, label, timeline and scrollregion nodes. Only the
            // favorites container is optional.
            Object obj = this.ActiveDataContext;

            CanvasNode workspace = (CanvasNode)(this.Skin.FindChildById("client"));
            CanvasNode labelCanvas = (CanvasNode)(workspace.FindChildById("label"));
            CanvasNode timelineCanvas = (CanvasNode)(workspace.FindChildById("timeline"));
            CanvasNode scrollCanvas = (CanvasNode)(workspace.FindChildById("scrollregion"));
            CanvasNode favoritesCanvas = (CanvasNode)(workspace.FindChildById("favoritescontainer"));

            // Every row widget and list is cleared before rebuilding, so a context change never
            // leaves behind widgets for an old timeline.
            labelCanvas.RemoveAll();
            timelineCanvas.RemoveAll();
            scrollCanvas.RemoveAll();

            this.rowEditors.Clear();
            this.rowLabels.Clear();
            this.rangeBar = null;

            // Maximized state is left before rebuilding, because the widgets it referred to have
            // just been removed.
            if (this.maximizedRow != null)
                LeaveMaximizedState(true);

            if (favoritesCanvas != null)
            {
                Check favcheck = (Check)favoritesCanvas.FindChildById("timeline_favorites");
                // The favorites check is created only once. Later context changes find it by id
                // and reuse it instead of adding a duplicate.
                if (favcheck == null)
                {
                    favcheck = (Check)this.StyleSheet.CreateWidget(favoritesCanvas, -1,
                         typeof(Check), null, String.Empty, typeof(bool), true,
                         "timeline_favorites", new Editor.ChangeHandler(this.favorites_Pressed));
                    favcheck.TooltipText = Sony.RaldaVo.TextGen.WidgetLibrary.Resources.Tooltips.Collections;
                }
            }

            // If there is valid attached data then proceed.
            if (obj != null)
            {
                Timeline.Row mRow = null;

                // add row editors
                if (AttachedTimeline.RowContainer.Children.Count > 0)
                {
                    // The container starts at level -1, so its direct children are built at level
                    // 0. A maximized row found during the walk is handed back through mRow.
                    RowCreationWalk(AttachedTimeline.RowContainer, labelCanvas, timelineCanvas, ref mRow, new ReferenceInteger(0), -1);
                }

                // add scrollbar editor
                this.rangeBar = (RangeEditor)this.StyleSheet.CreateWidget(scrollCanvas, -1,
                     typeof(RangeEditor), this, "View", typeof(Range), true,
                     "scrollview", null);
                // The scroll view cannot be shrunk below 0.04 of its range.
                this.rangeBar.MinimumLength = 0.04;

                this.InvalidateLayout();

                // Maximize is reapplied only after the new labels and editors exist, because
                // rowLabel_RowMaximizeChanged looks them up with FindRowLabel and FindRowEditor.
                if (mRow != null)
                    rowLabel_RowMaximizeChanged(mRow);
            }
        }

        private void favorites_Pressed(Editor editor, Editor.ChangeDetails change)
        {
            CanvasNode workspace = (CanvasNode)(this.Skin.FindChildById("client"));
            CanvasNode favoritesCanvas = (CanvasNode)(workspace.FindChildById("favoritescontainer"));
            Check favcheck = (Check)favoritesCanvas.FindChildById("timeline_favorites");
            // The popup is anchored at the centre of the check. The cast applies to the sum before
            // the division, so Left 10 and Right 31 give (int)41.0 / 2 = 20.
            System.Drawing.Point popuppositionfull = new System.Drawing.Point((int)(favcheck.RectangleF.Left + favcheck.RectangleF.Right) / 2,
                (int)(favcheck.RectangleF.Top + favcheck.RectangleF.Bottom) / 2);

            PaletteManager.ShowPalettePopup(this, Resources.DisplayStrings._Collections, MetaTextCollection.Instance,
                favcheck, popuppositionfull, this.Collection_Selected);
        }

        private void Collection_Selected(ICollectionItem item)
        {
            // Items of any other type are ignored.
            if (item is MetaTextCollectionItem)
            {
                MetaTextCollectionItem effectcollitem = (MetaTextCollectionItem)item;
                MetaTextEffect effect = effectcollitem.Effect;

                //Exit PopupState
                this.WidgetHost.ModalWidget = null;

                this.bm(effect, -1);
            }
        }

        private void rowEditor_Changed(Editor editor, Editor.ChangeDetails change)
        {
            // Only changes to the Range binding of an editor bound to a row trigger the relayout
            // and update. Every change is still forwarded by NotifyChange.
            if (editor.ActiveDataContext is Timeline.Row && editor.Binding == "Range" && this.bl != null)
            {
                this.bl();
                this.Skin.ApplyLayoutChange();
                this.Update(false);
            }

            NotifyChange(editor, change);
        }

        private void rowLabel_Changed(Editor editor, Editor.ChangeDetails change)
        {
            NotifyChange(editor, change);
        }

        #endregion

        #region Ruler Ticks

        private void rulerTicks_PostDraw(GraphicsState gs)
        {
            // Nothing is drawn until a ruler format has been set. The format draws the visible
            // view span against the full Range, using the textstyle node for its text.
            if (this.rulerFormat != null)
            {
                CanvasNode ticks = (CanvasNode)(this.Skin.FindChildById("rulerticks"));
                TextNode ttextnode = (TextNode)(ticks.FindChildById("textstyle"));

                this.rulerFormat.Draw(gs, ticks.Dimensions, this.view.Start, this.view.Length, this.Range, ttextnode);
            }
        }

        #endregion

        #region Drag and Drop

        private void TimelineEditor_DragDropQuery(IDataObject data, PointF ptf, ref bool allow)
        {
            // This only ever turns allow on, for payloads that carry a MetaTextEffect. Any other
            // payload leaves the caller's value unchanged.
            if (data.GetDataPresent(typeof(MetaTextEffect)))
                allow = true;
        }

        private void TimelineEditor_DragDropDrop(IDataObject data, PointF ptf)
        {
            if (data.GetDataPresent(typeof(MetaTextEffect)) && bm != null)
            {
                MetaTextEffect effect = (MetaTextEffect)data.GetData(typeof(MetaTextEffect));
                // -1 is the same argument Collection_Selected passes for a chosen collection
                // effect.
                bm(effect, -1);
            }
        }

        private void TimelineEditor_DragDropEnter(IDataObject data, PointF ptf)
        {

        }

        private void TimelineEditor_DragDropOver(IDataObject data, PointF ptf)
        {

        }

        private void TimelineEditor_DragDropLeave()
        {

        }

        #endregion

        #region Block Editor

        public partial class BlockEditor : Editor, ITemporalEditor
        {
            #region Constructors

            /// <summary>
            /// A null or empty skin falls back to the default block skin, and all input, drag and
            /// draw handlers are wired before any data context is set.
            /// </summary>
            public BlockEditor(StyleSheet stylesheet, string skin) :
                base(stylesheet, (skin == null || skin == String.Empty) ? "#block.xml" : skin)
            {
                //-----------------------------------------------------------------------------------------
                // Bunch-o-Events
                //-----------------------------------------------------------------------------------------

                this.MouseEnter += new MouseEnterHandler(this.BlockEditor_MouseEnter);
                this.MouseLeave += new MouseLeaveHandler(this.BlockEditor_MouseLeave);

                this.BeginDragEx += new BeginDragHandlerEx(this.BlockEditor_BeginDrag);
                this.Drag += new DragHandler(this.BlockEditor_Drag);
                this.EndDrag += new EndDragHandler(this.BlockEditor_EndDrag);

                this.Subhittest += new SubHittestHandler(this.BlockEditor_Subhittest);

                this.DragDropQuery += new DragDropQueryHandler(this.BlockEditor_DragDropQuery);
                this.DragDropDrop += new DragDropHandler(this.BlockEditor_DragDropDrop);
                this.DragDropOver += new DragDropHandler(this.BlockEditor_DragDropOver);
                this.DragDropEnter += new DragDropHandler(this.BlockEditor_DragDropEnter);
                this.DragDropLeave += new DragDropLeaveHandler(this.BlockEditor_DragDropLeave);

                this.MouseDown += new MouseDownHandler(this.BlockEditor_MouseDown);
                this.Click += new ClickHandler(this.BlockEditor_Click);

                this.HostChanged += new HostChangedHandler(this.BlockEditor_HostChanged);
                this.PostDraw += new DrawHandler(this.BlockEditor_PostDraw);
            }

            /// <summary>
            /// While a drag is deferred, each dragged block is outlined at its start shifted by
            /// deferDragOffset. Positions are in fractions of the editor width. Example: Start 0.2,
            /// offset 0.1, Length 0.3 and width 500 give a rectangle at x 150 that is 150 wide.
            /// </summary>
            private void BlockEditor_PostDraw(GraphicsState gs)
            {
                if (this.deferDrag)
                {
                    using (Pen p = new Pen(Color.FromArgb(100, 32, 32, 100), 2))
                    {
                        foreach (DragItem d in this.dragAnchors)
                        {
                            Block b = d.Block;
                            gs.Graphics.DrawRectangle(p, (float)((this.deferDragOffset + b.Start) * this.Dimensions.Width), 0,
                                (float)(this.Dimensions.Width * b.Length), this.Dimensions.Height);
                        }
                    }
                }
            }
            #endregion

            #region Properties
            private const double DragDropLeadIn = 30.0;

            private string subhit = String.Empty;
            /// <summary>
            /// The full vertical span is the default, until a parent or caller sets a different
            /// one.
            /// </summary>
            private Range verticalRange = new Range(0.0, 1.0);

            public Range VerticalRange
            {
                get { return this.verticalRange; }
                set
                {
                    // The tolerance of 1e-9 stops values that are equal apart from rounding from
                    // triggering another propagation and relayout.
                    if (!this.verticalRange.Equals(value, 0.000000001))
                    {
                        // A new Range is stored, so the caller's instance is not shared with this
                        // editor.
                        this.verticalRange = new Range(value.Start, value.Length);

                        EvaluatorEditor eval = (EvaluatorEditor)this.Skin.FindChildById("editor_Function");

                        if (eval != null)
                            eval.VerticalRange = this.verticalRange;
                        
                        Block b = (Block)this.AttachedProperty;
                        if (b != null)
                        {
                            foreach(Block child in b.Children)
                            {
                                // Child block editors are found in this skin by their generated
                                // id. Each child receives the same range and runs its own setter,
                                // so the range reaches the whole nested tree.
                                BlockEditor childBlockEditor = (BlockEditor)this.Skin.FindChildById(BlockEditorId(child));
                                if (childBlockEditor != null)
                                    childBlockEditor.VerticalRange = value;
                            }
                        }

                        this.ApplyLayoutChange();
                    }
                }
            }

            private int selection = 0;
            public int Selection
            {
                get { return this.selection; }
                set
                {
                    // Activation tags are toggled only when the value actually changes. The
                    // "selection" tag is on for any nonzero value.
                    if (this.selection != value)
                    {
                        this.selection = value;

                        //-----------------------------------------------------------------
                        // Toggling activation
                        //-----------------------------------------------------------------

                        this.ToggleActivationTags("selection", value != 0);
                    }
                }
            }

            /// <summary>
            /// These are the blocks that BlockEditor_PostDraw outlines while deferDrag is set.
            /// </summary>
            private List<DragItem> dragAnchors = new List<DragItem>();
            private BlockEditor dragBlockEditor;
            private double dragAnchor = 0.0;
            private double dragSelection = 0.0;
            private double dragAnchor2 = 0.0;
            private Block dragDropBlock = null;
            private double dropPosition = 0.0;
            private bool deferDrag = false;
            /// <summary>
            /// This offset, in fractions of the editor width, is added to each dragged block's
            /// start when the outlines are drawn.
            /// </summary>
            private double deferDragOffset = 0.0;
            private int selectionGeneration = 0;
            private bool extendSelection = false;

            #endregion

            #region Events / Handlers

            public event PressHandler Pressed;
            public event ClickHandler Clicked;
            public event ScrubHandler Scrubbed;

            //-----------------------------------------------------------------

            private PointF ptfContextMenuClick = new PointF();

            //-----------------------------------------------------------------

			public override bool IsSupportedType(Type type)
			{
				// Types are matched by full name, so any type whose full name equals Block's is
				// accepted.
				return type.FullName==typeof(Sony.RaldaVo.TextGen.CoreGraphics.Block).FullName;
			}

            /// <summary>
            /// Returns true only when a function editor exists and it handled the binding; in that
            /// case this editor also relays out.
            /// </summary>
            public override bool ExternalUpdate(string binding)
            {
                EvaluatorEditor eval = (EvaluatorEditor)this.Skin.FindChildById("editor_Function");
                bool ret = false;

                if (eval != null && eval.ExternalUpdate(binding))
                {
                    ret = true;
                    this.ApplyLayoutChange();
                }

                return ret;
            }

            public override void OnDataContextChange(bool typechange)
            {
                // Shut down any popup that may be active for a collection.
                // Otherwise, that collection's target will never be unhooked after the collection is shut down.
                Factory.DismissPopupEditor(this);

                CanvasNode evaluatorcontainer = (CanvasNode)(this.Skin.FindChildById("evaluator_container"));
                Block b = (Block)this.AttachedProperty;

                // The old function editor is removed first, so a rebuild never leaves two widgets
                // with the same id.
                evaluatorcontainer.RemoveChildById("editor_Function");

                if (b != null)
                {
                    // Deleting the active name from this list gives the tags to switch off. For
                    // Add, "add.join.multiply.offset." becomes ".join.multiply.offset." before
                    // "add" is switched on.
                    string modes = "add.join.multiply.offset.";
                    string activate = String.Empty;
                    switch (b.CombineOp)
                    {
                        case Block.CombineMode.Add:
                            activate = "add";
                            break;
                        case Block.CombineMode.Join:
                            activate = "join";
                            break;
                        case Block.CombineMode.Mulitply:
                            activate = "multiply";
                            break;
                        default:
                            // Any combine mode other than the three handled above throws instead
                            // of leaving the tags unset.
                            throw (new NotImplementedException("unimplemented block combine mode"));
                    }
                    this.ToggleActivationTags(modes.Replace(activate, String.Empty), false);
                    this.ToggleActivationTags(activate, true);

                    // A function editor is created only for blocks that have a function. It starts
                    // with this editor's current vertical range and forwards its clicks, presses,
                    // double clicks and drag ends.
                    if (b.Function != null)
                    {
                        string editorname = "editor_Function";
                        EvaluatorEditor eeditor = (EvaluatorEditor)this.StyleSheet.CreateWidget(evaluatorcontainer, -1,
                             typeof(EvaluatorEditor), b, "Function", typeof(Evaluator), true,
                             editorname, this.Evaluator_Changed);

                        if (eeditor != null)
                        {
                            eeditor.VerticalRange = this.verticalRange;

                            eeditor.Clicked += this.Evaluator_Clicked;
                            eeditor.Pressed += this.Evaluator_Pressed;
                            eeditor.DoubleClicked += this.Evaluator_DoubleClicked;
                            eeditor.DragEnded += this.DragEnded;
                        }
                    }
                }
            }

            private void Evaluator_Clicked(double position)
            {
                // Clicks and presses both go through UpdateSelection, with true here and false for
                // a press. The Clicked event is raised only after the selection has been updated.
                this.UpdateSelection(position, true);

                if (this.Clicked != null)
                    this.Clicked(position);
            }

            private void Evaluator_DoubleClicked(double position)
            {
                TemporalEditorHelpers.DeselectAll(this, null, null);
            }

            private void DragEnded(double position)
            {
                EvaluatorEditor evaluatorEditor = (EvaluatorEditor)this.Skin.FindChildById("editor_Function");
                // When at most one item is selected across this block and its function editor
                // together, ending a drag clears the selection.
                if(evaluatorEditor.SelectionCount + this.BlockSelectionCount <= 1)
                {
                    this.DeselectAll(null);
                }
            }

            private bool ExtendSelectionCheck()
            {
                // Selection is extended only while the Control key is held.
                return (((this.WidgetHost.ModifierKeys & System.Windows.Forms.Keys.Control) != 0) ? true : false);
            }

            private void Evaluator_Pressed(double position)
            {
                this.UpdateSelection(position, false);
            }

            private void Evaluator_Changed(Editor editor, ChangeDetails change)
            {
                this.NotifyChange(change);
            }

            #endregion
        }

        #endregion
    }
}
