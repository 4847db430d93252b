/*
 * Works out a value at any position from a list of control points kept in position order. Evaluate
 * finds the segment with CurvePoints.SegmentAt and shapes it by the left point's SegmentType. The
 * editing members let a curve editor list, add, remove, move and copy points. All ordering and
 * clamping is passed to CurvePoints. LockFirstPointAtOrigin is passed into those calls, so a
 * locked first point stays at 0 and is never removed.
 */
using System.Collections.Generic;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// A curve through <see cref="ControlValue"/> points, each segment shaped by its first point's
    /// Type. Before the first point it keeps the first value, after the last the last value, and
    /// with no points it gives InitialValue.
    /// </summary>
    public class CompositeCurve : Evaluator, IEditableCurve
    {
        private List<ControlValue> points = new List<ControlValue>();

        public CompositeCurve()
        {
        }

        /// <param name="lockFirstPointAtOrigin">
        /// The first point stays at position 0 (first is moved there) and cannot be removed.
        /// </param>
        public CompositeCurve(ControlValue first, bool lockFirstPointAtOrigin)
        {
            LockFirstPointAtOrigin = lockFirstPointAtOrigin;
            if (first != null)
            {
                if (lockFirstPointAtOrigin)
                {
                    first.Position = 0;
                }
                CurvePoints.Insert(points, first);
            }
        }

        /// <summary>
        /// The points in position order.
        /// </summary>
        public List<ControlValue> Points
        {
            get { return points; }
            // A null assignment becomes an empty list, so Evaluate and the editing methods never
            // see null.
            set { points = value ?? new List<ControlValue>(); }
        }

        public bool LockFirstPointAtOrigin { get; set; }

        public override string Description
        {
            get { return "Curve"; }
        }

        public int PointCount
        {
            get { return points.Count; }
        }

        /// <summary>
        /// This and the following binding names match the property names on ControlValue.
        /// </summary>
        public string ValueBinding
        {
            get { return "Value"; }
        }

        public string LeftControlBinding
        {
            get { return "LeftSlope"; }
        }

        public string RightControlBinding
        {
            get { return "RightSlope"; }
        }

        public string LockedTangentBinding
        {
            get { return "LockedTangents"; }
        }

        public override double Evaluate(double position)
        {
            if (points.Count == 0)
            {
                return InitialValue;
            }
            // The index of the last point at or before position. Exactly on the last point, it
            // equals Count - 1, which the next check treats as past the end.
            int index = CurvePoints.SegmentAt(points, position);
            if (index < 0)
            {
                return points[0].Value;
            }
            if (index >= points.Count - 1)
            {
                return points[points.Count - 1].Value;
            }

            ControlValue a = points[index];
            ControlValue b = points[index + 1];
            double width = b.Position - a.Position;
            // Two points at the same position make the right-hand value take over at once.
            if (width <= 0)
            {
                return b.Value;
            }
            // The fraction of the way across the segment, from 0 to 1. For example, points at 0
            // and 2 with position 0.5 give u = 0.25.
            double u = (position - a.Position) / width;
            switch (a.Type)
            {
                case ControlValue.SegmentType.Hold:
                    return a.Value;

                case ControlValue.SegmentType.Smooth:
                    // Uses 3u² - 2u³, which is flat at both ends. For values 0 to 1 and u = 0.25,
                    // the result is 0.15625, where a straight line would give 0.25.
                    return a.Value + (b.Value - a.Value) * u * u * (3 - 2 * u);

                case ControlValue.SegmentType.Hermite:
                    {
                        double u2 = u * u;
                        double u3 = u2 * u;
                        double h00 = 2 * u3 - 3 * u2 + 1;
                        double h10 = u3 - 2 * u2 + u;
                        double h01 = -2 * u3 + 3 * u2;
                        double h11 = u3 - u2;
                        // Slopes are per unit of position, so they are multiplied by width because
                        // u is normalised. LeftSlope is negated because it is stored as the change
                        // going left.
                        return h00 * a.Value + h10 * width * a.RightSlope + h01 * b.Value + h11 * width * -b.LeftSlope;
                    }

                default:
                    return a.Value + (b.Value - a.Value) * u;
            }
        }

        public override Evaluator Clone()
        {
            CompositeCurve copy = (CompositeCurve)base.Clone();
            // Points are copied one by one so that editing the clone does not move the original's
            // points.
            copy.points = points.ConvertAll(point => point.Copy());
            return copy;
        }

        public int IndexOfPoint(object point)
        {
            return points.IndexOf(point as ControlValue);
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

        /// <summary>
        /// The new point takes the segment type of the segment it splits and, on a Hermite
        /// segment, the curve's slope there.
        /// </summary>
        public int AddPointAt(double position)
        {
            // A point within 1e-9 of an existing one is not added twice, and that point's index is
            // returned.
            int existing = CurvePoints.IndexAt(points, position);
            if (existing >= 0)
            {
                return existing;
            }

            ControlValue point = new ControlValue();
            point.Position = position;
            // The new point takes the curve's current value, so on Hold, Linear and Smooth
            // segments the curve's shape is unchanged at that position.
            point.Value = Evaluate(position);
            int segment = CurvePoints.SegmentAt(points, position);
            if (segment >= 0)
            {
                point.Type = points[segment].Type;
            }
            else if (points.Count > 0)
            {
                // Before the first point, the new point takes the first point's type.
                point.Type = points[0].Type;
            }
            if (point.Type == ControlValue.SegmentType.Hermite)
            {
                const double step = 1e-4;
                // A central difference over ±1e-4 gives the slope, for example (f(x+h) - f(x-h)) /
                // 2h. LeftSlope is stored negated to match its left-going convention.
                double slope = (Evaluate(position + step) - Evaluate(position - step)) / (2 * step);
                point.RightSlope = slope;
                point.LeftSlope = -slope;
            }
            return CurvePoints.Insert(points, point);
        }

        public void RemovePoint(int index)
        {
            // Indexes out of range and a locked first point are ignored without an error.
            if (index < 0 || index >= points.Count || (LockFirstPointAtOrigin && index == 0))
            {
                return;
            }
            points.RemoveAt(index);
        }

        public double MovePoint(object point, double position, bool measureOnly, double min, double max)
        {
            return CurvePoints.Move(points, point, position, measureOnly, min, max, LockFirstPointAtOrigin);
        }

        public double CopyPoint(object point, double position, double min, double max)
        {
            return CurvePoints.Copy(points, point, position, min, max, LockFirstPointAtOrigin, source => source.Copy());
        }

        public void QueryShowTangents(int index, out bool left, out bool right, out bool showAdjustment)
        {
            left = false;
            right = false;
            showAdjustment = false;
            if (index < 0 || index >= points.Count)
            {
                return;
            }
            // The left handle belongs to the segment coming in, which is shaped by the previous
            // point's type. The right handle belongs to this point's own segment.
            left = index > 0 && points[index - 1].Type == ControlValue.SegmentType.Hermite;
            right = index < points.Count - 1 && points[index].Type == ControlValue.SegmentType.Hermite;
            showAdjustment = (left || right) && !points[index].LockedTangents;
        }
    }
}
