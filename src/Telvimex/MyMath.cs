using System;

namespace Telvimex
{
    public enum RoundDirection { Nearest, Up, Down }

    public static class MyMath
    {
        /// <summary>Rounds value to a multiple of step.</summary>
        public static double Round(double value, double step, RoundDirection direction = RoundDirection.Nearest)
        {
            var n = value / step;
            n = direction == RoundDirection.Up ? Math.Ceiling(n) : direction == RoundDirection.Down ? Math.Floor(n) : Math.Round(n);
            // Dividing by the inverse keeps steps like 0.01 exact (235 / 100 rather than 235 * 0.01).
            return n / (1 / step);
        }
    }
}
