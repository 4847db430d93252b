/*
 * An evaluator whose Evaluate ignores the position and always returns Value.
 */
namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    public class ConstantEvaluator : Evaluator
    {
        [CorePrimitives.Display("Value", 0)]
        public double Value { get; set; }

        public override string Description
        {
            get { return "Constant"; }
        }

        public override double Evaluate(double position)
        {
            return Value;
        }
    }
}
