using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    public partial class MetaTextNode
    {
        /// <summary>
        /// Fills the block's characters onto graphics (whose own transform is left as it is).
        /// viewMatrix maps the canvas to graphics, e.g. RenderSettings.CreateRenderingMatrix(true);
        /// it becomes the block's ViewMatrix, and the block is laid out and its matrices updated
        /// first, so transforms set in place (by animation) show. Each character is filled with
        /// its span's colour, or with the gradient of the nearest level above it (itself, its word,
        /// line or block) whose GradientFill is enabled, at Opacity * OpacityAux. Nothing is drawn
        /// when the block is not Visible.
        /// </summary>
        public void Draw(Graphics graphics, Matrix2D viewMatrix)
        {
            double opacity = Math.Max(0, Math.Min(1, Opacity * OpacityAux));
            if (!Visible || opacity <= 0)
            {
                return;
            }
            ViewMatrix = viewMatrix;
            UpdateSubNodeMatrices();

            SmoothingMode smoothing = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            try
            {
                foreach (MetaTextCharacterNode character in characters)
                {
                    if (character.Glyphs.Count == 0 || character.IsWhiteSpace || character.Span == null)
                    {
                        continue;
                    }
                    using (GraphicsPath path = character.Span.Properties.Typeface.CreateGlyphPath(character.Text))
                    {
                        Matrix2D matrix = character.CookedMatrix.Clone();
                        if (character.GlyphTransform != null)
                        {
                            matrix.Multiply(character.GlyphTransform);
                        }
                        using (Matrix standard = matrix.CreateStandardMatrix())
                        {
                            path.Transform(standard);
                        }
                        using (Brush brush = CreateBrush(character, opacity))
                        {
                            graphics.FillPath(brush, path);
                        }
                    }
                }
            }
            finally
            {
                graphics.SmoothingMode = smoothing;
            }
        }

        private Brush CreateBrush(MetaTextCharacterNode character, double opacity)
        {
            IMetaTextNode[] levels = { character, character.Parent, character.Parent.Parent, this };
            foreach (IMetaTextNode level in levels)
            {
                if (level.GradientFill != null && level.GradientFill.Enabled)
                {
                    return CreateGradientBrush(level, opacity);
                }
            }
            return new SolidBrush(Fade(character.Span.Properties.Fill, opacity));
        }

        /// <summary>
        /// A linear gradient between the level's gradient points (fractions of its reference box,
        /// mapped through its CookedMatrix), holding the end colours beyond them.
        /// </summary>
        private Brush CreateGradientBrush(IMetaTextNode level, double opacity)
        {
            MetaTextGradientFill fill = level.GradientFill;
            Color color0 = Fade(fill.Color0, opacity);
            Color color1 = Fade(fill.Color1, opacity);

            MetaTextWordNode word = level as MetaTextWordNode;
            bool ignoreEmpty = word == null || word.IsEmpty;
            Range horizontal = level.GetHorizontalExtent(ignoreEmpty, false);
            Range vertical = level.GetVerticalExtent(TextVerticalExtent.Ascent);
            MetaTextSubNode subNode = level as MetaTextSubNode;
            EditableMatrix transform = subNode != null ? subNode.EdTransform : EdTransform;
            Matrix2D cooked = subNode != null ? subNode.CookedMatrix : cookedMatrix;

            PointD start = cooked.TransformPoint(new PointD(horizontal.Start + transform.Gradient0.X * horizontal.Length, vertical.Start + transform.Gradient0.Y * vertical.Length));
            PointD end = cooked.TransformPoint(new PointD(horizontal.Start + transform.Gradient1.X * horizontal.Length, vertical.Start + transform.Gradient1.Y * vertical.Length));
            PointD direction = end - start;
            if (direction.Magnitude < 1e-3 || double.IsNaN(direction.Magnitude))
            {
                return new SolidBrush(color0);
            }

            // The brush repeats outside its two points, so they are pushed far out and the colour
            // ramp is kept to the middle stretch between the real points.
            const double reach = 50;
            PointD farStart = start - direction * reach;
            PointD farEnd = end + direction * reach;
            LinearGradientBrush brush = new LinearGradientBrush(farStart.PointFloat, farEnd.PointFloat, color0, color1);
            ColorBlend blend = new ColorBlend(4);
            float rampStart = (float)(reach / (1 + 2 * reach));
            blend.Colors = new[] { color0, color0, color1, color1 };
            blend.Positions = new[] { 0f, rampStart, 1f - rampStart, 1f };
            brush.InterpolationColors = blend;
            return brush;
        }

        private static Color Fade(Color color, double opacity)
        {
            return Color.FromArgb((int)Math.Round(color.A * opacity), color.R, color.G, color.B);
        }
    }
}
