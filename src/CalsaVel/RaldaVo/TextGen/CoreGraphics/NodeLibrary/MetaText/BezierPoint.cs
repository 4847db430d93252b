using System;
using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.MetaText
{
    /// <summary>
    /// One axis of a bezier point: the point's coordinate and those of its two handles. The handles
    /// are absolute coordinates, not offsets from Value.
    /// </summary>
    [Serializable]
    public class BezierCoordinate
    {
        public BezierCoordinate()
        {
        }

        internal BezierCoordinate(double value, double leftControl, double rightControl)
        {
            Value = value;
            LeftControl = leftControl;
            RightControl = rightControl;
        }

        [XmlAttribute]
        public double Value { get; set; }

        [XmlAttribute]
        public double LeftControl { get; set; }

        [XmlAttribute]
        public double RightControl { get; set; }
    }

    /// <summary>
    /// A point of a text path with its incoming (left) and outgoing (right) handles. With
    /// LockedHandles the editor keeps the two handles on one line through the point.
    /// </summary>
    [Serializable]
    public class BezierPoint
    {
        public BezierPoint()
        {
            X = new BezierCoordinate();
            Y = new BezierCoordinate();
        }

        /// <summary>
        /// A point at (x, y) whose handles lie on it.
        /// </summary>
        internal BezierPoint(double x, double y)
        {
            X = new BezierCoordinate(x, x, x);
            Y = new BezierCoordinate(y, y, y);
        }

        public BezierCoordinate X { get; set; }

        public BezierCoordinate Y { get; set; }

        [XmlAttribute]
        public bool LockedHandles { get; set; }

        [XmlIgnore]
        public PointD Center
        {
            get { return new PointD(X.Value, Y.Value); }
        }

        [XmlIgnore]
        public PointD Left
        {
            get { return new PointD(X.LeftControl, Y.LeftControl); }
        }

        [XmlIgnore]
        public PointD Right
        {
            get { return new PointD(X.RightControl, Y.RightControl); }
        }

        public BezierPoint Clone()
        {
            BezierPoint copy = new BezierPoint();
            copy.X = new BezierCoordinate(X.Value, X.LeftControl, X.RightControl);
            copy.Y = new BezierCoordinate(Y.Value, Y.LeftControl, Y.RightControl);
            copy.LockedHandles = LockedHandles;
            return copy;
        }

        /// <summary>
        /// Moves the point, and its handles with it, to (x, y), or by (x, y) when relative is true.
        /// </summary>
        public void Translate(double x, double y, bool relative)
        {
            double dx = relative ? x : x - X.Value;
            double dy = relative ? y : y - Y.Value;
            X.Value += dx;
            X.LeftControl += dx;
            X.RightControl += dx;
            Y.Value += dy;
            Y.LeftControl += dy;
            Y.RightControl += dy;
        }
    }
}
