/*
 * Implements a timeline editor widget that shows a timeline's rows, a ruler and a play cursor, and
 * turns mouse, key, wheel and transport input into seeks, playback, zooming and edits. The
 * timeline comes from the active data context through the binding, and its Range together with the
 * view field drive every conversion between time and the 0..1 position used for drawing. A
 * PlayState is built once a host is attached; its Updated event moves and scrolls the cursor, and
 * its Started and Stopped events mute and restore the cursor blink. Edits and deselection are
 * passed on to every row editor in rowEditors.
 */
using System;
using System.Timers;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;

using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CoreGraphics.Timeline;
using Sony.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

using Sony.RaldaVo.TextGen.CorePrimitives;

using Sony.RaldaVo.TextGen.CoreUI;

using Color = System.Drawing.Color;
using ScrollBar = Sony.RaldaVo.TextGen.CoreUI.ScrollBar;
using LayoutValue = Sony.RaldaVo.TextGen.CoreGraphics.Layout.LayoutValue;
using Macro = Sony.RaldaVo.TextGen.CorePrimitives.Macro;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public partial class TimelineEditor : 
        Editor,
        ITemporalEditor
    {
        /// <summary>
        /// A null or empty skin falls back to "#timeline.xml", so the skin always has the node ids
        /// looked up below.
        /// </summary>
        public TimelineEditor( StyleSheet stylesheet, string skin ) :
            base( stylesheet, skin == null || skin == string.Empty ? "#timeline.xml" : skin )
        {
            BeginDrag += TimelineEditor_BeginDrag;
            Drag += TimelineEditor_Drag;
            EndDrag += TimelineEditor_EndDrag;
            
            MouseEnter += TimelineEditor_MouseEnter;
            MouseLeave += TimelineEditor_MouseLeave;

            MouseDown += TimelineEditor_MouseDown;
            MouseUp += TimelineEditor_MouseUp;

            Subhittest += TimelineEditor_Subhittest;
            FocusChanged += TimelineEditor_FocusChanged;

            KeyPress += TimelineEditor_KeyPress;
            KeyDown += TimelineEditor_KeyDown;

            TabStop = true;

            HostChanged += TimelineEditor_HostChanged;

            // drag/drop support
            DropTarget = true;
            DragDropQuery += TimelineEditor_DragDropQuery;
            DragDropDrop += TimelineEditor_DragDropDrop;
            DragDropEnter += TimelineEditor_DragDropEnter;
            DragDropLeave += TimelineEditor_DragDropLeave;
            DragDropOver += TimelineEditor_DragDropOver;

            // ruler tick rendering hook
            CanvasNode rulerTicks = (CanvasNode)Skin.FindChildById( "rulerticks" );
            rulerTicks.PostDraw += rulerTicks_PostDraw;

            // number ticks - use ScrollVisibilityChanged event
            CanvasNode middleRow = (CanvasNode)Skin.FindChildById( "middlerows" );
            middleRow.ScrollVisibilityChanged += middleRow_ScrollVisibilityChanged;

            // mouse hooks for affecting the cursor when actively scrubbing the time line
            Widget.GlobalMouseDownHook += delegate( Widget widget, Node hit, bool right )
            {
                MuteCursorBlink( true );
            };

            Widget.GlobalMouseUpHook += delegate()
            {
                MuteCursorBlink( false );
            };
        }

        private void middleRow_ScrollVisibilityChanged( bool visible, double width, LayoutValue.UnitType unit )
        {            
            // When the rows' scrollbar appears, the top row is narrowed and the overlay's right
            // edge is pulled in by the scrollbar width, so both stay level with the scrolled rows.
            CanvasNode topRow = (CanvasNode)Skin.FindChildById( "toprow" ); // resize
            CanvasNode timelineOverlay = (CanvasNode)Skin.FindChildById( "timelineoverlay" ); // shift

            // Zeroing the width when the bar hides resets both offsets, which undoes any earlier
            // shift.
            if( !visible )
                width = 0;

            topRow.Box.ContentRectangle.Width.Offset = -width;
            topRow.Box.ContentRectangle.Width.OffsetType = unit;
            topRow.ApplyLayoutChange();

            timelineOverlay.Box.ContentRectangle.Right.Offset = -width;
            timelineOverlay.Box.ContentRectangle.Right.OffsetType = unit;
            timelineOverlay.ApplyLayoutChange();
        }

        /// <summary>
        /// Gives 0 until a host has created the PlayState.
        /// </summary>
        public double CursorPosition
        {
            get
            {
                return playState == null ? 0 : playState.PlayPosition;
            }
        }
        void TimelineEditor_HostChanged()
        {
            if( WidgetHost != null )
            {
                // A new PlayState is made whenever a non-null host is set, and its three events
                // are wired here.
                playState = new PlayState( WidgetHost.GetManagedTimer( 1, false, false, null ) );
                playState.Started += playState_Started;
                playState.Stopped += playState_Stopped;
                playState.Updated += playState_Updated;
            }
        }
        public void IssueTransportCommand( TransportCommand cmd )
        {
            if( playState != null )
            {
                // The playing state is read once, before any command changes it.
                bool wasPlaying = playState.Playing;

                Timeline tl = AttachedTimeline;
                // Only Play, PlayFromStart and End read the timeline, so only these need it; Home,
                // Pause and Stop still work without one.
                if( tl == null && ( cmd == TransportCommand.Play || cmd == TransportCommand.PlayFromStart || cmd == TransportCommand.End ) )
                    return;
                
                switch( cmd )
                {
                    case TransportCommand.Play:
                        if( wasPlaying )
                            playState.Stop( true );
                        // Plays from the timeline's current time for the rest of its length, e.g.
                        // Time 3 and Range 10 play 7 units starting at 3.
                        playState.Play( tl.Time, tl.Range - tl.Time, false );
                        break;
                    case TransportCommand.PlayFromStart:
                        // While playing, restarting is just a seek to 0, so playback goes on
                        // without a stop.
                        if( wasPlaying )
                        {
                            playState.Seek( 0, true );
                        }
                        else
                        {
                            playState.Play( 0, tl.Range, false );
                        }
                        break;
                    case TransportCommand.Pause:
                        if( wasPlaying )
                            playState.Stop( false );
                        break;
                    case TransportCommand.Stop:
                        if( wasPlaying )
                            playState.Stop( true );
                        break;
                    case TransportCommand.Home:                        
                        playState.Seek( 0, true );
                        break;
                    case TransportCommand.End:                        
                        // The seek to the end followed by Stop(false) leaves playback paused at
                        // the last time, the same stop that Pause uses.
                        playState.Seek( tl.Range, true );
                        playState.Stop( false );                        
                        break;                        
                }
            }
        }
        public void ForwardKeyDownEvents( KeyEventArgs e )
        {
            HandleKeyDown( e, true );
        }
        void TimelineEditor_KeyDown( KeyEventArgs e )
        {
            HandleKeyDown( e, false );
        }
        /// <summary>
        /// External is true for keys forwarded by another control; Escape, Delete, Up and Down then
        /// do nothing, while transport and cursor keys still act.
        /// </summary>
        private void HandleKeyDown( KeyEventArgs e, bool external )
        {
            switch( e.KeyCode )
            {            
                case Keys.Escape:
                    if( !external )
                        DeselectAll( null );
                    break;
                case Keys.Delete:
                    if( !external )
                    {
                        // A one-shot delete uses no drag, so zeroed deltas are passed only to fill
                        // the ref parameters.
                        double dummyDelta = 0;
                        double dummyDeltaY = 0;
                        EditOperation( TemporalEdit.Delete, EditStage.OneShot, 0, ref dummyDelta, ref dummyDeltaY );

                        // Raising a data-operation change after the delete lets listeners of this
                        // editor see the edit.
                        base.NotifyChange( new ChangeDetails( ChangeDetails.CategoryEnum.DataOperation ) );
                    }                    
                    break;
                case Keys.Space:
                    if( playState != null )
                       IssueTransportCommand( playState.Playing ? TransportCommand.Stop : 
                                              ( e.Shift ? TransportCommand.PlayFromStart : TransportCommand.Play ) );
                    break;
                case Keys.Return:
                    IssueTransportCommand( TransportCommand.Pause );
                    break;
                case Keys.Home:
                    IssueTransportCommand( TransportCommand.Home );
                    break;
                case Keys.End:
                    IssueTransportCommand( TransportCommand.End );
                    break;
                case Keys.PageUp:
                    // One page is a tenth of the visible span in time units, e.g. Range 10 and a
                    // view length of 0.5 give a step of 0.5.
                    SetCursorPosition( CursorPosition - .1 * Range * view.Length );
                    e.Handled = true;
                    break;
                case Keys.PageDown:
                    SetCursorPosition( CursorPosition + .1 * Range * view.Length );
                    e.Handled = true;
                    break;
                case Keys.Left:
                    // One arrow step is the time covered by one unit of range-bar width, e.g.
                    // Range 10, width 500 and view length 0.5 give 0.01.
                    SetCursorPosition( CursorPosition - 1.0 * Range / 
                                       ( (CanvasNode)rangeBar ).Dimensions.Width * view.Length );
                    e.Handled = true;
                    break;
                case Keys.Right:
                    SetCursorPosition( CursorPosition + 1.0 * Range /
                                       ( (CanvasNode)rangeBar ).Dimensions.Width * view.Length );
                    e.Handled = true;
                    break;
                case Keys.Up:
                    if( !external )
                    {
                        // The zoom is centred on the cursor as a fraction of the whole range; Up
                        // passes 50 and Down passes -50.
                        rangeBar.Zoom( CursorPosition / Range, 50 );
                        e.Handled = true;
                    }
                    break;
                case Keys.Down:
                    if( !external )
                    {
                        rangeBar.Zoom( CursorPosition / Range, -50 );
                        e.Handled = true;
                    }
                    break;
            }
        }
        void TimelineEditor_KeyPress( KeyPressEventArgs e )
        {

        }
        public override bool OnMouseWheel( CanvasNode hit, int delta, PointF ptf )        
        {
            CanvasNode label = (CanvasNode)Skin.FindChildById( "label" );
            CanvasNode emptyLabel = (CanvasNode)Skin.FindChildById( "label_empty" );

            // A wheel over the label column or the empty label scrolls the rows by handing the
            // middlerows node to the base handler, and reports the event as used.
            if( hit.IsDescendantOf( label ) || 
                hit == emptyLabel )
            {
                base.OnMouseWheel( (CanvasNode)Skin.FindChildById( "middlerows" ), delta, ptf );
                return true;
            }
            else
            {
                // Everywhere else the wheel goes to the scroll view's RangeEditor, with the point
                // converted to its coordinates, and its result is returned.
                RangeEditor sv = (RangeEditor)Skin.FindChildById( "scrollview" );
                return sv.OnMouseWheel( null, delta, sv.Convert( ptf, 27, this ) );
            }
        }

        void MuteCursorBlink( bool mute )
        {
            // Only a real change in the muted state sets it and repaints, so repeated calls cost
            // nothing.
            if( cursorBlink != null && cursorBlink.Muted != mute )
            {
                cursorBlink.Muted = mute;

                Invalidate();
            }
        }
        void TimelineEditor_FocusChanged( Node node, bool gained )
        {
            WidgetHost host = WidgetHost;

            CanvasNode cursorLine = (CanvasNode)Skin.FindChildById( "cursorline" );

            if( gained )
            {
                // On focus gain an Opacity effect is added to the cursor line and an animation row
                // is bound to that effect's value.
                cursorLine.AddEffect( "Opacity", null );
                double timeStart = host.AnimationTime + .5;
                double blinkLength = 240;
                ValueRow row = (ValueRow)host.AnimationTimeline.AddRow( cursorLine, "Effects.[\"Opacity\"].Value", true, false );
                PulseEvaluator pe = new PulseEvaluator();
                // The pulse fades from 1 to 0 and, with a length of 240, gets 240.1 loops; it
                // starts half a time unit after the host's current animation time.
                pe.StartValue = 1; pe.EndValue = 0; pe.Loops = blinkLength / 1.0 + .1;
                Block opacityTimeBlock = new Block( timeStart, blinkLength, 1, pe, Block.CombineMode.Override );
                row.Initialize( "fade", null, opacityTimeBlock, true, true, cursorLine.InvalidationDelegate );
                
                // Keeping the row lets MuteCursorBlink pause it; on focus loss the row is removed
                // and the field cleared, so muting does nothing.
                cursorBlink = row;
            }
            else
            {
                host.AnimationTimeline.RemoveRow( cursorLine, "Effects.[\"Opacity\"].Value", false, true );
                cursorBlink = null;
            }
        }
        protected override void DrawFocus( GraphicsState gs )
        {
            // A throwaway rectangle is drawn at once, inflated by 2 on each side (4 wider and
            // taller than the editor); one colour has alpha 0 and the other alpha 168, with width
            // 1.
            RectangleNode rect = new RectangleNode();
            RectangleF box = RectangleF;
            box.Inflate( 2, 2 );
            rect.RectangleF = box;
            rect.Visible = true;
            rect.Style = new ShapeNodeStyle( Color.FromArgb( 0, 89, 104, 130 ), Color.FromArgb( 168, 89, 104, 130 ), 1f );
            rect.OnDraw( gs );
        }
        Node TimelineEditor_Subhittest( Node subnode, bool dragDropTest )
        {
            CanvasNode clientNode = (CanvasNode)Skin.FindChildById( "client" );

            // During a drag-and-drop test the client node is kept as the hit, so drops land on it.
            if( dragDropTest && clientNode == subnode ) 
            {
                return subnode;
            }
            else
            {
                // Both parts of the cursor are reported as the single "cursor" node, the id
                // MouseEnter tests.
                if( subnode.Id == "cursorline" || subnode.Id == "cursorhead" )  
                    return Skin.FindChildById( "cursor" );
                // Row editors and the client area are reported as "rulerscrub", the id MouseDown
                // tests to start scrubbing.
                if( subnode is RowEditor || subnode == clientNode )
                    return Skin.FindChildById( "rulerscrub" );
            }

            return subnode;
        }
        public override bool IsSupportedType( Type type )
        {
            // Comparing full names accepts only this exact type, not subclasses.
            return type.FullName == this.GetType().FullName;
        }
        public bool RootTemporalEditor
        {
            get
            {
                return true;
            }
        }
        public void DeselectAll( object skip )
        {
            // The skip object lets the row that started a selection keep it while all others
            // clear.
            foreach( RowEditor rowEditor in rowEditors  )
            {
                if( rowEditor != skip )
                    rowEditor.DeselectAll( skip );
            }
        }
        public void SetTimeSelection( double start, double length )
        {

        }
        public void EditOperation( TemporalEdit edit, EditStage editStage, 
                                   double anchorT, ref double delta, ref double deltaY )
        {            
            // Begin only stores the anchor; Measure later compares the anchor plus delta with the
            // cursor.
            if( editStage == EditStage.Begin )
            {
                dragAnchor = anchorT;
            }

            else if( editStage == EditStage.Measure )
            {
                // Holding Shift turns snapping off for a precise drag.
                bool precise = ( WidgetHost.ModifierKeys & Keys.Shift ) != 0;

                if( !precise )
                {
                    const double snapDistance = 8; // 8 zoomed out pixels
                    
                    CanvasNode ticks = (CanvasNode)Skin.FindChildById( "rulerticks" );
                    // The cursor is taken as a fraction of the whole range, matching the units of
                    // dragAnchor and delta.
                    double cursorPosition = CursorPosition / Range;
                    // Eight pixels of ruler are turned into range units, e.g. a view length of 0.5
                    // and a ruler width of 400 give 0.01.
                    double maxDistance = snapDistance * view.Length / ticks.Dimensions.Width;

                    // If the dragged point lands near the cursor, delta is reset so it lands
                    // exactly on it, e.g. anchor 0.3, delta 0.195 and cursor 0.5 give delta 0.2.
                    if( Macro.IsWithinEpsilon( dragAnchor + delta, cursorPosition, maxDistance ) )
                        delta = cursorPosition - dragAnchor;
                }
            }

            // Each stage, with any snapped delta, is passed by ref to every row editor, so all
            // rows move by the same amount.
            foreach( RowEditor rowEditor in rowEditors )
                rowEditor.EditOperation( edit, editStage, anchorT, ref delta, ref deltaY );
        }
        public void UpdateLabelDescriptions()
        {
            // update row labels that display a row description/value pair
            foreach( RowLabel rowLabel in rowLabels )
            {
                rowLabel.UpdateDescription();
            }
        }

        void TimelineEditor_MouseDown( Node hit, Widget.MouseState ms )
        {                        
            if( hit.Id == "rulerscrub" && ms.LeftButton ) 
            {
                DeselectAll( null );

                CanvasNode ruler = (CanvasNode)hit;
                // The click point is changed into the ruler's coordinates, so X runs from 0 across
                // the ruler's width.
                PointF ptf = hit.Convert( new PointF( (float)ms.XFloat, (float)ms.YFloat ),
                                              27 /* self (with dependencies) */, this );
                
                // E.g. x 100 on a 400-wide ruler gives 0.25; with view start 0.2, length 0.5 and
                // Range 10, the seek goes to time 3.25.
                double cursorValue = ptf.X / ruler.Dimensions.Width;
                playState.Seek( NormalizedValueToTime( cursorValue ), !playState.Playing );
            
                // deal with the corner case where clicking has to toggle on "cursorhover"
                // because that activation tag is toggled off with mouse enter/leave at the 
                // editor level
                ToggleActivationTags( "cursorhover", true );
                // Records that the click turned hover on, so MouseUp turns it off again even
                // without a mouse leave.
                manualHover = true;
            }
            else
            {
                manualHover = false;
            }

            // Set directly here, without the repaint that MuteCursorBlink does.
            if( cursorBlink != null )
                cursorBlink.Muted = true;
        }
        
        void TimelineEditor_MouseUp()
        {
            if( manualHover )
            {
                ToggleActivationTags( "cursorhover", false );
            }

            if( cursorBlink != null )
                cursorBlink.Muted = false;
        }
        void TimelineEditor_MouseLeave()
        {            
            ToggleActivationTags( "cursorhover", false );
        }
        void TimelineEditor_MouseEnter( Node hit )
        {                        
            if( hit.Id == "cursor" )
            {
                ToggleActivationTags( "cursorhover", true );
            }
        }
        public double Range
        {
            get
            {                
                Timeline tl = AttachedTimeline;
                // An infinite range is shown as five units past the last change, e.g. 12 gives 17;
                // without a timeline the range is 1.
                if( tl != null )
                    return double.IsInfinity( tl.Range ) ? tl.LastChangeTime + 5 : tl.Range;
                else
                    return 1;
            }
        }
        public event RowChangeHandler RowDeleted;
        public event RowChangeHandler RowMuteChanged;
        public event ViewChangeHandler ViewChanged;
        public event MetaTextEffectDropHandler MetaTextEffectDropped;        
        public Range View
        {
            get
            {
                return view;
            }

            set
            {                
                // The value is passed through GetBoundAndPositiveRange with 0, 1 and 1 before it
                // is stored.
                view = value.GetBoundAndPositiveRange( 0, 1, 1 );
                
                // Listeners are told first, then the cursor is placed for the new view, the layout
                // is applied again and the range bar is told to match.
                if( ViewChanged != null )
                    ViewChanged();

                UpdateCursorPosition();

                Skin.ApplyLayoutChange(); // issue#7277

                // The range bar can be null, so syncing is skipped until it is set.
                if( rangeBar != null )
                    rangeBar.ExternalUpdate( "View" ); // sync the RangeEditor
            }
        }
        public double VerticalScroll
        {
            get
            {
                // A maximized row disables vertical scrolling: the getter gives 0 and the setter
                // does nothing.
                if( maximizedRow != null )
                    return 0;

                CanvasNode middleRows = (CanvasNode)Skin.FindChildById( "middlerows" );
                ScrollBar scrollBar;

                scrollBar = (ScrollBar)middleRows.FindChildById( "scrollbar", false );

                // The position is used only when the rows' scrollbar exists and is visible;
                // otherwise the value is 0.
                if ( null != scrollBar && scrollBar.Visible == true )
                    return scrollBar.Position;
                
                return 0;
            }
            
            set
            {
                if( maximizedRow != null )
                    return;

                CanvasNode middleRows = (CanvasNode)Skin.FindChildById( "middlerows" );
                ScrollBar scrollBar;

                scrollBar = (ScrollBar)middleRows.FindChildById( "scrollbar", false );

                if ( null != scrollBar && scrollBar.Visible == true )
                    scrollBar.Position = value;
            }
        }
        /// <summary>
        /// Maps time to its place in the visible window, e.g. Range 10 with view start 0.2 and
        /// length 0.5 maps time 4 to 0.4; values outside 0..1 are off screen.
        /// </summary>
        public double TimeToNormalizedValue( double time )
        {
            return ( time / Range - view.Start ) / view.Length;
        }
        /// <summary>
        /// The inverse of TimeToNormalizedValue: 0.4 with the same view and Range gives back time
        /// 4.
        /// </summary>
        public double NormalizedValueToTime( double val )
        {
            return ( val * view.Length + view.Start ) * Range;
        }
        Timeline AttachedTimeline
        {
            get
            {
                object dc = ActiveDataContext;
                // This is null when no data context is active. Callers such as
                // IssueTransportCommand skip commands that need the timeline when it is null.
                return dc != null ? (Timeline)DataBinding.GetProperty( dc, Binding ) : null;
            }
        }
        public bool RecordAutomation
        {
            get
            {
                return recordAutomation;
            }

            set
            {
                recordAutomation = value;
            }
        }
        public void SetRulerFormat( RulerFormat format )
        {
            // Stores the format and repaints, so the ruler is drawn again in it.
            rulerFormat = format;
            Invalidate();
        }
        public void SetRulerLength( double length )
        {
            Invalidate();
        }
        void playState_Updated( double time )
        {
            // Each playback tick maps the time into the view to move the cursor, then scrolls so
            // the cursor stays visible.
            double normalizedValue = TimeToNormalizedValue( time );
            ChangeCursorPos( normalizedValue );

            // scroll to show the updated cursor position during playback
            ScrollToShowCursor( time );
        }
        void playState_Stopped()
        {            
            MuteCursorBlink( false );            
        }
        void playState_Started()
        {
            MuteCursorBlink( true );
        }
        /// <summary>
        /// The stored size is 3.2 inches.
        /// </summary>
        private LayoutValue maximizeRestore = new LayoutValue( 3.2, LayoutValue.UnitType.Inches );
        /// <summary>
        /// The view starts as the whole range, 0 to 1, in fractions of Range.
        /// </summary>
        private Range view = new Range( 0, 1 );
        private bool recordAutomation = true;        
        private DragItem dragItem;
        /// <summary>
        /// Filled row editors receive deselection and every edit stage.
        /// </summary>
        private List<RowEditor> rowEditors = new List<RowEditor>();
        private List<RowLabel> rowLabels = new List<RowLabel>();
        private CanvasNode dragNode;
        /// <summary>
        /// True only when a ruler click, not a mouse enter, turned "cursorhover" on.
        /// </summary>
        private bool manualHover;
        private PlayState playState;
        private Row maximizedRow;
        private RulerFormat rulerFormat;
        private ValueRow cursorBlink;
        private double dragAnchor;
        private LayoutValue.UnitType dragItemUnit;
        private RangeEditor rangeBar;        
        public enum TransportCommand
        {
            Play,
            PlayFromStart,
            Pause,
            Stop,
            Home,
            End
        }
        #region Events        
        /// <summary>
        /// Callback types for row choice, row creation, length and delete requests, view changes
        /// and row events.
        /// </summary>
        public delegate void ChooseRowDelegate( string name, RowChoiceHandler handler );
        public delegate void RowChoiceHandler( string[] names );
        public delegate void UserOperationHandler( string key );
        public delegate void RowMaximizeDelegate( Row row );
        public delegate double LengthChangeRequest( double start, double offset, double value );
        public delegate double DragDeleteRequest( double start, double length );
        public delegate RowEditor CreateRowDelegate( object dataContext, string binding );
        public delegate RowLabel CreateRowLabelDelegate( object dataContext, string binding );
        public delegate void ViewChangeHandler();
        public delegate void RowChangeHandler( Row row );
        public delegate void MetaTextEffectDropHandler( Row row );
        #endregion
    }
}
