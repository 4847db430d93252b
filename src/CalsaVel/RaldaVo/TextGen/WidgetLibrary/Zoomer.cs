/*
 * Vertical zoom slider editor whose value is a normalised zoom in 0..1, with plus and minus
 * buttons and a track drawn as a stack of bars. Pressing plus or minus starts a managed host timer
 * whose ticks, marshalled to the UI thread, nudge the zoom in small steps; a press released before
 * any tick gives one full step instead. Clicking the track jumps to that height, dragging the
 * track moves the zoom with the pointer, and each change invalidates and raises NotifyChange. A
 * subhittest hook remembers the last hit part so the tooltip can name it.
 */
using System;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary.Resources;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    /// <summary>
    /// Zoomer slider implementation.
    /// </summary>
    public class Zoomer : Editor
    {
        #region Private Data Members
        System.Timers.Timer timer;
		int ticks;
		bool dragging;
		double dragAnchor;
        /// <summary>
        /// Id of the last subnode seen by hit testing; TooltipText picks its text from it.
        /// </summary>
        public String lastHitId = String.Empty;
        /// <summary>
        /// Which button started the current timer; MouseUp uses it for the direction of a single
        /// step.
        /// </summary>
        String tickId = String.Empty;
        /// <summary>
        /// Current value, 0 at the bottom of the track and 1 at the top; starts midway.
        /// </summary>
        double zoom = 0.5;
        /// <summary>
        /// Full step for a quick click; held buttons step by a sixth of it.
        /// </summary>
        double inc = 0.05;
        #endregion

        #region Public Interface

        /// <summary>
        /// A null or empty skin falls back to the built-in zoomer skin, and the PreDraw hook is
        /// only installed when the skin has a track node.
        /// </summary>
        public Zoomer( StyleSheet stylesheet, String skin )
            : base( stylesheet, skin == null || skin == String.Empty ? "#zoomer.xml" : skin )
        {
            CanvasNode track = (CanvasNode)Skin.FindChildById("track");
            if (track != null)
                track.PreDraw += new Node.DrawHandler(track_PreDraw);

            //install drag handlers
            MouseDown += new MouseDownHandler(Zoomer_MouseDown);
            MouseUp += new MouseUpHandler(Zoomer_MouseUp);
            BeginDrag += new BeginDragHandler(Zoomer_BeginDrag);
            Drag += new DragHandler(Zoomer_Drag);
            EndDrag += new EndDragHandler(Zoomer_EndDrag);

            //trap hittest
            Subhittest += new SubHittestHandler(Zoomer_Subhittest);

            WantsDoubleClick = false;
       }

        private Node Zoomer_Subhittest(Node subnode, bool dragDropTest)
        {
            // Passes every subnode through unchanged and only records its id.
            if (subnode != null)
                lastHitId = subnode.Id;
            return subnode;
        }

        public override string TooltipText
        {
            set { base.TooltipText = value; }
            get
            {
                switch (lastHitId)
                {
                    case "plus": return Tooltips.ZoomIn;
                    case "minus": return Tooltips.ZoomOut;
                    case "track": return Tooltips.Zoom;
                }
                return base.TooltipText;
            }
        }

        #endregion

        #region Drag Handlers
        /// <summary>
        /// Clears dragging even on cancel; the zoom reached during the drag is kept.
        /// </summary>
        void Zoomer_EndDrag(bool cancel)
        {
            this.dragging = false;
        }

        void Zoomer_Drag(Point ptDelta, MouseState ms)
        {
            if ( dragging )
            {
                CanvasNode track = (CanvasNode)Skin.FindChildById("track");
                // Deltas are measured from where the drag began, so zoom is recomputed from the
                // anchor instead of accumulated; moving up (negative Y) raises it by the fraction
                // of track height moved.
                zoom = Macro.bound( dragAnchor - ptDelta.Y / track.Dimensions.Height, 0.0, 1.0 );
                NotifyChange( ChangeDetails.Undefined );
                Invalidate();
            }
        }
        #endregion

        #region Mouse Handlers
        void Zoomer_MouseUp()
        {
            // A null timer means the press was not on a button.
            if (timer != null)
            {
                // No tick has fired, so the press counts as one click with a full inc step: 0.5
                // becomes 0.55 on plus.
                if (ticks == 0)
                    zoomTick(tickId == "plus" ? inc : -inc);
                WidgetHost.ReleaseManagedTimer(timer);
                // Clearing the field also stops tick callbacks already queued, which check it
                // before acting.
                timer = null;
            }
        }
        void Zoomer_BeginDrag(Node hit)
        {
            // Only track drags change the zoom; drags starting on the buttons leave dragging
            // false.
            if (hit.Id == "track")
            {
                dragAnchor = zoom;
                this.dragging = true;
            }
        }

        public double NormalizedZoom
        {
            get { return zoom; }
            // Stores the value unbounded and raises no NotifyChange; only the mouse paths bound
            // and notify.
            set { zoom = value; Invalidate(); }
        }

        void Zoomer_MouseDown(Node hit, MouseState ms)
        {
            bool hitit = true;
            switch (hit.Id)
            {
                case "plus":
                    // Resetting the tick count lets MouseUp tell a click from a hold.
                    this.ticks = 0; tickId = hit.Id;
                    timer = WidgetHost.GetManagedTimer(200, false, true, zoomPlusTick);
                    break;
                case "minus":
                    this.ticks = 0; tickId = hit.Id;
                    timer = WidgetHost.GetManagedTimer(200, false, true, zoomMinusTick);
                    break;
                case "track": //scroll to center point
                    {
                        // Convert to local coordinates
                        PointF ptLocal = hit.Convert(new PointF(ms.XFloat, ms.YFloat), Node.SpaceID.Local, this);
                        // Calculate normalized position 
                        CanvasNode track = (CanvasNode)hit;
                        // Local Y runs downward, so the value is inverted: on a 100-high track a
                        // click at y = 25 gives 0.75.
                        double halfway = 1.0 - ptLocal.Y / track.Dimensions.Height;
                        // Clicks near the current value leave it alone and skip the notification,
                        // so pressing there to start a drag does not jump it.
                        if (Macro.IsOutsideEpsilon(zoom, halfway, 0.12))
                            zoom = halfway;
                        else
                            hitit = false;
                    }
                    break;
                default:
                    hitit = false;
                    break;
            }
            if (hitit)
            {
                // Bounds the result, since a point past either end of the track gives a value
                // outside 0..1.
                zoom = Macro.bound(zoom, 0.0, 1.0);
                Invalidate();
                NotifyChange(Editor.ChangeDetails.Undefined);
            }
        }

        void zoomTick(double inc)
        {
            zoom = Macro.bound(zoom + inc, 0.0, 1.0);
            Invalidate();
            NotifyChange(Editor.ChangeDetails.Undefined);
        }

        void zoomPlusTick(object sender, ElapsedEventArgs e)
        {
            // Runs off the UI thread; bails out when there is no host or no live window handle,
            // since BeginInvoke needs one.
            if (WidgetHost == null)
                return;
            Control ctrl = WidgetHost.Control;
            if (ctrl == null || ctrl.IsDisposed || !ctrl.IsHandleCreated)
                return;

            // Marshal back onto the UI thread
            ctrl.BeginInvoke(new Action(() =>
            {
                // MouseUp may have released the timer after this call was queued; the null check
                // stops a stray step and restart.
                if (WidgetHost == null || timer == null)
                    return;

                zoomTick(inc / 6);
                ticks++;
                // After the first tick the repeat speeds up to 40 ms, each step a sixth of inc,
                // about 0.0083.
                timer.Interval = 40;
                timer.Start();
            }));
        }

        void zoomMinusTick(object sender, ElapsedEventArgs e)
        {
            if (WidgetHost == null)
                return;
            Control ctrl = WidgetHost.Control;
            if (ctrl == null || ctrl.IsDisposed || !ctrl.IsHandleCreated)
                return;

            // Marshal back onto the UI thread
            ctrl.BeginInvoke(new Action(() =>
            {
                if (WidgetHost == null || timer == null)
                    return;

                // Mirror of the plus tick with a negative step.
                zoomTick(-inc / 6);
                ticks++;
                timer.Interval = 40;
                timer.Start();
            }));
        }



        void track_PreDraw(GraphicsState gs)
        {
            CanvasNode track = (CanvasNode)Skin.FindChildById("track");
            if (track != null)
            {
                double height = track.Dimensions.Height;
                // One bar per 5 units of height with 2-unit gaps: a 50-high track gives 10 bars, 9
                // gaps and bars (50 - 18) / 10 = 3.2 high. This local ticks hides the field.
                int ticks = (int)Math.Floor(height / 5);
                if (ticks > 1)
                {

                    int lines = ticks - 1;
                    //+(lines*2) = height
                    double tickHeight = (height - lines * 2) / ticks;

                    // Bars below index tick are full and bar tick is partly lit by the fraction:
                    // zoom 0.55 with 10 bars gives tick 5 and rtick 0.5, so its brush gets 0.4 +
                    // 0.3 = 0.7; bars above get 0.4.
                    int tick = (int)Math.Floor(zoom * ticks);
                    double rtick = (zoom - (double)tick / (double)ticks) * ticks;
                    CanvasNode tickstyle = (CanvasNode)Skin.FindChildById("tickstyle");
                    Brush bDim = tickstyle.Style.CreateFillBrush(tickstyle, .4);
                    Brush bShin = tickstyle.Style.CreateFillBrush(tickstyle, .4 + (rtick * .6));
                    Brush bName = tickstyle.Style.CreateFillBrush(tickstyle, 1.0);
                    double voffset = 0.0;
                    for (int i = 0; i < ticks; i++)
                    {
                        double width = track.Dimensions.Width;
                        // Bars are laid out from the bottom up, each offset by the bar height plus
                        // the 2-unit gap.
                        RectangleF rect = new RectangleF(0, (float)(height - voffset - tickHeight), (float)width, (float)tickHeight);
                        if (i < tick)
                            gs.Graphics.FillRectangle(bName, rect);
                        else if (i == tick)
                            gs.Graphics.FillRectangle(bShin, rect);
                        else
                            gs.Graphics.FillRectangle(bDim, rect);
                        voffset += tickHeight + 2.0;
                    }
                    // The brushes are created on every draw, so they are disposed here.
                    bName.Dispose();
                    bDim.Dispose();
                    bShin.Dispose();
                }
            }
        }

        #endregion
    }
}
