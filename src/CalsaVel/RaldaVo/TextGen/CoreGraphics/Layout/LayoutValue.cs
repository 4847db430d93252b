using System;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout
{
    /// <summary>
    /// A length in one of the layout units, with an optional offset in another unit.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(LayoutValueConverter))]
    public class LayoutValue
    {
        /// <summary>
        /// Callers spell the units several ways; each spelling is an alias of one value. Relative
        /// lengths are fractions of the parent's extent (1 is all of it); the em, point, world and
        /// scalar units are all the stylesheet's em.
        /// </summary>
        public enum UnitType
        {
            Pixels = 0,
            Pixel = Pixels,
            PIXELS = Pixels,
            Em = 1,
            Ems = Em,
            EMS = Em,
            EmLengths = Em,
            Point = Em,
            World = Em,
            Scalar = Em,
            Ratio = 2,
            RATIO = Ratio,
            Fraction = Ratio,
            Percent = Ratio,
            PERCENT = Ratio,
            Parent = Ratio,
            Stretch = Ratio,
            Wildcard = Ratio,
        }

        public LayoutValue()
        {
        }

        public LayoutValue(double value)
            : this(value, UnitType.Pixels)
        {
        }

        public LayoutValue(double value, UnitType type)
        {
            Value = value;
            Type = type;
        }

        public LayoutValue(double value, UnitType type, double offset, UnitType offsetType)
            : this(value, type)
        {
            Offset = offset;
            OffsetType = offsetType;
        }

        public double Value { get; set; }

        public UnitType Type { get; set; }

        public double Offset { get; set; }

        public UnitType OffsetType { get; set; }

        /// <summary>
        /// The length in unit, with ems and relative units taken against emSize and reference.
        /// </summary>
        public double GetValue(UnitType unit, double emSize, double reference)
        {
            double pixels = ToPixels(Value, Type, emSize, reference) + ToPixels(Offset, OffsetType, emSize, reference);
            switch (unit)
            {
                case UnitType.Em:
                    return emSize == 0 ? 0 : pixels / emSize;
                case UnitType.Ratio:
                    return reference == 0 ? 0 : pixels / reference;
                default:
                    return pixels;
            }
        }

        public LayoutValue Clone()
        {
            return (LayoutValue)MemberwiseClone();
        }

        private static double ToPixels(double value, UnitType type, double emSize, double reference)
        {
            switch (type)
            {
                case UnitType.Em:
                    return value * emSize;
                case UnitType.Ratio:
                    return value * reference;
                default:
                    return value;
            }
        }
    }
}
