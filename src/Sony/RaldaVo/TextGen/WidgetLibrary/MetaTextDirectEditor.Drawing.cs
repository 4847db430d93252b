/*
 * Tracks the caret, selection and IME composition for a MetaText node being edited live, and draws
 * them as an overlay. EditState applies every text change through one MetaTextNode.EditContext. It
 * keeps a cached text length that clamps cursor moves, and raises Changed so the editor can
 * redraw. overlay_Draw reads that state on each paint. It maps character and line extents through
 * their CookedMatrix into caret lines, selection boxes and IME marks. When no edit is active, it
 * outlines characters of selected attached nodes whose edit transforms are not identity, to a
 * depth set by the current hit level.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing;

using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaClass;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreGraphics;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
	///<summary>
	/// Editor that handles live editing for MetaText nodes.
	///</summary>
	public partial class MetaTextDirectEditor : Editor
	{
		#region Edit state

		/// <summary>
		/// Per-node caret state. selection is a signed offset from the cursor to the anchor, so
		/// cursor + selection == anchor; with the cursor at 5 and the anchor at 2, selection is -3.
		/// </summary>
		private class EditState
		{
			/// <summary>
			/// cursorOnly is true when only the caret moved or blinked. The second flag is true
			/// when Insert had to reset the active span's kerning.
			/// </summary>
			public delegate void ChangeHandler(bool cursorOnly, bool forceUpdateSpanProperites);

			public readonly MetaTextNode Node;

			private int cursorPosition;
			private int imeStartPosition;
			private int anchorPosition;
			private int selection;
			/// <summary>
			/// Cached copy of the source length that bounds MoveCursor and Delete. Insert and
			/// Delete refresh it after each node edit; Combine does not.
			/// </summary>
			private int textLength;
			/// <summary>
			/// The current composition as converted by the node. It starts empty, so the first
			/// SetImeText replaces zero characters.
			/// </summary>
			private string ime = string.Empty;
			private byte[] imeAttribs;
			private bool showCursor = true;

			MetaTextNode.EditContext editContext;
			public EditState(MetaTextNode node, int cursorPos, int selection)
			{
				Node = node;
				cursorPosition = cursorPos;
				this.selection = selection;
				// Establishes the invariant selection == anchor - cursor, which MoveCursor relies
				// on when extending.
				this.anchorPosition = cursorPos + selection;
				this.textLength = Node.TextSource.TextLength;
				editContext = new MetaTextNode.EditContext(node);
				// Edits made through the context are relayed to this object's Edited subscribers.
				editContext.Edited += editContext_Edited;
			}

			private void editContext_Edited(MetaTextNode node, MetaTextNode.EditContext.EditOperation editOp)
			{
				if (Edited != null)
					Edited(node, editOp);
			}

			public event ChangeHandler Changed;
			public event MetaTextNode.EditContext.EditNotifyHandler Edited;

			public int CursorPosition
			{
				get
				{
					return cursorPosition;
				}
			}

			public int ImeStartPosition
			{
				get
				{
					return imeStartPosition;
				}
			}

			public int Selection
			{
				get
				{
					return selection;
				}
			}

			public bool ShowCursor
			{
				get
				{
					return showCursor;
				}
				set
				{
					if (showCursor != value)
					{
						showCursor = value;
						if (Changed != null) Changed(true, false);
					}
				}
			}

			/// <summary>
			/// Clamps the target to [0, TextLength]. With an active composition, it also moves the
			/// IME's own cursor: inside the composition it seeks relative to its start, outside it
			/// seeks 0 with the flag set. With imeStart 10 and a composition of 3, position 11
			/// seeks 1, while 13 counts as outside.
			/// </summary>
			public void MoveCursor(int position, bool extendSelection, bool skipImeSeek)
			{
				int newPos = position.bound(0, TextLength);
				// Extending to the same position does nothing, but a plain move always collapses
				// the selection and notifies.
				if (newPos != cursorPosition || !extendSelection)
				{
					if (!skipImeSeek && !String.IsNullOrEmpty(ime))
					{
						if (newPos < imeStartPosition || newPos >= imeStartPosition + ime.Length)
							ImeManager.Instance.Seek(0, true);
						else
							ImeManager.Instance.Seek(newPos - imeStartPosition, false);
					}
					cursorPosition = newPos;
					// The anchor stays fixed while extending. With anchor 4 and the new cursor at
					// 9, selection becomes -5.
					if (extendSelection)
						selection = anchorPosition - cursorPosition;
					else
					{
						selection = 0;
						anchorPosition = cursorPosition;
					}
					if (Changed != null)
						Changed(true, false);
				}
			}

			public void MoveCursor(int position, bool extendSelection)
			{
				MoveCursor(position, extendSelection, false);
			}

			/// <summary>
			/// Without a selection it removes one character before or at the cursor. A backspace at
			/// 0 asks for -1..0, which clamps to an empty range, so nothing is removed but Changed
			/// still fires.
			/// </summary>
			public void Delete(bool backspace)
			{
				if (selection == 0)
					Delete(backspace ? cursorPosition - 1 : cursorPosition, 1, true);
				else
				{
					// The selection is normalised to [start, end) and cleared before the range is
					// removed.
					int start = Math.Min(cursorPosition, cursorPosition + selection), end = Math.Max(cursorPosition, cursorPosition + selection);
					selection = 0;
					Delete(start, end - start, true);
				}
			}

			public string Ime
			{
				get
				{
					return ime;
				}
			}

			public byte[] ImeAttributes
			{
				get
				{
					return imeAttribs;
				}
			}

			/// <summary>
			/// With imeStart set, a new composition begins at the lower end of the selection. Any
			/// selection is deleted, then the previous composition text is replaced by the new
			/// text. The caret goes to imeStartPosition + cursorOffset without seeking the IME.
			/// </summary>
			public void SetImeText(string text, byte[] attribs, bool notify, bool imeStart, int cursorOffset)
			{
				if (imeStart)
				{
					imeStartPosition = Math.Min(cursorPosition + selection, cursorPosition);
				}

				if (selection != 0)
				{
					Delete(imeStartPosition, Math.Abs(selection), false);
					selection = 0;
				}
				// Uses the old ime.Length to remove the previous composition, which is why ime is
				// updated only after this call.
				Replace(imeStartPosition, ime.Length, text, true, notify);
				if (cursorPosition != imeStartPosition + cursorOffset)
					MoveCursor(imeStartPosition + cursorOffset, false, true);
				imeAttribs = attribs;
				ime = Node.ConvertToCompatibleText(text);
			}
			public int TextLength
			{
				get
				{
					return textLength;
				}
			}

			/// <summary>
			/// Changed fires only when the node reports the mark was combined and notify is set.
			/// </summary>
			public void Combine(char combiningMark, bool notify)
			{
				if (Node.Combine(cursorPosition, combiningMark) && Changed != null)
					if (notify)
					{
						Changed(false, false);
					}
			}

			/// <summary>
			/// A non-zero active kerning is reset to 0 first and reported through Changed's second
			/// argument. Any selection is deleted before inserting at the cursor. The text is
			/// converted before insertion, so the cursor advances by the converted length.
			/// </summary>
			public void Insert(string text, bool moveCursorToEnd, bool notify)
			{
				bool spanPropertyChanged = false;

				if (Macro.IsOutsideEpsilon(Node.TextSource.ActiveSpanProperties.Kerning, 0, 0.0000001))
				{
					Node.TextSource.ActiveSpanProperties.Kerning = 0;
					spanPropertyChanged = true;
				}
				if (selection != 0)
				{
					// The length may be negative; Delete swaps the ends. A cursor at 7 with
					// selection -3 removes 4..7.
					Delete(cursorPosition, selection, false);
					selection = 0;
					anchorPosition = cursorPosition;
				}
				text = Node.ConvertToCompatibleText(text);
				Node.Insert(cursorPosition, text, editContext, false);
				if (moveCursorToEnd)
				{
					cursorPosition += text.Length;
					anchorPosition = cursorPosition;
				}
				textLength = Node.TextSource.TextLength;

				if (Changed != null)
					if (notify)
					{
						Changed(false, spanPropertyChanged);
					}
			}

			/// <summary>
			/// Both ends are clamped to [0, TextLength] and swapped if reversed. A cursor after the
			/// range shifts left by its length, and one inside moves to its start. Deleting 3..7
			/// from 10 characters moves cursor 9 to 5 and cursor 5 to 3. selection is left for
			/// callers to clear.
			/// </summary>
			public void Delete(int start, int length, bool notify)
			{
				int end = start + length;

				start = start.bound(0, TextLength);
				end = end.bound(0, TextLength);

				if (end < start)
				{
					int swap = end;
					end = start;
					start = swap;
				}

				if (end > start)
				{
					if (cursorPosition > end)
					{
						cursorPosition -= end - start;
					}
					else if (cursorPosition > start)
					{
						cursorPosition = start;
					}

					anchorPosition = cursorPosition;
					Node.Delete(start, end - start, editContext);
				}

				// Refreshed even when nothing was removed, so a stale cache is corrected here.
				textLength = Node.TextSource.TextLength;

				if (Changed != null)
					if (notify)
					{
						Changed(false, false);
					}
			}

			/// <summary>
			/// Text from the lower end of the selection, |selection| characters long.
			/// </summary>
			public string SelectedText
			{
				get
				{
					if (selection == 0)
						return string.Empty;
					else
					{
						int start = Math.Min(cursorPosition, cursorPosition + selection), end = Math.Abs(selection);
						return Node.TextSource.SubString(start, end);
					}
				}
			}

			/// <summary>
			/// The text goes in at the current cursor, which Delete moved to start if the cursor
			/// lay inside the removed range. Insert is always asked to notify when text is
			/// non-empty.
			/// </summary>
			public void Replace(int start, int length, string text, bool moveCursorToEnd, bool notify)
			{
				if (length != 0)
					Delete(start, length, false);

				if (text != string.Empty)
					Insert(text, moveCursorToEnd, true);

				if (Changed != null)
					if (notify)
					{
						Changed(false, false);
					}
			}

			/// <summary>
			/// Passes the caret and signed selection so the node can apply a span property to the
			/// affected range.
			/// </summary>
			public void SpanPropertyChanged(string subProperty)
			{
				Node.ResolveSpanPropertyChange(CursorPosition, Selection, subProperty, editContext);
			}
		}

		#endregion Edit state

		#region Drawing

		/// <summary>
		/// Returns the caret's top and bottom points in drawing space. The first line whose
		/// [TextSourceIndex, TextSourceIndex + length] holds the cursor wins, so a cursor on a
		/// boundary between lines goes to the earlier line. With no lines at all, both points stay
		/// at (0,0).
		/// </summary>
		PointF[] GetCursorPosition(MetaTextNode node, int cursor)
		{
			MetaTextLineNode line = null;

			foreach (MetaTextLineNode l in node.Lines)
			{
				int posOffset = l.TextSourceIndex;

				if (cursor >= posOffset && cursor <= posOffset + l.GetTextLength())
				{
					line = l;
					break;
				}
			}
			PointF[] np = new PointF[2];
			if (line == null)
			{
				// nothing found, put at start of first line
				if (node.Lines != null && node.Lines.Count > 0)
				{
					line = node.Lines[0];
					np[0] = new PointF(0, (float)line.MinY);
					np[1] = new PointF(0, (float)line.MaxY);
					line.CookedMatrix.TransformPoints(np);
				}
				return np;
			}

			// An empty line has no character to follow, so the caret sits at x = 0 in line space.
			if (line.IsEmpty)
			{
				#region Empty line
				np[0] = new PointF(0, (float)line.MinY);
				np[1] = new PointF(0, (float)line.MaxY);
				line.CookedMatrix.TransformPoints(np);
				#endregion
			}
			else
			{
				#region Character case

				#region Get relevant character.

				int lineCursor = cursor - line.TextSourceIndex;

				bool addToEnd = false;

				MetaTextCharacterNode ch;

				// At the end of a line the last character is used and the caret goes to its right
				// edge. For a line of 4, cursor 4 uses character 3.
				if (lineCursor == line.GetTextLength())
				{
					// at end of this line

					ch = line.GetCharacterNode(--lineCursor);

					addToEnd = true;
				}
				else
					ch = line.GetCharacterNode(lineCursor);

				#endregion

				float x = 0;

				// A character without glyphs borrows the previous character's extent: its right
				// edge at line end, otherwise its midpoint. In every other case x stays 0, the
				// character's own origin.
				if (ch.Glyphs.Count == 0 && lineCursor > 0)
				{
					ch = line.GetCharacterNode(lineCursor - 1);

					Range hor = ch.GetHorizontalExtent(true, false);

					if (addToEnd)
						x = (float)hor.End;
					else
						x = (float)(hor.Start + hor.Length / 2);
				}
				else if (addToEnd)
				{
					Range hor = ch.GetHorizontalExtent(true, false);

					x = (float)hor.End;
				}

				np[0] = new PointF(x, (float)line.MinY);
				np[1] = new PointF(x, (float)line.MaxY);
				ch.CookedMatrix.TransformPoints(np);

				#endregion
			}

			return np;
		}

		/// <summary>
		/// Draws the caret as a 6-wide dark line under a 1-wide white line, both faded by
		/// cursorOpacity; at 0.5 the alphas are 50 and 128. It then draws the selection, then the
		/// IME marks. Without an active edit it draws the detached boxes instead.
		/// </summary>
		void overlay_Draw(GraphicsState gs)
		{
			if (edit != null)
			{
				if (edit.ShowCursor)
				{
					PointF[] np = GetCursorPosition(edit.Node, edit.CursorPosition);

					using (Pen p = new Pen(Color.FromArgb((int)(100 * cursorOpacity + 0.5), 0, 0, 0), 6))
						gs.Graphics.DrawLine(p, np[0], np[1]);

					using (Pen p = new Pen(Color.FromArgb((int)(255 * cursorOpacity + 0.5), 255, 255, 255), 1))
						gs.Graphics.DrawLine(p, np[0], np[1]);
				}
				if (edit.Selection != 0)
				{
					Color c = Color.FromArgb(100, 64, 64, 128);

					// A child with this id overrides the default selection colour with its fill
					// colour.
					ShapeNode style = (ShapeNode)FindChildById("selectionStyle");

					if (style != null)
						c = style.Style.Fill.Color;

					using (GraphicsPath gp = new GraphicsPath(FillMode.Winding))
					{
						// AddCharacterSelectionBox adds boxes into gp and returns false once it
						// reaches the selection end.
						edit.Node.TraverseCharacterNodes(AddCharacterSelectionBox, gp);

						using (Brush br = new SolidBrush(c))
							gs.Graphics.FillPath(br, gp);
					}
				}
				if (edit.Ime != string.Empty && edit.ImeAttributes != null)
				{
					// Visualize IME

					int strLen = edit.Ime.Length;
					int offs = edit.ImeStartPosition;

					// Each IME attribute value 0..3 indexes one lazily created path and colour.
					// Values 0-2 become stroked underlines, 3 becomes filled boxes, and higher
					// values are skipped.
					GraphicsPath[] path = new GraphicsPath[4];

					Color[] colors = new Color[4]
				{
					Color.FromArgb(160, 128, 64,  64 ),
					Color.FromArgb(160, 255, 255, 255),
					Color.FromArgb(160, 128, 128, 128),
					Color.FromArgb(100, 128, 128, 128)
				};

					bool[] fill = new bool[4];
					fill[3] = true;

					float lineWidth = 0.05f;

					for (int i = 0; i < strLen; i++)
					{
						MetaTextCharacterNode ch = edit.Node.GetCharacterNode(i + offs);
						if (ch != null)
						{
							if (i == 0)
							{
								// The base width 0.05 is scaled by the first character's
								// transform, then held to at least 1.75. With uniform scale 20 the
								// vector is about 40 long, giving a width of 2.0.
								PointF p = ch.CookedMatrix.TransformVector(new PointF(1.414f, 1.414f));
								lineWidth *= (float)Math.Sqrt(p.X * p.X + p.Y * p.Y);
								lineWidth = Math.Max(lineWidth, 1.75f);
							}
							int at = edit.ImeAttributes[i];

							if (at <= 3)
							{
								if (path[at] == null)
									path[at] = new GraphicsPath(FillMode.Winding);

								if (at == 0 || at == 1 || at == 2)
								{
									PointF start, end;
									GetCharacterUnderline(ch, out start, out end);

									path[at].AddLine(start, end);
								}
								else
								{
									PointF[] np = GetCharacterPolygon(ch);
									path[3].AddPolygon(np);
								}
							}
						}
					}

					for (int i = 0; i < path.Length; i++)
					{
						if (path[i] != null)
						{
							if (fill[i])
							{
								using (Brush brush = new SolidBrush(colors[i]))
								{
									gs.Graphics.FillPath(brush, path[i]);
								}
							}
							else
							{
								using (Pen pen = new Pen(colors[i], lineWidth))
								{
									gs.Graphics.DrawPath(pen, path[i]);
								}
							}
							path[i].Dispose();
						}
					}
					// Every path has been drawn and disposed at this point.
					return;
				}
			}
			else
			{
				// Not editing: collects boxes over all attached nodes into one path and fills it
				// in the detached style colour.
				var ans = this.AttachedNodes;
                if (ans != null)
                {
                    Color c = Color.FromArgb(100, 64, 64, 128);

                    ShapeNode style = (ShapeNode)FindChildById("detachedSelectionStyle");

                    if (style != null)
                        c = style.Style.Fill.Color;

                    using (GraphicsPath gp = new GraphicsPath(FillMode.Winding))
                    {
                        foreach (MetaTextNode node in ans)
                            node.TraverseCharacterNodes(AddDetachedCharacterBox, gp);

                        using (Brush br = new SolidBrush(c))
                            gs.Graphics.FillPath(br, gp);
                    }
                }			
			}
		}

		/// <summary>
		/// Produces a line across the character's horizontal extent at the negated typeface
		/// underline position, mapped through the character's matrix.
		/// </summary>
		private void GetCharacterUnderline(MetaTextCharacterNode character, out PointF start, out PointF end)
		{
			Range hor = character.GetHorizontalExtent(true, false);

			// compute vertical extent of underline

			float yPos = -(float)character.Span.Properties.Typeface.UnderlinePosition;

			// Transform and draw

			Matrix2D mtx = character.CookedMatrix;

			start = mtx.TransformPoint(new PointF((float)hor.Start, yPos));
			end = mtx.TransformPoint(new PointF((float)hor.End, yPos));
		}

		/// <summary>
		/// The corners go around the extent box in order, so AddPolygon gets a closed quadrilateral
		/// in drawing space.
		/// </summary>
		private PointF[] GetCharacterPolygon(MetaTextCharacterNode character)
		{
			Range hor = character.GetHorizontalExtent(true, false), ver = character.GetVerticalExtent(TextVerticalExtent.Distance);

			// Transform and draw boundary polygon.

			Matrix2D mtx = character.CookedMatrix;

			PointF[] ppos = new PointF[4];

			ppos[0] = mtx.TransformPoint(new PointF((float)hor.Start, (float)ver.Start));
			ppos[1] = mtx.TransformPoint(new PointF((float)hor.End, (float)ver.Start));
			ppos[2] = mtx.TransformPoint(new PointF((float)hor.End, (float)ver.End));
			ppos[3] = mtx.TransformPoint(new PointF((float)hor.Start, (float)ver.End));

			return ppos;
		}

		/// <summary>
		/// An empty line has no character extent, so a 0.25-wide box spanning MinY to MaxY in line
		/// space stands in for it.
		/// </summary>
		private PointF[] GetEmptyLinePolygon(MetaTextLineNode line)
		{
			Range hor = new Range(0, 0.25);
			Range ver = new Range(line.MinY, line.MaxY - line.MinY);

			Matrix2D edm = line.CookedMatrix;

			PointF[] ppos = new PointF[4];

			ppos[0] = edm.TransformPoint(new PointF((float)hor.Start, (float)ver.Start));
			ppos[1] = edm.TransformPoint(new PointF((float)hor.End, (float)ver.Start));
			ppos[2] = edm.TransformPoint(new PointF((float)hor.End, (float)ver.End));
			ppos[3] = edm.TransformPoint(new PointF((float)hor.Start, (float)ver.End));

			return ppos;
		}

		/// <summary>
		/// Adds a box for each index in [start, end) of the normalised selection, and returns false
		/// at or after end. A null character gets the empty-line box, so selected empty lines stay
		/// visible.
		/// </summary>
		private bool AddCharacterSelectionBox(MetaTextLineNode line, MetaTextCharacterNode character, int textSourceIndex, object instance)
		{
			int start = Math.Min(edit.CursorPosition + edit.Selection, edit.CursorPosition);
			int end = Math.Max(edit.CursorPosition + edit.Selection, edit.CursorPosition);

			if (textSourceIndex >= end)
				return false;

			if (textSourceIndex >= start)
			{
				GraphicsPath gp = (GraphicsPath)instance;

				if (character != null)
				{
					PointF[] np = GetCharacterPolygon(character);
					gp.AddPolygon(np);
				}
                else
                {
                    PointF[] np = GetEmptyLinePolygon(line);
                    gp.AddPolygon(np);
                }
			}

			return true;
		}

		/// <summary>
		/// Skips null characters and unselected nodes. Deeper hit levels check fewer ancestors:
		/// Node checks the character, word and line EdTransform, Line checks the character and
		/// word, and Word checks the character. Character includes nothing. Each case falls through
		/// to None, which adds the box if any checked transform is not identity.
		/// </summary>
		private bool AddDetachedCharacterBox(MetaTextLineNode line, MetaTextCharacterNode character, int textSourceIndex, object instance)
		{
			if (character == null)
				return true;

			bool included = false;

			MetaTextWordNode word = character.Parent;
			MetaTextNode node = line.Parent;

			if (!node.Selected)
				return true;

			switch(hit.Level)
			{
				case Hit.HitLevel.Node:
					included |= !character.EdTransform.IsIdentity;
					included |= !word.EdTransform.IsIdentity;
					included |= !line.EdTransform.IsIdentity;
					goto case Hit.HitLevel.None;
				case Hit.HitLevel.Line:
					included |= !character.EdTransform.IsIdentity;
					included |= !word.EdTransform.IsIdentity;
					goto case Hit.HitLevel.None;
				case Hit.HitLevel.Word:
					included |= !character.EdTransform.IsIdentity;
					goto case Hit.HitLevel.None;
				case Hit.HitLevel.Character:
					included = false;
					goto case Hit.HitLevel.None;

				case Hit.HitLevel.None:
					if (included)
					{
						GraphicsPath gp = (GraphicsPath)instance;
			
						PointF[] np = GetCharacterPolygon(character);
						gp.AddPolygon(np);
					}
					return true;
				default:
					throw new NotImplementedException("HitLevel");	
			}
		}

		#endregion Drawing

		#region Hit testing

		private partial class Hit
		{
			public MetaTextNode Node;
			public MetaTextLineNode Line;
			public MetaTextWordNode Word;
			public MetaTextCharacterNode Character;

			/// <summary>
			/// Tells how deep the hit went, which selects which ancestors AddDetachedCharacterBox
			/// checks.
			/// </summary>
			public HitLevel Level;
			public List<MetaTextNode> Nodes;
		};

		/// <summary>
		/// Pairs property paths with the kinds of update a change to them requires. For example,
		/// Tracking flags matrices and editors, GradientFill flags editors only, and the null entry
		/// flags matrices.
		/// </summary>
		static ChangeTrigger[] ChangeTriggers = {
			new ChangeTrigger(null, ChangeTriggerFlag.Matricies),
			new ChangeTrigger("KerningRW", ChangeTriggerFlag.Matricies | ChangeTriggerFlag.Spans),
			new ChangeTrigger("ActiveSpanProperties.Kerning", ChangeTriggerFlag.Matricies | ChangeTriggerFlag.Spans),
			new ChangeTrigger("Tracking", ChangeTriggerFlag.Matricies | ChangeTriggerFlag.Editors),
			new ChangeTrigger("Kerning", ChangeTriggerFlag.Matricies | ChangeTriggerFlag.Editors),
			new ChangeTrigger("VerticalOrientation", ChangeTriggerFlag.Matricies | ChangeTriggerFlag.Editors),
			new ChangeTrigger("EdTransform", ChangeTriggerFlag.Matricies),
			new ChangeTrigger("ActiveSpanProperties", ChangeTriggerFlag.Matricies | ChangeTriggerFlag.Spans),
			new ChangeTrigger("TextSource", ChangeTriggerFlag.Matricies),
			new ChangeTrigger("TopMargin", ChangeTriggerFlag.Matricies | ChangeTriggerFlag.Editors),
			new ChangeTrigger("LineAlignment", ChangeTriggerFlag.Matricies | ChangeTriggerFlag.Editors),
			new ChangeTrigger("LineSpacingScaler", ChangeTriggerFlag.Matricies | ChangeTriggerFlag.Editors),
			new ChangeTrigger("GradientFill", ChangeTriggerFlag.Editors),
			new ChangeTrigger("MetaTextNodes.[", ChangeTriggerFlag.Editors),
			new ChangeTrigger("MetaTextNodes", ChangeTriggerFlag.Matricies | ChangeTriggerFlag.Editors)
		};

		#endregion Hit testing
	}
}
