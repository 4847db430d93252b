/*
 * Plots one horizontal row of a bitmap as four line graphs (alpha, red, green, blue) and lets the
 * user drag the widget vertically. SetScanlineData copies and alpha-premultiplies the row into the
 * shared scanline array, and the Draw handler reads that array. A drag records the starting top in
 * BeginDrag. Each Drag move then offsets that top, passes the rectangle and the inverted flag
 * through DragValidate if it has a subscriber, applies both, and raises DragNotify.
 */
using System;
using System.Drawing;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreUI;

namespace Sony.RaldaVo.TextGen.WidgetLibrary {
	public class ScanGraph : Widget {

		public ScanGraph() {
			this.Draw += new Node.DrawHandler(ScanGraph_Draw);
			this.Hittest += new Widget.HittestHandler(ScanGraph_Hittest);
			this.BeginDrag += new Widget.BeginDragHandler(ScanGraph_BeginDrag);
			this.Drag += new Widget.DragHandler(ScanGraph_Drag);
			this.EndDrag += new Widget.EndDragHandler(ScanGraph_EndDrag);
		}

		// called ***many times per second***
		public void SetScanlineData(Bitmap bitmap, int iyScanline) {
			// The array is reused while the width stays the same and is only reallocated when it
			// changes; GetPixel throws if iyScanline is outside the bitmap's height.
			if (bitmap.Width != this.scanline.Length)
				this.scanline = new Color[bitmap.Width];

			//https://stackoverflow.com/questions/14427989/direct2d-how-to-draw-a-bitmap-with-alpha-channel/14445347#14445347

			for (int ix = 0; ix < bitmap.Width; ix++) {
				Color np = bitmap.GetPixel(ix, iyScanline);
				// Stores the colour premultiplied by alpha with integer division: A=128, R=255
				// gives 255*128/255 = 128, while A=255 leaves the channels unchanged.
				this.scanline[ix] = Color.FromArgb(np.A, np.R * np.A / 255, np.G * np.A / 255, np.B * np.A / 255);
			}
		}

		public bool Inverted {
			get { return this.inverted; }
			set { this.inverted = value; }
		}

		public delegate void DragNotifyHandler();
		public delegate Rectangle DragValidator(Rectangle rect, ref bool inverted);

		public event DragValidator DragValidate;
		public event DragNotifyHandler DragNotify;

		/// <summary>
		/// Starts with one element, so the Draw handler skips drawing until row data arrives.
		/// </summary>
		Color[] scanline = new Color[1];
		int cyBeginDrag = 0;
		bool inverted = false;

		void DrawChannel(GraphicsState gs, Rectangle rectPlot, Color[] scanline,
			ColorChannel eChannel, double dMin, double dRange, bool inverted, Color color, float lineThickness)
		{
			double cyPlot = (double)rectPlot.Height;
			using (Pen pen = new Pen(color, lineThickness)) {
				double xPrevPt = 0, yPrevPt = 0;
				for (int ix = 0; ix < scanline.Length; ix++) {
					// get normalized value
					double dValue = 0;
					switch (eChannel) {
					case ColorChannel.Blue:    dValue = (double)scanline[ix].B;    break;
					case ColorChannel.Green:   dValue = (double)scanline[ix].G;    break;
					case ColorChannel.Red:     dValue = (double)scanline[ix].R;    break;
					case ColorChannel.Alpha:   dValue = (double)scanline[ix].A;    break;
					}

					// With dMin 0 and dRange 255 the value maps to 0..1; in a 100-pixel-high plot,
					// a value of 51 gives dNorm 0.2 and y = Bottom - 20, or Top + 20 when
					// inverted.
					double dNorm = (dValue - dMin) / dRange;
					// Samples are spaced Width/Length apart, so the last one sits one step short
					// of the right edge.
					double xPt = rectPlot.Left + ((double)ix * (double)rectPlot.Width / scanline.Length);
					double yPt = inverted ? rectPlot.Top + (dNorm * cyPlot) : rectPlot.Bottom - (dNorm * cyPlot);
					// Each segment joins the previous sample to this one, so the first sample only
					// sets the starting point.
					if (ix > 0)
						gs.Graphics.DrawLine(pen, (float)xPrevPt, (float)yPrevPt, (float)xPt, (float)yPt);
					xPrevPt = xPt;
					yPrevPt = yPt;
				}
			}
		}

		void ScanGraph_Draw(GraphicsState gs) {
			if (this.scanline.Length > 1) {
				gs.PushCompositingMode(System.Drawing.Drawing2D.CompositingMode.SourceOver);
				gs.PushSmoothingMode(System.Drawing.Drawing2D.SmoothingMode.AntiAlias);

				Rectangle rectClient = this.ClientRectangle;
				// valMax is passed as the range, which equals max minus min only because valMin is
				// 0.
				double valMin = 0.0;
				double valMax = 255.0;

				// background
				using (Brush brush = new SolidBrush(Color.FromArgb(44, 255, 255, 255))) {
					gs.Graphics.FillRectangle(brush, rectClient);
				}


				// alpha red green blue

				bool fInverted = this.Inverted;

				this.DrawChannel(gs, rectClient, this.scanline, ColorChannel.Alpha, valMin, valMax, fInverted, Color.FromArgb(190, 155, 155, 155), 1.5F);
				this.DrawChannel(gs, rectClient, this.scanline, ColorChannel.Red,   valMin, valMax, fInverted, Color.FromArgb(190, 255,  55,  55), 1.5F);
				this.DrawChannel(gs, rectClient, this.scanline, ColorChannel.Green, valMin, valMax, fInverted, Color.FromArgb(190,  55, 255,  55), 1.5F);
				this.DrawChannel(gs, rectClient, this.scanline, ColorChannel.Blue,  valMin, valMax, fInverted, Color.FromArgb(190,  55,  55, 255), 1.5F);

				// guide lines
				using (Pen pen = new Pen(Color.FromArgb(140, 255, 255, 255), 1.0F)) {
					// Two faint lines, one pixel either side of the baseline, mark the edge the
					// graphs grow from: the bottom normally, the top when inverted.
					int cyRail = fInverted ? rectClient.Top : rectClient.Bottom;
					gs.Graphics.DrawLine(pen, rectClient.Left, cyRail - 1, rectClient.Right, cyRail - 1);
					gs.Graphics.DrawLine(pen, rectClient.Left, cyRail + 1, rectClient.Right, cyRail + 1);
				}


				// Pops in the reverse order of the pushes above.
				gs.PopSmoothingMode();
				gs.PopCompositingMode();
			}
		}

		// ------- Mouse Events -------

		bool ScanGraph_Hittest(float x, float y) {
			// Adds 0.5 before truncating, which rounds non-negative coordinates to the nearest
			// pixel.
			return this.ClientRectangle.Contains((int)(x + 0.5F), (int)(y + 0.5F));
		}

		void ScanGraph_BeginDrag(Node hit) {
			// capture current position for delta calculations later
			this.cyBeginDrag = this.Placement.Top;
		}

		void ScanGraph_Drag(System.Drawing.Point ptDelta, Widget.MouseState ms) {
			// Only the vertical delta is used; left and size stay as they are.
			Rectangle rect = new Rectangle(this.Placement.Left, this.cyBeginDrag + ptDelta.Y, this.Placement.Width, this.Placement.Height);
			bool inverted = this.inverted;
			if (this.DragValidate != null)
				rect = this.DragValidate(rect, ref inverted);		// constrain dragging

			this.Placement = rect;
			this.inverted = inverted;

			if (this.DragNotify != null)
				this.DragNotify();
		}

		void ScanGraph_EndDrag(bool cancel) {
		}

	};
}
