/*
 * Maps mouse positions and cursor indices onto a meta-text hierarchy of nodes, lines, words and
 * characters, and keeps on-screen transform and path editors in step with what is selected.
 * RestoreSelection rebuilds the shared `hit` from the Selected flags and then calls
 * UpdateOnScreenEditors. That method discards every editor in the "controls" canvas, recreates one
 * per selected element with a property-path binding, and refreshes the toolbar from `hit`.
 * ViewSettingsChanged resizes the canvas and pushes a fresh rendering matrix to the nodes and
 * editors. The hit-test and cursor helpers move points into an element's local space through its
 * inverted CookedMatrix before measuring extents.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using System.Globalization;
using GraphicsState = CalsaVel.RaldaVo.TextGen.CoreGraphics.GraphicsState;


namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    public partial class MetaTextDirectEditor : Editor
    {
        /// <summary>
        /// Descends the Selected flags of the titler's nodes, going a level deeper only while
        /// SelectedChildren is nonzero. It sets `hit` at the first selected element that has no
        /// selected children. A line or word hit uses its first character as the anchor, so an
        /// empty line or word leaves `hit` unchanged.
        /// </summary>
        private void RestoreSelection()
        {
            Titler titler = AttachedProperty as Titler;
            if (titler != null)
            {
                foreach (MetaTextNode node in titler.MetaTextNodes)
                {
                    if (node.Selected)
                    {
                        if (node.SelectedChildren == 0)
                        {
                            hit = new Hit(titler.MetaTextNodes, node, null,Hit.HitLevel.Node);
                            break;
                        }
                        else
                        {
                            foreach (MetaTextLineNode line in node.Lines)
                            {
                                if (line.Selected)
                                {
                                    if (line.SelectedChildren == 0)
                                    {
                                        if (line.Words.Count > 0 && line.Words[0].Characters.Count > 0)
                                        {
                                            hit = new Hit(titler.MetaTextNodes, node, line.Words[0].Characters[0], Hit.HitLevel.Line);
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        foreach (MetaTextWordNode word in line.Words)
                                        {
                                            if (word.Selected)
                                            {
                                                if (word.SelectedChildren == 0)
                                                {
                                                    if (word.Characters.Count > 0)
                                                    {
                                                        hit = new Hit(titler.MetaTextNodes, node, word.Characters[0], Hit.HitLevel.Word);
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    foreach (MetaTextCharacterNode ch in word.Characters)
                                                    {
                                                        if (ch.Selected)
                                                        {
                                                            hit = new Hit(titler.MetaTextNodes, node, ch, Hit.HitLevel.Character);
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Runs whenever a titler is attached, even if no selected element was found. The
                // editors are rebuilt from the current flags without scrolling the view.
                UpdateOnScreenEditors(false);
            }
        }

        /// <summary>
        /// The box uses the node's horizontal extent and its ascent-based vertical extent. For
        /// example, h = 10..50 and v = 0..20 give X 10, Y 0, width 40 and height 20.
        /// </summary>
        private void UpdateReferenceBoundingBox(TransformEditor editor, IMetaTextNode node)
        {
            // Empty content is skipped when measuring, except for a word node that is not empty.
            bool ignoreEmpty = true;

            if (node is MetaTextWordNode && !((MetaTextWordNode)node).IsEmpty)
            {
                ignoreEmpty = false;
            }

            Range h = node.GetHorizontalExtent(ignoreEmpty,false);
            Range v = node.GetVerticalExtent(TextVerticalExtent.Ascent);

            editor.ReferenceBoundingBox = new RectangleF((float)h.Start, (float)v.Start, (float)h.Length, (float)v.Length);
        }

        /// <summary>
        /// Builds a TransformEditor bound to `binding` as an EditableMatrix and appends it to
        /// onScreenEditors. Its id is "editor_" plus the current list count, so the third editor
        /// gets "editor_2". Ids stay unique only because RemoveOnScreenEditors clears the list
        /// before each rebuild.
        /// </summary>
        private void AddTransformEditor(CanvasNode canvas, object datacontext, String binding, bool indirectlySelected, bool selected, IMetaTextNode node)
        {
            Matrix2D origin = node.ParentMatrix;
            // A top-level MetaTextNode is wired to the node-change handlers, including the
            // before-update notification, and keeps its centre offset. Lines, words and characters
            // use TransformEditor_Changed and get NegateCenterOffset set.
            bool tighttext = node is MetaTextNode;
            int cnt = onScreenEditors.Count;
            String editorid = "editor_" + cnt.ToString(CultureInfo.InvariantCulture);

            TransformEditor editor = (TransformEditor)this.StyleSheet.CreateWidget(canvas, -1, typeof(TransformEditor), datacontext, binding, typeof(EditableMatrix), true, editorid, tighttext ? new Editor.ChangeHandler(TransformEditor_NodeChanged) : new Editor.ChangeHandler(TransformEditor_Changed));

            if (tighttext)
            {
                editor.ChangeNotificationBeforeUpdate += TransformEditor_NodeChanged_BeforeUpdate;
            }

            editor.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.FillParent);

            UpdateReferenceBoundingBox(editor, node);

            editor.NegateCenterOffset = !(node is MetaTextNode);

            editor.Clicked += TransformEditor_Clicked;
            editor.DoubleClicked += TransformEditor_DoubleClicked;

            // The editor's view matrix is a clone of the node's ParentMatrix. When ParentMatrix is
            // null, the editor's own view matrix is kept.
            if (origin != null)
            {
                editor.ViewMatrix = origin.Clone();
            }

            editor.Selected = selected;
            editor.IndirectlySelected = indirectlySelected;
            editor.LockAspectByDefault = preferences.LockAspect;
            // Gradient handles appear only when a gradient fill exists and is enabled.
            editor.ShowGradientHandles = node.GradientFill != null && node.GradientFill.Enabled;

            onScreenEditors.Add(editor);
        }

        /// <summary>
        /// Shares the "editor_N" id counter with the transform editors. The view matrix here is the
        /// node's own CookedMatrix, not its ParentMatrix, and the binding type is MetaTextPath.
        /// </summary>
        private void AddPathEditor(CanvasNode canvas, object datacontext, String binding, MetaTextNode node)
        {
            int cnt = onScreenEditors.Count;
            String editorid = "editor_" + cnt.ToString(CultureInfo.InvariantCulture);

            PathEditor editor = (PathEditor)this.StyleSheet.CreateWidget(canvas, -1, typeof(PathEditor), datacontext, binding, typeof(MetaTextPath), true, editorid, PathEditor_Changed);

            editor.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.FillParent);
            editor.ViewMatrix = node.CookedMatrix.Clone();
            
            onScreenEditors.Add(editor);
        }

        private void PathEditor_Changed(Editor editor, Editor.ChangeDetails change)
        {
            // Sub-node matrices are recomputed before the change is forwarded, so the notification
            // goes out after the layout has followed the edited path.
            UpdateSubNodeMatrices();

            NotifyChange(editor, change);
        }

        // Remove all existing on-screen editors.

        private void RemoveOnScreenEditors()
        {
            // Editors are removed from "controls" by the same Id given at creation.
            CanvasNode ctrls = (CanvasNode)Skin.FindChildById("controls");

            foreach (Editor editor in onScreenEditors)
            {
                ctrls.RemoveChildById(editor.Id);
            }

            // Clearing the list resets the id counter, so the next rebuild starts again at
            // "editor_0".
            onScreenEditors.Clear();
        }

        /// <summary>
        /// Does nothing until toolbarButtons exists. "edit" is read-protected when nothing is hit,
        /// and each arrow button is read-protected when `hit` cannot navigate in that direction.
        /// The lock-aspect button mirrors the preference.
        /// </summary>
        private void UpdateToolbar()
        {
            if (toolbarButtons != null)
            {
                toolbarButtons["edit"].ReadProtect = hit.Level == Hit.HitLevel.None;
                toolbarButtons["up"].ReadProtect = !hit.CanNavigate(Hit.NavigationDirection.Up);
                toolbarButtons["down"].ReadProtect = !hit.CanNavigate(Hit.NavigationDirection.Down);
                toolbarButtons["left"].ReadProtect = !hit.CanNavigate(Hit.NavigationDirection.Left);
                toolbarButtons["right"].ReadProtect = !hit.CanNavigate(Hit.NavigationDirection.Right);
                toolbarButtons["lockaspect"].Enabled = preferences.LockAspect;
            }
        }

        /// <summary>
        /// Each call rebuilds the editors from scratch. Only selected elements, and only those
        /// under a selected parent, get a TransformEditor, and each editor is bound to the
        /// element's ".EdTransform" path. An editor is marked Selected only when hit.Level matches
        /// its depth. The indirect flag is the element's own Selected value, which is true inside
        /// each branch.
        /// </summary>
        private void UpdateOnScreenEditors(bool scrollToShowSelection)
        {
            CanvasNode ctrls = (CanvasNode)Skin.FindChildById("controls");

            // Create on-screen editors

            List<MetaTextNode> nodes = AttachedNodes;

            RemoveOnScreenEditors();

            if (nodes != null)
            {
                object dc = ActiveDataContext;
                // With no Binding, paths start directly at "MetaTextNodes".
                String pfx = String.IsNullOrEmpty(Binding) ? String.Empty : Binding + ".";

                // Ends as the path of the last selected element visited, which is the deepest one
                // along the last selected branch. It stays empty when nothing is selected.
                String selString = string.Empty;

                for (int mtIdx = 0; mtIdx < nodes.Count; mtIdx++)
                {
                    MetaTextNode mtNode = nodes[mtIdx];

                    if (mtNode.Selected)
                    {
                        // Each path segment is the collection name followed by the index string
                        // from DataBinding.IndexPropertyString, joined with dots.
                        String mtPfx = pfx + nameof(Titler.MetaTextNodes) + "." + DataBinding.IndexPropertyString(typeof(MetaTextNode), mtIdx);

                        selString = mtPfx;

                        // The node's view matrix is refreshed from the current settings before its
                        // editors are created.
                        mtNode.ViewMatrix = settings.CreateRenderingMatrix(true);

                        AddTransformEditor(ctrls, dc, mtPfx + ".EdTransform", mtNode.Selected, hit.Level == Hit.HitLevel.Node && mtNode.Selected, mtNode);

                        for (int lIdx = 0; lIdx < mtNode.Lines.Count; lIdx++)
                        {
                            MetaTextLineNode lNode = mtNode.Lines[lIdx];

                            if (lNode.Selected)
                            {
                                String lPfx = mtPfx + "." + nameof(MetaTextNode.Lines) + "." + DataBinding.IndexPropertyString(typeof(MetaTextLineNode), lIdx);

                                selString = lPfx;

                                AddTransformEditor(ctrls, dc, lPfx + ".EdTransform", lNode.Selected, hit.Level == Hit.HitLevel.Line && mtNode.Selected, lNode);
                                
                                for (int wIdx = 0; wIdx < lNode.Words.Count; wIdx++)
                                {
                                    MetaTextWordNode wNode = lNode.Words[wIdx];

                                    if (wNode.Selected)
                                    {
                                        String wPfx = lPfx + "." + nameof(MetaTextLineNode.Words) + "." + DataBinding.IndexPropertyString(typeof(MetaTextWordNode), wIdx);

                                        selString = wPfx;

                                        AddTransformEditor(ctrls, dc, wPfx + ".EdTransform", wNode.Selected, hit.Level == Hit.HitLevel.Word && mtNode.Selected, wNode);

                                        for (int chIdx = 0; chIdx < wNode.Characters.Count; chIdx++)
                                        {
                                            MetaTextCharacterNode ch = wNode.Characters[chIdx];

                                            if (ch.Selected)
                                            {
                                                String chPfx = wPfx + "." + nameof(MetaTextWordNode.Characters) + "." + DataBinding.IndexPropertyString(typeof(MetaTextCharacterNode), chIdx);

                                                selString = chPfx;

                                                AddTransformEditor(ctrls, dc, chPfx + ".EdTransform", ch.Selected, hit.Level == Hit.HitLevel.Character, ch);
                                            }
                                        }
                                    }
                                }
                            }                      
                        }

                        // Add editor for path.
                        if (hit.Level == Hit.HitLevel.Node && mtNode.Path.Enabled)
                        {
                            AddPathEditor(ctrls, dc, mtPfx + "." + nameof(MetaTextNode.Path), mtNode);
                        }
                    }
                }

                // Layout is applied once, after all editors have been added.
                ctrls.ApplyLayoutChange();

                if (SelectionChanged != null)
                {
                    // Listeners receive the last selected path, or an empty string when no node is
                    // selected.
                    SelectionChanged(selString, false);
                }
            }

            // The toolbar is refreshed even when no nodes are attached.
            UpdateToolbar();

            if (scrollToShowSelection)
            {
                // Only the first TransformEditor marked Selected is used, and its centre is
                // scrolled into view.
                foreach (Editor editor in onScreenEditors)
                {
                    if (editor is TransformEditor)
                    {
                        TransformEditor tedit = (TransformEditor)editor;

                        if (tedit.Selected)
                        {
                            KeepPointVisible(tedit.Center.PointFloat);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the zoom and offset, runs the same refresh as any other view change with this
        /// editor as sender, and then raises an Undefined change with no editor.
        /// </summary>
        public void RestoreView(PointD offset, double zoom)
        {
            ViewSettings.Zoom = zoom;
            ViewSettings.Offset = offset;
            ViewSettingsChanged(this);
            NotifyChange(null, Editor.ChangeDetails.Undefined);
        }

        /// <summary>
        /// Refresh order: canvas size first, then one rendering matrix for all nodes and editors,
        /// then the floating editor position, then the zoom control.
        /// </summary>
        private void ViewSettingsChanged(object sender)
        {
            CanvasNode canvas = (CanvasNode)Skin.FindChildById("canvas");

            // Update viewport size to match the new aspect ratio
            if (canvas != null)
            {
                RectangleF cr = settings.GetCanvasRectangle(aspect, false);

                canvas.Box.ContentRectangle = new LayoutRectangle(cr.Left, cr.Top, cr.Width, cr.Height);
                canvas.ApplyLayoutChange();
            }

            // Update all view matrices

            List<MetaTextNode> nodes = AttachedNodes;

            if (nodes != null)
            {
                Matrix2D renderingMatrix = settings.CreateRenderingMatrix(true);

                foreach (MetaTextNode node in nodes)
                {                    
                    // Every node receives its own Clone of the one rendering matrix, not the
                    // shared instance.
                    node.ViewMatrix = renderingMatrix.Clone();
                }

                UpdateTransformEditorMatrices();
                UpdatePathEditorMatrices();
            }

            // Update position of floating properties editor

            UpdateExternalEditorPosition();

            // The zoomer is not updated when it raised the change itself, so its own value is not
            // written back to it.
            if (zoomer != null && zoomer != sender)
            {
                zoomer.NormalizedZoom = ZoomConvert(settings.Zoom, true);
            }
        }

        // Get Euclidian distance between two points.

        private double Distance(double x0, double y0, double x1, double y1)
        {
            // Example: (0,0) and (3,4) give the square root of 25, which is 5.
            return (Math.Sqrt((x0 - x1) * (x0 - x1) + (y0 - y1) * (y0 - y1)));
        }

        // Identify Near-Far side of character.
        // Near: Insert before character.
        // Far: Insert after character.

        private bool NearSideTest(MetaTextCharacterNode charNode, PointF ptf)
        {
            // The point is moved into the character's local space, so the extents below can be
            // compared with it directly.
            Matrix2D m = charNode.CookedMatrix.Clone();
            m.Invert();
            ptf = m.TransformPoint(ptf);

            Range range = charNode.GetHorizontalExtent(true, false);
            Range yrange = charNode.GetVerticalExtent(TextVerticalExtent.Ascent);

            // Both edges are measured at the vertical middle of the ascent. With extent 0..10,
            // ascent 0..10 and the point (3,5), the near distance is 3 and the far distance is 7,
            // so the result is true and the insert goes before the character. A tie counts as the
            // far side.
            double nearEdgeDist = Distance(range.Start, yrange.Start + (yrange.Length / 2.0), ptf.X, ptf.Y);
            double farEdgeDist = Distance(range.End, yrange.Start + (yrange.Length / 2.0), ptf.X, ptf.Y);
            return nearEdgeDist < farEdgeDist;
        }

        // Horizontal nearest character on a text line.

        private MetaTextCharacterNode NearestCharacterOnLine(MetaTextLineNode line, double x, out bool nearSide)
        {
            MetaTextCharacterNode nearestChar = null;

            double distance = double.MaxValue;

            nearSide = true;

            foreach (MetaTextWordNode word in line.Words)
            {
                foreach (MetaTextCharacterNode charNode in word.Characters)
                {
                    Range range = charNode.GetHorizontalExtent(true,true);

                    double mid = range.Start + (range.Length / 2.0);
                    double xdist = x - mid;
                    double dist = Math.Abs(xdist);

                    if (dist < distance)
                    {
                        nearestChar = charNode;
                        distance = dist;
                        nearSide = x < mid;
                    }
                }
            }

            return nearestChar;
        }

        /// <summary>
        /// Picks the line whose vertical ascent centre, in that line's own space, lies closest to
        /// the point, then the nearest character on that line. The result is the text source index
        /// at or before which to insert, with nearSide saying which side. At least one line is
        /// required, because the virtual lines read Lines[0] and the last line.
        /// </summary>
        private int FindNearestCharacter(MetaTextNode node, PointF ptf, out bool nearSide)
        {
            int result = -1;
            double lineDist = double.MaxValue;

            // For each line including virtual lines above and below text.

            for (int ln = -1; ln < node.Lines.Count + 1; ln++)
            {
                Matrix2D m;
                Range vertRange;
                PointF lineptf;
                double dist;
                MetaTextLineNode line;

                // Hittest virtual line before first text line.
                if (ln < 0)
                {
                    line = node.Lines[0];
                    m = line.CookedMatrix.Clone();
                    m.Invert();

                    vertRange = line.GetVerticalExtent(TextVerticalExtent.Ascent);
                    // The virtual lines reuse the first or last line's matrix, with the range
                    // shifted by its own length above or below. A click outside the text therefore
                    // picks ln = -1 or ln = Count.
                    vertRange.Start -= vertRange.Length;
                }
                // Hittest virtual line after last text line.
                else if (ln == node.Lines.Count)
                {
                    line = node.Lines[node.Lines.Count - 1];
                    m = line.CookedMatrix.Clone();
                    m.Invert();

                    vertRange = line.GetVerticalExtent(TextVerticalExtent.Ascent);
                    vertRange.Start += vertRange.Length;
                }
                // Hittest an actual text line.
                else
                {
                    line = node.Lines[ln];
                    m = line.CookedMatrix.Clone();
                    m.Invert();

                    vertRange = line.GetVerticalExtent(TextVerticalExtent.Ascent);
                }

                lineptf = m.TransformPoint(ptf);

                dist = Math.Abs((vertRange.Start + (vertRange.Length / 2.0)) - lineptf.Y);

                if (dist < lineDist)
                {
                    result = ln;
                    lineDist = dist;
                }
            }

            result = Macro.bound(result, 0, node.Lines.Count - 1);

            MetaTextLineNode targetLine = node.Lines[result];

            if (targetLine.Words.Count == 0)
            {
                nearSide = true;
                // A line with no words yields its start index and a near-side insert.
                return targetLine.TextSourceIndex;
            }
            else
            {
                Matrix2D lineMatrix1 = targetLine.CookedMatrix.Clone();
                lineMatrix1.Invert();

                PointF ptf1 = lineMatrix1.TransformPoint(ptf);

                // The click is mapped into the target line's space again; the target after clamping
                // is always a real line.
                MetaTextCharacterNode nearestChar = NearestCharacterOnLine(targetLine, ptf1.X, out nearSide);

                // When the words contain no characters, the line's start index is returned.
                return nearestChar != null ? nearestChar.TextSourceIndex : targetLine.TextSourceIndex;
            }
        }

        // Hit-test against sub-nodes of node (mostly used for meta-text nodes)

        private Hit HittestInternal(PointF ptf)
        {
            Hit hit = null;
            List<MetaTextNode> nodes = AttachedNodes;

            // Hit-test against sub-nodes first ... if active node is not null, test only active node against sub-nodes

            if (nodes != null)
            {
                for (int nodeIdx = nodes.Count - 1; nodeIdx >= 0; nodeIdx--)
                {
                    MetaTextNode node = nodes[nodeIdx];

                    if (edit == null || edit.Node == node)
                    {
                        MetaTextCharacterNode ch = node.HittestSubNodes(ptf);

                        if (ch != null)
                        {
                            // The level is None here, and only NearSide records where within the
                            // character the click fell.
                            hit = new Hit(nodes, node, ch, Hit.HitLevel.None);
                            hit.NearSide = NearSideTest(ch, ptf);
                            break;
                        }
                    }
                }

                // If none of the sub-nodes were hit, fall back to hit test against node

                if (hit == null)
                {
                    for (int nodeIdx = nodes.Count - 1; nodeIdx >= 0; nodeIdx--)
                    {
                        MetaTextNode node = nodes[nodeIdx];

                        if (edit == null || edit.Node == node)
                        {
                            if (node.HittestAgaintBoundingBox(ptf))
                            {
                                hit = new Hit(nodes, node, null, Hit.HitLevel.Node);
                                break;
                            }
                        }
                    }
                }            
            }

            return hit;
        }

        private void viewport_Draw(GraphicsState gs)
        {
            // The cached image layer is blitted at the origin only when it exists and image layers
            // are not disabled.
            if (imageLayer != null && !imageLayersDisabled)
            {
                Composite.Blt(gs.Graphics, imageLayer, 0, 0);
            }
        }

        /// <summary>
        /// Returns the first line whose range covers the cursor, or -1 when none does. The upper
        /// bound is inclusive, so the position just past a line's last character still belongs to
        /// that line. Example: a line starting at 10 with length 5 accepts cursors 10 through 15.
        /// An index shared with the next line's start goes to the earlier line.
        /// </summary>
        private int CursorLineIndex(MetaTextNode node, int cursor)
        {
            for (int lineIdx = 0; lineIdx < node.Lines.Count; lineIdx++)
            {
                MetaTextLineNode line = node.Lines[lineIdx];

                int first = line.TextSourceIndex;

                // Consider cursor to be on a line it's the index before line may be index after previous line.

                if (cursor >= first && cursor < first + line.GetTextLength() + 1)
                {
                    return lineIdx;
                }
            }

            return -1;
        }

        private MetaTextLineNode CursorLine(MetaTextNode node, int cursor)
        {
            int index = CursorLineIndex(node, cursor); 

            if (index >= 0)
            {
                return node.Lines[index];
            }

            return null;
        }

        /// <summary>
        /// Moves the cursor by `linedelta` lines, clamped to the text. If clamping leaves it on the
        /// same line, such as moving up from the first line, the cursor comes back unchanged. An
        /// empty target line yields its start index.
        /// </summary>
        private int GetNearestCursorPosition(MetaTextNode node, int cursor, int linedelta)
        {
            MetaTextLineNode cursorLine = CursorLine(node, cursor);

            int cursorLineIndex = node.Lines.IndexOf(cursorLine);

            int newLineIndex = Macro.bound(cursorLineIndex + linedelta, 0, node.Lines.Count - 1);            

            // Use cursor position on current line to find nearest position on target line.

            if (newLineIndex != cursorLineIndex)
            {
                MetaTextLineNode targetLine = node.Lines[newLineIndex];

                if (targetLine.IsEmpty)
                {
                    return targetLine.TextSourceIndex;
                }
                else
                {
                    PointF[] caretPositions = GetCursorPosition(node, cursor);

                    Matrix2D lineMatrix0 = node.Lines[cursorLineIndex].CookedMatrix.Clone();
                    lineMatrix0.Invert();

                    // The first caret point is taken in the current line's space, and its x is
                    // used as is to search the target line.
                    PointF ptf0 = lineMatrix0.TransformPoint(caretPositions[0]);

                    bool nearSide;

                    MetaTextCharacterNode nearestChar = NearestCharacterOnLine(targetLine, ptf0.X, out nearSide);

                    // On the far side, the character's length is added so the cursor lands after
                    // it. Example: index 20 and length 1 with nearSide false give 21.
                    return nearestChar.TextSourceIndex + (nearSide ? 0 : nearestChar.TextLength);
                }
            }

            return cursor;       
        }
    }
}
