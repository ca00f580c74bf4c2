/*
 * Finds items produced by research-type recipes and returns whole lots of them from a shared
 * buffer to an inventory. The product set is cached against the recipe array it was built from and
 * is rebuilt when that array reference changes; Reset drops the cache.
 */
using System.Collections.Generic;

namespace lordaTix;

#pragma warning disable CS0618
internal static class ManualResearchPolicy
{
    private static RecipeProto[] recipeTable;
    private static readonly HashSet<int> products = new HashSet<int>();
    private static readonly List<int> returnItems = new List<int>();

    internal static void Reset()
    {
        recipeTable = null;
        products.Clear();
        returnItems.Clear();
    }

    internal static bool Blocked(int item)
    {
        if (item <= 0) return false;
        var table = LDB.recipes?.dataArray;
        if (table == null) return false;
        if (table != recipeTable)
        {
            products.Clear();
            foreach (var recipe in table)
                if (recipe != null && recipe.Type == ERecipeType.Research && recipe.Results != null)
                    foreach (var result in recipe.Results) if (result > 0) products.Add(result);
            recipeTable = table;
        }
        return products.Contains(item);
    }

    internal static void Reclaim(ItemBundle buffer, Inventory inventory)
    {
        if (buffer == null || buffer.items == null || inventory == null) return;
        returnItems.Clear();
        // Keys are gathered first so that Alter runs only after enumeration of buffer.items has
        // finished.
        foreach (var entry in buffer.items)
            if (entry.Value >= 3600 && Blocked(entry.Key)) returnItems.Add(entry.Key);
        foreach (var item in returnItems)
        {
            lock (inventory)
            {
                // Example: a count of 8000 with room for 1 gives min(2, 1) = 1, so 3600 leaves the
                // buffer and one item enters the inventory.
                var n = (int)System.Math.Min(buffer.GetCount(item) / 3600, inventory.Room(item));
                if (n > 0) { buffer.Alter(item, -n * 3600); inventory.Add(item, n); }
            }
        }
        returnItems.Clear();
    }
}
