/*
 * Maps a position to a straight line from InitialValue to Target, so the ramp starts from whatever
 * value the caller applies it to.
 */
namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// A straight line from InitialValue at 0 to Target at 1.
    /// </summary>
    public class LinearRamp : Evaluator
    {
        public LinearRamp()
        {
        }

        public LinearRamp(double target)
        {
            Target = target;
        }

        [CorePrimitives.Display("Target", 0)]
        public double Target { get; set; }

        public override string Description
        {
            get { return "Linear ramp"; }
        }

        public override double Evaluate(double position)
        {
            // Position is clamped first: with InitialValue 2 and Target 6, position 0.25 gives 3,
            // and 1.5 gives 6.
            return InitialValue + (Target - InitialValue) * Clamp01(position);
        }
    }
}
