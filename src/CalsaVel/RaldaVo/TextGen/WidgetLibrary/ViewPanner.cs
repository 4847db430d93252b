/*
 * Turns drag and double-click input into PanEvents notifications: a drag raises Begin, then Pan
 * for each move with the pointer delta, and ends with End or EndCancel, while a double-click
 * raises Reset. Only Pan carries a nonzero delta, and every event is skipped when no handler is
 * attached.
 */
using System.Drawing;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	public class ViewPanner : Editor
	{
		public enum PanEvent
		{
			Begin = 0,
			Pan = 1,
			End = 2,
			EndCancel = 3,
			Reset = 4
		}

		public delegate void PanHandler(PanEvent eventType, PointD delta);

		public event PanHandler PanEvents;

		/// <summary>
		/// A null or empty skin falls back to the default viewpanner skin.
		/// </summary>
		public ViewPanner(StyleSheet stylesheet, string skin) : base(stylesheet, skin == null || skin == string.Empty ? "#viewpanner.xml" : skin)
		{
			BeginDrag += new BeginDragHandler(ViewPanner_BeginDrag);
			Drag += new DragHandler(ViewPanner_Drag);
			EndDrag += new EndDragHandler(ViewPanner_EndDrag);
			DoubleClick += new DoubleClickHandler(ViewPanner_DoubleClick);
			TooltipText = Resources.Tooltips.Pan;
		}

		public override Size DragSlop { get { return new Size(0, 0); } }

		private void ViewPanner_EndDrag(bool cancel)
		{
			// A cancelled drag is reported as EndCancel, never End, and both send a zero delta.
			if (PanEvents != null) PanEvents(cancel ? PanEvent.EndCancel : PanEvent.End, PointD.FromXY(0, 0));
		}

		private void ViewPanner_Drag(Point ptDelta, MouseState ms)
		{
			if (PanEvents != null) PanEvents(PanEvent.Pan, PointD.FromXY(ptDelta.X, ptDelta.Y));
		}

		private void ViewPanner_BeginDrag(Node hit)
		{
			if (PanEvents != null) PanEvents(PanEvent.Begin, PointD.FromXY(0, 0));
		}

		private void ViewPanner_DoubleClick(Node hit, MouseState ms)
		{
			if (PanEvents != null) PanEvents(PanEvent.Reset, PointD.FromXY(0, 0));
		}
	}
}
