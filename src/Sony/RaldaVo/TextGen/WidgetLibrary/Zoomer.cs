/*
 * A vertical zoom control keeps one zoom value between 0 and 1, which the plus and minus parts, a
 * click or drag on the track, or NormalizedZoom can change. Mouse-down on plus or minus starts a
 * managed timer that repeats small steps, and mouse-up releases it or, if the timer never fired,
 * applies one full step instead. BeginDrag stores an anchor that later Drag calls offset by the
 * vertical mouse movement. User changes are bounded, redrawn and reported through NotifyChange,
 * and the track's PreDraw handler paints the value as a column of segments.
 */
using System;
using System.Drawing;
using System.Timers;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using System.Windows.Forms;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public class Zoomer : Editor
    {
        /// <summary>
        /// Repeat timer for plus and minus presses, set on mouse-down over either part and cleared
        /// on mouse-up.
        /// </summary>
        System.Timers.Timer timer = null;
        /// <summary>
        /// Counts timer firings since the press; zero at mouse-up means the press was a quick
        /// click.
        /// </summary>
        int ticks = 0;
        bool dragging = false;
        double dragAnchor = 0;
        // maintain model state
        double zoom = .5; // 0-1 initially centered
        double inc = .05; // %
                          // maintain skin state
        string tickId = string.Empty;
        /// <summary>
        /// Id of the last subnode returned by hit testing, used to pick the tooltip.
        /// </summary>
        public string lastHitId = string.Empty;

        /// <summary>
        /// A null or empty skin falls back to "#zoomer.xml".
        /// </summary>
        public Zoomer(StyleSheet stylesheet, string skin) : 
            base(stylesheet, (skin==null||skin==string.Empty)?"#zoomer.xml":skin)
        {
            var track = Skin.FindChildById("track") as CanvasNode;
            // Segment painting is skipped entirely if the skin has no track node.
            if (track != null)
                track.PreDraw += track_PreDraw;
            MouseDown += new MouseDownHandler(Zoomer_MouseDown);
            MouseUp += new MouseUpHandler(Zoomer_MouseUp);
            BeginDrag += new BeginDragHandler(Zoomer_BeginDrag);
            Drag += new DragHandler(Zoomer_Drag);
            EndDrag += new EndDragHandler(Zoomer_EndDrag);
            Subhittest += new SubHittestHandler(Zoomer_Subhittest);
            WantsDoubleClick = false;           
        }

        Node Zoomer_Subhittest(Node subnode, bool dragDropTest)
        {
            // Only non-null hits update lastHitId, so the tooltip keeps the last part that was
            // hit.
            if (subnode != null)
                lastHitId = subnode.Id;
            return subnode;
        }

        public override string TooltipText
        {
            get
            {
                switch(lastHitId)
                {
                    case "plus":
                        return Resources.Tooltips.ZoomIn;
                    case "minus":
                        return Resources.Tooltips.ZoomOut;
                    case "track":
                        return Resources.Tooltips.Zoom;
                }
                return base.TooltipText;
            }
            set
            {
                base.TooltipText =value;
            }
        }

        void Zoomer_EndDrag(bool cancel)
        {
            dragging = false;
        }

        void Zoomer_Drag(Point ptDelta, MouseState ms)
        {
            if (dragging)
            {
                var track = Skin.FindChildById("track") as CanvasNode;
                // Screen y grows downward, so dragging up raises the zoom: with a track 100 px
                // high and an anchor of 0.5, moving up 25 px gives 0.5 - (-25/100) = 0.75.
                zoom = Macro.bound(dragAnchor - ptDelta.Y / track.Dimensions.Height, 0.0, 1.0);
                NotifyChange(ChangeDetails.Undefined);
                Invalidate();
            }
        }

        void Zoomer_MouseUp()
        {
            if (timer != null)
            {
                // A full inc of 0.05 is six times a repeat step, so a quick click moves further
                // than one timer tick.
                if (ticks == 0)
                {
                    // no repeats, just do a single tick
                    zoomTick((tickId == "plus") ? inc : -inc);
                }
                // Clearing the field makes any later tick handler skip its restart, since both
                // handlers test timer for null.
                WidgetHost.ReleaseManagedTimer(timer);
                timer = null;
            }
        }

        void Zoomer_BeginDrag(Node hit)
        {
            // Only a drag that starts on the track moves the zoom; drags from plus or minus leave
            // it unchanged.
            if (hit.Id.Equals("track"))
            {
                // store anchor point for future movement
                dragAnchor = zoom;
                dragging = true;
            }
        }

        public double NormalizedZoom
        {
            get
            {
                return zoom;
            }
            // Unlike user input, assigning here applies no bounds and raises no change
            // notification; it only redraws.
            set
            {
                zoom = value;
                Invalidate();
            }
        }

        void Zoomer_MouseDown(Node hit, MouseState ms)
        {
            bool refresh = true;
            switch (hit.Id)
            {
                case "plus":
                    ticks = 0;
                    tickId = hit.Id;
                    // The first repeat waits 200 ms, so a brief press ends with ticks still 0.
                    timer = WidgetHost.GetManagedTimer(200, false, true, new ElapsedEventHandler(zoomPlusTick));
                    break;
                case "minus":
                    ticks = 0;
                    tickId = hit.Id;
                    timer = WidgetHost.GetManagedTimer(200, false, true, new ElapsedEventHandler(zoomMinusTick));
                    break;
                case "track":
                    {
                        var pt = hit.Convert(new PointF(ms.XFloat, ms.YFloat), Reference.ToLocal, this);
                        var track = hit as CanvasNode;
                        // The top of the track maps to 1 and the bottom to 0; with a height of
                        // 100, a click at local y 30 gives z = 0.7.
                        var z = 1.0 - pt.Y / track.Dimensions.Height;
                        // if user clicks us close to si marker it's leave it alone--can be finicky
                        // even though we draw dots as 1 we don't really have the same calc
                        // as would be necessary
                        if (zoom.IsOutsideEpsilon(z, .12))
                        {
                            zoom = z;
                        }
                        else
                            refresh = false;
                    }
                    break;
                default:
                    refresh = false;
                    break;
            }
            if (refresh)
            {
                // Track clicks can land slightly outside 0..1, so the value is passed through
                // Macro.bound with limits 0 and 1 before it is reported.
                zoom = Macro.bound(zoom, 0.0, 1.0);
                Invalidate();
                NotifyChange(ChangeDetails.Undefined);
            }
        }

        void zoomTick(double inc)
        {
            zoom += inc;
            zoom = Macro.bound(zoom, 0.0, 1.0);
            Invalidate();
            NotifyChange(ChangeDetails.Undefined);
        }

        void zoomPlusTick(Object sender, ElapsedEventArgs e)
        {
            // Each repeat moves inc/6, about 0.0083; after the first delay the interval drops to
            // 40 ms, so a held button moves about 0.21 per second.
            zoomTick(inc / 6);
            ticks++;
            // unthrottle
            if (WidgetHost != null&&timer!=null)
            {
                timer.Interval = 40;
                timer.Start();
            }
        }

        /// <summary>
        /// Mirror of zoomPlusTick, stepping downward.
        /// </summary>
        void zoomMinusTick(Object sender, ElapsedEventArgs e)
        {
            zoomTick(-inc / 6);
            ticks++;
            if (WidgetHost != null && timer != null)
            {
                timer.Interval = 40;
                timer.Start();
            }
        }

        void track_PreDraw(GraphicsState gs)
        {
            // steps are about 5 pixels high
            var track = Skin.FindChildById("track") as CanvasNode;
            if (track != null)
            {
                var dims = track.Dimensions;
                var h = dims.Height;
                // One segment per 5 pixels of track height; tracks under 10 pixels draw nothing.
                int dloth = (int)Math.Floor(h / 5);
                if (dloth > 1)
                {
                    var gap = dloth - 1;
                    // steps are dloth squares with 2 pixel separators

                    var dov = (h - gap * 2) / (double)dloth;
                    // the top n get marker x where n = zoom - zoom%(1/dloth 
                    var divp = (int)Math.Floor(zoom * dloth);
                    // the last one gets modultated between 
                    var fade = (zoom - (double)divp / (double)dloth) * dloth;
                    // Example: a height of 50 gives 10 segments 3.2 px tall with 2 px gaps; zoom
                    // 0.55 gives divp 5 and fade 0.5, so segments 0 to 4 get the indicator brush,
                    // segment 5 the ramp brush at 0.4 + 0.5 * 0.6 = 0.7, and the rest 0.4.
                    var style = Skin.FindChildById("tickstyle") as ShapeNode;
                    var lit = style.Style.CreateFillBrush(style, .4); // this is an alpha for the image
                    var ramp = style.Style.CreateFillBrush(style, .4 + fade * .6);
                    var indicator = style.Style.CreateFillBrush(style, 1.0);
                    double off = 0;
                    for (int i = 0; i < dloth; i++)
                    {
                        var wid = track.Dimensions.Width;
                        // Segments are laid out from the bottom up, each one starting off pixels
                        // above the bottom edge.
                        RectangleF r = new RectangleF(0, (float)(h - off - dov), (float)wid, (float)dov);
                        // At zoom 1, divp equals dloth, so every segment uses the indicator brush
                        // and the ramp brush goes unused.
                        if (i < divp)
                            gs.Graphics.FillRectangle(indicator, r);
                        else if (i == divp)
                            gs.Graphics.FillRectangle(ramp, r);
                        else
                            gs.Graphics.FillRectangle(lit, r);
                        off += dov + 2;
                    }
                    // The three brushes are created on each paint and disposed once the loop is
                    // done.
                    indicator.Dispose();
                    lit.Dispose();
                    ramp.Dispose();
                }
            }
        }

    }
}
