/*
 * Balances each active delivery slot against the shared inventory. Stock above the slot's reserve
 * is taken out, then the slot is topped up to its desired count. The return value is the total
 * number of items moved in both directions.
 */
using System;

namespace lordaTix
{
    internal static class PlayerDelivery
    {
        internal static long Transfer(DeliveryPackage package, Inventory inventory)
        {
            if (package?.grids == null || !package.unlockedAndEnabled) return 0;
            long total = 0;
            lock (package) for (int index = 0; index < package.grids.Length; index++)
            {
                if (!package.IsGridActive(index)) continue;
                var grid = package.grids[index]; int item = grid.itemId;
                if (item <= 0 || grid.count < 0 || LDB.items.Select(item) == null) continue;
                int desired = Math.Max(0, Math.Min(grid.clampedRequireCount, grid.stackSizeModified)), reserve = Math.Max(desired, Math.Max(0, grid.recycleCount));
                long live = grid.count + Math.Min(0, grid.ordered);
                // Negative orders lower live stock: count 150, ordered -20, desired 100 and
                // recycle 50 give reserve 100 and excess 30, capped by inventory room.
                int excess = (int)Math.Min(inventory.Room(item), Math.Max(0L, live - reserve));
                if (excess > 0) { int requested = item, count = excess, inc; package.TakeItemFromGrid(index, ref requested, ref count, out inc); if (requested == item && count > 0) { inventory.Add(item, count); total += count; } }
                grid = package.grids[index]; long stock = grid.count + Math.Max(0, grid.ordered);
                // The grid is re-read after the take, and positive orders count as stock, so count
                // 40 with 10 ordered and desired 100 needs 50.
                int need = (int)Math.Min(2147483647, Math.Max(0L, desired - stock));
                if (need > 0) total += inventory.Withdraw(item, need, n => { int ignored; return package.AddItem(index, item, n, 0, out ignored); });
            }
            return total;
        }
    }
}
