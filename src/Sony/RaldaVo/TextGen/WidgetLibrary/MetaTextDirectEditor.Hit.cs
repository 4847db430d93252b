/*
 * Tracks a meta-text selection as a four-level hierarchy (node, line, word, character) and moves
 * it in response to clicks and arrow-style navigation, next to two small helper types and a drag
 * editor for Bézier points. A Hit holds one reference per level plus the active Level. ResolveHit
 * takes the hit produced by a click and goes one level deeper for each repeated click on the same
 * element. Navigate first checks CanNavigate, then either changes level with ChangeSelectionLevel
 * or steps among siblings, wrapping around, with NavigatePeers. BezierPointEditor snapshots the
 * point in BeginDrag, rebuilds the dragged control from that snapshot on each Drag, and drops the
 * snapshot in EndDrag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Sony.RaldaVo.TextGen.CoreGraphics;
using CoreUI = Sony.RaldaVo.TextGen.CoreUI;
using CorePrimitives = Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using Sony.RaldaVo.TextGen.CoreUI;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
	public partial class MetaTextDirectEditor : Editor
	{
		private partial class Hit
		{
			/// <summary>
			/// Values run from coarse to fine and are used as numbers: Level + 1, 1 - (int)Level
			/// and the None..Character limits in ChangeSelectionLevel all depend on this order.
			/// </summary>
			public enum HitLevel
			{
				None,
				Node,
				Line,
				Word,
				Character
			};

			public enum NavigationDirection
			{
				Up,
				Down,
				Left,
				Right
			};

			public bool NearSide = true;

			/// <summary>
			/// Only the character decides Word and Line, through its Parent chain, so a null
			/// character leaves both null whatever the level.
			/// </summary>
			private void Init(List<MetaTextNode> nodes, MetaTextNode node, MetaTextCharacterNode charNode, HitLevel level)
			{
				Character = charNode;
				Word = (Character == null) ? null : Character.Parent;
				Line = (Word == null) ? null : Word.Parent;
				Node = node;
				Level = level;
				Nodes = nodes;
			}

			public Hit()
			{ }

			public Hit(List<MetaTextNode> nodes, MetaTextNode node, MetaTextCharacterNode charNode, HitLevel level)
			{
				Init(nodes, node, charNode, level);
			}

			/// <summary>
			/// Gives the start or end offset of the active element in the text source. Example: a
			/// word "cat " at index 10 gives 10 for the start and 10 + 3 = 13 for the end, because
			/// the trimmed length leaves trailing whitespace out. Character ends one past its
			/// index, Line adds its character count, Node spans 0 to TextLength, and None gives 0.
			/// </summary>
			public int TextPositionFromSelectedItem(bool start)
			{
				switch (Level)
				{
					case HitLevel.Character:
						return Character.TextSourceIndex + (start ? 0 : 1);
					case HitLevel.Word:
						return Word.TextSourceIndex + (start ? 0 : Word.ToString().Trim().Length);
					case HitLevel.Line:
						return Line.TextSourceIndex + (start ? 0 : Line.Characters.Count);
					case HitLevel.Node:
						return start ? 0 : Node.TextSource.TextLength;
					default: return 0;
				}
			}

			/// <summary>
			/// Line and Word are not copied: Init derives them again from the other hit's
			/// character.
			/// </summary>
			public void Copy(Hit hit)
			{
				Init(hit.Nodes, hit.Node, hit.Character, hit.Level);
			}

			/// <summary>
			/// Each case falls through with goto, so the given level and every coarser ancestor get
			/// Selected; None selects nothing.
			/// </summary>
			public void SelectAtLevel(HitLevel level)
			{
				switch (level)
				{
					case HitLevel.Character:
						if (Character != null)
							Character.Selected = true;
						goto case HitLevel.Word;
					case HitLevel.Word:
						if (Word != null)
							Word.Selected = true;
						goto case HitLevel.Line;
					case HitLevel.Line:
						if (Line != null)
							Line.Selected = true;
						goto case HitLevel.Node;
					case HitLevel.Node:
						if (Node != null)
							Node.Selected = true;
						break;
				}
			}

			public void DeselectAll()
			{
				if (Character != null)
					Character.Selected = false;
				if (Word != null)
					Word.Selected = false;
				if (Line != null)
					Line.Selected = false;
				if (Node != null)
					Node.Selected = false;
			}

			/// <summary>
			/// With deselect false the references are dropped while the elements keep their
			/// Selected flags.
			/// </summary>
			public void Invalidate(bool deselect)
			{
				if (deselect)
					DeselectAll();
				Level = HitLevel.None;
				Node = null;
				Line = null;
				Word = null;
				Character = null;
			}

			/// <summary>
			/// Lines and words count as non-empty through IsEmpty, and characters only when they
			/// are not whitespace. Node and None always give false.
			/// </summary>
			private bool HasNonEmptyElements(MetaTextNode node, HitLevel level)
			{
				bool foundNonEmpty = false;
				switch (level)
				{
					case HitLevel.Line:
						foreach (MetaTextLineNode line in node.Lines)
						{
							if (!line.IsEmpty)
							{
								foundNonEmpty = true;
								break;
							}
						}
						break;
					case HitLevel.Word:
						for (int i = 0; i < node.Words.Count; i++)
						{
							if (!node.Words[i].IsEmpty)
							{
								foundNonEmpty = true;
								break;
							}
						}
						break;
					case HitLevel.Character:
						for (int i = 0; i < node.Characters.Count; i++)
						{
							if(!node.Characters[i].IsWhiteSpace)
							{
								foundNonEmpty = true;
								break;
							}
						}
						break;
				}
				return foundNonEmpty;
			}

			/// <summary>
			/// Up is allowed from every level below Node. Down needs a non-empty element one level
			/// finer. Left and Right need more than one sibling at the current level and, below
			/// Node, at least one non-empty one, so that NavigatePeers has somewhere to land.
			/// </summary>
			public bool CanNavigate(NavigationDirection direction)
			{
				if (Level == HitLevel.None)
					return false;
				bool canNav = false;
				switch (direction)
				{
					case NavigationDirection.Up:
						canNav = Level != HitLevel.Node;
						break;
					case NavigationDirection.Down:
						canNav = Level != HitLevel.Character;
						// Level + 1 is the next finer level because of the enum order; Character
						// is excluded above, so this never goes past the last value.
						if(canNav && !HasNonEmptyElements(Node, Level + 1))
							canNav = false;
						break;
					case NavigationDirection.Left:
					case NavigationDirection.Right:
						switch(Level)
						{
							case HitLevel.Node:
								canNav = Nodes != null && Nodes.Count > 1;
								break;
							case HitLevel.Line:
								canNav = Node != null && Node.Lines.Count > 1;
								if (canNav && !HasNonEmptyElements(Node, Level))
									canNav = false;
								break;
							case HitLevel.Word:
								canNav = Node != null && Node.Words.Count > 1;
								if (canNav && !HasNonEmptyElements(Node, Level))
									canNav = false;
								break;
							case HitLevel.Character:
								canNav = Node != null && Node.Characters.Count > 1;
								if (canNav && !HasNonEmptyElements(Node, Level))
									canNav = false;
								break;
						}
						break;
				}
				return canNav;
			}

			/// <summary>
			/// Returns false and changes nothing when CanNavigate refuses; Up and Down move by one
			/// level, Left and Right by one sibling.
			/// </summary>
			public bool Navigate(NavigationDirection direction)
			{
				if(CanNavigate(direction))
				{
					switch(direction)
					{
						case NavigationDirection.Up:
							ChangeSelectionLevel(-1);
							break;
						case NavigationDirection.Down:
							ChangeSelectionLevel(1);
							break;
						case NavigationDirection.Left:
							NavigatePeers(-1);
							break;
						case NavigationDirection.Right:
							NavigatePeers(1);
							break;
					}
					return true;
				}
				return false;
			}

			/// <summary>
			/// Wraps the index both ways, since C# % keeps the sign of the dividend. Example: count
			/// 5, index 0, dir -1 gives -1 % 5 = -1, then 4. An index of -1 (item not found) gives
			/// 0 when moving right.
			/// </summary>
			private int ListMod(int count, int index, int dir)
			{
				index = (index + dir) % count;
				if (index < 0)
					index += count;
				return index;
			}

			/// <summary>
			/// Clears the old selection, moves to the neighbouring sibling within the current node
			/// (or within Nodes at Node level), then selects it with its ancestors. The recursion
			/// that skips empty siblings ends only because CanNavigate has made sure a non-empty
			/// one exists.
			/// </summary>
			private void NavigatePeers(int dir)
			{
				if (dir == 0)
					return;
				DeselectAll();
				switch (Level)
				{
					case HitLevel.Node:
						int indexInNodes = ListMod(Nodes.Count, Nodes.IndexOf(Node), dir);
						Node = Nodes[indexInNodes];
						Node.Selected = true;
						break;
					case HitLevel.Line:
						int lineIndexInNode = ListMod(Node.Lines.Count, Node.Lines.IndexOf(Line), dir);
						Line = Node.Lines[lineIndexInNode];
						if (Line.IsEmpty)
						{
							// The step is reduced to 1 or -1, so empty lines are skipped one at a
							// time in the same direction.
							NavigatePeers((dir > 0) ? 1 : -1);
							break;
						}
						// A line move also resets the word and character to the line's start, so a
						// later Down or Right begins there.
						Word = Line.Words[0];
						Character = Word.Characters[0];
						Line.Selected = true;
						Node.Selected = true;
						break;
					case HitLevel.Word:
						int wordIndexInNode = ListMod(Node.Words.Count, Node.Words.IndexOf(Word), dir);
						Word = Node.Words[wordIndexInNode];
						if (Word.IsEmpty)
						{
							NavigatePeers((dir > 0) ? 1 : -1);
							break;
						}
						Line = Word.Parent;
						Character = Word.Characters[0];
						Word.Selected = true;
						Line.Selected = true;
						Node.Selected = true;
						break;
					case HitLevel.Character:
						int charIndexInNode = ListMod(Node.Characters.Count, Node.Characters.IndexOf(Character), dir);
						Character = Node.Characters[charIndexInNode];
						if (Character.IsWhiteSpace)
						{
							NavigatePeers((dir > 0) ? 1 : -1);
							break;
						}
						Word = Character.Parent;
						Line = Word.Parent;
						Character.Selected = true;
						Word.Selected = true;
						Line.Selected = true;
						Node.Selected = true;
						break;
				}
			}

			public void ChangeSelectionLevel(int levelDirection)
			{
				// The target level is Level plus the step, passed through Macro.bound with None
				// and Character as the limits.
				HitLevel newLevel = (HitLevel)CorePrimitives.Macro.bound((int)Level + levelDirection, (int)HitLevel.None, (int)HitLevel.Character);
				if(levelDirection < 0)
				{
					// Going up skips levels that add nothing: a word alone on its line lifts to
					// Line, and a line alone in its node lifts to Node. Example: from Character,
					// with one word on the line and one line in the node, the result is Node.
					switch(newLevel)
					{
						case HitLevel.Word:
							if (Line.Words.Count != 1)
								break;
							newLevel = HitLevel.Line;
							goto case HitLevel.Line;
						case HitLevel.Line:
							if (Node.Lines.Count != 1)
								break;
							newLevel = HitLevel.Node;
							break;
					}
					DeselectAll();
					Level = newLevel;
					SelectAtLevel(newLevel);
				}
				else if(levelDirection > 0)
				{
					// The down branch can only step one level, using goto to skip single-child
					// levels, so a larger step is refused.
					if(levelDirection > 1)
						throw new NotImplementedException("navigation step larger than 1");
					if(CanNavigate(NavigationDirection.Down))
					{
						switch(newLevel)
						{
							case HitLevel.Line:
								// Moving down selects the first non-empty line. If it is the only
								// line, the code goes on to Word. Otherwise the word and character
								// are set without being selected, ready for the next step down.
								Line = Node.FirstNonEmptyLine;
								Line.Selected = true;
								if (Node.Lines.Count == 1)
								{
									newLevel = HitLevel.Word;
									goto case HitLevel.Word;
								}
								Word = Line.FirstNonEmptyWord;
								Character = Word.Characters[0];
								break;
							case HitLevel.Word:
								Word = Line.FirstNonEmptyWord;
								Word.Selected = true;
								if (Line.Words.Count == 1)
								{
									newLevel = HitLevel.Character;
									goto case HitLevel.Character;
								}
								Character = Word.Characters[0];
								break;
							case HitLevel.Character:
								Character = Word.Characters[0];
								Character.Selected = true;
								break;
						}
						Level = newLevel;
					}
				}
			}

			//! Returns value indicating if hit was resolved or not.
			public bool ResolveHit(Hit hit, bool traverseHierarchy)
			{
				// A click on another node first drops the stale selection, so the switch below
				// starts again at None.
				if (hit != null)
				{
					if(Node != null && Node != hit.Node) // Maybe the tool changes the target and we have a stale record of the selected item
						Invalidate(true);

					// A hit without a character brings the selection back to Node: the step 1 -
					// Level is -2 from Word (3), and 0 from Node, where nothing changes.
					if(Level != HitLevel.None && hit.Character == null)
					{
						ChangeSelectionLevel(1 - (int)Level);
						return true;
					}

					// Each repeated click on the same element goes one level deeper. A click on a
					// different element at the current level deselects it and jumps back to the
					// coarser case with traversal forced on. Example: at Character level, a click
					// on another word of the same line goes through Word to Line and ends with
					// that word selected at Word level.
					switch(Level)
					{
						case HitLevel.None:
							Copy(hit);
							Node.Selected = true;
							Level = HitLevel.Node;
							break;
						case HitLevel.Node:
							if (!traverseHierarchy)
								return false;
							Copy(hit);
							Line.Selected = true;
							Level = HitLevel.Line;
							if (Node.Lines.Count != 1)
								break;
							traverseHierarchy = true;
							goto case HitLevel.Line;
						case HitLevel.Line:
							if (Line != hit.Line)
							{
								Line.Selected = false;
								traverseHierarchy = true;
								goto case HitLevel.Node;
							}
							// Returns false without traversal, and for an empty word, which cannot
							// be selected.
							if (!traverseHierarchy || hit.Word.IsEmpty)
								return false;
							Copy(hit);
							Word.Selected = true;
							Level = HitLevel.Word;
							if (Line.Words.Count != 1)
								break;
							traverseHierarchy = true;
							goto case HitLevel.Word;
						case HitLevel.Word:
							if (Word != hit.Word)
							{
								Word.Selected = false;
								traverseHierarchy = true;
								goto case HitLevel.Line;
							}
							if (!traverseHierarchy || hit.Character.IsWhiteSpace)
								return false;
							Copy(hit);
							Character.Selected = true;
							Level = HitLevel.Character;
							break;
						case HitLevel.Character:
							// A click on the same character or on whitespace keeps the selection
							// and still counts as resolved.
							if (Character == hit.Character || hit.Character.IsWhiteSpace)
								break;
							Character.Selected = false;
							traverseHierarchy = true;
							goto case HitLevel.Word;
					}
				}
				else
					Invalidate(true);
				return true;
			}
		}

		private class ButtonProperties
		{
			public string Id;
			public string Tooltip;

			public ButtonProperties(string id, string tooltip)
			{
				Id = id;
				Tooltip = tooltip;
			}
		}

		/// <summary>
		/// Pairs a binding substring with flags; Matrices, Editors and Spans each test one flag
		/// bit.
		/// </summary>
		class ChangeTrigger
		{
			public readonly ChangeTriggerFlag Flags;
			private string substring;
          
			public bool Matrices
			{
				get { return (Flags & ChangeTriggerFlag.Matricies) == ChangeTriggerFlag.Matricies;}
			}

			public bool Editors
			{
				get { return (Flags & ChangeTriggerFlag.Editors) == ChangeTriggerFlag.Editors;}
			}

			public bool Spans
			{
				get { return (Flags & ChangeTriggerFlag.Spans) == ChangeTriggerFlag.Spans;}
			}

			public ChangeTrigger(string substring, ChangeTriggerFlag flags)
			{
				this.substring = substring;
				this.Flags = flags;
			}

			/// <summary>
			/// A null substring matches only a null or empty binding. Otherwise the match is an
			/// ordinal, case-sensitive Contains, and a null binding never matches.
			/// </summary>
			public bool IsMatch(string binding)
			{
				if (substring == null)
					return String.IsNullOrEmpty(binding);
				return binding != null && binding.Contains(substring);
			}
		}

		public partial class BezierPointEditor : Editor
		{
			/// <summary>
			/// A null or empty skin falls back to "#bezierpoint.xml". The pre-draw handler is
			/// attached only if the skin has a "controlcontainer" canvas.
			/// </summary>
			public BezierPointEditor(StyleSheet stylesheet, string skin) :
				base(stylesheet, skin == null || skin == String.Empty ? "#bezierpoint.xml" : skin)
			{
				base.BeginDrag += new BeginDragHandler(BezierPointEditor_BeginDrag);
				base.Drag += new DragHandler(BezierPointEditor_Drag);
				base.EndDrag += new EndDragHandler(BezierPointEditor_EndDrag);
				base.Click += new ClickHandler(BezierPointEditor_Click);
				CanvasNode cn = Skin.FindChildById("controlcontainer") as CanvasNode;
				if (cn != null)
				{
					cn.PreDraw += new Node.DrawHandler(container_PreDraw);
				}
			}

			#region PointClicked Events

			public event PointClickHandler PointClicked;

			/// <summary>
			/// Only right clicks raise PointClicked, so the flag it passes is always true.
			/// </summary>
			private void BezierPointEditor_Click(Node hit, bool right)
			{
				if (right)
				{
					if (PointClicked != null)
						PointClicked(this, right);
				}
			}

			#endregion

			#region Point Grab/Dragging Events

			#region Point Conversion Events

			/// <summary>
			/// Add a handler which will be called when the point is dragged, to convert from pixel space to your application's drawing coordinate space (or back).
			/// </summary>
			public event PointConverter PointConversion;
			#endregion


			/// <summary>
			/// Gets or sets whether the point's left control is showing in the UI.
			/// </summary>
			public bool ShowLeftControl
			{
				get
				{
					// A missing "leftcontrol" node reads as hidden, and setting the value then
					// does nothing; ShowRightControl works the same way.
					CanvasNode cn = Skin.FindChildById("leftcontrol") as CanvasNode;
					return cn != null && cn.Visible;
				}
				set
				{
					CanvasNode cn = Skin.FindChildById("leftcontrol") as CanvasNode;
					if (cn != null)
						cn.Visible = value;
				}
			}

			/// <summary>
			/// Gets or sets whether the point's right control is showing in the UI.
			/// </summary>
			public bool ShowRightControl
			{
				get
				{
					CanvasNode cn = Skin.FindChildById("rightcontrol") as CanvasNode;
					return cn != null && cn.Visible;
				}
				set
				{
					CanvasNode cn = Skin.FindChildById("rightcontrol") as CanvasNode;
					if (cn != null)
						cn.Visible = value;
				}
			}

			private void BezierPointEditor_EndDrag(bool cancel)
			{
				// The zero-delta Drag must run before bzPtAnchor is cleared, because Drag does
				// nothing without the anchor.
				if (cancel)
				{
					BezierPointEditor_Drag(new Point(0, 0), null); // restore original Layout
				}
				NotifyChange(new ChangeDetails(cancel ? ChangeDetails.CategoryEnum.Cancel : ChangeDetails.CategoryEnum.End));
				bzPtAnchor = null;
			}

			private BezierPoint bzPtAnchor = null;

			private bool draggingLeftControl = false;

			/// <summary>
			/// Length of the opposite handle = its original length plus the change in the dragged
			/// handle's length, pointing from the dragged control through the centre. Example: left
			/// handle 10 and right 20 at the start; dragging the left handle to length 15 gives 20
			/// + 5 = 25 for the right one.
			/// </summary>
			private static PointD BezierPointEditor_GetLockedVector(
				PointD pt, PointD ptControl,
				PointD ptAnchor, PointD ptAnchorControl,
				PointD ptLockedAnchor)
			{

				PointD deltaHandle = pt - ptControl;
				PointD deltaAnchorControl = ptAnchor - ptAnchorControl;
				double handleMagDifference = deltaHandle.Magnitude - deltaAnchorControl.Magnitude;
				PointD deltaHandleAnchor = ptAnchor - ptLockedAnchor;
				double handleMag = deltaHandleAnchor.Magnitude;

				// The floor keeps the opposite handle from getting a zero or negative length when
				// the dragged handle is shortened by more than that length.
				double newMagnitude = Math.Max(handleMag + handleMagDifference, 1e-6);

				return deltaHandle / deltaHandle.Magnitude * newMagnitude;
			}

			/// <summary>
			/// Each call sets the dragged control from the BeginDrag snapshot plus ptDelta, so the
			/// delta counts as the offset since the drag began, not as a step since the last call.
			/// </summary>
			private void BezierPointEditor_Drag(Point ptDelta, MouseState ms)
			{
				if (bzPtAnchor != null)
				{
					BezierPoint bzPt = (BezierPoint)AttachedProperty;

					PointD cptfDelta = new PointD(ptDelta.X, ptDelta.Y);
					if (PointConversion != null) PointConversion(ref cptfDelta, true, true);

					if (draggingLeftControl)
					{
						bzPt.X.LeftControl = bzPtAnchor.X.LeftControl + cptfDelta.X;
						bzPt.Y.LeftControl = bzPtAnchor.Y.LeftControl + cptfDelta.Y;

						// With locked handles the opposite control is rebuilt from the snapshot's
						// centre value, so it stays in line with the dragged one.
						if (bzPt.LockedHandles)
						{
							PointD vectorRightControl = BezierPointEditor_GetLockedVector(bzPt.Center, bzPt.Left,
								bzPtAnchor.Center, bzPtAnchor.Left, bzPtAnchor.Right);

							bzPt.X.RightControl = bzPtAnchor.X.Value + vectorRightControl.X;
							bzPt.Y.RightControl = bzPtAnchor.Y.Value + vectorRightControl.Y;
						}
					}
					else
					{
						bzPt.X.RightControl = bzPtAnchor.X.RightControl + cptfDelta.X;
						bzPt.Y.RightControl = bzPtAnchor.Y.RightControl + cptfDelta.Y;

						if (bzPt.LockedHandles)
						{
							PointD vectorLeftControl = BezierPointEditor_GetLockedVector(bzPt.Center, bzPt.Right,
								bzPtAnchor.Center, bzPtAnchor.Right, bzPtAnchor.Left);

							bzPt.X.LeftControl = bzPtAnchor.X.Value + vectorLeftControl.X;
							bzPt.Y.LeftControl = bzPtAnchor.Y.Value + vectorLeftControl.Y;
						}
					}

					UpdateControlPointLayout();
					ApplyLayoutChange();
					NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Shift));
				}
			}

			/// <summary>
			/// Must run before Drag: it picks the handle and stores the snapshot that Drag and
			/// EndDrag rely on.
			/// </summary>
			private void BezierPointEditor_BeginDrag(Node hit)
			{
				BezierPoint bzPt = (BezierPoint)AttachedProperty;

				// Any node other than "leftcontrol" counts as the right control.
				draggingLeftControl = (hit.Id == "leftcontrol");
				bzPtAnchor = bzPt.Clone();
				NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Begin));
			}
			#endregion
		}
	}
}
