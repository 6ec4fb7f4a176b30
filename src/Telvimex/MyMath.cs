using System;

namespace Telvimex
{
    public enum RoundDirection { Nearest }

    public static class MyMath
    {
        /// <summary>Rounds value to a multiple of step.</summary>
        public static double Round(double value, double step, RoundDirection direction = RoundDirection.Nearest)
        {
            var n = Math.Round(value / step);
            // Dividing by the inverse keeps steps like 0.01 exact (235 / 100 rather than 235 * 0.01).
            return n / (1 / step);
        }
    }
}
