/*
 * A skinned slider widget whose Position drives the thumb's horizontal offset and, depending on
 * ExtendedStyle, the extent of a "fill" node. MouseEnter records whether the thumb or the track
 * was hit, and those flags decide which mouse handlers act. Mouse down, drag, wheel, arrow and
 * page keys and thumb double-click each set Position and then raise Changed with a category. A
 * drag runs BeginDrag (saves the position), Drag (updates it) and EndDrag (restores it on cancel).
 */
using System;
using System.Text;
using System.Drawing;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using static CalsaVel.RaldaVo.TextGen.CoreUI.Editor;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	public class Trackbar : Widget
	{
		public enum TrackbarStyle { Normal, FillLeft, FillRight, Balance, Hue };

		private TrackbarStyle extStyle		= TrackbarStyle.FillLeft;
		public TrackbarStyle ExtendedStyle
		{
			get { return this.extStyle; }
			set
			{
				this.extStyle = value;
				// Only the Hue style sets the "hue" tag; any other style clears it. Changing the
				// style does not re-run the Position layout.
				ToggleActivationTags("hue", extStyle == TrackbarStyle.Hue);
			}
		}

		public Trackbar() : base()
		{
			LoadSkin(this, "trackbar.xml", "trackbarskin");

			this.MouseEnter		+= new MouseEnterHandler(Trackbar_MouseEnter);
			this.MouseLeave		+= new MouseLeaveHandler(Trackbar_MouseLeave);
			this.DoubleClick	+= new DoubleClickHandler(Trackbar_DoubleClick);
			this.MouseDown		+= new MouseDownHandler(Trackbar_MouseDown);
			this.MouseUp		+= new MouseUpHandler(Trackbar_MouseUp);
			this.KeyDown		+= new KeyHandler(Trackbar_KeyDown);
			this.KeyUp			+= new KeyHandler(Trackbar_KeyUp);
			this.BeginDrag		+= new BeginDragHandler(Trackbar_BeginDrag);
			this.EndDrag		+= new EndDragHandler(Trackbar_EndDrag);
			this.Drag			+= new DragHandler(Trackbar_Drag);
			this.Subhittest		+= new SubHittestHandler(Trackbar_Subhittest);

			this.ReadProtectionChanged += new ReadProtectionChangeHandler(Trackbar_ReadProtectionChanged);

			// The "customfill" node is optional; when present, its drawing is forwarded to the
			// CustomFill event.
			CanvasNode drawfill = (CanvasNode)Skin.FindChildById("customfill");
			if (drawfill != null)
				drawfill.Draw += new Node.DrawHandler(customFill_Draw);

			this.TabStop = true;
		}

		private void customFill_Draw(GraphicsState gs)
		{
			if (CustomFill != null)
				CustomFill((CanvasNode)Skin.FindChildById("customfill"), gs);
		}

		/// <summary>
		/// A quantum of zero or less means positions are continuous; a positive quantum snaps every
		/// assigned position to a multiple of it.
		/// </summary>
		private double quantum;
		/// <summary>
		/// Neutral is the position restored when the thumb is double-clicked.
		/// </summary>
		private double neutral;
		public double Quantum		{ get { return quantum; } set { quantum = value; } }		
		public double Neutral		{ get { return neutral;	} set { neutral = value; } }
		
		// @desc:	set position of trackbar and update layout for 
		//			trackbar thumb and any fill
		private double position;
		public double Position
		{
			get { return position; }

			set
			{
				// For example, quantum 0.25 and value 0.6 give Round(2.4) = 2, so 0.5. Math.Round
				// rounds halves to even, so 0.125 becomes 0. The setter does not clamp; callers
				// bound values to 0..1 first.
				if (quantum > 0)
					position = Math.Round(value / quantum) * quantum;
				else
					position = value;

				CanvasNode thumb = (CanvasNode)Skin.FindChildById("thumb");
				// Left becomes Position as a percentage, offset back by half the thumb width so
				// the thumb's centre sits on the position. With Position 0.5 and a thumb 10 wide,
				// that is 50% minus 5.
				LayoutValue val = new LayoutValue(Position, LayoutValue.UnitType.Percent);
				val.Offset = -thumb.Box.ContentRectangle.Width.Value / 2;
				val.OffsetType = thumb.Box.ContentRectangle.Width.Type;
				thumb.Box.ContentRectangle.Left = val;

				if (extStyle == TrackbarStyle.FillLeft)
				{
					CanvasNode fill = (CanvasNode)Skin.FindChildById("fill");
					// The fill is hidden at or near zero instead of being given a zero width.
					if (Position < .00001)
						fill.Visible = false;
					else
					{
						fill.Visible = true;
						fill.Box.ContentRectangle.Width.Value = Position;
					}
				}
				else if (extStyle == TrackbarStyle.FillRight)
				{
					CanvasNode fill = (CanvasNode)Skin.FindChildById("fill");
					// The fill covers Position to the right end. At 0.3 it is left 0.3 and width
					// 0.7; at 1 or above it is hidden.
					if (Position < 1)
					{
						fill.Visible = true;
						fill.Box.ContentRectangle.Left.Value = Position;
						fill.Box.ContentRectangle.Width.Value = 1 - Position;
					}
					else
						fill.Visible = false;
				}
				else if (extStyle == TrackbarStyle.Balance)
				{
					CanvasNode fill = (CanvasNode)Skin.FindChildById("fill");
					fill.Visible = true;
					// Balance fills between the centre 0.5 and Position. At 0.2 it is left 0.2 and
					// width 0.3. The width floor keeps the fill non-zero when Position is 0.5.
					double left = Math.Min(.5, Position);
					double right = Math.Max(.5, Position);
					fill.Box.ContentRectangle.Left.Value = left;
					fill.Box.ContentRectangle.Width.Value = Math.Max((right - left), .00001);
				}

				// Every node change above is applied to the skin in one layout pass.
				Skin.ApplyLayoutChange();
			}
		}

		public delegate void ChangeHandler(Trackbar check, ChangeDetails.CategoryEnum changeType);
		public event ChangeHandler Changed;
		public delegate void CustomFillHandler(CanvasNode fill, GraphicsState gs);
		public event CustomFillHandler CustomFill;

		// @desc:	mouse wheel control to change the position of the trackbar
		public override bool OnMouseWheel(CanvasNode hit, int delta, PointF ptf)
		{
			CanvasNode track = (CanvasNode)Skin.FindChildById("track");
			
			double trackWidth = track.Dimensions.Width;
			double pwheel = 0;

			// Control gives the finer step.
			bool fineStep = (WidgetHost.ModifierKeys & Keys.Control) != 0;

			// A base step is one quantum, or one pixel's share of the track. For example, on a
			// 200-wide track a wheel delta of 120 gives 1/200 × 10 = 0.05.
			if (quantum > 0)
				pwheel = quantum;
			else
				pwheel = 1.0 / trackWidth;

			if (fineStep)
				pwheel /= 10.0;

			if (pwheel != 0)
			{
				double value = pwheel * (1.0 / 12.0) * delta;
				Position = Macro.bound(Position + value, 0, 1);
				if (Changed != null)
					Changed(this, ChangeDetails.CategoryEnum.TabbedText);
			}

			// The wheel is reported as handled whether or not the position moved.
			return true;
		}

		private void Trackbar_MouseEnter(Node hit)
		{
			this.ToggleActivationTags("hover", true);
			// These flags persist until MouseLeave and gate the down, drag and begin/end drag
			// handlers.
			hitThumb = hit.Id == "thumb";
			hitTrack = hit.Id == "track";
			if (hitThumb)
				this.ToggleActivationTags("thumbhover", true);
		}

		private bool hitThumb;
		private bool hitTrack;
		private void Trackbar_MouseLeave()
		{
			this.ToggleActivationTags("hover", false);

			if (hitThumb)
			{
				this.ToggleActivationTags("thumbhover", false);
				hitThumb = false;
			}
			hitTrack = false;
		}

		private void Trackbar_MouseDown(Node hit, MouseState ms)
		{
			CanvasNode track = (CanvasNode)Skin.FindChildById("track");

			// A left click on the track jumps the position to the click point.
			if (hitTrack && ms.LeftButton)
			{
				PointF p = track.Convert(new Point(ms.X, ms.Y), (uint)CoordinateSpace.SimulCast, this);
				Position = Macro.bound(p.X / track.Dimensions.Width, 0, 1);
				if (Changed != null)
					Changed(this, ChangeDetails.CategoryEnum.TabbedText);

				// Re-entering on the thumb sets hitThumb, so the following block and any drag
				// treat this press as a thumb grab.
				Trackbar_MouseEnter(Skin.FindChildById("thumb"));
			}

			if (hitThumb && ms.LeftButton)
			{
				PointF pt = track.Convert(new Point(ms.X, ms.Y), (uint)CoordinateSpace.SimulCast, this);
				// The offset keeps the grab point relative to the thumb centre so dragging does
				// not jump. A position of 0.5 grabbed at 0.48 gives an offset of 0.02.
				this.dragOffset = Position - Macro.bound(pt.X / track.Dimensions.Width, 0, 1);
			}
		}

		private void Trackbar_MouseUp()
		{
		}

		private double dragOffset;
		// @desc:	pretty much what you would expect, handles events that occur
		//			while dragging the thumb
		private void Trackbar_Drag(System.Drawing.Point ptDelta, MouseState ms)
		{
			if (hitThumb)
			{
				CanvasNode track = (CanvasNode)Skin.FindChildById("track");

				double oldValue = Position;

				// Here "shift" means Control or the right mouse button is held, which selects fine
				// dragging.
				bool shift = (WidgetHost.ModifierKeys & Keys.Control) != 0 || (WidgetHost.MouseButtons & MouseButtons.Right) != 0;

				WidgetHost.UpdateDragAnchor(ptDelta);

				if (shift)
				{
					// Fine mode moves a tenth of the pixel delta. For example, 20 pixels on a
					// 200-wide track moves 0.01. The mouse anchor is then reset to the thumb
					// centre.
					double p = (double)ptDelta.X / (double)track.Dimensions.Width;
					p /= 10;
					Position = Macro.bound(Position + p, 0, 1);
					PointF center = track.Convert(new PointF((float)(Position * track.Dimensions.Width), track.Dimensions.Height / 2), 11u);
					WidgetHost.ResetMouseAnchor(new Point((int)Math.Round(center.X), (int)Math.Round(center.Y)));
				}
				else
				{
					PointF p = track.Convert(new Point(ms.X, ms.Y), (uint)CoordinateSpace.SimulCast, this);
                    // Normal mode follows the absolute pointer position plus the grab offset.
                    Position = Macro.bound(p.X / track.Dimensions.Width + dragOffset, 0, 1);
				}
				Update(false);

				// Changed fires only when the position actually moved beyond epsilon.
				if (!Macro.IsWithinEpsilon(Position, oldValue) && Changed != null)
					Changed(this, ChangeDetails.CategoryEnum.TransformState);
			}
		}

		private double positionSaved;
		private void Trackbar_BeginDrag(Node hit)
		{
			if (hitThumb)
			{
				// The position is saved so that a cancelled drag can restore it in EndDrag.
				positionSaved = position;
				if (Changed != null)
					Changed(this, ChangeDetails.CategoryEnum.TransformStateBegin);
			}
		}
		private void Trackbar_EndDrag(bool cancel)
		{
			if (hitThumb)
			{
				if (cancel)
                    Position = positionSaved;

                if (Changed != null)
					Changed(this, cancel ? ChangeDetails.CategoryEnum.TransformStateCancel : ChangeDetails.CategoryEnum.TransformStateEnd);
			}
		}

		private Node Trackbar_Subhittest(Node subnode, bool dragDropTest)
		{
			// While read-protected, no subnode is hit, so the widget's parts take no pointer
			// interaction.
			if (ReadProtect)
				return null;
			else
				return subnode;
		}

		private void Trackbar_ReadProtectionChanged(bool readprotect)
		{
			ToggleActivationTags("readprotect", readprotect);
		}

		private void Trackbar_KeyDown(KeyEventArgs e)
		{
			CanvasNode track = (CanvasNode)Skin.FindChildById("track");

			double trackWidth = track.Dimensions.Width;
			double pwheel = 0;

			// Control makes the arrow steps ten times finer, the same as the wheel.
			bool shift = (WidgetHost.ModifierKeys & Keys.Control) != 0;

			switch (e.KeyCode)
			{
				case Keys.Left:
					if (quantum > 0)
						pwheel = -quantum;
					else
						pwheel = -1.0 / trackWidth;

					if (shift)
						pwheel /= 10.0;
					break;
				case Keys.Right:
					if (quantum > 0)
						pwheel = quantum;
					else
						pwheel = 1.0 / trackWidth;

					if (shift)
						pwheel /= 10.0;
					break;
				case Keys.PageUp:
					// With a quantum, the page step is a tenth of the range rounded to a whole
					// number of quanta, and never less than one quantum.
					if (quantum > 0)
						pwheel = -Math.Max(1.0, Math.Round(0.1 / quantum)) * quantum;
					else
						pwheel = -trackWidth / 10.0 / trackWidth;
					break;
				case Keys.PageDown:
					if (quantum > 0)
						pwheel = Math.Max(1.0, Math.Round(0.1 / quantum)) * quantum;
					else
						pwheel = trackWidth / 10.0 / trackWidth;
					break;
				default:
					break;
			}

			// Only arrow and page keys set a step. Changed fires even when clamping leaves the
			// position where it was.
			if (pwheel != 0)
			{
				Position = Macro.bound(Position + pwheel, 0, 1);

				if (Changed != null)
					Changed(this, ChangeDetails.CategoryEnum.OnAir);
			}
		}
		private void Trackbar_KeyUp(KeyEventArgs e)
		{
		}
		
		private void Trackbar_DoubleClick(Node hit, MouseState ms)
		{

			if (hit.Id == "thumb")
			{
				// Neutral passes through the setter, so it is snapped to the quantum but not
				// clamped to 0..1.
				Position = neutral;
				
				if (Changed != null)
					Changed(this, ChangeDetails.CategoryEnum.TabbedText);
			}
		}
	}

}
