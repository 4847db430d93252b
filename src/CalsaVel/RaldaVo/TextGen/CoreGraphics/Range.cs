using System;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// A one-dimensional interval given by its start and length; End is Start + Length.
    /// </summary>
    [Serializable]
    public class Range
    {
        private double start;
        private double length;

        public Range()
        {
        }

        public Range(double start, double length)
        {
            this.start = start;
            this.length = length;
        }

        public double Start
        {
            get { return start; }
            set { start = value; }
        }

        public double Length
        {
            get { return length; }
            set { length = value; }
        }

        public double End
        {
            get { return start + length; }
        }

        /// <summary>
        /// The start. Setting it moves the start and keeps End where it is, so Length changes
        /// by the opposite amount.
        /// </summary>
        [XmlIgnore]
        public double Left
        {
            get { return start; }
            set
            {
                double end = start + length;
                start = value;
                length = end - value;
            }
        }

        /// <summary>
        /// The end. Setting it keeps Start and changes Length.
        /// </summary>
        [XmlIgnore]
        public double Right
        {
            get { return start + length; }
            set { length = value - start; }
        }

        public Range Clone()
        {
            return new Range(start, length);
        }

        /// <summary>
        /// True when both Start and End of the two ranges differ by at most
        /// <paramref name="epsilon"/>; false when <paramref name="other"/> is null.
        /// </summary>
        public bool Equals(Range other, double epsilon)
        {
            if (other == null)
            {
                return false;
            }
            return Math.Abs(start - other.start) <= epsilon
                && Math.Abs(End - other.End) <= epsilon;
        }

        /// <summary>
        /// Returns a new range that lies inside [<paramref name="min"/>, <paramref name="max"/>].
        /// A negative length is first turned around (the range then starts at this range's End).
        /// The length is then limited to <paramref name="maxLength"/> and to max - min, and the
        /// range is shifted, keeping that length, until it fits between min and max. For example
        /// (-0.1, 0.5) bound to (0, 1, 1) gives (0, 0.5), and (0.2, 1.5) gives (0, 1).
        /// This range is not changed.
        /// </summary>
        public Range GetBoundAndPositiveRange(double min, double max, double maxLength)
        {
            double newStart = start;
            double newLength = length;

            if (newLength < 0)
            {
                newStart += newLength;
                newLength = -newLength;
            }

            double lengthLimit = Math.Max(0, Math.Min(maxLength, max - min));
            if (newLength > lengthLimit)
            {
                newLength = lengthLimit;
            }

            if (newStart + newLength > max)
            {
                newStart = max - newLength;
            }
            if (newStart < min)
            {
                newStart = min;
            }

            return new Range(newStart, newLength);
        }
    }
}
