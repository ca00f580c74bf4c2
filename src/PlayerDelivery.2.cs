/*
 * Works slot by slot under a lock on the package: it first pushes any surplus into the Inventory,
 * then rereads the slot and pulls back any shortage.
 */
using System;

namespace lordaTix;

static class PlayerDelivery
{
    /// <summary>
    /// Rebalances the vanilla mecha supply slots without transferring delivery inc.
    /// Excess material goes to the dimensional inventory, shortages are withdrawn, and
    /// recycle demands and free slots are left untouched.
    /// </summary>
    internal static long Transfer(DeliveryPackage package, Inventory inventory)
    {
        if (package?.grids == null || !package.unlockedAndEnabled) return 0;
        long total = 0;
        lock (package)
        {
            for (var index = 0; index < package.grids.Length; index++)
            {
                if (!package.IsGridActive(index)) continue;
                var grid = package.grids[index];
                var item = grid.itemId;
                if (item <= 0 || grid.count < 0 || LDB.items.Select(item) is null) continue;
                // require is the requested count capped at the slot's modified stack size.
                // notSupply is the larger of that and recycleCount, so only count above both
                // counts as surplus.
                var require = Math.Max(0, Math.Min(grid.clampedRequireCount, grid.stackSizeModified));
                var notSupply = Math.Max(require, Math.Max(0, grid.recycleCount));
                // A negative ordered value is already promised out and lowers what is available;
                // e.g. count 50, ordered -10, require 30 gives excess 10, further capped by
                // inventory room.
                var available = (long)grid.count + Math.Min(0, grid.ordered);
                var excess = (int)Math.Min(inventory.Room(item), Math.Max(0, available - notSupply));
                if (excess > 0)
                {
                    var actual = item;
                    var actualCount = excess;
                    package.TakeItemFromGrid(index, ref actual, ref actualCount, out _);
                    // The take counts only if TakeItemFromGrid handed back the same item with a
                    // positive count.
                    if (actual == item && actualCount > 0)
                    {
                        inventory.Add(item, actualCount);
                        total += actualCount;
                    }
                }

                // Reread because TakeItemFromGrid changed the slot; positive ordered values are
                // incoming and reduce the shortage.
                grid = package.grids[index];
                var projected = (long)grid.count + Math.Max(0, grid.ordered);
                // Clamped to int range before the cast; the Withdraw callback places the withdrawn
                // amount into this same slot with zero inc.
                var shortage = (int)Math.Min(int.MaxValue, Math.Max(0, require - projected));
                if (shortage > 0)
                    total += inventory.Withdraw(item, shortage, n =>
                        package.AddItem(index, item, n, 0, out _));
            }
        }

        return total;
    }
}
