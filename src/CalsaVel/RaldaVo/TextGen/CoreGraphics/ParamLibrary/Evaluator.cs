using System.Xml.Serialization;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// A function of a position, usually 0..1 across a block or a row.
    /// </summary>
    [XmlInclude(typeof(ConstantEvaluator))]
    [XmlInclude(typeof(LinearRamp))]
    [XmlInclude(typeof(Ramp))]
    [XmlInclude(typeof(SegmentEvaluator))]
    [XmlInclude(typeof(Spline))]
    [XmlInclude(typeof(PulseEvaluator))]
    [XmlInclude(typeof(CompositeCurve))]
    public abstract class Evaluator
    {
        /// <summary>
        /// The value the function starts from, for functions that start from the value they are
        /// applied to (ramps); the caller sets it before evaluating.
        /// </summary>
        [XmlIgnore]
        public double InitialValue { get; set; }

        /// <summary>
        /// A short name of the kind of function.
        /// </summary>
        public virtual string Description
        {
            get { return GetType().Name; }
        }

        public abstract double Evaluate(double position);

        /// <summary>
        /// A deep copy.
        /// </summary>
        public virtual Evaluator Clone()
        {
            return (Evaluator)MemberwiseClone();
        }

        /// <summary>
        /// position limited to 0..1; NaN counts as 0.
        /// </summary>
        internal static double Clamp01(double position)
        {
            if (double.IsNaN(position) || position < 0)
            {
                return 0;
            }
            return position > 1 ? 1 : position;
        }
    }
}
