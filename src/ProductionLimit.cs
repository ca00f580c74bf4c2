/*
 * Computes how much of an item automatic recovery may hold in the Inventory, as a stack count
 * times the item's StackSize. Maximum picks the stack count, Room turns it into remaining space,
 * and AllProductsOverLimit checks every product of a recipe.
 */
using System;
using System.Linq;

namespace lordaTix;

internal static class ProductionLimit
{
    internal static long Maximum(int item, int buildingStacks, int matrixStacks, string overrides, int allStacks)
    {
        var proto = LDB.items.Select(item);
        if (proto is null) return -1;
        // A per-item override wins. Otherwise matrix items use matrixStacks, and items with a
        // type-2 grid slot, an ammo type or the fighter flag use buildingStacks; either falls back
        // to allStacks when negative.
        if (!ItemStackLimits.TryGet(overrides, proto, out var stacks))
        {
            stacks = allStacks;
            if (proto.Type == EItemType.Matrix && matrixStacks >= 0) stacks = matrixStacks;
            else if (proto.Type != EItemType.Matrix && buildingStacks >= 0 &&
                     (GridLayout.Index(proto.GridIndex, 2) >= 0 || proto.AmmoType != EAmmoType.None || proto.isFighter))
                stacks = buildingStacks;
        }

        // A negative stack count means no cap (-1); e.g. 20 stacks with StackSize 100 gives 2000.
        return stacks < 0 ? -1 : (long)stacks * Math.Max(0, proto.StackSize);
    }

    internal static long Room(Inventory inventory, int item, int stacks, int matrixStacks = -1, string overrides = "",
        int allStacks = 10)
    {
        var maximum = Maximum(item, stacks, matrixStacks, overrides, allStacks);
        // With a cap, room is the smaller of the inventory's room and what remains below the cap,
        // never negative.
        return maximum < 0
            ? inventory.Room(item)
            : Math.Min(inventory.Room(item), Math.Max(0, maximum - inventory.Count(item)));
    }

    /// <summary>
    /// True only when at least two different positive item ids appear.
    /// </summary>
    internal static bool MultipleProducts(int[] products)
    {
        if (products == null) return false;
        var found = 0;
        foreach (var item in products)
            if (item > 0)
            {
                if (found == 0) found = item;
                else if (item != found) return true;
            }

        return false;
    }

    internal static bool AllProductsOverLimit(Inventory inventory, int[] products, int buildings, int matrices,
        string overrides, int all)
    {
        foreach (var item in products)
        {
            if (item <= 0) continue;
            var max = Maximum(item, buildings, matrices, overrides, all);
            // One uncapped product, or one whose positive cap is not yet exceeded, keeps the
            // result false; a cap of 0 always counts as over.
            if (max < 0 || max > 0 && inventory.Count(item) <= max) return false;
        }

        return true;
    }
}
