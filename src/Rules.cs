/*
 * Integer helpers for missing counts, station order arithmetic and proliferator inc points, plus
 * GridLayout, which decodes item grid indices and formats large counts compactly.
 */
using System;
using System.Globalization;

namespace lordaTix;

static class Rules
{
    internal static int Missing(int count, int needed) => count >= 0 && needed > count ? needed - count : 0;

    internal static int SplitInc(int count, int inc, int amount)
    {
        // The amount must lie between 1 and count, and inc must not be negative.
        if (count <= 0 || inc < 0 || amount <= 0 || amount > count) throw new ArgumentOutOfRangeException();
        var left = count - amount;
        // The taken amount gets its even share of inc plus any remainder the items left behind
        // can't hold; e.g. count 10, inc 25, amount 8 gives 16 + max(0, 5-2) = 19, leaving 6 inc
        // on 2 items.
        return checked(inc / count * amount + Math.Max(0, inc % count - left));
    }

    /// <summary>
    /// Negative orders are outgoing and reduce what is available, while positive ones are ignored;
    /// e.g. count 100, local -30, remote 20 gives 70.
    /// </summary>
    internal static int StationAvailable(int count, int localOrder, int remoteOrder) =>
        (int)Math.Max(0L, count + Math.Min(0L, localOrder) + Math.Min(0L, remoteOrder));

    /// <summary>
    /// Positive orders are incoming and use up room; a negative count has no room.
    /// </summary>
    internal static int StationRoom(int count, int max, int localOrder, int remoteOrder) => count < 0
        ? 0
        : (int)Math.Max(0L, (long)max - count - Math.Max(0L, localOrder) - Math.Max(0L, remoteOrder));

    internal static int SprayCost(int count, int inc, int level)
    {
        // inc above 10 per item, or any non-positive input, costs nothing.
        if (count <= 0 || level <= 0 || inc < 0 || inc > (long)count * 10) return 0;
        var currentLevel = inc / count;
        var remainder = inc % count;
        // inc/count is the level of every item, and the remainder items sit one level higher; e.g.
        // count 10, inc 15, level 2 gives level 1, remainder 5 and cost 5.
        if (currentLevel >= level) return 0;
        if (currentLevel + 1 >= level) return count - remainder;
        return count;
    }

    internal static int SprayInc(int count, int inc, int level, int charges)
    {
        var needed = SprayCost(count, inc, level);
        var used = Math.Min(needed, Math.Max(0, charges));
        if (used == 0) return inc;
        var currentLevel = inc / count;
        var remainder = inc % count;
        var remainingStacks = count - remainder;
        var firstStacks = Math.Min(used, remainingStacks);
        var secondStacks = used - firstStacks;
        // Items at the lower level are raised first by level - currentLevel each, the rest by one
        // less; e.g. count 10, inc 15, level 2, charges 5 gives 15 + 5 = 20.
        return checked(inc + firstStacks * Math.Max(0, level - currentLevel) +
                       secondStacks * Math.Max(0, level - currentLevel - 1));
    }
}

static class GridLayout
{
    internal static int Index(int gridIndex, int type)
    {
        // gridIndex reads as type*1000 + section*100 + slot, with section 1–8 and slot 1–14; e.g.
        // 1203 with type 1 gives 1*14 + 2 = 16.
        if (gridIndex < 1101 || gridIndex / 1000 != type) return -1;
        var section = gridIndex % 1000 / 100 - 1;
        var slot = gridIndex % 100 - 1;
        return section is < 0 or >= 8 || slot is < 0 or >= 14
            ? -1
            : section * 14 + slot;
    }

    internal static string Amount(long count)
    {
        if (count <= 0) return "";
        if (count < 1000) return count.ToString(CultureInfo.InvariantCulture);
        // Qi is the largest suffix; larger values keep growing the shown number.
        string[] suffix = { "K", "M", "B", "T", "Qa", "Qi" };
        var unit = count / 1000d;
        var index = 0;
        while (unit >= 1000 && index < suffix.Length - 1)
        {
            unit /= 1000;
            index++;
        }

        // Steps up once more when rounding would print 1000; e.g. 999,990 shows 1M instead of
        // 1000K.
        if (Math.Round(unit, 1) >= 1000 && index < suffix.Length - 1)
        {
            unit /= 1000;
            index++;
        }

        return unit.ToString("0.#", CultureInfo.InvariantCulture) + suffix[index];
    }
}
