using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Point = System.Drawing.Point;
using DisplayAttribute = CalsaVel.RaldaVo.TextGen.CorePrimitives.DisplayAttribute;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	/// <summary>
	/// MetaTextDirectEditor is an editor variant for interactive TextEditor in livetext.
	/// </summary>
	public partial class MetaTextDirectEditor : Editor
	{
		/// <summary>
		/// Double-click outside edit mode: on a text block it starts editing at the clicked
		/// character; on empty canvas it creates a new block there. Ignored while already editing.
		/// </summary>
		private void MetaTextDirectEditor_DoubleClick(Node hit, MouseState ms)
		{
			if (edit == null)
			{
				PointF pf = new PointF(ms.XFloat, ms.YFloat);
				Hit h = HittestInternal(pf);

				if (h != null)
				{
					MetaTextNode node = null;
					int index = 0;
					int length = 0;

					node = h.Node;

					if (h.Character != null)
					{
						index = ((MetaTextSubNode)h.Character).TextSourceIndex;
					}
					else
					{
						// No character was hit directly, so fall back to the nearest character;
						// when the point lies past it (more is false) the cursor goes after that
						// character instead of before it.
						index = FindNearestCharacter(node, pf, out bool more);

						if (!more)
						{
							index += 1;
						}
					}

					// Length 0 starts editing with a cursor and no selection.
					BeginInput(node, index, length);
				}
				else
				{
					// create a new text here
					Matrix2D matrix = settings.CreateRenderingMatrix(true);

					// The rendering matrix maps text space to the view; inverting it takes the
					// clicked view point back into text coordinates for the new block.
					matrix.Invert();

					var viewport = (CanvasNode)Skin.FindChildById("viewport");
					var location = viewport.Convert(pf, (uint)CoordinateSpace.SimulCast, this);

					// Y is negated after the transform because text space runs Y the opposite way
					// to screen space.
					location = matrix.TransformPoint(location); location.Y = -location.Y;

					AddNewTextBlock(location);
				}
			}
		}

		private bool MetaTextDirectEditor_Copy()
		{
			string text = edit.SelectedText;

			// An empty selection copies nothing and returns false, so Ctrl+X never deletes when
			// nothing was copied.
			if (text != String.Empty)
			{
				// Text uses bare LF line breaks; they become CRLF for the Windows clipboard.
				// Passing true keeps the data on the clipboard after the application exits.
				text = text.Replace("\n", "\r\n");
				Clipboard.SetDataObject(text, true);

				return true;
			}

			return false;
		}

		private bool MetaTextDirectEditor_CanPaste()
		{
			IDataObject data = Clipboard.GetDataObject();

			if (data.GetDataPresent(DataFormats.UnicodeText) ||
				data.GetDataPresent(DataFormats.Text))
			{
				return true;
			}

			return false;
		}

		private bool MetaTextDirectEditor_Paste()
		{
			IDataObject data = Clipboard.GetDataObject();
			string text = String.Empty;

			// Unicode text is preferred and plain ANSI text is the fallback, matching the formats
			// that CanPaste accepts.
			if (data.GetDataPresent(DataFormats.UnicodeText))
			{
				text = data.GetData(DataFormats.UnicodeText).ToString();
			}
			else if (data.GetDataPresent(DataFormats.Text))
			{
				text = data.GetData(DataFormats.Text).ToString();
			}

			if (text != String.Empty)
			{
				edit.Insert(text, true, true);

				return true;
			}

			return false;
		}

		private void MetaTextDirectEditor_DeleteSelection()
		{
			// Only a whole selected block (node level) is deleted; a selection at any other level
			// is left alone.
			if (hit != null && hit.Node != null)
			{
				Hit.HitLevel level = hit.Level;

				if (level == Hit.HitLevel.Node)
				{
					// The change is announced before the block is removed from the list.
					NotifyChange(new Editor.ChangeDetails(Editor.ChangeDetails.CategoryEnum.TextChanged));

					List<MetaTextNode> nodes = AttachedNodes;

					int index = nodes.IndexOf(hit.Node);
					if (index >= 0)
					{
						nodes.RemoveAt(index);

						UpdateOnScreenEditors(false);

						Invalidate();

						if (TextBlockDeleted != null)
						{
							// The handler gets the index the block had before removal, so a
							// listener can rebuild its own list the same way.
							TextBlockDeleted(hit.Node, index);
						}

						// The hit is cleared last because hit.Node is still read above; the
						// toolbar then follows the empty selection.
						hit.Invalidate(true);
						UpdateToolbar();
					}
				}
			}
		}

		private void MetaTextDirectEditor_KeyDown(KeyEventArgs e)
		{
			if (edit != null)
			{
				// edit mode
				bool shift = (WidgetHost.ModifierKeys & Keys.Shift) != 0;
				bool ctrl = (WidgetHost.ModifierKeys & Keys.Control) != 0;

				// detect Undo/Redo requesting accelerator keystrokes when running with Polish keyboard
				bool polishAltGrCombo = false;
				// With the Polish layout (1045), Ctrl+Alt+A and Ctrl+Alt+Z type characters (AltGr
				// is reported as Ctrl+Alt), so they must not run Select All or Undo below. The
				// flag is only used for this check.
				if(e.Control && e.Alt)
				{
					if (Keys.A == e.KeyCode || Keys.Z == e.KeyCode)
					{
						InputLanguage inputLanguage = InputLanguage.CurrentInputLanguage;
						CultureInfo cultureInfo = inputLanguage.Culture;
						if (1045 == cultureInfo.KeyboardLayoutId)
						{
							// this will instead generate control + alt combos
							polishAltGrCombo = true;
						}
					}
				}

				switch (e.KeyCode)
				{
					case Keys.C:
						if (ctrl && MetaTextDirectEditor_Copy())
						{
							e.Handled = true;
						}
						break;
					case Keys.V:
						if (ctrl && MetaTextDirectEditor_Paste())
						{
							e.Handled = true;
						}
						break;
					case Keys.X:
						if (ctrl && MetaTextDirectEditor_Copy())
						{
							edit.Delete(true);
							e.Handled = true;
						}
						break;
					case Keys.Escape:
						EndInput();
						e.Handled = true;
						break;
					case Keys.Back:
						edit.Delete(true);
						e.Handled = true;
						break;
					case Keys.Delete:
						// Unlike Backspace, Delete is not marked handled here, so it can still
						// reach other handlers.
						edit.Delete(false);
						break;
					case Keys.A:
						// note: Ctrl + alt + 'A' combo is instead done in accelerator above
						if (ctrl && !polishAltGrCombo)
						{
							// Select All: put the cursor at 0, then extend the selection to the
							// end of the text.
							edit.MoveCursor(0, false);
							edit.MoveCursor(edit.Node.TextSource.TextLength, true);
							e.Handled = true;
						}
						break;
					case Keys.Left:
						if (ctrl)
						{
							edit.MoveCursor(GetNearestWordPosition(edit.Node, edit.CursorPosition, -1), shift);
						}
						else
						{
							String text = edit.Node.TextSource.SubString(0, edit.Node.TextSource.TextLength);
							// Steps by text element, not by char, so surrogate pairs and combining
							// sequences move as one unit.
							edit.MoveCursor(MetaTextSpan.PreviousTextElementIndex(text, edit.CursorPosition), shift);
						}
						e.Handled = true;
						break;
					case Keys.Right:
						if (ctrl)
						{
							edit.MoveCursor(GetNearestWordPosition(edit.Node, edit.CursorPosition, 1), shift);
						}
						else
						{
							var text = edit.Node.TextSource.SubString(0, edit.Node.TextSource.TextLength);
							edit.MoveCursor(MetaTextSpan.NextTextElementIndex(text, edit.CursorPosition), shift);
						}
						e.Handled = true;
						break;
					case Keys.Up:
						edit.MoveCursor(GetNearestCursorPosition(edit.Node, edit.CursorPosition, -1), shift);
						e.Handled = true;
						break;
					case Keys.Down:
						edit.MoveCursor(GetNearestCursorPosition(edit.Node, edit.CursorPosition, 1), shift);
						e.Handled = true;
						break;
					case Keys.Home:
						{
							int line = 0;
							// Ctrl+Home goes to position 0; Home alone goes to the start of the
							// cursor's line.
							if (!ctrl)
							{
								MetaTextLineNode node = CursorLine(edit.Node, edit.CursorPosition);
								line = node.TextSourceIndex;
							}
							edit.MoveCursor(line, shift);
							e.Handled = true;
						}
						break;
					case Keys.End:
						{
							int line;
							if (!ctrl)
							{
								MetaTextLineNode node = CursorLine(edit.Node, edit.CursorPosition);
								line = node.TextSourceIndex + node.GetTextLength();
							}
							else
							{
								line = edit.Node.TextSource.TextLength;
							}
							edit.MoveCursor(line, shift);
							e.Handled = true;
						}
						break;
					case Keys.Z:
						// note: Ctrl + alt + 'Z' combo is instead done in accelerator above
						if (ctrl && !polishAltGrCombo)
						{
							// CTRL + Z -> generate undefined result
							EndInput();
							// Leaving Handled false after ending input passes Ctrl+Z on to the
							// host undo, which acts on the whole document and not inside the live
							// edit.
							e.Handled = false;
						}
						break;
					case Keys.Y:
						if (ctrl)
						{
							// CTRL + Y -> generate undefined result
							EndInput();
							e.Handled = false;
						}
						break;
					default:
						// eat all other keys
						e.Handled = true;
						break;
				}
			}
			else
			{
				bool reevaluate = false;
				switch (e.KeyCode)
				{
					case Keys.Escape:
						// Escape in selection mode uses hit without a null check, so hit must
						// exist at that point.
						hit.ChangeSelectionLevel(-1);
						reevaluate = true;
						e.Handled = true;
						break;
					case Keys.Up:
					case Keys.Left:
						if (hit != null)
						{
							if (e.Shift)
							{
								if (hit.Navigate(Hit.NavigationDirection.Left))
								{
									reevaluate = true;
								}
							}
							else if (hit.Node != null)
							{
								// A plain arrow with a node selected leaves Handled false, so the
								// key can reach other handlers, such as the transform editor, for
								// example to move the block.
								break;
							}
						}
						e.Handled = true;
						break;
					case Keys.Down:
					case Keys.Right:
						if (hit != null)
						{
							if (e.Shift)
							{
								if (hit.Navigate(Hit.NavigationDirection.Right))
								{
									reevaluate = true;
								}
							}
							else if (hit.Node != null)
							{
								break;
							}
						}
						e.Handled = true;
						break;
					case Keys.Return:
						// this is app specific - slidetext wants a more generic key-down
						if (e.Shift)
						{
							if (hit != null)
							{
								if (hit.Navigate(Hit.NavigationDirection.Down))
								{
									reevaluate = true;
								}
							}

							e.Handled = true;
							// Only Shift+Enter is consumed; plain Enter is left to the host.
							break;
						}
						break;
					case Keys.Delete:
						// delete selected text
						MetaTextDirectEditor_DeleteSelection();
						e.Handled = true;
						break;
				}

				// reevaluate focus
				if (reevaluate)
				{
					// After the selection changes, the on-screen editors are rebuilt before focus
					// is resolved, since UpdateFocus looks for the Selected transform editor among
					// them.
					UpdateOnScreenEditors(true);
					UpdateFocus();

					Invalidate();
				}
			}
		}

		private void MetaTextDirectEditor_MouseDown(Node hit, MouseState ms)
		{
			if (ms.RightButton)
				return;

			if (edit != null)
			{
				// edit mode
				var pf = new PointF(ms.XFloat, ms.YFloat);
				var h = HittestInternal(pf);
				bool shift = (WidgetHost.ModifierKeys & Keys.Shift) != 0;

				if (h != null && h.Character != null)
				{
					// NearSide puts the cursor before the hit character; otherwise it goes after
					// it, TextLength chars on.
					int pos = h.NearSide ? 0 : h.Character.TextLength;

					// hit testing aims for a specific character, move cursor there
					edit.MoveCursor(((MetaTextSubNode)h.Character).TextSourceIndex + pos, shift);
				}
				else
				{
					int nearest = FindNearestCharacter(edit.Node, pf, out bool more);
					var character = edit.Node.GetCharacterNode(nearest);

					// With no character node at the nearest index, the offset stays 0.
					int pos = more || character == null ? 0 : character.TextLength;

					// try to find character attached the closest
					edit.MoveCursor(nearest + pos, shift);
				}
			}
			else
			{
				// see if the hit was the same as currently selected item - since selecting
				// the same item again would only confuse the widget mess in this case
				Hit h = HittestInternal(new PointF(ms.XFloat, ms.YFloat));
				// A press on a different node, or any press while nothing is selected, selects at
				// once. Pressing the selected node again waits for the click instead, and
				// selectedOnMouseDown makes the click after an early select skip reselection.
				bool diff = h != null && h.Node != null && this.hit.Node != null && this.hit.Node != h.Node;

				if (this.hit.Level == Hit.HitLevel.None || diff)
				{
					MetaTextDirectEditor_ClickEx(hit, ms);
					selectedOnMouseDown = true;
				}
			}
		}

		private void MetaTextDirectEditor_MouseUp()
		{
			selectedOnMouseDown = false;
		}

		/// <summary>
		/// TransformEditor_Clicked event handler.
		/// </summary>
		/// <param name="editor"> Editor.</param>
		/// <param name="ms"> MouseState.</param>
		private void TransformEditor_Clicked(TransformEditor editor, MouseState ms)
		{
			if (ms.RightButton)
			{
				WidgetHost.PopContextMenu(this, editor);

				return;
			}

			// Transform editor clicks come in its own coordinates and are converted to this
			// editor's space before the normal click logic runs with the "client" node.
			var p = editor.Convert(new PointF(ms.XFloat, ms.YFloat), (uint)CoordinateSpace.SimulCast, this);

			MetaTextDirectEditor_ClickEx(Skin.FindChildById("client"), new MouseState(p.X, p.Y, ms.LeftButton, ms.RightButton));
		}

		/// <summary>
		/// TransformEditor_DoubleClicked event handler.
		/// </summary>
		/// <param name="editor"> Editor.</param>
		/// <param name="ms"> MouseState.</param>
		private void TransformEditor_DoubleClicked(TransformEditor editor, MouseState ms)
		{
			var p = editor.Convert(new PointF(ms.XFloat, ms.YFloat), (uint)CoordinateSpace.SimulCast, this);

			MetaTextDirectEditor_DoubleClick(Skin.FindChildById("client"), new MouseState(p.X, p.Y, ms.LeftButton, ms.RightButton));
		}

		private void UpdateSubNodeMatrices()
		{
			List<MetaTextNode> nodes = AttachedNodes;
			if (nodes != null)
			{
				foreach (MetaTextNode child in nodes)
				{
					child.UpdateSubNodeMatrices();
				}
			}
		}

		/// <summary>
		/// UpdateTransformEditorMatrices.
		/// </summary>
		private void UpdateTransformEditorMatrices()
		{
			foreach (Editor editor in onScreenEditors)
			{
				if (editor is TransformEditor)
				{
					var text = editor as TransformEditor;

					var node = (IMetaTextNode)DataBinding.GetPropertyParent(text.ActiveDataContext, text.Binding);

					if (node != null)
					{
						// Transform editors get the parent matrix and path editors the node's
						// cooked matrix, so each works in the space that matches what it edits.
						text.ViewMatrix = node.ParentMatrix.Clone();
					}
				}
			}
		}

		/// <summary>
		/// UpdatePathEditorMatrices.
		/// </summary>
		private void UpdatePathEditorMatrices()
		{
			foreach (Editor editor in onScreenEditors)
			{
				if (editor is PathEditor)
				{
					var text = editor as PathEditor;

					var node = (MetaTextNode)DataBinding.GetPropertyParent(text.ActiveDataContext, text.Binding);

					if (node != null)
					{
						text.ViewMatrix = node.CookedMatrix.Clone();
					}
				}
			}
		}

		// Special hooks for the transform editors - need to update sub-nodes and simulcast matrices
		// even when the location change is only relevant to our editor ('this' jammed below...)

		/// <summary>
		/// TransformEditor_NodeChanged_BeforeUpdate event handler.
		/// </summary>
		/// <param name="editor"> Editor.</param>
		/// <param name="change"> ChangeDetails.</param>
		private void TransformEditor_NodeChanged_BeforeUpdate(Editor editor, Editor.ChangeDetails change)
		{
			// Runs before the change is applied so the sub-node and path editor matrices match the
			// new transform when the change is drawn.
			UpdateSubNodeMatrices();

			UpdatePathEditorMatrices();
		}

		/// <summary>
		/// TransformEditor_NodeChanged event handler.
		/// </summary>
		/// <param name="editor"> Editor.</param>
		/// <param name="change"> ChangeDetails.</param>
		private void TransformEditor_NodeChanged(Editor editor, Editor.ChangeDetails change)
		{
			NotifyChange(editor, change);
		}

		/// <summary>
		/// TransformEditor_Changed event handler.
		/// </summary>
		/// <param name="editor"> Editor.</param>
		/// <param name="change"> ChangeDetails.</param>
		private void TransformEditor_Changed(Editor editor, Editor.ChangeDetails change)
		{
			UpdateSubNodeMatrices();

			NotifyChange(editor, change);
		}

		/// <summary>
		/// Gets or sets ExternalCharacterInput.
		/// </summary>
		[Display("", 0)]
		public CharacterPalette.CharacterEntry ExternalCharacterInput
		{
			get => externalCharacterInput;
			set => externalCharacterInput = value;
		}

		/// <summary>
		/// FindCharacterPalette.
		/// </summary>
		/// <param name="node"> Node.</param>
		/// <param name="args"> Args.</param>
		/// <returns>True or false.</returns>
		private bool FindCharacterPalette(Node node, params object[] args)
		{
			if (node is CharacterPalette)
			{
				externalInput = (CharacterPalette)node;
				// Returning false ends the search at the first palette found; true keeps
				// searching.
				return false;
			}

			return true;
		}

		private void MetaTextDirectEditor_ClickEx(Node hit, MouseState ms)
		{
			if (edit != null)
			{
				// edit mode
				if (hit.Id == "editmode")
				{
					// leave edit mode when clicking on border
					EndInput();
				}
				else if (ms.RightButton)
				{
					WidgetHost.PopContextMenu(this, null);
				}
			}
			else
			{
				if (ms.LeftButton)
				{
					if (!selectedOnMouseDown)
					{
						bool shift = (WidgetHost.ModifierKeys & Keys.Shift) != 0;

						Hit h = HittestInternal(new PointF(ms.XFloat, ms.YFloat));

						if (this.hit.ResolveHit(h, shift))
						{
							UpdateOnScreenEditors(false);
							UpdateFocus();
							Invalidate();
						}
					}
				}
			}
		}

		/// <summary>
		/// Resolve which editor should be in focus.
		/// </summary>
		private void UpdateFocus()
		{
			foreach (Editor editor in onScreenEditors)
			{
				if (editor is TransformEditor)
				{
					TransformEditor te = editor as TransformEditor;
					if (te.Selected)
					{
						WidgetHost.Focus = te;
						break;
					}
				}
			}
		}

		private void ExternalInput(Editor editor, Editor.ChangeDetails change)
		{
			if (edit != null)
			{
				char target = ExternalCharacterInput.Character;

				// Non-spacing marks combine with the character before the cursor and are not
				// inserted as separate characters.
				if (char.GetUnicodeCategory(target) == UnicodeCategory.NonSpacingMark)
				{
					edit.Combine(target, true);
				}
				else
				{
					edit.Insert(target.ToString(), true, true);
				}
			}
		}

		private void ExternalInputClosed()
		{
			externalInput = null;
		}

		private void MetaTextDirectEditor_BeginDrag(Node hit)
		{
			if (edit == null)
			{
				if (hit.Id == "client")
				{
					dragItem = (CanvasNode)hit;
					// The view offset at drag start; each drag step adds the total delta to it,
					// and cancel restores it.
					dragAnchor = settings.Offset;
				}
			}
		}

		private void MetaTextDirectEditor_Drag(Point ptDelta, MouseState ms)
		{
			if (edit != null)
			{
				// edit mode
				var pf = new PointF(ms.XFloat, ms.YFloat);
				var h = HittestInternal(pf);
				int pos;

				if (h != null && h.Character != null)
				{
					pos = h.NearSide ? 0 : h.Character.TextLength;

					// hit testing aims for a specific character, move cursor there
					edit.MoveCursor(((MetaTextSubNode)h.Character).TextSourceIndex + pos, true);
				}
				else
				{
					int nearest = FindNearestCharacter(edit.Node, pf, out bool more);
					var character = edit.Node.GetCharacterNode(nearest);
					pos = more || character == null ? 0 : character.TextLength;

					// try to find character attached the closest
					edit.MoveCursor(nearest + pos, true);
				}
			}
			else
			{
				if (dragItem != null)
				{
					var id = dragItem.Id;

					if (id == "client")
					{
						var scaler = settings.UnitScaler;
						// The pixel delta is divided by UnitScaler to give view units; for
						// example, a 50-pixel drag with scaler 2 moves the offset by 25.
						var adjustdelta = PointD.FromXY((double)ptDelta.X / scaler, (double)ptDelta.Y / scaler);

						settings.Offset = dragAnchor + adjustdelta;

						ViewSettingsChanged(this);

						Update(false);

						NotifyChange(null, Editor.ChangeDetails.Undefined);
					}
				}
			}
		}

		private void MetaTextDirectEditor_EndDrag(bool cancel)
		{
			if (dragItem != null)
			{
				var id = dragItem.Id;

				if (id == "client")
				{
					if (cancel)
					{
						settings.Offset = dragAnchor;

						ViewSettingsChanged(this);
					}
				}

				// A change is announced at the end of every view drag, even a cancelled one, so
				// listeners catch the final or restored offset.
				NotifyChange(null, Editor.ChangeDetails.Undefined);

				dragItem = null;
			}
		}

		/// <summary>
		/// Handler for Dimension changed on Viewport.
		/// </summary>
		/// <param name="changedCanvas"> CanvasNode.</param>
		private void MetaTextDirectEditor_DimensionChanged(CanvasNode changedCanvas)
		{
			if (Dimensions.Width > 0)
			{
				if (Dimensions.Height > 0)
				{
					// Sizes within 0.01 count as equal, so rounding noise does not refresh the
					// view. A zero or negative size is ignored and the last valid settings are
					// kept.
					if (Macro.IsOutsideEpsilon(Dimensions.Width, settings.Width, 0.01) ||
						Macro.IsOutsideEpsilon(Dimensions.Height, settings.Height, 0.01))
					{
						settings.Width = Dimensions.Width;
						settings.Height = Dimensions.Height;

						ViewSettingsChanged(null);
					}
				}
			}
		}

		/// <summary>
		/// DrawFocus.
		/// </summary>
		/// <param name="gs">The object that controls the drawing surface.</param>
		protected override void DrawFocus(GraphicsState gs)
		{
		}
	}
}
