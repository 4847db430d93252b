using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using static CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout.LayoutValue;
using static CalsaVel.RaldaVo.TextGen.CoreGraphics.Timeline;
using ScrollBar = CalsaVel.RaldaVo.TextGen.CoreUI.ScrollBar;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    /// <summary>
    /// TimelineEditor widget
    /// </summary>
    public class TimelineEditor : Editor, ITemporalEditor
    {
        /// <summary>
        /// Relative slice of the whole timeline that is on screen, as start and length in [0,1].
        /// The View setter keeps it inside [0,1].
        /// </summary>
        private Range view = new Range(0, 1);
        /// <summary>
        /// Height a maximized row returns to when it is restored. It is overwritten with the row's
        /// own height each time a row is maximized.
        /// </summary>
        private LayoutValue maximizeRestore = new LayoutValue(3.2, LayoutValue.UnitType.EmLengths);
        private DragItem dragItem;
        private CanvasNode dragNode;
        private bool manualHover;
        private PlayState playState;
        private Row maximizedRow;
        private RulerFormat rulerFormat;
        private bool recordAutomation = true;
        private List<RowEditor> rowEditors = new List<RowEditor>();
        private List<RowLabel> rowLabels = new List<RowLabel>();
        //Used for Background Smart Blinker
        private ValueRow cursorBlink;
        /// <summary>
        /// Shared anchor for every drag kind, so its unit depends on dragItem. For Cursor it is the
        /// cursor's ratio position, for RulerDrag the old view start, and for RowSplitter the label
        /// height in dragItemUnit. EditOperation also reuses it as the normalized time where a
        /// temporal edit began.
        /// </summary>
        private double dragAnchor;
        /// <summary>
        /// Unit of the label height captured at the start of a row splitter drag. The new height is
        /// converted back into this unit so the row keeps its layout type.
        /// </summary>
        private LayoutValue.UnitType dragItemUnit;
        private RangeEditor rangeBar;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="stylesheet">Stylesheet that contains the skin</param>
        /// <param name="skin">Root node of the skin</param>
        public TimelineEditor(StyleSheet stylesheet, string skin)
            : base(stylesheet, skin == null || skin == string.Empty ? "#timeline.xml" : skin)
        {
            // The drag handlers share dragItem, dragAnchor and dragNode. BeginDrag must always run
            // before Drag and EndDrag for those fields to be meaningful.
            BeginDrag += new BeginDragHandler(TimelineEditor_BeginDrag);
            Drag += new DragHandler(TimelineEditor_Drag);
            EndDrag += new EndDragHandler(TimelineEditor_EndDrag);
            MouseEnter += new MouseEnterHandler(TimelineEditor_MouseEnter);
            MouseLeave += new MouseLeaveHandler(TimelineEditor_MouseLeave);
            MouseDown += new MouseDownHandler(TimelineEditor_MouseDown);
            MouseUp += new MouseUpHandler(TimelineEditor_MouseUp);
            Subhittest += new SubHittestHandler(TimelineEditor_Subhittest);
            FocusChanged += new FocusHandler(TimelineEditor_FocusChanged);
            KeyPress += new KeyPressHandler(TimelineEditor_KeyPress);
            KeyDown += new KeyHandler(TimelineEditor_KeyDown);
            KeyDownContained += new ContainedKeyHandler(TimelineEditor_KeyDownContained);
            TabStop = true;
            // The play state needs a WidgetHost timer, so it is created in the HostChanged handler
            // rather than here.
            HostChanged += new Node.HostChangedHandler(TimelineEditor_HostChanged);

            //Enable DragDrop
            DropTarget = true;
            DragDropQuery += new DragDropQueryHandler(TimelineEditor_DragDropQuery);
            DragDropDrop += new DragDropHandler(TimelineEditor_DragDropDrop);
            DragDropEnter += new DragDropHandler(TimelineEditor_DragDropEnter);
            DragDropLeave += new DragDropLeaveHandler(TimelineEditor_DragDropLeave);
            DragDropOver += new DragDropHandler(TimelineEditor_DragDropOver);

            // The skin must contain "rulerticks" and "middlerows". Without them the casts or the
            // event hookups below throw during construction.
            CanvasNode ruler = (CanvasNode)Skin.FindChildById("rulerticks");
            ruler.PostDraw += new Node.DrawHandler(rulerTicks_PostDraw);

            CanvasNode middle = (CanvasNode)Skin.FindChildById("middlerows");
            middle.ScrollVisibilityChanged += new CanvasNode.ScrollVisibilityChangeHandler(middleRow_ScrollVisibilityChanged);

            //Keep track of the mouse state globally, so we know when to turn off the Smart Blinkers
            GlobalMouseDownHook += new MouseDownHook(Widget_GlobalMouseDownHook);
            GlobalMouseUpHook += new MouseUpHook(Widget_GlobalMouseUpHook);
        }

        private void Widget_GlobalMouseDownHook(Widget widget, Node hit, bool right)
        {
            MuteCursorBlink(true);
        }

        private void Widget_GlobalMouseUpHook()
        {
            MuteCursorBlink(false);
        }

        /// <summary>
        /// Keeps the header row and the overlay aligned with the rows beneath them. When the
        /// vertical scrollbar appears, both are narrowed by its width, and when it hides the offset
        /// returns to zero.
        /// </summary>
        private void middleRow_ScrollVisibilityChanged(bool visible, double width, LayoutValue.UnitType unit)
        {
            CanvasNode toprow = (CanvasNode)Skin.FindChildById("toprow");
            CanvasNode timeline = (CanvasNode)Skin.FindChildById("timelineoverlay");
            // A hidden scrollbar takes no space, so the reported width is ignored and the offset
            // is set to 0.
            if (!visible)
            {
                width = 0;
            }
            toprow.Box.ContentRectangle.Width.Offset = -width;
            toprow.Box.ContentRectangle.Width.OffsetType = unit;
            toprow.ApplyLayoutChange();

            timeline.Box.ContentRectangle.Right.Offset = -width;
            timeline.Box.ContentRectangle.Right.OffsetType = unit;
            timeline.ApplyLayoutChange();
        }

        /// <summary>
        /// Current cursor (play head) position
        /// </summary>
        public double CursorPosition
        {
            get
            {
                // Returns 0 until a host has been assigned, because playState is only created in
                // the HostChanged handler.
                if (playState != null)
                {
                    return playState.PlayPosition;
                }
                return 0;
            }
        }

        /// <summary>
        /// This can run again for each new host. Each run builds a fresh PlayState, and the Closing
        /// handler is removed before being added so it is attached to the host only once.
        /// </summary>
        private void TimelineEditor_HostChanged()
        {
            if (WidgetHost != null)
            {
                playState = new PlayState(
                    WidgetHost.GetManagedTimer(1.0, false, false, null));
                playState.synchObject = WidgetHost.Control;
                playState.Started += new PlayState.StartHandler(playState_Started);
                playState.Stopped += new PlayState.StopHandler(playState_Stopped);
                playState.Updated += new PlayState.UpdateHandler(playState_Updated);
                // Removing first keeps the handler from stacking up when the same host is assigned
                // more than once.
                WidgetHost.Closing -= TimelineEditor_WidgetHostClosing;
                WidgetHost.Closing += new WidgetHost.ClosingHandler(TimelineEditor_WidgetHostClosing);
            }
        }

        private void TimelineEditor_WidgetHostClosing()
        {
            if (playState != null)
            {
                playState.Shutdown();
            }
        }

        /// <summary>
        /// Issues a transport command
        /// </summary>
        /// <param name="cmd">Command to issue</param>
        public void IssueTransportCommand(TransportCommand cmd)
        {
            // Transport commands do nothing before a host exists. Without a bound timeline,
            // the commands that need its time or range do nothing either.
            if (playState != null)
            {
                bool wasPlaying = playState.Playing;

                Timeline timeline = AttachedTimeline;
                if (timeline == null && (cmd == TransportCommand.Play || cmd == TransportCommand.PlayFromStart || cmd == TransportCommand.End))
                    return;
                switch (cmd)
                {
                    case TransportCommand.Play:
                        {
                            // Stopping first mirrors the preview window: pressing Play while
                            // already playing restarts playback from the current time.
                            if (wasPlaying) // mimic preview window and force a stop, then play
                                playState.Stop(true);

                            // The second argument is the remaining length, not an end time. For
                            // example, with a 10 s range and the time at 4 s, 6 s are played.
                            playState.Play(timeline.Time, timeline.Range - timeline.Time, false);
                        }
                        break;

                    case TransportCommand.PlayFromStart:
                        {
                            // While playing, this only jumps back to 0 and playback continues.
                            // When stopped, it starts a full-range play from 0.
                            if (wasPlaying)
                            {
                                playState.Seek(0, true);
                            }
                            else
                            {
                                playState.Play(0, timeline.Range, false);
                            }
                        }
                        break;

                    case TransportCommand.Pause:
                        {
                            if (wasPlaying) playState.Stop(false);
                        }
                        break;

                    case TransportCommand.Stop:
                        {
                            if (wasPlaying) playState.Stop(true);
                        }
                        break;

                    case TransportCommand.Home:
                        {
                            playState.Seek(0, true);
                        }
                        break;

                    case TransportCommand.End:
                        {
                            // Seek comes before Stop(false) so that playback halts with the head
                            // parked at the end. Stop(false) is the same call Pause uses.
                            playState.Seek(timeline.Range, true);
                            playState.Stop(false);
                        }
                        break;
                }
            }
        }

        /// <inheritdoc />
        public void ForwardKeyDownEvents(KeyEventArgs e)
        {
            HandleKeyDown(e, true);
        }

        private void TimelineEditor_KeyDown(KeyEventArgs e)
        {
            HandleKeyDown(e, false);
        }

        /// <summary>
        /// A clicked block, curve point or keyframe keeps the focus, so Delete and Escape reach the
        /// timeline from inside it; the titler would forward them as outside keys, which ignore both.
        /// </summary>
        private void TimelineEditor_KeyDownContained(Widget focus, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Escape)
            {
                HandleKeyDown(e, false);
                e.Handled = true;
            }
        }

        /// <summary>
        /// external is true when keys are forwarded from another window. Those keystrokes only
        /// drive transport and cursor movement; Escape, Delete and zooming respond only when this
        /// widget has the keys itself.
        /// </summary>
        private void HandleKeyDown(KeyEventArgs e, bool external)
        {
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    if (!external)
                    {
                        DeselectAll(null);
                    }
                    break;

                case Keys.Delete:
                    if (!external)
                    {
                        // Delete needs no drag distance, so the ref deltas are throwaway zeros.
                        double dummy = 0;
                        double ydummy = 0;
                        // A OneShot stage runs begin and apply in one call, so every row editor
                        // deletes its selected blocks at once.
                        EditOperation(TemporalEdit.Delete, EditStage.OneShot, 0, ref dummy, ref ydummy);
                        NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Changed));
                    }
                    break;

                case Keys.Space:
                    if (playState != null)
                    {
                        IssueTransportCommand(playState.Playing ? TransportCommand.Stop
                            : e.Shift ? TransportCommand.PlayFromStart : TransportCommand.Play);
                    }
                    break;

                case Keys.Enter:
                    IssueTransportCommand(TransportCommand.Pause);
                    break;

                case Keys.Home:
                    IssueTransportCommand(TransportCommand.Home);
                    break;

                case Keys.End:
                    IssueTransportCommand(TransportCommand.End);
                    break;

                // PageUp and PageDown move by a tenth of the visible span. For example, a 10 s
                // range and a view length of 0.5 give a 0.5 s step.
                case Keys.PageUp:
                    SetCursorPosition(CursorPosition - .1 * Range * view.Length);
                    e.Handled = true;
                    break;

                case Keys.PageDown:
                    SetCursorPosition(CursorPosition + .1 * Range * view.Length);
                    e.Handled = true;
                    break;

                // Left and Right move by one ruler pixel in seconds: Range / width × view.Length.
                // For example, 10 s, 500 px and a view length of 0.5 give 0.01 s. This requires
                // rangeBar, which only exists once a data context has been bound.
                case Keys.Left:
                    SetCursorPosition(CursorPosition - 1 * Range / rangeBar.Dimensions.Width * view.Length);
                    e.Handled = true;
                    break;

                case Keys.Right:
                    SetCursorPosition(CursorPosition + 1 * Range / rangeBar.Dimensions.Width * view.Length);
                    e.Handled = true;
                    break;

                case Keys.Up:
                    if (!external)
                    {
                        // Zooms around the cursor's position as a fraction of the whole range. Up
                        // uses +50 and Down uses −50.
                        rangeBar.Zoom(CursorPosition / Range, 50);
                        e.Handled = true;
                    }
                    break;

                case Keys.Down:
                    if (!external)
                    {
                        rangeBar.Zoom(CursorPosition / Range, -50);
                        e.Handled = true;
                    }
                    break;
            }
        }

        private void TimelineEditor_KeyPress(KeyPressEventArgs e)
        {
        }

        /// <summary>
        /// Default behavior for MouseWheel message
        /// </summary>
        /// <param name="hit">Hit node</param>
        /// <param name="delta">Wheel movement</param>
        /// <param name="ptf">Position</param>
        /// <returns>true if message is handled</returns>
        public override bool OnMouseWheel(CanvasNode hit, int delta, PointF ptf)
        {
            // Wheel input over the row labels scrolls the row stack vertically. Anywhere else it
            // goes to the range bar, which scrolls or zooms time.
            CanvasNode label = (CanvasNode)Skin.FindChildById("label");
            CanvasNode labelEmpty = (CanvasNode)Skin.FindChildById("label_empty");
            if (hit.IsDescendantOf(label) || hit == labelEmpty)
            {
                // if entire row stack isn't scrolled, we need to forward
                // the mouse wheel event to it
                base.OnMouseWheel((CanvasNode)Skin.FindChildById("middlerows"), delta, ptf);
                return true;
            }

            RangeEditor editor = (RangeEditor)Skin.FindChildById("scrollview");
            // The point is converted into the range editor's own coordinates before it is
            // forwarded.
            return editor.OnMouseWheel(null, delta, editor.Convert(ptf, (uint)CoordinateSpace.SimulCast, this));
        }

        /// <summary>
        /// Invalidates only when the muted state really changes, which avoids repaint churn from
        /// repeated mouse hooks.
        /// </summary>
        private void MuteCursorBlink(bool mute)
        {
            if (cursorBlink != null && cursorBlink.Muted != mute)
            {
                cursorBlink.Muted = mute;
                Invalidate();
            }
        }

        /// <summary>
        /// On gaining focus, this attaches a looping opacity pulse to the cursor line. On losing
        /// focus it removes the pulse row again, so only a focused timeline blinks.
        /// </summary>
        private void TimelineEditor_FocusChanged(Node node, bool gained)
        {
            WidgetHost host = WidgetHost;
            CanvasNode cursor = (CanvasNode)Skin.FindChildById("cursorline");
            if (gained)
            {
                //Kick off a blinker cycle for the focus change
                cursor.AddEffect("Opacity", null);
                // The blink starts half a second ahead of the current animation time. This smooths
                // over values skipped while the effect starts up.
                double timeOffset = host.AnimationTime + 0.5; //Account for transition effect (for smoothness) ~value skipping that happens when starting this blinker 
                double duration = 240;
                ValueRow row = (ValueRow)host.AnimationTimeline.AddRow(cursor, "Effects.[\"Opacity\"].Value", true, false);

                PulseEvaluator evaluator = new PulseEvaluator();
                evaluator.StartValue = 1;
                evaluator.EndValue = 0;
                // One loop per second of the 240 s block, plus 0.1, gives 240.1 loops. The pulse
                // therefore does not run out before the block ends.
                evaluator.Loops = (duration / 1) + .1; //Make sure we have enough cycles
                row.Initialize("fade", null, new Block(timeOffset, duration, 1d, evaluator, Block.CombineMode.Join), true, true, cursor.InvalidationDelegate);
                cursorBlink = row;
            }
            else
            {
                host.AnimationTimeline.RemoveRow(cursor, "Effects.[\"Opacity\"].Value", false, true);
                cursorBlink = null;
            }
        }

        /// <summary>
        /// Draw focus rectangle
        /// </summary>
        /// <param name="gs">State settings</param>
        protected override void DrawFocus(GraphicsState gs)
        {
            RectangleNode rect = new RectangleNode();
            RectangleF rf = RectangleF;
            rf.Inflate(2, 2);
            rect.RectangleF = rf;
            rect.Visible = true;
            rect.Style = new ShapeNodeStyle(Color.FromArgb(0, 89, 104, 130), Color.FromArgb(168, 89, 104, 130), 1);
            rect.OnDraw(gs);
        }

        /// <summary>
        /// Remaps hit nodes so the drag handlers see a small set of ids. The cursor line and head
        /// act as "cursor", and empty row and client areas act as the "rulerscrub" strip, so
        /// clicking or dragging there scrubs.
        /// </summary>
        private Node TimelineEditor_Subhittest(Node subnode, bool dragDropTest)
        {
            CanvasNode client = (CanvasNode)Skin.FindChildById("client");

            // During a drag-and-drop test, the bare client area is accepted as a target before any
            // remapping happens.
            if (dragDropTest)
            {
                // permit anywhere in client area to be a dragdrop target
                if (client == subnode) return subnode;
            }

            if (subnode.Id == "cursorline" || subnode.Id == "cursorhead")
            {
                subnode = Skin.FindChildById("cursor");
            }
            else
            {
                if (subnode is RowEditor || subnode == client)
                {
                    subnode = Skin.FindChildById("rulerscrub");
                }
            }

            return subnode;
        }

        /// <inheritdoc />
        public override bool IsSupportedType(Type type)
        {
            // Compares by full type name instead of by type identity.
            return type.FullName == typeof(Timeline).FullName;
        }

        /// <inheritdoc />
        public bool RootTemporalEditor
        {
            get { return true; }
        }

        /// <inheritdoc />
        public void DeselectAll(object skip)
        {
            foreach (RowEditor editor in rowEditors)
            {
                if (editor != skip)
                {
                    editor.DeselectAll(skip);
                }
            }
        }

        /// <inheritdoc />
        public void SetTimeSelection(double start, double length)
        {
        }

        /// <inheritdoc />
        public void EditOperation(TemporalEdit edit, EditStage editStage, double anchorT, ref double delta, ref double deltaY)
        {
            // Begin records the anchor time. Measure may adjust delta before it is passed to each
            // row editor, so all rows move by the same snapped amount.
            if (editStage == EditStage.Begin)
            {
                dragAnchor = anchorT;
            }
            else if (editStage == EditStage.Measure)
            {
                // clamp cursor drags to default timelines and snap to original lock in point
                bool shiftKey = (WidgetHost.ModifierKeys & Keys.Shift) != 0;
                // Holding Shift turns off snapping to the play head.
                if (!shiftKey)
                {
                    CanvasNode ruler = (CanvasNode)Skin.FindChildById("rulerticks");
                    double position = CursorPosition / Range;
                    // The snap tolerance is 8 ruler pixels, expressed as a fraction of the whole
                    // timeline. For example, a view length of 0.5 on an 800 px ruler gives 0.005.
                    double epsilon = 8 * view.Length / ruler.Dimensions.Width;

                    // When the dragged point comes within tolerance of the play head, delta is
                    // rewritten so the point lands exactly on the cursor.
                    if (Macro.IsWithinEpsilon(dragAnchor + delta, position, epsilon))
                    {
                        delta = position - dragAnchor;
                    }
                }
            }

            foreach (RowEditor editor in rowEditors)
            {
                editor.EditOperation(edit, editStage, anchorT, ref delta, ref deltaY);
            }
        }

        /// <summary>
        /// Don't call this unless you want to update the row labels
        /// </summary>
        public void UpdateLabelDescriptions()
        {
            foreach (RowLabel label in rowLabels)
            {
                label.UpdateDescription();
            }
        }

        /// <summary>
        /// A left press on the scrub strip clears selections and jumps the play head to the click.
        /// The seek updates immediately only when playback is stopped.
        /// </summary>
        private void TimelineEditor_MouseDown(Node hit, Widget.MouseState ms)
        {
            if (hit.Id == "rulerscrub" && ms.LeftButton)
            {
                DeselectAll(null);

                CanvasNode scrubber = (CanvasNode)hit;
                PointF ptf = hit.Convert(new PointF(ms.XFloat, ms.YFloat), (uint)CoordinateSpace.SimulCast, this);
                // ptf.X / width is a fraction of the visible strip, so it is mapped through the
                // current view into seconds.
                playState.Seek(NormalizedValueToTime(ptf.X / scrubber.Dimensions.Width), !playState.Playing);
                ToggleActivationTags("cursorhover", true);
                // This records that the hover tag was forced on by the press, so MouseUp knows to
                // clear it.
                manualHover = true;
            }
            else
            {
                manualHover = false;
            }
            //Get mouse state down to background smart blinker
            if (cursorBlink != null)
            {
                cursorBlink.Muted = true;
            }
        }

        private void TimelineEditor_MouseUp()
        {
            if (manualHover)
            {
                ToggleActivationTags("cursorhover", false);
            }

            //Get mouse state down to background smart blinker
            if (cursorBlink != null)
            {
                cursorBlink.Muted = false;
            }
        }

        private void TimelineEditor_MouseLeave()
        {
            ToggleActivationTags("cursorhover", false);
        }

        private void TimelineEditor_MouseEnter(Node hit)
        {
            if (hit.Id == "cursor")
                ToggleActivationTags("cursorhover", true);
        }

        /// <summary>
        /// Return the duration of the underlying timeline
        /// </summary>
        public double Range
        {
            // The result is always a positive, finite duration in seconds. An infinite timeline is
            // treated as ending 5 s after its last change, and with no timeline the value is 1, so
            // divisions by Range stay finite.
            get
            {
                Timeline timeline = AttachedTimeline;
                if (timeline != null)
                {
                    if (double.IsInfinity(timeline.Range))
                    {
                        return timeline.LastChangeTime + 5;
                    }
                    return timeline.Range;
                }
                return 1;
            }
        }

        /// <summary>
        /// Formats timestamps
        /// </summary>
        public interface TimecodeFormatter
        {
            /// <summary>
            /// Converts a double float number of seconds into the output format you request.
            /// </summary>
            /// <param name="time">Time to convert</param>
            /// <param name="format">Ruler Format in which to convert</param>
            /// <param name="truncateDecimal">Truncate any decimal value when converting the timecode</param>
            /// <returns></returns>
            string Convert(double time, RulerFormat format, bool truncateDecimal);

            /// <summary>
            /// Time to convert
            /// </summary>
            /// <param name="timecode">Text to convert to a double float number of seconds</param>
            /// <param name="format">Ruler Format in which to convert</param>
            /// <returns></returns>
            double Convert(string timecode, RulerFormat format);

            /// <summary>
            /// Returns calculation to optimal time ruler spacing given provided input values
            /// </summary>
            /// <param name="format">Ruler Format</param>
            /// <param name="minimumTime">Minimum time</param>
            /// <param name="timeToPixelScaler"></param>
            /// <param name="major"></param>
            /// <param name="minorTicks"></param>
            /// <param name="fpsQuantize"></param>
            /// <param name="truncateDecimal"></param>
            void GetRecommendedRulerSpacing(RulerFormat format, double minimumTime, double timeToPixelScaler, out double major, out uint minorTicks, out double fpsQuantize, out bool truncateDecimal);
        }

        /// <summary>
        /// Handles drawing ruler for the timeline
        /// </summary>
        public class RulerFormat
        {
            /// <summary>
            /// Ruler formats
            /// </summary>
            public enum Format
            {
                SFPOSFMT_SAMPLES = 0,  // Position given as number of audio samples
                SFPOSFMT_TIME = 1,  // Position given as a time value in seconds. Not recommended for most UI. Use METRIC instead.
                SFPOSFMT_TIME_METRIC = 2,  // Position given a time in seconds with more Metric like values for time markers. Helps provide consistent viewing across all timelines.
                SFPOSFMT_FRAMES = 3,  // Position given as a frame number
                SFPOSFMT_FRAMES_METRIC = 4,  // Position given as a frame number with more Metric like values. Helps provide consistent viewing across all timelines.
                SFPOSFMT_MUSIC_TIME = 5,  // Position given as a Beats, Ticks value. (Also SFPOSFMT_BEATS)
                SFPOSFMT_BEATS = 5,  // Synonym for SFPOSFMT_MUSIC_TIME.
                SFPOSFMT_SMPTE_NONDROP = 6,  // Position given as SMPTE time code (HH:MM:SS:FF) in NonDrop Frame format.
                SFPOSFMT_SMPTE_NONDROP_30 = 7,  // Position given as SMPTE time code (HH:MM:SS:FF) in NonDrop Frame format. Locked at 30000/1001 fps.
                SFPOSFMT_SMPTE_DROP = 8,  // Position given as SMPTE time code (HH:MM:SS:FF) in Drop Frame format. Locked at 30000/1001 fps.
                SFPOSFMT_SMPTE_EBU = 9,  // Position given as SMPTE time code (HH:MM:SS:FF) in 25 frames per second NonDrop Frame format. Locked at 25 fps.
                SFPOSFMT_SMPTE_FILMSYNC = 10, // Position given as SMPTE time code (HH:MM:SS:FF) in 24 frames per second NonDrop Frame format. Locked at 1000/41.708333333333 fps.
                SFPOSFMT_NANOTIME = 11, // Position given as a time value in nanoseconds. Not recommended for most UI. Use METRIC instead.
                SFPOSFMT_MICROSEC = 12, // Position given as a time value in microseconds. Not recommended for most UI. Use METRIC instead.
                SFPOSFMT_MUSIC_TIME_LENGTH = 13, // Length given as a count of Beats, Ticks.
                SFPOSFMT_MUSIC_TIME_METRIC = 14, // Position and Length given as bars and beats for 4/4 music. Helps provide consistent viewing across all timelines.
                SFPOSFMT_FEETANDFRAMES_16MM = 15, // Position given as a time code in feet and frames using 16mm film pulldown. 
                SFPOSFMT_FEETANDFRAMES_35MM = 16, // Position given as a time in feet ad frames using 35mm film pulldown.
                SFPOSFMT_CDTIME = 17, // Position and Length given in Red Book Audio CD format. MM:SS::FF where FF is 1/75 of a second
                SFPOSFMT_SMPTE_FILMSYNC_IVTC = 18, // Position and Length given as SMPTE time code (HH:MM:SS:FF) in 30 frames per second NonDrop Frame IVTC-ed from 24p
                SFPOSFMT_TIME_COMPACT_TO_MINUTES = 19, // Position and Length given as time format where only the minutes are labeled on the ruler.
                UNDEFINED_FORMAT = 1000

            }

            /// <summary>
            /// Formatter for displaying ruler timecode
            /// </summary>
            public TimecodeFormatter Formatter { get => formatter; set => formatter = value; }

            private Format eFormat = Format.UNDEFINED_FORMAT;
            private double dSampleRate;
            private double dFrameRate;
            private double dTempo;
            private int beatValue;
            private int beatsPerMeasure;
            private int ticksPerBeat;
            private TimecodeFormatter formatter;

            /// <summary>
            /// Constructor for RulerFormat that doesn't need arguments
            /// </summary>
            public RulerFormat()
            {
            }

            /// <summary>
            /// Constructor for RulerFormat
            /// </summary>
            /// <param name="eFormat">The Format enumeration that sets the ruler format</param>
            /// <param name="dwSampleRate">Sample rate if format is set to samples.</param>
            /// <param name="dFrameRate">Framerate if format is set to frame.</param>
            /// <param name="dTempo">Tempo if format is set to time or BPM.</param>
            /// <param name="wBeatValue">Whole note duration if format is set to BPM. 4 = quarter notes, 8 = eighth notes, etc.</param>
            /// <param name="wBeatsPerMeasure">Number of beats per measure if format is set to 4 = 4/4, 6 = 6/8, etc.</param>
            /// <param name="cTicksPerBeat">Number of ticks per beat if format is set to 4 = 4/4, 6 = 6/8, etc.</param>
            public RulerFormat(int eFormat, uint dwSampleRate, double dFrameRate, double dTempo, short wBeatValue, short wBeatsPerMeasure, int cTicksPerBeat)
            {
                this.eFormat = (Format)eFormat;
                this.dSampleRate = dwSampleRate;
                this.dFrameRate = dFrameRate;
                this.dTempo = dTempo;
                this.beatValue = wBeatValue;
                this.beatsPerMeasure = wBeatsPerMeasure;
                this.ticksPerBeat = cTicksPerBeat;
            }

            /// <summary>
            /// Picks major spacing and minor tick count so that labels do not overlap. The spacing
            /// is measured using the widest label, the one for the full range.
            /// </summary>
            private void GetMajorAndMinorTicks(
                GraphicsState gs,
                TextNode textStyle,
                double screenRange,
                double visibleRange,
                double timeRange,
                out double major,
                out double fpsQuantize,
                out uint minorTicks,
                out bool truncate)
            {
                // Without a formatter, this falls back to a major tick every 1 unit with 10 minor
                // ticks, no quantizing, and no truncation.
                if (formatter == null)
                {
                    major = 1;
                    minorTicks = 10;
                    fpsQuantize = 0;
                    truncate = false;
                    return;
                }

                string warningString = formatter.Convert(timeRange, this, false) + "()";  //Parentheses are just to renders the string for display
                SizeF textSize = gs.Graphics.MeasureString(warningString, textStyle.Font);

                // Timeline seconds per screen pixel. For example, 0.5 visible × 10 s / 500 px =
                // 0.01 s per pixel.
                double unitsPerPixel = visibleRange * timeRange / screenRange;

                // A 60 px label at 0.01 s per pixel needs 0.6 s, which becomes 1.08 s after the
                // 1.8 factor.
                double minimumSpacing = textSize.Width * unitsPerPixel;
                minimumSpacing *= 1.8; //Add 80% breathing room around the text

                formatter.GetRecommendedRulerSpacing(this, minimumSpacing, 1 / unitsPerPixel, out major, out minorTicks, out fpsQuantize, out truncate);
            }

            /// <summary>
            /// Rounds a time to the nearest frame, so labels show whole frames. For example, at 30
            /// fps 1.02 s becomes 31/30 ≈ 1.0333 s. An fps of 0 or less leaves the time as it is.
            /// </summary>
            private double QuantizeTime(double time, double fps)
            {
                if (fps > 0.0000001)
                {
                    double t = System.Math.Round(time * fps);
                    time = t / fps;
                }
                return time;
            }

            /// <summary>
            /// Draws the ruler ticks and labels
            /// </summary>
            public void Draw(GraphicsState gs, SizeF dimensions, double start, double length, double timeRange, TextNode textStyle)
            {
                //start and length are relative ranges
                double largeDeltaT;
                double fpsQuantize;
                uint minorTicks;
                bool truncate;
                GetMajorAndMinorTicks(gs, textStyle, dimensions.Width, length, timeRange, out largeDeltaT, out fpsQuantize, out minorTicks, out truncate);

                // The major spacing as a fraction of the timeline. For example, 1 s on a 10 s
                // range gives 0.1.
                double normalLargeDeltaT = largeDeltaT / timeRange;

                // The first major tick is snapped down to a multiple of the spacing, so ticks line
                // up at whole steps even when the view starts mid-step.
                double i = System.Math.Floor(start / normalLargeDeltaT) * normalLargeDeltaT;

                // The loop count is ceil((start + length) / spacing). For example, a view of
                // 0.25–0.75 with a spacing of 0.1 gives 8.
                int max = (int)System.Math.Ceiling((start + length) / normalLargeDeltaT);

                using (Pen mainPen = new Pen(Color.FromArgb(180, 0, 0, 0), 1.5f))
                using (Pen minorPen = new Pen(Color.FromArgb(100, 0, 0, 0)))
                using (Brush textBrush = textStyle.Style.CreateFillBrush(textStyle))
                {
                    StringFormat textFormat = textStyle.GetFormat();
                    // Converts from timeline fractions to pixels. For example, 500 px / 0.5 gives
                    // 1000 px per unit.
                    double screenScaler = dimensions.Width / length;
                    // Pixel gap between minor ticks. It is 0 when minorTicks is 0, and in that
                    // case the inner loop draws nothing.
                    double scaleMinorTicks = minorTicks > 0 ? normalLargeDeltaT / minorTicks * screenScaler : 0;
                    float y1Major = dimensions.Height - (dimensions.Height / 2);
                    float y1Minor = dimensions.Height - (dimensions.Height / 4);

                    for (int c = 0; c < max; c++)
                    {
                        // label
                        float x1 = (float)((i - start) * screenScaler);
                        gs.Graphics.DrawLine(mainPen, x1, y1Major, x1, dimensions.Height);

                        // minor ticks
                        for (int j = 1; j < minorTicks; j++)
                        {
                            float x2 = (float)(x1 + j * scaleMinorTicks);
                            gs.Graphics.DrawLine(minorPen, x2, y1Minor, x2, dimensions.Height);
                        }

                        // text
                        if (formatter != null)
                        {
                            // Each label shows the absolute time of its tick, rounded to a frame
                            // when the formatter asked for quantizing.
                            string text = formatter.Convert(QuantizeTime(i * timeRange, fpsQuantize), this, truncate);
                            // The text box is one major step wide, which is the space the 1.8
                            // breathing factor reserved for it.
                            gs.Graphics.DrawString(text, textStyle.Font, textBrush, new RectangleF(x1, 0, (float)(normalLargeDeltaT * screenScaler), dimensions.Height), textFormat);
                        }

                        // next label pass
                        i += normalLargeDeltaT;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the visible part of the timeline as a relative range
        /// </summary>
        public Range View
        {
            get { return view; }
            // Every view change, including those from the range bar and ruler drags, passes
            // through here. The view is bounded to [0,1], listeners are told, and the cursor and
            // layout are refreshed.
            set
            {
                view = value.GetBoundAndPositiveRange(0, 1, 1);
                if (ViewChanged != null)
                {
                    ViewChanged();
                }
                UpdateCursorPosition();
                Skin.ApplyLayoutChange();

                if (rangeBar != null)
                {
                    // This pushes the new view back into the range bar. Its value binds to this
                    // "View" property.
                    rangeBar.ExternalUpdate("View");
                }
            }
        }

        /// <summary>
        /// Gets or sets the relative vertical scroll position for the editor
        /// </summary>
        public double VerticalScroll
        {
            get
            {
                // A maximized row fills the pane, so vertical scrolling reads as 0 and writes are
                // ignored.
                if (maximizedRow != null) return 0;

                CanvasNode scroller = (CanvasNode)Skin.FindChildById("middlerows");
                ScrollBar bar = (ScrollBar)scroller.FindChildById("scrollbar", false);
                if (bar != null && bar.Visible)
                {
                    return bar.Position;
                }

                return 0;
            }

            set
            {
                if (maximizedRow != null) return;

                CanvasNode scroller = (CanvasNode)Skin.FindChildById("middlerows");
                ScrollBar bar = (ScrollBar)scroller.FindChildById("scrollbar", false);
                if (bar != null && bar.Visible)
                {
                    bar.Position = value;
                }
            }
        }

        /// <summary>
        /// Converts a timeline time in seconds to a normalized value relative to the current view
        /// </summary>
        /// <param name="time">Time to convert</param>
        /// <returns>Normalized time</returns>
        public double TimeToNormalizedValue(double time)
        {
            // Converts seconds to a position within the visible view. For example, with a 10 s
            // range and a view of (0.2, 0.5), 4.5 s gives (0.45 − 0.2) / 0.5 = 0.5. Values outside
            // [0,1] are off-screen.
            return (time / Range - view.Start) / view.Length;
        }

        /// <summary>
        /// Converts a normalized [0..1] time value with a view relative value to absolute timeline time in seconds
        /// </summary>
        /// <param name="val">Time to convert</param>
        /// <returns>Absolute time</returns>
        public double NormalizedValueToTime(double val)
        {
            // The inverse of TimeToNormalizedValue. With the same numbers, 0.5 gives (0.25 + 0.2)
            // × 10 = 4.5 s.
            return (val * view.Length + view.Start) * Range;
        }

        private Timeline AttachedTimeline
        {
            get
            {
                // The timeline is read through this widget's binding on every access and is never
                // cached. It returns null when no data context is set.
                object dataContext = ActiveDataContext;
                if (dataContext != null)
                {
                    return (Timeline)DataBinding.GetProperty(dataContext, Binding);
                }
                return null;
            }
        }

        /// <summary>
        /// Gets or sets a value that controls if tweaks are stored or reject
        /// </summary>
        public bool RecordAutomation
        {
            get { return recordAutomation; }
            set { recordAutomation = value; }
        }

        /// <summary>
        /// Sets a format for drawing the ruler
        /// </summary>
        /// <param name="format">Flags specifying the format (samples, frames, time, ticks, etc.)</param>
        public void SetRulerFormat(RulerFormat format)
        {
            rulerFormat = format;
            Invalidate();
        }

        /// <summary>
        /// Sets the timeline length (default is seconds)
        /// </summary>
        /// <param name="length">Instantaneous rate (units are in the format)</param>
        public void SetRulerLength(double length)
        {
            Invalidate();
        }

        private void playState_Updated(double time)
        {
            // Timer ticks move the cursor to the playing time and scroll so it stays visible.
            double pos = TimeToNormalizedValue(time);

            ChangeCursorPos(pos);

            ScrollToShowCursor(time);
        }

        private void playState_Stopped()
        {
            MuteCursorBlink(false);
        }

        private void playState_Started()
        {
            MuteCursorBlink(true);
        }

        /// <summary>
        /// Repositions the cursor from the timeline's own time without writing that time back. That
        /// makes it safe to call from the View setter.
        /// </summary>
        private void UpdateCursorPosition()
        {
            Timeline timeline = AttachedTimeline;

            CanvasNode cursor = (CanvasNode)Skin.FindChildById("cursor");
            double pos = TimeToNormalizedValue(timeline.Time);
            // Only the ratio part changes. The existing pixel offset is carried over so the skin's
            // centring of the cursor is kept.
            cursor.Box.ContentRectangle.Left = new LayoutValue(pos, UnitType.Ratio, cursor.Box.ContentRectangle.Left.Offset, cursor.Box.ContentRectangle.Left.OffsetType);
        }

        private void ChangeCursorPos(double pos)
        {
            CanvasNode cursor = (CanvasNode)Skin.FindChildById("cursor");

            cursor.Box.ContentRectangle.Left = new LayoutValue(pos, UnitType.Ratio, cursor.Box.ContentRectangle.Left.Offset, cursor.Box.ContentRectangle.Left.OffsetType);
            // Unlike UpdateCursorPosition, this writes the time back into the timeline. Being a
            // round trip through the view, the written time matches pos.
            AttachedTimeline.Time = NormalizedValueToTime(pos);

            cursor.ApplyLayoutChange();
            cursor.Update(false);
            NotifyChange(ChangeDetails.Undefined);
        }

        /// <summary>
        /// On cancel, each drag kind is put back the way it was. The cursor returns to its anchor,
        /// and the other kinds replay Drag with a zero delta, which restores their anchored values.
        /// </summary>
        private void TimelineEditor_EndDrag(bool cancel)
        {
            if (cancel)
            {
                switch (dragItem)
                {
                    case DragItem.Cursor:
                        SetCursorPosition(NormalizedValueToTime(dragAnchor));
                        break;

                    case DragItem.RowSplitter:
                        TimelineEditor_Drag(new Point(0, 0), null); // send minimum split
                        break;

                    case DragItem.RulerDrag:
                        TimelineEditor_Drag(new Point(0, 0), null);
                        break;
                }
            }

            NotifyChange(ChangeDetails.Undefined);

            if (cursorBlink != null)
            {
                cursorBlink.Muted = false;
            }
        }

        /// <summary>
        /// ptDelta is the total offset from where the drag began, not the step since the last
        /// event. Each case therefore recomputes from dragAnchor.
        /// </summary>
        private void TimelineEditor_Drag(Point ptDelta, Widget.MouseState ms)
        {
            switch (dragItem)
            {
                case DragItem.Cursor:
                    {
                        CanvasNode ruler = (CanvasNode)Skin.FindChildById("rulerscrub");
                        // Pixel movement over the scrub strip is added to the cursor's anchored
                        // view position.
                        double tanchor = dragAnchor + ptDelta.X / ruler.Dimensions.Width;
                        SetCursorPosition(NormalizedValueToTime(tanchor));
                    }
                    break;

                case DragItem.RowSplitter:
                    {
                        LayoutValue height = new LayoutValue(dragAnchor, dragItemUnit);
                        // The anchored height is converted to pixels so the pixel delta can be
                        // added directly.
                        double emValue = height.GetValue(UnitType.Pixels, StyleSheet.EmSize, Dimensions.Height);
                        double emDelta = emValue + ptDelta.Y;

                        // Rows are at least 2 em tall. The upper bound works out to the widget's
                        // own height.
                        double min = 2 * StyleSheet.EmSize;
                        double max = emValue + Dimensions.Height - emValue;
                        LayoutValue newHeight = new LayoutValue(Macro.bound(emDelta, min, max), UnitType.Pixels);

                        RowLabel label = (RowLabel)dragNode;
                        RowEditor editor = FindRowEditor(label.AttachedRow);

                        // The height is stored back in the label's original unit. The editor gets
                        // a clone so the two rows cannot share one LayoutValue object.
                        label.Box.ContentRectangle.Height.Value = newHeight.GetValue(dragItemUnit, StyleSheet.EmSize, Dimensions.Height);
                        editor.Box.ContentRectangle.Height = label.Box.ContentRectangle.Height.Clone();

                        // Storing the height on the row makes it the default the next time the row
                        // editors are rebuilt.
                        label.AttachedRow.RowHeight = label.Box.ContentRectangle.Height.Value; //Save this to the attached row, so it's used as the default

                        CanvasNode i = (CanvasNode)Skin.FindChildById("label");
                        i.ApplyLayoutChange();
                        i.Update(false);
                    }
                    break;

                case DragItem.RulerDrag:
                    {
                        CanvasNode ruler = (CanvasNode)Skin.FindChildById("rulerticks");
                        // Dragging the ruler right moves the view earlier in time, like grabbing
                        // the timeline itself. Pixels are scaled by view.Length into timeline
                        // fractions.
                        double tanchor = dragAnchor - ptDelta.X / ruler.Dimensions.Width * view.Length;
                        // The start is bounded so the view never runs past either end of the
                        // timeline.
                        View = new Range(Macro.bound(tanchor, 0, 1 - view.Length), view.Length);
                    }
                    break;
            }
        }

        private void TimelineEditor_BeginDrag(Node hit)
        {
            dragItem = DragItem.None;
            // Pressing the scrub strip drags the cursor as well, anchored at the cursor's current
            // ratio position.
            if (hit.Id == "cursor" || hit.Id == "rulerscrub")
            {
                CanvasNode node = (CanvasNode)Skin.FindChildById("cursor");

                dragItem = DragItem.Cursor;
                dragNode = node;
                dragAnchor = node.Box.ContentRectangle.Left.Value;
            }
            else
            if (hit.Id == "rulerticks")
            {
                dragItem = DragItem.RulerDrag;
                dragAnchor = view.Start;
            }
            else
            if (hit is RowLabel && ((RowLabel)hit).Box.ContentRectangle.Height != null) // only parameter rows have a height to drag
            {
                dragItem = DragItem.RowSplitter;
                dragNode = (CanvasNode)hit;
                dragItemUnit = dragNode.Box.ContentRectangle.Height.Type;
                dragAnchor = dragNode.Box.ContentRectangle.Height.Value;
            }

            //Get mouse state down to background smart blinker
            if (cursorBlink != null)
            {
                cursorBlink.Muted = true;
            }
        }

        /// <summary>
        /// Parameter rows take their saved RowHeight in em; other row editors are 1.6 em. A label
        /// that is not a parameter row gets a null height, which leaves it to the skin. Odd and
        /// even shading comes from the running row index.
        /// </summary>
        private void ApplyAdditionalStyles(RowLabel label, RowEditor editor, int ixRow, Row row)
        {
            LayoutValue height = new LayoutValue(1, UnitType.Ratio);
            if (editor != null)
            {
                LayoutValue editorHeight = row.Type == Row.RowType.Parameter ? new LayoutValue(row.RowHeight, UnitType.EmLengths) : new LayoutValue(1.6, UnitType.EmLengths);
                editor.Box.ContentRectangle = new LayoutRectangle(height, editorHeight);
                editor.OddShading = (ixRow % 2) != 0;
                editor.ReadProtect = false;
            }

            if (label != null)
            {
                LayoutValue labelHeight = row.Type == Row.RowType.Parameter ? new LayoutValue(row.RowHeight, UnitType.EmLengths) : null;
                label.Box.ContentRectangle = new LayoutRectangle(height, labelHeight);
                label.OddShading = (ixRow % 2) != 0;
            }
        }

        /// <summary>
        /// This assumes the new editor has already been added as the last child of parent. Only the
        /// previous last child loses its "lastitem" tag; "firstitem" is set only when the parent
        /// holds a single child.
        /// </summary>
        private void ToggleFirstLastItemTags(CanvasNode parent, Editor editor)
        {
            // no other item, so it is firs and last
            if (parent.Children.Count == 1)
            {
                editor.ToggleActivationTags("firstitem", true);
                editor.ToggleActivationTags("lastitem", true);
                return;
            }

            // team this new item with previous one
            Editor previous = (Editor)parent.Children[parent.Children.Count - 2];
            previous.ToggleActivationTags("lastitem", false);
            editor.ToggleActivationTags("lastitem", true);
        }

        private RowEditor FindRowEditor(Row row)
        {
            foreach (RowEditor editor in rowEditors)
            {
                if (editor.AttachedRow == row)
                {
                    return editor;
                }
            }
            return null;
        }

        private RowLabel FindRowLabel(Row row)
        {
            foreach (RowLabel label in rowLabels)
            {
                if (label.AttachedRow == row)
                {
                    return label;
                }
            }
            return null;
        }

        // walk function
        private void PropertyUpdate(Row row, double time, params object[] args)
        {
            string binding = (string)args[0];
            Timeline timeline = (Timeline)args[1];
            ReferenceInteger instanceCount = (ReferenceInteger)args[2];

            //If this was initialized with a read-only or invalid bind, the property wont exist and cause a null ref in GetProperty lower down
            if (!row.IsDisabled(true) && row.Binding.Contains(binding))
            {
                // Normalize time access [0,1]
                double pos = 0;
                if (!row.IsMuted(true))
                {
                    Range relativeRange = row.GetRelativeRange(null, true);
                    // Converts timeline seconds into a position within the row's own span. For
                    // example, at 6 s on a 10 s timeline, a row covering (0.5, 0.25) gives (0.6 −
                    // 0.5) / 0.25 = 0.4. The result is clamped to [0,1], and muted rows always use
                    // 0.
                    pos = (time / Range - relativeRange.Start) / relativeRange.Length;
                    pos = Macro.bound(pos, 0, 1);
                }

                // Set it
                if (row.Type == Row.RowType.Parameter)
                {
                    ValueRow valueRow = (ValueRow)row;

                    //Wether we actually update the value or not
                    double value = 0;

                    // Keys are recorded only while automation is on and time is past 0. Otherwise
                    // the row is reset to its initial value.
                    if (recordAutomation && time > 0) //We're undoing or we're muting the row.
                    {
                        //Auto keyframing
                        if (valueRow.BlockContainer.Function != null && valueRow.BlockContainer.Function is IEditableCurve && !string.IsNullOrEmpty(binding))
                        {
                            IEditableCurve function = (IEditableCurve)valueRow.BlockContainer.Function;
                            double computedValue = valueRow.BlockContainer.Function.Evaluate(pos);
                            object tempValue = DataBinding.GetProperty(row.DataContext, row.Binding, typeof(double));
                            if (tempValue != null)
                            {
                                value = (double)DataBinding.GetProperty(row.DataContext, row.Binding, typeof(double));

                                // A key is added only when the property now differs from the curve
                                // by more than 1e-8. Unchanged values never add keys.
                                if (Macro.IsOutsideEpsilon(computedValue, value, 1e-08))
                                {
                                    int index = function.AddPointAt(pos);
                                    DataBinding.SetProperty(function.PointObject(index), function.ValueBinding, value);
                                }
                            }
                        }
                    }
                    else
                    {
                        valueRow.InitializeValue();
                        value = valueRow.InitialValue;
                    }
                    // The nominal range only grows so that it includes the current value. For
                    // example, (0, 1) with a value of 1.5 becomes (0, 1.5).
                    double start = System.Math.Min(valueRow.NominalRange.Start, value);
                    double end = System.Math.Max(valueRow.NominalRange.End, value);
                    valueRow.NominalRange = new Range(start, end - start);
                }
                else if (row.Type == Row.RowType.Keyframed)
                {
                    IRow value = ((KeyframeRow)row).KeyframeContainer;
                    // With automation off, keyframed rows are written at position 0 instead of the
                    // current position.
                    double computedPos = recordAutomation ? pos : 0;
                    object valueSource = DataBinding.GetProperty(row.DataContext, row.Binding);
                    if (valueSource != null)
                    {
                        object computedValue = IRowHelper.GetValue(value, computedPos);
                        if (!value.IsEquivalent(valueSource, computedValue))
                        {
                            IRowHelper.SetValue(value, valueSource, computedPos);
                        }
                    }
                }
                //If we're Root we don't have a replicated Editor, so try to find our matching row editor and just invalidate it to get the timeline scroll/cursor updated
                RowEditor editor = FindRowEditor(row);
                if (editor != null)
                {
                    editor.ExternalUpdate(binding);
                }

                // This counts matching rows, so the caller knows whether any row reacted.
                instanceCount.Value++;
            }
        }

        /// <inheritdoc />
        public override bool ExternalUpdate(string binding)
        {
            // if target vanishes or provided change is empty
            if (string.IsNullOrEmpty(binding) || binding == "RowContainer")
            {
                OnDataContextChange(false);
                Invalidate();
            }

            // start walk, and iterate through all rows with specific property aspects
            Timeline timeline = AttachedTimeline;
            if (binding == null || timeline == null)
            {
                return false;
            }
            ReferenceInteger instanceCount = new ReferenceInteger(0);
            // The walk passes the binding, timeline and counter as args, in the order
            // PropertyUpdate unpacks them.
            timeline.RowContainer.Walk(timeline.Time, new Row.NodeHandler(PropertyUpdate), Row.WalkOrder.Visual, binding, timeline, instanceCount);

            // invalidate rulers if there were any instances not skipped
            if (instanceCount.Value > 0)
            {
                Update(false);
            }
            return instanceCount.Value > 0;
        }

        /// <summary>
        /// Sets the cursor (playhead) position
        /// </summary>
        /// <param name="time">Position in seconds</param>
        public void SetCursorPosition(double time)
        {
            // The time is clamped to [0, Range], so keys and drags cannot move the head outside
            // the timeline. Before a host is set, playState is null and this call fails.
            time = Macro.bound(time, 0, Range);
            ScrollToShowCursor(time);
            playState.Seek(time, true);
        }

        /// <summary>
        /// Scroll the timebases so that cursor is visible
        /// </summary>
        public void ScrollToShowCursor(double time)
        {
            // Auto-scroll is skipped while the mouse is captured; otherwise the view would move
            // under an active drag.
            if (WidgetHost.HasCapture) return; // prevent scroll while drag in progress

            double pos = time / Range;
            if (pos < view.Start)
            {
                // The value passed is pos − 0.95 × view length. For example, with a view length of
                // 0.2 and pos 0.1 it is −0.09, so the cursor sits near the view's right edge.
                rangeBar.Scroll(pos - .95 * view.Length);
            }
            else
            if (pos > view.Start + view.Length)
            {
                // The value passed is pos − 0.05 × view length. For example, with a view length of
                // 0.2 and pos 0.5 it is 0.49, so the cursor sits just inside the view's left edge.
                rangeBar.Scroll(pos - .05 * view.Length);
            }
        }

        /// <summary>
        /// If an editor isn't visible with the given row, try and make it so
        /// </summary>
        /// <param name="row">Editor row </param>
        public void ScrollToShow(Row row)
        {
            foreach (RowEditor editor in rowEditors)
            {
                if (editor.AttachedRow == row)
                {
                    ScrollToShow(editor);
                    return;
                }
            }
        }

        /// <summary>
        /// Level-1 group rows get the root skins, deeper groups the normal ones. Any row type not
        /// listed throws.
        /// </summary>
        private void GetSkinsFromRow(Row row, bool root, out string labelSkin, out string editorSkin)
        {
            switch (row.Type)
            {
                case Row.RowType.Group:
                    labelSkin = root ? "#timeline.rowlabel.root.xml" : "#timeline.rowlabel.normal.xml";
                    editorSkin = root ? "#timeline.row.header.xml" : "#timeline.row.composite.xml";
                    break;

                case Row.RowType.Keyframed:
                    labelSkin = "#timeline.rowlabel.keyframe.xml";
                    editorSkin = "#timeline.row.keyframe.xml";
                    break;

                case Row.RowType.Parameter:
                    labelSkin = "#timeline.rowlabel.leaf.xml";
                    editorSkin = "#timeline.row.xml";
                    break;

                default:
                    throw new NotImplementedException("Row type");
            }
        }

        /// <summary>
        /// Builds one label and one editor for a row and returns the canvas its children should go
        /// into. The root, negative levels and container rows get no widgets and pass labelCanvas
        /// straight through, so their children attach one level up. Leaf rows return null.
        /// </summary>
        private CanvasNode CreateRowEditor(Row row, CanvasNode labelCanvas, CanvasNode timelineCanvas, ReferenceInteger index, int level)
        {
            if ((row.Parent == null) || (level < 0) || row.IsContainer)
            {
                return labelCanvas;
            }

            // create label
            string num = index.Value.ToString(CultureInfo.InvariantCulture);
            GetSkinsFromRow(row, level == 1, out string labelSkin, out string editorSkin);

            RowLabel label = (RowLabel)StyleSheet.CreateWidget(
                labelCanvas,
                -1,
                typeof(RowLabel),
                row,
                string.Empty,
                row.GetType(),
                true,
                "label_" + num,
                labelSkin,
                new ChangeHandler(rowLabel_Changed),
                RowLabel_PostConstruct,
                row);

            // create editor
            RowEditor editor = (RowEditor)StyleSheet.CreateWidget(
                timelineCanvas,
                -1,
                typeof(RowEditor),
                row,
                string.Empty,
                row.GetType(),
                true,
                "editor_" + num,
                editorSkin,
                new ChangeHandler(rowEditor_Changed),
                RowEditor_PostConstruct,
                row);

            // set brush settings
            ApplyAdditionalStyles(label, editor, index.Value, row);

            // toogle first and last items
            ToggleFirstLastItemTags(labelCanvas, label);
            // Both canvases get the new widget as their last child. That is the precondition
            // ToggleFirstLastItemTags relies on.
            ToggleFirstLastItemTags(timelineCanvas, editor);

            label.RowExpandToggleChanged += new RowLabel.RowChangeHandler(rowLabel_RowExpandToggleChanged);
            label.RowDeleted += new RowLabel.RowChangeHandler(rowLabel_RowDeleted);
            label.RowMuteChanged += new RowLabel.RowChangeHandler(rowLabel_RowMuteChanged);
            label.RowMaximizeChanged += new RowLabel.RowChangeHandler(rowLabel_RowMaximizeChanged);
            label.RowSaveClicked += new RowLabel.RowChangeHandlerEx(rowLabel_RowSaveClicked);
            label.RowCascadeChanged += new RowLabel.RowChangeHandlerEx(rowLabel_RowCascadeChanged);
            label.RowCascadePopup += new RowLabel.RowChangeHandlerEx(rowLabel_RowCascadePopup);

            // hide if necessary
            if (row.IsHidden)
            {
                // Only the editor is hidden here. Label visibility follows the parent's
                // "innerclient" expand state.
                editor.Visible = false;
            }

            // remember editor and label, and bump index
            rowEditors.Add(editor);
            rowLabels.Add(label);
            index.Value++;

            // prepare for descendants, unless this is a leaf
            if (!row.IsLeaf)
            {
                // Child labels nest inside this label's inner client, so collapsing the label
                // hides them too.
                return (CanvasNode)label.Skin.FindChildById("innerclient"); // return client for descendats
            }

            return null;
        }

        /// <summary>
        /// Repaints the row and all of its descendants, since muting a parent changes how every
        /// child draws.
        /// </summary>
        private void invalidateRowEditors(Row row)
        {
            RowEditor editor = FindRowEditor(row);
            if (editor != null)
            {
                editor.Invalidate();
            }

            foreach (Row child in row.Children)
            {
                invalidateRowEditors(child);
            }
        }

        private void rowLabel_RowSaveClicked(Row row, Editor editor)
        {
            // find transform (which is the same as data context of row)
            MetaTextNode transform = (MetaTextNode)DataBinding.GetProperty(row.DataContext, row.Binding);
            if (transform != null)
            {
                // add revelant values to collection
                MetaTextCollection.Instance.Save(new MetaTextCollectionItem(transform, row, string.Empty), string.Empty, true, editor);
            }
        }

        private void rowLabel_RowCascadeChanged(Row row, Editor editor)
        {
            bool value = row.Cascade.Enabled;
        }

        private void rowLabel_RowCascadePopup(Row row, Editor editor)
        {
            Factory.PopupModalEditor(ResManager.GetDisplayString(typeof(TimelineEditor), "_Cascade_Settings"), row, "Cascade", this, editor, new PointF(editor.Dimensions.Width / 2, editor.Dimensions.Height / 2), true, cascadeEditor_Changed, null);
        }

        private void cascadeEditor_Changed(Editor editor, ChangeDetails change)
        {
            NotifyChange(editor, change);
        }

        /// <summary>
        /// reset is true only during a full rebuild. A normal un-maximize leaves scrolling to the
        /// caller.
        /// </summary>
        private void LeaveMaximizedState(bool reset)
        {
            if (maximizedRow != null)
            {
                CanvasNode middle = (CanvasNode)Skin.FindChildById("middlerows");
                // With the handler removed and autoscroll back on, the rows lay out and scroll
                // normally again.
                middle.DynamicLayout -= middle_DynamicLayout;
                middle.AutoScroll = true;
                maximizedRow = null;
                if (reset)
                    ScrollToShow(middle, null, true);
            }
        }

        private void rowLabel_RowMaximizeChanged(Row row)
        {
            CanvasNode middle = (CanvasNode)Skin.FindChildById("middlerows");

            if (middle != null)
            {
                RowLabel targetRowLabel = FindRowLabel(row);
                RowEditor targetRowEditor = FindRowEditor(maximizedRow);

                if (row.Maximized)
                {
                    maximizedRow = row;
                    // The current height is saved so it can be restored when the row is
                    // un-maximized.
                    maximizeRestore = targetRowLabel.Box.ContentRectangle.Height.Clone();
                    middle.DynamicLayout += middle_DynamicLayout;
                }
                else
                {
                    LeaveMaximizedState(false);
                    targetRowLabel.Box.ContentRectangle.Height = maximizeRestore.Clone();
                    targetRowEditor.Box.ContentRectangle.Height = maximizeRestore.Clone();
                }

                // force scroll to show all rows, relayout, and make sure maximized row is visible
                middleRow_ScrollVisibilityChanged(false, 0, UnitType.EmLengths);
                middle.ApplyLayoutChange();
                if (row.Maximized)
                {
                    ScrollToShow(middle, targetRowLabel, true);
                    // A maximized row fills the view, so autoscroll is frozen and the view stays
                    // pinned to it.
                    FreezeAutoScroll(middle);
                }
                else
                {
                    ScrollToShow(middle, targetRowLabel, true);
                }
            }
        }

        /// <summary>
        /// While a row is maximized, every layout pass resizes that row to the full height of the
        /// middle pane. The height is converted to the label's own unit and mirrored onto its
        /// editor.
        /// </summary>
        private void middle_DynamicLayout(CanvasNode canvas, double layoutWidth, double layoutHeight)
        {
            if (maximizedRow != null)
            {
                double value = canvas.Box.ContentRectangle.Height.GetValue(UnitType.Pixels, StyleSheet.EmSize, layoutHeight);
                LayoutValue height = new LayoutValue(value, UnitType.Pixels);
                RowLabel targetRowLabel = FindRowLabel(maximizedRow);
                RowEditor targetRowEditor = FindRowEditor(maximizedRow);

                targetRowLabel.Box.ContentRectangle.Height.Value = height.GetValue(targetRowLabel.Box.ContentRectangle.Height.Type, StyleSheet.EmSize, value);
                targetRowEditor.Box.ContentRectangle.Height = targetRowLabel.Box.ContentRectangle.Height.Clone();
            }
        }

        private void rowLabel_RowMuteChanged(Row row)
        {
            invalidateRowEditors(row);
            if (RowMuteChanged != null)
            {
                RowMuteChanged(row);
            }
        }

        private void rowLabel_RowDeleted(Row row)
        {
            if (maximizedRow != null)
            {
                // Un-maximizing before the widgets go away restores the layout handlers and the
                // heights.
                maximizedRow.Maximized = false;  // force demaximize : yucky, as demaximize is already handled by deletion, but its easier to just do it right now
                rowLabel_RowMaximizeChanged(maximizedRow);
            }

            // remove editors that are LIKE this only on the CLONED row container; we don't want to lose our reference to those as we are attached to them
            // let the integration layer take care of removing invalid editors for us
            for (int i = rowEditors.Count - 1; i >= 0; --i)
            {
                RowEditor editor = rowEditors[i];
                Row temp = editor.AttachedRow;
                if (temp == row || temp.IsDescendantOf(row))
                {
                    editor.Parent.RemoveChildById(editor.Id);
                    rowEditors.RemoveAt(i);
                }
            }

            for (int i = rowLabels.Count - 1; i >= 0; --i)
            {
                RowLabel label = rowLabels[i];
                Row temp = label.AttachedRow;
                if (temp == row || temp.IsDescendantOf(row))
                {
                    label.Parent.RemoveChildById(label.Id);
                    rowLabels.RemoveAt(i);
                }
            }

            // Pass focus back to the timeline so hotkeys keep working
            if (WidgetHost != null)
            {
                // Deleting through a label button would otherwise leave focus on a removed widget,
                // and keyboard shortcuts would stop working.
                WidgetHost.Focus = this;
            }

            //Relayouts the timeline with the updated timeline widgets
            CanvasNode timeline = (CanvasNode)Skin.FindChildById("timeline");
            if (timeline != null)
            {
                timeline.ApplyLayoutChange();
            }

            if (RowDeleted != null)
            {
                RowDeleted(row);
            }
        }

        private void rowLabel_RowExpandToggleChanged(Row row)
        {
            foreach (RowEditor editor in rowEditors)
            {
                Row editorRow = editor.AttachedRow;
                if (editorRow.IsDescendantOf(row))
                {
                    // Editors below the toggled row follow each row's own hidden state, so a
                    // collapsed ancestor hides them.
                    editor.Visible = !editorRow.IsHidden;
                }
            }
        }

        private void RowLabel_PostConstruct(Widget widget, params object[] args)
        {
            RowLabel label = (RowLabel)widget;
            label.AttachedRow = (Row)args[0];
        }

        private void RowEditor_PostConstruct(Widget widget, params object[] args)
        {
            RowEditor editor = (RowEditor)widget;
            editor.AttachedRow = (Row)args[0];
            editor.TimelineEditorParent = this;
        }

        /// <summary>
        /// Walks the row tree depth-first. It creates widgets in visual order and reports the last
        /// row that has Maximized set.
        /// </summary>
        private void RowCreationWalk(Row row,
            CanvasNode labelCanvas,
            CanvasNode timelineCanvas,
            ref Row maximizedRow,
            ReferenceInteger index, int level)
        {
            // found maximized row
            if (row.Maximized)
            {
                maximizedRow = row;
            }

            // create editors
            labelCanvas = CreateRowEditor(row, labelCanvas, timelineCanvas, index, level);

            // create children
            foreach (Row child in row.Children)
            {
                // Children receive the canvas their parent returned, so labels nest the same way
                // the rows do.
                RowCreationWalk(child, labelCanvas, timelineCanvas, ref maximizedRow, index, level + 1);
            }
        }

        /// <inheritdoc />
        public override void OnDataContextChange(bool typechange)
        {
            // wipe out popup editor
            Factory.DismissPopupEditor(this);

            // GET DEFAULT VALUES
            object dataContext = ActiveDataContext;

            // find node canvases
            CanvasNode client = (CanvasNode)Skin.FindChildById("client");
            CanvasNode labelCanvas = (CanvasNode)client.FindChildById("label");
            CanvasNode timelineCanvas = (CanvasNode)client.FindChildById("timeline");
            CanvasNode scrollRegion = (CanvasNode)client.FindChildById("scrollregion");
            CanvasNode favoritesContainer = (CanvasNode)client.FindChildById("favoritescontainer");

            // clear content
            labelCanvas.RemoveAll();
            timelineCanvas.RemoveAll();
            scrollRegion.RemoveAll();
            rowEditors.Clear();
            rowLabels.Clear();
            rangeBar = null;

            //Clear out internal state as we will redo it in the waterfall all over again.
            if (maximizedRow != null)
                LeaveMaximizedState(true);

            // create favorites
            if (favoritesContainer != null)
            {
                // create check if not existing
                Check favorites = (Check)favoritesContainer.FindChildById("timeline_favorites");
                // The favorites check survives rebuilds because its container is not cleared, so
                // it is created only once.
                if (favorites == null)
                {
                    favorites = (Check)StyleSheet.CreateWidget(
                        favoritesContainer,
                        -1,
                        typeof(Check),
                        null,
                        string.Empty,
                        typeof(bool),
                        true,
                        "timeline_favorites",
                        new ChangeHandler(favorites_Pressed));
                    favorites.TooltipText = CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources.Tooltips.Collections;
                }
            }

            // create rows
            if (dataContext != null)
            {
                Row maximizedRow = null;
                // An empty row container is skipped, which leaves only the range bar.
                if (AttachedTimeline.RowContainer.Children.Count > 0)
                {
                    RowCreationWalk(AttachedTimeline.RowContainer, labelCanvas, timelineCanvas, ref maximizedRow, new ReferenceInteger(0), -1);
                }

                // create master row editor
                rangeBar = (RangeEditor)StyleSheet.CreateWidget(
                    scrollRegion,
                    -1,
                    typeof(RangeEditor),
                    this,
                    "View",
                    typeof(Range),
                    true,
                    "scrollview",
                    null);
                // The view cannot be zoomed in past 4% of the timeline.
                rangeBar.MinimumLength = .04;

                InvalidateLayout();

                if (maximizedRow != null)
                {
                    // Replaying the maximize handler restores a row that was maximized before the
                    // rebuild.
                    rowLabel_RowMaximizeChanged(maximizedRow);
                }
            }
        }

        private void favorites_Pressed(Editor editor, ChangeDetails change)
        {
            CanvasNode client = (CanvasNode)Skin.FindChildById("client");
            CanvasNode favoritesContainer = (CanvasNode)client.FindChildById("favoritescontainer");
            Check favorites = (Check)favoritesContainer.FindChildById("timeline_favorites");
            // The popup opens at the centre of the favorites button.
            Point ptf = new Point(
                (int)(favorites.RectangleF.Left + favorites.RectangleF.Right) / 2,
                (int)(favorites.RectangleF.Top + favorites.RectangleF.Bottom) / 2);

            PaletteManager.ShowPalettePopup(
                                this,
                                CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources.DisplayStrings._Collections,
                                MetaTextCollection.Instance,
                                favorites,
                                ptf, new PaletteManager.CollectionItemSelectedHandler(Collection_Selected));
        }

        private void Collection_Selected(ICollectionItem item)
        {
            if (item is MetaTextCollectionItem)
            {
                MetaTextCollectionItem collectionItem = (MetaTextCollectionItem)item;
                MetaTextEffect effect = collectionItem.Effect;
                // The palette popup is closed before the effect is handed on.
                WidgetHost.ModalWidget = null;
                if (MetaTextEffectDropped != null)
                {
                    MetaTextEffectDropped(effect, -1);
                }
            }
        }

        private void rowEditor_Changed(Editor editor, ChangeDetails change)
        {
            // Moving a group row's range shifts where child editors sit, so layouts are redone
            // without walking the rows.
            if (editor.ActiveDataContext is Row && editor.Binding == "Range")
            {
                if (ViewChanged != null)
                {
                    ViewChanged();
                    Skin.ApplyLayoutChange();
                    Update(false);  // do not walk the tree
                }
            }

            NotifyChange(editor, change);
        }

        private void rowLabel_Changed(Editor editor, ChangeDetails change)
        {
            NotifyChange(editor, change);
        }

        private void rulerTicks_PostDraw(GraphicsState gs)
        {
            if (rulerFormat != null)
            {
                CanvasNode node = (CanvasNode)Skin.FindChildById("rulerticks");
                TextNode textStyle = (TextNode)node.FindChildById("textstyle");
                // The ruler draws only once a format has been set with SetRulerFormat. Tick
                // positions follow the current view.
                rulerFormat.Draw(gs, node.Dimensions, view.Start, view.Length, Range, textStyle);
            }
        }

        private void TimelineEditor_DragDropQuery(System.Windows.Forms.IDataObject data, PointF ptf, ref bool allow)
        {
            if (data.GetDataPresent(typeof(MetaTextEffect)))
            {
                allow = true;
            }
        }

        /// <summary>
        /// Forwards an effect dropped onto the timeline to the listeners
        /// </summary>
        private void TimelineEditor_DragDropDrop(System.Windows.Forms.IDataObject data, PointF ptf)
        {
            if (data.GetDataPresent(typeof(MetaTextEffect)) && MetaTextEffectDropped != null)
            {
                MetaTextEffect effect = (MetaTextEffect)data.GetData(typeof(MetaTextEffect));
                // Index −1 asks listeners to append the effect at the end.
                MetaTextEffectDropped(effect, -1);
            }
        }

        // The following drag and drop handlers are registered so that drag and drop
        // also works in the child editors of the timeline (e.g. BlockEditor)

        private void TimelineEditor_DragDropEnter(System.Windows.Forms.IDataObject data, PointF ptf)
        {
            //Doesnt do anything right now but function required for drag drop to work in child editors of timeline
        }

        private void TimelineEditor_DragDropOver(System.Windows.Forms.IDataObject data, PointF ptf)
        {
            //Doesnt do anything right now but function required for drag drop to work in child editors of timeline
        }

        private void TimelineEditor_DragDropLeave()
        {
            //Doesnt do anything right now but function required for drag drop to work in child editors of timeline
        }

        /// <summary>
        /// BlockEditor
        /// </summary>
        public class BlockEditor : Editor, ITemporalEditor
        {
            /// <summary>
            /// The editor being dragged. It is this editor for a rubber-band selection, or a child
            /// block editor for a block move or trim.
            /// </summary>
            private BlockEditor dragBlockEditor;
            /// <summary>
            /// The id of the part pressed on a child editor. It is set in PromoteDrag and read when
            /// the drag begins.
            /// </summary>
            private string subhit = string.Empty;
            private double dragAnchor;
            /// <summary>
            /// The width of the rubber-band selection as a fraction of the editor's width. It is
            /// never smaller than 0.00001.
            /// </summary>
            private double dragSelection;
            /// <summary>
            /// The original block length during a left-edge trim, so the block's end stays fixed.
            /// </summary>
            private double dragAnchor2;
            /// <summary>
            /// Selected child blocks captured at the start of a move, delete or deferred drag,
            /// together with their start times.
            /// </summary>
            private List<DragItem> dragAnchors = new List<DragItem>();
            private Range verticalRange = new Range(0, 1);
            private Block dragDropBlock;
            private double dropPosition;
            private int selection;
            private object pressChangedHit; // the item whose selection the last press changed
            private bool deferDrag;
            /// <summary>
            /// During a right-button drag, the ghost offset in fractions of the editor width. It is
            /// applied to the real blocks only on commit.
            /// </summary>
            private double deferDragOffset;
            /// <summary>
            /// Increases with each rubber-band drag. Items selected during the current drag hold
            /// this number, so moving the band away can unselect them without touching earlier
            /// selections.
            /// </summary>
            private int selectionGeneration;
            private bool extendSelection;
            /// <summary>
            /// The drop shape spans 30 px on each side of the mouse, so the mouse sits in its
            /// middle.
            /// </summary>
            private const double DragDropLeadIn = 30; // 30 pixels of lead-in before mouse snaps start time (mouse = center of drop shape)
            private PointF ptfContextMenuClick;

            /// <inheritdoc />
            public BlockEditor(StyleSheet stylesheet, string skin)
                : base(stylesheet, skin == null || skin == string.Empty ? "#block.xml" : skin)
            {
                MouseEnter += new MouseEnterHandler(BlockEditor_MouseEnter);
                MouseLeave += new MouseLeaveHandler(BlockEditor_MouseLeave);
                BeginDragEx += new BeginDragHandlerEx(BlockEditor_BeginDrag);
                Drag += new DragHandler(BlockEditor_Drag);
                EndDrag += new EndDragHandler(BlockEditor_EndDrag);
                Subhittest += new SubHittestHandler(BlockEditor_Subhittest);
                DragDropQuery += new DragDropQueryHandler(BlockEditor_DragDropQuery);
                DragDropDrop += new DragDropHandler(BlockEditor_DragDropDrop);
                DragDropOver += new DragDropHandler(BlockEditor_DragDropOver);
                DragDropEnter += new DragDropHandler(BlockEditor_DragDropEnter);
                DragDropLeave += new DragDropLeaveHandler(BlockEditor_DragDropLeave);
                MouseDown += new MouseDownHandler(BlockEditor_MouseDown);
                Click += BlockEditor_Click;
                HostChanged += new HostChangedHandler(BlockEditor_HostChanged);
                PostDraw += new DrawHandler(BlockEditor_PostDraw);
            }

            /// <summary>
            /// While a deferred drag is running, an outline is drawn for each selected block at its
            /// would-be position. The blocks themselves have not moved yet.
            /// </summary>
            private void BlockEditor_PostDraw(GraphicsState gs)
            {
                if (deferDrag)
                {
                    using (Pen deferredDragPen = new Pen(Color.FromArgb(100, 32, 32, 100), 2))
                    {
                        foreach (DragItem drag in dragAnchors)
                        {
                            Block currentBlock = drag.Block;
                            gs.Graphics.DrawRectangle(deferredDragPen, (float)((deferDragOffset + currentBlock.Start) * Dimensions.Width), 0f, (float)(Dimensions.Width * currentBlock.Length), Dimensions.Height);
                        }
                    }
                }
            }

            /// <summary>
            /// The vertical range of this node (0 is bottom)
            /// </summary>
            public Range VerticalRange
            {
                get { return verticalRange; }
                set
                {
                    // A tolerance of 1e-9 skips relayouts for changes that are only rounding.
                    if (!(verticalRange.Equals(value, 0.000000001)))
                    {
                        verticalRange = new Range(value.Start, value.Length);

                        //Update the vertical range of the keyframe editor
                        EvaluatorEditor evaluator = (EvaluatorEditor)Skin.FindChildById("editor_Function");
                        if (evaluator != null)
                        {
                            evaluator.VerticalRange = verticalRange;
                        }

                        //Update the vertical ranges of subeditors
                        Block block = (Block)AttachedProperty;
                        if (block != null)
                        {
                            foreach (Block subblock in block.Children)
                            {
                                BlockEditor subedit = (BlockEditor)Skin.FindChildById(BlockEditorId(subblock));
                                if (subedit != null)
                                {
                                    // Child block editors share the same vertical range as their
                                    // parent.
                                    subedit.VerticalRange = value;
                                }
                            }
                        }

                        ApplyLayoutChange();
                    }
                }
            }

            /// <summary>
            /// A value indicating whether is editor is selected
            /// </summary>
            public int Selection
            {
                get { return selection; }
                set
                {
                    if (selection != value)
                    {
                        selection = value;
                        ToggleActivationTags("selection", value != 0);
                    }
                }
            }

            /// <summary>
            /// Event: Rrigers when the editor is pressed with the left mouse boatton
            /// </summary>
            /// <param name="editor">The editor associated with the pressed mouse position or null if pressed outside of the editor, or if the editor is a leaf editor was pressed</param>
            /// <param name="mouseDown">True if the event was sent due to a MouseDown event, false if due to a MouseUp event</param>
            /// <param name="extendSelection">True if the selection should be appended, otherwise false</param>
            public delegate void PressHandler(BlockEditor editor, bool mouseDown, bool extendSelection);

            /// <summary>
            /// Triggers when a BlockEditor is pressed
            /// </summary>
            public event PressHandler Pressed;

            /// <inheritdoc />
            public override bool IsSupportedType(Type type)
            {
                return type.FullName == typeof(Block).FullName;
            }

            /// <inheritdoc />
            public override bool ExternalUpdate(string binding)
            {
                EvaluatorEditor editor = (EvaluatorEditor)Skin.FindChildById("editor_Function");
                bool result = false;
                if (editor != null && editor.ExternalUpdate(binding))
                {
                    result = true;
                    ApplyLayoutChange();
                }
                return result;
            }

            /// <inheritdoc />
            public override void OnDataContextChange(bool typechange)
            {
                // wipe out popup editor
                Factory.DismissPopupEditor(this);

                // Block this editor owns and conttrols
                CanvasNode container = (CanvasNode)Skin.FindChildById("evaluator_container");
                Block block = (Block)AttachedProperty;

                // find information from block
                container.RemoveChildById("editor_Function");

                if (block != null)
                {
                    // update tags: a string search and replace to convert the combine mode into tags
                    string tags = "add.join.multiply.offset.";
                    string tag = string.Empty;
                    switch (block.CombineOp)
                    {
                        case Block.CombineMode.Add:
                            tag = "add";
                            break;

                        case Block.CombineMode.Join:
                            tag = "join";
                            break;

                        case Block.CombineMode.Multiply:
                            tag = "multiply";
                            break;

                        default:
                            throw new NotImplementedException("unimplemented block combine mode");
                    }
                    ToggleActivationTags(tags.Replace(tag, string.Empty), false);
                    ToggleActivationTags(tag, true);

                    // add function function
                    if (block.Function != null)
                    {
                        string id = "editor_Function";
                        // A function editor is created only when the block has a function. Code
                        // that finds "editor_Function" elsewhere in this class needs this widget
                        // to exist.
                        EvaluatorEditor edit = (EvaluatorEditor)StyleSheet.CreateWidget(container, -1, typeof(EvaluatorEditor), block, "Function", typeof(Evaluator), true, id, new ChangeHandler(Evaluator_Changed));
                        if (edit != null)
                        {
                            edit.VerticalRange = verticalRange;
                            edit.Clicked += new EvaluatorEditor.ClickHandler(Evaluator_Clicked);
                            edit.Pressed += new EvaluatorEditor.ClickHandler(Evaluator_Pressed);
                            edit.DoubleClicked += new EvaluatorEditor.ClickHandler(Evaluator_DoubleClicked);
                            edit.DragEnded += new EvaluatorEditor.ClickHandler(DragEnded);
                        }
                    }
                }
            }

            /// <summary>
            /// Event: Triggers when the editor is clicked with the left button
            /// </summary>
            /// <param name="position">The position (time in the timeline) at which the mouse was clicked</param>
            public delegate void ClickHandler(double position);

            /// <summary>
            /// Event: Triggers when the editor is clicked with the left button
            /// </summary>
            public event ClickHandler Clicked;

            /// <summary>
            /// Event: Triggers when the editor is scrubbed
            /// </summary>
            /// <param name="position">Tthe position (time in the timeline) at which the mouse was clicked</param>
            public delegate void ScrubHandler(double position);
            /// <summary>
            /// Triggers when the editor is scrubbed
            /// </summary>
            public event ScrubHandler Scrubbed;

            private void Evaluator_Clicked(double position)
            {
                UpdateSelection(position, true);
                if (Clicked != null) Clicked(position);
            }

            private void Evaluator_DoubleClicked(double position)
            {
                TemporalEditorHelpers.DeselectAll(this, null, null);
            }

            /// <summary>
            /// Ending a drag with at most one item selected leaves nothing selected.
            /// Multi-selections survive.
            /// </summary>
            private void DragEnded(double position)
            {
                EvaluatorEditor edit = (EvaluatorEditor)Skin.FindChildById("editor_Function");
                if ((edit.SelectionCount + BlockSelectionCount) <= 1)
                {
                    DeselectAll(null);
                }
            }

            /// <summary>
            /// Returns true if the Control key is held, meaning the selection should be extended
            /// </summary>
            private bool ExtendSelectionCheck()
            {
                return (WidgetHost.ModifierKeys & Keys.Control) != 0;
            }

            private void Evaluator_Pressed(double position)
            {
                UpdateSelection(position, false);
            }

            private void Evaluator_Changed(Editor editor, ChangeDetails change)
            {
                NotifyChange(change);
            }

            private Node BlockEditor_Subhittest(Node subnode, bool dragDropTest)
            {
                if (subnode.Id == "dragdroptarget")
                {
                    return subnode;
                }

                return subnode;
            }

            /// <inheritdoc />
            public override bool PromoteDrag(Node subhit)
            {
                // Only this editor's own parts can start a block drag. The root block never drags
                // as a block.
                BlockEditor editor = (BlockEditor)subhit.GetContainerOfType(typeof(BlockEditor));
                if (this.Equals(editor))
                {
                    Block block = (Block)AttachedProperty;
                    if (block != null && block.IsRootBlock)
                    {
                        return false;
                    }
                    editor.subhit = subhit.Id;
                    return true;
                }
                return false;
            }

            private void BlockEditor_BeginDrag(Node hit, bool right)
            {
                BlockEditor hitEditor = (BlockEditor)hit.GetContainerOfType(typeof(BlockEditor));

                // A press on this editor's own background starts a rubber-band selection. Ctrl at
                // that moment decides whether the selection is extended.
                if (hitEditor == this)
                {
                    // the block container is the source of the drag
                    dragBlockEditor = this;
                    selectionGeneration++;
                    extendSelection = ExtendSelectionCheck();
                    return;
                }

                if (hitEditor != null)
                {
                    // one of the block editors was the source of the drag, so tidy up
                    Block block = (Block)DataBinding.GetProperty(hitEditor.ActiveDataContext, hitEditor.Binding);
                    dragBlockEditor = hitEditor;
                    subhit = dragBlockEditor.subhit;

                    // Edge trims select only the hit block. The anchors are saved, because Drag
                    // recomputes the block from them plus the full delta.
                    if (subhit == "leftedge")
                    {
                        dragAnchor = block.Start;
                        dragAnchor2 = block.Length;

                        TemporalEditorHelpers.DeselectAll(this, null, hitEditor);
                        TemporalEditorHelpers.Edit(this, null, TemporalEdit.Move, EditStage.Begin, block.Start, 0, 0);
                    }
                    else if (subhit == "rightedge")
                    {
                        dragAnchor = block.Length;

                        TemporalEditorHelpers.DeselectAll(this, null, hitEditor);
                        // The Begin anchor for a right-edge trim is the block's end time, which is
                        // what snapping measures against.
                        TemporalEditorHelpers.Edit(this, null, TemporalEdit.Move, EditStage.Begin, block.Start + block.Length, 0, 0);
                    }
                    else
                    if (subhit == "expand")
                    {
                        dragBlockEditor = null;
                        // do not process these hits further
                    }
                    else if (right)
                    {
                        // A right-button drag moves only a ghost. The move is committed after the
                        // context menu choice, and the selection notification is skipped.
                        TemporalEditorHelpers.Edit(this, null, TemporalEdit.DeferDrag, EditStage.Begin, block.Start, 0, 0);
                        return;
                    }
                    else
                    {
                        TemporalEditorHelpers.Edit(this, null, TemporalEdit.Move, EditStage.Begin, block.Start, 0, 0);
                    }

                    NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Selected));
                }
            }

            private void BlockEditor_Drag(Point ptDelta, Widget.MouseState ms)
            {
                if (dragBlockEditor == this)
                {
                    // we are operating on block container, so do "rectangulization"
                    float tMouse = ms.XFloat / Dimensions.Width;
                    float tInitial = tMouse - ptDelta.X / Dimensions.Width;

                    dragAnchor = System.Math.Min(tMouse, tInitial);
                    dragSelection = System.Math.Max(System.Math.Abs(tMouse - tInitial), 0.00001);

                    // update drag selectoin
                    UpdateDragSelection(selectionGeneration, dragAnchor, dragSelection, extendSelection);

                    // update selection widget
                    CanvasNode selectionOverlay = (CanvasNode)Skin.FindChildById("timeselection");
                    if (selectionOverlay != null)
                    {
                        if (!selectionOverlay.Visible)
                        {
                            selectionOverlay.Visible = true;
                        }
                        selectionOverlay.Box.ContentRectangle.Left.Value = dragAnchor;
                        selectionOverlay.Box.ContentRectangle.Width.Value = dragSelection;
                        selectionOverlay.ApplyLayoutChange();
                    }

                    // notify of scrub
                    if (Scrubbed != null)
                    {
                        // The scrub position is clamped to [0,1] even when the mouse leaves the
                        // editor.
                        Scrubbed(Macro.bound(tMouse, 0, 1));
                    }
                    return;
                }

                // we are operating on a subblock
                if (dragBlockEditor != null)
                {
                    // lets get the block that owns us and clone it.
                    // this block can be from a block editor, or a block from the curve set
                    Block block = (Block)DataBinding.GetProperty(dragBlockEditor.ActiveDataContext, dragBlockEditor.Binding);

                    // x is the full pixel delta as a fraction of the editor's width. Measure may
                    // reduce it to a snapped value before it is applied.
                    double x = ptDelta.X / Dimensions.Width;
                    double y = 0;

                    // edge edits: use earlier delta as our base
                    if (subhit == "leftedge")
                    {
                        // process the edit (do not apply it)
                        TemporalEditorHelpers.Edit(this, null, TemporalEdit.TrimStart, EditStage.Measure, 0, ref x, ref y);

                        // do edit directly on block
                        block.Start = Macro.bound(dragAnchor + x, 0, dragAnchor + dragAnchor2 - (0.01));
                        block.Length = dragAnchor + dragAnchor2 - block.Start;

                        OnBlockChange(block);
                    }
                    else
                    if (subhit == "rightedge")
                    {
                        // process the edit
                        TemporalEditorHelpers.Edit(this, null, TemporalEdit.TrimLength, EditStage.Measure, 0, ref x, ref y);

                        // do edit directly on block
                        block.Length = Macro.bound(dragAnchor + x, 0.01, 1);

                        OnBlockChange(block);
                    }
                    else
                    {
                        // process drag
                        TemporalEditorHelpers.Edit(this, null, deferDrag ? TemporalEdit.DeferDrag : TemporalEdit.Move,
                            EditStage.Measure, 0, ref x, ref y);

                        // process inner edit
                        TemporalEditorHelpers.Edit(this, null, deferDrag ? TemporalEdit.DeferDrag : TemporalEdit.Move,
                            EditStage.Inner, 0, ref x, ref y);
                    }

                    // update layout
                    Update(true);
                    // Ghost drags change no data, so no ChangeContinue is raised for them.
                    if (!deferDrag)
                    {
                        NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.ChangeContinue));
                    }
                }
            }

            /// <summary>
            /// A confirmed deferred drag pops the Move, Copy, Cancel menu at the mouse. The menu
            /// choice later ends the edit.
            /// </summary>
            private void BlockEditor_EndDeferDrag(bool cancel)
            {
                if (deferDrag && !cancel)
                {
                    PointF ptf = Convert(WidgetHost.MouseClientPosition, (uint)CoordinateSpace.SimulCast);
                    WidgetHost.PopContextMenu(this, ptf, null);
                }
                else if (deferDrag)
                {
                    BlockEditor_EndDeferDrag(TemporalEdit.DeferDrag, true);
                }
            }

            /// <summary>
            /// Ends the deferred edit. A copy or move commits the ghosts, and a cancel discards
            /// them.
            /// </summary>
            private void BlockEditor_EndDeferDrag(TemporalEdit operation, bool cancel)
            {
                TemporalEditorHelpers.Edit(this, null, operation, cancel ? EditStage.EndCancel : EditStage.End, 0, 0, 0);
            }

            private void BlockEditor_EndDrag(bool cancel)
            {
                if (deferDrag)
                {
                    BlockEditor_EndDeferDrag(cancel);
                    return;
                }

                if (dragBlockEditor == this)
                {
                    CanvasNode selectionBox = (CanvasNode)Skin.FindChildById("timeselection");
                    if (selectionBox != null)
                    {
                        selectionBox.Visible = false;
                    }
                }
                else
                if (dragBlockEditor != null)
                {
                    DragEnded(0);
                    if (cancel)
                    {
                        // On cancel, Drag is replayed with a zero delta so edge trims snap back to
                        // their anchors. The cancel stage below then restores moved blocks.
                        BlockEditor_Drag(new Point(0, 0), null); // send minimum split
                    }

                    TemporalEditorHelpers.Edit(this, null, TemporalEdit.Move,
                        cancel ? EditStage.EndCancel : EditStage.End, 0, 0, 0);

                    NotifyChange(new ChangeDetails(cancel ? ChangeDetails.CategoryEnum.Moved : ChangeDetails.CategoryEnum.ChangeEnd));
                }

                dragBlockEditor = null;
            }

            /// <summary>
            /// Selection rule for the rubber band. Items inside are tagged with this drag's
            /// generation unless they were already selected. Items this drag selected earlier are
            /// released when the band leaves them. Other items outside are cleared unless the drag
            /// extends the selection.
            /// </summary>
            private int DetermineDragSelectionState(int generation, double start, double length, bool extend, double position, int selectionState)
            {
                int newState = selectionState;
                if (position >= start && position <= start + length)
                {
                    if (selectionState == 0)
                    {
                        newState = generation;
                    }
                }
                else if (selectionState == generation)
                {
                    newState = 0;
                }
                else
                if (!extend)
                {
                    newState = 0;
                }

                return newState;
            }

            private void UpdateDragSelection(int generation, double start, double length, bool extend)
            {
                // do this: hide all selected if event is hidden but was selected &&
                //          if event is not hidden, and was not selected, select it

                // do for evaluator port
                EvaluatorEditor edit = (EvaluatorEditor)Skin.FindChildById("editor_Function");
                if (edit != null)
                {
                    foreach (EvaluatorEditor.PointEditor kf in edit.Points)
                    {
                        kf.Selection = DetermineDragSelectionState(generation, start, length, extend, kf.Box.ContentRectangle.Left.Value, kf.Selection);
                    }
                }

                // do for each child
                Block block = (Block)AttachedProperty;
                if (block != null)
                {
                    foreach (Block prop in block.Children)
                    {
                        BlockEditor selector = (BlockEditor)Skin.FindChildById(BlockEditorId(prop));

                        // A child block counts as inside if either edge falls in the band. The
                        // right edge is tested only when the left edge did not select it.
                        selector.Selection = DetermineDragSelectionState(generation, start, length, extend, selector.Box.ContentRectangle.Left.Value, selector.Selection);

                        // can't use ranged selection
                        if (selector.Selection == 0)
                        {
                            selector.Selection = DetermineDragSelectionState(generation, start, length, extend, selector.Box.ContentRectangle.Right.Value, selector.Selection);
                        }
                    }
                }

                Invalidate();
            }

            /// <summary>
            /// Click rule: on press, the hit item is selected, and with Ctrl it toggles when at
            /// most one item is selected. Without Ctrl, a press on a new item clears the others,
            /// and a press on empty space clears everything. On release without Ctrl, a single
            /// selection is cleared; with Ctrl and several selected, the hit item toggles. The release
            /// of a press that already changed the hit item's selection changes nothing more.
            /// </summary>
            private int DetermineMouseSelectionState(object obj, object objHit, int selectedItems, int selectionState, bool newSelection, bool extend, bool mouseUp)
            {
                int newState = selectionState;
                if (objHit != null)
                {
                    if (mouseUp)
                    {
                        if (selectedItems <= 1)
                        {
                            if (!extend)
                            {
                                newState = 0;
                            }
                        }
                        else // more than one item selected  so toggle the hit item.
                        if (obj == objHit && selectedItems > 1 && extend)
                        {
                            newState = selectionState <= 0 ? 1 : 0;
                        }
                    }
                    else if (obj == objHit)
                    {
                        if (extend)
                        {
                            if (selectedItems <= 1) // if extend and only one item selected, toggle the hit item
                            {
                                newState = selectionState <= 0 ? 1 : 0;
                            }
                        }
                        else
                        {
                            newState = 1;
                        }
                    }
                    else if (!extend && newSelection)
                    {
                        // if mouse point is not a hit, deselect anything selected
                        newState = 0;
                    }
                }
                else if (!mouseUp && !extend)
                {
                    newState = 0;
                }

                return newState;
            }

            /// <summary>
            /// Gets a value indicating the number of selected eitors in the block
            /// </summary>
            public int BlockSelectionCount
            {
                get
                {
                    int selectionCount = 0;
                    Block block = (Block)AttachedProperty;
                    if (block != null)
                    {
                        foreach (Block prop in block.Children)
                        {
                            BlockEditor selector = (BlockEditor)Skin.FindChildById(BlockEditorId(prop));
                            if (selector.selection != 0)
                            {
                                selectionCount++;
                            }
                        }
                    }
                    return selectionCount;
                }
            }

            /// <summary>
            /// Gets the block editor hit by the specified position
            /// </summary>
            /// <param name="position">Position to hittest</param>
            /// <returns>Block editor or null</returns>
            public BlockEditor HittestBlocks(double position)
            {
                // do for each child if hit there
                Block block = (Block)AttachedProperty;
                if (block != null)
                {
                    foreach (Block prop in block.Children)
                    {
                        BlockEditor selector = (BlockEditor)Skin.FindChildById(BlockEditorId(prop));

                        // The right edge is exclusive, so a position on a shared boundary hits the
                        // later block.
                        if (position >= selector.Box.ContentRectangle.Left.Value && position < selector.Box.ContentRectangle.Right.Value)
                        {
                            return selector;
                        }
                    }
                }
                return null;
            }

            private void UpdateSelection(double position, bool mouseUp)
            {
                Block block = (Block)AttachedProperty;
                if (block != null)
                {
                    // do for evaluator port
                    EvaluatorEditor edit = (EvaluatorEditor)Skin.FindChildById("editor_Function");
                    bool extend = ExtendSelectionCheck();

                    int prevEditSelectedItems = edit.SelectionCount;
                    int prevBlockSelectedItems = BlockSelectionCount;

                    // Keyframe points take precedence; blocks are hit-tested only when no point
                    // was hit.
                    EvaluatorEditor.PointEditor editHit = edit.HittestPoints(position);
                    BlockEditor blockHit = editHit == null ? HittestBlocks(position) : null;
                    object objHit = editHit != null ? (object)editHit : (object)blockHit;
                    if (mouseUp && objHit != null && objHit == pressChangedHit)
                    {
                        pressChangedHit = null;
                        return;
                    }
                    int hitSelection = editHit != null ? editHit.Selection : blockHit != null ? blockHit.Selection : 0;

                    bool newSelection = false;
                    int selectedItems = prevEditSelectedItems + prevBlockSelectedItems;
                    if (objHit != null)
                    {
                        if (editHit != null && editHit.Selection == 0)
                        {
                            newSelection = true;
                        }
                        else if (blockHit != null && blockHit.selection == 0)
                        {
                            newSelection = true;
                        }
                    }

                    // A plain press on an unselected item short-cuts the rule table: the whole
                    // tree is cleared through the helper, and only that item is selected.
                    if (newSelection && !extend && !mouseUp)
                    {
                        TemporalEditorHelpers.DeselectAll(this, null, objHit);
                        if (editHit != null)
                        {
                            editHit.Selection = 1;
                        }
                        else if (blockHit != null)
                        {
                            blockHit.Selection = 1;
                        }
                    }
                    else
                    {
                        foreach (EvaluatorEditor.PointEditor kf in edit.Points)
                        {
                            kf.Selection =
                                DetermineMouseSelectionState(
                                kf, objHit, selectedItems, kf.Selection, newSelection, extend, mouseUp);
                        }

                        // do for each child
                        foreach (Block prop in block.Children)
                        {
                            BlockEditor selector = (BlockEditor)Skin.FindChildById(BlockEditorId(prop));
                            selector.Selection =
                                DetermineMouseSelectionState(
                                selector, objHit, selectedItems, selector.selection, newSelection, extend, mouseUp);
                        }
                    }

                    int hitSelectionAfter = editHit != null ? editHit.Selection : blockHit != null ? blockHit.Selection : 0;
                    pressChangedHit = !mouseUp && hitSelectionAfter != hitSelection ? objHit : null;
                }
            }

            /// <inheritdoc />
            public bool RootTemporalEditor
            {
                get
                {
                    Block block = (Block)AttachedProperty;
                    // The root block's editor returns false; every other block editor returns
                    // true.
                    if (block != null && block.IsRootBlock)
                    {
                        return false;
                    }
                    return true;
                }
            }

            /// <inheritdoc />
            public void DeselectAll(object skip)
            {
                Block block = (Block)AttachedProperty;
                if (block != null)
                {
                    // do for evaluator port
                    EvaluatorEditor edit = (EvaluatorEditor)Skin.FindChildById("editor_Function");
                    edit.DeselectAll(skip);

                    foreach (Block prop in block.Children)
                    {
                        BlockEditor selector = (BlockEditor)Skin.FindChildById(BlockEditorId(prop));
                        if (selector != skip && selector != null)
                        {
                            selector.Selection = 0;
                            selector.DeselectAll(skip);
                        }
                    }
                }
            }

            /// <inheritdoc />
            public void SetTimeSelection(double start, double length)
            {
            }

            private class DragItem
            {
                public readonly double T;
                public readonly BlockEditor Editor;
                public readonly Block Block;

                public DragItem(double t, BlockEditor editor, Block block)
                {
                    T = t;
                    Editor = editor;
                    Block = block;
                }
            }

            /// <summary>
            /// Captures the selected child blocks and their start times at Begin. Every later stage
            /// works from these anchors, so selecting mid-edit has no effect.
            /// </summary>
            private void BeginEdit(TemporalEdit edit)
            {
                dragAnchors.Clear();

                // process dragging subselection
                Block block = (Block)AttachedProperty;
                if (block != null)
                {
                    if (edit == TemporalEdit.DeferDrag)
                    {
                        deferDrag = true;
                    }

                    for (int i = 0, n = block.Children.Count; i < n; i++)
                    {
                        Block b = block.Children[i];
                        BlockEditor s = (BlockEditor)Skin.FindChildById(BlockEditorId(b));
                        if (s.Selection != 0)
                        {
                            dragAnchors.Add(new DragItem(b.Start, s, b));
                        }
                    }
                }
            }

            private void Edit(TemporalEdit edit, ref double delta, ref double ydelta, ref int changes, bool measureOnly)
            {
                // exit early if nothing to do
                if (dragAnchors.Count == 0)
                {
                    // Nothing selected in this editor means no change count, so the caller skips
                    // the invalidate.
                    return;
                }

                // we are dirty!
                changes += dragAnchors.Count;

                Block block = (Block)AttachedProperty;
                switch (edit)
                {
                    case TemporalEdit.Delete:
                        foreach (DragItem drag in dragAnchors)
                        {
                            block.RemoveBlock(drag.Block);
                            drag.Editor.Parent.RemoveChildById(drag.Editor.Id);
                        }
                        break;

                    case TemporalEdit.Move:
                        foreach (DragItem drag in dragAnchors)
                        {
                            // measure for snaps
                            double newStart = Macro.bound(drag.T + delta, 0, 1 - drag.Block.Length / 2);
                            if (measureOnly)
                            {
                                // Measure only clamps delta and writes it back, so the outer code
                                // can pass the bounded value to every row.
                                delta = newStart - drag.T;
                                continue;
                            }

                            // do real drag
                            drag.Block.Start = newStart;
                            drag.Editor.Box.ContentRectangle.Left = new LayoutValue(drag.Block.Start, LayoutValue.UnitType.Ratio);
                            drag.Editor.Box.ContentRectangle.Right = new LayoutValue(drag.Block.Start + drag.Block.Length,
                                                                                     LayoutValue.UnitType.Ratio);
                        }

                        // happen after all bocks are changed, so we don't temporarily clobber ones forward in time and back in time
                        if (!measureOnly)
                        {
                            // Blocks are resorted only after all of them have moved, so their
                            // order is settled once for the final positions.
                            ResortBlocks();
                            Skin.ApplyLayoutChange();
                            Invalidate();
                        }
                        break;

                    case TemporalEdit.DeferDrag:
                        {
                            // process these calls here so we get correct ydelta and remainders
                            if (measureOnly)
                            {
                                foreach (DragItem drag in dragAnchors)
                                {
                                    // Each selected block narrows the allowed range in turn, so
                                    // the final delta suits all of them.
                                    delta = Macro.bound(delta, -drag.T, 1 - (drag.T + drag.Block.Length / 2));
                                }
                            }
                            else
                            {
                                // adjust the ghost drag blocks
                                deferDragOffset = delta;
                                Invalidate();
                            }
                        }
                        break;

                    default:
                        break;
                }
            }

            /// <summary>
            /// copy adds clones at the ghost position and moves the selection onto them. Otherwise
            /// the originals are moved. Either way, blocks are resorted once at the end.
            /// </summary>
            private void DeferDragCommit(bool copy)
            {
                if (dragAnchors.Count > 0)
                {
                    Block block = (Block)AttachedProperty;

                    foreach (DragItem drag in dragAnchors)
                    {
                        if (copy)
                        {
                            // create a temporarry clone
                            Block dup = drag.Block.Clone();
                            dup.Start = drag.T + deferDragOffset;

                            // add to the real block, adding it directly
                            block.AddBlock(dup, false);

                            // add the editor directly
                            CanvasNode view = (CanvasNode)Skin.FindChildById("innerClient");
                            BlockEditor editor = CreateBlockEditor(StyleSheet, dup, VerticalRange,
                                                                   view, true, +1, BlockEditors_Changed);
                            editor.Clicked += new BlockEditor.ClickHandler(BlockEditors_Clicked);
                            editor.Pressed += new BlockEditor.PressHandler(BlockEditors_Pressed);

                            // select the dragged item and deselect the original
                            drag.Editor.Selection = 0;
                            editor.Selection = 1;
                        }
                        else
                        {
                            // directly move the real block as we dragged a ghost
                            drag.Block.Start = drag.T + deferDragOffset;
                            drag.Editor.Box.ContentRectangle.Left = new LayoutValue(drag.Block.Start, LayoutValue.UnitType.Ratio);
                            drag.Editor.Box.ContentRectangle.Right = new LayoutValue(drag.Block.Start + drag.Block.Length,
                                                                                     LayoutValue.UnitType.Ratio);
                        }
                    }

                    // happen after all bocks are changed, so we don't temporarily clobber ones forward in time and back in time
                    ResortBlocks();
                    Skin.ApplyLayoutChange();
                    Invalidate();
                }
            }

            /// <summary>
            /// Deferred edits commit or discard their ghost and always clear the offset. For other
            /// edits, cancel runs Edit with a zero delta, which puts the blocks back at their Begin
            /// start times.
            /// </summary>
            private void EndEdit(TemporalEdit edit, bool cancel, ref int changes)
            {
                // act on special case deferring
                if (edit == TemporalEdit.DeferCopy || edit == TemporalEdit.DeferDrag)
                {
                    if (!cancel)
                    {
                        DeferDragCommit(edit == TemporalEdit.DeferCopy);
                    }
                    deferDrag = false;
                    deferDragOffset = 0;
                    Invalidate();
                    return;
                }

                // process cancels: every edit operation in this container issues BEGIN / END / CANCEL pairs correctly
                //                  So we don't have to worry about things being canceled that we have not began to edit
                // process ends: nothing to do
                if (cancel)
                {
                    int save = changes;
                    double delta = 0, ydelta = 0;
                    Edit(edit, ref delta, ref ydelta, ref changes, false);
                    if (save != changes)
                    {
                        Invalidate();  //Cleaned up at the root
                    }
                }
            }

            /// <inheritdoc />
            public void EditOperation(TemporalEdit edit, EditStage editStage, double anchorT, ref double delta, ref double ydelta)
            {
                // Stages combine: OneShot runs begin and apply; Measure only clamps the delta; End
                // and EndCancel finish the edit. The function editor then sees the same stage and
                // delta, and it is required to exist.
                int changes = 0;

                // process begin
                if (editStage == EditStage.Begin || editStage == EditStage.OneShot)
                {
                    BeginEdit(edit);
                }

                // process moves
                if (editStage == EditStage.OneShot || editStage == EditStage.Inner || editStage == EditStage.Measure)
                {
                    Edit(edit, ref delta, ref ydelta, ref changes, (editStage == EditStage.Measure));
                }

                // process ends
                if (editStage == EditStage.End || editStage == EditStage.EndCancel)
                {
                    EndEdit(edit, editStage == EditStage.EndCancel, ref changes);
                }

                // do inner evaluators
                EvaluatorEditor eval = (EvaluatorEditor)Skin.FindChildById("editor_Function");
                eval.EditOperation(edit, editStage, anchorT, ref delta, ref ydelta);

                // invalidate if in the middle of an edit
                if (changes > 0 && editStage != EditStage.Measure)
                {
                    Invalidate();
                }
            }

            private void BlockEditor_MouseDown(Node hit, Widget.MouseState ms)
            {
                Block block = (Block)AttachedProperty;
                if (block != null)
                {
                    // Pressing the root block selects at the mouse position and scrubs to it.
                    // Pressing a child block clears this editor's own selection.
                    if (block.IsRootBlock)
                    {
                        double position = ms.XFloat / Dimensions.Width;
                        UpdateSelection(position, false);
                        if (Scrubbed != null) Scrubbed(position);
                    }
                    else
                    {
                        DeselectAll(null);
                    }

                    // Notify of subitem presses
                    if (Pressed != null)
                        Pressed(this, true, ExtendSelectionCheck());
                }
            }

            /// <summary>
            /// Gets a unique Id for a block editor on a given block
            /// </summary>
            /// <param name="block">Block in question</param>
            /// <returns>Id string</returns>
            public static string BlockEditorId(Block block)
            {
                // Ids must be unique within a skin, because the editors are found by id. The root
                // uses a fixed id, and other blocks use their UniqueId in invariant format.
                if (block.IsRootBlock)
                {
                    return "rootblockeditor";
                }
                else
                {
                    return "blockeditor_" + block.UniqueId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// Creates a block editor widget and attaches it to a given UI context (like a canvas). This handles
            /// the recursive creation of the block editors, so that all sub-blocks get editors.
            /// </summary>
            /// <param name="stylesheet">Active stylesheet</param>
            /// <param name="block">The block to attach the widget to</param>
            /// <param name="vRange">The initial vertical range of the nominator</param>
            /// <param name="uiContext">Context to attach to (node attach happens here)</param>
            /// <param name="setLayout">While attaching, apply a layout to the editor</param>
            /// <param name="level">Recursive level; root level block control the block namespace</param>
            /// <param name="changeHandler">Method to handle notification of change</param>
            /// <returns>The widget, attached to the given context</returns>
            public static BlockEditor CreateBlockEditor(StyleSheet stylesheet, Block block, Range vRange, CanvasNode uiContext,
                bool setLayout, int level, Editor.ChangeHandler changeHandler)
            {
                string id = BlockEditorId(block);
                // create skin node
                BlockEditor editor = new BlockEditor(stylesheet, stylesheet.GetSkin(uiContext, typeof(BlockEditor), id));
                uiContext.Add(editor);

                // set identity
                editor.Id = id;
                editor.Binding = String.Empty;
                editor.Visible = true;

                // wrap up editor
                editor.DataContext = block;
                editor.VerticalRange = vRange;
                editor.Changed += changeHandler;

                // set layout details
                // start with infinite height, and stretch over to end time (ie stretch to  full width)
                if (setLayout)
                {
                    editor.Box.ContentRectangle = new LayoutRectangle(new LayoutValue(0, LayoutValue.UnitType.Ratio),
                                                                      new LayoutValue(block.Start + block.Length, LayoutValue.UnitType.Ratio),
                                                                      new LayoutValue(1, LayoutValue.UnitType.Ratio),
                                                                      new LayoutValue(block.Start, LayoutValue.UnitType.Ratio));
                }

                // manage recursion
                if (level == 0)
                {
                    editor.DropTarget = true;

                    CanvasNode view = (CanvasNode)editor.FindChildById("innerClient");
                    foreach (Block prop in block.Children)
                    {
                        BlockEditor e = CreateBlockEditor(stylesheet, prop, vRange, view, true, +1, editor.BlockEditors_Changed);
                        e.Pressed += new BlockEditor.PressHandler(editor.BlockEditors_Pressed);
                        e.Clicked += new BlockEditor.ClickHandler(editor.BlockEditors_Clicked);
                    }
                }
                return editor;
            }

            private void BlockEditors_Pressed(BlockEditor editor, bool mouseDown, bool extendSelection)
            {
                if (editor == null)
                {
                    DeselectAll(null);
                    return;
                }
                // A child press is turned into a selection click at the middle of the child block.
                // On release, the mouseUp rules apply.
                UpdateSelection((editor.Box.ContentRectangle.Left.Value + editor.Box.ContentRectangle.Right.Value) / 2, !mouseDown);
            }

            private void BlockEditors_Clicked(double position)
            {
                if (Clicked != null) Clicked(position);
            }

            private void BlockEditors_Changed(Editor editor, ChangeDetails change)
            {
                Invalidate();
                NotifyChange(change);
            }

            /// <summary>
            /// While capture follows a fresh drop, the mouse stretches the new block from where it
            /// was dropped. Moving right sets the end, and moving left sets the start, keeping the
            /// drop point as the other edge.
            /// </summary>
            private void BlockEditor_PostDrop(PointF ptf)
            {
                if (dragDropBlock != null)
                {
                    BlockEditor editor = (BlockEditor)Skin.FindChildById(BlockEditorId(dragDropBlock));
                    double time = ptf.X / Dimensions.Width;

                    if (time > (dropPosition - 0.00001))
                    {
                        // drag is to the right so set end to where we dropped it
                        editor.ToggleActivationTags("startedit", false);
                        editor.ToggleActivationTags("endedit", true);

                        dragDropBlock.Start = dropPosition;
                        // The length is never below 0.00001, so a click at the drop point leaves a
                        // tiny block rather than one with zero or negative length.
                        dragDropBlock.Length = System.Math.Max(time - dropPosition, 0.00001);
                    }
                    else
                    {
                        // drag is to the left, so set start to where we dropped it
                        editor.ToggleActivationTags("startedit", true);
                        editor.ToggleActivationTags("endedit", false);

                        dragDropBlock.Start = time;
                        dragDropBlock.Length = dropPosition - time;
                    }

                    OnBlockChange(dragDropBlock);
                }
            }

            /// <summary>
            /// Any left or right click, or Escape, finishes stretching the block. It is faded in
            /// and the change is reported, and false is returned. All other input returns true.
            /// </summary>
            private bool BlockEditor_PostDropEventHandler(MouseEventArgs me, KeyEventArgs ke, PointF ptf)
            {
                bool cancel = (me != null && (me.Button == MouseButtons.Left || me.Button == MouseButtons.Right)) ||
                              (ke != null && ke.KeyCode == Keys.Escape);
                if (cancel)
                {
                    if (dragDropBlock != null)
                    {
                        BlockEditor editor = (BlockEditor)Skin.FindChildById(BlockEditorId(dragDropBlock));
                        editor.ToggleActivationTags("startedit.endedit", false);
                        editor.ToggleActivationTags("dragmode", false);

                        ValueRow row = (ValueRow)WidgetHost.AnimationTimeline.AddRow(editor, "Effects.[\"Opacity\"].Value", true, false);
                        row.Initialize("fade-in", null, new Block(WidgetHost.AnimationTime, .25, 1, new LinearRamp(1), Block.CombineMode.Join), true, true, editor.InvalidationDelegate);

                        NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Changed));
                        dragDropBlock = null;
                    }
                    return false;
                }

                return true;
            }

            private void BlockEditor_DragDropDrop(System.Windows.Forms.IDataObject data, PointF ptf)
            {
                if (dragDropBlock != null)
                {
                    WidgetHost.DisableOverlay(false);
                    // The block's current start becomes the fixed end for stretching, and capture
                    // then takes over the mouse.
                    dropPosition = dragDropBlock.Start;
                    WidgetHost.EnterCaptureMode(this, BlockEditor_PostDrop, BlockEditor_PostDropEventHandler);
                }
            }

            private void BlockEditor_DragDropQuery(System.Windows.Forms.IDataObject data, PointF ptf, ref bool allow)
            {
                if (data.GetDataPresent(typeof(BlockCollectionItem)))
                {
                    allow = true;
                }
            }

            private void ResortBlocks()
            {
                // Resort orders the blocks, and then each editor's ZOrder is set to its block's
                // index so the drawing order follows time order.
                Block block = (Block)DataBinding.GetProperty(ActiveDataContext, Binding);
                block.Resort(false);

                Node parent = null; // set from the child editors below
                for (int i = 0; i < block.Children.Count; i++)
                {
                    Block currentBlock = block.Children[i];
                    BlockEditor editor = (BlockEditor)Skin.FindChildById(BlockEditorId(currentBlock));
                    editor.ZOrder = i;
                    parent = editor.Parent;
                }

                //This call will determine if a Resort operation must occur further up the stack.
                parent.Resort();
            }

            private void OnBlockChange(Block block)
            {
                if (block != null)
                {
                    BlockEditor editor = (BlockEditor)Skin.FindChildById(BlockEditorId(block));

                    editor.Box.ContentRectangle.Left = new LayoutValue(block.Start, LayoutValue.UnitType.Ratio);
                    editor.Box.ContentRectangle.Right = new LayoutValue(block.Start + block.Length, LayoutValue.UnitType.Ratio);

                    ResortBlocks();
                }
                Skin.ApplyLayoutChange();
            }

            private Block AddNewBlock(BlockCollectionItem blockItem, PointF ptf)
            {
                Block newBlock = blockItem.Block.Clone();
                Block block = (Block)DataBinding.GetProperty(ActiveDataContext, Binding);

                // The new block spans the mouse ±30 px, with its start clamped to 0. For example,
                // x = 200 on a 1000 px editor gives a start of 0.17 and a length of 0.06.
                newBlock.Start = System.Math.Max((ptf.X - DragDropLeadIn) / Dimensions.Width, 0);
                newBlock.Length = (ptf.X + DragDropLeadIn) / Dimensions.Width - newBlock.Start;
                // The block is added to the data at once, so a leave or an Escape must remove it
                // again.
                block.AddBlock(newBlock, true);

                CanvasNode view = (CanvasNode)Skin.FindChildById("innerClient");
                BlockEditor editor = CreateBlockEditor(StyleSheet, newBlock, VerticalRange, view,
                    true, +1, BlockEditors_Changed);
                editor.Clicked += new BlockEditor.ClickHandler(BlockEditors_Clicked);
                editor.Pressed += new BlockEditor.PressHandler(BlockEditors_Pressed);

                editor.ToggleActivationTags("dragmode", true);

                editor.AddEffect("Opacity", null);
                // Half opacity marks the block as still being placed.
                DataBinding.SetProperty(editor, "Effects.[\"Opacity\"].Value", 0.5);

                //Return the new block so the child can do drag drop and get a handle to it in the child
                return newBlock;
            }

            private void BlockEditor_DragDropEnter(System.Windows.Forms.IDataObject data, PointF ptf)
            {
                if (data.GetDataPresent(typeof(BlockCollectionItem)))
                {
                    // disable overlay
                    WidgetHost.DisableOverlay(true);

                    // get bock item
                    BlockCollectionItem item = (BlockCollectionItem)data.GetData(typeof(BlockCollectionItem));

                    // do new block op
                    try
                    {
                        Block newBlock = AddNewBlock(item, ptf);
                        dragDropBlock = newBlock;
                        OnBlockChange(newBlock);
                    }
                    catch (Exception)
                    {
                        // ignore items that cannot be added
                    }
                }
            }

            private void BlockEditor_DragDropOver(System.Windows.Forms.IDataObject data, PointF ptf)
            {
                if (dragDropBlock != null)
                {
                    // While hovering, only the start follows the mouse. The length stays as
                    // created.
                    dragDropBlock.Start = System.Math.Max((ptf.X - DragDropLeadIn) / Dimensions.Width, 0);
                    OnBlockChange(dragDropBlock);
                }
            }

            private void BlockEditor_DragDropLeave()
            {
                if (dragDropBlock != null)
                {
                    // Leaving the editor removes both the preview widget and the block, and
                    // re-enables the overlay.
                    Skin.RemoveChildById(BlockEditorId(dragDropBlock));

                    Block block = (Block)DataBinding.GetProperty(ActiveDataContext, Binding);
                    block.RemoveBlock(dragDropBlock);
                    OnBlockChange(null);

                    dragDropBlock = null;
                    WidgetHost.DisableOverlay(false);
                }
            }

            private void BlockEditor_HostChanged()
            {
                if (Host == null)
                {
                    // wipe out popup editor
                    Factory.DismissPopupEditor(this);
                }
            }

            private void BlockEditor_MouseLeave()
            {
                ToggleActivationTags("hover.levelhover.startedit.endedit", false);
            }

            private void BlockEditor_MouseEnter(Node hit)
            {
                string tags = "hover";
                double hideTime = 0;

                switch (hit.Id)
                {
                    case "leftedge":
                        tags += ".startedit";
                        // The edge tags stay on for 0.07 s after being set.
                        hideTime = 0.07;
                        break;

                    case "rightedge":
                        tags += ".endedit";
                        hideTime = 0.07;
                        break;
                }

                // control tags and hide times
                ToggleActivationTags(tags, true, hideTime);
            }

            private void BlockEditor_PopModalEditor(Block block, Node anchor)
            {
                // pop an editor
                string f = block.Function == null ? string.Empty : block.Function.Description;
                Factory.PopupModalEditor(f, block, string.Empty, this, anchor, new PointF(10, 0), false, PopupEditor_Changed, null);
            }

            private void BlockEditor_Click(Node hit, bool right)
            {
                Block block = (Block)AttachedProperty;
                if (block != null)
                {
                    if (hit.Id == "expand" && !right)
                    {
                        if (Pressed != null)
                            Pressed(null, false, false);

                        BlockEditor_PopModalEditor(block, hit);
                        return;
                    }

                    // handoff base on block and click
                    if (block.IsRootBlock)
                    {
                        if (right)
                        {
                            // The click point is kept in editor coordinates so that "Add Curve"
                            // can place the new block where the menu was opened.
                            ptfContextMenuClick = new PointF(WidgetHost.MouseClientPosition.X, WidgetHost.MouseClientPosition.Y);
                            ptfContextMenuClick = Convert(ptfContextMenuClick, (uint)CoordinateSpace.SimulCast);
                            WidgetHost.PopContextMenu(this, block);
                        }
                    }
                    else
                    {
                        // Notify of subitem presses
                        if (Pressed != null)
                            Pressed(this, false, ExtendSelectionCheck());

                        if (!right)
                        {
                            if (Clicked != null)
                            {
                                if (hit.Id == "rightedge")
                                {
                                    Clicked(block.Start + block.Length);
                                }
                                else
                                if (hit.Id == "leftedge")
                                {
                                    Clicked(block.Start);
                                }
                            }
                        }
                        else
                        {
                            WidgetHost.PopContextMenu(this, block);
                        }
                    }
                }
                return;
            }

            /// <summary>
            /// Override to create a context menu for a drag object
            /// </summary>
            /// <param name="context">context</param>
            /// <returns>drag context menu</returns>
            public override ContextMenu CreateContextMenu(object context)
            {
                // A Block context gives the block menu. Any other context is a deferred drag and
                // gets Move, Copy and Cancel.
                if (context is Block)
                {
                    Block block = (Block)context;
                    ContextMenu menu = new ContextMenu();
                    if (block.IsRootBlock)
                    {
                        menu.MenuItems.Add(Resources.Menus.AddCurve); // Add Curve
                    }
                    else
                    {
                        menu.MenuItems.Add(Resources.Menus.Delete); // Delete
                        menu.MenuItems.Add(Resources.Menus.SaveToCurves); // Save to Curves
                        menu.MenuItems.Add("-");
                        menu.MenuItems.Add(Resources.Menus.PropertiesDlg); // Properties Dlg
                    }
                    return menu;
                }

                // default is drag block menu
                ContextMenu dragContextMenu = new ContextMenu();
                dragContextMenu.MenuItems.Add(Resources.Menus.Move); // Move
                dragContextMenu.MenuItems.Add(Resources.Menus.Copy); // Copy
                dragContextMenu.MenuItems.Add("-");
                dragContextMenu.MenuItems.Add(Resources.Menus.Cancel); // Cancel
                return dragContextMenu;
            }

            /// <summary>
            /// Called when a context menu is dismissed
            /// </summary>
            /// <param name="context">Context item</param>
            public override void OnContextMenuDismiss(object context)
            {
                // Only drag menus need tidying up. A dismissed drag menu cancels the ghost move.
                if (context is Block)
                {
                    return;
                }

                // drag end with no command
                BlockEditor_EndDeferDrag(TemporalEdit.DeferDrag, true);
            }

            /// <summary>
            /// Called when an item is selected in a context menu
            /// </summary>
            /// <param name="item">Menu item that was selected</param>
            /// <param name="context">Context menu item that pointed to</param>
            public override void OnContextMenuSelect(MenuItem item, object context)
            {
                if (context is Block)
                {
                    Block block = (Block)context;
                    if (block.IsRootBlock)
                    {
                        if (item.Text == Resources.Menus.AddCurve) // Add Curve
                        {
                            // show palette
                            Point p = new Point((int)ptfContextMenuClick.X, (int)ptfContextMenuClick.Y);
                            PaletteManager.ShowPalettePopup(
                                this,
                                Resources.DisplayStrings._Curves,
                                BlockCollection.Instance,
                                this,
                                p,
                                Collection_Selected);
                        }
                    }
                    else
                    {
                        if (item.Text == Resources.Menus.Delete)
                        {
                            // Selecting this block first makes the Delete below act on it. The
                            // delete starts from the nearest temporal ancestor, so the selection
                            // across that subtree is used.
                            Selection = 1;

                            TemporalEditorHelpers.Edit(GetParentOfType(typeof(ITemporalEditor)), null, TemporalEdit.Delete, EditStage.OneShot, 0, 0, 0);
                            NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.Changed));
                        }
                        else if (item.Text == Resources.Menus.SaveToCurves)
                        {
                            BlockCollection.Instance.Save(new BlockCollectionItem(block, string.Empty), string.Empty, true, this);
                        }
                        else if (item.Text == Resources.Menus.PropertiesDlg)
                        {
                            BlockEditor_PopModalEditor(block, FindChildById("expand"));
                        }
                    }
                }
                else
                {
                    // An empty item text counts as cancel, like choosing Cancel.
                    bool cancel = string.IsNullOrEmpty(item.Text) || (item.Text == Resources.Menus.Cancel);
                    BlockEditor_EndDeferDrag(item.Text == Resources.Menus.Copy ? TemporalEdit.DeferCopy : TemporalEdit.DeferDrag, cancel);
                }
            }

            private void Collection_Selected(ICollectionItem item)
            {
                if (item is BlockCollectionItem)
                {
                    PointF pt = ptfContextMenuClick;
                    Block block = AddNewBlock((BlockCollectionItem)item, pt);
                    // The curve is added at the menu click and then stretched by the mouse,
                    // exactly like a drag-and-drop.
                    dragDropBlock = block;

                    // calculeate drop position
                    WidgetHost.ModalWidget = null;
                    dropPosition = dragDropBlock.Start;
                    WidgetHost.EnterCaptureMode(this, BlockEditor_PostDrop, BlockEditor_PostDropEventHandler);
                }
            }

            private void PopupEditor_Changed(Editor editor, ChangeDetails change)
            {
                Invalidate();
                NotifyChange(change);
            }
        }

        /// <summary>
        /// RowEditor
        /// </summary>
        public class RowEditor : Editor, ITemporalEditor
        {
            private bool oddShading;
            private TimelineEditor timelineEditor;
            private Row row;        // the attached row that holds the editor
            private Editor editor;  // the embedded editor

            /// <summary>
            /// Row editor constructor
            /// </summary>
            public RowEditor(StyleSheet stylesheet, string skin)
                : base(stylesheet, skin == null || skin == string.Empty ? "#timeline.row.xml" : skin)
            {
                HostChanged += new HostChangedHandler(RowEditor_HostChanged);
                CanvasNode graphArea = (CanvasNode)Skin.FindChildById("graphArea");

                if (graphArea != null)
                {
                    graphArea.PreDraw += new DrawHandler(RowEditor_DrawCoordinateSystem);
                    graphArea.PostDraw += new DrawHandler(RowEditor_DrawSignal);
                }

                CanvasNode client = (CanvasNode)Skin.FindChildById("client");
                if (client != null)
                {
                    client.PostDraw += new DrawHandler(RowEditor_DrawOverlays);
                }

                Subhittest += new SubHittestHandler(RowEditor_Subhittest);
            }

            /// <summary>
            /// Disabled rows, or rows inside a disabled parent, return null so clicks pass through
            /// them.
            /// </summary>
            private Node RowEditor_Subhittest(Node subnode, bool dragDropTest)
            {
                // disabled rows do not interact.
                if (row != null && row.IsDisabled(true))
                {
                    return null;
                }

                return subnode;
            }

            /// <summary>
            /// Attached row
            /// </summary>
            public Row AttachedRow
            {
                get { return row; }
                set
                {
                    row = value;
                }
            }

            /// <summary>
            /// Timeline editor that owns this row editor
            /// </summary>
            public TimelineEditor TimelineEditorParent
            {
                get { return timelineEditor; }
                set
                {
                    if (timelineEditor != null)
                    {
                        timelineEditor.ViewChanged -= new TimelineEditor.ViewChangeHandler(timelineEditor_ViewChanged);
                    }
                    timelineEditor = value;
                    if (timelineEditor != null)
                    {
                        timelineEditor.ViewChanged += new TimelineEditor.ViewChangeHandler(timelineEditor_ViewChanged);
                    }
                }
            }

            /// <summary>
            /// Odd: true if this should be rendered with odd shading
            /// </summary>
            public bool OddShading
            {
                get { return oddShading; }
                set
                {
                    ToggleActivationTags("odd", value);
                    ToggleActivationTags("even", !value);
                    oddShading = value;
                }
            }

            /// <inheritdoc />
            public override bool IsSupportedType(Type type)
            {
                return type.FullName == typeof(Row).FullName;
            }

            /// <inheritdoc />
            public override void OnDataContextChange(bool typechange)
            {
                // Builds the embedded editor for the row type. Parameter rows get a block editor,
                // keyframed rows a keyframe editor, and level-1 groups a range editor. Any old one
                // is removed first, so rebuilding does not duplicate it.
                Row row = (Row)AttachedProperty;
                if (row != null)
                {
                    CanvasNode client = (CanvasNode)Skin.FindChildById("client");
                    if (row.Type == Row.RowType.Parameter)
                    {
                        ValueRow parameter = (ValueRow)row;
                        client.RemoveChildById(TimelineEditor.BlockEditor.BlockEditorId(parameter.BlockContainer));
                        // The nominal range becomes the vertical range. Value-to-height mapping in
                        // the graph follows it.
                        BlockEditor temp = BlockEditor.CreateBlockEditor(StyleSheet, parameter.BlockContainer, parameter.NominalRange, client, false, 0, ContainedEditor_Changed);
                        temp.Clicked += new BlockEditor.ClickHandler(editor_Scrubbed);
                        temp.Scrubbed += new BlockEditor.ScrubHandler(editor_Scrubbed);
                        temp.Pressed += new BlockEditor.PressHandler(editor_Pressed);
                        editor = temp;
                    }
                    else
                    if (row.Type == Row.RowType.Keyframed)
                    {
                        KeyframeRow keyframed = (KeyframeRow)row;
                        string id = "keyframe";
                        client.RemoveChildById(id);

                        IRowEditor c = (IRowEditor)StyleSheet.CreateWidget(client, -1, typeof(IRowEditor), keyframed, "KeyframeContainer",
                                                                           typeof(IRow), true, id, new ChangeHandler(ContainedEditor_Changed));
                        editor = c;
                    }
                    else
                    if (row.Type == Row.RowType.Group && row.Level == 1)
                    {
                        string id = "range";
                        client.RemoveChildById(id);
                        RangeEditor r = (RangeEditor)StyleSheet.CreateWidget(client, -1, typeof(RangeEditor), row, "Range",
                                                                             typeof(Range), true, id, new ChangeHandler(ContainedEditor_Changed));
                        r.AggressiveUpdate = false;
                        editor = r;
                    }

                    if (timelineEditor != null)
                    {
                        // The new editor is positioned at once, without waiting for the next view
                        // change.
                        timelineEditor_ViewChanged();
                    }
                }
            }

            private void editor_Pressed(BlockEditor editor, bool mouseDown, bool extendSelection)
            {
                // Without Ctrl, pressing a block clears selections in the other rows. This row is
                // skipped because it handles its own selection.
                if ((timelineEditor != null) && !extendSelection)
                    timelineEditor.DeselectAll(this);
            }

            private void editor_Scrubbed(double position)
            {
                Row row = (Row)AttachedProperty;
                if (row != null)
                {
                    // this is in normalized coordinates (0, 1), need to translate to absolute time
                    position = row.GetRelativeTime(position, null, false);
                    timelineEditor.SetCursorPosition(position * timelineEditor.Range);
                }
            }

            /// <inheritdoc />
            public bool RootTemporalEditor
            {
                get { return false; }
            }

            /// <inheritdoc />
            public void DeselectAll(object skip)
            {
                if ((editor != null) && (editor is ITemporalEditor))
                {
                    ITemporalEditor temporal = (ITemporalEditor)editor;
                    temporal.DeselectAll(skip);
                }
            }

            /// <inheritdoc />
            public void SetTimeSelection(double start, double length)
            {
                if ((editor != null) && (editor is ITemporalEditor))
                {
                    ITemporalEditor temporal = (ITemporalEditor)editor;
                    temporal.SetTimeSelection(start, length);
                }
            }

            /// <inheritdoc />
            public void EditOperation(TemporalEdit edit, EditStage editStage, double anchorT, ref double delta, ref double deltaY)
            {
                if ((editor != null) && (editor is ITemporalEditor))
                {
                    ITemporalEditor temporal = (ITemporalEditor)editor;
                    temporal.EditOperation(edit, editStage, anchorT, ref delta, ref deltaY);
                }
            }

            /// <summary>
            /// Update if changed
            /// </summary>
            /// <param name="binding">target property that changed</param>
            /// <returns>True if rows were updated</returns>
            public override bool ExternalUpdate(string binding)
            {
                Row row = (Row)AttachedProperty;
                // Only rows whose binding contains the changed binding are updated. Parameter rows
                // refresh their vertical range first. Keyframed rows are refreshed but still
                // report false.
                if (row != null && row.Binding.Contains(binding))
                {
                    if (row.Type == Row.RowType.Parameter)
                    {
                        ValueRow parameter = (ValueRow)row;
                        TimelineEditor.BlockEditor temp = (TimelineEditor.BlockEditor)Skin.FindChildById(TimelineEditor.BlockEditor.BlockEditorId(parameter.BlockContainer));
                        temp.VerticalRange = parameter.NominalRange;
                        return temp.ExternalUpdate(null);
                    }
                    else
                    if (row.Type == Row.RowType.Keyframed)
                    {
                        IRowEditor c = (IRowEditor)Skin.FindChildById("keyframe");
                        c.ExternalUpdate(null);
                    }
                }
                return false;
            }

            private void ContainedEditor_Changed(Editor editor, ChangeDetails change)
            {
                NotifyChange(editor, change);
            }

            private void RowEditor_DrawCoordinateSystem(GraphicsState gs)
            {
                Row gRow = (Row)DataBinding.GetProperty(ActiveDataContext, Binding);
                if (gRow != null && gRow.Type == Row.RowType.Parameter)
                {
                    ValueRow row = (ValueRow)gRow;

                    // if nominal range is [0,1] do not draw anything
                    if (row.NominalRange.Equals(new Range(0, 1), 0.000000001))
                    {
                        return;
                    }

                    // paint a sample line
                    CanvasNode graph = (CanvasNode)Skin.FindChildById("graphArea");
                    Range vRange = row.NominalRange;

                    double x1 = 0;
                    double x2 = Dimensions.Width;
                    // The y coordinate of value 0 in the graph, where the range's start maps to
                    // the bottom. For example, a range of (−1, 2) on a 100 px graph gives y = 50.
                    double y = (1.0 - (0.0 - vRange.Start) / vRange.Length) * graph.Dimensions.Height;

                    using (Pen complementLine = new Pen(Color.FromArgb(32, 16, 16, 16)))
                    {
                        gs.Graphics.DrawLine(complementLine, (float)x1, (float)y, (float)x2, (float)y);
                    }
                }
            }

            private void RowEditor_DrawSignal(GraphicsState gs)
            {
                Row gRow = (Row)DataBinding.GetProperty(ActiveDataContext, Binding);
                if (gRow != null)
                {
                    Range relativeRange = gRow.GetRelativeRange(null, true);
                    if (gRow.Type == Row.RowType.Parameter)
                    {
                        ValueRow row = (ValueRow)gRow;

                        Range vRange = row.NominalRange;

                        CanvasNode graph = (CanvasNode)Skin.FindChildById("graphArea");

                        CanvasNode parameterGraphStyle = (CanvasNode)Skin.FindChildById("graphStyle");
                        CanvasNode curveGraphStyle = (CanvasNode)Skin.FindChildById("curveStyle");

                        // Samples are spaced 1.5 × view length / width apart. For example, a view
                        // of 0.5 on a 750 px graph gives 0.001. The wider spacing at wide views
                        // keeps the point count bounded.
                        double screenScaler = timelineEditor.view.Length * 1.5;

                        double DrawingRate = screenScaler / graph.Dimensions.Width;
                        //Use target relative time and num lines to draw from that. Use that as a filter to figure out how many curve points used.
                        int NumLinesToDraw = (int)(relativeRange.Length / DrawingRate) + 3;
                        //Calculate first normalized value from start time
                        double initialTime = relativeRange.Start;

                        double graphWidthScaler = graph.Dimensions.Width / timelineEditor.view.Length;
                        double timelineOffset = timelineEditor.view.Start;

                        bool usingParameterColor = row.BlockContainer.Children.Count == 0;
                        double bottom = graph.Dimensions.Height;
                        Evaluator function = row.BlockContainer.Function;
                        PointF[] pts = new PointF[NumLinesToDraw];
                        // Sampling starts on a multiple of the spacing, so the points do not shift
                        // as the span moves.
                        double initInterval = System.Math.Floor(initialTime / DrawingRate) * DrawingRate;
                        // The curve is evaluated from the row's initial value. The line is drawn
                        // in the parameter colour when the row has no blocks, and in the curve
                        // colour otherwise.
                        function.InitialValue = row.InitialValue;
                        for (int c = 0; c < NumLinesToDraw; c++)
                        {
                            // track to segment
                            double y = function.Evaluate(row.RemapRange(initInterval, relativeRange));

                            // draw at the correct window position
                            double x1 = (initInterval - timelineOffset) * graphWidthScaler;
                            double b = (1.0 - (y - vRange.Start) / vRange.Length) * bottom;
                            pts[c] = new PointF((float)x1, (float)b);

                            // next line
                            initInterval += DrawingRate;
                        }
                        using (Pen targPen = usingParameterColor ? parameterGraphStyle.Style.CreateStroke(parameterGraphStyle) : curveGraphStyle.Style.CreateStroke(curveGraphStyle))
                        {
                            gs.Graphics.DrawLines(targPen, pts);
                        }
                        //Draw youself underneath the parameter
                        if (!usingParameterColor)
                        {
                            double initInterval1 = System.Math.Floor(initialTime / DrawingRate) * DrawingRate;
                            for (int c = 0; c < NumLinesToDraw; c++)
                            {
                                // track to segment
                                double y = row.ValueAt(initInterval1, relativeRange, false);

                                // draw at the correct window position
                                double x1 = (initInterval1 - timelineOffset) * graphWidthScaler;
                                double b = (1.0 - (y - vRange.Start) / vRange.Length) * bottom;
                                pts[c] = new PointF((float)x1, (float)b);

                                // next line
                                initInterval1 += DrawingRate;
                            }
                            using (Pen targPen = parameterGraphStyle.Style.CreateStroke(parameterGraphStyle))
                            {
                                gs.Graphics.DrawLines(targPen, pts);
                            }
                        }
                    }
                }
            }

            private void RowEditor_DrawOverlays(GraphicsState gs)
            {
                Row row = (Row)DataBinding.GetProperty(ActiveDataContext, Binding);
                if (row == null)
                {
                    return;
                }

                // draw mute overlay
                if (row.IsMuted(true) || row.IsDisabled(true))
                {
                    CanvasNode muteStyle = (CanvasNode)Skin.FindChildById(row.IsDisabled(true) ? "disabledStyle" : "muteStyle");
                    if (muteStyle != null)
                    {
                        using (Brush muteBrush = muteStyle.Style.CreateFillBrush(muteStyle))
                        {
                            if (muteBrush != null)
                            {
                                gs.Graphics.FillRectangle(muteBrush, 0, 0, Dimensions.Width, Dimensions.Height);
                            }
                        }
                    }
                }

                // draw container overlay
                Range relativeRange = row.GetRelativeRange(null, false);
                // Rows limited to part of the timeline are shaded outside their span. The span's
                // edges are converted into pixels in the current view.
                if (relativeRange.Start > 0 || relativeRange.Length < 1)
                {
                    CanvasNode main = (CanvasNode)Skin.FindChildById("client");
                    double timeToDrawLeft = timelineEditor.TimeToNormalizedValue(relativeRange.Start * timelineEditor.Range) * Dimensions.Width;
                    double timeToDrawRight = timelineEditor.TimeToNormalizedValue(relativeRange.End * timelineEditor.Range) * Dimensions.Width;

                    using (Brush clippingBrush = new SolidBrush(Color.FromArgb(100, 0, 0, 0)))
                    {
                        if (timeToDrawLeft > 0)
                        {
                            gs.Graphics.FillRectangle(clippingBrush, 0, 0, (float)timeToDrawLeft, main.Dimensions.Height);
                        }
                        if (timeToDrawRight < Dimensions.Width)
                        {
                            gs.Graphics.FillRectangle(clippingBrush, (float)timeToDrawRight, 0, main.Dimensions.Width - (float)timeToDrawRight, main.Dimensions.Height);
                        }
                    }
                }
            }

            private void RowEditor_HostChanged()
            {
                if (Host == null)
                {
                    timelineEditor.ViewChanged -= new TimelineEditor.ViewChangeHandler(timelineEditor_ViewChanged);
                }
            }

            /// <summary>
            /// Fits the embedded editor to the row's span within the current view. The edges come
            /// from TimeToNormalizedValue, so the editor may reach past the visible area.
            /// </summary>
            private void timelineEditor_ViewChanged()
            {
                object dataContext = ActiveDataContext;
                if (dataContext != null)
                {
                    Row relativeRow = (Row)DataBinding.GetProperty(dataContext, Binding);
                    if (relativeRow != null)
                    {
                        Range range = relativeRow.GetRelativeRange(null, true);
                        double normRangeStart = timelineEditor.TimeToNormalizedValue(range.Start * timelineEditor.Range);
                        double normRangeEnd = timelineEditor.TimeToNormalizedValue(range.End * timelineEditor.Range);

                        if (relativeRow.Type == Row.RowType.Parameter)
                        {
                            ValueRow parameter = (ValueRow)relativeRow;
                            TimelineEditor.BlockEditor temp = (TimelineEditor.BlockEditor)Skin.FindChildById(TimelineEditor.BlockEditor.BlockEditorId(parameter.BlockContainer));
                            temp.Box.ContentRectangle = new LayoutRectangle(new LayoutValue(0, LayoutValue.UnitType.Ratio), new LayoutValue(normRangeEnd, LayoutValue.UnitType.Ratio), new LayoutValue(1, LayoutValue.UnitType.Ratio), new LayoutValue(normRangeStart, LayoutValue.UnitType.Ratio));
                        }
                        else
                        if (relativeRow.Type == Row.RowType.Keyframed)
                        {
                            IRowEditor c = (IRowEditor)Skin.FindChildById("keyframe");

                            c.Box.ContentRectangle = new LayoutRectangle(new LayoutValue(0, LayoutValue.UnitType.Ratio), new LayoutValue(normRangeEnd, LayoutValue.UnitType.Ratio), new LayoutValue(1, LayoutValue.UnitType.Ratio), new LayoutValue(normRangeStart, LayoutValue.UnitType.Ratio));
                        }
                        else
                        if (relativeRow.Type == Row.RowType.Group)
                        {
                            RangeEditor r = (RangeEditor)Skin.FindChildById("range");
                            if (r != null)
                            {
                                r.Box.ContentRectangle = new LayoutRectangle(new LayoutValue(0, LayoutValue.UnitType.Ratio), new LayoutValue(normRangeEnd, LayoutValue.UnitType.Ratio), new LayoutValue(1, LayoutValue.UnitType.Ratio), new LayoutValue(normRangeStart, LayoutValue.UnitType.Ratio));
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Row label
        /// </summary>
        public class RowLabel : Editor
        {
            /// <summary>
            /// Event handler for all row changes
            /// </summary>
            /// <param name="row">target row</param>
            public delegate void RowChangeHandler(Row row);

            /// <summary>
            /// Event handler for all row changes
            /// </summary>
            /// <param name="row">Target row</param>
            /// <param name="editor">Editor that changed.</param>
            public delegate void RowChangeHandlerEx(Row row, Editor editor);

            private Row row;        // the attached row that holds the editor
            private bool oddShading;

            /// <summary>
            /// Row constructor
            /// </summary>
            public RowLabel(StyleSheet stylesheet, string skin)
                : base(stylesheet, string.IsNullOrEmpty(skin) ? "#timeline.rowlabel.leaf.xml" : skin)
            {
                CanvasNode client = (CanvasNode)Skin.FindChildById("client");
                if (client != null)
                {
                    client.PostDraw += new DrawHandler(RowLabel_DrawOverlays);
                }

                Subhittest += new SubHittestHandler(RowLabel_Subhittest);
            }

            private Node RowLabel_Subhittest(Node subnode, bool dragDropTest)
            {
                if (row != null && row.IsDisabled(true))
                {
                    return null;
                }

                return subnode;
            }

            private void RowLabel_DrawOverlays(GraphicsState gs)
            {
                if (row != null)
                {
                    // A disabled overlay is drawn only on the row that is itself disabled, not
                    // again on every child of a disabled parent.
                    bool parentIsDisabled = (row.Parent != null) ? row.Parent.IsDisabled(true) : false;

                    // draw disabled overlay
                    if (row.Disabled && !parentIsDisabled)
                    {
                        CanvasNode disabledStyle = (CanvasNode)Skin.FindChildById("disabledStyle");
                        if (disabledStyle != null)
                        {
                            using (Brush disabledBrush = disabledStyle.Style.CreateFillBrush(disabledStyle))
                            {
                                if (disabledBrush != null)
                                {
                                    gs.Graphics.FillRectangle(disabledBrush, 0, 0, Dimensions.Width, Dimensions.Height);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Attached row
            /// </summary>
            public Row AttachedRow
            {
                get { return row; }
                set
                {
                    row = value;
                    UpdateDescription();
                }
            }

            /// <summary>
            /// Updates the description for the row
            /// Needed when an external client changed the node, e.g. when a curve is edited
            /// </summary>
            public void UpdateDescription()
            {
                if (row != null)
                {
                    // load text
                    TextNode text = (TextNode)Skin.FindChildById("text");
                    if (text != null)
                    {
                        // manage renaming the text if we are a list item
                        string description;
                        // List items show their parent's description as a prefix. For example,
                        // "Parent: Item" is shown when the parent has a description.
                        if (row.IsListItem && row.Parent != null && !string.IsNullOrEmpty(row.Parent.Description))
                        {
                            description = row.Parent.Description + ": " + row.Description;
                        }
                        else
                        {
                            description = row.Description;
                        }

                        // trim long names
                        if (description.Length > 20)
                        {
                            description = description.Substring(0, 20) + "...";
                        }

                        // set them
                        text.Text = description;
                    }
                }
            }

            /// <summary>
            /// Event triggered when row expand state is toggled
            /// </summary>
            public event RowChangeHandler RowExpandToggleChanged;

            /// <summary>
            /// Event triggered when row maximized is toggled
            /// </summary>
            public event RowChangeHandler RowMaximizeChanged;

            /// <summary>
            /// Event triggered when row mute state is toggled
            /// </summary>
            public event RowChangeHandler RowMuteChanged;

            /// <summary>
            /// Event triggered when row is deleted
            /// </summary>
            public event RowChangeHandler RowDeleted;

            /// <summary>
            /// Event triggered when cascade toggle is changed
            /// </summary>
            public event RowChangeHandlerEx RowCascadeChanged;

            /// <summary>
            /// Event triggered when cascade popup trigger is toggled
            /// </summary>
            public event RowChangeHandlerEx RowCascadePopup;

            /// <summary>
            /// Event triggered when a row's save toggle is clicked
            /// </summary>
            public event RowChangeHandlerEx RowSaveClicked;

            // this shouldn't actually change anything since expanded is direct-bound to BooleanEditor
            // it is only here to manage state between rows
            private void RowLabel_Changed(Editor editor, ChangeDetails change)
            {
                bool notifyState = false;
                if (editor.Id == "expand")
                {
                    // toggle row state based on value of check button
                    // the check button is out of date when this message arrives,
                    // which is why we check the internal state of the row to control it
                    CanvasNode innerclient = (CanvasNode)Skin.FindChildById("innerclient");
                    if (innerclient != null)
                    {
                        innerclient.Visible = row.Expanded;
                    }

                    // notify toggle
                    if (RowExpandToggleChanged != null)
                    {
                        RowExpandToggleChanged(row);
                    }
                }
                else if (editor.Id == "delete")
                {
                    //Remove this row from its parent focing id's to be gen'ed on subsequent adds.
                    Row removedRow = row.Parent.RemoveChild(row, true, true);
                    if (RowDeleted != null)
                    {
                        RowDeleted(removedRow);
                    }
                    notifyState = true;
                }
                else if (editor.Id == "maximize")
                {
                    if (RowMaximizeChanged != null)
                    {
                        RowMaximizeChanged(row);
                    }
                }
                else if (editor.Id == "mute")
                {
                    if (RowMuteChanged != null)
                    {
                        RowMuteChanged(row);
                    }
                    notifyState = true;
                }
                else if (editor.Id == "save")
                {
                    if (RowSaveClicked != null)
                    {
                        RowSaveClicked(row, editor);
                    }
                }
                else if (editor.Id == "cascade")
                {
                    if (RowCascadeChanged != null)
                    {
                        RowCascadeChanged(row, editor);
                    }
                    notifyState = true;
                }
                else if (editor.Id == "cascadepopup")
                {
                    if (RowCascadePopup != null)
                    {
                        RowCascadePopup(row, editor);
                    }
                }

                if (notifyState)
                {
                    NotifyChange(change);
                }
            }

            /// <summary>
            /// Allow labels to forward mouse wheel up to the timeline editor
            /// </summary>
            public override bool OnMouseWheel(CanvasNode hit, int delta, PointF ptf)
            {
                TimelineEditor root = (TimelineEditor)hit.GetParentOfType(typeof(TimelineEditor));
                // Labels pass the wheel to the owning timeline with themselves as the hit node.
                // The timeline then scrolls the row stack.
                return root.OnMouseWheel(this, delta, new PointF(0, 0));
            }

            /// <inheritdoc />
            public override bool PromoteDrag(Node subhit)
            {
                // Every label can start a drag; the timeline treats that drag as the row height
                // splitter.
                return true;
            }

            /// <summary>
            /// Odd: true if this should be rendered with odd shading
            /// </summary>
            public bool OddShading
            {
                get { return oddShading; }
                set
                {
                    ToggleActivationTags("odd", value);
                    ToggleActivationTags("even", !value);
                    oddShading = value;
                }
            }

            /// <inheritdoc />
            public override void OnDataContextChange(bool typechange)
            {
                CanvasNode cascade = (CanvasNode)Skin.FindChildById("cascade");
                CanvasNode toggle = (CanvasNode)Skin.FindChildById("toggle");
                CanvasNode buttons = (CanvasNode)Skin.FindChildById("buttons");
                CanvasNode minmax = (CanvasNode)Skin.FindChildById("minmax");

                // set up cascade if necessary
                if (cascade != null)
                {
                    cascade.RemoveAll();
                    // This method reads row without a null check, so AttachedRow must be set
                    // before the data context changes.
                    if (row.IsCascadeable)
                    {
                        // check button forces cascadeableif it is there, no matter what
                        BooleanEditor bcascade = (BooleanEditor)StyleSheet.CreateWidget(
                            cascade,
                            0,
                            typeof(BooleanEditor),
                            row,
                            "Cascade.Enabled",
                            typeof(bool),
                            true,
                            "cascade",
                            new ChangeHandler(RowLabel_Changed));

                        Check popCascade = (Check)StyleSheet.CreateWidget(
                            cascade,
                            -1,
                            typeof(Check),
                            null,
                            string.Empty,
                            null,
                            true,
                            "cascadepopup",
                            new ChangeHandler(RowLabel_Changed));

                        bcascade.TooltipText = CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources.Tooltips.CascadeToggle;
                        popCascade.TooltipText = CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources.Tooltips.CascadeProperties;
                    }
                }

                // expand/collapse button
                if (toggle != null)
                {
                    toggle.RemoveAll();
                    BooleanEditor expandToggle = (BooleanEditor)StyleSheet.CreateWidget(
                        toggle,
                        -1,
                        typeof(BooleanEditor),
                        row,
                        "Expanded",
                        typeof(bool),
                        true,
                        "expand",
                        new ChangeHandler(RowLabel_Changed));
                    expandToggle.TooltipText = CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources.Tooltips.ExpandCollapse;

                    // manage child binding
                    RowLabel_Changed(expandToggle, ChangeDetails.Undefined);
                }

                if (minmax != null)
                {
                    minmax.RemoveAll();
                    BooleanEditor bmaximize = (BooleanEditor)StyleSheet.CreateWidget(
                        minmax,
                        -1,
                        typeof(BooleanEditor),
                        row,
                        "Maximized",
                        typeof(bool),
                        true,
                        "maximize",
                        new ChangeHandler(RowLabel_Changed));

                    bmaximize.TooltipText = CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources.Tooltips.Maximize;
                }

                // delete button
                if (buttons != null)
                {
                    buttons.RemoveAll();
                    // Only level-1 rows get a save button; every row gets delete and mute.
                    if (row != null && row.Level == 1)
                    {
                        // save button
                        Check save = (Check)StyleSheet.CreateWidget(
                            buttons,
                            -1,
                            typeof(Check),
                            null,
                            string.Empty,
                            null,
                            true,
                            "save",
                            new ChangeHandler(RowLabel_Changed));
                        save.TooltipText = CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources.Tooltips.SaveToCollection;
                    }

                    Check delete = (Check)StyleSheet.CreateWidget(
                        buttons,
                        -1,
                        typeof(Check),
                        null,
                        string.Empty,
                        null,
                        true,
                        "delete",
                        new ChangeHandler(RowLabel_Changed));
                    delete.TooltipText = CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources.Tooltips.DeleteRow;

                    // mute bool
                    BooleanEditor bmute = (BooleanEditor)StyleSheet.CreateWidget(
                        buttons,
                        -1,
                        typeof(BooleanEditor),
                        row,
                        "Muted",
                        typeof(bool),
                        true,
                        "mute",
                        new ChangeHandler(RowLabel_Changed));
                    bmute.TooltipText = CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources.Tooltips.MuteRow;
                }
            }
        }

        /// <summary>
        /// Transport control commands
        /// </summary>
        public enum TransportCommand
        {
            /// <summary>play from current state (forward)</summary>
            Play,

            /// <summary>rewind to beginning and play</summary>
            PlayFromStart,

            /// <summary>pause time</summary>
            Pause,

            /// <summary>stop time</summary>
            Stop,

            /// <summary>jump to home</summary>
            Home,

            /// <summary>move to end and stop</summary>
            End,
        }

        /// <summary>
        /// Delegate used to notify of changes to the view
        /// </summary>
        public delegate void ViewChangeHandler();

        /// <summary>
        /// Event that triggers when the view (as defined by the range property) is changed due to
        /// changes made in the timeline editor
        /// </summary>
        public event ViewChangeHandler ViewChanged;

        /// <summary>
        /// Delegate used by the timeline to track MetaTextEffect drops onto the timeline
        /// </summary>
        /// <param name="effect">Drop effect from the Effects Library</param>
        /// <param name="ixPos">
        /// Index in the timeline container's list of IRows to place it at
        /// To append to the end (closest to where the IMetaText we are attaching it to is), specify -1
        /// </param>
        public delegate void MetaTextEffectDropHandler(MetaTextEffect effect, int ixPos);

        /// <summary>
        /// Event that triggers when a IMetaText node is dropped onto the timeline
        /// </summary>
        public event MetaTextEffectDropHandler MetaTextEffectDropped;

        /// <summary>
        /// Delegate used to notify of row changes
        /// </summary>
        /// <param name="row">Target row</param>
        public delegate void RowChangeHandler(Row row);

        /// <summary>
        /// Event that triggers when the row is deleted
        /// </summary>
        public event RowChangeHandler RowDeleted;

        /// <summary>
        /// Event that triggers when the rows mute state changes
        /// </summary>
        public event RowChangeHandler RowMuteChanged;

        /// <summary>
        /// Simple int wrapper that can be passed as a reference through the walk arguments
        /// </summary>
        private class ReferenceInteger
        {
            /// <summary>
            /// A shared counter that walk callbacks can increment, since walk arguments are passed
            /// as objects.
            /// </summary>
            public int Value;
            public ReferenceInteger(int value)
            {
                this.Value = value;
            }
        }

        /// <summary>
        /// Which part of the timeline a TimelineEditor drag is acting on. It decides how dragAnchor
        /// is read.
        /// </summary>
        private enum DragItem : int
        {
            None = 0,
            Cursor = 1,
            RowSplitter = 2,
            RulerDrag = 3,
        }
    }
}
