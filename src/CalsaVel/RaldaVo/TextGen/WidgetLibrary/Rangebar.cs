/*
 * Lets the user pick a sub-range of 0 to 1, held as start and length, by dragging a skinned bar's
 * left edge, right edge or body, or by using the mouse wheel. The Start and Length setters round
 * to the quantum, clamp to 0..1 and move the "bar" node through UpdateUI. A drag saves the values
 * at BeginDrag, applies offsets to them in Drag, and restores them on a cancelled EndDrag. The
 * part being dragged is the node id recorded at MouseEnter. Changes raise Changed with a category:
 * Prepare, Active, End or Modification.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	public class Rangebar : Widget
	{
		public delegate void ChangeHandler(Rangebar check, ChangeDetails.CategoryEnum changeType);

		public event ChangeHandler Changed;

		public Rangebar(string skin)
		{
			start = 0.0;
			length = 1.0;
			startSaved = 0.0;
			lengthSaved = 0.0;
			quantum = 0;
			minimumLength = 0.001;
			hit = string.Empty;
			zoomOnMouseWheel = true;
			scrollOnMouseWheel = true;
			aggressiveUpdate = true;

			// A leading '#' makes this widget the first LoadSkin argument; the '#' is trimmed from
			// the name in either case.
			if (skin == null || skin == string.Empty)
			{
				skin = "#rangebar.xml";
			}

			LoadSkin((skin.StartsWith("#")) ? this : null, skin.TrimStart(new char[] { '#' }), "skin");

			MouseEnter += new MouseEnterHandler(Rangebar_MouseEnter);
			MouseLeave += new MouseLeaveHandler(Rangebar_MouseLeave);
			DoubleClick += new DoubleClickHandler(Rangebar_DoubleClick);
			MouseDown += new MouseDownHandler(Rangebar_MouseDown);
			MouseUp += new MouseUpHandler(Rangebar_MouseUp);
			KeyDown += new KeyHandler(Rangebar_KeyDown);
			KeyUp += new KeyHandler(Rangebar_KeyUp);
			BeginDrag += new BeginDragHandler(Rangebar_BeginDrag);
			EndDrag += new EndDragHandler(Rangebar_EndDrag);
			Drag += new DragHandler(Rangebar_Drag);
			Subhittest += new SubHittestHandler(Rangebar_Subhittest);
			ReadProtectionChanged += new ReadProtectionChangeHandler(Rangebar_ReadProtectionChanged);

			TabStop = true;
		}

		public double Quantum
		{
			set
			{
				quantum = value;
			}
			get
			{
				return quantum;
			}
		}

		public double MinimumLength
		{
			set
			{
				minimumLength = value;
			}
			get
			{
				return minimumLength;
			}
		}

		/// <summary>
		/// With quantum 0.25, setting 0.6 gives Math.Round(2.4) * 0.25 = 0.5. The result is then
		/// clamped to 0..1 and the layout is refreshed.
		/// </summary>
		public double Start
		{
			set
			{
				if (quantum > 0)
				{
					start = Math.Round(value / quantum) * quantum;
				}
				else
				{
					start = value;
				}

				start = Macro.bound(start, 0, 1);

				UpdateUI();
			}
			get
			{
				return start;
			}
		}


		/// <summary>
		/// Clamped to 0..1 only; the minimum length is applied by the wheel and drag code, not
		/// here.
		/// </summary>
		public double Length
		{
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

				length = Macro.bound(length, 0, 1);

				UpdateUI();
			}
			get
			{
				return length;
			}
		}

		public bool ZoomOnMouseWheel
		{
			set
			{
				zoomOnMouseWheel = value;
			}
			get
			{
				return zoomOnMouseWheel;
			}
		}

		/// <summary>
		/// A center outside the current range first shifts Start so the center sits 10% of the
		/// length inside it. For start 0.2, length 0.5 and center 0.1, Start becomes 0.05 and the
		/// center maps to (0.1 - 0.05) / 0.5 = 0.1 of the track width. The zoom itself runs through
		/// OnMouseWheel with clicks as its delta, so it follows the wheel flags.
		/// </summary>
		public void Zoom(double zoomCenter, int clicks)
		{
			CanvasNode track = (CanvasNode)Skin.FindChildById("track");

			if (zoomCenter < start)
			{
				Start = zoomCenter - 0.1 * length;
			}
			else if (zoomCenter > start + length)
			{
				Start = zoomCenter + 0.1 * length - length;
			}

			zoomCenter = (zoomCenter - start) / length;
			zoomCenter = Macro.bound(zoomCenter, 0f, 1f);

			OnMouseWheel(null, clicks, new PointF((float)(zoomCenter * track.Dimensions.Width), 0));
		}

		public void Scroll(double start)
		{
			Start = start;
			if (Changed != null)
			{
				Changed(this, ChangeDetails.CategoryEnum.Modification);
			}
		}

		private double start;
		private double length;

		private double startSaved;
		private double lengthSaved;

		private double quantum;
		private double minimumLength;

		private string hit;

		private bool zoomOnMouseWheel;
		private bool scrollOnMouseWheel;
		private bool aggressiveUpdate;

		public bool ScrollOnMouseWheel
		{
			set
			{
				scrollOnMouseWheel = value;
			}
			get
			{
				return scrollOnMouseWheel;
			}
		}

		public bool AggressiveUpdate
		{
			set
			{
				aggressiveUpdate = value;
			}
			get
			{
				return aggressiveUpdate;
			}
		}

		public override bool OnMouseWheel(CanvasNode hit, int delta, PointF ptf)
		{
			CanvasNode track = (CanvasNode)Skin.FindChildById("track");

			if (zoomOnMouseWheel == true)
			{
				// Each wheel unit changes the length by 0.1%, shrinking it for a positive delta:
				// delta 120 on length 0.5 gives -0.06. Shrinking stops once the length is within
				// 0.000001 of the minimum.
				double dLengthChange = length * (-0.001 * delta);

				if (!(dLengthChange < 0 && length <= minimumLength + 0.000001))
				{
					double newLength = length + dLengthChange;
					double dZoomCenterNormalized = ((double)ptf.X) / track.Dimensions.Width;
					// Keeps the point under the cursor fixed. At the track's middle, with start
					// 0.25 and new length 0.44, the new start is 0.25 + 0.25 - 0.22 = 0.28.
					double newStart = start + dZoomCenterNormalized * length - dZoomCenterNormalized * newLength;

					Range range = new Range(newStart, newLength);
					range = range.GetBoundAndPositiveRange(0, 1, 1);

					if (range.Length < minimumLength)
					{
						// A range below the minimum is widened about its center.
						range.Start -= (minimumLength - range.Length) / 2;
						range.Length = minimumLength;
					}

					// The field is set directly, which skips quantizing, so the Length setter's
					// UpdateUI lays out both new values once.
					this.start = range.Start;
					this.Length = range.Length;
				}
			}
			else if (scrollOnMouseWheel == true)
			{
				double offsetPerTick = (1.0 / 12.0) * -delta; // Microsoft => 120 is THE unit of mouse wheel change

				// A delta of 120 gives an offset of -10. Divided by a track width of, say, 200
				// pixels, that is -0.05. The start is kept between 0 and 1 minus the length.
				Start = Macro.bound(Start + (offsetPerTick / track.Dimensions.Width), 0, 1.0 - length);
			}
			else
			{
				return false;
			}

			if (Changed != null)
			{
				Changed(this, ChangeDetails.CategoryEnum.Modification);
			}
			return true;
		}

		private void UpdateUI()
		{
			CanvasNode bar = (CanvasNode)Skin.FindChildById("bar");

			bar.Box.ContentRectangle.Left = new LayoutValue(start, LayoutValue.UnitType.PERCENT);
			bar.Box.ContentRectangle.Width = new LayoutValue(length, LayoutValue.UnitType.PERCENT);

			bar.ApplyLayoutChange();
		}

		private void Rangebar_MouseEnter(Node hit)
		{
			// The entered node's id selects which part a later drag moves and which "<id>hover"
			// tag is set.
			this.hit = hit.Id;
			ToggleActivationTags(this.hit + "hover", true);
			ToggleActivationTags("hover", true);
		}

		private void Rangebar_MouseLeave()
		{
			ToggleActivationTags("hover", false);
			// Uses the stored id before it is cleared, so the matching part tag is turned off.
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

			// ptDelta is added to the values saved at BeginDrag, so it is taken as the offset from
			// where the drag began, as a fraction of the track width.
			double xPercent = ((double)ptDelta.X) / track.Dimensions.Width;

			if (ms.LeftButton == true)
			{
				switch (hit)
				{
					case "left":
						// The left edge moves while the right end stays fixed. The length is set
						// in the field first so the Start setter's refresh shows both values. With
						// saved start 0.2 and length 0.3, the start can go at most to 0.5 minus
						// the minimum length.
						double barEnd = startSaved + lengthSaved;
						double newStart = Macro.bound(startSaved + xPercent, 0, barEnd - minimumLength);

						length = barEnd - newStart;
						Start = newStart;
						break;

					case "right":
						// The right edge moves between the minimum length and what remains up to
						// 1.
						Length = Macro.bound(lengthSaved + xPercent, minimumLength, 1.0 - start);
						break;

					case "bar":
						Start = Macro.bound(startSaved + xPercent, 0.0, 1.0 - length);
						break;

					case "track":
						break;
					default:
						break;
				}

				// With aggressiveUpdate set, the widget is redrawn on each drag step.
				if( aggressiveUpdate )
					Update(false);

				if (Changed != null)
				{
					Changed(this, ChangeDetails.CategoryEnum.Active);
				}
			}
		}

		private void Rangebar_BeginDrag(Node hit)
		{
			// Switches on the id stored at MouseEnter, not on the hit argument.
			switch (this.hit)
			{
				case "left":
				case "right":
				case "bar":
				case "track":
					startSaved = start;
					lengthSaved = length;
					break;
				default:
					break;
			}

			if (Changed != null)
			{
				Changed(this, ChangeDetails.CategoryEnum.Prepare);
			}

		}

		/// <summary>
		/// A cancelled drag restores the saved values through the fields and then refreshes the
		/// layout; listeners still get End.
		/// </summary>
		private void Rangebar_EndDrag(bool cancel)
		{
			if (cancel == true)
			{
				switch (hit)
				{
					case "left":
					case "right":
					case "bar":
					case "track":
						start = startSaved;
						length = lengthSaved;
						UpdateUI();
						break;
					default:
						break;
				}
			}

			if (Changed != null)
			{
				Changed(this, ChangeDetails.CategoryEnum.End);
			}
		}

		private Node Rangebar_Subhittest(Node subnode, bool dragDropTest)
		{

			// While read protected, no sub-part is reported as hit, so its parts cannot be hovered
			// or dragged.
			if (ReadProtect == true)
			{
				return null;
			}
			return subnode;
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
