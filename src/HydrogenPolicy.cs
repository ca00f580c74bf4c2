/*
 * True only when count exceeds the minimum clamped at zero; a count of 10 against a minimum of 10
 * fails.
 */
using System;

namespace lordaTix
{
    // Public hydrogen accounting: minimum remains protected; everything else is usable.
    internal static class HydrogenPolicy
    {
        internal const int ItemId = 1120;
        internal static bool CanUse(long count, long minimum) => count > Math.Max(0, minimum);
    }
}
