/*
 * Turns mouse gestures on an Editor widget into PanEvents notifications. A drag raises Begin, then
 * Pan with each movement delta, then End or EndCancel, and a double click raises Reset. Listeners
 * do the actual panning, and with no subscribers each handler does nothing.
 */
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
    public class ViewPanner : Editor
    {
        public enum PanEvent
        {
            Begin,
            Pan,
            End,
            EndCancel,
            Reset
        }
        public delegate void PanHandler(PanEvent eventType, PointD delta);

        public event PanHandler PanEvents;
        /// <summary>
        /// Returns a zero size in place of the base drag threshold.
        /// </summary>
        public override System.Drawing.Size DragSlop
        {
            get
            {
                return new System.Drawing.Size(0, 0);
            }
        }

        /// <summary>
        /// skin = null or empty string for default skin.  Alternately, may be
        /// the full path to an xml file containing a single widget configuration.
        /// </summary>
        public ViewPanner(StyleSheet stylesheet, string skin)
            : base(stylesheet, ((skin == null) || (skin == string.Empty)) ? "#viewpanner.xml" : skin)
        {
            // Each gesture handler registered here only forwards to PanEvents.
            BeginDrag += new BeginDragHandler(ViewPanner_BeginDrag);
            Drag += new DragHandler(ViewPanner_Drag);
            EndDrag += new EndDragHandler(ViewPanner_EndDrag);
            DoubleClick += new DoubleClickHandler(ViewPanner_DoubleClick);

            this.TooltipText = Resources.Tooltips.Pan;
        }

        /// <summary>
        /// A cancelled drag reports EndCancel so listeners can undo the pan. Both end kinds carry a
        /// zero delta.
        /// </summary>
        void ViewPanner_EndDrag(bool cancel)
        {
            if (PanEvents != null)
                PanEvents(cancel ? PanEvent.EndCancel : PanEvent.End, PointD.FromXY(0, 0));
        }

        void ViewPanner_Drag(System.Drawing.Point ptDelta, MouseState ms)
        {
            // The Pan delta carries the drag's point delta unchanged, converted to PointD.
            if (PanEvents != null)
                PanEvents(PanEvent.Pan, PointD.FromXY(ptDelta.X, ptDelta.Y));
        }

        void ViewPanner_BeginDrag(Node hit)
        {
            if (PanEvents != null)
                PanEvents(PanEvent.Begin, PointD.FromXY(0, 0));
        }

        void ViewPanner_DoubleClick(Node hit, MouseState ms)
        {
            if (PanEvents != null)
                PanEvents(PanEvent.Reset, PointD.FromXY(0, 0));
        }
    }
}
