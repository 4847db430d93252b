using System;
using System.Collections.Generic;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    internal interface ICurvePoint
    {
        double Position { get; set; }

        double Value { get; set; }
    }

    /// <summary>
    /// Editing of point lists kept in position order, shared by the point curves.
    /// </summary>
    internal static class CurvePoints
    {
        /// <summary>
        /// Two points closer than this are at the same position.
        /// </summary>
        public const double SamePosition = 1e-9;

        /// <summary>
        /// The least distance a moved point keeps from its neighbours.
        /// </summary>
        public const double Gap = 1e-6;

        public static int IndexAt<T>(List<T> points, double position) where T : ICurvePoint
        {
            for (int i = 0; i < points.Count; i++)
            {
                if (Math.Abs(points[i].Position - position) <= SamePosition)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The index of the last point at or before position; -1 before the first point.
        /// </summary>
        public static int SegmentAt<T>(List<T> points, double position) where T : ICurvePoint
        {
            int index = -1;
            for (int i = 0; i < points.Count && points[i].Position <= position; i++)
            {
                index = i;
            }
            return index;
        }

        /// <summary>
        /// Inserts point after the points at or before its position and returns its index.
        /// </summary>
        public static int Insert<T>(List<T> points, T point) where T : ICurvePoint
        {
            int index = SegmentAt(points, point.Position) + 1;
            points.Insert(index, point);
            return index;
        }

        public static double Move<T>(List<T> points, object point, double position, bool measureOnly, double min, double max, bool lockFirst)
            where T : class, ICurvePoint
        {
            int index = points.IndexOf(point as T);
            if (index < 0)
            {
                return position;
            }
            T item = points[index];
            if (lockFirst && index == 0)
            {
                return item.Position;
            }

            double low = index > 0 ? Math.Max(min, points[index - 1].Position + Gap) : min;
            double high = index < points.Count - 1 ? Math.Min(max, points[index + 1].Position - Gap) : max;
            double target = low > high ? item.Position : Math.Max(low, Math.Min(high, position));
            if (!measureOnly)
            {
                item.Position = target;
            }
            return target;
        }

        public static double Copy<T>(List<T> points, object point, double position, double min, double max, bool lockFirst, Func<T, T> copy)
            where T : class, ICurvePoint
        {
            T source = point as T;
            if (source == null || points.Count == 0)
            {
                return position;
            }
            double target = Math.Max(min, Math.Min(max, position));
            if (lockFirst && target < points[0].Position + SamePosition && source != points[0])
            {
                target = points[0].Position;
            }

            T duplicate = copy(source);
            duplicate.Position = target;
            int existing = IndexAt(points, target);
            if (existing >= 0)
            {
                if (points[existing] != source)
                {
                    duplicate.Position = points[existing].Position;
                    points[existing] = duplicate;
                }
                return points[existing].Position;
            }
            Insert(points, duplicate);
            return target;
        }
    }
}
