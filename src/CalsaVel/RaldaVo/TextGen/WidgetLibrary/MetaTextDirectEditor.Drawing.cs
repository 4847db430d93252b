using System;
using System.Collections.Generic;
using System.Drawing;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary {

	public partial class MetaTextDirectEditor: Editor {

		// nearest word position to 'cursor' in 'direction'
		private int GetNearestWordPosition(MetaTextNode node, int cursor, int direction) {

			// locate character under the cursor
			int lineNdx; int wordNdx; int charNdx; int subNdx;
			node.GetCharacterNodeIndices(cursor, false, out lineNdx, out wordNdx, out charNdx, out subNdx);

			// check if the cursor is an empty space at the end of the node
			if (lineNdx < 0) {
				// Past the end of the text, moving forward simply steps one position. Moving
				// backward looks up the previous character, and returns cursor-1 if even that
				// lookup fails.
				if (direction > 0)
					return cursor+1;
				if (!node.GetCharacterNodeIndices(cursor-1, false, out lineNdx, out wordNdx, out charNdx, out subNdx))
					return cursor-1;
			}

			// below here, we know that lineNdx >= 0, i.e. cursor is not
			// beyond the end of node

			MetaTextLineNode line = node.Lines[lineNdx];

			// cursor is in the char of an ordinary text line
			if (charNdx > 0) {

				// jump to start or end of current word
				MetaTextWordNode word = line.Words[wordNdx];
				// Inside a word, the cursor jumps to the word's first character, or just past its
				// last character.
				if (direction < 0)
					cursor = word.Characters[0].TextSourceIndex;
				else {
					MetaTextCharacterNode chrNod = word.Characters[word.Characters.Count-1];
					cursor = chrNod.TextSourceIndex + chrNod.TextLength;
				}
			}

			// cursor is at the first character of a word
			else if (charNdx == 0) {

				// move to the beginning of the previous word on "up arrow"
				if (direction < 0) {

					// first word in a line
					if (wordNdx == 0) {

						// jump to the position just before the start of the line
						if (lineNdx >= 0)
							cursor = ((MetaTextSubNode) line).TextSourceIndex - 1;

					} else {
						cursor = ((MetaTextSubNode) line.Words[wordNdx-1].Characters[0]).TextSourceIndex;
					}
	
				// move to the end of the last word or the start of the next word on "down arrow"
				} else {
					// From the first character of a line's last word, moving forward goes to the
					// end of that word, since there is no next word to jump to.
					if (wordNdx == line.Words.Count - 1) {
						MetaTextWordNode word = line.Words[wordNdx];
						MetaTextCharacterNode chrNod = word.Characters[word.Characters.Count-1];
						cursor = chrNod.TextSourceIndex + chrNod.TextLength;
					} else {
						cursor = ((MetaTextSubNode) line.Words[wordNdx+1].Characters[0]).TextSourceIndex;
					}
				}
			}

			// If charNdx is negative, neither branch runs and the cursor comes back unchanged.
			return cursor;
		}


		// Cursor position depends on the line metrics and the location in that line
		private PointF[] GetCursorPosition(MetaTextNode node, int cursor) {

			// find the line containing the cursor
			MetaTextLineNode hitLine = null; 
			foreach (MetaTextLineNode line in node.Lines) {
				int start = line.TextSourceIndex;
				// The upper bound is inclusive, so a cursor right after a line's last character
				// still counts as in that line. When two lines both match, the first one wins.
				if (cursor >= start && cursor <= start + line.GetTextLength()) {
					hitLine = line;
					break;
				}
			}

			// default cursor endpoints 
			PointF[] cursorEndpoints = new PointF[2];

			// if the cursor is not in any line, then we interpret it as
			// the empty line at the end of the text node
			if (hitLine == null) {

				// there are no lines or empty node: cursor is at origin
				if (node.Lines == null || node.Lines.Count == 0)
					return cursorEndpoints;

				// there must be at least one line in the node, and one character
				hitLine = node.Lines[0];
				// A cursor outside every line is drawn at x = 0 using the first line's height and
				// transform.
				cursorEndpoints[0] = new PointF(0, (float) hitLine.MinY);
				cursorEndpoints[1] = new PointF(0, (float) hitLine.MaxY);
				hitLine.CookedMatrix.TransformPoints(cursorEndpoints);
				return cursorEndpoints;
			}

			// handle empty line
			if (hitLine.IsEmpty) {
				cursorEndpoints[0] = new PointF(0, (float) hitLine.MinY);
				cursorEndpoints[1] = new PointF(0, (float) hitLine.MaxY);
				hitLine.CookedMatrix.TransformPoints(cursorEndpoints);
				return cursorEndpoints;
			}

			// calculate the position of the cursor

			// locate the character node corresponding to the cursor
			int charNdx = cursor - hitLine.TextSourceIndex;
			bool end = false;
			MetaTextCharacterNode cNode;
			if (charNdx == hitLine.GetTextLength()) {
				// A cursor just past the last character belongs to that character, and its right
				// edge is used instead of its left.
				cNode = hitLine.GetCharacterNode(--charNdx);
				end = true;
			} else
				cNode = hitLine.GetCharacterNode(charNdx);

			// cursor position is dependent on whether the cursor is at the
			// beginning or end of the character node
			float x = 0;

			// if there are no glyphs in the node and it is not the first character, back up one character
			if (cNode.Glyphs.Count == 0 && charNdx > 0) {
				// A character without glyphs has no extent of its own, so the previous character
				// is used. The cursor goes on its right edge at line end, otherwise at its
				// horizontal middle.
				cNode = hitLine.GetCharacterNode(charNdx-1);
				Range metrics = cNode.GetHorizontalExtent();
				if (end)
					x = (float) metrics.End;
				else
					x = (float) (metrics.Start + 0.5*metrics.Length);

			// cursor placed after 'charNdx'
			}  else if (end) {
				Range metrics = cNode.GetHorizontalExtent();
				x = (float) metrics.End;
			}

			// The cursor spans the full line height in line space. The character's matrix then
			// places it on the canvas.
			cursorEndpoints[0] = new PointF(x, (float) hitLine.MinY);
			cursorEndpoints[1] = new PointF(x, (float) hitLine.MaxY);
			cNode.CookedMatrix.TransformPoints(cursorEndpoints);

			return cursorEndpoints;
		}

		private void overlay_Draw(GraphicsState gs) {

			if (edit != null) {
				// render cursor
				if (edit.ShowCursor) {
					PointF[] epCursor = GetCursorPosition(edit.Node, edit.CursorPosition);
					// The cursor is drawn twice: a 6-pixel dark band, then a 1-pixel white line on
					// top, so it shows on both light and dark backgrounds. With cursorOpacity at
					// 1, the alphas are 100 and 255.
					using (Pen pen = new Pen(Color.FromArgb((int) (100.0*cursorOpacity + 0.5), 0, 0, 0), 6))
						gs.Graphics.DrawLine(pen, epCursor[0], epCursor[1]);
					using (Pen pen = new Pen(Color.FromArgb((int) (255.0*cursorOpacity + 0.5), 255, 255, 255), 1))
						gs.Graphics.DrawLine(pen, epCursor[0], epCursor[1]);
				}

				// render selection
				if (edit.Selection != 0) {
					Color selectionColor = Color.FromArgb(100, 64, 64, 128);
					// A "selectionStyle" node in the skin overrides the default selection color
					// with its fill color.
					ShapeNode shapeNode = (ShapeNode) FindChildById("selectionStyle");
					if (shapeNode != null)
						selectionColor = shapeNode.Style.Fill.Color;

					using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Winding)) {

						// collect the boxes of the characters that are within the selection
						edit.Node.TraverseCharacterNodes(new MetaTextNode.CharacterVisit(AddCharacterSelectionBox), path);

						// highlight selection with a blue transparency
						using (Brush brush = new SolidBrush(selectionColor))
							gs.Graphics.FillPath(brush, path);
					}
				}

				// render IMEs
				if (edit.Ime != string.Empty && edit.ImeAttributes != null) {
				
					// render IME glyph metrics for active text layout objects
					int iMax = edit.Ime.Length;
					int iMin = edit.ImeStartPosition;

					// convert composition memory attributes to character rendering metrics
					const int imeCount = 4;
					System.Drawing.Drawing2D.GraphicsPath[] paths = new System.Drawing.Drawing2D.GraphicsPath[imeCount];
					Color[] colors = new Color[imeCount] {
						Color.FromArgb(160, 128, 64 , 64 ),
						Color.FromArgb(160, 255, 255, 255),
						Color.FromArgb(160, 128, 128, 128),
						Color.FromArgb(100, 128, 128, 128)
					};
					bool[] renderAsFill = new bool[imeCount] {
						false,
						false,
						false,
						true
					};
					float borderWidth = 0.05f;
					for (int j = 0, k = iMin; j < iMax; j++, k++) {

						// Composition positions with no character node are skipped, along with
						// their attributes.
						MetaTextCharacterNode cNode = edit.Node.GetCharacterNode (k);
						if (cNode == null)
							continue;

						// calculate the default border width
						if (j == 0) {
							// Border width scales with the character's on-screen size. The (1.414,
							// 1.414) vector has length 2 under an identity matrix, giving 0.05 * 2
							// = 0.1, which the floor raises to 1.75. At a scale of 20 the length
							// is about 40, giving a width of 2.0.
							PointF pt = cNode.CookedMatrix.TransformVector(new PointF(1.414f, 1.414f));
							borderWidth *= (float) System.Math.Sqrt(pt.X*pt.X+pt.Y*pt.Y);
							borderWidth = System.Math.Max(borderWidth, 1.75f);
						}

						// ImeAttributes is indexed by position within the composition (j), while k
						// is the absolute text index used to find the character.
						int attn = (int) edit.ImeAttributes[j];
						// Only attribute values 0 to 3 have a color and a path, so larger values
						// are skipped.
						if (attn > imeCount - 1)
							continue;

						if (paths[attn] == null)
							paths[attn] =
								new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Winding);

						// add the active character to the graphics path
						if (attn <= 2) {
							PointF start; PointF end;
							GetCharacterUnderline(cNode, out start, out end);
							paths[attn].AddLine(start, end);
						} else {
							PointF[] pts = GetCharacterPolygon(cNode);
							// This branch only receives attn 3, so paths[imeCount-1] is the same
							// path as paths[attn].
							paths[imeCount-1].AddPolygon(pts);
						}
					}

					// render the composition active group
					for (int j = 0; j < paths.Length; j++) {
						if (paths[j] == null)
							continue;
						if (renderAsFill[j])
							using (Brush brush = new SolidBrush(colors[j]))
								gs.Graphics.FillPath(brush, paths[j]);
						else
							using (Pen pen = new Pen(colors[j], borderWidth))
								gs.Graphics.DrawPath(pen, paths[j]);
							
						// Each path is created lazily inside this call, so it is disposed here
						// once it has been drawn.
						paths[j].Dispose();
					}
				}
			} else {
				// detached renderer
				List<MetaTextNode> selectedNodes = AttachedNodes;
				if (selectedNodes != null) {
					Color detachedSelectionColor = Color.FromArgb(100, 64, 64, 128);
					// The detached highlight reads its color from a separate skin node, so it can
					// differ from the editing selection.
					ShapeNode shapeNode = (ShapeNode) FindChildById("detachedSelectionStyle");
					if (shapeNode != null)
						detachedSelectionColor = shapeNode.Style.Fill.Color;

					using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Winding)) {

						// collect the boxes of the transformed characters of the selected nodes
						foreach (MetaTextNode node in selectedNodes)
							node.TraverseCharacterNodes(new MetaTextNode.CharacterVisit(AddDetachedCharacterBox), path);

						using (Brush brush = new SolidBrush(detachedSelectionColor))
							gs.Graphics.FillPath(brush, path);
					}
				}
			}
		}

		// calculate the horizontal extents of a character
		private void GetCharacterUnderline(MetaTextCharacterNode character, out PointF start, out PointF end) {
			Range charHorzExtent = character.GetHorizontalExtent();
			float underlineY = (float) -character.Span.Properties.Typeface.UnderlinePosition;
			Matrix2D mtx = character.CookedMatrix;
			start = mtx.TransformPoint(new PointF((float) charHorzExtent.Start, underlineY));
			end   = mtx.TransformPoint(new PointF((float) charHorzExtent.End  , underlineY));
		}

		// calculate the bounding box of a character node
		private PointF[] GetCharacterPolygon(MetaTextCharacterNode character) {
			Range charHorzExtent = character.GetHorizontalExtent();
			Range charVertExtent = character.GetVerticalExtent(TextVerticalExtent.TextVerticalExtentLine);
			Matrix2D mtx = character.CookedMatrix;
			PointF[] poly = new PointF[4];
			poly[0] = mtx.TransformPoint(new PointF((float) charHorzExtent.Start,
				                                    (float) charVertExtent.Start));
			poly[1] = mtx.TransformPoint(new PointF((float) charHorzExtent.End  ,
				                                    (float) charVertExtent.Start));
			poly[2] = mtx.TransformPoint(new PointF((float) charHorzExtent.End  ,
				                                    (float) charVertExtent.End  ));
			poly[3] = mtx.TransformPoint(new PointF((float) charHorzExtent.Start,
				                                    (float) charVertExtent.End  ));
			return poly;
		}

		private PointF[] GetEmptyLinePolygon(MetaTextLineNode line) {
			const double lineWidth = 0.25;
			Range charHorzExtent = new Range(0, lineWidth);
			Range charVertExtent = new Range(line.MinY, line.MaxY-line.MinY);
			Matrix2D mtx = line.CookedMatrix;
			PointF[] poly = new PointF[4];
			poly[0] = mtx.TransformPoint(new PointF((float) charHorzExtent.Start,
				                                    (float) charVertExtent.Start));
			poly[1] = mtx.TransformPoint(new PointF((float) charHorzExtent.End  ,
				                                    (float) charVertExtent.Start));
			poly[2] = mtx.TransformPoint(new PointF((float) charHorzExtent.End  ,
				                                    (float) charVertExtent.End  ));
			poly[3] = mtx.TransformPoint(new PointF((float) charHorzExtent.Start,
				                                    (float) charVertExtent.End  ));
			return poly;
		}

		// character box visitors
		private bool AddCharacterSelectionBox(MetaTextLineNode line, MetaTextCharacterNode character, int textSourceIndex, object instance) {

			// normalize direction the selection occurred in
			int start = System.Math.Min(edit.CursorPosition + edit.Selection, edit.CursorPosition);
			// Selection is signed: a negative value means the selection extends left of the
			// cursor. A cursor at 10 with a selection of -3 covers indices 7 up to, but not
			// including, 10.
			int end = System.Math.Max(edit.CursorPosition + edit.Selection, edit.CursorPosition);

			// remember that visitors skip over non-existence characters
			if (textSourceIndex >= end)
				return false;

			// Returning false from the check above stops the traversal once the characters pass
			// the selection end. Returning true keeps it going.
			if (textSourceIndex >= start) {
				System.Drawing.Drawing2D.GraphicsPath path = (System.Drawing.Drawing2D.GraphicsPath) instance;
				
				// character node
				if (character != null) {
					path.AddPolygon(GetCharacterPolygon(character));
					return true;
				}

				// An empty line reaches the visitor as a null character and is shown as a narrow
				// box 0.25 units wide.
				if (character == null)
					path.AddPolygon(GetEmptyLinePolygon(line));
			}

			return true;
		}

		private bool AddDetachedCharacterBox
			(MetaTextLineNode        line,
			 MetaTextCharacterNode   character,
			 int                     textSourceIndex,
			 object                  instance) {

			// skip over empty text layout objects
			if (character == null)
				return true;

			bool active = false;
			MetaTextWordNode word = character.Parent;
			// The line's parent is cast straight to MetaTextNode, so every line is expected to sit
			// directly under a text node.
			MetaTextNode node = (MetaTextNode) line.Parent;

			// don't render anything for an object that hasn't been selected
			if (!node.Selected)
				return true;

			// The hit level decides which ancestor transforms count as a change worth showing. At
			// word level only the character's own transform counts, and at character level nothing
			// is highlighted.
			switch (hit.Level) {
			case Hit.HitLevel.Node:
				active = !character.EdTransform.IsIdentity || !word.EdTransform.IsIdentity || !line.EdTransform.IsIdentity;
				break;
			case Hit.HitLevel.Line:
				active = !character.EdTransform.IsIdentity || !word.EdTransform.IsIdentity;
				break;
			case Hit.HitLevel.Word:
				active = !character.EdTransform.IsIdentity;
				break;
			case Hit.HitLevel.Character:
				active = false;
				break;
			}
			
			if (active) {
				System.Drawing.Drawing2D.GraphicsPath path = (System.Drawing.Drawing2D.GraphicsPath) instance;
				path.AddPolygon(GetCharacterPolygon(character));
			}

			return true;
		}


		/// <summary>
		/// Each entry maps a property path to the kinds of refresh it needs. An entry with a null
		/// name adds a matrix refresh with no property name attached.
		/// </summary>
		private static ChangeTrigger[] ChangeTriggers = new ChangeTrigger[] {
			new ChangeTrigger(null, ChangeTriggerFlag.Matricies),
			new ChangeTrigger("KerningRW", ChangeTriggerFlag.Matricies|ChangeTriggerFlag.Spans),
			new ChangeTrigger("ActiveSpanProperties.Kerning", ChangeTriggerFlag.Matricies|ChangeTriggerFlag.Spans),

			new ChangeTrigger("Tracking"          , ChangeTriggerFlag.Matricies|ChangeTriggerFlag.Editors),
			new ChangeTrigger("Kerning"           , ChangeTriggerFlag.Matricies|ChangeTriggerFlag.Editors),
			new ChangeTrigger("VerticalOrientation",ChangeTriggerFlag.Matricies|ChangeTriggerFlag.Editors),

			// detect changes to properties that affect matricies
			new ChangeTrigger("EdTransform", ChangeTriggerFlag.Matricies),
			new ChangeTrigger("ActiveSpanProperties", ChangeTriggerFlag.Matricies|ChangeTriggerFlag.Spans),
			new ChangeTrigger("TextSource", ChangeTriggerFlag.Matricies),
			new ChangeTrigger("TopMargin" , ChangeTriggerFlag.Matricies|ChangeTriggerFlag.Editors),
			new ChangeTrigger("LineAlignment" , ChangeTriggerFlag.Matricies|ChangeTriggerFlag.Editors),
			new ChangeTrigger("LineSpacingScaler" , ChangeTriggerFlag.Matricies|ChangeTriggerFlag.Editors),

			// detect changes to gradient, since we now show it
			new ChangeTrigger("GradientFill" , ChangeTriggerFlag.Editors),

			// detect changes to individual nodes in the property bags
			new ChangeTrigger("MetaTextNodes.[" , ChangeTriggerFlag.Editors), 

			// detect changes in the properties of the metatext nodes
			new ChangeTrigger("MetaTextNodes", ChangeTriggerFlag.Matricies|ChangeTriggerFlag.Editors), 
		};
	}

	public partial class MetaTextDirectEditor : Editor {

		// a nicer bezier point editor
		public partial class BezierPointEditor: Editor {
			private BezierPoint bzPtAnchor;
			private bool draggingLeftControl;

			public BezierPointEditor(StyleSheet stylesheet, string skin)
				: base(stylesheet, (skin == null || skin == string.Empty) ? @"#bezierpoint.xml" : skin) {
				BeginDrag += new BeginDragHandler(BezierPointEditor_BeginDrag);
				Drag += new DragHandler(BezierPointEditor_Drag);
				EndDrag += new EndDragHandler(BezierPointEditor_EndDrag);
				Click += new ClickHandler(BezierPointEditor_Click);

				// hook the drawing of the control container
				CanvasNode container = (CanvasNode) Skin.FindChildById("controlcontainer");
				if (container != null) {
					container.PreDraw += new Node.DrawHandler(container_PreDraw);
				}
			}

			// event delgate for clicking a point
			public event PointClickHandler PointClicked;
			private void BezierPointEditor_Click(Node hit, bool right) {
				// Only right clicks are forwarded, so PointClicked always receives true.
				if (right && PointClicked != null)
					PointClicked(this, right);
			}
	
		    // left and right controls
			public bool ShowLeftControl {
				set { 
					CanvasNode leftControl = (CanvasNode) Skin.FindChildById("leftcontrol");
					if (leftControl != null)
						leftControl.Visible = value;
				}
				get { 
					CanvasNode leftControl = (CanvasNode) Skin.FindChildById("leftcontrol");
					// A control that is missing from the skin reads as hidden, and setting it does
					// nothing.
					return (leftControl != null && leftControl.Visible);
				}
			}

			public bool ShowRightControl {
				set { 
					CanvasNode rightControl = (CanvasNode) Skin.FindChildById("rightcontrol");
					if (rightControl != null)
						rightControl.Visible = value;
				}
				get { 
					CanvasNode rightControl = (CanvasNode) Skin.FindChildById("rightcontrol");
					return (rightControl != null && rightControl.Visible);
				}
			}

			// allow the user to alter our interpretations of points, i.e. to show them as relative
			public event PointConverter PointConversion; 

			// EndDrag 
			//
			// restore any undone changes

			private void BezierPointEditor_EndDrag(bool cancel) {
				if (cancel) {
					// Cancelling replays a drag with a zero delta, which puts the controls back to
					// the cloned drag-start values. This must run before bzPtAnchor is cleared
					// below, because the drag handler does nothing without an anchor.
					BezierPointEditor_Drag(new System.Drawing.Point(0, 0), null);
				}
				NotifyChange(new Editor.ChangeDetails(cancel ? 
					                                  Editor.ChangeDetails.CategoryEnum.ValueChangeCanceled : 
					                                  Editor.ChangeDetails.CategoryEnum.ValueChangeCompleted));
				bzPtAnchor = null;
			}

			// interpret the direction by which to drag the handle start from the current location and any locked handles
			private static PointD BezierPointEditor_GetLockedVector(PointD pt, PointD ptControl, PointD ptAnchor, PointD ptAnchorControl, PointD ptLockedAnchor) {
				PointD vt = pt - ptControl;
				PointD vtAnchor = ptAnchor - ptAnchorControl;
				double r = vt.Magnitude - vtAnchor.Magnitude;
				PointD vtLockedHandle = ptAnchor - ptLockedAnchor;
				double l = vtLockedHandle.Magnitude;
				// The locked handle's new length is its length at drag start plus the amount the
				// dragged handle grew or shrank, floored at 1e-6 so it never collapses to zero or
				// flips. If the dragged handle went from 10 to 14 units (r = 4) and the locked
				// handle was 8, the locked handle becomes 12.
				double rLock = System.Math.Max(l + r, 1e-6);
				// Gives the dragged handle's direction from control toward center, scaled to
				// rLock. Adding this to the center puts the locked handle on the opposite side, so
				// both handles stay collinear.
				return vt / vt.Magnitude * rLock;
			}

			// Drag
			//
			// change the control points
			private void BezierPointEditor_Drag(System.Drawing.Point ptDelta, MouseState ms) {
				// if there is no control point, just abort, we need an anchor to work with
				if (bzPtAnchor != null) {
					BezierPoint bzPt = (BezierPoint) AttachedProperty;
					PointD gpt = new PointD(ptDelta.X, ptDelta.Y);

					// convert to relative mode if the host calls for it...
					if (PointConversion != null)
						PointConversion(ref gpt, true, true);

					// move to the new location 
					if (draggingLeftControl) {
						bzPt.X.LeftControl = bzPtAnchor.X.LeftControl + gpt.X;
						bzPt.Y.LeftControl = bzPtAnchor.Y.LeftControl + gpt.Y;

						// move right drag handle if the anchor is locked
						if (bzPt.LockedHandles) {
							// The current center and left control give the new direction. The
							// lengths come from the anchor clone, so the right handle is rebuilt
							// from the drag-start shape each time instead of piling up changes.
							PointD nPt = BezierPointEditor_GetLockedVector(bzPt.Center, bzPt.Left, bzPtAnchor.Center, bzPtAnchor.Left, bzPtAnchor.Right);
							// Measured from the anchor's center value, not its right control,
							// because nPt is a full handle vector from the center.
							bzPt.X.RightControl = bzPtAnchor.X.Value + nPt.X;
							bzPt.Y.RightControl = bzPtAnchor.Y.Value + nPt.Y;
						}
						
					// same code mirrored
					} else {
						bzPt.X.RightControl = bzPtAnchor.X.RightControl + gpt.X;
						bzPt.Y.RightControl = bzPtAnchor.Y.RightControl + gpt.Y;

						// move left drag handle if the anchor is locked
						if (bzPt.LockedHandles) {
							PointD nPt = BezierPointEditor_GetLockedVector(bzPt.Center, bzPt.Right, bzPtAnchor.Center, bzPtAnchor.Right, bzPtAnchor.Left);
							bzPt.X.LeftControl = bzPtAnchor.X.Value + nPt.X;
							bzPt.Y.LeftControl = bzPtAnchor.Y.Value + nPt.Y;
						}
					}

					// update the visual display
					UpdateControlPointLayout();
					// The layout is rebuilt before the host is notified, so listeners see the
					// updated control positions.
					ApplyLayoutChange();

					// tell the host the property has been changed (so that property value changes are reflected in the parent editor)
					NotifyChange(new Editor.ChangeDetails(Editor.ChangeDetails.CategoryEnum.ValueChanged));
				}
			}

			// initiate a drag
			private void BezierPointEditor_BeginDrag(Node hit) {
				// remember which control is dragged and the starting point
				BezierPoint bzPt = (BezierPoint) AttachedProperty;
				// Any hit other than "leftcontrol" is treated as the right control.
				draggingLeftControl = (hit.Id == @"leftcontrol") ? true : false;
				// The clone holds the drag-start state. Every drag step adds the total mouse delta
				// to it, so steps are absolute and rounding does not build up.
				bzPtAnchor = bzPt.Clone();

				// tell the host the property change is starting, so the UI editor hosting/parenting this
				// editor can prepare the undo list
				NotifyChange(new Editor.ChangeDetails(Editor.ChangeDetails.CategoryEnum.ValueChangeStarted));
			}
		}
	}
}
