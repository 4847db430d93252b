/*
 * Shows a draggable selection rectangle over an optional background image. The selection is kept
 * in 0..1 fractions of the widget and scaled to pixels for drawing and hit testing. A drag starts
 * from a saved copy of the selection, moves it by the pointer delta within the unit square, and
 * restores the copy when cancelled. Hit testing records whether the pointer is on the selection,
 * and drawing uses that to brighten the border.
 */
using System;
using CoreGraphics = CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using System.Drawing;
using Macro = CalsaVel.RaldaVo.TextGen.CorePrimitives.Macro;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	public class Panner : Widget
	{
		public delegate void SelectionChangeHandler(Panner panner);
		public event	SelectionChangeHandler SelectionChanged;

		private CoreGraphics.NodeLibrary.ImageNode	imageNode = new CoreGraphics.NodeLibrary.ImageNode();
		/// <summary>
		/// Fractions of the client area. The default covers the whole area.
		/// </summary>
		private RectangleF							rectfSelection = new RectangleF(0,0,1,1);
		/// <summary>
		/// Selection as it was when the drag began; Drag offsets from it and a cancelled drag
		/// restores it.
		/// </summary>
		private RectangleF							rectfSave;
		/// <summary>
		/// Set by Panner_Hittest and read by Panner_Draw to pick the border alpha.
		/// </summary>
		private bool hit = false;

		public Panner()
		{
			PostDraw += new CoreGraphics.Node.DrawHandler(Panner_Draw);
			BeginDrag += new BeginDragHandler(Panner_BeginDrag);
			EndDrag += new EndDragHandler(Panner_EndDrag);
			Drag += new DragHandler(Panner_Drag);
			Hittest += new HittestHandler(Panner_Hittest);
			PlacementChanged += new PlacementChangeHandler(Panner_PlacementChanged);

			imageNode.Visible = true;
			imageNode.EnableSmartCache = true;
			imageNode.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
			Add(imageNode as CoreGraphics.Node);
		}

		/// <summary>
		/// Setting the selection raises SelectionChanged. Panner_Drag goes through this setter.
		/// </summary>
		public RectangleF Selection
		{
			get { return rectfSelection; }
			set { rectfSelection = value; 
				if(null != SelectionChanged) SelectionChanged(this); }
		}

		public Image BackgroundImage
		{
			set
			{
				imageNode.Image = value;
			}
		}

		/// <summary>
		/// Scales fractions to pixels, rounding each part by adding 0.5, e.g. selection (0.25, 0.1,
		/// 0.5, 0.5) in 200 by 100 gives (50, 10, 100, 50).
		/// </summary>
		public Rectangle GetScaledSelection(Rectangle rcScale, bool applyOffset)	// make sure this follows the same code as panner_hittest and PannerEditor.setimage
		{
			int offsetx = applyOffset?rcScale.Left:0;
			int offsety = applyOffset?rcScale.Top:0;

			return
				new Rectangle(
					(int)(offsetx+rectfSelection.Left*rcScale.Width + .5),
					(int)(offsety+rectfSelection.Top*rcScale.Height + .5),
					(int)(rectfSelection.Width*rcScale.Width+.5),
					(int)(rectfSelection.Height*rcScale.Height + .5) );
		}

		public RectangleF GetScaledSelectionF(Rectangle rcScale, bool applyOffset)	// make sure this follows the same code as panner_hittest and PannerEditor.setimage
		{
			float offsetx = applyOffset?rcScale.Left:0;
			float offsety = applyOffset?rcScale.Top:0;

			return
				new RectangleF(
					(offsetx+rectfSelection.Left*rcScale.Width),
					(offsety+rectfSelection.Top*rcScale.Height),
					(rectfSelection.Width*rcScale.Width),
					(rectfSelection.Height*rcScale.Height) );
		}


		private void Panner_Draw(CoreGraphics.GraphicsState gs)
		{
			// Without an image it draws translucent blocks for the area and the selection. With an
			// image it dims everything outside the selection by excluding the selection from the
			// clip.
			if(null == imageNode.Image)
			{
				gs.PushCompositingMode(System.Drawing.Drawing2D.CompositingMode.SourceOver);

				using(Brush brush = new SolidBrush(Color.FromArgb(128, 44, 44, 99)))
					gs.Graphics.FillRectangle(brush, ClientRectangle);

				using(Brush brush = new SolidBrush(Color.FromArgb(128, 99, 44, 44)))
					gs.Graphics.FillRectangle(brush, GetScaledSelection(ClientRectangle, true));

				gs.PopCompositingMode();
			}
			else
			{
				gs.PushCompositingMode(System.Drawing.Drawing2D.CompositingMode.SourceOver);
				gs.PushClipRegion();
				gs.Graphics.ExcludeClip(new Region(GetScaledSelectionF(ClientRectangle, true)));
				using(Brush brush = new SolidBrush(Color.FromArgb(110, 66, 66, 150)))
					gs.Graphics.FillRectangle(brush, ClientRectangle);
				gs.PopClipRegion();
				gs.PopCompositingMode();
			}

			// Opaque white border while the pointer is on the selection, otherwise alpha 160.
			Color clrBorder;
			if(hit)
				clrBorder = Color.FromArgb(255,255,255,255);
			else
				clrBorder = Color.FromArgb(160,255,255,255);

			using(Pen pen = new Pen(clrBorder))
				gs.Graphics.DrawRectangle(pen, GetScaledSelection(ClientRectangle,true));
		}


		private void Panner_BeginDrag(CoreGraphics.Node hit)
		{
			rectfSave = rectfSelection;
		}

		private void Panner_EndDrag(bool cancel)
		{
			// A cancel writes the field directly, so SelectionChanged is not raised for the
			// restore.
			if(cancel)
				rectfSelection = rectfSave;
		}

		private void Panner_Drag(Point ptDelta, MouseState ms)
		{
			// Pixel deltas become fractions and are added to the saved rectangle. The result is
			// bounded so the selection stays inside, e.g. width 200, delta 50, saved X 0.1 and
			// width 0.5 give 0.35 within 0..0.5.
			double deltaX = (double)ptDelta.X/(double)Placement.Width;
			double deltaY = (double)ptDelta.Y/(double)Placement.Height;
			double newX = Macro.bound(rectfSave.X + deltaX, 0, 1-rectfSave.Width);
			double newY = Macro.bound(rectfSave.Y + deltaY, 0, 1-rectfSave.Height);

			Selection = new RectangleF((float)newX, (float)newY, rectfSave.Width, rectfSave.Height);
		}

		private bool Panner_Hittest(float x, float y)
		{
			// The hit area is the pixel selection grown by 4 pixels on each side, with the point
			// rounded to whole pixels.
			Rectangle hittestRect = GetScaledSelection(ClientRectangle, true);
			hittestRect.Inflate(4,4);
			return (hit = hittestRect.Contains((int)(x+.5f), (int)(y+.5f)));
		}
		private void Panner_PlacementChanged(System.Drawing.Rectangle rect)
		{
			// Keeps the background image filling the widget from its own origin.
			imageNode.RectfDst = new RectangleF(0,0,rect.Width, rect.Height);
		}


	}
}
