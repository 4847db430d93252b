/*
 * Keeps the live editing state and the click and keyboard selection state for a direct editor of
 * MetaTextNode text, plus small helper records used elsewhere in the editor. EditState owns the
 * cursor, anchor, signed selection and IME composition for one node, sends every insert and delete
 * through one MetaTextNode.EditContext, and raises Changed after edits and Edited when the context
 * reports one. Its edit methods call each other: SetImeText calls Replace, Replace calls Delete
 * and Insert, and each of these refreshes the cached text length that MoveCursor clamps against.
 * Hit holds a selection that moves through a Node, Line, Word and Character hierarchy: ResolveHit
 * handles clicks, and Navigate handles arrow-style moves up, down and across peers. ChangeTrigger
 * matches binding strings by substring and carries flags saying what must be refreshed.
 */
using System;
using System.Collections.Generic;

using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    public partial class MetaTextDirectEditor : Editor
    {
        public partial class TransformEditor : Editor
        {
            public delegate void ClickNotifier(TransformEditor editor, MouseState ms);

            /// <summary>
            /// Returns without drawing, so this editor shows no focus indicator.
            /// </summary>
            protected override void DrawFocus(GraphicsState gs)
            {
                return;
            }

            /// <summary>
            /// Pairs a handle id with its location and handle category; every field is set once in
            /// the constructor, and the location is built from x and y with PointD.FromXY.
            /// </summary>
            private class HandleMapping
            {
                public enum HandleType
                {
                    Default,
                    PathPoint,
                    GradientPoint
                }
                public readonly string Id;
                public readonly PointD Location;
                public readonly HandleType Type;
                public HandleMapping(string id, double x, double y, HandleType type) { Id = id; Location = PointD.FromXY(x, y); Type = type; }
            }
        }

        /// <summary>
        /// Selection is a signed offset from the cursor to the anchor, so anchor = cursor +
        /// selection; for example, cursor 5 with selection -3 puts the anchor at 2 and selects the
        /// range [2,5).
        /// </summary>
        private class EditState
        {
            /// <summary>
            /// Index into the node's text source, from 0 to TextLength inclusive.
            /// </summary>
            private int cursorPosition;
            /// <summary>
            /// Index where the current IME composition starts; it is set only when SetImeText is
            /// called with imeStart.
            /// </summary>
            private int imeStartPosition;
            private int anchorPosition;
            private int selection;
            private MetaTextNode.EditContext editContext;

            public readonly MetaTextNode Node;

            /// <summary>
            /// The anchor is derived from the given cursor and selection, and the text length is
            /// cached from the node so that MoveCursor can clamp without querying the node.
            /// </summary>
            public EditState(MetaTextNode node, int cursorPos, int selection)
            {
                Node = node;
                cursorPosition = cursorPos;
                this.selection = selection;
                anchorPosition = cursorPos + selection;
                textLength = Node.TextSource.TextLength;
                editContext = new MetaTextNode.EditContext(node);
                // Edits tracked by this context are passed on through the Edited event.
                editContext.Edited += new MetaTextNode.EditContext.EditNotifyHandler(editContext_Edited);
            }

            /// <summary>
            /// Passes the node and operation on to Edited subscribers unchanged; with no
            /// subscribers it does nothing.
            /// </summary>
            private void editContext_Edited(MetaTextNode node, MetaTextNode.EditContext.EditOperation editOp)
            {
                if (Edited != null)
                    Edited(node, editOp);
            }

            public int CursorPosition { get { return cursorPosition; } }

            public int ImeStartPosition { get { return imeStartPosition; } }
            public int Selection { get { return selection; } }

            // Logic to award a blink state to the cursor (to provide visual feedback that
            // this node is being directly edited
            private bool showCursor = true;
            /// <summary>
            /// Changed is raised as cursor-only, and only when the value actually flips, so blink
            /// ticks that set the same value do not trigger redraws.
            /// </summary>
            public bool ShowCursor { get { return showCursor; } set { if (showCursor != value) { showCursor = value; if (Changed != null) Changed(true, false); } } }

            public event ChangeHandler Changed;
            /// <summary>
            /// cursorOnly is true when only the cursor, selection or blink changed;
            /// forceUpdateSpanProperites is true when Insert has just reset the active kerning.
            /// </summary>
            public delegate void ChangeHandler(bool cursorOnly, bool forceUpdateSpanProperites);

            public event MetaTextNode.EditContext.EditNotifyHandler Edited;

            /// <summary>
            /// Clamps the target to [0, TextLength]. A move to the same position while extending
            /// does nothing, but a move to the same position without extending still collapses the
            /// selection. When a composition is active, the IME is told where the cursor sits
            /// inside it; for example, with imeStartPosition 10 and ime "abc", position 11 seeks to
            /// offset 1, while position 13 is outside the composition and seeks to 0 with the flag
            /// set.
            /// </summary>
            public void MoveCursor(int position, bool extendSelection, bool skipImeSeek)
            {
                int newCursorPosition = Macro.bound(position, 0, TextLength);

                if (newCursorPosition != cursorPosition || extendSelection == false)
                {
                    if (skipImeSeek == false && string.IsNullOrEmpty(ime) == false)
                    {
                        if (newCursorPosition < imeStartPosition || newCursorPosition >= imeStartPosition + ime.Length)
                            ImeManager.Instance.Seek(0, true);
                        else
                            ImeManager.Instance.Seek(newCursorPosition - imeStartPosition, false);
                    }

                    cursorPosition = newCursorPosition;
                    // When extending, the anchor stays where it is and selection is recomputed
                    // from it. Otherwise the anchor collapses onto the cursor.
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
            public void MoveCursor(int position, bool extendSelection) { MoveCursor(position, extendSelection, false); }


            /// <summary>
            /// With no selection, the range runs from the cursor to the neighbouring text-element
            /// index, found by MetaTextSpan on the full text. With a selection, the selected range
            /// is removed whatever the key. For example, cursor 7 with selection -4 deletes [3,7).
            /// </summary>
            public void Delete(bool backspace)
            {
                string text;
                int start, end;

                // handle no selection case (where we want to delete the character
                // to the left (if backspace) or right (if delete)
                if (selection == 0)
                {
                    // get the text from the necessary component
                    text = Node.TextSource.SubString(0, Node.TextSource.TextLength);

                    // using the cursor position, get the necessary start and end index
                    start = backspace ? MetaTextSpan.PreviousTextElementIndex(text, cursorPosition) : cursorPosition;
                    // When the helper returns the cursor itself, for example when backspacing at
                    // index 0, the length is 0 and the delete below only refreshes the length and
                    // raises Changed.
                    end = backspace ? cursorPosition : MetaTextSpan.NextTextElementIndex(text, cursorPosition);

                    // issue the delete and return
                    Delete(start, end - start, true);
                }
                else // there is a selection, so we will not consider backspace
                {
                    start = Math.Min(cursorPosition, cursorPosition + selection);
                    end = Math.Max(cursorPosition, cursorPosition + selection);

                    // Selection is cleared here because Delete(int,int,bool) resets the anchor but
                    // leaves the selection field alone.
                    selection = 0;

                    Delete(start, end - start, true);
                }
            }

            /// <summary>
            /// The current composition, stored in converted form; the empty string means no
            /// composition is active, which MoveCursor checks before seeking.
            /// </summary>
            private string ime = string.Empty;
            public string Ime { get { return ime; } }

            /// <summary>
            /// Kept exactly as supplied and only exposed here; nothing in EditState reads it.
            /// </summary>
            private byte[] imeAttribs;
            public byte[] ImeAttributes { get { return imeAttribs; } }

            /// <summary>
            /// Replaces the old composition (ime.Length characters at imeStartPosition) with the
            /// new text and places the cursor at the composition start plus cursorOffset. For
            /// example, with start 4, old "ka" and the cursor at 6, Replace deletes [4,6), which
            /// moves the cursor to 4, then inserts one converted character and advances to 5; an
            /// offset of 1 then needs no further move.
            /// </summary>
            public void SetImeText(string text, byte[] attribs, bool notify, bool imeStart, int cursorOffset)
            {
                // A new composition begins at the lower end of any selection, so the deletion
                // below removes exactly the selected range.
                if (imeStart)
                    imeStartPosition = Math.Min(cursorPosition + selection, cursorPosition);

                if (this.selection != 0)
                {
                    Delete(imeStartPosition, Math.Abs(selection), false);
                    this.selection = 0;
                }

                Replace(imeStartPosition, ime.Length, text, true, notify);

                // skipImeSeek is true because the IME itself set this offset, so it must not be
                // told to seek back.
                if (cursorPosition != imeStartPosition + cursorOffset)
                    MoveCursor(imeStartPosition + cursorOffset, false, true);

                // The stored composition is updated last because Replace above relies on the old
                // length. It is kept as Insert converted it, so its length is what was inserted.
                this.imeAttribs = attribs;
                this.ime = Node.ConvertToCompatibleText(text);
            }

            /// <summary>
            /// Snapshot of the node's text length, refreshed after each Insert and Delete.
            /// </summary>
            private int textLength;
            public int TextLength { get { return textLength; } }

            /// <summary>
            /// Asks the node to merge the mark at the cursor. Changed is raised only when the node
            /// reports success and notify is true.
            /// </summary>
            public void Combine(char combiningMark, bool notify)
            {
                if (Node.Combine(cursorPosition, combiningMark) && Changed != null & notify)
                    Changed(false, false);
            }
            /// <summary>
            /// A kerning value on the active span that is more than 1e-7 away from zero is reset to
            /// 0 before typing, and this is reported through Changed's second argument. Any
            /// selection is deleted first. Delete accepts the signed selection as a length, so
            /// cursor 8 with selection -3 becomes Delete(8,-3), which swaps to [5,8) and moves the
            /// cursor to 5 before the insert.
            /// </summary>
            public void Insert(string text, bool moveCursorToEnd, bool notify)
            {
                bool resetKerning = false;

                if (Macro.IsOutsideEpsilon(this.Node.TextSource.ActiveSpanProperties.Kerning, 0.0, 0.0000001))
                {
                    Node.TextSource.ActiveSpanProperties.Kerning = 0.0;
                    resetKerning = true;
                }

                if (this.selection != 0)
                {
                    Delete(cursorPosition, selection, false);
                    this.selection = 0;
                    anchorPosition = cursorPosition;
                }

                // Converted before inserting so that the cursor advance below uses the length
                // actually inserted.
                text = Node.ConvertToCompatibleText(text);

                // Since this is an edit operation, we must tag this insertion for edit-tracking and pass in a reference
                // to this edit context
                Node.Insert(cursorPosition, text, editContext, false);

                // When this is false, the cursor and anchor stay before the inserted text.
                if (moveCursorToEnd)
                {
                    cursorPosition += text.Length;
                    this.anchorPosition = cursorPosition;
                }

                textLength = Node.TextSource.TextLength;

                if (Changed != null & notify)
                    Changed(false, resetKerning);
            }
            /// <summary>
            /// Both ends are clamped to [0, TextLength] and swapped when reversed, so a negative
            /// length deletes backwards. A cursor after the range shifts left by its length, a
            /// cursor inside it snaps to start, and a cursor before it stays put. For example,
            /// deleting [2,5) moves cursor 7 to 4 and cursor 3 to 2.
            /// </summary>
            public void Delete(int start, int length, bool notify)
            {
                int end = start + length;

                start = Macro.bound(start, 0, TextLength);
                end = Macro.bound(end, 0, TextLength);

                if (end < start) { int temp = end; end = start; start = temp; }

                // An empty range skips the node call but still refreshes the length and still
                // raises Changed when notify is set.
                if (end > start)
                {
                    if (this.cursorPosition > end)
                        this.cursorPosition -= end - start;
                    else if (this.cursorPosition > start)
                        this.cursorPosition = start;

                    this.anchorPosition = cursorPosition;

                    // Since this is an edit operation, we must tag this deletion for edit tracking and pass in a 
                    // reference to this edit context
                    Node.Delete(start, end - start, editContext);
                }

                textLength = Node.TextSource.TextLength;

                if (Changed != null & notify)
                    Changed(false, false);
            }

            /// <summary>
            /// Reads from the lower end of the signed selection for its absolute length; it returns
            /// empty when nothing is selected.
            /// </summary>
            public string SelectedText	{ get { return this.selection == 0 ? string.Empty : Node.TextSource.SubString(Math.Min(cursorPosition, cursorPosition + selection), Math.Abs(selection)); } }
            /// <summary>
            /// Insert goes in at the cursor, which Delete has already moved to start when the
            /// cursor was inside the removed range. Insert is always called with notify true, so a
            /// non-empty text raises Changed even when notify is false.
            /// </summary>
            public void Replace(int start, int length, string text, bool moveCursorToEnd, bool notify)
            {
                if (length != 0)
                    Delete(start, length, false);

                if (text != string.Empty)
                    Insert(text, moveCursorToEnd, true);

                if (Changed != null & notify)
                    Changed(false, false);
            }

            /// <summary>
            /// Passes the cursor, the signed selection and this edit context, so the node resolves
            /// the span change over the current selection as a tracked edit.
            /// </summary>
            public void SpanPropertyChanged(string subProperty)
            {
                this.Node.ResolveSpanPropertyChange(CursorPosition, Selection, subProperty, this.editContext);
            }
        }

        public delegate void TextBlockChangeHandler(MetaTextNode node, int index);
        public delegate void TextBlockEditSessionHandler();
        public delegate void SelectionChangeHandler(string selectionBinding, bool dataModified);
        public delegate void TransportCommandHandler(TimelineEditor.TransportCommand cmd);

        /// <summary>
        /// A selection at one depth of the Node &gt; Line &gt; Word &gt; Character hierarchy. Level
        /// gives the depth, the element fields hold the current item and its ancestors, and Nodes
        /// lists the peer nodes that node-level left/right moves cycle through.
        /// </summary>
        private class Hit
        {
            /// <summary>
            /// The order is relied on as integers: ChangeSelectionLevel adds to Level and clamps
            /// the result to 0..4, and CanNavigate uses Level + 1 as the next level down.
            /// </summary>
            public enum HitLevel
            {
                None,
                Node,
                Line,
                Word,
                Character,
            }

            public MetaTextNode Node;
            public MetaTextLineNode Line;
            public MetaTextWordNode Word;
            public MetaTextCharacterNode Character;
            public HitLevel Level;
            public List<MetaTextNode> Nodes;
            public bool NearSide = true;

            public Hit()
            {
            }
            public Hit(List<MetaTextNode> nodes, MetaTextNode node, MetaTextCharacterNode charNode, HitLevel level) 
            { 
                Init(nodes, node, charNode, level);
            }

            /// <summary>
            /// Word and Line are always derived from the character's parents rather than passed in,
            /// so a null character leaves both null.
            /// </summary>
            private void Init(List<MetaTextNode> nodes, MetaTextNode node, MetaTextCharacterNode charNode, HitLevel level)
            {
                Character = charNode;
                Word = Character == null ? null : (MetaTextWordNode)Character.Parent;
                Line = Word == null ? null : (MetaTextLineNode)Word.Parent;
                Node = node;
                Level = level;
                Nodes = nodes;
            }

            /// <summary>
            /// Returns the start or end text index of the selected item. A word's end uses its
            /// trimmed text, so for "cat " at index 10 the end is 13. Level None returns 0.
            /// </summary>
            public int TextPositionFromSelectedItem(bool start)
            {
                switch (Level)
                {
                    case HitLevel.Character:
                        return start ? Character.TextSourceIndex : Character.TextSourceIndex + Character.TextLength;
                    case HitLevel.Word:
                        return start ? Word.TextSourceIndex : Word.TextSourceIndex + Word.ToString().Trim().Length;
                    case HitLevel.Line:
                        return start ? Line.TextSourceIndex : Line.TextSourceIndex + Line.GetTextLength();
                    case HitLevel.Node:
                        return start ? 0 : Node.TextSource.TextLength;
                    default:
                        return 0;
                }
            }

            /// <summary>
            /// Goes through Init, so Word and Line are re-derived from hit.Character rather than
            /// copied from hit's own fields.
            /// </summary>
            public void Copy(Hit hit)
            {
                Init(hit.Nodes, hit.Node, hit.Character, hit.Level);
            }

            /// <summary>
            /// The goto fall-through selects the item at the given level and every ancestor above
            /// it; Level None selects nothing.
            /// </summary>
            public void SelectAtLevel(HitLevel level)
            {
                switch (level)
                {
                    case HitLevel.Character:
                        if(Character != null) Character.Selected = true;
                        goto case HitLevel.Word;
                    case HitLevel.Word:
                        if (Word != null) Word.Selected = true;
                        goto case HitLevel.Line;
                    case HitLevel.Line:
                        if (Line != null) Line.Selected = true;
                        goto case HitLevel.Node;
                    case HitLevel.Node:
                        if (Node != null) Node.Selected = true;
                        break;
                }
            }

            /// <summary>
            /// Clears all four elements whatever Level is, because the selection marks its whole
            /// chain of ancestors.
            /// </summary>
            public void DeselectAll()
            {
                if (Character != null) Character.Selected = false;
                if (Word != null) Word.Selected = false;
                if (Line != null) Line.Selected = false;
                if (Node != null) Node.Selected = false;
            }

            /// <summary>
            /// Resets to Level None and clears the elements, but keeps Nodes for later node-level
            /// navigation.
            /// </summary>
            public void Invalidate(bool deselect)
            {
                if (deselect)
                    DeselectAll();

                this.Level = HitLevel.None;
                this.Node = null;
                this.Line = null;
                this.Word = null;
                this.Character = null;
            }

            /// <summary>
            /// Lines and words count when not IsEmpty, and characters count when not whitespace;
            /// any other level returns false.
            /// </summary>
            private bool HasNonEmptyElements(MetaTextNode node, HitLevel level)
            {
                switch (level)
                {
                    case HitLevel.Line:
                        foreach (MetaTextLineNode line in node.Lines)
                            if (!line.IsEmpty) return true;
                        break;
                    case HitLevel.Word:
                        for (int i = 0; i < node.Words.Count; i++)
                            if (!node.Words[i].IsEmpty) return true;
                        break;
                    case HitLevel.Character:
                        for (int i = 0; i < node.Characters.Count; i++)
                            if (!node.Characters[i].IsWhiteSpace) return true;
                        break;
                }
                return false;
            }

            public enum NavigationDirection
            {
                Up, Down, Left, Right,
            }

            /// <summary>
            /// Up is allowed at every level except Node. Down needs a deeper level that holds a
            /// non-empty element. Left and right need more than one peer, and below node level at
            /// least one of them must be non-empty, which guarantees that NavigatePeers' skipping
            /// recursion finds a target.
            /// </summary>
            public bool CanNavigate(NavigationDirection direction)
            {
                if (Level == HitLevel.None) return false;

                bool result = false;
                switch (direction)
                {
                    case NavigationDirection.Up:
                        result = Level != HitLevel.Node;
                        break;
                    case NavigationDirection.Down:
                        result = Level != HitLevel.Character;
                        if (result && !HasNonEmptyElements(Node, Level + 1))
                            result = false;
                        break;
                    case NavigationDirection.Left:
                    case NavigationDirection.Right:
                        switch (Level)
                        {
                            case HitLevel.Node:
                                result = (Nodes != null && Nodes.Count > 1);
                                break;
                            case HitLevel.Line:
                                result = (Node != null && Node.Lines.Count > 1);
                                if (result && !HasNonEmptyElements(Node, Level))
                                    result = false;
                                break;
                            case HitLevel.Word:
                                result = (Node != null && Node.Words.Count > 1);
                                if (result && !HasNonEmptyElements(Node, Level))
                                    result = false;
                                break;
                            case HitLevel.Character:
                                result = (Node != null && Node.Characters.Count > 1);
                                if (result && !HasNonEmptyElements(Node, Level))
                                    result = false;
                                break;
                        }
                        break;
                }
                return result;
            }

            public bool Navigate(NavigationDirection direction)
            {
                if (this.CanNavigate(direction))
                {
                    switch (direction)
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
            /// Wraps the index in both directions. C#'s % keeps the sign of the dividend, so count
            /// 4, index 0 and dir -1 gives -1, which is then corrected to 3.
            /// </summary>
            private int ListMod(int count, int index, int dir)
            {
                index = (index + dir) % count;
                if (index < 0) index += count;
                return index;
            }

            /// <summary>
            /// Moves to the next peer in the direction given, wrapping around. Empty lines and
            /// words and whitespace characters are skipped by recursing one step further the same
            /// way. Moving a line or word resets the lower elements to their first children, and
            /// then the new chain is selected up to the current level.
            /// </summary>
            private void NavigatePeers(int dir)
            {
                if (dir == 0) return;

                DeselectAll();
                switch (Level)
                {
                    case HitLevel.Node:
                        int count = Nodes.Count, index = Nodes.IndexOf(Node);
                        Node = Nodes[ListMod(count, index, dir)];
                        Node.Selected = true;
                        return;
                    case HitLevel.Line:
                        count = Node.Lines.Count; index = Node.Lines.IndexOf(Line);
                        Line = Node.Lines[ListMod(count, index, dir)];
                        if (Line.IsEmpty)
                        { NavigatePeers(dir > 0 ? 1 : -1); return; }
                        Word = Line.Words[0];
                        Character = Word.Characters[0];
                        Line.Selected = true;
                        Node.Selected = true;
                        return;
                    case HitLevel.Word:
                        count = Node.Words.Count; index = Node.Words.IndexOf(Word);
                        Word = Node.Words[ListMod(count, index, dir)];
                        if (Word.IsEmpty)
                        { NavigatePeers(dir > 0 ? 1 : -1); return; }
                        Line = Word.Parent;
                        Character = Word.Characters[0];
                        Word.Selected = true;
                        Line.Selected = true;
                        Node.Selected = true;
                        return;
                    case HitLevel.Character:
                        count = Node.Characters.Count; index = Node.Characters.IndexOf(Character);
                        Character = Node.Characters[ListMod(count, index, dir)];
                        if (Character.IsWhiteSpace)
                        { NavigatePeers(dir > 0 ? 1 : -1); return; }
                        Word = Character.Parent;
                        Line = Word.Parent;
                        Character.Selected = true;
                        Word.Selected = true;
                        Line.Selected = true;
                        Node.Selected = true;
                        return;
                }
            }

            /// <summary>
            /// Moving up drops one level but skips levels that add nothing: landing on a line, or
            /// on a word that is alone in its line, goes to Line, and then to Node if the node has
            /// one line. For example, a character in a single-word line of a single-line node goes
            /// straight to Node. Moving down selects the first non-empty child and falls through
            /// another level whenever that child has no siblings.
            /// </summary>
            public void ChangeSelectionLevel(int levelDirection)
            {
                HitLevel newLevel = (HitLevel)Macro.bound((int)Level + levelDirection, 0, 4);

                if (levelDirection < 0)
                {
                    if (newLevel == HitLevel.Line || (newLevel == HitLevel.Word && this.Line.Words.Count == 1))
                    {
                        newLevel = HitLevel.Line;
                        if (Node.Lines.Count == 1)
                            newLevel = HitLevel.Node;
                    }

                    DeselectAll();
                    Level = newLevel;
                    SelectAtLevel(newLevel);
                }
                else if (levelDirection > 0)
                {
                    // Only single steps downwards are supported; larger steps throw.
                    if (levelDirection > 1) throw new NotImplementedException("navigation step larger than 1");
                    if (CanNavigate(NavigationDirection.Down)) // do we allow navigation?
                    {
                        switch (newLevel)
                        {
                            case HitLevel.Line:
                                // Lower elements are reset to first children so that a later step
                                // down starts from a valid word and character.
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
                        this.Level = newLevel;
                    }
                }
            }

            /// <summary>
            /// Handles a click: repeated clicks on the same item descend one level at a time, and a
            /// click on a different item at the current level re-enters the level above, forcing
            /// traversal so that the new item is selected at the same depth. A null hit clears
            /// everything. The method returns false only when descending is blocked, either because
            /// traverseHierarchy is false or because the target word is empty or the target
            /// character is whitespace.
            /// </summary>
            public bool ResolveHit(Hit hit, bool traverseHierarchy)
            {
                if (hit != null)
                {
                    // if our parent node doesn't match the hit's parent node, we
                    // need to invalidate the previous hit (and re-validate it below)
                    if (Node != null)
                        if (Node != hit.Node)
                            Invalidate(true);

                    // A hit without a character moves the selection to Node level, because 1 -
                    // Level added to Level gives 1; for example, from Word (3) the step is -2.
                    if (Level != HitLevel.None)
                        if (hit.Character == null)
                        {
                            ChangeSelectionLevel(1 - (int)Level);
                            return true;
                        }

                    switch (this.Level)
                    {
                        case HitLevel.None:
                            // The first hit selects only the node, whatever part of it was
                            // clicked.
                            Copy(hit); // store the hit and select at the Node level
                            Node.Selected = true;
                            this.Level = HitLevel.Node;
                            return true;
                        case HitLevel.Node:
                            if (traverseHierarchy == false) return false;
                            Copy(hit);
                            Line.Selected = true;
                            this.Level = HitLevel.Line;
                            // A single-line node has no line choice to make, so the click
                            // continues straight down to word level.
                            if (Node.Lines.Count == 1)
                                traverseHierarchy = true;
                            else
                                return true;
                            goto case HitLevel.Line;

                        case HitLevel.Line:
                            // A different line means the old line is deselected and the Node case
                            // reselects using this hit.
                            if (Line != hit.Line)
                            {
                                Line.Selected = false;
                                traverseHierarchy = true;
                                goto case HitLevel.Node;
                            }
                            else if (traverseHierarchy == false || hit.Word.IsEmpty == true) return false;
                            Copy(hit);
                            Word.Selected = true;
                            this.Level = HitLevel.Word;
                            if (Line.Words.Count == 1)
                                traverseHierarchy = true;
                            else
                                return true;
                            goto case HitLevel.Word;

                        case HitLevel.Word:
                            if (Word != hit.Word)
                            {
                                Word.Selected = false;
                                traverseHierarchy = true;
                                goto case HitLevel.Line;
                            }
                            else if (traverseHierarchy == false || hit.Character.IsWhiteSpace == true) return false;
                            Copy(hit);
                            Character.Selected = true;
                            this.Level = HitLevel.Character;
                            return true;

                        case HitLevel.Character:
                            // A click on another non-whitespace character climbs back through the
                            // Word case so the new character, and its word if that changes, are
                            // selected; a click on whitespace keeps the current character.
                            if (Character != hit.Character && hit.Character.IsWhiteSpace == false)
                            {
                                Character.Selected = false;
                                traverseHierarchy = true;
                                goto case HitLevel.Word;
                            }
                            break;
                    }
                }
                else Invalidate(true);

                return true;
            }
        }

        /// <summary>
        /// Pairs a button id with its tooltip text.
        /// </summary>
        private class ButtonProperties
        {
            public string Id;
            public string Tooltip;
            public ButtonProperties(string id, string tooltip) { Id = id; Tooltip = tooltip; }
        }

        /// <summary>
        /// Bit flags that can be combined to say which parts must be refreshed when a trigger
        /// matches.
        /// </summary>
        [Flags]
        private enum ChangeTriggerFlag
        {
            None = 0,
            Matricies = 1,
            Editors = 2,
            Spans = 4,
        }

        private delegate void _invalidate();
        /// <summary>
        /// Pairs a binding substring with refresh flags. A null substring matches only a null or
        /// empty binding; otherwise any binding containing the substring matches, so "Color"
        /// matches "Span.Color.R".
        /// </summary>
        private class ChangeTrigger
        {
            private string substring;
            public readonly ChangeTriggerFlag Flags;

            public ChangeTrigger(string substring, ChangeTriggerFlag flags) { this.substring = substring; Flags = flags; }
            /// <summary>
            /// Each property tests its own bit, so a trigger built with Matricies | Spans reports
            /// true for Matrices and Spans but not for Editors.
            /// </summary>
            public bool Matrices { get { return (Flags & ChangeTriggerFlag.Matricies) == ChangeTriggerFlag.Matricies; } }
            public bool Editors { get { return (Flags & ChangeTriggerFlag.Editors) == ChangeTriggerFlag.Editors; } }
            public bool Spans { get { return (Flags & ChangeTriggerFlag.Spans) == ChangeTriggerFlag.Spans; } }
            public bool IsMatch(string binding)
            {
                return substring == null ? string.IsNullOrEmpty(binding) : (binding != null && binding.Contains(substring));
            }
        }
    }
}
