using System;
using System.Drawing;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText
{
    /// <summary>
    /// A linear gradient over a text block, line, word or character: a GradientProperty, so the
    /// gradients palette applies to it. When Enabled it replaces the span colour of every
    /// character below it (the nearest enabled level wins); it runs from Color0 (its first stop)
    /// at the owner's EdTransform.Gradient0 to Color1 (its last stop) at Gradient1, both fractions
    /// of the owner's reference box, and holds the end colours beyond them.
    /// </summary>
    [Serializable]
    public class MetaTextGradientFill : GradientProperty
    {
        /// <summary>
        /// The colour of the first stop of Gradient (which the gradients palette sets).
        /// </summary>
        [XmlIgnore]
        [Display("Start colour", 1)]
        public XmlColor Color0
        {
            get { return GetStop(0); }
            set { SetStop(0, value); }
        }

        /// <summary>
        /// The colour of the last stop of Gradient.
        /// </summary>
        [XmlIgnore]
        [Display("End colour", 2)]
        public XmlColor Color1
        {
            get { return GetStop(Gradient.Points.Count - 1); }
            set { SetStop(Math.Max(1, Gradient.Points.Count - 1), value); }
        }

        internal bool IsDefault
        {
            get
            {
                MetaTextGradientFill fresh = new MetaTextGradientFill();
                return !Enabled && Gradient.Points.Count == 2 && ((Color)Color0).ToArgb() == ((Color)fresh.Color0).ToArgb()
                    && ((Color)Color1).ToArgb() == ((Color)fresh.Color1).ToArgb();
            }
        }

        private XmlColor GetStop(int index)
        {
            XmlColorFloat color = index >= 0 && index < Gradient.Points.Count ? ParamLibrary.IRowHelper.AsColor(Gradient.Points.Values[index]) : null;
            return XmlColor.FromColor(color != null ? color.Color : Color.White);
        }

        /// <summary>
        /// Sets the colour of the stop at index; a stop that is missing is added at position index
        /// (0 or 1).
        /// </summary>
        private void SetStop(int index, XmlColor value)
        {
            XmlColorFloat color = value != null ? value.XmlColorFloat : XmlColor.FromColor(Color.White).XmlColorFloat;
            if (index < Gradient.Points.Count)
            {
                Gradient.Points[Gradient.Points.Keys[index]] = color;
            }
            else
            {
                Gradient.Points[Math.Min(index, 1)] = color;
            }
        }
    }
}
