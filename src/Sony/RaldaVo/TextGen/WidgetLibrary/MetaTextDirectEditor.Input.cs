/*
 * Routes keyboard, IME, clipboard, mouse and character-palette input for an on-canvas text editor,
 * and keeps cursor, view and sub-editor state in step with it. While `edit` is set, input acts on
 * that text session: cursor moves, inserts, deletes and selections. While it is null, the same
 * events select and navigate nodes through `hit`, create text blocks or pan the view by drag.
 * Gaining focus adds a looping cursor-opacity row to the animation timeline that calls
 * CursorInvalidate, and losing focus removes it. Transform editor callbacks convert coordinates
 * into this widget's space and forward to the click handlers, refreshing node and path editor
 * matrices around change notifications.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System;
using System.Globalization;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Timeline;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using Sony.RaldaVo.TextGen.CoreGraphics.ParamLibrary;

namespace Sony.RaldaVo.TextGen.WidgetLibrary {
	public partial class MetaTextDirectEditor : Editor {
		/// <summary>
		/// Publishes the span properties at the cursor or selection as the node's
		/// ActiveSpanProperties. Nothing happens unless the span index and the node's index in the
		/// titler are both non-negative. Kerning is then taken from the character node at the
		/// cursor, if one exists. The binding path built from the node index is passed to `an` with
		/// true. The character palette, when open, gets the span's own Properties object rather
		/// than the clone.
		/// </summary>
		private void UpdateSpanProperties() {
			if (edit != null) {
				Titler titler = (Titler) base.AttachedProperty;
				if ((titler != null) && (an != null)) {
					int spanIndex = 0;
					int editSpanIndex = edit.Node.TextSource.GetEditSpanIndex(edit.CursorPosition, edit.Selection, out spanIndex);
					int index = titler.MetaTextNodes.IndexOf(edit.Node);
					if ((editSpanIndex >= 0) && (index >= 0)) {
						edit.Node.TextSource.ActiveSpanProperties = (edit.Node.TextSource.Spans[editSpanIndex].Properties.Clone() as MetaTextTextSpanProperties);
						MetaTextCharacterNode characterNode = edit.Node.GetCharacterNode(edit.CursorPosition);
						if (characterNode != null) {
							edit.Node.TextSource.ActiveSpanProperties.Kerning = characterNode.Kerning;
						}
						string str = "MetaTextNodes." + DataBinding.IndexPropertyString(typeof(MetaTextNode), index) + ".TextSource.ActiveSpanProperties";
						an(str, true);
						if (externalInput != null) {
							externalInput.SetSpanProperties(edit.Node.TextSource.Spans[editSpanIndex].Properties);
						}
					}
				}
			}
		}

		/// <summary>
		/// Invalidates the overlay around the cursor line's bounding box. The 0.01 added to each
		/// maximum keeps a vertical or horizontal cursor from giving a zero-size rectangle.
		/// Example: ends (10,20) and (10,40) give x 10, w 0.01, y 20, h 20.01, and after
		/// Inflate(6,6) give x 4, y 14, w 12.01, h 32.01.
		/// </summary>
		public void CursorInvalidate() {
			if (edit != null) {
				CanvasNode theNode = (CanvasNode) base.Skin.FindChildById("overlay");
				PointF[] cursorPosition = GetCursorPosition(edit.Node, edit.CursorPosition);
				float val = Math.Min(cursorPosition[0].X, cursorPosition[1].X);
				float num2 = Math.Max(cursorPosition[0].X, cursorPosition[1].X) + 0.01f;
				float num3 = Math.Min(cursorPosition[0].Y, cursorPosition[1].Y);
				float num4 = Math.Max(cursorPosition[0].Y, cursorPosition[1].Y) + 0.01f;
				RectangleF rect = new RectangleF(val, num3, num2 - val, num4 - num3);
				rect.Inflate(6f, 6f);
				theNode.Invalidate(rect);
			}
		}

		/// <summary>
		/// Moves the blink block's start to just before the current animation time, so the pulse
		/// runs again from its start value.
		/// </summary>
		private void ResetCursorBlinkPhase() {
			if ((edit != null) && (cursorBlink != null)) {
				Block child = cursorBlink.BlockContainer.Children[0];
				child.Start = base.WidgetHost.AnimationTime - 0.001;
			}
		}

		/// <summary>
		/// On gain, the opacity pulse goes from 1 to 0 and starts 0.5 after now. It runs for 240
		/// with Loops 240/1.0 + 0.1 = 240.1, and CursorInvalidate is its invalidate callback. On
		/// loss, the row is removed and a Strength change is raised while the node's
		/// CascadingRenderStrength is 1.0, and the previous strength is put back afterwards.
		/// </summary>
		private void MetaTextDirectEditor_FocusChanged(Node node, bool gained) {
			string str = "CursorOpacity";
			WidgetHost widgetHost = base.WidgetHost;
			if (gained) {
				if (edit != null) {
					double start = widgetHost.AnimationTime + 0.5;
					double num2 = 240.0;
					ValueRow row = (ValueRow) widgetHost.AnimationTimeline.AddRow(this, str, true, false);
					PulseEvaluator evaluator = new PulseEvaluator();
					evaluator.StartValue = 1.0;
					evaluator.EndValue = 0.0;
					evaluator.Loops = (num2 / 1.0) + 0.1;
					row.Initialize("fade", null, new Block(start, num2, 1.0, evaluator, Block.CombineMode.Overlay), true, true, new _invalidate(this.CursorInvalidate), new object[0]);
					cursorBlink = row;
				}
			} else if (edit != null) {
				MetaTextNode node3 = edit.Node;
				widgetHost.AnimationTimeline.RemoveRow(this, str, false, true);
				double cascadingRenderStrength = node3.CascadingRenderStrength;
				node3.CascadingRenderStrength = 1.0;
				NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Strength));
				node3.CascadingRenderStrength = cascadingRenderStrength;
				cursorBlink = null;
			}
		}

		private void MetaTextDirectEditor_ImeCompositionStart() {
			if (edit != null) {
				edit.SetImeText(string.Empty, null, true, true, 0);
			}
		}

		/// <summary>
		/// With an edit, the candidate window goes at the left-most X and lower Y of the cursor at
		/// the IME start position. Without one, it goes a third of the way across the widget, at
		/// its bottom edge.
		/// </summary>
		private void MetaTextDirectEditor_ImeGetCandidateWindowPosition(out PointF ptf) {
			if (edit != null) {
				PointF[] cursorPosition = GetCursorPosition(edit.Node, edit.ImeStartPosition);
				ptf = new PointF(Math.Min(cursorPosition[0].X, cursorPosition[1].X), Math.Max(cursorPosition[0].Y, cursorPosition[1].Y));
			} else {
				ptf = new PointF((float) (base.Dimensions.Width / 3.0), (float) base.Dimensions.Height);
			}
		}

		private void MetaTextDirectEditor_ImeCompositionChange(string composition, byte[] attribs, int cursor) {
			if (edit != null) {
				edit.SetImeText(composition, attribs, true, false, cursor);
			}
		}

		/// <summary>
		/// Clears the composition display before inserting the committed result, so the preview
		/// text is not left beside the inserted text.
		/// </summary>
		private void MetaTextDirectEditor_ImeCompositionEnd(string result) {
			if (edit != null) {
				edit.SetImeText(string.Empty, null, false, false, 0);
				edit.Insert(result, true, true);
			}
		}

		private void MetaTextDirectEditor_KeyPress(KeyPressEventArgs e) {
			if (edit != null) {
				// Backspace is marked handled with nothing inserted, because KeyDown already
				// deletes on Keys.Back.
				if (e.KeyChar == '\x0008') {
					e.Handled = true;
				} else if ((!char.IsControl(e.KeyChar) || (e.KeyChar == '\r')) || (e.KeyChar == '\t')) {
					// Tab becomes five spaces and Enter is inserted as '\r'. Any other control
					// character falls through unhandled.
					string str = (e.KeyChar != '\t') ? e.KeyChar.ToString() : "     ";
					edit.Insert(str, true, true);
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// Only acts when no edit is active. A hit on a character starts input at that character's
		/// index. A hit on a text block away from any character uses the nearest character, plus
		/// one when the point is not on its near side. wordPosition stays 0 here.
		/// </summary>
		private void MetaTextDirectEditor_DoubleClick(Node hit, Widget.MouseState ms) {
			if (edit == null) {
				PointF p = new PointF((float) ms.XFloat, (float) ms.YFloat);
				Hit hit4 = HittestInternal(p);
				if (hit4 != null) {
					bool flag3;
					MetaTextNode node = null;
					int characterPosition = 0;
					int wordPosition = 0;
					node = hit4.Node;
					if (hit4.Character != null) {
						characterPosition = ((MetaTextSubNode) hit4.Character).TextSourceIndex;
					} else {
						characterPosition = FindNearestCharacter(node, p, out flag3);
						if (!flag3) {
							characterPosition++;
						}
					}
					BeginInput(node, characterPosition, wordPosition);
				} else {
					// A miss maps the point into viewport space, applies the inverted rendering
					// matrix and negates Y before creating a new text block there.
					Matrix2D mdd = this.settings.CreateRenderingMatrix(true);
					mdd.Invert();
					CanvasNode vPort = (CanvasNode) base.Skin.FindChildById("viewport");
					PointF tf = vPort.Convert(p, 27u, this);
					tf = mdd.TransformPoint(tf);
					tf.Y = -tf.Y;
					AddNewTextBlock(tf);
				}
			}
		}

		/// <summary>
		/// Needs an active edit. Newlines become CRLF for the clipboard. An empty selection returns
		/// false, so Ctrl+C and Ctrl+X leave the key unhandled.
		/// </summary>
		private bool MetaTextDirectEditor_Copy() {
			string str = edit.SelectedText;
			if (str != string.Empty) {
				str = str.Replace("\n", "\r\n");
				Clipboard.SetDataObject(str, true);
				return true;
			}
			return false;
		}

		private bool MetaTextDirectEditor_CanPaste() {
			IDataObject dataObject = Clipboard.GetDataObject();
			return (dataObject.GetDataPresent(DataFormats.UnicodeText) || dataObject.GetDataPresent(DataFormats.Text));
		}

		private bool MetaTextDirectEditor_Paste() {
			IDataObject dataObject = Clipboard.GetDataObject();
			string str = string.Empty;
			// UnicodeText is preferred, and plain Text is used only when no Unicode form is
			// present.
			if (dataObject.GetDataPresent(DataFormats.UnicodeText)) {
				str = dataObject.GetData(DataFormats.UnicodeText).ToString();
			} else if (dataObject.GetDataPresent(DataFormats.Text)) {
				str = dataObject.GetData(DataFormats.Text).ToString();
			}
			if (str != string.Empty) {
				edit.Insert(str, true, true);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only deletes when a whole node is selected (HitLevel.Node); deeper selection levels
		/// return early. The change is announced before the node leaves AttachedNodes. `ap` then
		/// receives the node and the index it had.
		/// </summary>
		private void MetaTextDirectEditor_DeleteSelection() {
			if ((hit != null) && (hit.Node != null)) {
				if (hit.Level != Hit.HitLevel.Node) {
					return;
				}
				NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Appearance));
				List<MetaTextNode> attachedNodes = AttachedNodes;
				int item = attachedNodes.IndexOf(hit.Node);
				if (item >= 0) {
					attachedNodes.RemoveAt(item);
					UpdateOnScreenEditors(false);
					base.Invalidate();
					if (ap != null) {
						ap(hit.Node, item);
					}
					hit.Invalidate(true);
				}
			}
		}

		private void MetaTextDirectEditor_KeyDown(KeyEventArgs e) {
			bool flag = (base.WidgetHost.ModifierKeys & Keys.Shift) != Keys.None;
			bool flag2 = (base.WidgetHost.ModifierKeys & Keys.Control) != Keys.None;
			if (edit != null) {
				bool flag4 = false;
				// Ctrl+Alt with A or Z under keyboard layout 0x415 sets flag4, which keeps the
				// select-all and Z branches below from acting.
				if (((e.Control && e.Alt) && ((e.KeyCode == Keys.A) || (e.KeyCode == Keys.Z))) && (System.Windows.Forms.InputLanguage.CurrentInputLanguage.Culture.KeyboardLayoutId == 0x415)) {
					flag4 = true;
				}
				switch (e.KeyCode) {
					case Keys.Back:
						edit.Delete(true);
						e.Handled = true;
						break;

					case Keys.Escape:
						EndInput();
						e.Handled = true;
						break;

					// Unlike Back, Delete leaves Handled unchanged.
					case Keys.Delete:
						edit.Delete(false);
						break;

					case Keys.Left:
						if (!flag2) {
							edit.MoveCursor(edit.CursorPosition - 1, flag);
						} else {
							edit.MoveCursor(GetNearestWordPosition(edit.Node, edit.CursorPosition, -1), flag);
						}
						e.Handled = true;
						break;

					// Up and Down ask GetNearestCursorPosition for the position one line away,
					// direction -1 or +1. Shift (flag) extends the selection.
					case Keys.Up:
						edit.MoveCursor(GetNearestCursorPosition(edit.Node, edit.CursorPosition, -1), flag);
						e.Handled = true;
						break;

					case Keys.Right:
						if (!flag2) {
							edit.MoveCursor(edit.CursorPosition + 1, flag);
						} else {
							edit.MoveCursor(GetNearestWordPosition(edit.Node, edit.CursorPosition, 1), flag);
						}
						e.Handled = true;
						break;

					case Keys.Down:
						edit.MoveCursor(GetNearestCursorPosition(edit.Node, edit.CursorPosition, 1), flag);
						e.Handled = true;
						break;

					// Home goes to the start index of the cursor's line, or to 0 with Ctrl.
					case Keys.Home: {
						int num;
						if (!flag2) {
							MetaTextLineNode node = CursorLine(edit.Node, edit.CursorPosition);
							num = node.TextSourceIndex;
						} else {
							num = 0;
						}
						edit.MoveCursor(num, flag);
						e.Handled = true;
						break;
					}
					// End goes to line start plus line length, for example a line at index 12 with
					// 5 characters gives 17. With Ctrl it goes to the text length.
					case Keys.End: {
						int num2;
						if (!flag2) {
							MetaTextLineNode node2 = CursorLine(edit.Node, edit.CursorPosition);
							num2 = node2.TextSourceIndex + node2.GetTextLength();
						} else {
							num2 = edit.Node.TextSource.TextLength;
						}
						edit.MoveCursor(num2, flag);
						e.Handled = true;
						break;
					}
					// Select-all collapses the cursor to 0, then extends the selection to the end
					// of the text.
					case Keys.A:
						if (flag2 && !flag4) {
							edit.MoveCursor(0, false);
							edit.MoveCursor(edit.Node.TextSource.TextLength, true);
							e.Handled = true;
						}
						break;

					case Keys.C:
						if (flag2 && MetaTextDirectEditor_Copy()) {
							e.Handled = true;
						}
						break;

					case Keys.X:
						if (flag2 && MetaTextDirectEditor_Copy()) {
							edit.Delete(true);
							e.Handled = true;
						}
						break;

					case Keys.V:
						if (flag2 && MetaTextDirectEditor_Paste()) {
							e.Handled = true;
						}
						break;

					// Ctrl+Z and Ctrl+Y end the text session and leave Handled false, so the key
					// stays available to other handlers.
					case Keys.Z:
						if (flag2 && !flag4) {
							EndInput();
							e.Handled = false;
						}
						break;

					case Keys.Y:
						if (flag2) {
							EndInput();
							e.Handled = false;
						}
						break;

					// Every other key is swallowed while editing, so it doesn't reach node-level
					// shortcuts.
					default:
						e.Handled = true;
						break;
				}
			} else {
				bool flag8 = false;
				// Without an edit, Shift+arrows navigate the selection. A plain arrow with a node
				// selected breaks out unhandled. A successful navigation sets flag8, which
				// refreshes on-screen editors, focus and drawing below.
				switch (e.KeyCode) {
					case Keys.Left:
					case Keys.Up:
						if (hit != null) {
							if (e.Shift) {
								if (hit.Navigate(Hit.NavigationDirection.Left)) {
									flag8 = true;
								}
							} else if (hit.Node != null) {
								break;
							}
						}
						e.Handled = true;
						break;

					case Keys.Escape:
						hit.ChangeSelectionLevel(-1);
						flag8 = true;
						e.Handled = true;
						break;

					case Keys.Return:
						if (e.Shift) {
							if ((hit != null) && hit.Navigate(Hit.NavigationDirection.Down)) {
								flag8 = true;
							}
							e.Handled = true;
						}
						break;

					case Keys.Right:
					case Keys.Down:
						if (hit != null) {
							if (e.Shift) {
								if (hit.Navigate(Hit.NavigationDirection.Right)) {
									flag8 = true;
								}
							} else if (hit.Node != null) {
								break;
							}
						}
						e.Handled = true;
						break;

					case Keys.Delete:
						MetaTextDirectEditor_DeleteSelection();
						e.Handled = true;
						break;
				}
				if (flag8) {
					UpdateOnScreenEditors(true);
					UpdateFocus();
					base.Invalidate();
				}
			}
		}

		/// <summary>
		/// Right-button presses are ignored. While editing, the press places the cursor on the hit
		/// character's near or far side, or at the nearest character, and Shift extends the
		/// selection.
		/// </summary>
		private void MetaTextDirectEditor_MouseDown(Node hit, Widget.MouseState ms) {
			if (!ms.RightButton) {
				if (edit != null) {
					PointF tf = new PointF((float) ms.XFloat, (float) ms.YFloat);
					Hit hit2 = HittestInternal(tf);
					bool flag = (base.WidgetHost.ModifierKeys & Keys.Shift) != Keys.None;
					if ((hit2 != null) && (hit2.Character != null)) {
						int num = hit2.NearSide ? 0 : 1;
						edit.MoveCursor(((MetaTextSubNode) hit2.Character).TextSourceIndex + num, flag);
					} else {
						bool flag3;
						int num2 = FindNearestCharacter(edit.Node, tf, out flag3);
						int num3 = flag3 ? 0 : 1;
						edit.MoveCursor(num2 + num3, flag);
					}
				} else {
					// When nothing is selected, or the press lands on a node other than the
					// selected one, selection happens on mouse-down. selectedOnMouseDown then
					// makes ClickEx skip its left-click reselection until MouseUp clears the flag.
					Hit hit3 = HittestInternal(new PointF((float) ms.XFloat, (float) ms.YFloat));
					bool flag4 = ((((hit3 != null) && (hit3.Node != null)) && (this.hit.Node != null)) && (this.hit.Node != hit3.Node));
					if ((this.hit.Level == Hit.HitLevel.None) || flag4) {
						MetaTextDirectEditor_ClickEx(hit, ms);
						selectedOnMouseDown = true;
					}
				}
			}
		}

		private void MetaTextDirectEditor_MouseUp() {
			selectedOnMouseDown = false;
		}

		/// <summary>
		/// A right click opens the context menu for that transform editor. A left click is
		/// converted from the editor's coordinates into this widget's and forwarded as a click on
		/// the "client" node.
		/// </summary>
		private void TransformEditor_Clicked(TransformEditor editor, Widget.MouseState ms) {
			if (ms.RightButton) {
				base.WidgetHost.PopContextMenu(this, editor);
			} else {
				PointF tf = editor.Convert(new PointF((float) ms.XFloat, (float) ms.YFloat), 11u, this);
				MetaTextDirectEditor_ClickEx(base.Skin.FindChildById("client"), new Widget.MouseState((double) tf.X, (double) tf.Y, ms.LeftButton, ms.RightButton));
			}
		}

		private void TransformEditor_DoubleClicked(TransformEditor editor, Widget.MouseState ms) {
			PointF tf = editor.Convert(new PointF((float) ms.XFloat, (float) ms.YFloat), 11u, this);
			MetaTextDirectEditor_DoubleClick(base.Skin.FindChildById("client"), new Widget.MouseState((double) tf.X, (double) tf.Y, ms.LeftButton, ms.RightButton));
		}

		/// <summary>
		/// Rebuilds the rendering matrix, then has each attached node recompute its sub-node
		/// matrices.
		/// </summary>
		private void UpdateSubNodeMatrices() {
			List<MetaTextNode> attachedNodes = AttachedNodes;
			if (attachedNodes != null) {
				settings.CreateRenderingMatrix(true);
				foreach (MetaTextNode node in attachedNodes) {
					node.UpdateSubNodeMatrices();
				}
			}
		}

		/// <summary>
		/// Transform editors get a clone of their node's ParentMatrix. Path editors, below, get the
		/// CookedMatrix clone.
		/// </summary>
		private void UpdateTransformEditorMatrices() {
			foreach (Editor editor in onScreenEditors) {
				if (editor is TransformEditor) {
					TransformEditor editor2 = (TransformEditor) editor;
					IMetaTextNode node = (IMetaTextNode) DataBinding.GetPropertyParent(editor2.ActiveDataContext, editor2.Binding);
					if (node != null) {
						editor2.ViewMatrix = node.ParentMatrix.Clone();
					}
				}
			}
		}

		private void UpdatePathEditorMatrices() {
			foreach (Editor editor in onScreenEditors) {
				if (editor is PathEditor) {
					PathEditor editor2 = (PathEditor) editor;
					MetaTextNode node = (MetaTextNode) DataBinding.GetPropertyParent(editor2.ActiveDataContext, editor2.Binding);
					if (node != null) {
						editor2.ViewMatrix = node.CookedMatrix.Clone();
					}
				}
			}
		}

		/// <summary>
		/// Matrices are refreshed before the update, so path editors draw against the node's new
		/// transform.
		/// </summary>
		private void TransformEditor_NodeChanged_BeforeUpdate(Editor editor, ChangeDetails change) {
			UpdateSubNodeMatrices();
			UpdatePathEditorMatrices();
		}

		private void TransformEditor_NodeChanged(Editor editor, ChangeDetails change) {
			base.NotifyChange(editor, change);
		}

		private void TransformEditor_Changed(Editor editor, ChangeDetails change) {
			UpdateSubNodeMatrices();
			base.NotifyChange(editor, change);
		}

		[Display("", 0)]
		public CharacterPalette.CharacterEntry ExternalCharacterInput {
			get {
				return externalCharacterInput;
			}
			set {
				externalCharacterInput = value;
			}
		}

		/// <summary>
		/// Callback for a node search. It records the first CharacterPalette seen and returns false
		/// for it, and returns true for every other node.
		/// </summary>
		private bool FindCharacterPalette(Node node, params object[] args) {
			if (node is CharacterPalette) {
				externalInput = (CharacterPalette) node;
				return false;
			} else {
				return true;
			}
		}

		/// <summary>
		/// While editing, clicking the "editmode" node ends input and a right click opens the
		/// context menu. Otherwise a left click resolves the selection, with Shift passed as the
		/// extend flag, and refreshes the widget when the selection changed.
		/// </summary>
		private void MetaTextDirectEditor_ClickEx(Node hit, Widget.MouseState ms) {
			if (edit != null) {
				if (hit.Id == "editmode") {
					EndInput();
				} else if (ms.RightButton) {
					base.WidgetHost.PopContextMenu(this, null);
				}
			} else if ((ms.LeftButton && (!selectedOnMouseDown)) && this.hit.ResolveHit(HittestInternal(new PointF((float) ms.XFloat, (float) ms.YFloat)), (base.WidgetHost.ModifierKeys & Keys.Shift) != Keys.None)) {
				UpdateOnScreenEditors(false);
				UpdateFocus();
				base.Invalidate();
			}
		}

		/// <summary>
		/// Gives host focus to the first selected transform editor, if there is one.
		/// </summary>
		private void UpdateFocus() {
			foreach (Editor editor in onScreenEditors) {
				if (editor is TransformEditor) {
					TransformEditor editor2 = (TransformEditor) editor;
					if (editor2.Selected) {
						base.WidgetHost.Focus = editor2;
						return;
					}
				}
			}
		}

		/// <summary>
		/// Non-spacing marks are combined onto the text at the cursor through Combine. Every other
		/// character is inserted as text.
		/// </summary>
		private void ExternalInput(Editor editor, ChangeDetails change) {
			if (edit != null) {
				char character = ExternalCharacterInput.Character;
				if (char.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) {
					edit.Combine(character, true);
				} else {
					edit.Insert(character.ToString(), true, true);
				}
			}
		}

		private void ExternalInputClosed() {
			externalInput = null;
		}

		/// <summary>
		/// A drag on "client" with no edit active starts a pan, and the current view offset is
		/// saved as the anchor.
		/// </summary>
		private void MetaTextDirectEditor_BeginDrag(Node hit) {
			if (edit == null) {
				if (hit.Id == "client") {
					dragItem = (CanvasNode) hit;
					dragAnchor = settings.Offset;
				}
			}
		}

		/// <summary>
		/// While editing, dragging extends the selection to the character under the pointer.
		/// </summary>
		private void MetaTextDirectEditor_Drag(Point ptDelta, Widget.MouseState ms) {
			if (edit != null) {
				PointF tf = new PointF((float) ms.XFloat, (float) ms.YFloat);
				Hit hit = HittestInternal(tf);
				if ((hit != null) && (hit.Character != null)) {
					int num = hit.NearSide ? 0 : 1;
					edit.MoveCursor(((MetaTextSubNode) hit.Character).TextSourceIndex + num, true);
				} else {
					bool flag;
					int num2 = FindNearestCharacter(edit.Node, tf, out flag);
					int num3 = flag ? 0 : 1;
					edit.MoveCursor(num2 + num3, true);
				}
			} else if (dragItem != null) {
				string id;
				if (((id = dragItem.Id) != null) && (id == "client")) {
					// The pixel delta is divided by UnitScaler and added to the anchor. Example:
					// delta (50,-20) with UnitScaler 2 sets Offset to anchor + (25,-10).
					double unitScaler = settings.UnitScaler;
					PointD vd2 = PointD.FromXY((double) (ptDelta.X / unitScaler), (double) (ptDelta.Y / unitScaler));
					settings.Offset = dragAnchor + vd2;
					ViewSettingsChanged(this);
					Update(false);
					NotifyChange(null, ChangeDetails.Undefined);
				}
			}
		}

		/// <summary>
		/// A cancelled pan puts the offset back to the anchor. The drag item is cleared either way.
		/// </summary>
		private void MetaTextDirectEditor_EndDrag(bool cancel) {
			if (dragItem != null) {
				string id = dragItem.Id;
				string str2 = id;
				if ((id != null) && (str2 == "client")) {
					if (cancel) {
						settings.Offset = dragAnchor;
						ViewSettingsChanged(this);
					}
				}
				NotifyChange(null, ChangeDetails.Undefined);
				dragItem = null;
			}
		}

		private void MetaTextDirectEditor_DimensionChanged(CanvasNode changedCanvas) {
			// Copies the widget size into settings only when both sides are positive and one of
			// them differs by more than 0.01. Example: width 800 against 800.005 causes no update.
			if (((base.Dimensions.Width > 0.0) && (base.Dimensions.Height > 0.0)) && (Macro.IsOutsideEpsilon((double) base.Dimensions.Width, this.settings.Width, 0.01) || Macro.IsOutsideEpsilon((double) base.Dimensions.Height, this.settings.Height, 0.01))) {
				settings.Width = base.Dimensions.Width;
				settings.Height = base.Dimensions.Height;
				ViewSettingsChanged(null);
			}
		}

		/// <summary>
		/// The empty override draws no focus indicator for this widget.
		/// </summary>
		protected override void DrawFocus(GraphicsState gs) {
		}
	}
}
