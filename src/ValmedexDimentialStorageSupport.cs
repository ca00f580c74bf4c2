/*
 * Arithmetic for taking from the shared store and for spreading spray points (inc) over a count:
 * each item holds inc / count points, and inc % count of them hold one more.
 */
using System;

namespace lordaTix;

internal static class StockAccess
{
    internal static int Take(Inventory inventory, int item, int requested)
    {
        return inventory.Withdraw(item, requested, n => n);
    }

    internal static int SafePreviewCount(long count, int kinds)
    {
        // Caps each previewed count at int.MaxValue / (kinds + 1), so summing up to kinds + 1 of
        // them in int cannot overflow; 3 kinds gives 536,870,911.
        return (int)Math.Min(Math.Max(0L, count), int.MaxValue / Math.Max(1L, kinds + 1L));
    }
}

internal static class Rules
{
    internal static int Missing(int count, int needed)
    {
        return count < 0 || needed <= count ? 0 : needed - count;
    }

    internal static int SplitInc(int count, int inc, int amount)
    {
        if (count <= 0 || inc < 0 || amount <= 0 || amount > count) throw new ArgumentOutOfRangeException();
        // Items left behind take the stranded extra points first: count 10, inc 25, amount 8 gives
        // 2*8 + (5 - 2) = 19.
        int complete = inc / count, stranded = inc % count;
        return checked(complete * amount + Math.Max(0, stranded - (count - amount)));
    }

    internal static int StationAvailable(int count, int localOrder, int remoteOrder)
    {
        return (int)Math.Max(0L, count + Math.Min(0L, localOrder) + Math.Min(0L, remoteOrder));
    }

    internal static int StationRoom(int count, int max, int localOrder, int remoteOrder)
    {
        return count < 0 ? 0 : (int)Math.Max(0L, (long)max - count - Math.Max(0L, localOrder) - Math.Max(0L, remoteOrder));
    }

    internal static int SprayCost(int count, int inc, int level)
    {
        if (count <= 0 || level <= 0 || inc < 0 || inc > count * 10L) return 0;
        int existing = inc / count, stranded = inc % count;
        if (existing >= level) return 0;
        // When items are one level short, only the count - stranded items lacking the extra point
        // need a charge: count 10, inc 15, level 2 costs 5.
        return existing + 1 < level ? count : count - stranded;
    }

    internal static int SprayInc(int count, int inc, int level, int charges)
    {
        int cost = Math.Min(SprayCost(count, inc, level), Math.Max(0, charges));
        if (cost == 0) return inc;
        // Items without the extra point are raised first: count 10, inc 15, level 2 adds 5 points
        // for a total of 20.
        int existing = inc / count, stranded = inc % count, room = count - stranded, first = Math.Min(cost, room), second = cost - first;
        return checked(inc + first * Math.Max(0, level - existing) + second * Math.Max(0, level - existing - 1));
    }
}
