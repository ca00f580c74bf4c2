/*
 * A BepInEx plugin that binds its settings, applies Harmony patches and drives periodic transfers
 * between a shared WorldState inventory and every planet factory. After each logic frame, Frame
 * throttles by IntervalTicks and reclaims items from the mecha lab, the player and mecha storage.
 * It then runs each factory's Network through StartTick, four SupplyTier passes and FinishTick, in
 * a rotating planet order. Save and load patches write and read WorldState next to the game data,
 * and UseGame resets all per-game state whenever the active GameData changes. An exception in a
 * pass sets faulted, which halts transfers until the next UseGame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace lordaTix;

[BepInPlugin(Guid, "Dimensional Storage", "1.0.2")]
[BepInIncompatibility("bridaza.dsp.rtsstorage")]
[BepInIncompatibility("bridaza.dsp.dimensional_storage")]
[BepInIncompatibility("bridaza-Dimensional-Storage")]
[BepInIncompatibility("bridaza-dimentional")]
[BepInIncompatibility("bridaza-dravelio")]
[BepInIncompatibility("bridaza.dsp.logisticnetworkstorage")]
[BepInIncompatibility("bridaza.dsp.battlefieldlogisticstransfer")]
[BepInIncompatibility("com.modauthor-a.PlanetwideSupplier")]
[BepInIncompatibility("modauthor-b.plugin.PlanetwideSpray")]
[BepInIncompatibility("dsp.nebula-multiplayer")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes exactly the patches applied
    /// in Awake.
    /// </summary>
    public const string Guid = "bridaza-DraveLio";
    /// <summary>
    /// Static so the nested patch classes, which run without an instance, can reach the live
    /// plugin; cleared in OnDestroy.
    /// </summary>
    internal static Plugin Instance;
    internal ConfigEntry<bool> directRecovery, spray, sprayThermalFuel, sprayResourceOnlyRecipes, sprayFractionator,
        spraySpeedOnlyRecipes,
        restrictThermalFuel;
    internal ConfigEntry<string> fuelPriority, itemStackLimits;
    internal ConfigEntry<FuelFallbackOrder> fuelFallbackOrder;
    internal ConfigEntry<int> interval, allItemStacks, buildingStacks, matrixStacks;
    internal ConfigEntry<long> hydrogenMinimumInventory;
    /// <summary>
    /// GetNetwork hands State.inventory to each new Network, so UseGame clears networks whenever it
    /// replaces State.
    /// </summary>
    internal WorldState State = new();
    /// <summary>
    /// Tick of the last transfer pass; -1 means none yet, so the first eligible frame runs at once.
    /// </summary>
    long lastTick = -1;
    GameData game;
    /// <summary>
    /// Advanced once per pass so a different factory leads the order each time.
    /// </summary>
    int planetRotation;
    /// <summary>
    /// faulted blocks all passes after an exception; loading blocks Ready between the Import prefix
    /// and postfix.
    /// </summary>
    bool faulted, loading;
    readonly Dictionary<PlanetFactory, Network> networks = [];
    Harmony harmony;
    StorageWindow window;

    void Awake()
    {
        Instance = this;
        // Read by reflection; if the property is absent, the null-conditional simply skips orphan
        // cleanup.
        var orphaned =
            AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config) as IDictionary;
        // Retired settings are removed from both the bound and the orphaned entries, so the
        // Config.Save below drops them from the file.
        foreach (var key in new[]
                 {
                     "Enabled", "ReplacePlayerInventory", "AutoDepositInventoryMaterials", "LinkPlayerDeliverySlots",
                     "OpenInventoryKey"
                 })
        {
            var definition = new ConfigDefinition("01 General", key);
            Config.Remove(definition);
            orphaned?.Remove(definition);
        }

        foreach (var definition in new[]
                 {
                     new ConfigDefinition("02 Facilities", "AutoSupplyMechaFighters"),
                     new ConfigDefinition("02 Facilities", "DirectSupply"),
                     new ConfigDefinition("02 Facilities", "LimitAllExceptHydrogen"),
                     new ConfigDefinition("03 Spray", "SpraySmelters"),
                     new ConfigDefinition("99 Migration", "KeyDefaultsVersion")
                 })
        {
            Config.Remove(definition);
            orphaned?.Remove(definition);
        }

        // 1 means a pass on every logic frame; 3600 is one pass per minute.
        interval = Config.Bind("01 General", "IntervalTicks", 1,
            new ConfigDescription(
                "Transfer interval.\n60 ticks = 1 second.\n\n転送間隔。\n60 ticks = 1秒。",
                new AcceptableValueRange<int>(1, 3600)));
        // Stacks are multiplied by the item's StackSize in ProductionLimit.Maximum; -1 means no
        // cap.
        allItemStacks = Config.Bind("02 Facilities", "AllItemProductionStacks", 10,
            new ConfigDescription(
                "Limit the number of items accepted into Dimensional Storage, in stacks.\n-1 allows unlimited storage.\n\n次元ストレージに入庫できる数をスタック数単位で制限をかけます。\n-1の場合は無制限に収納します。",
                new AcceptableValueRange<int>(-1, 1000000)));
        buildingStacks = Config.Bind("02 Facilities", "BuildingProductionStacks", -1,
            new ConfigDescription(
                "Automatic acceptance limit for building, ammunition and combat fighter items, in stacks.\n-1 inherits the all-item setting. Zero disables automatic recovery.\n\n建物・弾薬・戦闘機体の自動回収上限（スタック数）。\n-1は全アイテム側の設定と同値。0は自動回収停止。",
                new AcceptableValueRange<int>(-1, 1000000)));
        matrixStacks = Config.Bind("02 Facilities", "MatrixProductionStacks", -1,
            new ConfigDescription(
                "Automatic acceptance limit for each matrix item, in stacks.\n-1 inherits the all-item setting. Zero disables automatic recovery.\n\nマトリクスの自動回収上限（品目ごとのスタック数）。\n-1は全アイテム側の設定と同値。0は自動回収停止。",
                new AcceptableValueRange<int>(-1, 1000000)));
        itemStackLimits = Config.Bind("02 Facilities", "ItemStackLimits", "",
            "Per-item automatic acceptance limits, e.g. [Iron Ore:20],[Coal:20].\nSpecify an item ID, current display name or internal name. Individual limits take priority over shared building and matrix limits.\nZero disables automatic recovery. Unspecified items follow the building, matrix or all-item setting.\n\nアイテムごとの自動回収上限。例：[鉄鉱石:20],[石炭:20]。\nアイテムID・現在の表示名・内部名のいずれかで指定。施設・マトリックスの共通上限より優先します。\n0は自動回収停止。指定なしの場合は建物・マトリクス・全アイテムの設定に従います。");
        directRecovery = Config.Bind("02 Facilities", "DirectRecovery", true,
            "Recover mining output, products directly into Dimensional Storage.\nDisabled for facilities with output sorters or output belts.\n\n採掘、組立機の製品を次元ストレージへ直接回収。\n取り出しソーター／出力ベルトがある施設では回収しません。");
        spray = Config.Bind("03 Spray", "Enabled", true,
            "Use Spray Coaters on the same planet to apply proliferators when supplying items to facilities.\nAccumulators are excluded.\n\n同じ惑星の塗布機を使い、施設投入時に自動で増産剤を塗布。\n蓄電池への塗布は行いません。");
        sprayThermalFuel = Config.Bind("03 Spray", "SprayThermalFuel", false,
            "Proliferate fuel supplied to thermal power plants.\n\n火力発電所の燃料へ塗布。");
        sprayResourceOnlyRecipes = Config.Bind("03 Spray", "SprayResourceOnlyRecipes", false,
            "Apply proliferators to recipes whose inputs are all natural resources or whose outputs are all natural resources.\n\n入力素材がすべて天然資源、または出力製品がすべて天然資源のレシピに増産材を塗布。");
        sprayFractionator = Config.Bind("03 Spray", "SprayFractionator", false,
            "Proliferate materials supplied directly to fractionators.\n\n分留器へ直接投入する素材に増産材を塗布。");
        spraySpeedOnlyRecipes = Config.Bind("03 Spray", "SpraySpeedOnlyRecipes", false,
            "Apply proliferators to recipes that only benefit from production speedup.\n\n加速効果しかないレシピにも増産材を塗布。");
        fuelPriority = Config.Bind("04 Fuel", "ThermalFuelPriority", "",
            "Priority fuel list for thermal power plants.\nEnter item names or IDs, separated by commas.\n\n火力発電所の優先燃料リスト。\nアイテム名またはIDをカンマ区切りで指定。");
        fuelFallbackOrder = Config.Bind("04 Fuel", "FallbackOrder", FuelFallbackOrder.HighestHeatValue,
            "Priority for fuels outside the priority list. Choose higher or lower heat value.\n\n優先リスト以外の燃料の選択優先度。熱量が多いか少ないかで設定します。");
        restrictThermalFuel = Config.Bind("04 Fuel", "RestrictToPriorityList", false,
            "Use only fuels in the priority list for thermal power plants.\n\n火力発電所では優先リストにある燃料のみ使用。");
        hydrogenMinimumInventory = Config.Bind("04 Fuel", "HydrogenMinimumInventory", 0L,
            new ConfigDescription(
                "Skip hydrogen for thermal fuel supply when its storage quantity is at or below this threshold.\nZero means no restriction.\n\n火力発電所の燃料選択で、水素は一定値以下になったら投入しないようにする。\n0は制限なし。",
                new AcceptableValueRange<long>(0, 2305843009213693951L)));
        // Writes the newly bound defaults and the removals made above.
        Config.Save();
        harmony = new Harmony(Guid);
        // Applies every HarmonyPatch class in this assembly, including the nested ones below.
        harmony.PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo(
            "Dimensional Storage 1.0.2 ready. Vanilla inventory controls. Monitor: Normal / Dimensional Storage input / Dimensional Storage output.");
    }

    void OnDestroy()
    {
        window?.Destroy();
        harmony?.UnpatchSelf();
        if (Instance == this) Instance = null;
    }

    [HarmonyPatch(typeof(GameLogic), nameof(GameLogic.LogicFrame))]
    static class FramePatch
    {
        /// <summary>
        /// Runs after every logic frame; throttling happens inside Frame.
        /// </summary>
        static void Postfix(GameLogic __instance)
        {
            Instance?.Frame(__instance);
        }
    }

    [HarmonyPatch(typeof(GameData), nameof(GameData.Export))]
    static class SavePatch
    {
        static void Postfix(GameData __instance, BinaryWriter w)
        {
            if (Instance == null) return;
            // Exporting a GameData other than the active one writes an empty WorldState, so one
            // game's inventory never lands in another's save.
            SaveCodec.Write(w, Instance.game == __instance ? Instance.State : new WorldState());
        }
    }

    [HarmonyPatch(typeof(GameData), nameof(GameData.Import))]
    static class LoadPatch
    {
        static void Prefix(GameData __instance)
        {
            if (Instance == null) return;
            // Starts from an empty state and sets loading, so Ready stays false and Frame idles
            // while Import runs.
            Instance.UseGame(__instance, new WorldState());
            Instance.loading = true;
        }

        static void Postfix(GameData __instance, BinaryReader r)
        {
            // Replaces the empty state with the decoded one; UseGame also clears loading.
            Instance?.UseGame(__instance, SaveCodec.Read(r));
        }

        static Exception Finalizer(Exception __exception)
        {
            // When Import throws, the postfix does not run, so loading is cleared here and faulted
            // keeps transfers off; the exception is returned unchanged.
            if (__exception is not null && Instance != null)
            {
                Instance.loading = false;
                Instance.faulted = true;
                Instance.Logger.LogError("Dimensional Storage save load failed: " + __exception);
            }

            return __exception;
        }
    }

    [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.WriteObjectConn))]
    static class ConnectionPatch
    {
        static void Postfix(PlanetFactory __instance)
        {
            // Any connection write marks that factory's cached network topology stale.
            Invalidate(__instance);
        }
    }

    [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.WriteObjectConnDirect))]
    static class DirectConnectionPatch
    {
        static void Postfix(PlanetFactory __instance)
        {
            Invalidate(__instance);
        }
    }

    [HarmonyPatch(typeof(PlanetTransport), nameof(PlanetTransport.ConnectToDispenser))]
    static class DispenserPatch
    {
        static void Postfix(PlanetTransport __instance)
        {
            Plugin plugin = Instance;
            if (plugin == null || !plugin.Ready) return;
            // Collects from the newly connected dispenser right away instead of waiting for the
            // next pass.
            plugin.GetNetwork(__instance.factory).CollectDispenserNow();
        }
    }

    [HarmonyPatch(typeof(CargoTraffic), "RemoveMonitorComponent")]
    static class RemoveSensorPatch
    {
        static void Prefix(CargoTraffic __instance, int id)
        {
            // Guards the pool index; the sensor record is keyed by planet id and entity id.
            if (Instance == null || id <= 0 || id >= __instance.monitorPool.Length) return;
            Instance.State.sensors.Remove(new SensorKey(__instance.factory.planetId, __instance.monitorPool[id].entityId));
        }
    }

    [HarmonyPatch(typeof(StationComponent), "DetermineDispatch")]
    static class RemoteDispatchPatch
    {
        /// <summary>
        /// Returning false skips DetermineDispatch for interstellar stations while the plugin is
        /// Ready; otherwise the original runs.
        /// </summary>
        static bool Prefix(StationComponent __instance) => Instance == null || !Instance.Ready || !__instance.isStellar;
    }

    [HarmonyPatch(typeof(StationComponent), "InternalTickLocal")]
    static class LocalDispatchPatch
    {
        static void Prefix(StationComponent __instance, out int __state)
        {
            __state = -1;
            if (Instance == null || !Instance.Ready || __instance.isCollector || __instance.isVeinCollector) return;
            // localPairCount is zeroed only for the duration of InternalTickLocal; __state carries
            // the original, and -1 means it was untouched.
            __state = __instance.localPairCount;
            __instance.localPairCount = 0;
        }

        static Exception Finalizer(StationComponent __instance, int __state, Exception __exception)
        {
            // As a finalizer, this restores the count even when the original method throws.
            if (__state >= 0) __instance.localPairCount = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(UIMonitorWindow), "_OnUpdate")]
    static class MonitorWindowPatch
    {
        static void Postfix(UIMonitorWindow __instance)
        {
            Instance?.window?.UpdateMonitor(__instance);
        }
    }

    void Update()
    {
        // Outside a running game, the window is hidden and nothing else is done.
        if (GameMain.data == null || GameMain.mainPlayer == null || GameMain.instance == null ||
            GameMain.instance.isMenuDemo || !GameMain.isRunning)
        {
            window?.Hide();
            return;
        }

        // Catches a GameData switch that did not pass through Import and starts it with a fresh
        // state.
        if (game != GameMain.data) UseGame(GameMain.data, new WorldState());
        window ??= new StorageWindow(this);
        window.SyncNativeInventory();
        window.Update();
    }

    internal void SyncInventory()
    {
        window ??= new StorageWindow(this);
        window.SyncNativeInventory();
    }

    /// <summary>
    /// True only with no fault, no load in progress and this plugin bound to the current
    /// GameMain.data.
    /// </summary>
    internal bool Ready => !faulted && !loading && GameMain.data != null && game == GameMain.data;

    void LateUpdate()
    {
        if (window is not null) window.RaiseHandOverlay();
    }

    void UseGame(GameData data, WorldState state)
    {
        // Resetting lastTick to -1 lets the first pass of the new game run without waiting out the
        // interval.
        window?.Hide();
        game = data;
        State = state;
        networks.Clear();
        ManualResearchPolicy.Reset();
        lastTick = -1;
        planetRotation = 0;
        faulted = false;
        loading = false;
    }

    Network GetNetwork(PlanetFactory f)
    {
        // Lazily creates and caches one Network per factory.
        if (!networks.TryGetValue(f, out var network)) networks[f] = network = new Network(f, this, State.inventory);
        return network;
    }

    void Frame(GameLogic logic)
    {
        if (logic.data == null || GameMain.instance == null || GameMain.instance.isMenuDemo) return;
        if (game != logic.data) UseGame(logic.data, new WorldState());
        var tick = GameMain.gameTick;
        // A pass is skipped when not Ready, on a repeated tick, or fewer than interval ticks after
        // the last one; e.g. interval 5 and lastTick 100 skips ticks 101–104 and runs at 105.
        if (!Ready || tick == lastTick || lastTick >= 0 && tick - lastTick < interval.Value) return;
        lastTick = tick;
        try
        {
            ManualResearchPolicy.Reclaim(GameMain.mainPlayer?.mecha?.lab?.itemPoints, State.inventory);
            PlayerInventoryPatches.Collect();
            MechaStorage.Transfer(GameMain.mainPlayer?.mecha, State.inventory);
            var factories = game.factories;
            if (factories == null) return;
            var count = Math.Min(game.factoryCount, factories.Length);
            if (count <= 0) return;
            // Each factory leads once per count passes; e.g. count 3 and planetRotation 2 visit
            // factories 2, 0, 1.
            planetRotation = (planetRotation + 1) % count;
            var available = new List<Network>(count);
            for (var offset = 0; offset < count; offset++)
            {
                var factory = factories[(planetRotation + offset) % count];
                if (factory != null) available.Add(GetNetwork(factory));
            }

            // Every network starts first, then tier 0 runs on all planets before tier 1 and so on,
            // and every network finishes last.
            foreach (var network in available) network.StartTick();
            for (var tier = 0; tier < 4; tier++)
                foreach (var network in available)
                    network.SupplyTier(tier);
            foreach (var network in available) network.FinishTick();
        }
        catch (Exception ex)
        {
            // Later frames do nothing until UseGame clears faulted; State is left as is.
            faulted = true;
            Logger.LogError("Dimensional Storage transfer stopped; inventory remains saved: " + ex);
            UIRealtimeTip.Popup(
                UiText.T("次元ストレージ転送でエラーが発生しました。LogOutput.logを確認してください。",
                    "Dimensional Storage transfer failed. Check LogOutput.log."), true);
        }
    }

    static void Invalidate(PlanetFactory f)
    {
        if (Instance != null && Instance.networks.TryGetValue(f, out var network)) network.InvalidateTopology();
    }

    internal int Withdraw(int item, int requested)
    {
        var player = GameMain.mainPlayer;
        // Items go only into an empty hand, and a missing player, unknown item or non-positive
        // request returns 0.
        if (!Ready || requested <= 0 || LDB.items.Select(item) == null || player == null || player.inhandItemId != 0 ||
            player.inhandItemCount != 0)
            return 0;
        // The callback puts the withdrawn amount in the hand with zero inc and reports all of it
        // as accepted.
        return State.inventory.Withdraw(item, requested, n =>
        {
            player.SetHandItemId_Unsafe(item);
            player.SetHandItemCount_Unsafe(n);
            player.SetHandItemInc_Unsafe(0);
            return n;
        });
    }

    internal int DepositHand()
    {
        var player = GameMain.mainPlayer;
        if (!Ready || player == null || player.inhandItemId <= 0 || player.inhandItemCount <= 0) return 0;
        var item = player.inhandItemId;
        var count = player.inhandItemCount;
        // Capped by inventory room, so a partial deposit leaves the rest in the hand.
        var amount = (int)Math.Min(count, State.inventory.Room(item));
        if (amount <= 0) return 0;
        var inc = Math.Max(0, player.inhandItemInc);
        // e.g. a hand of 10 with inc 25 and room for 4 moves 8 inc, leaving 6 items with inc 17.
        var moved = Rules.SplitInc(count, inc, amount);
        player.SetHandItemCount_Unsafe(count - amount);
        player.SetHandItemInc_Unsafe(inc - moved);
        // A fully emptied hand has its item id and inc cleared.
        if (count == amount)
        {
            player.SetHandItemId_Unsafe(0);
            player.SetHandItemInc_Unsafe(0);
        }

        State.inventory.Add(item, amount);
        return amount;
    }
}
