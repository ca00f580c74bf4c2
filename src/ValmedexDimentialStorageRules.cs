/*
 * Pure helpers behind the shared store's limits and labels. Slot positions and short count labels
 * come from GridLayout. FleetResupply hands out one fighter only when the vanilla path found none.
 * ProductionLimit turns stack-count settings into per-item ceilings, where -1 means no ceiling,
 * and Room and AllProductsOverLimit read those ceilings.
 */
using System.Globalization;
using System;
using System.Collections.Generic;

namespace lordaTix;

internal sealed class SprayPlan
{
    internal int points;
    internal readonly List<SprayDebit> debits = new List<SprayDebit>();
}

internal static class GridLayout
{
    /// <summary>
    /// The thousands part must equal type, the hundreds digit is a 1-based row and the last two
    /// digits a 1-based column, within 8 rows by 14 columns; anything else gives -1. Example: 2305
    /// with type 2 gives row 2, column 4, index 32.
    /// </summary>
    internal static int Index(int gridIndex, int type)
    {
        if (gridIndex < 1101 || gridIndex / 1000 != type) return -1;
        int row = gridIndex % 1000 / 100 - 1, column = gridIndex % 100 - 1;
        return row < 0 || row >= 8 || column < 0 || column >= 14 ? -1 : row * 14 + column;
    }

    internal static string Amount(long count)
    {
        if (count <= 0L) return "";
        if (count < 1000L) return count.ToString(CultureInfo.InvariantCulture);
        string[] suffixes = { "K", "M", "B", "T", "Qa", "Qi" };
        double value = count / 1000d;
        int suffix = 0;
        while (value >= 1000d && suffix < suffixes.Length - 1) { value /= 1000d; suffix++; }
        // Catches values that round up to the next unit. For example, 999,960 becomes 999.96,
        // which would print as 1000K, so the label moves on to 1M.
        if (Math.Round(value, 1) >= 1000d && suffix < suffixes.Length - 1) { value /= 1000d; suffix++; }
        return value.ToString("0.#", CultureInfo.InvariantCulture) + suffixes[suffix];
    }
}

internal static class FleetResupply
{
    internal static int Take(Inventory inventory, int item, int requested, int vanillaCount, bool space)
    {
        // Steps in only when vanilla found none of a single requested item, and only for fighters
        // whose space flag matches.
        if (requested != 1 || vanillaCount != 0) return 0;
        ItemProto proto = LDB.items.Select(item);
        return proto?.isFighter == true && proto.isSpaceCraft == space
            ? inventory.Withdraw(item, 1, n => n)
            : 0;
    }
}

internal static class ProductionLimit
{
    internal static long Maximum(int item, int buildingStacks, int matrixStacks, string overrides, int allStacks)
    {
        ItemProto p = LDB.items.Select(item);
        if (p == null) return -1L;
        int stacks;
        // A per-item override wins. Otherwise matrices use matrixStacks, and building-grid items,
        // ammo and fighters use buildingStacks when that is 0 or more; everything else uses
        // allStacks. Example: 10 stacks of stack size 100 gives 1000.
        if (!ItemStackLimits.TryGet(overrides, p, out stacks))
        {
            stacks = allStacks;
            if (p.Type == EItemType.Matrix && matrixStacks >= 0) stacks = matrixStacks;
            else if (p.Type != EItemType.Matrix && buildingStacks >= 0 && (GridLayout.Index(p.GridIndex, 2) >= 0 || p.AmmoType != EAmmoType.None || p.isFighter)) stacks = buildingStacks;
        }
        return stacks < 0 ? -1L : (long)stacks * Math.Max(0, p.StackSize);
    }

    internal static long Room(Inventory inventory, int item, int stacks, int matrixStacks = -1, string overrides = "", int allStacks = 10)
    {
        long limit = Maximum(item, stacks, matrixStacks, overrides, allStacks);
        // With no ceiling this is the store's own room. Otherwise room is cut to what remains
        // below the ceiling and never goes negative: a limit of 1000 with 1200 stored gives 0.
        return limit < 0 ? inventory.Room(item) : Math.Min(inventory.Room(item), Math.Max(0L, limit - inventory.Count(item)));
    }

    internal static bool MultipleProducts(int[] products)
    {
        int first = 0;
        if (products != null) foreach (int item in products)
        {
            if (item <= 0) continue;
            if (first == 0) first = item;
            else if (item != first) return true;
        }
        return false;
    }

    internal static bool AllProductsOverLimit(Inventory inventory, int[] products, int buildings, int matrices, string overrides, int all)
    {
        foreach (int item in products)
        {
            if (item <= 0) continue;
            long limit = Maximum(item, buildings, matrices, overrides, all);
            // An unlimited product, or one at or under a positive ceiling, lets production go on.
            // A ceiling of 0 always counts as over, and a list with no positive ids gives true.
            if (limit < 0 || (limit > 0 && inventory.Count(item) <= limit)) return false;
        }
        return true;
    }
}

internal sealed class SensorSetting
{
    internal SensorMode mode;
    internal int item;
}
