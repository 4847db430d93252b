using System;
using System.Drawing;
using System.Windows.Forms;

using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.CoreUI;
using Sony.RaldaVo.TextGen.CoreUI.App;
using Sony.RaldaVo.TextGen.CoreUI.Editor;
using Sony.RaldaVo.TextGen.CoreUI.Parameter;
using Sony.RaldaVo.TextGen.CoreUI.Undo;
using Microsoft.Win32;

namespace Sony.RaldaVo.TextGen.WidgetLibrary
{
	/// <summary>
	/// The trackbar widget.
	/// </summary>
	public class Trackbar : Widget
	{
		/// <summary>
		/// Widget with change notification callback.
		/// </summary>
		public delegate void ChangeHandler(Trackbar check, ChangeDetails.CategoryEnum changeType);

		/// <summary>
		/// Widget with custom drawn fill
		/// </summary>
		public delegate void CustomFillHandler(CanvasNode fill, GraphicsState gs);

		/// <summary>
		/// Different handling of the widget fill
		/// </summary>
		public enum TrackbarStyle
		{
			/// <summary>
			/// No fill behaviour
			/// </summary>
			Normal,

			/// <summary>
			/// Fill from the left, up to the thumb
			/// </summary>
			FillLeft,

			/// <summary>
			/// Fill from the right, up to the thumb
			/// </summary>
			FillRight,

			/// <summary>
			/// Fill between 0.5 and the thumb
			/// </summary>
			Balance,

			/// <summary>
			/// Show the hue gradient
			/// </summary>
			Hue,
		}
		
		// fill behaviour
		TrackbarStyle extStyle = TrackbarStyle.FillLeft;
		/// <summary>
		/// Only FillLeft, FillRight and Balance are handled by the Position setter; Hue is shown
		/// through the "hue" activation tag set here.
		/// </summary>
		public TrackbarStyle ExtendedStyle
		{
			get { return extStyle; }
			set
			{
				extStyle = value;
				// The new style is not applied to the fill until Position is next assigned.
				ToggleActivationTags("hue", extStyle == TrackbarStyle.Hue);
			}		
		}

		/// <summary>
		/// Construct a trackbar control.
		/// </summary>
		/// <remarks>Typical construction.</remarks>
		public Trackbar()
		{			
			// load skin definition
			LoadSkin(this, "trackbar.xml", "trackbarskin");
			
			this.MouseEnter += new MouseEnterHandler(Trackbar_MouseEnter);
			this.MouseLeave += new MouseLeaveHandler(Trackbar_MouseLeave);

			this.DoubleClick += new DoubleClickHandler(Trackbar_DoubleClick);
			this.MouseDown += new MouseDownHandler(Trackbar_MouseDown);
			this.MouseUp += new MouseUpHandler(Trackbar_MouseUp);
			this.KeyDown += new KeyHandler(Trackbar_KeyDown);
			this.KeyUp += new KeyHandler(Trackbar_KeyUp);

			this.BeginDrag += new BeginDragHandler(Trackbar_BeginDrag);			
			this.EndDrag += new EndDragHandler(Trackbar_EndDrag);			
			this.Drag += new DragHandler(Trackbar_Drag);

			this.Subhittest += new SubHittestHandler(Trackbar_Subhittest);
			this.ReadProtectionChanged += new ReadProtectionChangeHandler(Trackbar_ReadProtectionChanged);
			
			CanvasNode customFill = (CanvasNode)Skin.FindChildById("customfill");
			if (customFill != null)
			{
				customFill.Draw += new Node.DrawHandler(customFill_Draw);
			}
						
			this.TabStop = true;
		}

		private void customFill_Draw(GraphicsState gs)
		{
			if (CustomFill != null)
			{
				CustomFill((CanvasNode)Skin.FindChildById("customfill"), gs);
			}
		}
		
		// control style
		double position;
		double neutral;
		double positionSaved;
		double quantum;
	
		// dragging state
		double dragOffset;
		bool hitThumb;
		bool hitTrack;
		bool rightButtonDown;
		
		/// <summary>
		/// Quantum step size of the trackbar
		/// </summary>
		public double Quantum
		{
			get { return quantum; }
			set { quantum = value; }
		}
		
		/// <summary>
		/// Neutral value that represents the nominal origin regardless
		/// of the widgets left/right edges.
		/// </summary>
		public double Neutral
		{
			get { return neutral; }
			set { neutral = value; }
		}
		
		/// <summary>
		/// Controls the position of the trackbar thumb from 0..1
		/// </summary>
		public double Position
		{
			get { return position; }
			set
			{
				// perform quantizing when required
				if (quantum > 0.0)
					position = Math.Round(value / quantum) * quantum;
				else
					position = value;

				// update visuals of the widget
				CanvasNode thumb = (CanvasNode)Skin.FindChildById("thumb");
				// The thumb's left edge is placed at the position percent minus half its width, so
				// the thumb centre sits on the value.
				LayoutValue offset = new LayoutValue(position, LayoutValue.UnitType.Percent);
				offset.Offset = -thumb.Box.ContentRectangle.Width.Value / 2;
				offset.OffsetType = thumb.Box.ContentRectangle.Width.Type;
				thumb.Box.ContentRectangle.Left = offset;

				if (ExtendedStyle == TrackbarStyle.FillLeft)
				{
					CanvasNode fill = (CanvasNode)Skin.FindChildById("fill");
					// A near-zero position hides the fill rather than drawing a zero-width box.
					if (position < 0.00001)
					{
						fill.Visible = false;
					}
					else
					{
						fill.Visible = true;
						fill.Box.ContentRectangle.Width.Value = position;
					}
				}
				else if (ExtendedStyle == TrackbarStyle.FillRight)
				{
					CanvasNode fill = (CanvasNode)Skin.FindChildById("fill");				
					// At exactly 1.0 or above the right fill has no width, so it is hidden.
					if (position < 1.0)
					{
						fill.Visible = true;
						fill.Box.ContentRectangle.Left.Value = position;
						fill.Box.ContentRectangle.Width.Value = 1.0-position;
					}
					else
					{
						fill.Visible = false;
					}
				}
				else if (ExtendedStyle == TrackbarStyle.Balance)
				{
					CanvasNode fill = (CanvasNode)Skin.FindChildById("fill");
					fill.Visible = true;
					// Balance fills between 0.5 and the thumb, e.g. position 0.3 gives left 0.3
					// and width 0.2; position 0.8 gives left 0.5 and width 0.3.
					double lower = Math.Min(0.5, position);
					double upper = Math.Max(0.5, position);
					fill.Box.ContentRectangle.Left.Value = lower;
					// The width is held at a tiny minimum so the fill stays visible when the thumb
					// sits on 0.5.
					fill.Box.ContentRectangle.Width.Value = Math.Max(upper-lower, 0.00001);
				}

				Skin.ApplyLayoutChange();
			}
		}
		
		/// <summary>
		/// Event that fires when the trackbar value changes.
		/// </summary>
		public event ChangeHandler Changed;

		/// <summary>
		/// Event that fires when the widget fill needs to draw itself.
		/// </summary>
		public event CustomFillHandler CustomFill;

		/// <summary>
		/// Handle mouse wheel event.
		/// </summary>
		public override bool OnMouseWheel(CanvasNode hit, int delta, PointF ptf)
		{
			CanvasNode track = (CanvasNode)Skin.FindChildById("track");
			
			double trackwidth = track.Dimensions.Width;
			double offset = 0.0;
			bool smooth = (WidgetHost.ModifierKeys & Keys.Control) != 0;

			// apply quantum to offset			
			if (quantum > 0.0)
			{
				offset = quantum;
			}
			else
			{
				// Without a quantum one notch step is one pixel of the track, e.g. 1/200 for a
				// 200-pixel track.
				offset = 1.0 / trackwidth;
			}
			
			if (smooth)
			{
				offset /= 10.0;
			}
			
			// apply movement to position
			if (offset != 0)
			{
				// The step is scaled by delta/12, e.g. delta 120 with quantum 0.01 gives 0.1, and
				// with Control held 0.01.
				offset = offset*(1.0/12.0)*delta;
				// The sum is clamped to 0..1 before the setter quantizes it.
				Position = CorePrimitives.Macro.bound(Position + offset, 0.0, 1.0);

				// call back changed event
				if (Changed != null)
				{
					Changed(this, ChangeDetails.CategoryEnum.ValueChange);
				}						
			}		
			
			// The wheel is always reported as handled, even when the position is already at a
			// limit.
			return true;
		}
		
		private void Trackbar_MouseEnter(Node hit)
		{
			ToggleActivationTags("hover", true);
			hitThumb = (hit.Id == "thumb");
			hitTrack = (hit.Id == "track");

			if (hitThumb)
			{
				ToggleActivationTags("thumbhover", true);
			}
		}

		private void Trackbar_MouseLeave() 
		{
			ToggleActivationTags("hover", false);
			
			if (hitThumb)
			{
				ToggleActivationTags("thumbhover", false);
			
				hitThumb = false;
			}

			hitTrack = false;
		}

		private void Trackbar_MouseDown(Node hit, MouseState ms)
		{
			if (hitTrack && ms.LeftButton)
			{
				// move thumb position to that click location
				CanvasNode track = (CanvasNode)Skin.FindChildById("track");
				// The click is converted into track-local coordinates so X divided by the track
				// width gives a 0..1 position.
				PointF ptTrack = track.Convert(new Point(ms.X, ms.Y), 27u, this);

				Position = CorePrimitives.Macro.bound(ptTrack.X / track.Dimensions.Width, 0.0, 1.0);
				
				// call back changed event
				if (Changed != null)
				{
					Changed(this, ChangeDetails.CategoryEnum.ValueChange);
				}				

				// After jumping to the click the thumb is treated as hit, so the next block
				// captures a drag offset and a drag can continue from here.
				Trackbar_MouseEnter(Skin.FindChildById("thumb"));
			}

			if (hitThumb && ms.LeftButton)
			{
				// capture thumb position offset too
				CanvasNode track = (CanvasNode)Skin.FindChildById("track");
				PointF ptTrack = track.Convert(new Point(ms.X, ms.Y), 27u, this);
				// The offset keeps the thumb from snapping its centre to the cursor when the drag
				// starts off-centre.
				dragOffset = Position - CorePrimitives.Macro.bound(ptTrack.X / track.Dimensions.Width, 0.0, 1.0);
			}
		}

		private void Trackbar_MouseUp()
		{
		}
		
		private void Trackbar_Drag(Point ptDelta, MouseState ms)
		{
			if (hitThumb)
			{
				// compute new position based on pixel change given
				CanvasNode track = (CanvasNode)Skin.FindChildById("track");

				// Saved so Changed fires only when the drag actually moved the value.
				double savePosition = Position;
								
				bool smooth = ((WidgetHost.ModifierKeys & Keys.Control) != 0);
				bool skipjack = ((WidgetHost.MouseButtons & MouseButtons.Right) != 0);

				// update mouse anchor
				WidgetHost.UpdateDragAnchor(ptDelta);

				// Control or the right button gives fine adjust, moving one tenth of the pixel
				// distance.
				if (smooth || skipjack)
				{										
					// pick up the xdrag offset directly				
					double offset = (double)ptDelta.X / (double)track.Dimensions.Width;
					offset /= 10;

					// do not latch from precision moves so we update the position locally
					Position = CorePrimitives.Macro.bound(Position + offset, 0.0, 1.0);
					
					// update the mouse cursor position to hide the moved thumb
					PointF ptCenter = track.Convert(new PointF((float)(Position*track.Dimensions.Width), track.Dimensions.Height/2), 11u);
					// The cursor is put back over the thumb centre so the next delta is measured
					// from the thumb, not the real mouse travel.
					WidgetHost.ResetMouseAnchor(new Point((int)Math.Round(ptCenter.X), (int)Math.Round(ptCenter.Y)));
				}
				else
				{
					// ok to match the style, maybe use quantum
					PointF thumbpos = track.Convert(new Point(ms.X, ms.Y), 27u, this);

					// Normal drag follows the absolute cursor plus the offset captured on mouse
					// down.
					Position = CorePrimitives.Macro.bound((thumbpos.X / track.Dimensions.Width) + dragOffset, 0.0, 1.0);
				}
			
				// use the fast update so color-wheel etc does not latch
				Update(false);
			
				// call back changed event
				if (!CorePrimitives.Macro.IsWithinEpsilon(Position, savePosition, 1e-06))
				{
					if (Changed != null)
					{
						Changed(this, ChangeDetails.CategoryEnum.ValueInteractive);
					}
				}
			}
		}

		private void Trackbar_BeginDrag(Node hit)
		{
			if (hitThumb)
			{
				// Kept so a cancelled drag can restore the value from before it began.
				positionSaved = position;
				if (Changed != null)
				{
					Changed(this, ChangeDetails.CategoryEnum.InteractionStart);
				}
			}
		}

		private void Trackbar_EndDrag(bool cancel)
		{
			if (hitThumb)
			{
				if (cancel)
				{
					// Restoring goes through the setter so the thumb and fill are redrawn.
					Position = positionSaved;
				}					
	
				// call back changed event
				if (Changed != null)
				{
					Changed(this, cancel ? ChangeDetails.CategoryEnum.InteractionCancel : ChangeDetails.CategoryEnum.InteractionStop);
				}						
			}
		}
					
		private Node Trackbar_Subhittest(Node subnode, bool dragDropTest)
		{
			// intercept child events --> so we can all respond as a single widget
			if (ReadProtect) return null;

			// just return the subnode
			return subnode;
		}

		private void Trackbar_ReadProtectionChanged(bool readprotect)
		{
			ToggleActivationTags("readprotect", readprotect);
		}

		private void Trackbar_KeyDown(KeyEventArgs e)
		{
			CanvasNode track = (CanvasNode)Skin.FindChildById("track");
			double trackwidth = track.Dimensions.Width;
			double offset = 0.0;
			bool smooth = ((WidgetHost.ModifierKeys & Keys.Control) != 0);
			
			// intercept certain keys
			switch (e.KeyCode) 
			{
			case Keys.Left:
				// decouple quantum from smooth mouse jogs
				if (quantum > 0.0)
				{
					// Arrow steps use the quantum when set, otherwise one pixel of track; Control
					// divides either by ten.
					offset = -quantum;
				}
				else
				{
					offset = -1.0 / trackwidth;
				}
				
				if (smooth)
				{
					offset /= 10.0;
				}
				break;

			case Keys.Right:
				if (quantum > 0.0)
				{
					offset = quantum;
				}
				else
				{
					offset = 1.0 / trackwidth;
				}
				
				if (smooth)
				{
					offset /= 10.0;
				}
				break;

			case Keys.Prior:
				// large hops
				if (quantum > 0.0)
				{
					// With a quantum this hop is a tenth of the range rounded to a whole number of
					// quanta, and never less than one quantum, e.g. quantum 0.01 gives 0.1.
					offset = -Math.Max(1.0, Math.Round(0.1 / quantum)) * quantum;
				}
				else
				{
					// Without a quantum this is a tenth of the range, since the track width
					// cancels.
					offset = -trackwidth / 10 / trackwidth;
				}
				break;

			case Keys.Next:
				// large hops
				if (quantum > 0.0)
				{
					offset = Math.Max(1.0, Math.Round(0.1 / quantum)) * quantum;
				}
				else
				{
					offset = trackwidth / 10 / trackwidth;
				}
				break;
			}
			
			// apply movement to position
			if (offset != 0)
			{
				// Keys not handled above leave offset at zero, so nothing moves and no event
				// fires.
				Position = CorePrimitives.Macro.bound(Position + offset, 0.0, 1.0);

				// call back changed event
				if (Changed != null)
				{
					Changed(this, ChangeDetails.CategoryEnum.ValueArrowKeys);
				}						
			}		
		}
		
		private void Trackbar_KeyUp(KeyEventArgs e)
		{
		}

		private void Trackbar_DoubleClick(Node hit, MouseState ms)
		{
			// Only a double-click on the thumb resets it; the neutral value is also quantized by
			// the setter.
			if (hit.Id == "thumb")
			{
				Position = neutral;
				
				// call back changed event
				if (Changed != null)
				{
					Changed(this, ChangeDetails.CategoryEnum.ValueChange);
				}
			}	
		}
	}	
}
