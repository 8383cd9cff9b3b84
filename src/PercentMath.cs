/*
 * Clamps a percentage to a whole number from 0 to 100, treating NaN as 100, and converts a
 * percentage into a rounded share of a stack limit; for example, Stacks(50, 5) rounds 2.5 away
 * from zero to 3.
 */
using System;

namespace WinnowingTrialPrep
{
    internal static class PercentMath
    {
        public static float Normalize(float value)
        {
            if (float.IsNaN(value)) return 100f;
            return (float)Math.Round(Math.Max(0f, Math.Min(100f, value)), MidpointRounding.AwayFromZero);
        }

        public static int Stacks(float percent, int limit)
        {
            if (limit <= 0) return 0;
            return (int)Math.Round(Normalize(percent) * limit / 100.0, MidpointRounding.AwayFromZero);
        }
    }
}
