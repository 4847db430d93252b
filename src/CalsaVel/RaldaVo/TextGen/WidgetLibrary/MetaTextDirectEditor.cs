/*
 * Lets the user edit the text blocks of an attached Titler directly on the preview canvas. The
 * constructor loads a skin, hooks the viewport and overlay draw handlers, and subscribes to mouse,
 * keyboard, focus and IME events. BeginInput starts an edit session: it creates an EditState,
 * switches the activation tags from transform to edit, takes focus and IME input, then dims the
 * other blocks and animates the edited block's render strength. EndInput reverses these steps and
 * removes the block if its text ended up empty. The edit field is the shared session state, and
 * the input handlers act only while it is non-null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Buffer;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.GraphicsMatrix;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using static CalsaVel.RaldaVo.TextGen.CoreGraphics.Timeline;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;


namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    public partial class MetaTextDirectEditor : CalsaVel.RaldaVo.TextGen.CoreUI.Editor
    {
        // "components"
        private ImageLock imageLayer;
        private CanvasNode dragItem;
        private PointD dragAnchor;
        private bool selectedOnMouseDown;

        // "model data"
        private EditState edit;
        /// <summary>
        /// UpdateTitleSafeArea reads SafeArea from this to place the unsafe-area frame.
        /// </summary>
        private Titler.Preferences preferences;
        /// <summary>
        /// SlideAnimation animates this object's OffsetX and OffsetY. KeepPointVisible divides
        /// pixel offsets by its UnitScaler to convert them into offset units.
        /// </summary>
        private RenderSettings settings = new RenderSettings(1.0, 1.0, 1.0, 0.84);
        private double aspect = 16.0 / 9.0;

        // "input processing"
        private CharacterPalette externalInput;
        /// <summary>
        /// EndInput clears this when it points at a block being deleted, so nothing keeps a
        /// reference to the removed node.
        /// </summary>
        private Hit hit = new Hit();

        // "rendering"
        private ValueRow cursorBlink;
        private List<CalsaVel.RaldaVo.TextGen.CoreUI.Editor> onScreenEditors = new List<CalsaVel.RaldaVo.TextGen.CoreUI.Editor>();
        /// <summary>
        /// The timeline animates this through the CursorOpacity property, by name, with this editor
        /// as the target.
        /// </summary>
        private double cursorOpacity = 1.0;
        private MetaTextSpanProperties spanProperties = new MetaTextSpanProperties("Arial", MetaTextSpanProperties.FontStyleEnum.Regular, MetaTextSpanProperties.FontWeightEnum.Normal, 2.0);

        // "UI controls"
        private Zoomer zoomer;
        private ViewPanner panner;
        /// <summary>
        /// When set, EndInput marks the edited node as selected and clears the flag.
        /// </summary>
        private bool newTextEntry; // used to solve issues of new entry's default selection state
        private CharacterPalette.CharacterEntry externalCharacterInput = new CharacterPalette.CharacterEntry(string.Empty, string.Empty, ' ');
        private Dictionary<string, Check> toolbarButtons; // connect toolbar button nodes for display state update
        private Dictionary<string, Check> transportButtons; // connect transport button nodes for display state update

        private bool imageLayersDisabled;

        /// <summary>
        /// A null or empty skin falls back to the built-in "#metatextdirect.xml" skin.
        /// </summary>
        public MetaTextDirectEditor(CalsaVel.RaldaVo.TextGen.CoreUI.StyleSheet stylesheet, string skin)
            : base(stylesheet, (skin == null) || (skin == string.Empty) ? "#metatextdirect.xml" : skin)
        {
            // Any of these skin lookups may return null, so each hookup below is guarded.
            CanvasNode viewport = (CanvasNode)Skin.FindChildById("viewport");
            CanvasNode overlay = (CanvasNode)Skin.FindChildById("overlay");
            TextNode editModeText = (TextNode)Skin.FindChildById("editmode_text");

            if (viewport != null)
                viewport.Draw += viewport_Draw;

            if (overlay != null)
                overlay.Draw += overlay_Draw;

            // make sure edit mode message gets displayed in the current locale language
            if (editModeText != null)
                editModeText.Text = ResManager.GetDisplayString(typeof(MetaTextDirectEditor), editModeText.Text);

            DimensionChanged += MetaTextDirectEditor_DimensionChanged;
            BeginDrag += MetaTextDirectEditor_BeginDrag;
            Drag += MetaTextDirectEditor_Drag;
            EndDrag += MetaTextDirectEditor_EndDrag;
            ClickEx += MetaTextDirectEditor_ClickEx;
            KeyDown += MetaTextDirectEditor_KeyDown;
            MouseDown += MetaTextDirectEditor_MouseDown;
            MouseUp += MetaTextDirectEditor_MouseUp;
            DoubleClick += MetaTextDirectEditor_DoubleClick;

            // UpdateTitleSafeArea reads preferences.SafeArea, so it runs after the preferences are
            // assigned. Passing false skips ApplyLayoutChange during construction.
            Preferences = new Titler.Preferences();
            UpdateTitleSafeArea(false);

            TabStop = true;
            ImeCompositionStart += MetaTextDirectEditor_ImeCompositionStart;
            ImeCompositionChange += MetaTextDirectEditor_ImeCompositionChange;
            ImeCompositionEnd += MetaTextDirectEditor_ImeCompositionEnd;
            KeyPress += MetaTextDirectEditor_KeyPress;
            FocusChanged += MetaTextDirectEditor_FocusChanged;
            ImeGetCandidateWindowPosition += MetaTextDirectEditor_ImeGetCandidateWindowPosition;
        }

        /// <summary>
        /// needed to achieve share cursor blinking animation between multiple editors...
        /// </summary>
        public double CursorOpacity
        {
            get { return cursorOpacity; }
            set { cursorOpacity = value; }
        }

        public event SelectionChangeHandler SelectionChanged;

        public event TextBlockChangeHandler TextBlockAdded;
        public event TextBlockChangeHandler TextBlockDeleted;
        public event MetaTextNode.EditContext.EditNotifyHandler TextBlockEdited;

        public event TextBlockEditSessionHandler TextBlockEditBegin;
        public event TextBlockEditSessionHandler TextBlockEditEnd;

        public event TransportCommandHandler TransportCommand;

        #region "settings"
        /// <summary>
        /// Returns null when no Titler is attached. OpacityAnimation and EndInput use the list
        /// without checking for null.
        /// </summary>
        private List<MetaTextNode> AttachedNodes
        {
            get
            {
                Titler titler = (Titler)AttachedProperty;
                return titler == null ? null : titler.MetaTextNodes;
            }
        }
        #endregion

        #region "animations"
        /// <summary>
        /// Adds a timeline row that eases the node's CascadingRenderStrength to target over
        /// duration seconds, starting now, with a smooth-step ramp. Every step calls
        /// RenderStrengthChanged. The row is returned so that EndInput can attach a completion
        /// callback to it.
        /// </summary>
        private Row RenderStrengthAnimation(MetaTextNode node, double target, double duration)
        {
            WidgetHost host = WidgetHost;
            double now = host.AnimationTime;
            ValueRow row = (ValueRow)host.AnimationTimeline.AddRow(node, "CascadingRenderStrength", true);
            row.Initialize("fade", null, new Block(now, duration, 1, new Ramp(target, Ramp.Shape.SmoothStep),
                Block.CombineMode.Initial), true, true, new _invalidate(RenderStrengthChanged));

            // When animating back to full strength, a node with LineSpacingScaler below 1 delays
            // refreshing the on-screen editors until the row is removed. Any other node refreshes
            // them immediately.
            if (Macro.IsWithinEpsilon(target, 1))
            {
                if (node.LineSpacingScaler < 1)
                    row.RemoveNotify += RenderStrengthRemoved;
                else
                    UpdateOnScreenEditors(false);
            }

            return row;
        }
        /// <summary>
        /// Fades OpacityAux on every attached node except the active one. BeginInput uses a target
        /// of 0.25 over 0.2 s to dim the others, and EndInput uses 1.0 over 0.1 s to restore them.
        /// </summary>
        private void OpacityAnimation(MetaTextNode active, double target, double duration)
        {
            List<MetaTextNode> nodes = AttachedNodes;
            WidgetHost host = WidgetHost;
            double now = host.AnimationTime;

            foreach (MetaTextNode n in nodes)
            {
                if (n != active)
                {
                    ValueRow row = (ValueRow)host.AnimationTimeline.AddRow(n, "OpacityAux", true);
                    row.Initialize("fade", null, new Block(now, duration, 1, new Ramp(target, Ramp.Shape.SmoothStep),
                        Block.CombineMode.Initial), true, true);
                }
            }
        }
        /// <summary>
        /// Runs on every animation step, so the sub-node matrices follow the changing render
        /// strength before the redraw.
        /// </summary>
        private void RenderStrengthChanged()
        {
            UpdateSubNodeMatrices();
            NotifyChange(null, ChangeDetails.Undefined);
        }
        private void RenderStrengthRemoved(Row row)
        {
            UpdateOnScreenEditors(false);
        }
        #endregion

        #region "edit session"
        /// <summary>
        /// Runs in this order: notify, swap tags, create the session, raise the event, then focus
        /// and IME. The animations come last, after edit exists, because KeepCursorVisible
        /// dereferences it.
        /// </summary>
        private void BeginInput(MetaTextNode node, int cursorPos, int selection)
        {
            NotifyChange(null, new ChangeDetails(ChangeDetails.CategoryEnum.AppData));
            ToggleActivationTags("transform", false);
            ToggleActivationTags("edit", true);

            // edit
            edit = new EditState(node, cursorPos, selection);
            edit.Changed += edit_Changed;
            edit.Edited += edit_Edited;

            if (TextBlockEditBegin != null)
                TextBlockEditBegin();

            // On-screen editors are dropped while text is being edited. RenderStrengthAnimation
            // restores them when the strength returns to 1.
            RemoveOnScreenEditors();

            ViewSettingsChanged(this);
            UpdateSpanProperties();

            // A press on the preview may have given it the focus already; the caret blink that a
            // focus change starts is then started here.
            if (WidgetHost.Focus == this)
                MetaTextDirectEditor_FocusChanged(this, true);
            WidgetHost.Focus = this;
            CoreUI.ImeManager.Instance.BeginInput(this);

            // Fades the edited block's render strength to 0 over 0.25 s and dims the others to
            // 0.25 opacity. The view then slides if the caret lies outside the safe margin.
            RenderStrengthAnimation(edit.Node, 0.0, 0.25);
            OpacityAnimation(edit.Node, 0.25, 0.2);
            KeepCursorVisible();
        }
        private void EndInput()
        {
            // Releases the modal widget that the external character palette holds.
            if (externalInput != null)
                WidgetHost.ModalWidget = null;

            Row last;

            // no data in new entry mode... remove the node
            if (edit.Node.TextSource.TextLength == 0)
            {
                List<MetaTextNode> nodeList = AttachedNodes;
                // The index is captured before removal, so TextBlockDeleted receives the position
                // the block had.
                int index = nodeList.IndexOf(edit.Node);

                nodeList.RemoveAt(index);
                if (TextBlockDeleted != null)
                    TextBlockDeleted(edit.Node, index);

                // Nothing may point at the removed node any more; the toolbar follows the cleared hit.
                if (hit.Node == edit.Node)
                    hit.Invalidate(true);
                UpdateToolbar();
                NotifyChange(ChangeDetails.Undefined);
            }

            if (TextBlockEditEnd != null)
                TextBlockEditEnd();

            // edit.Node is read here, before edit is cleared below. EndInput_Final runs only once
            // the render-strength row has finished and been removed.
            OpacityAnimation(edit.Node, 1.0, 0.1);
            last = RenderStrengthAnimation(edit.Node, 1.0, 0.25);
            last.RemoveNotify += EndInput_Final;

            if (newTextEntry)
            {
                edit.Node.Selected = true;
                newTextEntry = false;
            }

            // Clearing edit ends the session. From here on every input handler and helper that
            // checks edit does nothing.
            edit = null;
            CoreUI.ImeManager.Instance.EndInput();

            ToggleActivationTags("edit", false);
            ToggleActivationTags("transform", true);
        }
        /// <summary>
        /// Ends the session immediately, and only when node is the one being edited. It skips the
        /// animations, the empty-block removal and TextBlockEditEnd.
        /// </summary>
        public void EndEditForNode(MetaTextNode node)
        {
            if ((edit != null) && (edit.Node == node))
            {
                edit = null;
                NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.AppData));
                CoreUI.ImeManager.Instance.EndInput();

                ToggleActivationTags("edit", false);
                ToggleActivationTags("transform", true);
            }
        }

        /// <summary>
        /// This is the RemoveNotify callback for the final render-strength row, so AppData is
        /// announced only after the restore animation ends.
        /// </summary>
        private void EndInput_Final(Row row)
        {
            // deferred notification, to let all MetaText-nodes get stood down, before updating GCModel
            NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.AppData));
        }
        /// <summary>
        /// When cursorOnly is true, only the span properties and the repaint are refreshed.
        /// Otherwise the layout is rebuilt and a change is notified, and span properties are
        /// refreshed only if forced. In both cases the caret is kept in view, its blink is
        /// restarted and the palette popup is moved.
        /// </summary>
        private void edit_Changed(bool cursorOnly, bool forceUpdateSpanProperites)
        {
            if (!cursorOnly)
            {
                UpdateSubNodeMatrices();
                NotifyChange(this, ChangeDetails.Undefined);

                if (forceUpdateSpanProperites)
                    UpdateSpanProperties();
            }
            else
            {
                UpdateSpanProperties();
                Invalidate();
            }

            KeepCursorVisible();
            ResetCursorBlinkPhase();
            UpdateExternalEditorPosition();
        }
        private void edit_Edited(MetaTextNode node, MetaTextNode.EditContext.EditOperation editOp)
        {
            if (TextBlockEdited != null)
                TextBlockEdited(node, editOp);
        }

        /// <summary>
        /// Moves the external palette's popup to cursor[1], the second endpoint of the caret line.
        /// </summary>
        private void UpdateExternalEditorPosition()
        {
            if ((edit != null) && (externalInput != null))
            {
                PointF[] cursor = GetCursorPosition(edit.Node, edit.CursorPosition);

                Factory.UpdatePopupPosition(cursor[1]);
            }
        }
        #endregion

        #region "ui helpers"
        /// <summary>
        /// Animates the view offset to target over duration seconds with smooth-step ramps on the X
        /// and Y rows. Each step calls SlideAnimationChanged.
        /// </summary>
        private void SlideAnimation(PointD target, double duration)
        {
            WidgetHost host = WidgetHost;
            double now = host.AnimationTime;
            ValueRow row = (ValueRow)host.AnimationTimeline.AddRow(settings, "OffsetX", true);
            ValueRow row2 = (ValueRow)host.AnimationTimeline.AddRow(settings, "OffsetY", true);

            row.Initialize("xslide", null, new Block(now, duration, 1, new Ramp(target.X, Ramp.Shape.SmoothStep),
                Block.CombineMode.Initial), true, true, new _invalidate(SlideAnimationChanged));
            row2.Initialize("yslide", null, new Block(now, duration, 1, new Ramp(target.Y, Ramp.Shape.SmoothStep),
                Block.CombineMode.Initial), true, true, new _invalidate(SlideAnimationChanged));
        }
        private void SlideAnimationChanged()
        {
            ViewSettingsChanged(this);
            NotifyChange(null, ChangeDetails.Undefined);
        }

        /// <summary>
        /// Uses the midpoint of the caret's two endpoints. Requires an active edit session.
        /// </summary>
        private void KeepCursorVisible()
        {
            PointF[] cursor = GetCursorPosition(edit.Node, edit.CursorPosition);
            PointF cursorP2 = new PointF((cursor[0].X + cursor[1].X) / 2, (cursor[0].Y + cursor[1].Y) / 2);

            KeepPointVisible(cursorP2);
        }
        /// <summary>
        /// The margin is 15% of the mean of width and height. For 800x450 that is (800+450)/2*0.15
        /// = 93.75, giving an inner box of x 93.75..706.25 and y 93.75..356.25. A point at (750,
        /// 200) yields offset (-43.75, 0). The view then slides over 0.3 s to Offset plus that
        /// offset divided by UnitScaler.
        /// </summary>
        private void KeepPointVisible(PointF ptf)
        {
            RectangleF rect = new RectangleF(0, 0, Dimensions.Width, Dimensions.Height);
            float buffer = (rect.Width + rect.Height) / 2 * 0.15f;
            RectangleF rectBuff = rect;

            rectBuff.Inflate(-buffer, -buffer);
            if (!rectBuff.Contains(ptf))
            {
                PointD offset = new PointD(0, 0);

                if (ptf.X < rectBuff.Left)
                    offset.X = (rectBuff.Left - ptf.X);
                else if (ptf.X > rectBuff.Right)
                    offset.X = (rectBuff.Right - ptf.X);

                if (ptf.Y < rectBuff.Top)
                    offset.Y = (rectBuff.Top - ptf.Y);
                else if (ptf.Y > rectBuff.Bottom)
                    offset.Y = (rectBuff.Bottom - ptf.Y);

                SlideAnimation(settings.Offset + offset / settings.UnitScaler, 0.3);
            }
        }

        /// <summary>
        /// The safe area is applied symmetrically. A SafeArea of 0.1 sets left and top to 0.1 and
        /// right and bottom to 0.9.
        /// </summary>
        private void UpdateTitleSafeArea(bool applyLayoutChange)
        {
            CanvasNode unsafearea = (CanvasNode)Skin.FindChildById("unsafearea");

            if (unsafearea != null)
            {
                unsafearea.Box.ContentRectangle.Left.Value = preferences.SafeArea;
                unsafearea.Box.ContentRectangle.Right.Value = (1.0 - preferences.SafeArea);
                unsafearea.Box.ContentRectangle.Top.Value = preferences.SafeArea;
                unsafearea.Box.ContentRectangle.Bottom.Value = (1.0 - preferences.SafeArea);
                if (applyLayoutChange)
                    unsafearea.ApplyLayoutChange();
            }
        }
        /// <summary>
        /// Does nothing unless a session, a Titler and a SelectionChanged subscriber all exist, and
        /// the cursor maps to a span of a node that belongs to the Titler.
        /// </summary>
        private void UpdateSpanProperties()
        {
            if (edit != null)
            {
                Titler titler = (Titler)AttachedProperty;

                if (titler != null && SelectionChanged != null)
                {
                    int index;
                    int editSpan = edit.Node.TextSource.GetEditSpanIndex(edit.CursorPosition, edit.Selection, out index);
                    int NodeIndex = titler.MetaTextNodes.IndexOf(edit.Node);

                    if (editSpan >= 0 && NodeIndex >= 0)
                    {
                        // Kerning comes from the character at the cursor rather than the span,
                        // when such a character exists.
                        edit.Node.TextSource.ActiveSpanProperties = edit.Node.TextSource.Spans[editSpan].Properties.Clone();
                        MetaTextCharacterNode character = edit.Node.GetCharacterNode(edit.CursorPosition);

                        if (character != null)
                            edit.Node.TextSource.ActiveSpanProperties.Kerning = character.Kerning;

                        // This is a data-binding path to the edited node's ActiveSpanProperties.
                        // SelectionChanged receives it so bound property panels can follow the
                        // caret.
                        string id = "MetaTextNodes." + DataBinding.IndexPropertyString(typeof(MetaTextNode), NodeIndex) + ".TextSource.ActiveSpanProperties";
                        SelectionChanged(id, true);

                        if (externalInput != null)
                            externalInput.SetSpanProperties(edit.Node.TextSource.Spans[editSpan].Properties);
                    }
                }
            }
        }

        /// <summary>
        /// needed to achieve share cursor blinking animation between multiple editors...
        /// </summary>
        public void CursorInvalidate()
        {
            if (edit != null)
            {
                CanvasNode overlay = (CanvasNode)Skin.FindChildById("overlay");
                PointF[] cursor = GetCursorPosition(edit.Node, edit.CursorPosition);
                float minX = Math.Min(cursor[0].X, cursor[1].X), maxX = Math.Max(cursor[0].X, cursor[1].X) + 0.01f;
                float minY = Math.Min(cursor[0].Y, cursor[1].Y), maxY = Math.Max(cursor[0].Y, cursor[1].Y) + 0.01f;
                RectangleF ptf = new RectangleF(minX, minY, maxX - minX, maxY - minY);

                ptf.Inflate(6.0f, 6.0f);
                overlay.Invalidate(ptf);
            }
        }
        /// <summary>
        /// Moves the blink's first block to start 1 ms ago, which restarts the pulse from its
        /// beginning after every edit.
        /// </summary>
        private void ResetCursorBlinkPhase()
        {
            if ((edit != null) && (cursorBlink != null))
            {
                Block block = cursorBlink.BlockContainer.Children[0];

                block.Start = WidgetHost.AnimationTime - 1e-3;
            }
        }

        #endregion

        #region "event handlers for input"
        /// <summary>
        /// On gain, the blink starts 0.5 s later and runs for 240 s with 240.1 loops, so each pulse
        /// lasts about one second. On loss, the blink row is removed and a Metadata change is
        /// notified with the node at full render strength, after which the strength is restored.
        /// </summary>
        private void MetaTextDirectEditor_FocusChanged(Node node, bool gained)
        {
            WidgetHost host = WidgetHost;
            string variableName = "CursorOpacity";

            if (gained)
            {
                if (edit != null)
                {
                    double start = host.AnimationTime + 0.5;
                    double duration = 0.5 * 480;
                    ValueRow row = (ValueRow)host.AnimationTimeline.AddRow(this, variableName, true);

                    row.Initialize("fade", null, new Block(start, duration, 1, new PulseEvaluator()
                    {
                        StartValue = 1.0,
                        EndValue = 0.0,
                        Loops = duration / 1 + 0.1
                    }, Block.CombineMode.Initial), true, true, new _invalidate(CursorInvalidate));

                    cursorBlink = row;
                }
            }
            else
            {
                if (edit != null)
                {
                    MetaTextNode node2 = edit.Node;

                    host.AnimationTimeline.RemoveRow(this, variableName, false, true);

                    double cache = node2.CascadingRenderStrength;
                    node2.CascadingRenderStrength = 1.0;
                    NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Metadata));
                    node2.CascadingRenderStrength = cache;

                    cursorBlink = null;
                }
            }
        }
        /// <summary>
        /// Clears any composition text at the start of a new composition.
        /// </summary>
        private void MetaTextDirectEditor_ImeCompositionStart()
        {
            if (edit != null)
                edit.SetImeText(string.Empty, null, true, true, 0);
        }
        /// <summary>
        /// The candidate window goes at the left-most x and the lower y of the caret at the IME
        /// start position. Without a session it defaults to one third across the bottom edge.
        /// </summary>
        private void MetaTextDirectEditor_ImeGetCandidateWindowPosition(out PointF ptf)
        {
            if (edit != null)
            {
                PointF[] n = GetCursorPosition(edit.Node, edit.ImeStartPosition);

                ptf = new PointF(Math.Min(n[0].X, n[1].X), Math.Max(n[0].Y, n[1].Y));
            }
            else
                ptf = new PointF((float)(Dimensions.Width / 3.0), Dimensions.Height);
        }
        private void MetaTextDirectEditor_ImeCompositionChange(string composition, byte[] attribs, int cursor)
        {
            if (edit != null)
                edit.SetImeText(composition, attribs, true, false, cursor);
        }
        /// <summary>
        /// The composition preview is cleared first, so the committed result is inserted as
        /// ordinary text.
        /// </summary>
        private void MetaTextDirectEditor_ImeCompositionEnd(string result)
        {
            if (edit != null)
            {
                edit.SetImeText(string.Empty, null, false, false, 0);
                edit.Insert(result, true, true);
            }
        }

        /// <summary>
        /// Backspace is marked handled here without editing. Other control characters, except
        /// carriage return and tab, are left unhandled. Tab inserts five spaces.
        /// </summary>
        private void MetaTextDirectEditor_KeyPress(System.Windows.Forms.KeyPressEventArgs e)
        {
            if (edit != null)
            {
                char c = e.KeyChar;

                if (c == '\b') // backspace
                {
                    e.Handled = true;
                    return;
                }

                if (!char.IsControl(e.KeyChar) || e.KeyChar == '\r' || e.KeyChar == '\t')
                {
                    // treat tab as if multiple spaces were inserted...
                    string input = e.KeyChar == '\t' ? "     " : e.KeyChar.ToString();

                    edit.Insert(input, true, true);
                    e.Handled = true;
                }
            }
        }
        #endregion
    }
}
