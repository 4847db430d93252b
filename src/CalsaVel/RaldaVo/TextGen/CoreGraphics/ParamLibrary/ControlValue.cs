namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// A point of a <see cref="CompositeCurve"/>; Type says how the curve goes on from it to the
    /// next point.
    /// </summary>
    public class ControlValue : ICurvePoint
    {
        public enum SegmentType
        {
            /// <summary>Keeps this point's value up to the next point.</summary>
            Hold,

            /// <summary>A straight line to the next point.</summary>
            Linear,

            /// <summary>Eases out of this point and into the next one.</summary>
            Smooth,

            /// <summary>A cubic with this point's RightSlope and the next point's LeftSlope.</summary>
            Hermite,
        }

        public ControlValue()
        {
            Type = SegmentType.Linear;
            LockedTangents = true;
        }

        public double Position { get; set; }

        public double Value { get; set; }

        public SegmentType Type { get; set; }

        /// <summary>
        /// The value change per unit of position going left from the point (so the negated slope
        /// of the curve coming in).
        /// </summary>
        public double LeftSlope { get; set; }

        /// <summary>
        /// The slope of the curve going out of the point, in value per unit of position.
        /// </summary>
        public double RightSlope { get; set; }

        /// <summary>
        /// Moving one tangent handle moves the other one in line with it.
        /// </summary>
        public bool LockedTangents { get; set; }

        internal ControlValue Copy()
        {
            return (ControlValue)MemberwiseClone();
        }
    }
}
