/*
 * Plots one row of a bitmap as four line graphs, one per channel, and lets the graph be dragged
 * vertically. SetScanlineData copies the row with color channels premultiplied by alpha. The Draw
 * handler scales each 0–255 value to the client rectangle, bottom-up, or top-down when Inverted is
 * set. A drag keeps the horizontal placement and size and offsets the top saved at BeginDrag. It
 * then lets DragValidate adjust the rectangle and the inverted flag before raising DragNotify.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Drawing2D;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
	public class ScanGraph : Widget
	{
		public delegate Rectangle DragValidator(Rectangle rect, ref bool inverted);

		public delegate void DragNotifyHandler();

		public event DragValidator DragValidate;

		public event DragNotifyHandler DragNotify;

		public ScanGraph()
		{
			Draw += new Node.DrawHandler(ScanGraph_Draw);
			Hittest += new HittestHandler(ScanGraph_Hittest);
			BeginDrag += new BeginDragHandler(ScanGraph_BeginDrag);
			Drag += new DragHandler(ScanGraph_Drag);
			EndDrag += new EndDragHandler(ScanGraph_EndDrag);
		}

		/// <summary>
		/// Sample i is placed at i divided by the sample count of the width, so the last point
		/// stops one step short of the right edge.
		/// </summary>
		private void DrawChannel(GraphicsState gs, Rectangle rectPlot, Color[] scanline, ColorChannel eChannel, double dMin, double dRange, bool inverted, Color color, float lineThickness)
		{
			double dHeight = rectPlot.Height;

			using (Pen penLine = new Pen(color, lineThickness))
			{
				double dPreviousX = 0, dPreviousY = 0;

				for (int i = 0; i < scanline.Length; i++)
				{
					double val = 0;

					switch (eChannel)
					{
						case ColorChannel.BLUE:
							val = scanline[i].B;
							break;
						case ColorChannel.GREEN:
							val = scanline[i].G;
							break;
						case ColorChannel.RED:
							val = scanline[i].R;
							break;
						case ColorChannel.ALPHA:
							val = scanline[i].A;
							break;
					}

					double normalized = (val - dMin) / dRange;

					double x = rectPlot.Left + (double)i * rectPlot.Width / scanline.Length;
					// With top 0, height 100 and normalized 1, y is 0 when not inverted and 100
					// when inverted.
					double y = inverted ? rectPlot.Top + (normalized * dHeight) : rectPlot.Bottom - (normalized * dHeight);

					// Each segment joins a point to the previous one, so the first point only
					// seeds the line.
					if (i > 0)
					{
						gs.Graphics.DrawLine(penLine, (float)dPreviousX, (float)dPreviousY, (float)x, (float)y);
					}

					dPreviousX = x;
					dPreviousY = y;
				}
			}
		}

		/// <summary>
		/// Starts at one element, so drawing is skipped until a row of width 2 or more is loaded.
		/// </summary>
		private Color[] scanline = new Color[1];

		public void SetScanlineData(Bitmap bitmap, int iyScanline)
		{
			// The buffer is reallocated only when the bitmap width changes.
			if (bitmap.Width != scanline.Length)
			{
				scanline = new Color[bitmap.Width];
			}

			for (int i = 0; i < bitmap.Width; i++)
			{
				Color cPixel = bitmap.GetPixel(i, iyScanline);

				// Integer premultiplication: alpha 128 and red 200 give 25600 / 255 = 100.
				scanline[i] = Color.FromArgb(cPixel.A, ((cPixel.R * cPixel.A) / 255),
												((cPixel.G * cPixel.A) / 255),
												((cPixel.B * cPixel.A) / 255));
			}
		}

		private void ScanGraph_Draw(GraphicsState gs)
		{
			// At least two samples are needed to draw a segment.
			if (scanline.Length <= 1)
				return;

			gs.PushCompositingMode(System.Drawing.Drawing2D.CompositingMode.SourceOver);
			gs.PushSmoothingMode(System.Drawing.Drawing2D.SmoothingMode.AntiAlias);

			Rectangle rectPlot = ClientRectangle;

			double dMin = 0;
			double dRange = 255;

			using (Brush bsBackground = new SolidBrush(Color.FromArgb(44, 255, 255, 255)))
			{
				gs.Graphics.FillRectangle(bsBackground, rectPlot);
			}

			bool bInverted = Inverted;
            // Alpha is drawn first, so the color lines lie on top of it.
            DrawChannel(gs, rectPlot, scanline, ColorChannel.ALPHA, dMin, dRange, bInverted, Color.FromArgb(190, 155, 155, 155), 1.5f);
            DrawChannel(gs, rectPlot, scanline, ColorChannel.RED, dMin, dRange, bInverted, Color.FromArgb(190, 255, 55, 55), 1.5f);
            DrawChannel(gs, rectPlot, scanline, ColorChannel.GREEN, dMin, dRange, bInverted, Color.FromArgb(190, 55, 255, 55), 1.5f);
            DrawChannel(gs, rectPlot, scanline, ColorChannel.BLUE, dMin, dRange, bInverted, Color.FromArgb(190, 55, 55, 255), 1.5f);

			using (Pen pnBaseLine = new Pen(Color.FromArgb(140, 255, 255, 255), 1))
			{
				// Draws two lines, one pixel either side of the baseline edge: the bottom
				// normally, or the top when inverted.
				int iBase = bInverted ? rectPlot.Top : rectPlot.Bottom;
				gs.Graphics.DrawLine(pnBaseLine, (int)rectPlot.Left, iBase - 1, (int)rectPlot.Right, iBase - 1);
				gs.Graphics.DrawLine(pnBaseLine, (int)rectPlot.Left, iBase + 1, (int)rectPlot.Right, iBase + 1);
			}

			// Popped in reverse order of the pushes.
			gs.PopSmoothingMode();
			gs.PopCompositingMode();
		}

		private bool ScanGraph_Hittest(float x, float y)
		{
			// Adding 0.5 before truncating rounds non-negative coordinates to the nearest pixel.
			return ClientRectangle.Contains((int)(x + 0.5f), (int)(y + 0.5f));
		}

		private int cyBeginDrag;

		private void ScanGraph_BeginDrag(Node hit)
		{
			cyBeginDrag = Placement.Top;
		}

		private bool inverted = false;

		public bool Inverted
		{
			get
			{
				return inverted;
			}
			set
			{
				inverted = value;
			}
		}

		private void ScanGraph_Drag(Point ptDelta, MouseState ms)
		{
			// Only the vertical offset of the drag is used.
			Rectangle rect = new Rectangle(Placement.Left, cyBeginDrag + ptDelta.Y, Placement.Width, Placement.Height);
			bool flip = inverted;

			if (DragValidate != null)
			{
				// The validator may replace the rectangle and flip the inverted flag through the
				// ref argument; both take effect after it returns.
				rect = DragValidate(rect, ref flip);
			}

			Placement = rect;
			inverted = flip;

			if (DragNotify != null)
			{
				DragNotify();
			}
		}

		private void ScanGraph_EndDrag(bool cancel)
		{
		}
	}
}
