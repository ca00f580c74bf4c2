/*
 * Redirects the player's package to the shared store through Harmony patches. Count and deposit
 * calls on the package read and write the store directly. Takes are redirected only inside
 * consumer scopes that raise a thread-local depth counter. Preview scopes swap the package grids
 * for a snapshot of the store so vanilla checks see its stock, and Consume keeps that snapshot in
 * step. Every scope saves its counters in a prefix and puts them back in a finalizer, so nesting
 * and exceptions leave them as they were.
 */
using System.Collections.Generic;
using HarmonyLib;
using System.Reflection;
using System;
using System.Threading;


namespace lordaTix;

internal static class PlayerInventoryPatches
{
    /// <summary>
    /// Per-thread nesting depths. Each is raised by a prefix and set back to the saved value by the
    /// matching finalizer rather than decremented, so an exception cannot leave it raised.
    /// </summary>
    [ThreadStatic] private static int consuming;
    [ThreadStatic] private static int manualResearch;
    [ThreadStatic] private static int previewing;
    /// <summary>
    /// Battle base storages treated like the package while a construction module places items; null
    /// outside that scope.
    /// </summary>
    [ThreadStatic] private static HashSet<StorageComponent> constructionSources;
    internal static bool Enabled => Plugin.Instance != null && Plugin.Instance.Ready;
    private static bool IsConsumer(StorageComponent s)
    {
        return IsPackage(s) || Enabled && constructionSources != null && constructionSources.Contains(s);
    }
    private static bool IsPackage(StorageComponent s)
    {
        return Enabled && s == GameMain.mainPlayer?.package;
    }
    private static int Consume(StorageComponent storage, int item, int requested)
    {
        // Inside manual research, items the policy blocks are reported as not available.
        if (manualResearch > 0 && ManualResearchPolicy.Blocked(item)) return 0;
        int taken = StockAccess.Take(Plugin.Instance.State.inventory, item, requested);
        // While previewing, the package shows snapshot grids. Removing the taken amount from them,
        // last grid first, keeps later counts in the same call in step with the store, and an
        // emptied grid falls back to its filter item.
        if (previewing > 0 && taken > 0 && storage?.grids != null)
        {
            int remaining = taken;
            for (int index = storage.grids.Length - 1; index >= 0 && remaining > 0; index--)
            {
                var grid = storage.grids[index];
                if (grid.itemId != item || grid.count <= 0) continue;
                int used = Math.Min(remaining, grid.count);
                grid.count -= used;
                remaining -= used;
                if (grid.count == 0) grid.itemId = grid.filter;
                storage.grids[index] = grid;
            }
        }
        return taken;
    }
    internal static void Collect()
    {
        // Skipped while previewing because the package then holds a snapshot of the store, and
        // collecting it would add the stock to itself again.
        if (!Enabled || previewing > 0) return;
        Player player = GameMain.mainPlayer;
        if (player == null) return;
        InventoryDeposit.Collect(player.package, Plugin.Instance.State.inventory, true, true);
        DeliveryPackage delivery = player.deliveryPackage;
        if (delivery?.grids == null) return;
        // Delivery slots are disabled and set to request nothing and return everything. Each
        // slot's items then move into the store, limited by the store's room.
        delivery.enable = false;
        for (int index = 0; index < delivery.grids.Length; index++)
        {
            var grid = delivery.grids[index];
            grid.requireCount = 0;
            grid.recycleCount = int.MaxValue;
            delivery.grids[index] = grid;
            int count = (int)Math.Min(Math.Max(0, grid.count), Plugin.Instance.State.inventory.Room(grid.itemId));
            if (count <= 0 || grid.itemId <= 0) continue;
            int item = grid.itemId, inc = 0;
            delivery.TakeItemFromGrid(index, ref item, ref count, out inc);
            if (count > 0 && item > 0) Plugin.Instance.State.inventory.Add(item, count);
        }
    }
    private static StorageComponent.GRID[] Snapshot(int minimum, bool safeTotal = false)
    {
        Inventory inventory = Plugin.Instance.State.inventory;
        List<StorageComponent.GRID> grids = new List<StorageComponent.GRID>();
        foreach (int item in inventory.ItemIds)
        {
            long count = inventory.Count(item);
            if (count <= 0L) continue;
            if (safeTotal) count = StockAccess.SafePreviewCount(count, inventory.KindCount);
            grids.Add(new StorageComponent.GRID { itemId = item, count = (int)Math.Min(int.MaxValue, count), stackSize = int.MaxValue });
        }
        // Builds one grid per stocked item with an unlimited stack size, padded to at least
        // minimum so the package never appears smaller. safeTotal caps counts so vanilla sums over
        // the grids stay within int.
        var result = new StorageComponent.GRID[Math.Max(minimum, grids.Count)];
        grids.CopyTo(result);
        return result;
    }
    [HarmonyPatch(typeof(UIInventoryWindow), "_OnOpen")]
    private static class OpenWindow
    {
        private static void Postfix()
        {
            if (Enabled)
            {
                // Folds package and delivery items into the store before the sync, so the window
                // opens on the full stock.
                Collect();
                Plugin.Instance.SyncInventory();
            }
        }
    }
    [HarmonyPatch(typeof(UIInventoryWindow), "_OnClose")]
    private static class CloseWindow
    {
        private static void Postfix()
        {
            Plugin.Instance?.SyncInventory();
        }
    }
    [HarmonyPatch(typeof(UIBlueprintInspector), "_OnUpdate")]
    private static class BlueprintStock
    {
        private static void Prefix(UIBlueprintInspector __instance)
        {
            // Forces the inspector to re-read package counts on every update during a paste, so
            // counts taken from the store stay current.
            if (Enabled && __instance.usage == UIBlueprintInspector.EUsage.BlueprintPaste) __instance.OnPlayerPackageChange();
        }
    }
    [HarmonyPatch(typeof(StorageComponent), nameof(StorageComponent.GetItemCount), new[] { typeof(int) }, new[] { ArgumentType.Normal })]
    private static class Count
    {
        private static bool Prefix(StorageComponent __instance, int itemId, ref int __result)
        {
            // During a preview the snapshot grids answer, since Consume keeps them reduced.
            // Otherwise the store's total is reported, capped at int.MaxValue.
            if (!IsPackage(__instance) || previewing > 0) return true;
            __result = (int)Math.Min(int.MaxValue, Plugin.Instance.State.inventory.Count(itemId));
            return false;
        }
    }
    [HarmonyPatch(typeof(StorageComponent), nameof(StorageComponent.GetItemCount), new[] { typeof(int), typeof(int) }, new[] { ArgumentType.Normal, ArgumentType.Out })]
    private static class CountWithInc
    {
        private static bool Prefix(StorageComponent __instance, int itemId, out int inc, ref int __result)
        {
            // Package items are always reported with no spray points.
            inc = 0;
            if (!IsPackage(__instance) || previewing > 0) return true;
            __result = (int)Math.Min(int.MaxValue, Plugin.Instance.State.inventory.Count(itemId));
            return false;
        }
    }
    [HarmonyPatch(typeof(PlayerPackageUtility), nameof(PlayerPackageUtility.GetPackageItemCount))]
    private static class UtilityCount
    {
        private static bool Prefix(PlayerPackageUtility __instance, int itemId, ref int __result)
        {
            if (!Enabled || __instance.player != GameMain.mainPlayer) return true;
            __result = (int)Math.Min(int.MaxValue, Plugin.Instance.State.inventory.Count(itemId));
            return false;
        }
    }
    [HarmonyPatch(typeof(MechaLab), nameof(MechaLab.ManageSupply))]
    private static class ManualResearchScope
    {
        private static void Prefix(out int __state)
        {
            // Raised for the whole ManageSupply call so Consume can refuse blocked items to manual
            // research; ManageSupply also opens a consume scope.
            __state = manualResearch;
            if (Enabled) manualResearch++;
        }
        private static Exception Finalizer(int __state, Exception __exception)
        {
            manualResearch = __state;
            return __exception;
        }
    }
    [HarmonyPatch]
    private static class ConsumeScope
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(MechaForge), nameof(MechaForge.AddTask));
            yield return AccessTools.Method(typeof(MechaLab), nameof(MechaLab.ManageSupply));
            yield return AccessTools.Method(typeof(Player), nameof(Player.TakeItemFromPlayer));
            yield return AccessTools.Method(typeof(PlayerAction_Build), "DoUpgradeObject");
            yield return AccessTools.Method(typeof(PlayerAction_Inspect), nameof(PlayerAction_Inspect.GameTick));
            yield return AccessTools.Method(typeof(BuildTool_Reform), nameof(BuildTool_Reform.ConsumeItemsAndRegisterStats));
            yield return AccessTools.Method(typeof(BuildTool_Reform), nameof(BuildTool_Reform.RemoveBasePit));
            yield return AccessTools.Method(typeof(BuildTool_BlueprintPaste), "DetermineReforms");
            yield return AccessTools.Method(typeof(UIMechaMatsGroup), "OnTransferItemClick");
            yield return AccessTools.Method(typeof(UIMechaMatsGroup), "OnTransferHalfClick");
            yield return AccessTools.Method(typeof(UIMechaMatsGroup), "OnTransferAllClick");
            yield return AccessTools.Method(typeof(UIControlPanelObjectEntry), "ReplenishItems");
            yield return AccessTools.Method(typeof(UITurretWindow), "OnHandFillAmmoButtonClick");
            yield return AccessTools.Method(typeof(PlanetFactory), nameof(PlanetFactory.EntityFastFillIn));
            yield return AccessTools.Method(typeof(Mecha), nameof(Mecha.ReplenishHangar));
            yield return AccessTools.Method(typeof(Mecha), nameof(Mecha.AutoReplenishWarper));
            // The building tools each have their own CreatePrebuilds, so each tool type gets one
            // entry.
            foreach (Type type in new[] { typeof(BuildTool_Click), typeof(BuildTool_Path), typeof(BuildTool_Inserter), typeof(BuildTool_Addon), typeof(BuildTool_BlueprintPaste) })
                yield return AccessTools.Method(type, "CreatePrebuilds");
        }
        private static void Prefix(out int __state)
        {
            __state = consuming;
            // Collecting first moves stray package items into the store, so the redirected takes
            // see them.
            if (Enabled) { Collect(); consuming++; }
        }
        private static Exception Finalizer(int __state, Exception __exception)
        {
            consuming = __state;
            return __exception;
        }
    }
    [HarmonyPatch(typeof(StorageComponent), nameof(StorageComponent.TakeItem), new[] { typeof(int), typeof(int), typeof(int) }, new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
    private static class Take
    {
        private static bool Prefix(StorageComponent __instance, int itemId, int count, out int inc, ref int __result)
        {
            inc = 0;
            // Takes are redirected only inside a consume scope; elsewhere the package keeps its
            // vanilla behaviour. Items taken this way carry no spray points.
            if (!IsConsumer(__instance) || consuming <= 0) return true;
            __result = Consume(__instance, itemId, count);
            return false;
        }
    }
    [HarmonyPatch(typeof(StorageComponent), nameof(StorageComponent.TakeTailItems), new[] { typeof(int), typeof(int), typeof(int), typeof(bool) }, new[] { ArgumentType.Ref, ArgumentType.Ref, ArgumentType.Out, ArgumentType.Normal })]
    private static class TakeTail
    {
        private static bool Prefix(StorageComponent __instance, ref int itemId, ref int count, out int inc)
        {
            inc = 0;
            if (!IsConsumer(__instance) || consuming <= 0) return true;
            count = Consume(__instance, itemId, count);
            // Item id 0 tells the caller nothing was taken.
            if (count == 0) itemId = 0;
            return false;
        }
    }
    [HarmonyPatch(typeof(StorageComponent), nameof(StorageComponent.TakeItemFromGrid))]
    private static class TakePreviewGrid
    {
        private static bool Prefix(StorageComponent __instance, int gridIndex, ref int itemId, ref int count, out int inc)
        {
            inc = 0;
            // Handled only during a preview, when the grids are a snapshot. A bad index, or an
            // item other than the grid's, returns nothing, and count 0 asks for the whole grid.
            if (!IsConsumer(__instance) || consuming <= 0 || previewing <= 0) return true;
            if (gridIndex < 0 || gridIndex >= __instance.grids.Length) { itemId = 0; count = 0; return false; }
            int gridItem = __instance.grids[gridIndex].itemId;
            if (itemId > 0 && itemId != gridItem) { itemId = 0; count = 0; return false; }
            int available = Math.Max(0, __instance.grids[gridIndex].count);
            int requested = count == 0 ? available : Math.Min(count, available);
            count = Consume(__instance, gridItem, requested);
            itemId = count > 0 ? gridItem : 0;
            return false;
        }
    }
    [HarmonyPatch(typeof(StorageComponent), nameof(StorageComponent.TakeTailItemsByIncTable))]
    private static class TakeFoundationTable
    {
        private static bool Prefix(StorageComponent __instance, int itemId, ref int count, ref int[] incTable, ref bool __result)
        {
            if (!IsConsumer(__instance) || consuming <= 0) return true;
            if (itemId <= 0 || incTable == null) { count = 0; __result = false; return false; }
            // Only the first table entry is used as the amount wanted, and it is lowered by what
            // was taken. The call succeeds only when no entry stays positive: [5, 0] with 3 taken
            // leaves [2, 0] and returns false.
            int requested = incTable.Length == 0 ? 0 : Math.Max(0, incTable[0]);
            count = Consume(__instance, itemId, requested);
            if (incTable != null && incTable.Length > 0) incTable[0] -= count;
            __result = true;
            if (incTable != null) foreach (int remaining in incTable) if (remaining > 0) { __result = false; break; }
            return false;
        }
    }
    [HarmonyPatch]
    private static class Deposits
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(StorageComponent), nameof(StorageComponent.AddItemStacked));
            yield return AccessTools.Method(typeof(StorageComponent), nameof(StorageComponent.AddItem), new[] { typeof(int), typeof(int), typeof(int), typeof(int).MakeByRefType(), typeof(bool) });
            yield return AccessTools.Method(typeof(StorageComponent), nameof(StorageComponent.AddItem), new[] { typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int).MakeByRefType() });
        }
        private static bool Prefix(StorageComponent __instance, int itemId, int count, int inc, ref int remainInc, ref int __result)
        {
            // Deposits to the package go into the store, up to its room, whether or not a scope is
            // open.
            if (!IsPackage(__instance) || itemId <= 0 || count <= 0) return true;
            int added = (int)Math.Min(count, Plugin.Instance.State.inventory.Room(itemId));
            Plugin.Instance.State.inventory.Add(itemId, added);
            __result = added;
            // The spray points the caller keeps belong to the items not added: count 10, inc 20,
            // added 4 gives SplitInc 8 and remainInc 12.
            remainInc = inc - Rules.SplitInc(count, Math.Max(0, inc), added);
            return false;
        }
    }
    /// <summary>
    /// Values a construction scope must put back in its finalizer, including the inventory whose
    /// lock it holds.
    /// </summary>
    private sealed class ConstructionState
    {
        internal HashSet<StorageComponent> sources;
        internal int consume, preview;
        internal Inventory inventory;
        internal readonly List<PreviewState> stores = new List<PreviewState>();
    }
    [HarmonyPatch(typeof(ConstructionModuleComponent), nameof(ConstructionModuleComponent.PlaceItems))]
    private static class ConstructionInventory
    {
        private static void Prefix(ConstructionModuleComponent __instance, PlanetFactory factory, Player player, out ConstructionState __state)
        {
            __state = null;
            // A mecha module (entityId 0) is handled only for the main player; a battle base
            // module uses its storage chain.
            if (!Enabled || factory == null || (__instance.entityId == 0 && player != GameMain.mainPlayer)) return;
            // Collected under the store's lock, so it waits while another thread's scope shows the
            // store in the package.
            lock (Plugin.Instance.State.inventory) Collect();
            var storages = new List<StorageComponent>();
            if (__instance.entityId == 0) storages.Add(player.package);
            else
            {
                var battleBases = factory.defenseSystem?.battleBases;
                int baseId = __instance.battleBaseId;
                if (battleBases == null || baseId <= 0 || baseId >= battleBases.buffer.Length) return;
                var first = battleBases.buffer[baseId]?.storage?.topStorage;
                var seen = new HashSet<StorageComponent>();
                // Walks from the top storage through previousStorage; the seen set stops the walk
                // if the chain loops back.
                for (var store = first; store != null && seen.Add(store); store = store.previousStorage) storages.Add(store);
            }
            if (storages.Count == 0 || storages[0] == null) return;
            var saved = new ConstructionState { sources = constructionSources, consume = consuming, preview = previewing, inventory = Plugin.Instance.State.inventory };
            // The store's lock is held from here until the finalizer, so another thread running
            // this patch waits while the grids are swapped.
            Monitor.Enter(saved.inventory);
            __state = saved;
            constructionSources = new HashSet<StorageComponent>(storages);
            consuming++; previewing++;
            for (int index = 0; index < storages.Count; index++)
            {
                var store = storages[index];
                saved.stores.Add(new PreviewState { package = store, grids = store.grids, size = store.size });
                // Only the first storage shows the stock, capped so totals across grids fit in
                // int. The others get empty grids of their own size, so each item is counted once.
                store.grids = index == 0 ? Snapshot(store.size, true) : new StorageComponent.GRID[store.size];
                store.size = store.grids.Length;
                store.ResetOptimizationFlags();
            }
        }
        private static Exception Finalizer(ConstructionState __state, Exception __exception)
        {
            if (__state != null)
            {
                // Grids are restored inside try, so the counters and the lock are reset in finally
                // even if a restore throws.
                try
                {
                    foreach (var store in __state.stores) { store.package.grids = store.grids; store.package.size = store.size; store.package.ResetOptimizationFlags(); }
                }
                finally
                {
                    constructionSources = __state.sources;
                    consuming = __state.consume;
                    previewing = __state.preview;
                    Monitor.Exit(__state.inventory);
                }
            }
            return __exception;
        }
    }
    private sealed class PreviewState
    {
        internal StorageComponent package;
        internal StorageComponent.GRID[] grids;
        internal int size;
        /// <summary>
        /// depth holds the previewing value from before a preview scope; construction scopes save
        /// their counters in ConstructionState instead.
        /// </summary>
        internal int depth;
    }
    [HarmonyPatch]
    private static class CraftPreview
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(BuildTool), "_GameTick");
            yield return AccessTools.Method(typeof(BuildTool_Reform), nameof(BuildTool_Reform.RemoveBasePit));
            yield return AccessTools.Method(typeof(PlanetFactory), nameof(PlanetFactory.EntityFastFillIn));
            yield return AccessTools.Method(typeof(MechaForge), nameof(MechaForge.TryAddTask));
            yield return AccessTools.Method(typeof(MechaForge), nameof(MechaForge.TryTaskWithTestPackage));
        }
        private static void Prefix(out PreviewState __state)
        {
            __state = null;
            if (!Enabled) return;
            Collect();
            var package = GameMain.mainPlayer.package;
            // Saves the real grids and size, shows the snapshot and raises previewing, so counts
            // read the snapshot and Collect stays off.
            __state = new PreviewState { package = package, grids = package.grids, size = package.size, depth = previewing };
            package.grids = Snapshot(package.size); package.size = package.grids.Length; previewing++;
        }
        private static Exception Finalizer(PreviewState __state, Exception __exception)
        {
            // Puts back the real grids and previewing even when the patched call threw.
            if (__state != null) { __state.package.grids = __state.grids; __state.package.size = __state.size; previewing = __state.depth; __state.package.ResetOptimizationFlags(); }
            return __exception;
        }
    }
    [HarmonyPatch]
    private static class BuildPreview
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(BuildTool_BlueprintPaste), "DetermineReforms");
            foreach (Type type in new[] { typeof(BuildTool_Click), typeof(BuildTool_Path), typeof(BuildTool_Inserter), typeof(BuildTool_Addon), typeof(BuildTool_BlueprintPaste) })
                yield return AccessTools.Method(type, "CheckBuildConditions");
        }
        private static void Prefix(ref StorageComponent ___tmpPackage, out PreviewState __state)
        {
            __state = null;
            if (!Enabled) return;
            Collect();
            var package = GameMain.mainPlayer.package;
            __state = new PreviewState { package = package, grids = package.grids, size = package.size, depth = previewing };
            var previewGrids = package.grids = Snapshot(package.size);
            package.size = previewGrids.Length; previewing++;
            // The tool's scratch package gets its own copy of the snapshot, so changes made to it
            // do not alter the package's snapshot.
            if (___tmpPackage == null) ___tmpPackage = new StorageComponent(previewGrids.Length);
            ___tmpPackage.grids = (StorageComponent.GRID[])previewGrids.Clone(); ___tmpPackage.size = previewGrids.Length; ___tmpPackage.ResetOptimizationFlags();
        }
        private static Exception Finalizer(PreviewState __state, Exception __exception)
        {
            if (__state != null) { __state.package.grids = __state.grids; __state.package.size = __state.size; previewing = __state.depth; __state.package.ResetOptimizationFlags(); }
            return __exception;
        }
    }
}
