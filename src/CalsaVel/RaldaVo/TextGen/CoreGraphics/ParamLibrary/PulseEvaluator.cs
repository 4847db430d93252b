/*
 * Repeats a raised-cosine pulse Loops times across 0..1. Each cycle rises from StartValue to
 * EndValue and falls back again.
 */
using System;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary
{
    /// <summary>
    /// Loops times over 0..1 a smooth pulse from StartValue to EndValue and back.
    /// </summary>
    public class PulseEvaluator : Evaluator
    {
        public PulseEvaluator()
        {
            EndValue = 1;
            Loops = 1;
        }

        public double StartValue { get; set; }

        public double EndValue { get; set; }

        public double Loops { get; set; }

        public override string Description
        {
            get { return "Pulse"; }
        }

        public override double Evaluate(double position)
        {
            double cycles = Clamp01(position) * Loops;
            // Phase is the fractional part of cycles. With Loops 2, position 0.25 gives phase 0.5,
            // which yields EndValue; phase 0 yields StartValue.
            double phase = cycles - Math.Floor(cycles);
            return StartValue + (EndValue - StartValue) * (1 - Math.Cos(2 * Math.PI * phase)) / 2;
        }
    }
}
