using System;
using System.Drawing;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText
{
    /// <summary>
    /// A two-colour linear gradient over a text block, line, word or character. When Enabled it
    /// replaces the span colour of every character below it (the nearest enabled level wins); it
    /// runs from Color0 at the owner's EdTransform.Gradient0 to Color1 at Gradient1, both fractions
    /// of the owner's reference box, and holds the end colours beyond them.
    /// </summary>
    [Serializable]
    public class MetaTextGradientFill
    {
        public MetaTextGradientFill()
        {
            Color0 = XmlColor.FromColor(Color.White);
            Color1 = XmlColor.FromColor(Color.FromArgb(255, 64, 128, 255));
        }

        [XmlAttribute]
        [Display("Enabled", 0)]
        public bool Enabled { get; set; }

        [Display("Start colour", 1)]
        public XmlColor Color0 { get; set; }

        [Display("End colour", 2)]
        public XmlColor Color1 { get; set; }

        internal bool IsDefault
        {
            get
            {
                MetaTextGradientFill fresh = new MetaTextGradientFill();
                return !Enabled && ((Color)Color0).ToArgb() == ((Color)fresh.Color0).ToArgb()
                    && ((Color)Color1).ToArgb() == ((Color)fresh.Color1).ToArgb();
            }
        }
    }
}
