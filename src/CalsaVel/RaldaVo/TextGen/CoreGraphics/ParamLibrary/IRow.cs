using System.Collections.Generic;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// Values at positions 0..1 (keys of a keyframe row, stops of a gradient); see
    /// <see cref="IRowHelper"/> for reading and editing them.
    /// </summary>
    public interface IRow
    {
        SortedList<double, object> Points { get; }

        /// <summary>
        /// The first point stays at position 0.
        /// </summary>
        bool LockFirstPointAtOrigin { get; }

        /// <summary>
        /// Whether two values count as the same for this row (colours compare in 8-bit form).
        /// </summary>
        bool IsEquivalent(object a, object b);
    }
}
