/*
 * Eases from InitialValue at 0 to Target at 1, starting and ending slowly, so the ramp begins at
 * the value the caller applies it to.
 */
namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// From InitialValue at 0 to Target at 1 along a shape.
    /// </summary>
    public class Ramp : Evaluator
    {
        public enum Shape
        {
            /// <summary>Eases in and out: 3u² - 2u³.</summary>
            SmoothStep,
        }

        public Ramp()
        {
        }

        public Ramp(double target, Shape shape)
        {
            Target = target;
            RampShape = shape;
        }

        [CorePrimitives.Display("Target", 0)]
        public double Target { get; set; }

        public Shape RampShape { get; set; }

        public override string Description
        {
            get { return "Ramp"; }
        }

        public override double Evaluate(double position)
        {
            double u = Clamp01(position);
            // This is smoothstep: u 0.5 gives s 0.5, and u 0.25 gives 0.15625. A ramp from 0 to 8
            // is therefore 1.25 a quarter of the way in.
            double s = u * u * (3 - 2 * u);
            return InitialValue + (Target - InitialValue) * s;
        }
    }
}
