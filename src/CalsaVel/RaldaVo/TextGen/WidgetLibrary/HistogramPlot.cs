/*
 * Draws a histogram over a translucent light-gray panel. If a histogram has been set, the plot
 * area is the client rectangle inset by 6 pixels. When the histogram has samples, luma is drawn as
 * vertical bars and red, green and blue as anti-aliased lines, all on the logarithmic scale from
 * GraphFunction. A white outline frames the area, and compositing and smoothing modes are pushed
 * and popped around the drawing.
 */
using System;
using System.Drawing;

using Common = CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreUI;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    public class HistogramPlot : Widget
    {
        /// <summary>
        /// Set only through the write-only Histogram property; while null, only the gray fill is
        /// drawn.
        /// </summary>
        Common.Histogram histogram;

        public HistogramPlot()
        {
            Draw += new Common.Node.DrawHandler(HistogramPlot_Draw);
        }

        public Common.Histogram Histogram
        {
            set { histogram = value; }
        }

        /// <summary>
        /// Draws one vertical line per pixel column from the bottom up to the scaled height. Column
        /// i reads bin i * Length / Width in integer math, so 256 bins across 128 pixels read every
        /// second bin, and across 512 pixels each bin fills two columns. Any exception, such as
        /// indexing an empty channel array, stops the bars silently.
        /// </summary>
        private void DrawChannelBar(Common.GraphicsState gs, Rectangle rectPlot, int[] histogramChannel, 
                                     double dMin, double dRange, Color color)
        {
            try
            {
                double hplot = rectPlot.Height;

                using (Pen rgbpen = new Pen(color))
                {
                    for (int i = 0; i < rectPlot.Width; i++)
                    {
                        int j = i * histogramChannel.Length / rectPlot.Width;
                        double hvalue = (GraphFunction(histogramChannel[j]) - dMin) / dRange;
                        double y = rectPlot.Bottom - hvalue * hplot;

                        gs.Graphics.DrawLine(rgbpen, rectPlot.Left + i, rectPlot.Bottom, rectPlot.Left + i, (float)y);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes the log of a count in base sqrt(Samples), raising counts below that base to it, so
        /// the result is at least 1. With 10000 samples the base is 100: counts up to 100 give 1,
        /// 1000 gives 1.5 and 10000 gives 2.
        /// </summary>
        private double GraphFunction(double dvalue)
        {
            double dvalueBackstop = Math.Sqrt(histogram.Samples);

            if (dvalue < dvalueBackstop)
            {
                dvalue = dvalueBackstop;
            }

            return Math.Log(dvalue, dvalueBackstop);
        }

        /// <summary>
        /// Joins one point per bin with straight segments, starting from the second bin; bin i sits
        /// at Left + i * Width / Length, so the last point is one bin-width short of the right
        /// edge.
        /// </summary>
        private void DrawChannelLine(Common.GraphicsState gs, Rectangle rectPlot, int[] histogramChannel,
                                     double dMin, double dRange, Color color, float lineThickness)
        {
            double hplot = rectPlot.Height;

            using (Pen rgbpen = new Pen(color, lineThickness))
            {
                double lastx = 0;
                double lasty = 0;

                for (int i = 0; i < histogramChannel.Length; i++)
                {
                    double hvalue = (GraphFunction(histogramChannel[i]) - dMin) / dRange;
                    double x = rectPlot.Left + (double)i * rectPlot.Width / histogramChannel.Length;
                    double y = rectPlot.Bottom - hvalue * hplot;

                    if (i > 0)
                    {
                        gs.Graphics.DrawLine(rgbpen, (float)lastx, (float)lasty, (float)x, (float)y);
                    }

                    lastx = x;
                    lasty = y;
                }
            }
        }

        /// <summary>
        /// Outlines rect, and when slop is above zero also draws marks slop pixels long running
        /// outward along both edges from each corner, at three quarters of the color's alpha, so
        /// 160 becomes 120.
        /// </summary>
        private void DrawDraftedRectangle(Common.GraphicsState gs, Rectangle rect, Color color, int slop)
        {
            using (Pen rgbpen = new Pen(color))
            {
                gs.Graphics.DrawRectangle(rgbpen, rect);
            }

            if (slop > 0)
            {
                rect.Width -= 1;
                rect.Height -= 1;

                int alpha = (color.A) * 3 / 4;

                using (Pen fadedpen = new Pen(Color.FromArgb(alpha, color.R, color.G, color.B)))
                {
                    gs.Graphics.DrawLine(fadedpen, rect.Left, rect.Top, rect.Left - slop, rect.Top);
                    gs.Graphics.DrawLine(fadedpen, rect.Left, rect.Top, rect.Left, rect.Top - slop);

                    gs.Graphics.DrawLine(fadedpen, rect.Right, rect.Top, rect.Right + slop, rect.Top);
                    gs.Graphics.DrawLine(fadedpen, rect.Right, rect.Top, rect.Right, rect.Top - slop);

                    gs.Graphics.DrawLine(fadedpen, rect.Right, rect.Bottom, rect.Right + slop, rect.Bottom);
                    gs.Graphics.DrawLine(fadedpen, rect.Right, rect.Bottom, rect.Right, rect.Bottom + slop);

                    gs.Graphics.DrawLine(fadedpen, rect.Left, rect.Bottom, rect.Left - slop, rect.Bottom);
                    gs.Graphics.DrawLine(fadedpen, rect.Left, rect.Bottom, rect.Left, rect.Bottom + slop);
                }
            }
        }

        private void HistogramPlot_Draw(Common.GraphicsState gs)
        {
            gs.PushCompositingMode(System.Drawing.Drawing2D.CompositingMode.SourceOver);

            // Passed as slop, so the frame here is a plain outline with no corner marks.
            int framePixelPad = 0;

            using (Brush graybrush = new SolidBrush(Color.FromArgb(90, 220, 220, 220)))
            {
                gs.Graphics.FillRectangle(graybrush, ClientRectangle); 
            }

            if (histogram != null)
            {
                int pad = 6;
                Rectangle rect = ClientRectangle;
                rect.Inflate(-pad, -pad);

                if (histogram.Samples > 0)
                {
                    gs.PushSmoothingMode(System.Drawing.Drawing2D.SmoothingMode.AntiAlias);
                    // Maps zero to 0 and the largest count to 1. When Max is at or below the
                    // square root of Samples, dRange is 0 and every height is drawn as 0.
                    double dMin = GraphFunction(0);
                    // Example: with 10000 samples and Max 10000, dMin is 1 and dRange is 1, so a
                    // count of 1000 plots at half height.
                    double dRange = GraphFunction(histogram.Max) - dMin;
                    if (dRange <= 0)
                    {
                        dRange = 1;
                    }
                    DrawChannelBar(gs, rect, histogram.Luma, dMin, dRange, Color.FromArgb(130, 0, 0, 0));
                    DrawChannelLine(gs, rect, histogram.Red, dMin, dRange, Color.FromArgb(190, 255, 55, 55), 1.5f);
                    DrawChannelLine(gs, rect, histogram.Green, dMin, dRange, Color.FromArgb(190, 55, 255, 55), 1.5f);
                    DrawChannelLine(gs, rect, histogram.Blue, dMin, dRange, Color.FromArgb(190, 55, 55, 255), 1.5f);
                    gs.PopSmoothingMode();
                }

                DrawDraftedRectangle(gs, rect, Color.FromArgb(160, 255, 255, 255), framePixelPad);
            }

            gs.PopCompositingMode();
        }
    }
}
