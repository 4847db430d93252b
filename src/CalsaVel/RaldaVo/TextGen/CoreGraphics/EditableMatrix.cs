using System;
using System.Drawing;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// A transform kept as its editable parts: offset, scale, rotation and the pivot they act
    /// about. It works on a reference box, the untransformed extent of the item, in layout
    /// coordinates that run Y down. Offset is kept with Y up (positive Offset.Y moves the item up);
    /// Rotation is in radians, positive turning clockwise on screen. The pivot (Center) and the
    /// gradient points are fractions of the reference box.
    /// </summary>
    [Serializable]
    public class EditableMatrix
    {
        /// <summary>
        /// The pivot: Root is the middle of the reference box, TopLeft its top-left corner, Custom
        /// the fraction in CustomCenter.
        /// </summary>
        public enum CenterPosition
        {
            Root,
            TopLeft,
            Custom,
        }

        public EditableMatrix()
            : this(CenterPosition.Root)
        {
        }

        public EditableMatrix(CenterPosition center)
        {
            Center = center;
            Offset = new EditablePoint(0, 0);
            Scale = new EditablePoint(1, 1);
            CustomCenter = new EditablePoint(0.5, 0.5);
            Gradient0 = new EditablePoint(0.5, 0);
            Gradient1 = new EditablePoint(0.5, 1);
        }

        public EditablePoint Offset { get; set; }

        public EditablePoint Scale { get; set; }

        /// <summary>
        /// The pivot as a fraction of the reference box, used when Center is Custom.
        /// </summary>
        public EditablePoint CustomCenter { get; set; }

        /// <summary>
        /// Start of a gradient fill, as a fraction of the reference box.
        /// </summary>
        public EditablePoint Gradient0 { get; set; }

        /// <summary>
        /// End of a gradient fill, as a fraction of the reference box.
        /// </summary>
        public EditablePoint Gradient1 { get; set; }

        [XmlAttribute]
        public double Rotation { get; set; }

        [XmlAttribute]
        public CenterPosition Center { get; set; }

        /// <summary>
        /// True when the transform moves nothing: zero offset and rotation, unit scale. The pivot and
        /// the gradient points do not count.
        /// </summary>
        [XmlIgnore]
        public bool IsIdentity
        {
            get
            {
                return Offset.X == 0 && Offset.Y == 0 && Scale.X == 1 && Scale.Y == 1 && Rotation == 0;
            }
        }

        /// <summary>
        /// A copy with its own points. With includeGradient false the copy gets the default gradient
        /// points instead of this matrix's.
        /// </summary>
        public EditableMatrix Clone(bool includeGradient)
        {
            EditableMatrix copy = new EditableMatrix(Center);
            copy.Offset = Offset.Clone();
            copy.Scale = Scale.Clone();
            copy.CustomCenter = CustomCenter.Clone();
            copy.Rotation = Rotation;
            if (includeGradient)
            {
                copy.Gradient0 = Gradient0.Clone();
                copy.Gradient1 = Gradient1.Clone();
            }
            return copy;
        }

        /// <summary>
        /// Copies every value of source into this matrix's existing points, so holders of this
        /// matrix or of its points see the change.
        /// </summary>
        public void CopyValues(EditableMatrix source)
        {
            Offset.PointD = source.Offset.PointD;
            Scale.PointD = source.Scale.PointD;
            CustomCenter.PointD = source.CustomCenter.PointD;
            Gradient0.PointD = source.Gradient0.PointD;
            Gradient1.PointD = source.Gradient1.PointD;
            Rotation = source.Rotation;
            Center = source.Center;
        }

        /// <summary>
        /// The pivot in box: as a fraction of the box when relative is true, else in the box's own
        /// coordinates (box.Location + fraction * box.Size).
        /// </summary>
        public PointD GetCenterPosition(RectangleF box, bool relative)
        {
            PointD fraction;
            switch (Center)
            {
                case CenterPosition.TopLeft:
                    fraction = new PointD(0, 0);
                    break;
                case CenterPosition.Custom:
                    fraction = CustomCenter.PointD;
                    break;
                default:
                    fraction = new PointD(0.5, 0.5);
                    break;
            }
            if (relative)
            {
                return fraction;
            }
            return new PointD(box.X + fraction.X * box.Width, box.Y + fraction.Y * box.Height);
        }

        public Matrix2D GetMatrix(RectangleF box, bool negateCenterOffset)
        {
            return GetMatrix(new Range(box.X, box.Width), new Range(box.Y, box.Height), 1.0, negateCenterOffset);
        }

        /// <summary>
        /// The transform of an item whose reference box spans horizontal x vertical, scaled in by
        /// strength (0 gives the identity, 1 the full transform; offset, rotation and scale - 1 are
        /// multiplied by it). It scales and rotates about the pivot c and then moves by the offset
        /// (Y flipped to run down). With negateCenterOffset false the pivot itself lands on the
        /// offset: p -> offset + R*S*(p - c), which places a whole text block. With it true the
        /// pivot stays where it is: p -> offset + c + R*S*(p - c), so an identity transform leaves a
        /// line, word or character where layout put it.
        /// </summary>
        public Matrix2D GetMatrix(Range horizontal, Range vertical, double strength, bool negateCenterOffset)
        {
            RectangleF box = new RectangleF((float)horizontal.Start, (float)vertical.Start, (float)horizontal.Length, (float)vertical.Length);
            PointD c = GetCenterPosition(box, false);
            double sx = 1 + (Scale.X - 1) * strength;
            double sy = 1 + (Scale.Y - 1) * strength;
            double angle = Rotation * strength;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);

            double tx = Offset.X * strength;
            double ty = -Offset.Y * strength;
            if (negateCenterOffset)
            {
                tx += c.X;
                ty += c.Y;
            }

            // R * S, applied to (p - c), then translated.
            double m11 = sx * cos;
            double m12 = sx * sin;
            double m21 = -sy * sin;
            double m22 = sy * cos;
            double dx = tx - (c.X * m11 + c.Y * m21);
            double dy = ty - (c.X * m12 + c.Y * m22);
            return new Matrix2D(m11, m12, m21, m22, dx, dy);
        }

        /// <summary>
        /// True when every value equals a new matrix with the given pivot, so serialization can
        /// leave it out.
        /// </summary>
        internal bool IsDefault(CenterPosition defaultCenter)
        {
            return IsIdentity && Center == defaultCenter
                && CustomCenter.X == 0.5 && CustomCenter.Y == 0.5
                && Gradient0.X == 0.5 && Gradient0.Y == 0 && Gradient1.X == 0.5 && Gradient1.Y == 1;
        }
    }
}
