using System;
using System.Collections.Generic;
using System.Drawing;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    public static class Macro
    {
        /// <summary>
        /// Stands for "not set" in fields that have no better way to say so; IsNaN reports it.
        /// </summary>
        private const double UnsetSentinel = -9.999999999999998e+14;

        private const double DefaultEpsilon = 1e-6;

        /// <summary>
        /// Clamps v to min..max. min is tested first, so when min is greater than max any v below
        /// min gives min. A NaN v is returned as it is.
        /// </summary>
        public static double bound(double v, double min, double max)
        {
            if (v < min)
            {
                return min;
            }
            if (v > max)
            {
                return max;
            }
            return v;
        }

        /// <summary>
        /// Clamps v to min..max. min is tested first, so when min is greater than max any v below
        /// min gives min.
        /// </summary>
        public static int bound(int v, int min, int max)
        {
            if (v < min)
            {
                return min;
            }
            if (v > max)
            {
                return max;
            }
            return v;
        }

        /// <summary>
        /// True when a and b differ by at most 1e-6. False when either is NaN.
        /// </summary>
        public static bool IsWithinEpsilon(double a, double b)
        {
            return IsWithinEpsilon(a, b, DefaultEpsilon);
        }

        /// <summary>
        /// True when a and b differ by at most eps. False when either is NaN.
        /// </summary>
        public static bool IsWithinEpsilon(double a, double b, double eps)
        {
            return Math.Abs(a - b) <= eps;
        }

        /// <summary>
        /// The negation of IsWithinEpsilon(a, b): true when either is NaN.
        /// </summary>
        public static bool IsOutsideEpsilon(double a, double b)
        {
            return !IsWithinEpsilon(a, b);
        }

        /// <summary>
        /// The negation of IsWithinEpsilon(a, b, eps): true when either is NaN.
        /// </summary>
        public static bool IsOutsideEpsilon(double a, double b, double eps)
        {
            return !IsWithinEpsilon(a, b, eps);
        }

        /// <summary>
        /// Index of the first element within eps of value, or -1 when there is none or the list
        /// is null.
        /// </summary>
        public static int FindIndexOf(IList<double> list, double value, double eps)
        {
            if (list == null)
            {
                return -1;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (IsWithinEpsilon(list[i], value, eps))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Interpolates each of X, Y, Width and Height: t = 0 gives a, t = 1 gives b, and values
        /// outside 0..1 extrapolate.
        /// </summary>
        public static RectangleF Lerp(RectangleF a, RectangleF b, double t)
        {
            return new RectangleF(
                Lerp(a.X, b.X, t),
                Lerp(a.Y, b.Y, t),
                Lerp(a.Width, b.Width, t),
                Lerp(a.Height, b.Height, t));
        }

        /// <summary>
        /// True for double.NaN and for the "unset" sentinel -9.999999999999998e+14.
        /// </summary>
        public static bool IsNaN(double v)
        {
            return double.IsNaN(v) || v == UnsetSentinel;
        }

        private static float Lerp(float a, float b, double t)
        {
            return (float)(a + (b - a) * t);
        }
    }
}
