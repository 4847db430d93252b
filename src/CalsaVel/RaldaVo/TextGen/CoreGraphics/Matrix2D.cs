using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// A 2D affine transform in double precision, laid out like System.Drawing's Matrix:
    /// x' = x * M11 + y * M21 + DX, y' = x * M12 + y * M22 + DY.
    /// Multiply, Rotate, Scale and Translate prepend, as System.Drawing does by default: the new
    /// transform is applied to points first, then the existing one. So
    /// <c>view.Multiply(item)</c> maps item points through item, then through view.
    /// </summary>
    public class Matrix2D
    {
        public Matrix2D()
        {
            M11 = 1;
            M22 = 1;
        }

        public Matrix2D(double m11, double m12, double m21, double m22, double dx, double dy)
        {
            M11 = m11;
            M12 = m12;
            M21 = m21;
            M22 = m22;
            DX = dx;
            DY = dy;
        }

        public double M11 { get; set; }

        public double M12 { get; set; }

        public double M21 { get; set; }

        public double M22 { get; set; }

        public double DX { get; set; }

        public double DY { get; set; }

        /// <summary>
        /// Makes the matrix the identity.
        /// </summary>
        public void Reset()
        {
            M11 = M22 = 1;
            M12 = M21 = DX = DY = 0;
        }

        public Matrix2D Clone()
        {
            return new Matrix2D(M11, M12, M21, M22, DX, DY);
        }

        /// <summary>
        /// Inverts in place. A singular matrix (for example one with a zero scale) has no inverse;
        /// it becomes all NaN, so points mapped through it are NaN and hit tests against them fail.
        /// </summary>
        public void Invert()
        {
            double det = M11 * M22 - M12 * M21;
            if (det == 0 || double.IsNaN(det) || double.IsInfinity(det))
            {
                M11 = M12 = M21 = M22 = DX = DY = double.NaN;
                return;
            }
            double m11 = M22 / det;
            double m12 = -M12 / det;
            double m21 = -M21 / det;
            double m22 = M11 / det;
            double dx = -(DX * m11 + DY * m21);
            double dy = -(DX * m12 + DY * m22);
            M11 = m11;
            M12 = m12;
            M21 = m21;
            M22 = m22;
            DX = dx;
            DY = dy;
        }

        /// <summary>
        /// this = this * matrix: points go through matrix first, then through this.
        /// </summary>
        public void Multiply(Matrix2D matrix)
        {
            Set(Compose(matrix, this));
        }

        /// <summary>
        /// Prepends a rotation by degrees; with Y pointing down a positive angle turns clockwise.
        /// </summary>
        public void Rotate(float degrees)
        {
            double radians = degrees * Math.PI / 180.0;
            double c = Math.Cos(radians);
            double s = Math.Sin(radians);
            Set(Compose(new Matrix2D(c, s, -s, c, 0, 0), this));
        }

        public void Scale(float scaleX, float scaleY)
        {
            Set(Compose(new Matrix2D(scaleX, 0, 0, scaleY, 0, 0), this));
        }

        public void Translate(double offsetX, double offsetY)
        {
            Set(Compose(new Matrix2D(1, 0, 0, 1, offsetX, offsetY), this));
        }

        public PointF TransformPoint(PointF point)
        {
            return new PointF((float)(point.X * M11 + point.Y * M21 + DX), (float)(point.X * M12 + point.Y * M22 + DY));
        }

        public PointD TransformPoint(PointD point)
        {
            return new PointD(point.X * M11 + point.Y * M21 + DX, point.X * M12 + point.Y * M22 + DY);
        }

        /// <summary>
        /// Maps a direction: rotation and scale apply, translation does not.
        /// </summary>
        public PointF TransformVector(PointF vector)
        {
            return new PointF((float)(vector.X * M11 + vector.Y * M21), (float)(vector.X * M12 + vector.Y * M22));
        }

        public PointD TransformVector(PointD vector)
        {
            return new PointD(vector.X * M11 + vector.Y * M21, vector.X * M12 + vector.Y * M22);
        }

        /// <summary>
        /// Transforms the points in place.
        /// </summary>
        public void TransformPoints(PointF[] points)
        {
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = TransformPoint(points[i]);
            }
        }

        public Matrix CreateStandardMatrix()
        {
            return new Matrix((float)M11, (float)M12, (float)M21, (float)M22, (float)DX, (float)DY);
        }

        /// <summary>
        /// The transform that applies first, then second.
        /// </summary>
        private static Matrix2D Compose(Matrix2D first, Matrix2D second)
        {
            return new Matrix2D(
                first.M11 * second.M11 + first.M12 * second.M21,
                first.M11 * second.M12 + first.M12 * second.M22,
                first.M21 * second.M11 + first.M22 * second.M21,
                first.M21 * second.M12 + first.M22 * second.M22,
                first.DX * second.M11 + first.DY * second.M21 + second.DX,
                first.DX * second.M12 + first.DY * second.M22 + second.DY);
        }

        private void Set(Matrix2D m)
        {
            M11 = m.M11;
            M12 = m.M12;
            M21 = m.M21;
            M22 = m.M22;
            DX = m.DX;
            DY = m.DY;
        }
    }
}
