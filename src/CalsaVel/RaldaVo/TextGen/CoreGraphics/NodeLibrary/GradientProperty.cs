using System;
using System.Drawing;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary
{
    /// <summary>
    /// A gradient fill: colour stops (XmlColorFloat values) at positions 0..1 along the fill's
    /// direction, used instead of the plain colour while Enabled. A new one runs from white to
    /// light blue.
    /// </summary>
    [Serializable]
    public class GradientProperty : ICloneable
    {
        private GradientRow gradient;

        public GradientProperty()
        {
            gradient = new GradientRow();
            gradient.Points.Add(0, XmlColorFloat.FromArgb(1, 1, 1, 1));
            gradient.Points.Add(1, XmlColorFloat.FromArgb(1, 64 / 255f, 128 / 255f, 1));
        }

        [XmlAttribute]
        [Display("Enabled", 0)]
        public bool Enabled { get; set; }

        [Display("Colours", 1)]
        public GradientRow Gradient
        {
            get { return gradient; }
            set { gradient = value ?? new GradientRow(); }
        }

        /// <summary>
        /// A copy with its own stops.
        /// </summary>
        public GradientProperty Clone()
        {
            GradientProperty copy = (GradientProperty)MemberwiseClone();
            copy.gradient = (GradientRow)gradient.Clone();
            return copy;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        public override string ToString()
        {
            return "Gradient";
        }

        /// <summary>
        /// A gradient through the colours, spaced evenly from 0 to 1.
        /// </summary>
        internal static GradientProperty FromColors(params Color[] colors)
        {
            GradientProperty property = new GradientProperty();
            property.Enabled = true;
            property.gradient.Points.Clear();
            for (int i = 0; i < colors.Length; i++)
            {
                double position = colors.Length > 1 ? (double)i / (colors.Length - 1) : 0;
                property.gradient.Points.Add(position, XmlColor.FromColor(colors[i]).XmlColorFloat);
            }
            return property;
        }
    }
}
