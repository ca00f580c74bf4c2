/*
 * Routes the main player's package through one shared Inventory kept in Plugin.Instance.State,
 * using Harmony patches. Item-count queries on the package return the Inventory total, deposits
 * into it go to the Inventory, and item takes made inside selected game methods draw from it.
 * Thread-static depth counters mark those scopes, and each finalizer puts back the value its
 * prefix saved. Preview patches swap the package's grids for a snapshot of the Inventory and put
 * the real grids back afterwards. Collect runs before most scopes and sweeps the package and the
 * delivery package into the Inventory; the helper classes below handle mecha storages, stack-limit
 * text and research items.
 */
using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;

namespace lordaTix;

internal static class UiText
{
    /// <summary>
    /// Prefers the proto's name field and translates Name only when that field is null or empty.
    /// </summary>
    internal static string ItemName(ItemProto item) => item == null ? null
        : String.IsNullOrEmpty(item.name) ? Localization.Translate(item.Name)
        : item.name;

    /// <summary>
    /// Chooses the first argument only when the Japanese locale is active.
    /// </summary>
    internal static string T(string ja, string en) => Localization.isJAJA ? ja : en;

    /// <summary>
    /// Known Japanese labels get an English form in other locales; any other text comes back
    /// unchanged.
    /// </summary>
    internal static string Label(string text) => text switch
    {
        "次元ストレージ" => T(text, "Dimensional Storage"),
        "閉じる" => T(text, "Close"),
        "アイテム" => T(text, "Items"),
        "施設" => T(text, "Buildings"),
        "通常" => T(text, "Normal"),
        "供給" => T(text, "Supply"),
        "回収" => T(text, "Collect"),
        "出庫" => T(text, "Output"),
        "入庫" => T(text, "Input"),
        "右ドラッグ：取り出し ／ 持ったアイテムをドロップ：入庫" => T(text, "Right-drag: withdraw / Drop held items: deposit"),
        _ => text
    };
}

internal static class HydrogenPolicy
{
    internal const int ItemId = 1120;
    /// <summary>
    /// A negative minimum counts as zero, and the comparison is strict. With minimum 10, a count of
    /// 10 is refused and 11 is allowed. With minimum -5, any count above 0 is allowed.
    /// </summary>
    internal static bool CanUse(long count, long minimum) => count > Math.Max(0L, minimum);
}

internal static class FleetResupply
{
    /// <summary>
    /// Covers only a one-unit request that the game itself could not fill, for a fighter item whose
    /// isSpaceCraft flag matches space. In that case it draws one unit from the Inventory; in every
    /// other case it returns 0.
    /// </summary>
    internal static int Take(Inventory inventory, int item, int requested, int vanillaCount, bool space)
    {
        if (requested != 1 || vanillaCount != 0) return 0;
        var selected = LDB.items.Select(item);
        if (selected == null || !selected.isFighter || selected.isSpaceCraft != space) return 0;
        return inventory.Withdraw(item, 1, n => n);
    }
}

internal static class PlayerInventoryPatches
{
    /// <summary>
    /// Depth counters rather than flags, because the scopes nest (MechaLab.ManageSupply is in both
    /// the research and the consume scope) and each finalizer restores its saved value.
    /// ThreadStatic keeps one thread's scope from affecting game code on another thread.
    /// </summary>
    [ThreadStatic] static int consuming;
    [ThreadStatic] static int manualResearch;
    [ThreadStatic] static int previewing;
    /// <summary>
    /// Non-null only while ConstructionInventory is running; these storages are then handled like
    /// the player package.
    /// </summary>
    [ThreadStatic] static System.Collections.Generic.HashSet<StorageComponent> constructionSources;
    internal static bool Enabled => Plugin.Instance != null && Plugin.Instance.Ready;
    /// <summary>
    /// While a construction module places items, takes from its source storages are redirected in
    /// the same way as takes from the package.
    /// </summary>
    static bool IsConsumer(StorageComponent s) => IsPackage(s)
        || (Enabled && constructionSources != null && constructionSources.Contains(s));
    static bool IsPackage(StorageComponent s) => Enabled && s == GameMain.mainPlayer?.package;
    /// <summary>
    /// Returns the amount drawn from the Inventory. During a preview it also lowers the snapshot
    /// grids by the same amount, working from the last grid back, so later checks in the same call
    /// see the reduced stock. Example: taken 5, grid 2 holding 3 and grid 0 holding 4 of the item:
    /// grid 2 drops to 0 and grid 0 to 2.
    /// </summary>
    static int Consume(StorageComponent storage, int item, int requested)
    {
        // Inside MechaLab.ManageSupply, research result items are never handed out, so the lab
        // gets 0 for them.
        if (manualResearch > 0 && ManualResearchPolicy.Blocked(item)) return 0;
        int taken = StockAccess.Take(Plugin.Instance.State.inventory, item, requested);
        if (previewing > 0 && taken > 0 && storage?.grids != null)
        {
            int left = taken;
            for (int i = storage.grids.Length - 1; i >= 0 && left > 0; i--)
            {
                var grid = storage.grids[i];
                if (grid.itemId != item || grid.count <= 0) continue;
                int n = Math.Min(left, grid.count);
                grid.count -= n;
                left -= n;
                // An emptied grid returns to its filter item, or to 0 when it has no filter.
                if (grid.count == 0) grid.itemId = grid.filter;
                storage.grids[i] = grid;
            }
        }
        return taken;
    }

    /// <summary>
    /// Returns early during a preview, so the snapshot grids are never swept into the Inventory.
    /// For this reason every prefix calls Collect before it raises previewing.
    /// </summary>
    internal static void Collect()
    {
        if (!Enabled || previewing > 0) return;
        var player = GameMain.mainPlayer;
        if (player == null) return;
        InventoryDeposit.Collect(player.package, Plugin.Instance.State.inventory, true, true);
        var delivery = player.deliveryPackage;
        if (delivery?.grids == null) return;
        // The delivery package is switched off. Each grid is set to request nothing and to recycle
        // without limit, and this is written back even for grids that are then skipped.
        delivery.enable = false;
        int takenInc = 0;
        for (int i = 0; i < delivery.grids.Length; i++)
        {
            var grid = delivery.grids[i];
            grid.requireCount = 0;
            grid.recycleCount = int.MaxValue;
            delivery.grids[i] = grid;
            // Moves at most the Inventory's room for the item. Example: grid count 30 with room 12
            // moves 12 and leaves 18 in the grid.
            int inc = (int)Math.Min(Math.Max(0, grid.count), Plugin.Instance.State.inventory.Room(grid.itemId));
            if (inc <= 0 || grid.itemId <= 0) continue;
            int item = grid.itemId;
            delivery.TakeItemFromGrid(i, ref item, ref inc, ref takenInc);
            if (inc > 0 && item > 0) Plugin.Instance.State.inventory.Add(item, inc);
        }
    }

    /// <summary>
    /// Builds grid rows from the Inventory in its ItemIds order, one row per item with a positive
    /// count. Each row has an unlimited stack size and a count clamped to int range. The array is
    /// never shorter than minimum, and any extra slots stay empty.
    /// </summary>
    static StorageComponent.GRID[] Snapshot(int minimum, bool safeTotal = false)
    {
        var inv = Plugin.Instance.State.inventory;
        var rows = new System.Collections.Generic.List<StorageComponent.GRID>();
        foreach (int item in inv.ItemIds)
        {
            long count = inv.Count(item);
            if (count <= 0) continue;
            // Keeps the sum of all row counts under int.MaxValue (see SafePreviewCount).
            if (safeTotal) count = StockAccess.SafePreviewCount(count, inv.KindCount);
            rows.Add(new StorageComponent.GRID { itemId = item, count = (int)Math.Min(int.MaxValue, count), stackSize = int.MaxValue });
        }
        var result = new StorageComponent.GRID[Math.Max(minimum, rows.Count)];
        rows.CopyTo(result);
        return result;
    }

    [HarmonyPatch(typeof(UIInventoryWindow), "_OnOpen")]
    static class OpenWindow
    {
        /// <summary>
        /// Opening the inventory window sweeps the package in first, so the window shows the full
        /// Inventory.
        /// </summary>
        static void Postfix()
        {
            if (!Enabled) return;
            Collect();
            Plugin.Instance.SyncInventory();
        }
    }

    [HarmonyPatch(typeof(UIInventoryWindow), "_OnClose")]
    static class CloseWindow
    {
        /// <summary>
        /// Unlike the open patch, this one syncs whenever a plugin instance exists, even one that
        /// is not Ready.
        /// </summary>
        static void Postfix()
        {
            Plugin.Instance?.SyncInventory();
        }
    }

    [HarmonyPatch(typeof(UIBlueprintInspector), "_OnUpdate")]
    static class BlueprintStock
    {
        /// <summary>
        /// In paste mode the inspector is told on every update that the package changed, so its
        /// item counts follow the Inventory.
        /// </summary>
        static void Prefix(UIBlueprintInspector __instance)
        {
            if (Enabled && __instance.usage == UIBlueprintInspector.EUsage.Paste)
                __instance.OnPlayerPackageChange();
        }
    }

    [HarmonyPatch(typeof(StorageComponent), nameof(StorageComponent.GetItemCount), new Type[] { typeof(int) })]
    static class Count
    {
        static bool Prefix(StorageComponent __instance, int itemId, ref int __result)
        {
            // During a preview the game's own method runs, so it counts the snapshot grids, and
            // those grids reflect what Consume has already drawn.
            if (!IsPackage(__instance) || previewing > 0) return true;
            __result = (int)Math.Min(int.MaxValue, Plugin.Instance.State.inventory.Count(itemId));
            return false;
        }
    }

    [HarmonyPatch(typeof(StorageComponent), nameof(StorageComponent.GetItemCount), new Type[] { typeof(int), typeof(int) },
        new ArgumentType[] { ArgumentType.Normal, ArgumentType.Out })]
    static class CountWithInc
    {
        static bool Prefix(StorageComponent __instance, int itemId, ref int inc, ref int __result)
        {
            if (!IsPackage(__instance) || previewing > 0) return true;
            __result = (int)Math.Min(int.MaxValue, Plugin.Instance.State.inventory.Count(itemId));
            inc = 0;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerPackageUtility), nameof(PlayerPackageUtility.GetPackageItemCount))]
    static class UtilityCount
    {
        static bool Prefix(PlayerPackageUtility __instance, int itemId, ref int __result)
        {
            // Has no preview check, so for the main player it always reports the Inventory total.
            if (!Enabled || __instance.player != GameMain.mainPlayer) return true;
            __result = (int)Math.Min(int.MaxValue, Plugin.Instance.State.inventory.Count(itemId));
            return false;
        }
    }

    [HarmonyPatch(typeof(MechaLab), "ManageSupply")]
    static class ManualResearchScope
    {
        /// <summary>
        /// Harmony passes __state from this prefix to the finalizer, so the finalizer restores the
        /// depth even when the method throws.
        /// </summary>
        static void Prefix(out int __state)
        {
            __state = manualResearch;
            if (Enabled) manualResearch++;
        }
        /// <summary>
        /// Returning the received exception lets Harmony rethrow it unchanged.
        /// </summary>
        static Exception Finalizer(int __state, Exception __exception)
        {
            manualResearch = __state;
            return __exception;
        }
    }

    [HarmonyPatch]
    static class ConsumeScope
    {
        /// <summary>
        /// Game methods whose item takes from the package (and, during construction, from its
        /// sources) should draw from the Inventory.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(MechaForge), "AddTask");
            yield return AccessTools.Method(typeof(MechaLab), "ManageSupply");
            yield return AccessTools.Method(typeof(Player), "TakeItemFromPlayer");
            yield return AccessTools.Method(typeof(PlayerAction_Build), "DoUpgradeObject");
            yield return AccessTools.Method(typeof(PlayerAction_Inspect), "GameTick");
            yield return AccessTools.Method(typeof(BuildTool_Reform), "ConsumeItemsAndRegisterStats");
            yield return AccessTools.Method(typeof(BuildTool_Reform), "RemoveBasePit");
            yield return AccessTools.Method(typeof(BuildTool_BlueprintPaste), "DetermineReforms");
            yield return AccessTools.Method(typeof(UIMechaMatsGroup), "OnTransferItemClick");
            yield return AccessTools.Method(typeof(UIMechaMatsGroup), "OnTransferHalfClick");
            yield return AccessTools.Method(typeof(UIMechaMatsGroup), "OnTransferAllClick");
            yield return AccessTools.Method(typeof(UIControlPanelObjectEntry), "ReplenishItems");
            yield return AccessTools.Method(typeof(UITurretWindow), "OnHandFillAmmoButtonClick");
            yield return AccessTools.Method(typeof(PlanetFactory), "EntityFastFillIn");
            yield return AccessTools.Method(typeof(Mecha), "ReplenishHangar");
            yield return AccessTools.Method(typeof(Mecha), "AutoReplenishWarper");
            foreach (Type type in new[] { typeof(BuildTool_Click), typeof(BuildTool_Path),
                typeof(BuildTool_Inserter), typeof(BuildTool_Addon), typeof(BuildTool_BlueprintPaste) })
                yield return AccessTools.Method(type, "CreatePrebuilds");
        }
        static void Prefix(out int __state)
        {
            __state = consuming;
            // Collect runs before the counter is raised, so items still sitting in the package are
            // in the Inventory before the method starts taking.
            if (Enabled) { Collect(); consuming++; }
        }
        static Exception Finalizer(int __state, Exception __exception)
        {
            consuming = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(StorageComponent), nameof(StorageComponent.TakeItem),
        new Type[] { typeof(int), typeof(int), typeof(int) },
        new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
    static class Take
    {
        // Takes count only inside a consume scope. The amount comes from the Inventory, and the
        // inc output is always 0.
        static bool Prefix(StorageComponent __instance, int itemId, int count, ref int inc, ref int __result)
        {
            if (!IsConsumer(__instance) || consuming <= 0) return true;
            __result = Consume(__instance, itemId, count);
            inc = 0;
            return false;
        }
    }

    [HarmonyPatch(typeof(StorageComponent), nameof(StorageComponent.TakeTailItems),
        new Type[] { typeof(int), typeof(int), typeof(int), typeof(bool) },
        new ArgumentType[] { ArgumentType.Ref, ArgumentType.Ref, ArgumentType.Out, ArgumentType.Normal })]
    static class TakeTail
    {
        static bool Prefix(StorageComponent __instance, ref int itemId, ref int count, ref int inc)
        {
            if (!IsConsumer(__instance) || consuming <= 0) return true;
            count = Consume(__instance, itemId, count);
            inc = 0;
            // When nothing was taken, the item id is cleared as well.
            if (count == 0) itemId = 0;
            return false;
        }
    }

    [HarmonyPatch(typeof(StorageComponent), nameof(StorageComponent.TakeItemFromGrid))]
    static class TakePreviewGrid
    {
        /// <summary>
        /// Grid-indexed takes are redirected only while a consume scope and a preview are both
        /// active. The grids are then snapshot rows, so the item is read from the grid rather than
        /// trusted from the caller.
        /// </summary>
        static bool Prefix(StorageComponent __instance, int gridIndex, ref int itemId, ref int count, ref int inc)
        {
            if (!IsConsumer(__instance) || consuming <= 0 || previewing <= 0) return true;
            inc = 0;
            // A bad index, or an item id that does not match the grid, takes nothing.
            if (gridIndex < 0 || gridIndex >= __instance.grids.Length) { itemId = 0; count = 0; return false; }
            int actual = __instance.grids[gridIndex].itemId;
            if (itemId > 0 && itemId != actual) { itemId = 0; count = 0; return false; }
            int available = Math.Max(0, __instance.grids[gridIndex].count);
            // A count of 0 means the whole grid. Consume then draws from the Inventory and also
            // empties that snapshot grid.
            int request = count == 0 ? available : Math.Min(count, available);
            count = Consume(__instance, actual, request);
            itemId = count > 0 ? actual : 0;
            return false;
        }
    }

    [HarmonyPatch(typeof(StorageComponent), nameof(StorageComponent.TakeTailItemsByIncTable))]
    static class TakeFoundationTable
    {
        /// <summary>
        /// Only the first slot of incTable is requested and reduced. The result is true only when
        /// no slot is left positive. Example: table {10, 0} with 6 in stock gives count 6, table
        /// {4, 0} and false.
        /// </summary>
        static bool Prefix(StorageComponent __instance, int itemId, ref int count, ref int[] incTable, ref bool __result)
        {
            if (!IsConsumer(__instance) || consuming <= 0) return true;
            if (itemId <= 0 || incTable == null)
            {
                count = 0;
                __result = false;
                return false;
            }
            // A negative first slot requests 0.
            int requested = incTable.Length == 0 ? 0 : Math.Max(0, incTable[0]);
            count = Consume(__instance, itemId, requested);
            if (incTable.Length != 0) incTable[0] -= count;
            __result = true;
            foreach (int remaining in incTable) if (remaining > 0) { __result = false; break; }
            return false;
        }
    }

    [HarmonyPatch]
    static class Deposits
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(StorageComponent), nameof(StorageComponent.AddItemStacked));
            yield return AccessTools.Method(typeof(StorageComponent), nameof(StorageComponent.AddItem), new[] { typeof(int), typeof(int), typeof(int), typeof(int).MakeByRefType(), typeof(bool) });
            yield return AccessTools.Method(typeof(StorageComponent), nameof(StorageComponent.AddItem), new[] { typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int).MakeByRefType() });
        }
        /// <summary>
        /// Harmony binds these parameters by name in all three AddItem targets. Only as much as the
        /// Inventory has room for is accepted, and the shortfall shows up in __result for the
        /// caller to handle.
        /// </summary>
        static bool Prefix(StorageComponent __instance, int itemId, int count, int inc, ref int remainInc, ref int __result)
        {
            if (!IsPackage(__instance) || itemId <= 0 || count <= 0) return true;
            int accepted = (int)Math.Min(count, Plugin.Instance.State.inventory.Room(itemId));
            Plugin.Instance.State.inventory.Add(itemId, accepted);
            __result = accepted;
            // The part of inc assigned to the accepted amount is handed on by Rules.SplitInc;
            // remainInc keeps the rest.
            remainInc = inc - Rules.SplitInc(count, Math.Max(0, inc), accepted);
            return false;
        }
    }

    /// <summary>
    /// Holds the counter and source values saved before PlaceItems, together with each source
    /// storage's real grids, so the finalizer can restore them.
    /// </summary>
    sealed class ConstructionState
    {
        public System.Collections.Generic.HashSet<StorageComponent> sources;
        public int consume, preview;
        public Inventory inventory;
        public readonly System.Collections.Generic.List<PreviewState> stores = new();
    }

    [HarmonyPatch(typeof(ConstructionModuleComponent), nameof(ConstructionModuleComponent.PlaceItems))]
    static class ConstructionInventory
    {
        /// <summary>
        /// Module entity 0 uses the player's package, but only for the main player. Any other
        /// module uses the chain of storages under its battle base, followed through
        /// previousStorage from topStorage. The seen set stops the walk if the chain loops back on
        /// itself.
        /// </summary>
        static void Prefix(ConstructionModuleComponent __instance, PlanetFactory factory, Player player, out ConstructionState __state)
        {
            __state = null;
            if (!Enabled || factory == null || __instance.entityId == 0 && player != GameMain.mainPlayer) return;
            lock (Plugin.Instance.State.inventory) Collect();
            var sources = new System.Collections.Generic.List<StorageComponent>();
            if (__instance.entityId == 0) sources.Add(player.package);
            else
            {
                var bases = factory.defenseSystem?.battleBases;
                int battleBase = __instance.battleBaseId;
                // An unknown battle base leaves __state null, so nothing was changed and the
                // finalizer does nothing.
                if (bases == null || battleBase <= 0 || battleBase >= bases.buffer.Length) return;
                var top = bases.buffer[battleBase]?.storage?.topStorage;
                var seen = new System.Collections.Generic.HashSet<StorageComponent>();
                for (var s = top; s != null && seen.Add(s); s = s.previousStorage) sources.Add(s);
            }
            if (sources.Count == 0 || sources[0] == null) return;
            var state = new ConstructionState { sources = constructionSources, consume = consuming, preview = previewing, inventory = Plugin.Instance.State.inventory };
            // The Inventory lock is taken here and held through PlaceItems until the finalizer
            // releases it, so other threads that lock the Inventory wait during placement. Monitor
            // is reentrant, so the lock blocks inside Collect calls still work.
            Monitor.Enter(state.inventory);
            __state = state;
            constructionSources = new System.Collections.Generic.HashSet<StorageComponent>(sources);
            consuming++;
            previewing++;
            for (int i = 0; i < sources.Count; i++)
            {
                var store = sources[i];
                state.stores.Add(new PreviewState { package = store, grids = store.grids, size = store.size });
                // The first source shows the whole Inventory, with totals made safe for summing.
                // The other sources show empty grids, so their real contents are hidden during
                // placement. Takes from any source go to the Inventory through Consume.
                store.grids = i == 0 ? Snapshot(store.size, true) : new StorageComponent.GRID[store.size];
                store.size = store.grids.Length;
                store.ResetOptimizationFlags();
            }
        }
        /// <summary>
        /// The real grids are put back first. The finally block then restores the thread-statics
        /// and releases the lock even if a restore throws, and on the same thread that took it.
        /// </summary>
        static Exception Finalizer(ConstructionState __state, Exception __exception)
        {
            if (__state != null) try
            {
                foreach (var row in __state.stores)
                {
                    row.package.grids = row.grids;
                    row.package.size = row.size;
                    row.package.ResetOptimizationFlags();
                }
            }
            finally { constructionSources = __state.sources; consuming = __state.consume; previewing = __state.preview; Monitor.Exit(__state.inventory); }
            return __exception;
        }
    }


    /// <summary>
    /// Records one storage's real grids and size, and the preview depth to return to.
    /// </summary>
    sealed class PreviewState
    {
        public StorageComponent package;
        public StorageComponent.GRID[] grids;
        public int size, depth;
    }

    [HarmonyPatch]
    static class CraftPreview
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(BuildTool), "_GameTick");
            yield return AccessTools.Method(typeof(BuildTool_Reform), "RemoveBasePit");
            yield return AccessTools.Method(typeof(PlanetFactory), "EntityFastFillIn");
            yield return AccessTools.Method(typeof(MechaForge), "TryAddTask");
            yield return AccessTools.Method(typeof(MechaForge), "TryTaskWithTestPackage");
        }
        /// <summary>
        /// Collect runs before the swap, because it would do nothing once previewing is raised.
        /// While the preview lasts, package counts come from the snapshot, which Consume lowers as
        /// it draws.
        /// </summary>
        static void Prefix(out PreviewState __state)
        {
            __state = null;
            if (!Enabled) return;
            Collect();
            var package = GameMain.mainPlayer.package;
            __state = new PreviewState { package = package, grids = package.grids, size = package.size, depth = previewing };
            package.grids = Snapshot(package.size);
            package.size = package.grids.Length;
            previewing++;
        }
        /// <summary>
        /// The previous depth is restored rather than decremented, so nested previews unwind
        /// correctly even after an exception.
        /// </summary>
        static Exception Finalizer(PreviewState __state, Exception __exception)
        {
            if (__state != null)
            {
                __state.package.grids = __state.grids;
                __state.package.size = __state.size;
                previewing = __state.depth;
                __state.package.ResetOptimizationFlags();
            }
            return __exception;
        }
    }

    [HarmonyPatch]
    static class BuildPreview
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(BuildTool_BlueprintPaste), "DetermineReforms");
            foreach (Type type in new[] { typeof(BuildTool_Click), typeof(BuildTool_Path),
                typeof(BuildTool_Inserter), typeof(BuildTool_Addon), typeof(BuildTool_BlueprintPaste) })
                yield return AccessTools.Method(type, "CheckBuildConditions");
        }
        /// <summary>
        /// Harmony injects the tool's private tmpPackage field by reference. It is created if
        /// absent and given a separate copy of the snapshot, so changes the tool makes to it do not
        /// touch the package's grids.
        /// </summary>
        static void Prefix(ref StorageComponent ___tmpPackage, out PreviewState __state)
        {
            __state = null;
            if (!Enabled) return;
            Collect();
            var package = GameMain.mainPlayer.package;
            __state = new PreviewState { package = package, grids = package.grids, size = package.size, depth = previewing };
            var grids = Snapshot(package.size);
            package.grids = grids;
            package.size = grids.Length;
            previewing++;
            if (___tmpPackage == null) ___tmpPackage = new StorageComponent(grids.Length);
            ___tmpPackage.grids = (StorageComponent.GRID[])grids.Clone();
            ___tmpPackage.size = grids.Length;
            ___tmpPackage.ResetOptimizationFlags();
        }
        static Exception Finalizer(PreviewState __state, Exception __exception)
        {
            if (__state != null)
            {
                __state.package.grids = __state.grids;
                __state.package.size = __state.size;
                previewing = __state.depth;
                __state.package.ResetOptimizationFlags();
            }
            return __exception;
        }
    }
}

internal static class StockAccess
{
    /// <summary>
    /// Withdraw's callback gets the amount drawn (FillWarper adds it to its grid). Here it is
    /// passed straight back.
    /// </summary>
    internal static int Take(Inventory inventory, int item, int requested)
        => inventory.Withdraw(item, requested, n => n);
    /// <summary>
    /// Limits each item to int.MaxValue / (kinds + 1), so kinds rows sum to less than int.MaxValue.
    /// Example: 3 kinds allow at most 536870911 each. A negative count becomes 0.
    /// </summary>
    internal static int SafePreviewCount(long count, int kinds) => (int)Math.Min(Math.Max(0L, count),
        int.MaxValue / Math.Max(1L, kinds + 1L));
}

internal static class ItemStackLimits
{
    static string cached;
    static readonly object gate = new object();
    static readonly System.Text.RegularExpressions.Regex pattern =
        new("\\[([^\\[\\]]+):\\s*([0-9]+)\\s*\\]");
    static readonly System.Collections.Generic.List<Entry> entries = new();

    struct Entry { internal string key; internal int stacks; }

    /// <summary>
    /// Reads entries like "[key: n]" from text. A numeric key matches the item ID; any other key
    /// matches name or Name, ignoring case. When several entries match, the last one wins. The
    /// parsed entries are cached until different text arrives, and the gate lock guards both the
    /// cache and the matching.
    /// </summary>
    internal static bool TryGet(string text, ItemProto item, out int stacks)
    {
        stacks = 0; if (item == null) return false;
        lock (gate)
        {
            if (cached != text)
            {
                cached = text; entries.Clear();
                foreach (System.Text.RegularExpressions.Match match in pattern.Matches(text ?? ""))
                {
                    // Counts that overflow int or exceed 1000000 are skipped, and so are keys that
                    // are empty after trimming.
                    if (!int.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out int count) || count > 1000000)
                        continue;
                    string key = match.Groups[1].Value.Trim();
                    if (key.Length > 0) entries.Add(new Entry { key = key, stacks = count });
                }
            }
            bool found = false;
            foreach (var entry in entries)
            {
                if (int.TryParse(entry.key, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int id) ? id == item.ID
                    : string.Equals(entry.key, item.name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry.key, item.Name, StringComparison.OrdinalIgnoreCase))
                { stacks = entry.stacks; found = true; }
            }
            return found;
        }
    }
}

internal static class MechaStorage
{
    /// <summary>
    /// Fighters go from the hangar into the Inventory first, then the warp storage is filled from
    /// it.
    /// </summary>
    internal static void Transfer(Mecha mecha, Inventory inventory)
    {
        if (mecha == null) return;
        CollectHangar(mecha.fighterStorage, inventory);
        FillWarper(mecha.warpStorage, inventory);
    }

    /// <summary>
    /// Moves fighter items, each limited by the Inventory's room. The grid's inc is reduced by the
    /// share Rules.SplitInc assigns to the moved part, and the total moved is returned. The storage
    /// is notified once, after the lock is released, and only if something moved.
    /// </summary>
    internal static long CollectHangar(StorageComponent storage, Inventory inventory)
    {
        if (storage?.grids == null) return 0;
        long moved = 0;
        lock (storage)
        {
            for (int i = 0; i < storage.size && i < storage.grids.Length; i++)
            {
                var grid = storage.grids[i];
                var item = LDB.items.Select(grid.itemId);
                if (grid.count <= 0 || item == null || !item.isFighter) continue;
                int room = (int)Math.Min(grid.count, inventory.Room(grid.itemId));
                if (room <= 0) continue;
                int item0 = grid.itemId;
                grid.inc -= Rules.SplitInc(grid.count, Math.Max(0, grid.inc), room);
                grid.count -= room;
                // An emptied grid returns to its filter with inc 0; an unfiltered grid also loses
                // its stack size.
                if (grid.count == 0) { grid.itemId = grid.filter; grid.inc = 0; if (grid.filter == 0) grid.stackSize = 0; }
                storage.grids[i] = grid;
                inventory.Add(item0, room);
                moved += room;
            }
        }
        if (moved > 0) { storage.ResetOptimizationFlags(); storage.NotifyStorageChange(); }
        return moved;
    }

    /// <summary>
    /// Fills only grid 0, and only when it is empty or already holds item 1210 and no other filter
    /// is set. The target is capped at 20 units, and also by the item's stack size and the grid's
    /// own stack size. Example: stack size 50, grid stack size 0 and 7 held gives a request of 13.
    /// </summary>
    internal static int FillWarper(StorageComponent storage, Inventory inventory)
    {
        if (storage?.grids == null || storage.size <= 0 || storage.grids.Length == 0
            || LDB.items.Select(1210) == null) return 0;
        lock (storage)
        {
            var grid = storage.grids[0];
            if (grid.count < 0 || (grid.count > 0 && grid.itemId != 1210)
                || (grid.filter > 0 && grid.filter != 1210)) return 0;
            int size = Math.Min(20, LDB.items.Select(1210).StackSize);
            if (grid.stackSize > 0) size = Math.Min(size, grid.stackSize);
            int request = Math.Max(0, size - grid.count);
            // The lambda captures the local grid, so the additions it makes are to the same copy
            // that it writes back into slot 0.
            int inc = inventory.Withdraw(1210, request, count =>
            {
                grid.itemId = 1210; grid.count += count;
                if (grid.stackSize <= 0) grid.stackSize = LDB.items.Select(1210).StackSize;
                storage.grids[0] = grid;
                return count;
            });
            if (inc > 0) { storage.ResetOptimizationFlags(); storage.NotifyStorageChange(); }
            return inc;
        }
    }
}

internal static class ManualResearchPolicy
{
    static RecipeProto[] recipeTable;
    static readonly System.Collections.Generic.HashSet<int> products = new();
    static readonly System.Collections.Generic.List<int> returnItems = new();

    /// <summary>
    /// Clears the cache, so the next Blocked call rebuilds the product set.
    /// </summary>
    internal static void Reset()
    {
        recipeTable = null;
        products.Clear();
        returnItems.Clear();
    }

    /// <summary>
    /// An item is blocked when it is a result of any Research-type recipe. The set is rebuilt only
    /// when the recipe array is a different object, so lookups after the first stay cheap.
    /// </summary>
    internal static bool Blocked(int item)
    {
        if (item <= 0) return false;
        var recipes = LDB.recipes?.dataArray;
        if (recipes == null) return false;
        if (!ReferenceEquals(recipes, recipeTable))
        {
            products.Clear();
            foreach (var recipe in recipes)
                if (recipe != null && recipe.Type == ERecipeType.Research && recipe.Results != null)
                    foreach (int product in recipe.Results)
                        if (product > 0) products.Add(product);
            recipeTable = recipes;
        }
        return products.Contains(item);
    }

    /// <summary>
    /// Turns each blocked item's buffer amount back into whole units at 3600 buffer points per
    /// unit, limited by room. Example: 8000 points with enough room gives 2 units and leaves 800.
    /// Keys are gathered before any Alter call, so the buffer is not changed while its items are
    /// being enumerated.
    /// </summary>
    internal static void Reclaim(ItemBundle buffer, Inventory inventory)
    {
        if (buffer?.items == null || inventory == null) return;
        returnItems.Clear();
        foreach (var pair in buffer.items)
            if (pair.Value >= 3600 && Blocked(pair.Key)) returnItems.Add(pair.Key);
        foreach (int item in returnItems)
            lock (inventory)
            {
                int amount = (int)Math.Min(buffer.GetCount(item) / 3600L, inventory.Room(item));
                if (amount <= 0) continue;
                buffer.Alter(item, -amount * 3600);
                inventory.Add(item, amount);
            }
        returnItems.Clear();
    }
}
