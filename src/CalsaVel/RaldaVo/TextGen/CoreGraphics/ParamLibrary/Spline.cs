/*
 * Keeps a list of SplinePoint objects in position order and interpolates linearly between
 * neighbours. Position lookups and list changes are left to CurvePoints. Through IEditableCurve,
 * an editor reads points by index and edits them. The spline exposes the single value path Value,
 * with no tangents and no locked first point. Evaluate reads InitialValue only when the list is
 * empty, and Clone gives the copy its own point objects.
 */
using System.Collections.Generic;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// A curve through points, interpolated as Type says. Before the first point it keeps the
    /// first value, after the last the last value, and with no points it gives InitialValue.
    /// </summary>
    public class Spline : Evaluator, IEditableCurve
    {
        public enum SplineType
        {
            Linear,
        }

        private List<SplinePoint> points = new List<SplinePoint>();

        public Spline()
        {
        }

        public Spline(SplineType type)
        {
            Type = type;
        }

        public SplineType Type { get; set; }

        /// <summary>
        /// The points in position order.
        /// </summary>
        public List<SplinePoint> Points
        {
            get { return points; }
            // A null assignment becomes an empty list, so the methods below never meet a null
            // list.
            set { points = value ?? new List<SplinePoint>(); }
        }

        public override string Description
        {
            get { return "Spline"; }
        }

        public int PointCount
        {
            get { return points.Count; }
        }

        public string ValueBinding
        {
            get { return "Value"; }
        }

        public string LeftControlBinding
        {
            get { return string.Empty; }
        }

        public string RightControlBinding
        {
            get { return string.Empty; }
        }

        public string LockedTangentBinding
        {
            get { return string.Empty; }
        }

        public bool LockFirstPointAtOrigin
        {
            get { return false; }
        }

        /// <summary>
        /// Adds a point in position order (a point already at that position takes the value).
        /// </summary>
        public void AddValue(double position, double value)
        {
            // A point CurvePoints.IndexAt reports at that position gets the new value, so no
            // second point is added there.
            int existing = CurvePoints.IndexAt(points, position);
            if (existing >= 0)
            {
                points[existing].Value = value;
                return;
            }
            CurvePoints.Insert(points, new SplinePoint { Position = position, Value = value });
        }

        public override double Evaluate(double position)
        {
            if (points.Count == 0)
            {
                return InitialValue;
            }
            // A negative index is read as before the first point, and an index at the last point
            // or beyond as after it. Both hold the nearest end value.
            int index = CurvePoints.SegmentAt(points, position);
            if (index < 0)
            {
                return points[0].Value;
            }
            if (index >= points.Count - 1)
            {
                return points[points.Count - 1].Value;
            }
            SplinePoint a = points[index];
            SplinePoint b = points[index + 1];
            double width = b.Position - a.Position;
            // Linear blend: points (0.2, 1) and (0.6, 3) at position 0.4 give 1 + 2 × 0.2 / 0.4 =
            // 2. Two points at the same position give the later value instead of dividing by zero.
            return width <= 0 ? b.Value : a.Value + (b.Value - a.Value) * (position - a.Position) / width;
        }

        public override Evaluator Clone()
        {
            // base.Clone is a MemberwiseClone, which would share the list and its points. New
            // SplinePoint objects keep edits to the copy away from the original.
            Spline copy = (Spline)base.Clone();
            copy.points = points.ConvertAll(point => new SplinePoint { Position = point.Position, Value = point.Value });
            return copy;
        }

        public int IndexOfPoint(object point)
        {
            // The as cast turns any other object into null, which List.IndexOf reports as -1 as
            // long as the list holds no null.
            return points.IndexOf(point as SplinePoint);
        }

        public double PointPosition(int index)
        {
            return points[index].Position;
        }

        public double PointValue(int index)
        {
            return points[index].Value;
        }

        public object PointObject(int index)
        {
            return points[index];
        }

        public int AddPointAt(double position)
        {
            int existing = CurvePoints.IndexAt(points, position);
            if (existing >= 0)
            {
                return existing;
            }
            // The new point takes the value the curve already has there, so the shape does not
            // change. Adding at 0.4 between (0.2, 1) and (0.6, 3) inserts (0.4, 2).
            return CurvePoints.Insert(points, new SplinePoint { Position = position, Value = Evaluate(position) });
        }

        public void RemovePoint(int index)
        {
            // An out-of-range index is ignored rather than throwing.
            if (index >= 0 && index < points.Count)
            {
                points.RemoveAt(index);
            }
        }

        public double MovePoint(object point, double position, bool measureOnly, double min, double max)
        {
            return CurvePoints.Move(points, point, position, measureOnly, min, max, false);
        }

        public double CopyPoint(object point, double position, double min, double max)
        {
            // The factory builds the copy as a new SplinePoint with the source's position and
            // value, so the original and the copy stay separate objects.
            return CurvePoints.Copy(points, point, position, min, max, false,
                source => new SplinePoint { Position = source.Position, Value = source.Value });
        }

        public void QueryShowTangents(int index, out bool left, out bool right, out bool showAdjustment)
        {
            // Points here carry only a value, so no tangent handles or separate adjustment are
            // offered for any index.
            left = false;
            right = false;
            showAdjustment = false;
        }
    }

    /// <summary>
    /// A point of a <see cref="Spline"/>.
    /// </summary>
    public class SplinePoint : ICurvePoint
    {
        public double Position { get; set; }

        public double Value { get; set; }
    }
}
