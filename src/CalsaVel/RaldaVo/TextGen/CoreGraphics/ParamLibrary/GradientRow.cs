using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// Colour stops (XmlColorFloat values) at positions 0..1; colours blend between stops.
    /// </summary>
    public class GradientRow : ObjectRow
    {
        /// <summary>
        /// A horizontal brush showing the stops from x = left (position 0) to x = right (position
        /// 1); a solid brush for a single stop, null without stops.
        /// </summary>
        public Brush CreateBrush(float left, float right)
        {
            List<float> positions = new List<float>();
            List<Color> colors = new List<Color>();
            foreach (KeyValuePair<double, object> pair in Points)
            {
                XmlColorFloat color = IRowHelper.AsColor(pair.Value);
                if (color != null)
                {
                    positions.Add((float)Evaluator.Clamp01(pair.Key));
                    colors.Add(color.Color);
                }
            }

            if (colors.Count == 0)
            {
                return null;
            }
            if (colors.Count == 1 || right - left < 1)
            {
                return new SolidBrush(colors[0]);
            }

            if (positions[0] > 0)
            {
                positions.Insert(0, 0);
                colors.Insert(0, colors[0]);
            }
            if (positions[positions.Count - 1] < 1)
            {
                positions.Add(1);
                colors.Add(colors[colors.Count - 1]);
            }

            LinearGradientBrush brush = new LinearGradientBrush(new PointF(left, 0), new PointF(right, 0), colors[0], colors[colors.Count - 1]);
            ColorBlend blend = new ColorBlend(colors.Count);
            blend.Positions = positions.ToArray();
            blend.Colors = colors.ToArray();
            brush.InterpolationColors = blend;
            brush.WrapMode = WrapMode.TileFlipX;
            return brush;
        }
    }
}
