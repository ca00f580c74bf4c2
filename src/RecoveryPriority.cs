/*
 * Classifies a recipe into a recovery rank, where lower numbers come first. The order is several
 * distinct products, no inputs, an output that is also an input in a smaller amount, a rare input,
 * then everything else. Recipe never returns Mining, which is the highest value. The rare set
 * holds fixed item IDs plus the mining item of each vein with ID 8 or above, and it is rebuilt
 * when the vein table reference changes.
 */
using System.Collections.Generic;

namespace lordaTix
{
    internal static class RecoveryPriority
    {
        internal const int MultipleOutputs = 0, Unlimited = 1, SelfProducing = 2, Rare = 3, Normal = 4, Mining = 5;
        private static readonly HashSet<int> rareItems = new HashSet<int>();
        private static VeinProto[] veins;
        private static void EnsureRareItems()
        {
            VeinProto[] current = LDB.veins?.dataArray;
            if (current == veins && rareItems.Count > 0) return;
            veins = current; rareItems.Clear();
            foreach (int item in new[] { 1011, 1012, 1013, 1014, 1015, 1016, HydrogenPolicy.ItemId }) rareItems.Add(item);
            if (current != null) foreach (VeinProto vein in current) if (vein != null && vein.ID >= 8 && vein.MiningItem > 0) rareItems.Add(vein.MiningItem);
        }
        internal static int Recipe(RecipeExecuteData recipe)
        {
            if (recipe?.products == null || recipe.productCounts == null || recipe.requires == null || recipe.requireCounts == null) return Normal;
            int product = 0;
            // Repeats of the same product do not count: products A and B with positive counts give
            // MultipleOutputs, while A and A do not.
            for (int i = 0; i < recipe.products.Length && i < recipe.productCounts.Length; i++) if (recipe.products[i] > 0 && recipe.productCounts[i] > 0) { if (product > 0 && product != recipe.products[i]) return MultipleOutputs; product = recipe.products[i]; }
            bool hasRequirement = false;
            for (int i = 0; i < recipe.requires.Length && i < recipe.requireCounts.Length; i++) if (recipe.requires[i] > 0 && recipe.requireCounts[i] > 0) { hasRequirement = true; break; }
            if (!hasRequirement) for (int i = 0; i < recipe.products.Length && i < recipe.productCounts.Length; i++) if (recipe.products[i] > 0 && recipe.productCounts[i] > 0) return Unlimited;
            // SelfProducing needs a net gain: requiring 1 of X and producing 2 of X qualifies,
            // while 2 and 2 does not.
            for (int i = 0; i < recipe.products.Length && i < recipe.productCounts.Length; i++) { int item = recipe.products[i]; long required = 0, produced = 0; for (int j = 0; j < recipe.requires.Length && j < recipe.requireCounts.Length; j++) if (recipe.requires[j] == item) required += recipe.requireCounts[j]; if (required <= 0) continue; for (int j = 0; j < recipe.products.Length && j < recipe.productCounts.Length; j++) if (recipe.products[j] == item) produced += recipe.productCounts[j]; if (produced > required) return SelfProducing; }
            EnsureRareItems();
            // This check ignores requireCounts, so an input listed with a zero count still makes
            // the recipe Rare.
            foreach (int input in recipe.requires) if (rareItems.Contains(input)) return Rare;
            return Normal;
        }
    }
}
