using System;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// A point held by reference, so editors can write its coordinates in place
    /// (<c>matrix.Offset.X = ...</c>). Serialized as the attributes X and Y.
    /// </summary>
    [Serializable]
    public class EditablePoint
    {
        public EditablePoint()
        {
        }

        internal EditablePoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        [XmlAttribute]
        public double X { get; set; }

        [XmlAttribute]
        public double Y { get; set; }

        [XmlIgnore]
        public PointD PointD
        {
            get { return new PointD(X, Y); }
            set
            {
                X = value.X;
                Y = value.Y;
            }
        }

        internal EditablePoint Clone()
        {
            return new EditablePoint(X, Y);
        }
    }
}
