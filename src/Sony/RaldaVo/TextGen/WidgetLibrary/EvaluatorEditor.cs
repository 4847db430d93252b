/*
 * Edits an Evaluator on a canvas by turning it into one PointEditor child per point. Each point
 * sits at its normalized time across the width and at its value, mapped through VerticalRange,
 * down the height. Drags and context-menu commands are routed through TemporalEditorHelpers.Edit
 * with a TemporalEdit kind and an EditStage. EditOperation dispatches those stages to BeginEdit,
 * which snapshots the selected points into dragAnchors, then Edit, which measures or applies, then
 * EndEdit, which commits or cancels. A right-drag only previews ghost markers until a Move, Copy
 * or Cancel menu choice commits it, and OnDataContextChange rebuilds every point editor from the
 * evaluator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Drawing;
using System.Windows.Forms;

using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using Cn = Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CorePrimitives;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public partial class EvaluatorEditor : Editor, ITemporalEditor
    {
        /// <summary>
        /// Width and height, in em, of each point editor box. The -0.3 em offsets used in the
        /// layout values are half of this, so a 0.6 em box is centred on its point.
        /// </summary>
        private const double PointEmSize = 0.6;
        /// <summary>
        /// Editors in the order they were added, each also a child of the "client" canvas;
        /// RemoveExistingPointEditors and the Delete edit remove from both so the two stay in step.
        /// </summary>
        private List<PointEditor> points = new List<PointEditor>();
        /// <summary>
        /// Evaluator the current editors were built from; ExternalUpdate only tries an in-place
        /// reposition while AttachedProperty is still this same reference.
        /// </summary>
        private Evaluator evalPrevious = null;
        /// <summary>
        /// Value range mapped onto the editor height, built as Range(start, length), so the default
        /// covers 0 to 1.
        /// </summary>
        private Range verticalRange = new Range(0, 1);
        /// <summary>
        /// Normalized time of the last successful hittest against the curve; the double-click
        /// insert and the insert marker use it.
        /// </summary>
        private double hitPosition;
        /// <summary>
        /// Curve value at hitPosition, used to place the insert marker vertically.
        /// </summary>
        private double hitValue;
        private string xLabel = "";
        private string yLabel = "";
        private bool rootTemporalEditor = false;
        private bool lockFirstPoint = false;
        private bool drawBackground = false;
        /// <summary>
        /// True from the BeginEdit of a DeferDrag until the drag ends; while set, PreDraw shows
        /// ghost markers and Drag only moves the preview.
        /// </summary>
        private bool deferDrag = false;
        /// <summary>
        /// Normalized time shift of the deferred-drag preview, added to each anchor's T when
        /// drawing and when committing.
        /// </summary>
        private double deferDragOffset = 0;
        /// <summary>
        /// Point editor that started the current drag; while null the Drag and EndDrag handlers do
        /// nothing.
        /// </summary>
        private PointEditor dragItem = null;
        /// <summary>
        /// When set, Drag zeroes the horizontal delta; a left-drag with Control held sets it.
        /// </summary>
        private bool constrainX = false;
        /// <summary>
        /// When set, Drag zeroes the vertical delta; Alt on a left-drag or any right-drag sets it.
        /// </summary>
        private bool constrainY = false;
        /// <summary>
        /// When true, Drag puts back the vertical delta from before the measure pass, so the
        /// clamped ydelta returned by Measure is not used.
        /// </summary>
        private bool allowVerticalDeformations = false;

        /// <summary>
        /// Snapshot of one selected point taken at the start of an edit. Move computes each
        /// position as T + delta and Value + ydelta·range, so deltas are measured from these
        /// originals and never accumulate step by step.
        /// </summary>
        private class DragItem
        {
            public readonly double T;
            public readonly double Value;
            public readonly PointEditor Editor;
            public readonly object Object;
            public DragItem(double t, double value, PointEditor editor, object obj)
            {
                T = t;
                Value = value;
                Editor = editor;
                Object = obj;
            }
        }

        /// <summary>
        /// Anchors in points-list order, filled by BeginEdit and read by Edit, DeferDragCommit and
        /// the ghost-marker drawing.
        /// </summary>
        private List<DragItem> dragAnchors = new List<DragItem>();

        // --- 
        public EvaluatorEditor(StyleSheet stylesheet, string skin)
            : base(stylesheet, string.IsNullOrEmpty(skin) ? "#evaleditor.xml" : skin)
        {

            //Attach some handlers
            BeginDragEx += new Widget.BeginDragHandlerEx(EvaluatorEditor_BeginDrag);
            // The drag, hittest, hover and double-click handlers below drive point insertion and
            // point moves.
            Drag += new Widget.DragHandler(EvaluatorEditor_Drag);
            EndDrag += new Widget.EndDragHandler(EvaluatorEditor_EndDrag);
            Hittest += new Widget.HittestHandler(EvaluatorEditor_Hittest);
            MouseEnter += new Widget.MouseEnterHandler(EvaluatorEditor_MouseEnter);
            MouseLeave += new Widget.MouseLeaveHandler(EvaluatorEditor_MouseLeave);
            MouseMove += new Widget.MouseMoveHandler(EvaluatorEditor_MouseMove);
            DoubleClick += new Widget.DoubleClickHandler(EvaluatorEditor_DoubleClick);
            HostChanged += new Node.HostChangedHandler(EvaluatorEditor_HostChanged);

            //We also need to override the predraw of this widget to handle our rendering of the background
            Cn.CanvasNode client = (Cn.CanvasNode)Skin.FindChildById("client");
            // Without a "client" node no background, curve or ghost markers are drawn, because all
            // of that is done in this pre-draw hook.
            if (client != null)
                client.PreDraw += new Node.DrawHandler(EvaluatorEditor_PreDraw);
        }


        /// <summary>
        /// Paints, beneath the point editors, an optional shaded background with a zero line, the
        /// axis labels and the sampled curve. During a deferred drag it also paints a ghost marker
        /// for each anchor.
        /// </summary>
        void EvaluatorEditor_PreDraw(GraphicsState gs)
        {
            if (drawBackground)
            {
                Range vr = VerticalRange;

                using (Brush background = new SolidBrush(Color.FromArgb(128, 200, 200, 200)))
                    gs.Graphics.FillRectangle(background, 0, 0, Dimensions.Width, Dimensions.Height);

                using (Pen zeroLine = new Pen(Color.FromArgb(128, 0, 0, 0)))
                {
                    // Maps value 0 to a pixel row with the same formula as
                    // MapValueToNormalizedPosition; e.g. range start -1, length 2 and height 100
                    // gives (1 - 0.5) · 100 = 50.
                    double zeroVal = (1 - ((0 - vr.Start) / vr.Length)) * Dimensions.Height;
                    gs.Graphics.DrawLine(zeroLine, 0, (float)zeroVal, Dimensions.Width, (float)zeroVal);
                }

                float fontSize = 10;
                float xyPadding = 5;
                if (!string.IsNullOrEmpty(xLabel) || !string.IsNullOrEmpty(YLabel))
                {
                    using (Font f = new Font("Arial", fontSize, FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        float zeroVal = (float)((1 - ((0 - vr.Start) / vr.Length)) * Dimensions.Height);
                        using (Brush textbrush = new SolidBrush(Color.FromArgb(128, 0, 0, 0)))
                        {
                            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
                            {
                                if (!string.IsNullOrEmpty(xLabel))
                                {
                                    format.Alignment = StringAlignment.Far;
                                    format.LineAlignment = StringAlignment.Near;
                                    // X label is right-aligned in a band just above the zero line.
                                    gs.Graphics.DrawString(xLabel, f, textbrush, new RectangleF(0, zeroVal - xyPadding - fontSize, Dimensions.Width, fontSize + xyPadding), format);
                                }

                                if (!string.IsNullOrEmpty(yLabel))
                                {
                                    format.Alignment = StringAlignment.Near;
                                    format.LineAlignment = StringAlignment.Far;
                                    // Y label sits at the top-left, inset by the padding.
                                    gs.Graphics.DrawString(yLabel, f, textbrush, new RectangleF(0, xyPadding, Dimensions.Width - xyPadding, fontSize), format);
                                }
                            }
                        }
                    }
                }

                Evaluator e = (Evaluator)AttachedProperty;
                // Samples every 1.5 pixels of width; e.g. a width of 300 gives dx 0.005 and about
                // 200 + 3 segments. The extra samples run t past 1, where evaluation is clamped to
                // 1 and the clip below hides anything drawn beyond the width.
                double dx = 1.5 / Dimensions.Width;
                int segments = (int)((double)1 / dx) + 3;

                double start = 0; 
                double end = Dimensions.Width / 1;
                double offset = 0;

                PointF[] points = new PointF[segments];

                // With start at 0 this begins sampling at t = 0.
                double t = Math.Floor(start / dx) * dx;
                for (int i = 0; i < segments; i++)
                {
                    // Both the time and the resulting value are clamped, so the drawn line never
                    // leaves the vertical range.
                    double val = e.Evaluate(Macro.bound(t, 0, 1));
                    val = Macro.bound(val, vr.Start, vr.End);

                    // With offset and start both 0 this is simply t · width.
                    double xval = (t - offset) * (end - start);
                    double yval = (1 - ((val - vr.Start) / vr.Length)) * Dimensions.Height;
                    points[i] = new PointF((float)xval, (float)yval);

                    t += dx;
                }

                // Clip to the editor box for the polyline only, then restore the previous clip.
                gs.PushClipRegion();
                gs.Graphics.Clip = new Region(new RectangleF(0, 0, Dimensions.Width, Dimensions.Height));
                using (Pen curvePen = new Pen(Color.FromArgb(128, 64, 64, 128), 1.5f))
                    gs.Graphics.DrawLines(curvePen, points);
                gs.PopClipRegion();
            }


            // Ghost markers: a 10-pixel circle centred at each anchor's original time shifted by
            // deferDragOffset and at its snapshot value; the curve itself is untouched until
            // commit.
            if (deferDrag)
            {
                using (Brush b = new SolidBrush(Color.FromArgb(100, 32, 32, 100)))
                {
                    Range vr = VerticalRange;
                    foreach (DragItem di in dragAnchors)
                    {
                        double xval = (di.T + deferDragOffset) * Dimensions.Width;
                        double yval = (1 - ((di.Value - vr.Start) / vr.Length)) * Dimensions.Height;
                        gs.Graphics.FillEllipse(b, (float)(xval - 5), (float)(yval - 5), 10, 10);
                    }
                }
            }
        }

        // ---
        public int SelectionCount
        {
            get
            {
                // Counts editors whose Selection is positive.
                int c = 0;
                foreach (PointEditor pe in points)
                {
                    if (pe.Selection > 0)
                        ++c;
                }
                return c;
            }
        }
        // ---
        public PointEditor HittestPoints(double position)
        {
            // Returns the first editor whose left layout value, its normalized time, equals
            // position within 1e-9, or null when none matches.
            foreach (PointEditor pe in points)
            {
                double pos = pe.Box.ContentRectangle.Left.Value;
                if (Macro.IsWithinEpsilon(pos, position, 1E-9))
                    return pe;
            }

            return null;
        }
        // --- 
        public List<PointEditor> Points
        {
            get { return points; }
        }
        // --- 
        public bool LockFirstPoint
        {
            get { return lockFirstPoint; }
            set { lockFirstPoint = value; }
        }
        // --- 
        public string XLabel
        {
            get { return xLabel; }
            // The assigned key is replaced by its display string, so the getter returns the
            // resolved text, not the value that was set.
            set { xLabel = ResManager.GetDisplayString(typeof(EvaluatorEditor), value); }
        }
        // --- 
        public string YLabel
        {
            get { return yLabel; }
            // Resolved through the resource manager just like XLabel.
            set { yLabel = ResManager.GetDisplayString(typeof(EvaluatorEditor), value); }
        }
        // --- 
        public bool DrawBackground
        {
            get { return drawBackground; }
            set { drawBackground = value; }
        }

        // ---
        public delegate void ClickHandler(double position);
        // --- Raised when a point editor is single clicked.
        public event ClickHandler Clicked;
        // --- Rasied when a point editor is pressed.
        public event ClickHandler Pressed;
        // --- Raised when an editor is double clicked.
        public event ClickHandler DoubleClicked;
        // --- Raised when a drag of a point editor ends.
        public event ClickHandler DragEnded;
        // --- 
        public bool RootTemporalEditor
        {
            get { return rootTemporalEditor; }
            set { rootTemporalEditor = value; }
        }

        // ---
        public void DeselectAll(object skip)
        {
            // skip is compared by reference, so passing null clears every editor.
            foreach (PointEditor pe in points)
            {
                if (!ReferenceEquals(pe, skip))
                    pe.Selection = 0;
            }
        }
        // ---
        public void SetTimeSelection(double start, double length)
        {
            //not supported
        }

        // --- 
        private void BeginEdit(TemporalEdit edit)
        {
            // Starts an edit by snapshotting every selected editor into dragAnchors. Only
            // DeferDrag raises the deferDrag flag; a copy is chosen later, at the End stage.
            Evaluator e = (Evaluator)AttachedProperty;
            dragAnchors.Clear();

            if (edit == TemporalEdit.DeferDrag)
                deferDrag = true;

            for (int i = 0; i < points.Count; i++)
            {
                PointEditor p = points[i];
                if (p.Selection != 0)
                {
                    // For editable curves the snapshot takes the time and value the curve stores
                    // for the editor's point. Other evaluators have no movable time, so T is 0 and
                    // the value comes from the editor's binding.
                    if (e is IEditableCurve)
                    {
                        IEditableCurve ie = (IEditableCurve)e;
                        int point = ie.IndexOfPoint(p.DataContext);
                        dragAnchors.Add(new DragItem(ie.PointPosition(point), ie.PointValue(point), p, p.DataContext));
                    }
                    else
                    {
                        dragAnchors.Add(new DragItem(0, p.Value, p, p.DataContext));
                    }
                }
            }
        }

        /// <summary>
        /// With measureOnly, narrows delta and ydelta to what the curve and range allow and changes
        /// nothing. Otherwise it applies the edit to every anchor. changes grows by the anchor
        /// count in both cases.
        /// </summary>
        private void Edit(TemporalEdit edit, ref double delta, ref double ydelta, ref int changes, bool measureOnly)
        {
            if (dragAnchors.Count == 0)
                return;

            Evaluator e = (Evaluator)AttachedProperty;
            IEditableCurve ie = e is IEditableCurve ? (IEditableCurve)e : null;
            int c = dragAnchors.Count;
            // Positive deltas walk anchors last to first and negative deltas first to last, so the
            // leading point moves before the ones behind it. This matters because the curve
            // restricts moves against adjacent points.
            int i = c - 1;
            int end = -1;
            int step = -1;
            if (delta < 0)
            {
                i = 0;
                end = c;
                step = 1;
            }
            changes = changes + c;

            switch (edit)
            {
                // Delete looks up each point's index afresh on every pass because earlier removals
                // shift indices. A first point locked at the origin is kept along with its editor.
                case TemporalEdit.Delete:
                    if (ie != null)
                    {
                        for (; i != end; i += step)
                        {
                            DragItem d = dragAnchors[i];
                            int point = ie.IndexOfPoint(d.Object);
                            if (!(ie.LockFirstPointAtOrigin && point == 0))
                            {
                                ie.RemovePoint(point);
                                d.Editor.Parent.RemoveChildById(d.Editor.Id);
                                points.Remove(d.Editor);
                            }
                        }
                    }
                    break;
                case TemporalEdit.Move:
                    {
                        PointEditor lastUpdated = null;
                        for (; i != end; i += step)
                        {
                            DragItem d = dragAnchors[i];
                            // ydelta is a fraction of the range; e.g. value 0.4, ydelta 0.25 and a
                            // range starting at 0 with length 2 give 0.4 + 0.5 = 0.9, bounded to
                            // [0, 2].
                            double yval = Macro.bound(d.Value + (ydelta * VerticalRange.Length), VerticalRange.Start, VerticalRange.End);
                            
                            if (ie != null)
                            {
                                int point = ie.IndexOfPoint(d.Object);
                                // A first point locked at the origin is not moved; it reports time
                                // 0 and leaves delta unchanged.
                                bool skip = ie.LockFirstPointAtOrigin && point == 0;
                                double actual = skip ? 0 : ie.MovePoint(d.Object, d.T + delta, measureOnly, 0, 1);
                                //NOTE - we have to correct the delta here since the evaluator restricts movement based on fixed-points, adjacent points, etc.
                                if (measureOnly)
                                {
                                    // Each anchor rewrites ydelta and delta, so later anchors are
                                    // tested against the delta already narrowed by earlier ones
                                    // and the caller receives the last result.
                                    ydelta = (yval - d.Value) / VerticalRange.Length;
                                    if (!skip)
                                        delta = actual - d.T;
                                }
                                else
                                {
                                    //Update the visual for this point
                                    d.Editor.Value = yval;
                                    // Moves the visual to the clamped value and the time the curve
                                    // actually accepted, both offset by half the box size.
                                    d.Editor.Box.ContentRectangle.Top = new LayoutValue(MapValueToNormalizedPosition(yval), LayoutValue.UnitType.Percent, -0.3, LayoutValue.UnitType.Em);
                                    d.Editor.Box.ContentRectangle.Left = new LayoutValue(actual, LayoutValue.UnitType.Percent, -0.3, LayoutValue.UnitType.Em);
                                    lastUpdated = d.Editor;
                                }
                            }
                            else if (!measureOnly)
                            {
                                d.Editor.Value = yval;
                                d.Editor.Box.ContentRectangle.Top = new LayoutValue(MapValueToNormalizedPosition(yval), LayoutValue.UnitType.Percent, -0.3, LayoutValue.UnitType.Em);
                                lastUpdated = d.Editor;
                            }
                        }
                        // Layout is reapplied once after the loop, through the last editor
                        // updated, rather than once per point.
                        if (lastUpdated != null)
                            lastUpdated.ApplyLayoutChange();
                    }
                    break;
                case TemporalEdit.DeferDrag:
                    {
                        if (measureOnly)
                        {                            
                            if (dragAnchors.Count > 0)
                            {
                                // Keeps the first anchor just above time 0 and the last at or
                                // below 1; e.g. anchors at 0.2 and 0.7 with delta -0.5 become
                                // about -0.2, and delta 0.5 becomes 0.3. When the first anchor is
                                // vertically constrained, the second anchor sets the lower bound
                                // instead.
                                if (!dragAnchors[0].Editor.VerticallyConstrained)
                                    delta = Math.Max(delta, -(dragAnchors[0].T - 0.00000001));
                                else if (dragAnchors.Count > 1)
                                    delta = Math.Max(delta, -(dragAnchors[1].T - 0.00000001));

                                if (dragAnchors.Count > 0)
                                    delta = Math.Min(delta, 1 - dragAnchors[dragAnchors.Count - 1].T);
                            }
                        }
                        else
                        {
                            // Applying a deferred drag only stores the preview offset and
                            // repaints; the curve changes in DeferDragCommit.
                            deferDragOffset = delta;
                            Invalidate();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Commits a deferred drag by copying or moving each anchor by deferDragOffset. It then
        /// rebuilds all editors and reselects those whose points landed at the recorded times. A
        /// first point locked at the origin can be copied but never moved.
        /// </summary>
        private void DeferDragCommit(bool copy)
        {
            Evaluator e = (Evaluator)AttachedProperty;
            IEditableCurve ie = e is IEditableCurve ? (IEditableCurve)e : null;
            if (ie != null && dragAnchors.Count > 0)
            {
                List<double> modifiedScope = new List<double>();
                for (int k = 0; k < dragAnchors.Count; ++k)
                {
                    // Positive offsets process anchors from last to first, the same
                    // leading-point-first order Edit uses.
                    DragItem d = dragAnchors[deferDragOffset > 0 ? dragAnchors.Count - 1 - k : k];
                    int point = ie.IndexOfPoint(d.Object);

                    if (copy)
                    {
                        //add new point
                        double actual = ie.CopyPoint(d.Object, d.T + deferDragOffset, 0, 1);
                        modifiedScope.Add(actual);
                    }
                    else if (!(ie.LockFirstPointAtOrigin && point == 0))
                    {
                        //move point
                        double actual = ie.MovePoint(d.Object, d.T + deferDragOffset, false, 0, 1);
                        modifiedScope.Add(actual);
                    }
                }

                //update UI to reflect changes
                OnDataContextChange(false);

                //now select the copy
                for (int i = 0; i < ie.PointCount; ++i)
                {
                    double tv = ie.PointPosition(i);
                    // Reselection matches exact double times. Editors are matched to the curve
                    // index through their data context.
                    if (modifiedScope.Contains(tv))
                    {
                        foreach (PointEditor pe in points)
                        {
                            if (ie.IndexOfPoint(pe.DataContext) == i)
                                pe.Selection = 1;
                        }
                    }
                }

                // Relayout and tell listeners the curve needs recomputing after the points
                // changed.
                ApplyLayoutChange();
                NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.RecomputeChange));
            }
        }

        /// <summary>
        /// Deferred kinds commit unless cancelled, then always clear the preview state. For other
        /// kinds nothing happens on a normal end, since Inner stages already applied the changes.
        /// On cancel, a Move re-runs Edit with zero deltas, putting every anchor back at its
        /// snapshot time and value.
        /// </summary>
        private void EndEdit(TemporalEdit edit, bool cancel, ref int changes)
        {
            if (edit == TemporalEdit.DeferCopy || edit == TemporalEdit.DeferDrag)
            {
                if (!cancel)
                    DeferDragCommit(edit == TemporalEdit.DeferCopy);

                deferDrag = false;
                deferDragOffset = 0;
                Invalidate();
            }
            else
            {
                if (cancel)
                {
                    int pre = changes;
                    double d = 0;
                    double dd = 0;
                    Edit(edit, ref d, ref dd, ref changes, false);
                    // changes only grows when there were anchors, so the repaint is skipped when
                    // nothing was selected.
                    if (pre != changes)
                        Invalidate();
                }
            }
        }

        // ---
        public void EditOperation(TemporalEdit edit, EditStage editStage, double anchorT, ref double delta, ref double ydelta)
        {
            // Entry point for every edit stage: Begin snapshots, Inner applies, Measure only
            // clamps the deltas, End or EndCancel finishes, and OneShot does Begin plus Inner in
            // one call. Nothing happens without an attached evaluator, and Measure never triggers
            // a repaint.
            Evaluator e = (Evaluator)AttachedProperty;
            if (e == null)
                return;

            int changes = 0;

            if (editStage == EditStage.Begin || editStage == EditStage.OneShot)
                BeginEdit(edit);

            if (editStage == EditStage.OneShot || editStage == EditStage.Inner || editStage == EditStage.Measure)
                Edit(edit, ref delta, ref ydelta, ref changes, editStage == EditStage.Measure);

            if (editStage == EditStage.End || editStage == EditStage.EndCancel)
                EndEdit(edit, editStage == EditStage.EndCancel, ref changes);

            //Notify the hosting framework of the changes
            if (changes > 0 && editStage != EditStage.Measure)
                Invalidate();
        }

        // ---
        void EvaluatorEditor_HostChanged()
        {
            //If we're removed from it's host, dismiss any popup editors we've activated
            if (Host == null)
                Factory.DismissPopupEditor(this);
        }

        // ---
        void EvaluatorEditor_DoubleClick(Node hit, Widget.MouseState ms)
        {
            // Double-click raises DoubleClicked for any evaluator, but only an editable curve gets
            // a new point. It is inserted at the time recorded by the last hittest, and its editor
            // takes the value the curve reports back.
            Evaluator e = (Evaluator)AttachedProperty;
            if (e != null)
            {
                //user double clicked over the editor at a particular time
                if (DoubleClicked != null)
                    DoubleClicked(hitPosition);

                if (e is IEditableCurve)
                {
                    IEditableCurve ie = (IEditableCurve)e;
                    // AddPointAt returns the new point's index, which is used to read back its
                    // value and data object.
                    int pindex = ie.AddPointAt(hitPosition);

                    AddPointEditor(hitPosition, ie.PointValue(pindex), false, ie.PointObject(pindex), ie.ValueBinding, ie.LeftControlBinding, ie.RightControlBinding, ie.LockedTangentBinding);

                    NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.RecomputeChange));
                }

                Skin.ApplyLayoutChange();
            }
        }
        // --- 
        void EvaluatorEditor_MouseMove(Node hit, float x, float y)
        {
            // Pointer coordinates are ignored; the insert marker follows the last curve hit
            // instead, at its time and its value mapped to a vertical position.
            Cn.CanvasNode insert = (Cn.CanvasNode)Skin.FindChildById("insert");
            if (insert != null)
            {
                insert.Box.ContentRectangle.Top.Value = MapValueToNormalizedPosition(hitValue);
                insert.Box.ContentRectangle.Left.Value = hitPosition;
                insert.ApplyLayoutChange();
            }
        }

        // ---
        void EvaluatorEditor_MouseLeave()
        {
            ToggleActivationTags("insert", false);
        }

        // ---
        void EvaluatorEditor_MouseEnter(Node hit)
        {
            Cn.CanvasNode insert = (Cn.CanvasNode)Skin.FindChildById("insert");
            if (insert != null)
            {
                // Entering shows the marker and places it at once through MouseMove.
                ToggleActivationTags("insert", true, 0.1);
                EvaluatorEditor_MouseMove(hit, 0, 0);
            }
        }


        // ---
        bool EvaluatorEditor_Hittest(float x, float y)
        {
            // Reports a hit only over an editable curve, when the pointer lies inside the client
            // box and within 4 pixels, vertically, of the curve. A hit records the time and curve
            // value for the double-click insert and the marker.
            Evaluator e = (Evaluator)AttachedProperty;
            if (e != null)
            {
                Cn.CanvasNode client = (Cn.CanvasNode)Skin.FindChildById("client");
                if (e is IEditableCurve)
                {
                    double xPos = x / client.Dimensions.Width;
                    double yPos = y / client.Dimensions.Height;
                    
                    if (xPos >= 0 && xPos < 1 && yPos >= 0 && yPos < 1)
                    {
                        double valueAtPos = e.Evaluate(xPos);
                        yPos = MapNormalizedPositionToValue(yPos);

                        // Converts 4 pixels into value units; e.g. height 200 and range length 2
                        // give epsilon 0.04.
                        double epsilon = ((double)4 / client.Dimensions.Height) * VerticalRange.Length;
                        if (Macro.IsWithinEpsilon(yPos, valueAtPos, epsilon))
                        {
                            hitPosition = xPos;
                            hitValue = valueAtPos;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        // ---
        private double MapValueToNormalizedPosition(double value)
        {
            // Range end maps to 0 (top) and range start to 1 (bottom); e.g. start 0, length 2 and
            // value 0.5 give 1 - 0.25 = 0.75.
            return (1.0 - ((value - VerticalRange.Start) / VerticalRange.Length));
        }

        // ---
        private double MapNormalizedPositionToValue(double pos)
        {
            // Inverse of the mapping above: position 0.75 with start 0 and length 2 gives 0 -
            // (-0.25) · 2 = 0.5.
            return VerticalRange.Start - (pos - 1) * VerticalRange.Length;
        }

        // ---
        private string GetUniquePointEditorId(Cn.CanvasNode canvas)
        {
            // Returns the lowest unused "point_N" id under the canvas, so ids freed by deletions
            // are reused. Invariant-culture formatting keeps the digits the same under any locale.
            int unq = 0;
            string id;
            do
            {
                id = "point_" + unq.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (canvas.FindChildById(id) == null)
                    break;
                ++unq;
            }
            while (true);

            return id;
        }

        // ---
        private void UpdatePointPosition(PointEditor editor, double x, double value)
        {
            double yPos = MapValueToNormalizedPosition(value);

            // Replaces the whole content rectangle, so any earlier layout on the editor is
            // discarded before top, left and size are set.
            editor.Box.ContentRectangle = new LayoutRectangle();
            // Top and left are percentages of the client, less 0.3 em, which centres the 0.6 em
            // box on the point.
            editor.Box.ContentRectangle.Top = new LayoutValue(yPos, LayoutValue.UnitType.Percent, -0.3, LayoutValue.UnitType.Em);
            editor.Box.ContentRectangle.Left = new LayoutValue(x, LayoutValue.UnitType.Percent, -0.3, LayoutValue.UnitType.Em);
            editor.Box.ContentRectangle.Width = new LayoutValue(PointEmSize, LayoutValue.UnitType.Em);
            editor.Box.ContentRectangle.Height = new LayoutValue(PointEmSize, LayoutValue.UnitType.Em);
        }

        // ---
        private PointEditor AddPointEditor(double position, double value, bool verticallyConstrained, object datacontext, string databinding, string leftBinding, string rightBinding, string lockedTangentBinding)
        {
            Cn.CanvasNode client = (Cn.CanvasNode)Skin.FindChildById("client");

            // An empty path lets the PointEditor fall back to its default skin; points with
            // tangent bindings use the skin that has the tangent handles.
            string path = string.IsNullOrEmpty(leftBinding) && string.IsNullOrEmpty(rightBinding) ? string.Empty : "#hermitepoint.xml";
            PointEditor editor = new PointEditor(StyleSheet, path);

            //Important to set ID after constructor call, otherwise Node skin construction'll choke on the ID of the editor, resulting in a unusable editor
            editor.Id = GetUniquePointEditorId(client);
            editor.Visible = true;
            // Point clicks, presses and changes are forwarded to this editor's handlers below.
            editor.Clicked += new PointEditor.ClickHandler(pointEditor_Clicked);
            editor.Pressed += new PointEditor.ClickHandler(pointEditor_Pressed);
            editor.Changed += new ChangeHandler(pointEditor_Changed);
            editor.VerticallyConstrained = verticallyConstrained;

            // The editor is added to the client before it is positioned, and its bindings and data
            // context are assigned after that.
            client.Add(editor);
            UpdatePointPosition(editor, position, value);

            points.Add(editor);
            editor.LeftControlBinding = leftBinding;
            editor.RightControlBinding = rightBinding;
            editor.LockTangentBinding = lockedTangentBinding;
            editor.Binding = databinding;
            editor.DataContext = datacontext;

            return editor;
        }

        /// <summary>
        /// Tells the menu handlers which menu was shown. A null Focus marks the deferred-drag menu;
        /// otherwise Focus is the point editor that was right-clicked.
        /// </summary>
        private class MenuContext
        {
            public enum ContextType : int { None, PointClick, DeferDragOption }
            public readonly ContextType Context;
            public readonly object Focus;
            /// <summary>
            /// Filled by CreateContextMenu so OnContextMenuSelect can map a chosen item's text back
            /// to its segment type.
            /// </summary>
            public Dictionary<object, string> EnumDictionary = null;
            public MenuContext(ContextType type, object focus)
            {
                Context = type;
                Focus = focus;
            }
        }

        // ---
        public override ContextMenu CreateContextMenu(object context)
        {
            MenuContext mc = (MenuContext)context;
            switch (mc.Context)
            {
                // Deferred-drag menu: Move, Copy, a separator, then Cancel.
                case MenuContext.ContextType.DeferDragOption:
                    ContextMenu deferMenu = new ContextMenu();
                    deferMenu.MenuItems.Add(Resources.Menus.Move);
                    deferMenu.MenuItems.Add(Resources.Menus.Copy);
                    deferMenu.MenuItems.Add("-");
                    deferMenu.MenuItems.Add(Resources.Menus.Cancel);
                    return deferMenu;

                // Point menu: Delete, then either one radio item per segment type, when the bound
                // value belongs to a ControlValue, or a properties-dialog entry.
                case MenuContext.ContextType.PointClick:
                    ContextMenu menu = new ContextMenu();
                    menu.MenuItems.Add(Resources.Menus.Delete);

                    PointEditor pe = (PointEditor)mc.Focus;
                    // Object that owns the point's bound property, which is where the segment type
                    // lives.
                    object ob = DataBinding.GetPropertyParent(pe.DataContext, pe.Binding);
                    if (ob is ControlValue)
                    {
                        menu.MenuItems.Add("-");

                        ControlValue cv = (ControlValue)ob;
                        ControlValue.SegmentType seg = cv.Type;
                        Dictionary<object, string> dict = StyleSheet.CreateEnumDisplayNameDictionary(seg);
                        foreach (KeyValuePair<object, string> kv in dict)
                        {
                            MenuItem mi = menu.MenuItems.Add(kv.Value);
                            // The point's current segment type is shown checked.
                            if (((ControlValue.SegmentType)kv.Key) == seg)
                            {
                                mi.RadioCheck = true;
                                mi.Checked = true;
                            }
                        }

                        mc.EnumDictionary = dict;
                    }
                    else
                        menu.MenuItems.Add(Resources.Menus.PropertiesDlg);

                    return menu;
                default:
                    return null;
            }
        }
        // ---
        public override void OnContextMenuDismiss(object context)
        {
            // Dismissing the deferred-drag menu without a choice cancels the drag, so EndEdit
            // clears the preview and commits nothing.
            MenuContext mc = (MenuContext)context;
            if (mc.Focus == null)
            {
                EvaluatorEditor_EndDeferDrag(TemporalEdit.DeferDrag, true);
            }
        }

        // ---
        public override void OnContextMenuSelect(MenuItem item, object context)
        {
            MenuContext mc = (MenuContext)context;
            if (mc.Focus == null)
            {
                // Items are matched by text: empty text or Cancel cancels, Copy commits as a copy,
                // and anything else commits as a move.
                bool cancel = string.IsNullOrEmpty(item.Text) || item.Text == Resources.Menus.Cancel;
                EvaluatorEditor_EndDeferDrag(item.Text == Resources.Menus.Copy ? TemporalEdit.DeferCopy : TemporalEdit.DeferDrag, cancel);
            }
            else
            {
                PointEditor pe = (PointEditor)mc.Focus;
                object ob = DataBinding.GetPropertyParent(pe.DataContext, pe.Binding);

                if (item.Text == Resources.Menus.Delete)
                {
                    // The clicked editor is selected so it joins any other selected editors in a
                    // one-shot Delete.
                    pe.Selection = 1;
                    TemporalEditorHelpers.Edit(this, null, TemporalEdit.Delete, EditStage.OneShot, 0, 0, 0);
                    NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.RecomputeChange));
                }
                else if (item.Text == Resources.Menus.PropertiesDlg)
                {
                    string name = ResManager.GetDisplayString(typeof(EvaluatorEditor), "_Properties");
                    // Changes made in the modal dialog come back through pointEditor_Changed.
                    Factory.PopupModalEditor(name, ob, string.Empty, this, pe, new PointF(0, 0), false, new ChangeHandler(pointEditor_Changed), null);
                }
                else
                {
                    if (mc.EnumDictionary != null)
                    {
                        // Finds the segment type whose display text was chosen and applies it to
                        // this point and to every other selected point. Each one is then refreshed
                        // through ExternalUpdate.
                        foreach (KeyValuePair<object, string> kv in mc.EnumDictionary)
                        {
                            if (kv.Value == item.Text)
                            {
                                ControlValue cv = (ControlValue)ob;
                                cv.Type = (ControlValue.SegmentType)kv.Key;

                                //Go through _all_ point editors, updating similar ones, yeah ugly busy code, but since this is the easiest place with respect to managing the evaluators & point editors
                                foreach (PointEditor p in points)
                                {
                                    if (p.Selection != 0 && !ReferenceEquals(p, pe))
                                    {
                                        ControlValue a = (ControlValue)DataBinding.GetPropertyParent(p.DataContext, p.Binding);
                                        a.Type = (ControlValue.SegmentType)kv.Key;
                                        p.ExternalUpdate(string.Empty);
                                    }
                                }

                                pe.ExternalUpdate(string.Empty);
                                //Invalidating here to cover cases where xl/xr match where no slope change would be perceived without redrawing
                                Invalidate();
                                NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.RecomputeChange));
                                break;
                            }
                        }
                    }
                }
            }
        }

        // ---
        void pointEditor_Clicked(PointEditor editor, bool right)
        {
            //Bring up custom context menu for this item
            if (right)
            {
                // The menu opens at the editor's top-right corner, converted into this editor's
                // coordinates.
                MenuContext mc = new MenuContext(MenuContext.ContextType.PointClick, editor);
                WidgetHost.PopContextMenu(this, editor.Convert(new PointF(editor.Dimensions.Width, 0), 11, this), mc);
            }
            else
            {
                // A left click reports the point's normalized time.
                if (Clicked != null)
                    Clicked(editor.Box.ContentRectangle.Left.Value);
            }
        }

        // ---
        void pointEditor_Pressed(PointEditor editor, bool right)
        {
            // With a Pressed subscriber the press only reports the time and selection is left to
            // that subscriber. Otherwise the point is selected unless its value is locked.
            if (Pressed != null)
                Pressed(editor.Box.ContentRectangle.Left.Value);
            else if (!editor.LockValue)
                editor.Selection = 1;
        }

        // ---
        void pointEditor_Changed(Editor editor, ChangeDetails change)
        {
            // Any point change refreshes this editor and is passed on unchanged to this editor's
            // own listeners.
            Update(true);
            NotifyChange(change);
        }

        // ---
        private void RemoveExistingPointEditors()
        {
            // Removes each editor from the client by id, then empties the list.
            Cn.CanvasNode client = (Cn.CanvasNode)Skin.FindChildById("client");
            foreach (PointEditor editor in points)
            {
                client.RemoveChildById(editor.Id);
            }
            points.Clear();
        }
        // ---
        internal void QueryContext(PointEditor editor, out double aspect, out double scale, out bool hideLeft, out bool hideRight, out bool showAdjustment)
        {
            // Supplies the context a PointEditor needs to lay out and drag its tangent handles.
            // aspect is width over height and scale is the absolute range length. For editable
            // curves the curve decides which tangents show at this point; other evaluators keep
            // every tangent visible and no adjustment.
            aspect = Dimensions.Width / Dimensions.Height;
            scale = Math.Abs(VerticalRange.Length);
            hideLeft = false;
            hideRight = false;
            showAdjustment = false;

            Evaluator e = (Evaluator)AttachedProperty;
            if (e != null && e is IEditableCurve)
            {
                IEditableCurve ie = (IEditableCurve)e;
                //To know whether to hide tangents or not we need to know if it's the first/last point in the curve, we can't use data binding because this'll be on a per instance basis, not on a shared editor so we have to do from here
                bool left;
                bool right;
                ie.QueryShowTangents(ie.IndexOfPoint(editor.DataContext), out left, out right, out showAdjustment);
                hideLeft = !left;
                hideRight = !right;
            }
        }

        // ---
        public Range VerticalRange
        {
            get { return verticalRange; }
            set 
            {
                // Changes within 1e-9 are ignored. Otherwise each editor's vertical position is
                // remapped from its bound value while its time is left as is.
                if (!verticalRange.Equals(value, 1E-9))
                {
                    verticalRange = new Range(value.Start, value.Length);

                    foreach (PointEditor p in points)
                    {
                        //update dependent variables
                        double nPos = MapValueToNormalizedPosition(p.Value);
                        p.Box.ContentRectangle.Top = new LayoutValue(nPos, LayoutValue.UnitType.Percent, -0.3, LayoutValue.UnitType.Em);
                    }
                }
            }
        }

        // ---
        public override bool ExternalUpdate(string binding)
        {
            // Fast path, taken when the evaluator is the same object and the curve has as many
            // points as there are editors. Each editor is repositioned from its point. An editor
            // whose data context no longer maps to a point forces a full rebuild, and so does a
            // curve with NaN hold points, since those get no editor. Always returns true.
            Evaluator e = (Evaluator)AttachedProperty;
            //Perform quick update of the points
            bool found = false;
            if (e != null && ReferenceEquals(e, evalPrevious) && e is IEditableCurve)
            {
                IEditableCurve ie = (IEditableCurve)e;

                if (ie.PointCount == points.Count)
                {
                    int count = 0;
                    foreach (PointEditor p in points)
                    {
                        int i = ie.IndexOfPoint(p.DataContext);
                        if (i < 0)
                            break;

                        UpdatePointPosition(p, ie.PointPosition(i), ie.PointValue(i));
                        ++count;
                    }
                    if (points.Count == count)
                        found = true;
                }
            }

            if (!found)
            {
                OnDataContextChange(false);
                found = true;
            }

            return found;
        }

        // ---
        public override void OnDataContextChange(bool typechange)
        {
            // Rebuilds every point editor from the evaluator; typechange is not used. A null
            // evaluator leaves the existing editors in place.
            Evaluator e = (Evaluator)AttachedProperty;
            if (e != null)
            {
                RemoveExistingPointEditors();

                if (e is IEditableCurve)
                {
                    IEditableCurve ie = (IEditableCurve)e;
                    int count = ie.PointCount;
                    for (int i = 0; i < count; i++)
                    {
                        //Skip holds in the curve... they are placeholders only
                        if (!Macro.IsNaN(ie.PointValue(i)))
                        {
                            // The first point of a curve locked at the origin may only move
                            // horizontally, and LockFirstPoint additionally blocks dragging it.
                            bool vconstraint = ie.LockFirstPointAtOrigin && i == 0;
                            PointEditor p = AddPointEditor(ie.PointPosition(i), ie.PointValue(i), vconstraint, ie.PointObject(i), ie.ValueBinding, ie.LeftControlBinding, ie.RightControlBinding, ie.LockedTangentBinding);
                            if (LockFirstPoint && i == 0)
                                p.LockValue = true;
                        }
                    }
                }
                else if (e is ConstantEvaluator)
                {
                    ConstantEvaluator ce = (ConstantEvaluator)e;
                    // Fixed-shape evaluators get fixed editors bound to their own properties:
                    // constants at time 0, ramps at time 1 and segments at both ends. All of them
                    // are vertically constrained.
                    AddPointEditor(0, ce.Value, true, e, "Value", string.Empty, string.Empty, string.Empty);
                }
                else if (e is LinearRamp)
                {
                    LinearRamp lr = (LinearRamp)e;
                    AddPointEditor(1, lr.Target, true, e, "Target", string.Empty, string.Empty, string.Empty);
                }
                else if (e is Ramp)
                {
                    Ramp r = (Ramp)e;
                    AddPointEditor(1, r.Target, true, e, "Target", string.Empty, string.Empty, string.Empty);
                }
                else if (e is SegmentEvaluator)
                {
                    SegmentEvaluator s = (SegmentEvaluator)e;
                    AddPointEditor(0, s.Start, true, s, "Start", string.Empty, string.Empty, string.Empty);
                    AddPointEditor(1, s.Target, true, s, "Target", string.Empty, string.Empty, string.Empty);
                }


                // Recorded even for evaluator types that produced no editors.
                evalPrevious = e;
            }
        }

        // ---
        void EvaluatorEditor_EndDeferDrag(bool cancel)
        {
            // After an uncancelled deferred drag, this pops the Move/Copy/Cancel menu at the
            // mouse; the commit happens in OnContextMenuSelect. A cancelled drag does nothing
            // here.
            if (deferDrag && !cancel)
            {
                MenuContext mc = new MenuContext(MenuContext.ContextType.DeferDragOption, null);

                //Convert mouse to local space
                PointF p = Convert(WidgetHost.MouseClientPosition, 27);
                WidgetHost.PopContextMenu(this, p, mc);
            }
        }
        // ---
        void EvaluatorEditor_EndDeferDrag(TemporalEdit operation, bool cancel)
        {
            // Finishes a deferred edit through the helper, as End or EndCancel.
            TemporalEditorHelpers.Edit(this, null, operation, cancel ? EditStage.EndCancel : EditStage.End, 0, 0, 0);
        }

        // ---
        void EvaluatorEditor_EndDrag(bool cancel)
        {
            // Ends a drag started on a point. A deferred drag hands over to the menu. A normal
            // move finishes its edit, where a cancel restores the snapshot, then either reports
            // the final time to DragEnded or deselects the point.
            if (dragItem != null)
            {
                if (deferDrag)
                    EvaluatorEditor_EndDeferDrag(cancel);
                else
                {
                    TemporalEditorHelpers.Edit(this, null, TemporalEdit.Move, cancel ? EditStage.EndCancel : EditStage.End, 0, 0, 0);

                    if (DragEnded != null)
                        DragEnded(dragItem.Box.ContentRectangle.Left.Value);
                    else
                        dragItem.Selection = 0;

                    NotifyChange(new ChangeDetails(cancel ? ChangeDetails.CategoryEnum.CancelMark : ChangeDetails.CategoryEnum.KeyModification));
                }
                // deferDrag is cleared here; a commit chosen later from the menu relies on the
                // TemporalEdit kind and the stored offset and anchors, not on this flag.
                dragItem = null;
                deferDrag = false;
            }
        }

        // --- 
        void EvaluatorEditor_Drag(Point ptDelta, Widget.MouseState ms)
        {
            if (dragItem != null)
            {
                // Pixel deltas become fractions of the box; e.g. width 400 and ptDelta.X 40 give
                // dx 0.1. Y is negated because screen y grows downward while values grow upward.
                double dx = constrainX ? 0 : (double)ptDelta.X / Dimensions.Width;
                double dy = constrainY ? 0 : (double)-ptDelta.Y / Dimensions.Height;

                //we need to save the 'y' value of the drag bar prior to doing a constraint measure, because that can stuff the result
                double ry = dy;

                // A Measure pass narrows dx and dy in place, and the Inner pass applies those
                // narrowed values.
                TemporalEditorHelpers.Edit(this, null, deferDrag ? TemporalEdit.DeferDrag : TemporalEdit.Move, EditStage.Measure, 0, ref dx, ref dy);

                if (allowVerticalDeformations)
                    dy = ry;

                TemporalEditorHelpers.Edit(this, null, deferDrag ? TemporalEdit.DeferDrag : TemporalEdit.Move, EditStage.Inner, 0, ref dx, ref dy);

                // A deferred drag only repaints its preview, so listeners hear a render change
                // only for real moves.
                Update(false);

                if (!deferDrag)
                    NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.RenderChange));
            }
        }
        // --- 
        void EvaluatorEditor_BeginDrag(Node hit, bool rightDrag)
        {
            // Only PointEditor hits whose value is not locked start a drag; the point's time is
            // passed as the anchor. A right-drag starts a deferred drag, locked to horizontal, on
            // editable curves only; elsewhere dragItem stays null and the drag is ignored. A
            // left-drag starts a Move, with Alt pinning vertical and Control pinning horizontal
            // motion.
            if (hit is PointEditor)
            {
                PointEditor pe = (PointEditor)hit;
                if (!pe.LockValue)
                {
                    double pos = pe.Box.ContentRectangle.Left.Value;

                    if (rightDrag)
                    {
                        Evaluator e = (Evaluator)AttachedProperty;
                        if (e is IEditableCurve)
                        {
                            TemporalEditorHelpers.Edit(this, null, TemporalEdit.DeferDrag, EditStage.Begin, pos, 0, 0);

                            dragItem = pe;
                            constrainY = true;
                            constrainX = false;
                        }
                    }
                    else
                    {
                        TemporalEditorHelpers.Edit(this, null, TemporalEdit.Move, EditStage.Begin, pos, 0, 0);

                        dragItem = pe;
                        constrainY = (WidgetHost.ModifierKeys & Keys.Alt) != 0;
                        constrainX = (WidgetHost.ModifierKeys & Keys.Control) != 0;
                        NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.KeyDown));
                    }
                }
            }
        }
    }
}
