/*
 * Moves items from a storage component's occupied slots into the shared inventory, each limited by
 * the inventory's room for that item. Items without a grid layout index are skipped unless
 * allItems is set. Emptied slots revert to their filter item with inc cleared, and they lose their
 * stack size only when no filter exists.
 */
namespace lordaTix
{
    internal static class InventoryDeposit
    {
        internal static long Collect(StorageComponent package, Inventory inventory, bool enabled, bool allItems = false)
        {
            if (!enabled || package?.grids == null) return 0;
            long moved = 0;
            lock (package)
            {
                for (int index = 0; index < package.size && index < package.grids.Length; index++)
                {
                    var grid = package.grids[index]; if (grid.itemId <= 0 || grid.count <= 0) continue;
                    var item = LDB.items.Select(grid.itemId); if (!allItems && (item == null || GridLayout.Index(item.GridIndex, 1) < 0)) continue;
                    int amount = (int)System.Math.Min(grid.count, inventory.Room(grid.itemId)); if (amount <= 0) continue;
                    int originalItem = grid.itemId;
                    // Inc is reduced by the share that Rules.SplitInc gives the moved amount,
                    // computed before count changes.
                    grid.inc -= Rules.SplitInc(grid.count, System.Math.Max(0, grid.inc), amount);
                    grid.count -= amount; if (grid.count == 0) { grid.itemId = grid.filter; grid.inc = 0; if (grid.filter == 0) grid.stackSize = 0; }
                    package.grids[index] = grid;
                    inventory.Add(originalItem, amount);
                    moved += amount;
                }
                if (moved > 0) { package.ResetOptimizationFlags(); package.NotifyStorageChange(); }
            }
            return moved;
        }
    }
}
