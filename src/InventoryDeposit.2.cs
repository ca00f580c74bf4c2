/*
 * Moves items from a storage component's grids into the shared Inventory, capping each grid by the
 * inventory's room for that item, and returns the total moved. The whole pass holds a lock on the
 * package. Rules.SplitInc carries off the matching share of proliferator inc. Emptied grids fall
 * back to their filter, and change notifications fire only when something moved.
 */
using System;

namespace lordaTix;

static class InventoryDeposit
{
    internal static long Collect(StorageComponent package, Inventory inventory, bool enabled, bool allItems = false)
    {
        if (!enabled || package?.grids == null) return 0;
        long total = 0;
        lock (package)
        {
            for (var i = 0; i < package.size && i < package.grids.Length; i++)
            {
                var grid = package.grids[i];
                if (grid.itemId <= 0 || grid.count <= 0) continue;
                var proto = LDB.items.Select(grid.itemId);
                // Unless allItems is set, an item is taken only if its GridIndex decodes to a
                // type-1 slot in GridLayout.Index.
                if (!allItems && (proto is null || GridLayout.Index(proto.GridIndex, 1) < 0))
                    continue;
                var amount = (int)Math.Min(grid.count, inventory.Room(grid.itemId));
                if (amount <= 0) continue;
                var item = grid.itemId;
                // Inc is split before count is reduced, because SplitInc needs the pre-take count;
                // e.g. count 10, inc 25, amount 4 removes 25/10*4 + max(0, 5-6) = 8 inc.
                grid.inc -= Rules.SplitInc(grid.count, Math.Max(0, grid.inc), amount);
                grid.count -= amount;
                if (grid.count == 0)
                {
                    // An emptied grid keeps its filter item as itemId, and stackSize is cleared
                    // only when there is no filter.
                    grid.itemId = grid.filter;
                    grid.inc = 0;
                    if (grid.filter == 0) grid.stackSize = 0;
                }

                package.grids[i] = grid;
                inventory.Add(item, amount);
                total += amount;
            }

            if (total > 0)
            {
                package.ResetOptimizationFlags();
                package.NotifyStorageChange();
            }
        }

        return total;
    }
}
