using System;
using System.Drawing;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// A point or vector in double precision. X and Y are public fields so that callers can
    /// assign them on locals and on fields of other objects; the operators work componentwise.
    /// </summary>
    [Serializable]
    public struct PointD
    {
        public double X;
        public double Y;

        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }

        public PointD(PointF point)
        {
            X = point.X;
            Y = point.Y;
        }

        /// <summary>
        /// Takes Width as X and Height as Y.
        /// </summary>
        public PointD(SizeF size)
        {
            X = size.Width;
            Y = size.Height;
        }

        public static PointD FromXY(double x, double y)
        {
            return new PointD(x, y);
        }

        public static PointD FromPointF(PointF point)
        {
            return new PointD(point);
        }

        /// <summary>
        /// Takes Width as X and Height as Y.
        /// </summary>
        public static PointD FromSizeF(SizeF size)
        {
            return new PointD(size);
        }

        /// <summary>
        /// Euclidean length of the vector from the origin to this point.
        /// </summary>
        public double Magnitude
        {
            get { return Math.Sqrt(X * X + Y * Y); }
        }

        /// <summary>
        /// The point narrowed to single precision.
        /// </summary>
        public PointF PointFloat
        {
            get { return new PointF((float)X, (float)Y); }
        }

        public static PointD operator +(PointD a, PointD b)
        {
            return new PointD(a.X + b.X, a.Y + b.Y);
        }

        public static PointD operator -(PointD a, PointD b)
        {
            return new PointD(a.X - b.X, a.Y - b.Y);
        }

        public static PointD operator -(PointD a)
        {
            return new PointD(-a.X, -a.Y);
        }

        public static PointD operator *(PointD a, double factor)
        {
            return new PointD(a.X * factor, a.Y * factor);
        }

        public static PointD operator *(double factor, PointD a)
        {
            return new PointD(a.X * factor, a.Y * factor);
        }

        public static PointD operator /(PointD a, double divisor)
        {
            return new PointD(a.X / divisor, a.Y / divisor);
        }

        /// <summary>
        /// Componentwise product: (a.X * b.X, a.Y * b.Y).
        /// </summary>
        public static PointD operator *(PointD a, PointD b)
        {
            return new PointD(a.X * b.X, a.Y * b.Y);
        }

        /// <summary>
        /// Componentwise quotient: (a.X / b.X, a.Y / b.Y).
        /// </summary>
        public static PointD operator /(PointD a, PointD b)
        {
            return new PointD(a.X / b.X, a.Y / b.Y);
        }
    }
}
