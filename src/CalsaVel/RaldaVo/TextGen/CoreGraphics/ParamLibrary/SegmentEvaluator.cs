/*
 * Draws a straight line between two fixed values, Start and Target. Unlike LinearRamp, it ignores
 * InitialValue, so the result does not depend on the value it is applied to.
 */
namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// A straight line from Start at 0 to Target at 1.
    /// </summary>
    public class SegmentEvaluator : Evaluator
    {
        public SegmentEvaluator()
        {
        }

        public SegmentEvaluator(double target, double start)
        {
            Target = target;
            Start = start;
        }

        [CorePrimitives.Display("Start", 0)]
        public double Start { get; set; }

        [CorePrimitives.Display("Target", 1)]
        public double Target { get; set; }

        public override string Description
        {
            get { return "Segment"; }
        }

        public override double Evaluate(double position)
        {
            // Position is clamped to 0..1: with Start 1 and Target 5, position 0.5 gives 3.
            return Start + (Target - Start) * Clamp01(position);
        }
    }
}
