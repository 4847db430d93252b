namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// A function given by points at positions 0..1, kept in position order, that an editor can
    /// add, remove, move and copy. Each point is an object (PointObject) whose value is at the path
    /// ValueBinding and, when the curve has tangents, whose slopes are at LeftControlBinding and
    /// RightControlBinding (empty strings when it has none).
    /// </summary>
    public interface IEditableCurve
    {
        int PointCount { get; }

        string ValueBinding { get; }

        string LeftControlBinding { get; }

        string RightControlBinding { get; }

        string LockedTangentBinding { get; }

        /// <summary>
        /// The first point stays at position 0 and cannot be removed.
        /// </summary>
        bool LockFirstPointAtOrigin { get; }

        /// <summary>
        /// The index of point (a PointObject), or -1.
        /// </summary>
        int IndexOfPoint(object point);

        double PointPosition(int index);

        double PointValue(int index);

        object PointObject(int index);

        /// <summary>
        /// Adds a point at position on the curve (so the curve keeps its shape) and returns its
        /// index; the index of the point already there when there is one.
        /// </summary>
        int AddPointAt(double position);

        void RemovePoint(int index);

        /// <summary>
        /// Moves point to position, kept within min..max and between its neighbours, and returns
        /// the position it gets. With measureOnly nothing moves; only the position is returned.
        /// </summary>
        double MovePoint(object point, double position, bool measureOnly, double min, double max);

        /// <summary>
        /// Puts a copy of point at position (within min..max), replacing a point already there,
        /// and returns the copy's position.
        /// </summary>
        double CopyPoint(object point, double position, double min, double max);

        /// <summary>
        /// Which tangent handles point index has (left: into it, right: out of it), and whether
        /// they are adjusted separately (not locked together).
        /// </summary>
        void QueryShowTangents(int index, out bool left, out bool right, out bool showAdjustment);
    }
}
