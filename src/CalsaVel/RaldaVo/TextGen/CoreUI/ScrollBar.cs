/*
 * Maps the fraction set by the skinned bar, loaded from scrollbar.xml, onto how far its parent
 * CanvasNode is scrolled. Every change of Position re-lays out that parent. The thumb is sized and
 * placed at each draw from the parent's content height. Drags, track clicks and wheel turns all
 * turn pixels or notches into that same 0 to 1 fraction.
 */
using System;
using System.Drawing;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// The vertical scroll bar an auto-scrolling node adds beside its content. Dragging the thumb,
    /// clicking the track and the wheel move the content.
    /// </summary>
    public class ScrollBar : Widget, CanvasNode.IScrollPosition
    {
        private double position;
        /// <summary>
        /// Position when the current drag began; Drag adds the whole offset to it, treating ptDelta
        /// as measured from the drag's start, and a cancelled drag returns to it.
        /// </summary>
        private double positionSaved;

        public ScrollBar()
        {
            LoadSkin(this, "scrollbar.xml", "skin");
            BeginDrag += delegate { positionSaved = position; };
            Drag += ScrollBar_Drag;
            EndDrag += delegate (bool cancel)
            {
                if (cancel)
                {
                    Position = positionSaved;
                }
            };
            MouseDown += ScrollBar_MouseDown;
        }

        /// <summary>
        /// 0 shows the top of the content, 1 its bottom.
        /// </summary>
        public double Position
        {
            get { return position; }
            set
            {
                // Out-of-range values clamp, so 1.3 becomes 1.
                position = Math.Max(0, Math.Min(1, value));
                CanvasNode scroller = Parent as CanvasNode;
                if (scroller != null)
                {
                    scroller.ApplyLayoutChange();
                }
            }
        }

        private float ThumbLength
        {
            get
            {
                CanvasNode scroller = (CanvasNode)Parent;
                float content = scroller.ContentBottom() + scroller.ScrollOffset - scroller.WorldOrigin.Y;
                // Thumb share equals visible share of content: height 100 over content 400 gives
                // 25; content 1000 gives 10, raised to the minimum 12.
                return content <= 0 ? RectangleF.Height : Math.Max(12, RectangleF.Height * RectangleF.Height / content);
            }
        }

        /// <summary>
        /// Places the thumb for the current position before the skin is drawn.
        /// </summary>
        public override void OnInnerDraw(GraphicsState gs, bool skipTopMostChildren, bool isometric, int ixlevel, float separation)
        {
            CanvasNode thumb = (CanvasNode)Skin.FindChildById("thumb");
            float length = ThumbLength;
            // The thumb travels over height minus its length: position 0.5, height 100, length 25
            // puts its top at 37.5.
            thumb.Box.ContentRectangle.Top = new CoreGraphics.Layout.LayoutValue(position * (RectangleF.Height - length));
            thumb.Box.ContentRectangle.Height = new CoreGraphics.Layout.LayoutValue(length);
            thumb.ApplyLayoutChange();
            base.OnInnerDraw(gs, skipTopMostChildren, isometric, ixlevel, separation);
        }

        private void ScrollBar_Drag(Point ptDelta, MouseState ms)
        {
            float travel = RectangleF.Height - ThumbLength;
            if (travel > 0)
            {
                // With travel 75, dragging down 15 pixels adds 0.2.
                Position = positionSaved + ptDelta.Y / travel;
            }
        }

        private void ScrollBar_MouseDown(Node hit, MouseState ms)
        {
            if (hit.Id != "thumb")
            {
                float length = ThumbLength;
                // Centres the thumb on the click: y 50, length 25, height 100 gives 37.5 / 75 =
                // 0.5.
                Position = (ms.YFloat - length / 2) / Math.Max(1, RectangleF.Height - length);
            }
        }

        public override bool OnMouseWheel(CanvasNode hit, int delta, PointF ptf)
        {
            return Scroll((CanvasNode)Parent, delta);
        }

        /// <summary>
        /// Scrolls an auto-scrolling node by wheel clicks; false when it shows no scroll bar.
        /// </summary>
        internal static bool Scroll(CanvasNode scroller, int delta)
        {
            ScrollBar bar = scroller.FindChildById("scrollbar", false) as ScrollBar;
            if (bar == null || !bar.Visible)
            {
                return false;
            }
            float range = scroller.ContentBottom() + scroller.ScrollOffset - scroller.WorldOrigin.Y - scroller.RectangleF.Height;
            if (range > 0)
            {
                // A 120-unit notch scrolls three ems: EmSize 12 over range 300 moves 0.12, upward
                // for positive delta.
                bar.Position -= delta / 120.0 * 3 * scroller.EmSize / range;
            }
            // Still true when range is not positive, so the wheel counts as handled whenever the
            // bar shows.
            return true;
        }
    }
}
