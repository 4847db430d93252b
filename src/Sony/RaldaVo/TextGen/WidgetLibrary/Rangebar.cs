/*
 * Holds a sub-range of 0..1 as start and length and draws it by placing the skin's "bar" node
 * inside its "track" node. The range changes by dragging the "left" or "right" handle or the "bar"
 * body, by the mouse wheel zooming or scrolling, or by Zoom and Scroll called from outside.
 * BeginDrag snapshots the range, each Drag step computes from that snapshot plus the pixel offset,
 * and EndDrag restores the snapshot on cancel. Every change raises Changed with a category
 * (Action, Gestural, ActionEnd or Edit), which RangeEditor passes on as change details.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreUI;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
	public class Rangebar : Widget
	{
		private double start;
		private double length;
		/// <summary>
		/// Range at the start of a drag; Drag offsets from these and a cancelled EndDrag restores
		/// them.
		/// </summary>
		private double startSaved;
		private double lengthSaved;
		/// <summary>
		/// Step that Start and Length snap to; zero or less means no snapping.
		/// </summary>
		private double quantum;
		private double minimumLength;
		/// <summary>
		/// Id of the skin part under the pointer; "left", "right" and "bar" select the drag
		/// behaviour.
		/// </summary>
		private string hit;
		private int missedNotifications;
		private bool zoomOnMouseWheel;
		private bool scrollOnMouseWheel;
		private bool aggressiveUpdate;

		public delegate void ChangeHandler(Rangebar check, Editor.ChangeDetails.CategoryEnum changeType);

		public Rangebar(string skin)
		  : base()
		{
			this.length = 1.0;
			this.minimumLength = 0.001;
			this.hit = string.Empty;
			this.zoomOnMouseWheel = true;
			this.scrollOnMouseWheel = true;
			this.aggressiveUpdate = true;

			// A skin starting with "#" has the "#" stripped and is loaded with this widget as the
			// first argument of LoadSkin; otherwise null is passed.
			if ((null == skin) || (string.Empty == skin))
			{
				skin = "#rangebar.xml";
			}

			LoadSkin(skin.StartsWith("#") ? this : null, skin.TrimStart('#'), "skin");

			MouseEnter += Rangebar_MouseEnter;
			MouseLeave += Rangebar_MouseLeave;
			DoubleClick += Rangebar_DoubleClick;
			MouseDown += Rangebar_MouseDown;
			MouseUp += Rangebar_MouseUp;
			KeyDown += Rangebar_KeyDown;
			KeyUp += Rangebar_KeyUp;
			BeginDrag += Rangebar_BeginDrag;
			EndDrag += Rangebar_EndDrag;
			Drag += Rangebar_Drag;
			Subhittest += Rangebar_Subhittest;
			ReadProtectionChanged += Rangebar_ReadProtectionChanged;

			TabStop = true;
		}

		public event ChangeHandler Changed;

		public double Quantum
		{
			get { return quantum; }
			set { quantum = value; }
		}

		public double MinimumLength
		{
			get { return minimumLength; }
			set { minimumLength = value; }
		}

		public double Start
		{
			get { return start; }
			set
			{
				// Rounds to the nearest quantum, then clamps to 0..1; with quantum 0.25 a value of
				// 0.3 gives round(1.2)=1, so 0.25, and Math.Round's default ties-to-even turns
				// 0.375 into round(1.5)=2, so 0.5.
				if (quantum > 0)
				{
					start = Math.Round(value / quantum) * quantum;
				}
				else
				{ 
					start = value;
				}
				start = Macro.bound(start, 0.0, 1.0);
				UpdateUI();
			}
		}

		public double Length
		{
			get { return length; }
			set
			{
				if (quantum > 0)
				{
					length = Math.Round(value / quantum) * quantum;
				}
				else
				{
					length = value;
				}
				// Only the length itself is clamped to 0..1, so start plus length can exceed 1
				// when set this way.
				length = Macro.bound(length, 0.0, 1.0);
				UpdateUI();
			}
		}

		public bool ZoomOnMouseWheel
		{
			get { return zoomOnMouseWheel; }
			set { zoomOnMouseWheel = value; }
		}

		// Zoom in-or-out to the range where the mouse pointer is currently located, coded as a
		// percentage of the widget.
		public void Zoom(double zoomCenter, int clicks)
		{
			CanvasNode track = (CanvasNode)Skin.FindChildById("track");
			// A center outside the bar first moves it so the center sits 10% of the length inside;
			// with start 0.4, length 0.2 and center 0.3, Start becomes 0.28.
			if (zoomCenter < start)
			{
				Start = zoomCenter - (0.1 * length);
			}
			else if (zoomCenter > (start + length))
			{
				Start = zoomCenter + (0.1 * length) - length;
			}
			// The center is then turned into a position within the bar, (0.3-0.28)/0.2 = 0.1, and
			// passed as a pixel X on the track so OnMouseWheel zooms about it.
			zoomCenter = (zoomCenter - start) / length;
			zoomCenter = Macro.bound(zoomCenter, 0.0, 1.0);
			OnMouseWheel(null, clicks, new PointF((float)(zoomCenter * track.Dimensions.Width), 0));
		}

		// Notify widget that startpos value has changed through external widget action.
		public void Scroll(double start)
		{
			Start = start;
			if (null != Changed)
				Changed(this, Editor.ChangeDetails.CategoryEnum.Edit);
		}

		public bool ScrollOnMouseWheel
		{
			get { return scrollOnMouseWheel; }
			set { scrollOnMouseWheel = value; }
		}

		public bool AggressiveUpdate
		{
			get { return aggressiveUpdate; }
			set { aggressiveUpdate = value; }
		}

		#region model support - pointer
		public override bool OnMouseWheel(CanvasNode hit, int delta, PointF ptf)
		{
			CanvasNode track = (CanvasNode)Skin.FindChildById("track");
			if (zoomOnMouseWheel)
			{
				// Positive delta shrinks and negative grows; a delta of 120 gives a length change
				// of -12%. Shrinking stops once length is within 0.000001 of minimumLength.
				double lengthDelta = length * (-0.001 * delta);
				if ((lengthDelta >= 0) || (length > (minimumLength + .000001)))
				{
					double newLength = length + lengthDelta;
					double relativePos = ptf.X / track.Dimensions.Width;
					// Keeps the point under the pointer fixed: with start 0.25, length 0.5,
					// pointer at half width and new length 0.44, newStart is 0.25+0.25-0.22 =
					// 0.28.
					double newStart = start + (relativePos * length) - (relativePos * newLength);

					Range newRange = new Range(newStart, newLength);
					newRange = newRange.GetBoundAndPositiveRange(0.0, 1.0, 1.0);
					if (newRange.Length < minimumLength)
					{
						// A range below the minimum is widened to it about its middle.
						newRange.Start -= (minimumLength - newRange.Length) / 2;
						newRange.Length = minimumLength;
					}

					// start is written to the field, skipping quantum rounding and clamping; the
					// Length setter's UpdateUI then redraws both.
					start = newRange.Start;
					Length = newRange.Length;
				}
			}
			else if (scrollOnMouseWheel)
			{
				// A delta of 120 gives -10, which is taken as pixels and divided by the track
				// width to get a fraction; the result is clamped so the bar stays inside 0..1.
				double scrollDelta = -1 * (1.0 / 12.0) * delta;
				Start = Macro.bound(Start + scrollDelta / track.Dimensions.Width, 0.0, 1.0 - length);
			}
			else
			{
				return false;
			}
			if (null != Changed)
				Changed(this, Editor.ChangeDetails.CategoryEnum.Edit);
			return true;
		}
		#endregion

		private void UpdateUI()
		{
			CanvasNode bar = (CanvasNode)Skin.FindChildById("bar");
			// start and length are written as the bar's left and width in unit p, so the bar
			// mirrors the 0..1 range.
			bar.Box.ContentRectangle.Left = new LayoutValue(start, LayoutValue.UnitType.p);
			bar.Box.ContentRectangle.Width = new LayoutValue(length, LayoutValue.UnitType.p);
			bar.ApplyLayoutChange();
		}

		private void Rangebar_MouseEnter(Node hit)
		{
			// Sets both the part-specific tag, such as "lefthover", and the general "hover" tag;
			// MouseLeave clears them and forgets the part.
			this.hit = hit.Id;
			ToggleActivationTags(this.hit + "hover", true);
			ToggleActivationTags("hover", true);
		}
		private void Rangebar_MouseLeave()
		{
			ToggleActivationTags("hover", false);
			ToggleActivationTags(hit + "hover", false);
			hit = string.Empty;
		}

		private void Rangebar_MouseDown(Node hit, MouseState ms)
		{
		}

		private void Rangebar_MouseUp()
		{
		}

		private void Rangebar_Drag(Point ptDelta, MouseState ms)
		{
			CanvasNode track = (CanvasNode)Skin.FindChildById("track");
			// Pixel offset from where the drag began, as a fraction of the track width.
			double scalePos = ptDelta.X / track.Dimensions.Width;
			if (ms.LeftButton)
			{
				switch (hit)
				{
				case "left":
					// The right end stays fixed and the start may move to at most minimumLength
					// before it; with saved 0.2 and 0.5 and an offset of -0.1, newStart is 0.1 and
					// length 0.6. length is written first so the Start setter's redraw shows both.
					double fixedEnd = startSaved + lengthSaved;
					double newStart = Macro.bound(startSaved + scalePos, 0, fixedEnd - minimumLength);
					length = fixedEnd - newStart;
					Start = newStart;
					break;
				case "right":
					// The left end stays fixed; the length is kept between minimumLength and the
					// space left up to 1.
					Length = Macro.bound(lengthSaved + scalePos, minimumLength, 1.0 - start);
					break;
				case "bar":
					// The whole bar moves and keeps its length inside 0..1.
					Start = Macro.bound(startSaved + scalePos, 0, 1.0 - length);
					break;
				}
				// With AggressiveUpdate an immediate Update(false) runs on every drag step.
				if (aggressiveUpdate)
				{
					Update(false);
				}
				if (null != Changed)
					Changed(this, Editor.ChangeDetails.CategoryEnum.Gestural);
			}
		}

		private void Rangebar_BeginDrag(Node hit)
		{
			switch (this.hit)
			{
			// Only the three draggable parts take a snapshot; Action is raised whichever part was
			// hit.
			case "left":
			case "right":
			case "bar":
				startSaved = start;
				lengthSaved = length;
				break;
			}
			if (null != Changed)
				Changed(this, Editor.ChangeDetails.CategoryEnum.Action);
		}

		private void Rangebar_EndDrag(bool cancel)
		{
			// A cancelled drag restores the snapshot directly and redraws once; ActionEnd is
			// raised on cancel and on a completed drag alike.
			if (cancel)
			{
				switch (hit)
				{
				case "left":
				case "right":
				case "bar":
					start = startSaved;
					length = lengthSaved;
					UpdateUI();
					break;
				}
			}
			if (null != Changed)
				Changed(this, Editor.ChangeDetails.CategoryEnum.ActionEnd);
		}

		private Node Rangebar_Subhittest(Node subnode, bool dragDropTest)
		{
			// While ReadProtect is set no sub-part is reported as hit.
			return (!ReadProtect ? subnode : null);
		}

		private void Rangebar_ReadProtectionChanged(bool readprotect)
		{
			ToggleActivationTags("readprotect", readprotect);
		}

		private void Rangebar_KeyDown(KeyEventArgs e)
		{
		}

		private void Rangebar_KeyUp(KeyEventArgs e)
		{
		}

		private void Rangebar_DoubleClick(Node hit, MouseState ms)
		{
		}
	}
}
