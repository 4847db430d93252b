using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText
{
    /// <summary>
    /// A cubic bezier path, in the text block's own coordinates, that the block's text follows when
    /// Enabled: each character sits with its baseline on the path, turned along it, at the arc
    /// length that equals its horizontal position on the line. Consecutive points form the
    /// segments (point, its right handle, next point's left handle, next point).
    /// </summary>
    [Serializable]
    public class MetaTextPath
    {
        private const int SamplesPerSegment = 32;

        private List<BezierPoint> points = new List<BezierPoint>();

        /// <summary>
        /// Where a hit test met the path: the point on it (path coordinates), the segment it lies
        /// on and the bezier parameter within that segment.
        /// </summary>
        public class Hit
        {
            internal Hit(PointD position, int segment, double t)
            {
                Position = position;
                Segment = segment;
                T = t;
            }

            public PointD Position { get; private set; }

            internal int Segment { get; private set; }

            internal double T { get; private set; }
        }

        /// <summary>
        /// A new path is a gentle arch, 14 units long, along the first baseline of a 2-unit text.
        /// </summary>
        public MetaTextPath()
        {
            BezierPoint start = new BezierPoint(0, 2);
            start.X.RightControl = 4;
            start.Y.RightControl = -1;
            BezierPoint end = new BezierPoint(14, 2);
            end.X.LeftControl = 10;
            end.Y.LeftControl = -1;
            points.Add(start);
            points.Add(end);
        }

        [XmlAttribute]
        [Display("Enabled", 0)]
        public bool Enabled { get; set; }

        [XmlIgnore]
        public List<BezierPoint> Points
        {
            get { return points; }
        }

        /// <summary>
        /// Points in serialized form; replacing the array replaces the path's points.
        /// </summary>
        [XmlArray("Points")]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public BezierPoint[] SerializedPoints
        {
            get { return points.ToArray(); }
            set
            {
                points = new List<BezierPoint>();
                if (value != null)
                {
                    points.AddRange(value);
                }
            }
        }

        public GraphicsPath CreateGraphicsPath()
        {
            GraphicsPath path = new GraphicsPath();
            for (int i = 0; i + 1 < points.Count; i++)
            {
                BezierPoint a = points[i];
                BezierPoint b = points[i + 1];
                path.AddBezier(a.Center.PointFloat, a.Right.PointFloat, b.Left.PointFloat, b.Center.PointFloat);
            }
            return path;
        }

        /// <summary>
        /// Removes point; a path keeps at least two points, so this does nothing on a two-point path.
        /// </summary>
        public void Delete(BezierPoint point)
        {
            if (points.Count > 2)
            {
                points.Remove(point);
            }
        }

        /// <summary>
        /// Splits the segment of hit at its parameter without changing the curve's shape, and
        /// returns the new point (with locked handles).
        /// </summary>
        public BezierPoint Insert(Hit hit)
        {
            int segment = Math.Max(0, Math.Min(hit.Segment, points.Count - 2));
            BezierPoint a = points[segment];
            BezierPoint b = points[segment + 1];
            double t = Math.Max(0, Math.Min(1, hit.T));

            PointD p0 = a.Center, p1 = a.Right, p2 = b.Left, p3 = b.Center;
            PointD q0 = Lerp(p0, p1, t), q1 = Lerp(p1, p2, t), q2 = Lerp(p2, p3, t);
            PointD r0 = Lerp(q0, q1, t), r1 = Lerp(q1, q2, t);
            PointD s = Lerp(r0, r1, t);

            a.X.RightControl = q0.X;
            a.Y.RightControl = q0.Y;
            b.X.LeftControl = q2.X;
            b.Y.LeftControl = q2.Y;

            BezierPoint inserted = new BezierPoint();
            inserted.X = new BezierCoordinate(s.X, r0.X, r1.X);
            inserted.Y = new BezierCoordinate(s.Y, r0.Y, r1.Y);
            inserted.LockedHandles = true;
            points.Insert(segment + 1, inserted);
            return inserted;
        }

        /// <summary>
        /// Finds the point of the path nearest to the view point (x, y), with the path mapped into
        /// the view by view; null when it is farther than tolerance (view units).
        /// </summary>
        public Hit Hittest(Matrix2D view, float x, float y, double tolerance)
        {
            List<Sample> samples = Samples();
            PointD target = new PointD(x, y);
            double best = double.MaxValue;
            Hit hit = null;
            for (int i = 0; i + 1 < samples.Count; i++)
            {
                Sample a = samples[i];
                Sample b = samples[i + 1];
                // A piece that starts at the last sample of the previous segment starts this
                // segment, at parameter 0.
                double startT = a.Segment == b.Segment ? a.T : 0;
                PointD va = view.TransformPoint(a.Point);
                PointD vb = view.TransformPoint(b.Point);
                PointD d = vb - va;
                double lengthSquared = d.X * d.X + d.Y * d.Y;
                double u = lengthSquared > 0 ? ((target.X - va.X) * d.X + (target.Y - va.Y) * d.Y) / lengthSquared : 0;
                u = Math.Max(0, Math.Min(1, u));
                double distance = (va + d * u - target).Magnitude;
                if (distance < best)
                {
                    best = distance;
                    double t = startT + (b.T - startT) * u;
                    hit = new Hit(a.Point + (b.Point - a.Point) * u, b.Segment, t);
                }
            }
            return best <= tolerance ? hit : null;
        }

        /// <summary>
        /// The point at arc length distance from the start, with the path's direction there in
        /// degrees (clockwise, Y down). Past either end the path continues straight along its end
        /// direction.
        /// </summary>
        internal PointD PointAt(double distance, out double degrees)
        {
            List<Sample> samples = Samples();
            int last = samples.Count - 1;
            int index = 0;
            while (index < last - 1 && samples[index + 1].Length < distance)
            {
                index++;
            }
            Sample a = samples[index];
            Sample b = samples[Math.Min(index + 1, last)];
            PointD d = b.Point - a.Point;
            double length = b.Length - a.Length;
            degrees = Math.Atan2(d.Y, d.X) * 180.0 / Math.PI;
            if (length <= 0)
            {
                return a.Point;
            }
            return a.Point + d * ((distance - a.Length) / length);
        }

        private struct Sample
        {
            public PointD Point;
            public double Length;
            public int Segment;
            public double T;
        }

        /// <summary>
        /// The path as a polyline with running arc length; samples that repeat a point are
        /// dropped so every piece has a direction.
        /// </summary>
        private List<Sample> Samples()
        {
            List<Sample> samples = new List<Sample>();
            double length = 0;
            for (int i = 0; i + 1 < points.Count; i++)
            {
                BezierPoint a = points[i];
                BezierPoint b = points[i + 1];
                for (int k = (i == 0 ? 0 : 1); k <= SamplesPerSegment; k++)
                {
                    double t = (double)k / SamplesPerSegment;
                    PointD p = Bezier(a.Center, a.Right, b.Left, b.Center, t);
                    if (samples.Count > 0)
                    {
                        double step = (p - samples[samples.Count - 1].Point).Magnitude;
                        if (step < 1e-9)
                        {
                            continue;
                        }
                        length += step;
                    }
                    samples.Add(new Sample { Point = p, Length = length, Segment = i, T = t });
                }
            }
            if (samples.Count == 0)
            {
                samples.Add(new Sample { Point = points.Count > 0 ? points[0].Center : new PointD(0, 0) });
            }
            if (samples.Count == 1)
            {
                Sample only = samples[0];
                samples.Add(new Sample { Point = only.Point + new PointD(1, 0), Length = 1, Segment = only.Segment, T = 1 });
            }
            return samples;
        }

        private static PointD Bezier(PointD p0, PointD p1, PointD p2, PointD p3, double t)
        {
            double u = 1 - t;
            return p0 * (u * u * u) + p1 * (3 * u * u * t) + p2 * (3 * u * t * t) + p3 * (t * t * t);
        }

        private static PointD Lerp(PointD a, PointD b, double t)
        {
            return a + (b - a) * t;
        }
    }
}
