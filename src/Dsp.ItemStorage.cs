/*
 * Keeps one shared item store for the running game and, after every game logic frame, moves items
 * between it and each planet's Network. Frame is driven by the LogicFrame postfix. It first calls
 * the research, player-inventory and mecha helpers, then runs per-planet steps in a fixed order:
 * StartTick, RecoverTick, four supply tiers, then FinishTick. The whole WorldState is swapped out
 * whenever the active GameData changes, is read back after the game's own Import, and is written
 * after its Export. Harmony patches on building, connection and window changes mark networks'
 * topology or work as stale. Inventory holds per-item counts under a lock and bumps Revision on
 * every change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace lordaTix
{
    /// <summary>
    /// BepInEx refuses to load this plugin alongside any plugin whose ID is listed in the
    /// incompatibility attributes below.
    /// </summary>
    [BepInPlugin(Guid, "Dimensional Storage", "1.0.6")]
    [BepInIncompatibility("bridaza.dsp.rtsstorage")]
    [BepInIncompatibility("bridaza.dsp.dimensional_storage")]
    [BepInIncompatibility("bridaza-Dimensional-Storage")]
    [BepInIncompatibility("bridaza-dimentional")]
    [BepInIncompatibility("bridaza-dravelio")]
    [BepInIncompatibility("bridaza.dsp.logisticnetworkstorage")]
    [BepInIncompatibility("bridaza.dsp.battlefieldlogisticstransfer")]
    [BepInIncompatibility("com.exampleauthor.PlanetwideSupplier")]
    [BepInIncompatibility("exampledev.plugin.PlanetwideSpray")]
    [BepInIncompatibility("dsp.nebula-multiplayer")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony ID, so UnpatchSelf in OnDestroy removes only the patches made
        /// here.
        /// </summary>
        public const string Guid = "bridaza-DraveLio";
        /// <summary>
        /// The nested Harmony patch classes are static and reach the plugin through this field.
        /// Every patch checks it for null because OnDestroy clears it.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Replaced as a whole by UseGame. Networks capture State.inventory when they are created,
        /// which is why UseGame also disposes and clears every network.
        /// </summary>
        internal WorldState State = new WorldState();
        internal ConfigEntry<bool> directRecovery;
        internal ConfigEntry<bool> spray;
        internal ConfigEntry<bool> sprayThermalFuel;
        internal ConfigEntry<bool> sprayResourceOnlyRecipes;
        internal ConfigEntry<bool> sprayFractionator;
        internal ConfigEntry<bool> spraySpeedOnlyRecipes;
        internal ConfigEntry<bool> restrictThermalFuel;
        internal ConfigEntry<string> fuelPriority;
        internal ConfigEntry<string> itemStackLimits;
        internal ConfigEntry<FuelFallbackOrder> fuelFallbackOrder;
        /// <summary>
        /// With a value of 1, the interval check in Frame lets at most one transfer pass run per
        /// game tick.
        /// </summary>
        internal const int TransferIntervalTicks = 1;
        internal ConfigEntry<int> allItemStacks;
        internal ConfigEntry<int> buildingStacks;
        internal ConfigEntry<int> matrixStacks;
        internal ConfigEntry<long> hydrogenMinimumInventory;
        /// <summary>
        /// The GameData that State belongs to. Ready is false whenever it differs from
        /// GameMain.data.
        /// </summary>
        GameData game;
        /// <summary>
        /// -1 means no pass has run yet for this game, so the interval check is skipped on the
        /// first tick.
        /// </summary>
        long lastTick = -1;
        int planetRotation;
        /// <summary>
        /// faulted stays set until UseGame clears it, so one error stops every later pass. loading
        /// is true only between the Import prefix and postfix.
        /// </summary>
        bool faulted, loading;
        internal bool Ready => !faulted && !loading && GameMain.data != null && game == GameMain.data;
        /// <summary>
        /// A single list is reused every frame and refilled in rotated planet order.
        /// </summary>
        readonly List<Network> orderedNetworks = new List<Network>();
        /// <summary>
        /// Networks are created lazily by GetNetwork, one per PlanetFactory instance.
        /// </summary>
        readonly Dictionary<PlanetFactory, Network> networks = new Dictionary<PlanetFactory, Network>();
        Harmony harmony;
        StorageWindow window;

        /// <summary>
        /// Moves orphaned config values from the old section names to the new ones, so the Bind
        /// calls in Awake pick up earlier user values. The keys are copied into a list first
        /// because the dictionary is changed while they are processed. Example: "03
        /// Spray"/"SprayThermalFuel" becomes "02 Spray"/"SprayThermalFuel".
        /// </summary>
        static void RenumberSections(System.Collections.IDictionary entries)
        {
            if (entries == null) return;
            var keys = new List<ConfigDefinition>();
            foreach (System.Collections.DictionaryEntry entry in entries)
                if (entry.Key is ConfigDefinition key) keys.Add(key);
            foreach (var key in keys)
            {
                string target = key.Section == "02 Facilities" ? "01 Facilities"
                                : key.Section == "03 Spray" ? "02 Spray"
                                : key.Section == "04 Fuel" ? "03 Fuel" : null;
                if (target == null) continue;
                var renamed = new ConfigDefinition(target, key.Key);
                // If an entry already exists under the new name, it is kept and the old one is
                // dropped. The old key is removed in every case.
                if (!entries.Contains(renamed)) entries[renamed] = entries[key];
                entries.Remove(key);
            }
        }

        void Awake()
        {
            Instance = this;
            // OrphanedEntries is not public, so it is read by reflection. When the property is
            // absent, orphans is null and only Config.Remove runs.
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                ?.GetValue(Config) as System.Collections.IDictionary;
            // Retired settings are removed from both the bound and orphaned entries, so
            // Config.Save below does not write them back.
            foreach (string key in new[] { "Enabled", "ReplacePlayerInventory", "AutoDepositInventoryMaterials",
                "LinkPlayerDeliverySlots", "OpenInventoryKey", "IntervalTicks" })
            {
                var definition = new ConfigDefinition("01 General", key);
                Config.Remove(definition); orphans?.Remove(definition);
            }
            foreach (var definition in new[] { new ConfigDefinition("02 Facilities", "AutoSupplyMechaFighters"),
                new ConfigDefinition("02 Facilities", "DirectSupply"), new ConfigDefinition("02 Facilities", "LimitAllExceptHydrogen"),
                new ConfigDefinition("03 Spray", "SpraySmelters"), new ConfigDefinition("99 Migration", "KeyDefaultsVersion") })
            { Config.Remove(definition); orphans?.Remove(definition); }
            // This must run before the Bind calls below, because Bind takes a value from an
            // orphaned entry only if it already has the new section name.
            RenumberSections(orphans);

            allItemStacks = Config.Bind("01 Facilities", "AllItemProductionStacks", 10,
                new ConfigDescription("Limit the number of items accepted into Dimensional Storage, in stacks.\n-1 allows unlimited storage.\n\n次元ストレージに入庫できる数をスタック数単位で制限をかけます。\n-1の場合は無制限に収納します。", new AcceptableValueRange<int>(-1, 1000000)));
            buildingStacks = Config.Bind("01 Facilities", "BuildingProductionStacks", -1,
                new ConfigDescription("Automatic acceptance limit for building, ammunition and combat fighter items, in stacks.\n-1 inherits the all-item setting. Zero disables automatic recovery.\n\n建物・弾薬・戦闘機体の自動回収上限（スタック数）。\n-1は全アイテム側の設定と同値。0は自動回収停止。", new AcceptableValueRange<int>(-1, 1000000)));
            matrixStacks = Config.Bind("01 Facilities", "MatrixProductionStacks", -1,
                new ConfigDescription("Automatic acceptance limit for each matrix item, in stacks.\n-1 inherits the all-item setting. Zero disables automatic recovery.\n\nマトリクスの自動回収上限（品目ごとのスタック数）。\n-1は全アイテム側の設定と同値。0は自動回収停止。", new AcceptableValueRange<int>(-1, 1000000)));
            itemStackLimits = Config.Bind("01 Facilities", "ItemStackLimits", "",
                "Per-item automatic acceptance limits, e.g. [Iron Ore:20],[Coal:20].\n" +
                "Specify an item ID, current display name or internal name. Individual limits take priority over shared building and matrix limits.\n" +
                "Zero disables automatic recovery. Unspecified items follow the building, matrix or all-item setting.\n\n" +
                "アイテムごとの自動回収上限。例：[鉄鉱石:20],[石炭:20]。\n" +
                "アイテムID・現在の表示名・内部名のいずれかで指定。施設・マトリックスの共通上限より優先します。\n" +
                "0は自動回収停止。指定なしの場合は建物・マトリクス・全アイテムの設定に従います。");
            directRecovery = Config.Bind("01 Facilities", "DirectRecovery", true,
                "Recover mining output, products directly into Dimensional Storage.\nDisabled for facilities with output sorters or output belts.\n\n採掘、組立機の製品を次元ストレージへ直接回収。\n取り出しソーター／出力ベルトがある施設では回収しません。");
            spray = Config.Bind("02 Spray", "Enabled", true, "Use Spray Coaters on the same planet to apply proliferators when supplying items to facilities.\nAccumulators are excluded.\n\n同じ惑星の塗布機を使い、施設投入時に自動で増産剤を塗布。\n蓄電池への塗布は行いません。");
            sprayThermalFuel = Config.Bind("02 Spray", "SprayThermalFuel", false, "Proliferate fuel supplied to thermal power plants.\n\n火力発電所の燃料へ塗布。");
            sprayResourceOnlyRecipes = Config.Bind("02 Spray", "SprayResourceOnlyRecipes", false, "Apply proliferators to recipes whose inputs are all natural resources or whose outputs are all natural resources.\n\n入力素材がすべて天然資源、または出力製品がすべて天然資源のレシピに増産材を塗布。");
            sprayFractionator = Config.Bind("02 Spray", "SprayFractionator", false, "Proliferate materials supplied directly to fractionators.\n\n分留器へ直接投入する素材に増産材を塗布。");
            spraySpeedOnlyRecipes = Config.Bind("02 Spray", "SpraySpeedOnlyRecipes", false, "Apply proliferators to recipes that only benefit from production speedup.\n\n加速効果しかないレシピにも増産材を塗布。");
            fuelPriority = Config.Bind("03 Fuel", "ThermalFuelPriority", "", "Priority fuel list for thermal power plants.\nEnter item names or IDs, separated by commas.\n\n火力発電所の優先燃料リスト。\nアイテム名またはIDをカンマ区切りで指定。");
            fuelFallbackOrder = Config.Bind("03 Fuel", "FallbackOrder", FuelFallbackOrder.HighestHeatValue, "Priority for fuels outside the priority list. Choose higher or lower heat value.\n\n優先リスト以外の燃料の選択優先度。熱量が多いか少ないかで設定します。");
            restrictThermalFuel = Config.Bind("03 Fuel", "RestrictToPriorityList", false, "Use only fuels in the priority list for thermal power plants.\n\n火力発電所では優先リストにある燃料のみ使用。");
            hydrogenMinimumInventory = Config.Bind("03 Fuel", "HydrogenMinimumInventory", 0L,
                new ConfigDescription("Skip hydrogen for thermal fuel supply when its storage quantity is at or below this threshold.\nZero means no restriction.\n\n火力発電所の燃料選択で、水素は一定値以下になったら投入しないようにする。\n0は制限なし。",
                    new AcceptableValueRange<long>(0L, Inventory.Maximum)));
            // Rewrites the config file without the removed entries and with the current sections
            // and defaults.
            Config.Save();
            // Applies every HarmonyPatch class in this assembly, including all the nested patch
            // classes below.
            harmony = new Harmony(Guid); harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Dimensional Storage 1.0.6 ready. Vanilla inventory controls. Monitor: Normal / Dimensional Storage input / Dimensional Storage output.");
        }

        /// <summary>
        /// Networks are disposed before unpatching. Instance is cleared only if it still points to
        /// this object.
        /// </summary>
        void OnDestroy()
        {
            foreach (var network in networks.Values) network.Dispose();
            window?.Destroy(); harmony?.UnpatchSelf(); if (Instance == this) Instance = null;
        }

        void Update()
        {
            // Outside a running, non-demo game, only the window is hidden; the state is left
            // untouched.
            if (GameMain.data == null || GameMain.mainPlayer == null || GameMain.instance == null ||
                GameMain.instance.isMenuDemo || !GameMain.isRunning) { window?.Hide(); return; }
            // Picks up a game that was started without going through Import by giving it an empty
            // WorldState.
            if (game != GameMain.data) UseGame(GameMain.data, new WorldState());
            if (window == null) window = new StorageWindow(this);
            window.SyncNativeInventory();
            window.Update();
        }

        /// <summary>
        /// Creates the window lazily, so it can be called before the first Update.
        /// </summary>
        internal void SyncInventory()
        {
            if (window == null) window = new StorageWindow(this);
            window.SyncNativeInventory();
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so the hand overlay is raised after the
        /// window's own update.
        /// </summary>
        void LateUpdate() => window?.RaiseHandOverlay();

        /// <summary>
        /// Resets everything tied to one game: networks, research policy, tick tracking and
        /// rotation. It also clears faulted and loading, so transfers can resume for the new data.
        /// </summary>
        void UseGame(GameData data, WorldState state)
        {
            window?.Hide(); game = data; State = state;
            foreach (var network in networks.Values) network.Dispose();
            networks.Clear(); orderedNetworks.Clear(); ManualResearchPolicy.Reset();
            lastTick = -1; planetRotation = 0; faulted = false; loading = false;
        }

        /// <summary>
        /// Networks are created on first use with the current State.inventory and then cached until
        /// UseGame clears them.
        /// </summary>
        Network GetNetwork(PlanetFactory f)
        {
            if (!networks.TryGetValue(f, out Network n)) n = networks[f] = new Network(f, this, State.inventory);
            return n;
        }

        /// <summary>
        /// Skips the pass when not Ready, when the tick was already handled, or when fewer than
        /// TransferIntervalTicks ticks have passed since lastTick.
        /// </summary>
        void Frame(GameLogic logic)
        {
            if (logic.data == null || GameMain.instance == null || GameMain.instance.isMenuDemo) return;
            if (game != logic.data) UseGame(logic.data, new WorldState());
            // Example: with lastTick at 100, tick 100 returns early and tick 101 runs, since 101 -
            // 100 is at least 1.
            long t = GameMain.gameTick; if (!Ready || t == lastTick || (lastTick >= 0 && t - lastTick < TransferIntervalTicks)) return; lastTick = t;
            try
            {
                ManualResearchPolicy.Reclaim(GameMain.mainPlayer?.mecha?.lab?.itemPoints, State.inventory);
                PlayerInventoryPatches.Collect();
                MechaStorage.Transfer(GameMain.mainPlayer?.mecha, State.inventory);
                var factories = game.factories; if (factories == null) return;
                // Uses the smaller of factoryCount and the array length, so indexing stays inside
                // the array.
                int n = Math.Min(game.factoryCount, factories.Length); if (n <= 0) return;
                // Rotate the starting planet so the same planet does not always go
                // first; each supply tier runs across all planets before the next tier.
                planetRotation = (planetRotation + 1) % n;
                var ordered = orderedNetworks;
                ordered.Clear();
                // Example: with n = 3 and planetRotation moving from 0 to 1, planets are visited
                // in the order 1, 2, 0. Null factory slots are skipped.
                for (int i = 0; i < n; i++) { var factory = factories[(planetRotation + i) % n]; if (factory != null) ordered.Add(GetNetwork(factory)); }
                // Each phase finishes on every planet before the next phase begins. Recovery on
                // all planets therefore happens before any supply, and tier 0 is supplied
                // everywhere before tier 1.
                foreach (var network in ordered) network.StartTick();
                foreach (var network in ordered) network.RecoverTick();
                for (int tier = 0; tier < 4; tier++)
                    foreach (var network in ordered) network.SupplyTier(tier);
                foreach (var network in ordered) network.FinishTick();
            }
            catch (Exception e) { faulted = true; Logger.LogError("Dimensional Storage transfer stopped; inventory remains saved: " + e); UIRealtimeTip.Popup(UiText.T("次元ストレージ転送でエラーが発生しました。LogOutput.logを確認してください。", "Dimensional Storage transfer failed. Check LogOutput.log."), true); }
        }

        /// <summary>
        /// Only works into an empty hand. Inventory.Withdraw caps the request to the stock and runs
        /// the callback inside its lock. The callback puts that amount in hand with no proliferator
        /// and returns it unchanged, so exactly that amount is removed. Example: a request for 500
        /// with 120 in stock puts 120 in hand.
        /// </summary>
        internal int Withdraw(int item, int requested)
        {
            Player player = GameMain.mainPlayer;
            if (!Ready || requested <= 0 || LDB.items.Select(item) == null || player == null ||
                player.inhandItemId != 0 || player.inhandItemCount != 0) return 0;
            return State.inventory.Withdraw(item, requested, n => {
                player.SetHandItemId_Unsafe(item);
                player.SetHandItemCount_Unsafe(n);
                player.SetHandItemInc_Unsafe(0);
                return n;
            });
        }

        /// <summary>
        /// Moves as much of the held stack as the store has room for. Rules.SplitInc decides how
        /// much of the held proliferator goes with the moved part. Example: holding 100 with room
        /// for 60 moves 60 and leaves 40 in hand.
        /// </summary>
        internal int DepositHand()
        {
            Player player = GameMain.mainPlayer;
            if (!Ready || player == null || player.inhandItemId <= 0 || player.inhandItemCount <= 0) return 0;
            int item = player.inhandItemId; int count = player.inhandItemCount;
            int moved = (int)Math.Min(count, State.inventory.Room(item));
            if (moved <= 0) return 0;
            int inc = Math.Max(0, player.inhandItemInc);
            int movedInc = Rules.SplitInc(count, inc, moved);
            player.SetHandItemCount_Unsafe(count - moved);
            player.SetHandItemInc_Unsafe(inc - movedInc);
            // When the whole stack is moved, the hand's item and proliferator are cleared as well.
            // The store itself records counts only.
            if (count == moved) { player.SetHandItemId_Unsafe(0); player.SetHandItemInc_Unsafe(0); }
            State.inventory.Add(item, moved); return moved;
        }

        /// <summary>
        /// Marks work as stale on every existing network. It is used by recipe and window patches
        /// that are handed no factory.
        /// </summary>
        static void InvalidateAllWork() { if (Instance == null) return; foreach (var n in Instance.networks.Values) n.InvalidateWork(); }
        /// <summary>
        /// Only affects networks that already exist; a planet without a network builds fresh state
        /// when GetNetwork first creates it.
        /// </summary>
        static void Invalidate(PlanetFactory f) { if (Instance != null && Instance.networks.TryGetValue(f, out Network n)) n.InvalidateTopology(); }

        [HarmonyPatch(typeof(GameLogic), "LogicFrame")] static class FramePatch { static void Postfix(GameLogic __instance) => Instance?.Frame(__instance); }
        /// <summary>
        /// Appends the state after the game's own data. If the GameData being saved is not the
        /// tracked one, an empty WorldState is written so the stream still has the block LoadPatch
        /// reads.
        /// </summary>
        [HarmonyPatch(typeof(GameData), "Export")] static class SavePatch { static void Postfix(GameData __instance, BinaryWriter w) { if (Instance != null) SaveCodec.Write(w, Instance.game == __instance ? Instance.State : new WorldState()); } }
        [HarmonyPatch(typeof(GameData), "Import")] static class LoadPatch {
            // No transfer work runs while the base game is replacing factories.
            static void Prefix(GameData __instance) { if (Instance != null) { Instance.UseGame(__instance, new WorldState()); Instance.loading = true; } }
            /// <summary>
            /// Reads the block written by SavePatch at the stream position left by the base game's
            /// Import. UseGame then clears loading.
            /// </summary>
            static void Postfix(GameData __instance, BinaryReader r) => Instance?.UseGame(__instance, SaveCodec.Read(r));
            /// <summary>
            /// On a failed import, transfers stay stopped through faulted. The exception is
            /// returned, so it still reaches the caller.
            /// </summary>
            static Exception Finalizer(Exception __exception) {
                if (__exception != null && Instance != null) { Instance.loading = false; Instance.faulted = true;
                    Instance.Logger.LogError("Dimensional Storage save load failed: " + __exception); }
                return __exception;
            }
        }
        [HarmonyPatch(typeof(PlanetFactory), "WriteObjectConn")] static class ConnectionPatch { static void Postfix(PlanetFactory __instance) => Invalidate(__instance); }
        [HarmonyPatch(typeof(PlanetFactory), "WriteObjectConnDirect")] static class DirectConnectionPatch { static void Postfix(PlanetFactory __instance) => Invalidate(__instance); }
        /// <summary>
        /// Runs right away when a dispenser connects, creating the planet's network if needed. It
        /// only runs while Ready.
        /// </summary>
        [HarmonyPatch(typeof(PlanetTransport), "ConnectToDispenser")] static class DispenserPatch { static void Postfix(PlanetTransport __instance) { Plugin p = Instance; if (p != null && p.Ready) p.GetNetwork(__instance.factory).CollectDispenserNow(); } }
        /// <summary>
        /// Runs as a prefix so the pool entry still holds the entity ID. Its bounds check skips IDs
        /// outside the monitor pool.
        /// </summary>
        [HarmonyPatch(typeof(CargoTraffic), "RemoveMonitorComponent")] static class RemoveSensorPatch { static void Prefix(CargoTraffic __instance, int id) { if (Instance != null && id > 0 && id < __instance.monitorPool.Length) Instance.State.sensors.Remove(new SensorKey(__instance.factory.planetId, __instance.monitorPool[id].entityId)); } }
        /// <summary>
        /// Returning false skips the original method, so stellar stations do no dispatch while the
        /// plugin is Ready. Other stations run it as normal.
        /// </summary>
        [HarmonyPatch(typeof(StationComponent), "DetermineDispatch")] static class RemoteDispatchPatch { static bool Prefix(StationComponent __instance) => Instance == null || !Instance.Ready || !__instance.isStellar; }
        /// <summary>
        /// Hides a station's local pairs during InternalTickLocal so local dispatch
        /// is skipped; collectors keep their pairs. The count is restored afterwards.
        /// </summary>
        [HarmonyPatch(typeof(StationComponent), "InternalTickLocal")] static class LocalDispatchPatch {
            static void Prefix(StationComponent __instance, out int __state) {
                // -1 marks that the pair count was not touched, so the finalizer leaves it alone.
                __state = -1;
                if (Instance != null && Instance.Ready && !__instance.isCollector && !__instance.isVeinCollector) {
                    __state = __instance.localPairCount;
                    __instance.localPairCount = 0;
                }
            }
            /// <summary>
            /// A finalizer runs even when InternalTickLocal throws, so the saved pair count is
            /// always put back.
            /// </summary>
            static Exception Finalizer(StationComponent __instance, int __state, Exception __exception) {
                if (__state >= 0) __instance.localPairCount = __state;
                return __exception;
            }
        }
        [HarmonyPatch(typeof(UIMonitorWindow), "_OnUpdate")] static class MonitorWindowPatch { static void Postfix(UIMonitorWindow __instance) => Instance?.window?.UpdateMonitor(__instance); }
        [HarmonyPatch(typeof(UIAssemblerWindow), "OnIncSwitchClick")] static class AssemblerModeChanged { static void Postfix() => InvalidateAllWork(); }
        [HarmonyPatch(typeof(UILabWindow), "OnIncSwitchClick")] static class LabModeChanged { static void Postfix() => InvalidateAllWork(); }
        [HarmonyPatch(typeof(UIAssemblerWindow), "OnManualServingContentChange")] static class AssemblerContentsChanged { static void Postfix() => InvalidateAllWork(); }
        [HarmonyPatch(typeof(UILabWindow), "OnItemButtonClick")] static class LabItemClicked { static void Postfix() => InvalidateAllWork(); }
        [HarmonyPatch(typeof(UILabWindow), "OnPlayerIntendToTransferItems")] static class LabItemsTransferred { static void Postfix() => InvalidateAllWork(); }

        /// <summary>
        /// Reports a coater's proliferator consumption to its planet's network.
        /// </summary>
        [HarmonyPatch(typeof(SpraycoaterComponent), "InternalUpdate")] static class CoaterConsumptionPatch {
            /// <summary>
            /// Records the coater's total proliferator before the update, so the postfix can detect
            /// any decrease.
            /// </summary>
            static void Prefix(ref SpraycoaterComponent __instance, out int __state) => __state = __instance.incCount + __instance.extraIncCount;
            static void Postfix(ref SpraycoaterComponent __instance, CargoTraffic _traffic, int __state) {
                // Only a drop in incCount + extraIncCount counts as consumption. An unchanged or
                // higher total returns early.
                if (__instance.incCount + __instance.extraIncCount >= __state || Instance == null || !Instance.Ready) return;
                if (_traffic?.factory != null && Instance.networks.TryGetValue(_traffic.factory, out Network n)) n.NotifyCoaterConsumed(__instance.id);
            }
        }
        [HarmonyPatch(typeof(PlanetFactory), "CreateEntityLogicComponents")] static class EntityCreated { static void Postfix(PlanetFactory __instance) => Invalidate(__instance); }
        [HarmonyPatch(typeof(PlanetFactory), "RemoveEntityWithComponents")] static class EntityRemoved { static void Postfix(PlanetFactory __instance) => Invalidate(__instance); }
        [HarmonyPatch(typeof(PlanetFactory), "UpgradeEntityWithComponents")] static class EntityUpgraded { static void Postfix(PlanetFactory __instance) => Invalidate(__instance); }
        /// <summary>
        /// The type array selects the overload of ClearObjectConn that takes a single int.
        /// </summary>
        [HarmonyPatch(typeof(PlanetFactory), "ClearObjectConn", new Type[] { typeof(int) })] static class ConnectionCleared { static void Postfix(PlanetFactory __instance) => Invalidate(__instance); }
        [HarmonyPatch(typeof(AssemblerComponent), "SetRecipe")] static class AssemblerRecipeChanged { static void Postfix() => InvalidateAllWork(); }
        [HarmonyPatch(typeof(LabComponent), "SetFunction")] static class LabFunctionChanged { static void Postfix() => InvalidateAllWork(); }
    }

    /// <summary>
    /// A count of zero can stay as a key after Remove. KindCount includes such keys, while Write
    /// leaves them out.
    /// </summary>
    internal sealed class Inventory
    {
        /// <summary>
        /// The upper limit for any single item's count. Room and the save reader both check against
        /// it.
        /// </summary>
        internal const long Maximum = 2305843009213693951L;
        private readonly Dictionary<int, long> counts = new Dictionary<int, long>();
        internal readonly RecoveryRegistry recovery;
        internal readonly StockSignals signals = new StockSignals();
        internal Inventory() { recovery = new RecoveryRegistry(this); }
        internal long Revision { get; private set; }
        /// <summary>
        /// ItemIds returns a copy, so callers can enumerate it while the inventory changes.
        /// </summary>
        internal int KindCount { get { lock (this) return counts.Count; } }
        internal IEnumerable<int> ItemIds { get { lock (this) return new List<int>(counts.Keys); } }
        internal long Count(int item) { lock (this) return counts.TryGetValue(item, out long n) ? n : 0; }
        /// <summary>
        /// Non-positive item IDs get zero room, which also makes Add reject them.
        /// </summary>
        internal long Room(int item) => item > 0 ? Maximum - Count(item) : 0;
        internal void Add(int item, long n)
        {
            // The lock is re-entrant, so the Room and Count calls inside it do not block. Example:
            // adding 5 to a count of 10 stores 15, increments Revision once and notifies signals
            // with (item, true, 5). Adding zero changes nothing.
            lock (this) { if (item <= 0 || n < 0 || n > Room(item)) throw new ArgumentOutOfRangeException(); if (n > 0) { counts[item] = Count(item) + n; Revision++; signals.Notify(item, true, n); } }
        }
        /// <summary>
        /// Removing more than the stock throws, and nothing is changed. A removal of zero neither
        /// bumps Revision nor notifies.
        /// </summary>
        internal void Remove(int item, long n) { lock (this) { if (n < 0 || n > Count(item)) throw new ArgumentOutOfRangeException(); if (n > 0) { counts[item] = Count(item) - n; Revision++; signals.Notify(item, false, n); } } }
        internal int Withdraw(int item, int requested, Func<int, int> putInBackpack)
        {
            lock (this)
            {
                // Example: a request of -3 becomes 0 and returns early. A request of 50 with 20 in
                // stock asks the callback for 20.
                int wanted = (int)Math.Min(Math.Max(0, requested), Count(item));
                if (wanted <= 0) return 0;
                int moved = putInBackpack(wanted);
                // The callback may move less than was asked for but never more. Only the amount
                // actually moved is removed.
                if (moved < 0 || moved > wanted) throw new InvalidOperationException("Invalid backpack transfer result");
                Remove(item, moved); return moved;
            }
        }
        /// <summary>
        /// Format: an entry count, then (int item, long count) pairs with item IDs in ascending
        /// order and zero counts left out.
        /// </summary>
        internal void Write(BinaryWriter w) { lock (this) { var items = new List<int>(); foreach (var e in counts) if (e.Value > 0) items.Add(e.Key); items.Sort(); w.Write(items.Count); foreach (int i in items) { w.Write(i); w.Write(counts[i]); } } }
        internal static Inventory Read(BinaryReader r)
        {
            // A negative count or one above 100000 fails the whole load instead of allocating
            // entries.
            int n = r.ReadInt32(); if (n < 0 || n > 100000) throw new InvalidDataException("Invalid RTS item count");
            // Rejects non-positive IDs, counts outside 1..Maximum and repeated IDs. Because every
            // entry goes through Add, Revision equals the entry count afterwards.
            var inv = new Inventory(); for (int i = 0; i < n; i++) { int item = r.ReadInt32(); long count = r.ReadInt64(); if (item <= 0 || count <= 0 || count > Maximum || inv.counts.ContainsKey(item)) throw new InvalidDataException("Invalid RTS inventory entry"); inv.Add(item, count); }
            return inv;
        }
    }
}
