/*
 * Runs one planet factory's exchange with the shared stock each tick. StartTick rebuilds cached
 * connection data, machine and utility work queues, storage subscriptions and recovery
 * registrations when the factory has changed. RecoverTick then returns machine output and station
 * supply, four SupplyTier calls feed consumers in priority order, and FinishTick serves station
 * demand, belt sensors and filtered boxes before returning the tick's moved total. Most machines
 * sit in WorkQueue schedules keyed by game tick and are woken by a computed deadline or an
 * inventory signal watch, so a tick only visits machines that need attention. Deliveries go
 * through Supply, which debits the stock and any spray coater only after the consumer accepts a
 * packet. Returns go through Recover, RecoverPacket or the recovery registry, and RecoverPacket
 * carries a share of the source's increments where the source tracks them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace lordaTix;

/// <summary>
/// Holds no item counts of its own: every unit it moves is added to or removed from the Inventory
/// given to the constructor, and the moved field tallies those units for the current tick.
/// </summary>
internal sealed class Network {
    private readonly PlanetFactory f;
    private readonly Plugin config;
    private readonly Inventory inventory;
    /// <summary>
    /// Advanced once per StartTick and wrapped to zero before int.MaxValue, so it never goes
    /// negative. Taken modulo a list length, it rotates which machine is served first, so scarce
    /// stock does not always go to the same low ids.
    /// </summary>
    private int rotation;
    /// <summary>
    /// Units transferred in either direction since StartTick reset it; FinishTick returns the
    /// total.
    /// </summary>
    private long moved;
    /// <summary>
    /// Re-entry guard for SupplyCoaters, which itself calls Supply; it is set for the whole refill
    /// and cleared in a finally block.
    /// </summary>
    private bool supplyingCoaters;
    /// <summary>
    /// Bumped whenever the topology is refreshed or invalidated; PoolView caches and
    /// EnsureUtilityWork compare against it to tell that their id lists are stale.
    /// </summary>
    private int poolGeneration;
    /// <summary>
    /// Entity ids that at least one live inserter picks from. Such machines already have an outlet,
    /// so recovery leaves their output alone.
    /// </summary>
    private readonly HashSet<int> outputSorters = new();
    /// <summary>
    /// Spray coater ids whose slot and entity were live at the last topology refresh, in rotated
    /// order; PlanSpray picks from these and EnsureUtilityWork queues them for refills.
    /// </summary>
    private readonly List<int> coaters = new();
    /// <summary>
    /// Storage boxes found at the last refresh that are storage-type buildings or belong to a
    /// battle base; EnsureStorage follows each one's nextStorage chain.
    /// </summary>
    private readonly List<StorageComponent> collectors = new();
    /// <summary>
    /// Starts above the 600-tick threshold so the first StartTick refreshes; after each refresh it
    /// is set to minus the planet jitter and counts up again.
    /// </summary>
    private int topologyAge = 1000;
    /// <summary>
    /// Stocked fuels by heat value, highest first with ties broken by lower id; fuelsLow holds the
    /// same items lowest first.
    /// </summary>
    private readonly List<ItemProto> fuelsHigh = new();
    private readonly List<ItemProto> fuelsLow = new();
    /// <summary>
    /// Item ids matched from the fuelPriority setting, in the order the tokens appear; only
    /// generators with fuelMask 1 consult it.
    /// </summary>
    private readonly List<int> thermalPriority = new();
    /// <summary>
    /// Stocked items per ammo type, sorted by Ability descending and then by id, so ChooseAmmo
    /// takes the first one still in stock.
    /// </summary>
    private readonly Dictionary<int, List<ItemProto>> ammoCandidates = new();
    /// <summary>
    /// Inventory kind count seen at the last RefreshSelections; minus one forces the first rebuild.
    /// </summary>
    private int selectionKeyCount = -1;
    private string cachedPriority;
    /// <summary>
    /// Set when a coater was emptied or reported consumption; EnsureCoaters then runs a refill
    /// before the next spray plan.
    /// </summary>
    private bool coatersNeedRefill = true;
    // Coalesced scan timers, in planet ticks (60/s): refining tanks are re-checked every
    // 60 ticks, station hoppers every 12.
    private long nextRecoverTanks;
    private long nextStationInput;
    private long nextStationOutput;
    /// <summary>
    /// Collectors and miners share the 12-tick period and the fractionator feed uses 60 ticks. All
    /// timers start at zero, so each scan runs the first time it is reached.
    /// </summary>
    private long nextRecoverCollectors;
    private long nextRecoverMiners;
    private long nextFractionatorSupply;
    /// <summary>
    /// Only stores references; nothing is scanned until the first StartTick, whose topologyAge
    /// check triggers a refresh.
    /// </summary>
    internal Network(PlanetFactory factory, Plugin settings, Inventory stock) {
        f = factory;
        config = settings;
        inventory = stock;
    }
    /// <summary>
    /// Forces a full rebuild on the next StartTick: the age passes the refresh threshold, the
    /// generation bump voids every PoolView, and the dirty flags rebuild machine queues and storage
    /// subscriptions.
    /// </summary>
    internal void InvalidateTopology() {
        topologyAge = 1000;
        poolGeneration++;
        workDirty = true;
        storageDirty = true;
    }
    /// <summary>
    /// Runs a whole tick in the required order and returns the units moved. The phase methods can
    /// also be called one by one, but moved is only reset in StartTick and read in FinishTick, so
    /// they belong to one tick in this order.
    /// </summary>
    internal long Tick() {
        StartTick();
        RecoverTick();
        SupplyTier(0);
        SupplyTier(1);
        SupplyTier(2);
        SupplyTier(3);
        return FinishTick();
    }
    internal void StartTick() {
        moved = 0;
        // Post-increment, so the comparison sees the old age. With planet id 105 the refresh sets
        // the age to -105, and the check reaches 600 again 706 ticks later.
        if (topologyAge++ >= 600) {
            RefreshTopology();
            poolGeneration++;
            workDirty = true;
            storageDirty = true;
        }
        rotation = rotation == int.MaxValue ? 0 : rotation + 1;
        // EnsureWork and EnsureUtilityWork mark recovery sources dirty, and EnsureStorage's call
        // to Dispose releases them. EnsureRecoverySources must therefore run after all three to
        // re-register within the same tick.
        EnsureWork();
        EnsureStorage();
        EnsureUtilityWork();
        EnsureRecoverySources();
        // Storage is drained before any supply tier runs, so box contents are in the stock when
        // consumers are fed.
        CollectStorage();
        RecoverTanks();
        // Belt sensors in Input mode pull cargo now; Output-mode sensors wait for FinishTick,
        // after all machine tiers have taken their share.
        TransferSensors(true);
        // Dropping the chosen coater makes the first PlanSpray of the tick re-evaluate which
        // coater has the highest ability.
        selectedCoater = -1;
        ProcessCoaterWork();
    }

    /// <summary>
    /// Station slots set to Supply always drain into the stock; everything else here returns
    /// machine output and only runs when directRecovery is enabled.
    /// </summary>
    internal void RecoverTick() {
        TransferStations(false);
        if (!config.directRecovery.Value) return;
        RecoverProducts();
        RecoverExchangers();
        RecoverMiners();
        RecoverFractionators();
        RecoverCollectors();
    }

    /// <summary>
    /// Tier order is a priority order. Self-producing assemblers and labs are fed first, then other
    /// labs, then other assemblers and fractionators, then generators, exchangers, turrets,
    /// ejectors and silos. Any other tier number does nothing.
    /// </summary>
    internal void SupplyTier(int tier) {
        switch (tier) {
            case 0: SupplyAssemblers(true); SupplyLabs(true); break;
            case 1: SupplyLabs(false); break;
            case 2: SupplyAssemblers(false); SupplyFractionators(); break;
            case 3: SupplyOther(); break;
        }
    }

    /// <summary>
    /// The three consumers run in an order rotated by the tick counter. With rotation 4 the first
    /// step is case 1, so sensors go first, then filtered storage, then station demand; each one is
    /// first in line for scarce stock one tick in three.
    /// </summary>
    internal long FinishTick() {
        for (var step = 0; step < 3; step++) {
            switch ((rotation + step) % 3) {
                case 0: TransferStations(true); break;
                case 1: TransferSensors(false); break;
                case 2: SupplyFilteredStorage(); break;
            }
        }
        return moved;
    }

    /// <summary>
    /// Rebuilds topology and storage subscriptions at once and drains every tracked box, outside
    /// the normal tick. It does not bump poolGeneration, so cached pool views stay as they were.
    /// </summary>
    internal void CollectDispenserNow() {
        RefreshTopology();
        storageDirty = true;
        EnsureStorage();
        CollectStorage();
    }

    /// <summary>
    /// Cached list of live slot ids for one pool, valid while the pool array reference, its cursor
    /// and the generation all match.
    /// </summary>
    private sealed class PoolView {
        internal Array pool;
        internal int cursor;
        internal int generation = -1;
        internal readonly List<int> ids = new();
    }

    /// <summary>
    /// One slot per PoolKind value, created on first use.
    /// </summary>
    private readonly PoolView[] poolViews = new PoolView[12];
    /// <summary>
    /// Memo of HasOutput per entity. It is cleared at each topology refresh, so belt changes in
    /// between are seen only after the next refresh or InvalidateTopology.
    /// </summary>
    private readonly Dictionary<int, bool> outputConnections = new();

    /// <summary>
    /// Returns the live ids of a component pool, starting at a rotated offset. The list is rebuilt
    /// only when a cache key changes; slot 0 is never included, and a slot counts as live when its
    /// id field equals its index.
    /// </summary>
    private ActiveIds Active(PoolKind kind, Array pool, int cursor) {
        var cache = poolViews[(int)kind] ??= new();
        if (!ReferenceEquals(cache.pool, pool) || cache.cursor != cursor || cache.generation != poolGeneration) {
            cache.ids.Clear();
            cache.pool = pool;
            cache.cursor = cursor;
            cache.generation = poolGeneration;
            // The cursor can exceed the array length, so the scan stops at whichever is smaller.
            var count = Math.Min(cursor, pool.Length);
            switch (kind) {
                case PoolKind.Assembler:
                    var assemblers = (AssemblerComponent[])pool;
                    for (var i = 1; i < count; i++) if (assemblers[i].id == i) cache.ids.Add(i);
                    break;
                case PoolKind.Lab:
                    var labs = (LabComponent[])pool;
                    for (var i = 1; i < count; i++) if (labs[i].id == i) cache.ids.Add(i);
                    break;
                case PoolKind.Tank:
                    var tanks = (TankComponent[])pool;
                    for (var i = 1; i < count; i++) if (tanks[i].id == i) cache.ids.Add(i);
                    break;
                case PoolKind.Station:
                    var stations = (StationComponent[])pool;
                    // Stations are reference types and empty slots are null, unlike the struct
                    // pools.
                    for (var i = 1; i < count; i++) if (stations[i] is not null && stations[i].id == i) cache.ids.Add(i);
                    break;
                case PoolKind.Fractionator:
                    var fractionators = (FractionatorComponent[])pool;
                    for (var i = 1; i < count; i++) if (fractionators[i].id == i) cache.ids.Add(i);
                    break;
                case PoolKind.Monitor:
                    var monitors = (MonitorComponent[])pool;
                    for (var i = 1; i < count; i++) if (monitors[i].id == i) cache.ids.Add(i);
                    break;
                case PoolKind.Generator:
                    var generators = (PowerGeneratorComponent[])pool;
                    for (var i = 1; i < count; i++) if (generators[i].id == i) cache.ids.Add(i);
                    break;
                case PoolKind.Ejector:
                    var ejectors = (EjectorComponent[])pool;
                    for (var i = 1; i < count; i++) if (ejectors[i].id == i) cache.ids.Add(i);
                    break;
                case PoolKind.Silo:
                    var silos = (SiloComponent[])pool;
                    for (var i = 1; i < count; i++) if (silos[i].id == i) cache.ids.Add(i);
                    break;
                case PoolKind.Exchanger:
                    var exchangers = (PowerExchangerComponent[])pool;
                    for (var i = 1; i < count; i++) if (exchangers[i].id == i) cache.ids.Add(i);
                    break;
                case PoolKind.Miner:
                    var miners = (MinerComponent[])pool;
                    for (var i = 1; i < count; i++) if (miners[i].id == i) cache.ids.Add(i);
                    break;
                case PoolKind.Turret:
                    var turrets = (TurretComponent[])pool;
                    for (var i = 1; i < count; i++) if (turrets[i].id == i) cache.ids.Add(i);
                    break;
            }
        }
        // The returned view shares the cached list, so it reflects the list as rebuilt by the
        // latest Active call for this kind.
        return new(cache.ids, rotation);
    }

    /// <summary>
    /// Allocation-free enumerable: foreach binds to GetEnumerator by pattern, so iterating needs no
    /// boxing and no iterator object.
    /// </summary>
    private readonly struct ActiveIds {
        private readonly List<int> ids;
        private readonly int start;

        internal ActiveIds(List<int> values, int rotation) {
            ids = values;
            // For ids [3, 5, 9] and rotation 7 the start is 1 and the order is 5, 9, 3. An empty
            // list uses start 0, so the modulo never divides by zero.
            start = values.Count == 0 ? 0 : rotation % values.Count;
        }

        public Enumerator GetEnumerator() => new(ids, start);

        internal struct Enumerator {
            private readonly List<int> ids;
            private readonly int start;
            private int n;

            internal Enumerator(List<int> values, int first) {
                ids = values;
                start = first;
                n = -1;
            }

            public bool MoveNext() => ++n < ids.Count;
            public int Current => ids[(start + n) % ids.Count];
        }
    }

    /// <summary>
    /// Yields every pool index from 1 to min(cursor, length) - 1 once, rotated. With cursor 5,
    /// length 10 and rotation 6 the count is 4, the start 2 and the order 3, 4, 1, 2; a cursor of 1
    /// or less yields nothing. Unlike Active it does not check whether slots are live.
    /// </summary>
    private IEnumerable<int> Cycle(int cursor, int length) {
        var count = Math.Min(cursor, length) - 1;
        if (count <= 0) yield break;
        var start = rotation % count;
        for (var n = 0; n < count; n++) yield return 1 + ((start + n) % count);
    }

    /// <summary>
    /// True only for an in-range entity slot whose id matches, which rejects id 0, removed entities
    /// and stale references.
    /// </summary>
    private bool Entity(int id) => id > 0 && id < f.entityPool.Length && f.entityPool[id].id == id;

    /// <summary>
    /// Rebuilds the sets that depend on how buildings are connected: picked-from entities, usable
    /// coaters and storage roots. It also clears the HasOutput memo, so connections are read again
    /// on demand.
    /// </summary>
    private void RefreshTopology() {
        // Jitter the interval by planet so a store of many factories does not refresh in unison.
        topologyAge = -Math.Abs(f.planetId % 600);
        outputConnections.Clear();
        outputSorters.Clear();
        coaters.Clear();
        collectors.Clear();
        var factorySystem = f.factorySystem;
        if (factorySystem?.inserterPool is not null) foreach (var i in Cycle(factorySystem.inserterCursor, factorySystem.inserterPool.Length)) {
            var inserter = factorySystem.inserterPool[i];
            if (inserter.id == i && inserter.pickTarget > 0) _ = outputSorters.Add(inserter.pickTarget);
        }
        var traffic = f.cargoTraffic;
        if (traffic?.spraycoaterPool is not null) foreach (var i in Cycle(traffic.spraycoaterCursor, traffic.spraycoaterPool.Length)) if (traffic.spraycoaterPool[i].id == i && Entity(traffic.spraycoaterPool[i].entityId)) coaters.Add(i);
        var store = f.factoryStorage;
        if (store?.storagePool is null) return;
        foreach (var i in Cycle(store.storageCursor, store.storagePool.Length)) {
            var storage = store.storagePool[i];
            if (storage is null || storage.id != i || !Entity(storage.entityId)) continue;
            var proto = LDB.items.Select(f.entityPool[storage.entityId].protoId);
            // The entity's protoId is looked up as an item; boxes whose item is not a storage
            // building are skipped unless the entity belongs to a battle base.
            if (f.entityPool[storage.entityId].battleBaseId <= 0 && (proto is null || proto.prefabDesc?.isStorage != true)) continue;
            collectors.Add(storage);
        }
    }

    /// <summary>
    /// Each entity is read once per topology period, and the result, true or false, is cached.
    /// </summary>
    private bool HasOutput(int entity) {
        if (outputConnections.TryGetValue(entity, out var exists)) return exists;
        return outputConnections[entity] = ReadOutput(entity);
    }

    /// <summary>
    /// An entity has output if an inserter picks from it, or if any of its first 16 connection
    /// slots leads to a live entity with a belt id.
    /// </summary>
    private bool ReadOutput(int entity) {
        if (outputSorters.Contains(entity)) return true;
        if (Entity(entity)) for (var slot = 0; slot < 16; slot++) {
            f.ReadObjectConn(entity, slot, out _, out var peer, out _);
            if (Entity(peer) && f.entityPool[peer].beltId > 0) return true;
        }
        return false;
    }

    private bool Has(int item) => inventory.Count(item) > 0;

    /// <summary>
    /// Supply never coats item ids 2206 and 2207.
    /// </summary>
    private static bool CanCoat(int item) => item != 2206 && item != 2207;

    /// <summary>
    /// Moves up to wanted units of item from the stock in instalments, each first offered to
    /// accept. The stock is debited only after accept returns true, and the coater only after that,
    /// so a refusal leaves everything unchanged and ends the loop. Returns the units delivered,
    /// which is fewer than wanted when stock runs out or the consumer refuses, and 0 for zero or
    /// negative wanted.
    /// </summary>
    private int Supply(int item, int wanted, Func<Packet, bool> accept, bool coat = true) {
        if (wanted <= 0) return 0;
        var spray = coat && config.spray.Value && CanCoat(item);
        var total = 0;
        while (total < wanted) {
            // Refilling here lets a coater emptied by the previous instalment be topped up before
            // the next plan.
            if (spray) EnsureCoaters();
            // Each instalment starts with as much as is still wanted and in stock; zero stock ends
            // the loop.
            var available = (int)Math.Min(wanted - total, inventory.Count(item));
            if (available <= 0) break;
            Packet packet = new(available, 0);
            var plan = spray ? PlanSpray(packet) : null;
            // A spray plan can cover fewer units than available, so the packet shrinks to the
            // points the coater can debit and carries the plan's increment. With 10 wanted and a
            // plan covering 6, the first packet is 6 coated units and the next iteration offers
            // the remaining 4, maybe uncoated or from another coater.
            if (plan is not null) {
                var covered = 0;
                foreach (var debit in plan.debits) covered += debit.baseCount + debit.extraCount;
                packet.count = covered;
                packet.inc = plan.points;
            }
            if (!accept(packet)) break;
            inventory.Remove(item, packet.count);
            if (plan is not null) CommitSpray(plan);
            moved += packet.count;
            total += packet.count;
        }
        return total;
    }

    /// <summary>
    /// Capacity of a filtered grid slot: the filter item's stack size, or 0 when the slot has no
    /// filter or the item is unknown.
    /// </summary>
    private static int FilterCapacity(StorageComponent.GRID grid)
        => grid.filter <= 0 ? 0 : Math.Max(0, LDB.items.Select(grid.filter)?.StackSize ?? 0);

    private void CollectStorage() => CollectChangedStorage();

    private void SupplyFilteredStorage() => SupplyChangedStorage();

    // Tanks are re-checked once per second, not every planet tick.
    private void RecoverTanks() {
        if (WorkTick < nextRecoverTanks) return;
        nextRecoverTanks = WorkTick + 60;
        var store = f.factoryStorage;
        if (store?.tankPool is null) return;
        foreach (var i in Active(PoolKind.Tank, store.tankPool, store.tankCursor)) {
            var tank = store.tankPool[i];
            if (tank.id != i || !Entity(tank.entityId)) continue;
            // An empty tank is reset to no fluid, so it can take any fluid again.
            if (tank.fluidCount == 0) {
                tank.fluidId = 0;
                tank.fluidInc = 0;
                store.tankPool[i] = tank;
                continue;
            }
            // Negative amounts and tanks without a fluid are left untouched.
            if (tank.fluidId <= 0 || tank.fluidCount < 0 || tank.fluidInc < 0) continue;
            // Only as much fluid as the stock has room for leaves the tank; Rules.SplitInc gives
            // the share of the tank's increments that goes with it, and the rest stays behind.
            var fill = (int)Math.Min(tank.fluidCount, inventory.Room(tank.fluidId));
            if (fill <= 0) continue;
            var fluid = tank.fluidId;
            var fillInc = Rules.SplitInc(tank.fluidCount, tank.fluidInc, fill);
            tank.fluidCount -= fill;
            tank.fluidInc -= fillInc;
            if (tank.fluidCount == 0) {
                tank.fluidId = 0;
                tank.fluidInc = 0;
            }
            store.tankPool[i] = tank;
            inventory.Add(fluid, fill);
            moved += fill;
        }
    }

    // Station coupling is throttled to every 12 ticks per direction.
    private void TransferStations(bool output) {
        // Each direction has its own timer, so the input pass in RecoverTick and the output pass
        // in FinishTick each run once every 12 ticks.
        if (output ? WorkTick < nextStationOutput : WorkTick < nextStationInput) return;
        if (output) nextStationOutput = WorkTick + 12;
        else nextStationInput = WorkTick + 12;
        var transport = f.transport;
        if (transport?.stationPool is null) return;
        foreach (var i in Active(PoolKind.Station, transport.stationPool, transport.stationCursor)) {
            var station = transport.stationPool[i];
            // Collectors and vein collectors are skipped here; RecoverCollectors and RecoverMiners
            // handle them under their own rules.
            if (station is null || station.id != i || station.isCollector || station.isVeinCollector || !Entity(station.entityId) || station.storage is null) continue;
            // The storage array is locked for the whole pass, so slot reads and writes are not
            // interleaved with other code that locks it.
            lock (station.storage) {
            for (var j = 0; j < station.storage.Length; j++) {
                var slot = station.storage[j];
                if (slot.itemId <= 0) continue;
                // Interstellar stations follow their remote setting and planetary ones their local
                // setting. Demand slots are filled in the output pass and Supply slots emptied in
                // the input pass.
                var logic = station.isStellar ? slot.remoteLogic : slot.localLogic;
                if (output && logic == ELogisticStorage.Demand) {
                    // Re-read the slot for every instalment: an overlapping callback must observe the last mutation.
                    var wanted = Rules.StationRoom(slot.count, slot.max, slot.localOrder, slot.remoteOrder);
                    // Station cargo is delivered uncoated, so only the count changes.
                    Supply(slot.itemId, wanted, packet => {
                        var current = station.storage[j];
                        current.count += packet.count;
                        station.storage[j] = current;
                        return true;
                    }, coat: false);
                } else if (!output && logic == ELogisticStorage.Supply) {
                    // Takes what Rules.StationAvailable allows out of the slot, capped by stock
                    // room; a negative slot increment is treated as zero when splitting.
                    var removed = (int)Math.Min(Rules.StationAvailable(slot.count, slot.localOrder, slot.remoteOrder), inventory.Room(slot.itemId));
                    if (removed <= 0) continue;
                    var removedInc = Rules.SplitInc(slot.count, Math.Max(0, slot.inc), removed);
                    var next = slot;
                    next.count -= removed;
                    next.inc -= removedInc;
                    station.storage[j] = next;
                    inventory.Add(slot.itemId, removed);
                    moved += removed;
                }
            }
            }
        }
    }

    /// <summary>
    /// Every 12 ticks, returns cargo from collector stations that have no outlet of their own, at
    /// recovery rank 1 and limited by what the slot may give up.
    /// </summary>
    private void RecoverCollectors() {
        if (WorkTick < nextRecoverCollectors) return;
        nextRecoverCollectors = WorkTick + 12;
        var transport = f.transport;
        if (transport?.stationPool is null) return;
        foreach (var i in Active(PoolKind.Station, transport.stationPool, transport.stationCursor)) {
            var station = transport.stationPool[i];
            if (station is null || station.id != i || !station.isCollector || station.storage is null || HasOutput(station.entityId)) continue;
            // slot is a fresh copy per iteration, so the delegates read the slot they were made
            // for rather than the shared loop variable.
            for (var j = 0; j < station.storage.Length; j++) { int slot = j;
                var store = station.storage[j];
                if (store.itemId <= 0) continue;
                RecoverPacket(store.itemId, () => new(station.storage[slot].count, station.storage[slot].inc), packet => {
                    var current = station.storage[slot];
                    current.count = packet.count;
                    current.inc = packet.inc;
                    station.storage[slot] = current;
                }, Rules.StationAvailable(store.count, store.localOrder, store.remoteOrder), true, RecoveryPriority.Unlimited);
            }
        }
    }

    /// <summary>
    /// Every 60 ticks, fills fractionators that no belt feeds, and picks a recipe from the stock
    /// for idle ones.
    /// </summary>
    private void SupplyFractionators() {
        if (WorkTick < nextFractionatorSupply) return;
        nextFractionatorSupply = WorkTick + 60;
        var sys = f.factorySystem;
        if (sys?.fractionatorPool is null) return;
        foreach (var id in Active(PoolKind.Fractionator, sys.fractionatorPool, sys.fractionatorCursor)) {
            var fractionator = sys.fractionatorPool[id];
            if (fractionator.id != id || !Entity(fractionator.entityId)) continue;
            // A belt on either fluid port that is not an output means a belt already supplies
            // input, so the machine is left alone.
            if ((fractionator.belt1 > 0 && !fractionator.isOutput1) || (fractionator.belt2 > 0 && !fractionator.isOutput2)) continue;
            if (fractionator.fluidId <= 0) {
                // An idle fractionator takes the first unlocked recipe, in
                // RecipeProto.fractionatorRecipes order, whose input item is in stock.
                foreach (var recipe in RecipeProto.fractionatorRecipes) {
                    if (recipe.Items is { Length: > 0 } && Has(recipe.Items[0]) && f.gameData.history.RecipeUnlocked(recipe.ID)) {
                        fractionator.SetRecipe(recipe.Items[0], f.entitySignPool);
                        sys.fractionatorPool[id] = fractionator;
                        break;
                    }
                }
            }
            // Input is topped up to 240 units; at 240 or more nothing is added.
            if (fractionator.fluidId <= 0 || fractionator.fluidInputCount >= 240) continue;
            Supply(fractionator.fluidId, 240 - fractionator.fluidInputCount, packet => {
                var current = sys.fractionatorPool[id];
                current.fluidInputCount += packet.count;
                // The cargo counter tracks a quarter of the unit count, so 8 units add 2 cargo.
                current.fluidInputCargoCount += packet.count / 4f;
                current.fluidInputInc += packet.inc;
                sys.fractionatorPool[id] = current;
                return true;
            }, coat: config.sprayFractionator.Value);
        }
    }

    /// <summary>
    /// Returns product and fluid output from fractionators due in the FractionatorRecover queue,
    /// skipping any that an inserter picks from.
    /// </summary>
    private void RecoverFractionators() {
        var sys = f.factorySystem;
        if (sys?.fractionatorPool is null) return;
        foreach (var id in Due(Job.FractionatorRecover)) {
            var fractionator = sys.fractionatorPool[id];
            if (fractionator.id != id || !Entity(fractionator.entityId) || outputSorters.Contains(fractionator.entityId)) continue;
            // Products are recovered only when nothing is connected at belt0, under the regular
            // production limits at rank 4.
            if (fractionator.productId > 0 && fractionator.belt0 <= 0) Recover(fractionator.productId,
                () => sys.fractionatorPool[id].productOutputCount,
                n => { var current = sys.fractionatorPool[id]; current.productOutputCount -= n; sys.fractionatorPool[id] = current; },
                rank: RecoveryPriority.Normal);
            // Fluid output is recovered only when neither fluid port has an output belt.
            // applyAcceptanceLimit false caps it by stock room alone, not by the production limits
            // or the recovery preference.
            if (fractionator.fluidId <= 0 || (fractionator.belt1 > 0 && fractionator.isOutput1) || (fractionator.belt2 > 0 && fractionator.isOutput2)) continue;
            RecoverPacket(fractionator.fluidId,
                () => new(sys.fractionatorPool[id].fluidOutputCount, sys.fractionatorPool[id].fluidOutputInc),
                packet => { var current = sys.fractionatorPool[id]; current.fluidOutputCount = packet.count; current.fluidOutputInc = packet.inc; sys.fractionatorPool[id] = current; }, applyAcceptanceLimit: false, rank: RecoveryPriority.Normal);
        }
    }

    /// <summary>
    /// Moves cargo between the stock and the belt a sensor watches. The flag selects which sensors
    /// act: Input-mode ones when true, Output-mode ones when false; Normal sensors never act.
    /// </summary>
    private void TransferSensors(bool input) {
        var traffic = f.cargoTraffic;
        if (traffic?.monitorPool is null) return;
        foreach (var id in Active(PoolKind.Monitor, traffic.monitorPool, traffic.monitorCursor)) {
            var monitor = traffic.monitorPool[id];
            if (monitor.id != id || !Entity(monitor.entityId)) continue;
            var setting = config.State.Sensor(f.planetId, monitor.entityId);
            if (setting.mode == SensorMode.Normal || input != (setting.mode == SensorMode.Input)) continue;
            var beltId = monitor.targetBeltId;
            if (beltId <= 0 || beltId >= traffic.beltPool.Length || traffic.beltPool[beltId].id != beltId) continue;
            // Sensors with power at or below 0.1 do nothing; without an animation pool, power is
            // not checked.
            if (f.entityAnimPool is not null && f.entityAnimPool[monitor.entityId].power <= 0.1f) continue;
            var belt = traffic.beltPool[beltId];
            var path = traffic.GetCargoPath(belt.segPathId);
            if (path is null) continue;
            // The belt position is the belt's segment index plus its pivot offset plus the sensor
            // offset, and it must fall inside the cargo path.
            var index = belt.segIndex + belt.segPivotOffset + monitor.offset;
            if (index < 0 || index >= path.pathLength) continue;
            if (setting.mode == SensorMode.Output) {
                var item = setting.item;
                if (item <= 0 || inventory.Count(item) == 0) continue;
                // Up to 4 units go out as one cargo stack, and the stock is debited only if the
                // path accepted the insert.
                var stack = (byte)Math.Min(4, inventory.Count(item));
                if (!path.TryInsertItem(index, item, stack, 0)) continue;
                inventory.Remove(item, stack);
                moved += stack;
                continue;
            }
            var onlyItem = 0;
            var extracted = path.QueryItemAtIndex(index, out var count, out _);
            if (extracted <= 0) continue;
            if (onlyItem > 0 && extracted != onlyItem) continue;
            // A cargo is taken whole: it stays on the belt when the stock lacks room for all of it
            // or the removal fails.
            if (inventory.Room(extracted) < count || !path.RemoveCargoAtIndex(index)) continue;
            inventory.Add(extracted, count);
            moved += count;
        }
    }

    // Assembler and self-sufficient lab coupling are disjoint schedules.
    private void SupplyAssemblers(bool selfProducing) => SupplyScheduledAssemblers(selfProducing);

    private void SupplyLabs(bool selfProducing) => SupplyScheduledLabs(selfProducing);

    /// <summary>
    /// True when some required item is also among the products.
    /// </summary>
    private static bool IsSelfProducing(RecipeExecuteData recipe) {
        if (recipe?.requires is null || recipe.products is null) return false;
        foreach (var required in recipe.requires) if (required > 0 && Array.IndexOf(recipe.products, required) >= 0) return true;
        return false;
    }

    /// <summary>
    /// True only for a non-empty list in which every item is known and of type Resource.
    /// </summary>
    private static bool AllResources(int[] items) {
        if (items is not { Length: > 0 }) return false;
        foreach (var item in items) {
            var proto = LDB.items.Select(item);
            if (proto is null || proto.Type != EItemType.Resource) return false;
        }
        return true;
    }

    /// <summary>
    /// Tops up each input slot of a recipe from the stock, writing counts and increments straight
    /// into the machine's served and inc arrays. Returns true if any slot received items.
    /// </summary>
    private bool FeedRecipe(RecipeExecuteData recipe, int[] served, int[] inc, int bufferCycles = 1, int bufferItems = 0) {
        if (recipe?.requires is null || recipe.requireCounts is null || served is null || inc is null) return false;
        // Spraying needs two things: the recipe is not resource-only or sprayResourceOnlyRecipes
        // allows it, and the recipe is productive or spraySpeedOnlyRecipes allows it.
        var spray = (config.sprayResourceOnlyRecipes.Value || !Flags(recipe).resources) && (recipe.productive || config.spraySpeedOnlyRecipes.Value);
        var any = false;
        for (var i = 0; i < recipe.requires.Length && i < served.Length && i < inc.Length && i < recipe.requireCounts.Length; i++) {
            var slot = i;
            // The target per slot is max(requireCount, bufferItems) when bufferItems is set,
            // otherwise requireCount times bufferCycles, saturated at int.MaxValue. With
            // requireCounts [2, 1] and 3 cycles the targets are 6 and 3.
            var missing = Rules.Missing(served[i], bufferItems > 0 ? Math.Max(recipe.requireCounts[i], bufferItems) : (int)Math.Min(int.MaxValue, (long)recipe.requireCounts[i] * bufferCycles));
            if (missing <= 0 || inventory.Count(recipe.requires[i]) <= 0) continue;
            if (Supply(recipe.requires[i], missing, packet => {
                // checked arithmetic throws instead of wrapping; the exception leaves Supply
                // before the stock is debited and before either array is written.
                var count = checked(served[slot] + packet.count);
                var increments = checked(inc[slot] + packet.inc);
                served[slot] = count;
                inc[slot] = increments;
                return true;
            }, spray) > 0) any = true;
        }
        return any;
    }

    /// <summary>
    /// Rebuilds the fuel, priority and ammo lists only when the number of stocked kinds or the
    /// priority setting changed since the last call.
    /// </summary>
    private void RefreshSelections() {
        if (selectionKeyCount == inventory.KindCount && cachedPriority == config.fuelPriority.Value) return;
        selectionKeyCount = inventory.KindCount;
        cachedPriority = config.fuelPriority.Value;
        fuelsHigh.Clear();
        fuelsLow.Clear();
        thermalPriority.Clear();
        ammoCandidates.Clear();
        foreach (var itemId in inventory.ItemIds) {
            var item = LDB.items.Select(itemId);
            if (item is null) continue;
            if (item.HeatValue > 0 && item.FuelType != 0) fuelsHigh.Add(item);
            if (item.AmmoType != 0) {
                if (!ammoCandidates.TryGetValue((int)item.AmmoType, out var candidates)) candidates = ammoCandidates[(int)item.AmmoType] = new();
                candidates.Add(item);
            }
        }
        fuelsHigh.Sort((a, b) => { var value = b.HeatValue.CompareTo(a.HeatValue); return value == 0 ? a.ID.CompareTo(b.ID) : value; });
        fuelsLow.AddRange(fuelsHigh);
        fuelsLow.Sort((a, b) => { var value = a.HeatValue.CompareTo(b.HeatValue); return value == 0 ? a.ID.CompareTo(b.ID) : value; });
        foreach (var candidates in ammoCandidates.Values) candidates.Sort((a, b) => { var value = b.Ability.CompareTo(a.Ability); return value == 0 ? a.ID.CompareTo(b.ID) : value; });
        // Tokens are comma separated and trimmed. A token matches a fuel by numeric id or by
        // either name field, ignoring case; unmatched tokens are ignored.
        foreach (var raw in cachedPriority.Split(',')) {
            var token = raw.Trim();
            if (token.Length == 0) continue;
            foreach (var item in fuelsHigh) if (int.TryParse(token, out var id) && id == item.ID || string.Equals(item.name, token, StringComparison.OrdinalIgnoreCase) || string.Equals(item.Name, token, StringComparison.OrdinalIgnoreCase)) thermalPriority.Add(item.ID);
        }
    }

    /// <summary>
    /// A fuelMask of 1 is the thermal case: configured priority first, then, unless
    /// restrictThermalFuel stops there, the full fuel list in the configured fallback order. Other
    /// generators take the highest-heat stocked fuel they accept. Returns 0 when nothing fits.
    /// </summary>
    private int ChooseFuel(PowerGeneratorComponent gen) {
        RefreshSelections();
        var thermal = gen.fuelMask == 1;
        if (thermal) foreach (var item in thermalPriority) {
            var proto = LDB.items.Select(item);
            if (FuelAllowed(proto, gen) && Has(item)) return item;
        }
        if (thermal && config.restrictThermalFuel.Value) return 0;
        foreach (var proto in thermal && config.fuelFallbackOrder.Value == FuelFallbackOrder.LowestHeatValue ? fuelsLow : fuelsHigh) {
            if (FuelAllowed(proto, gen) && Has(proto.ID)) return proto.ID;
        }
        return 0;
    }

    /// <summary>
    /// A fuel must have heat and share a bit with the generator's mask. For mask 1, ids 1141 to
    /// 1143, the same ids as sprayItems, are excluded, and id 1120 is allowed only when
    /// HydrogenPolicy.CanUse accepts its stock count against hydrogenMinimumInventory.
    /// </summary>
    private bool FuelAllowed(ItemProto p, PowerGeneratorComponent gen) => p is not null && p.HeatValue > 0 && (p.FuelType & gen.fuelMask) != 0 && (gen.fuelMask != 1 || p.ID < 1141 || p.ID > 1143) && (gen.fuelMask != 1 || p.ID != HydrogenPolicy.ItemId || HydrogenPolicy.CanUse(inventory.Count(p.ID), config.hydrogenMinimumInventory.Value));

    /// <summary>
    /// Picks the stocked item with the highest Ability whose catalyst type matches the generator's
    /// mask, ties going to the lower id; 0 when none matches.
    /// </summary>
    private int ChooseCatalyst(PowerGeneratorComponent gen) {
        var result = 0;
        var best = int.MinValue;
        foreach (var itemId in inventory.ItemIds) {
            var item = LDB.items.Select(itemId);
            if (item is null || (item.CatalystType & gen.catalystMask) == 0 || !Has(itemId)) continue;
            if (item.Ability > best || item.Ability == best && (result == 0 || itemId < result)) {
                result = itemId;
                best = item.Ability;
            }
        }
        return result;
    }

    /// <summary>
    /// First stocked item for the turret's ammo type in Ability order, or 0.
    /// </summary>
    private int ChooseAmmo(TurretComponent turret) {
        RefreshSelections();
        if (ammoCandidates.TryGetValue((int)turret.ammoType, out var candidates)) foreach (var item in candidates) if (Has(item.ID)) return item.ID;
        return 0;
    }

    /// <summary>
    /// Tops up generators, exchangers, turrets, ejectors and silos taken from their due queues.
    /// Machines keep their current item when they have one and otherwise get a chosen one; DueIds
    /// re-queues each machine after its loop body.
    /// </summary>
    private void SupplyOther() {
        var power = f.powerSystem;
        if (power?.genPool is not null) foreach (var id in Due(Job.Fuel)) {
            var gen = power.genPool[id];
            if (gen.id != id || !Entity(gen.entityId)) continue;
            if (gen.gamma) {
                // Catalyst generators are skipped while they hold more than one catalyst, while an
                // empty one still has more than one point left, or while useIonLayer is off.
                // Otherwise they are topped up to 2.
                if (gen.catalystCount > 1 || gen.catalystCount == 0 && gen.catalystPoint > 1 || !f.gameData.history.useIonLayer) continue;
                var catalyst = gen.catalystId > 0 ? gen.catalystId : ChooseCatalyst(gen);
                if (catalyst <= 0) continue;
                Supply(catalyst, 2 - gen.catalystCount, packet => { var current = power.genPool[id]; current.SetNewCatalyst(catalyst, checked((short)(current.catalystCount + packet.count)), checked((short)(current.catalystInc + packet.inc))); power.genPool[id] = current; return true; });
            } else {
                // Fuel generators are skipped when they have no mask, hold more than one fuel, or
                // are empty but still have more energy than FuelRate burns in one tick. They are
                // topped up to 10, and fuel for mask 1 is coated only when sprayThermalFuel is
                // set.
                if (gen.fuelMask == 0 || gen.fuelCount > 1 || (gen.fuelCount == 0 && gen.fuelEnergy > FuelRate(gen))) continue;
                var fuel = gen.fuelId > 0 ? gen.fuelId : ChooseFuel(gen);
                if (fuel <= 0) continue;
                Supply(fuel, 10 - gen.fuelCount, packet => { var current = power.genPool[id]; current.SetNewFuel(fuel, checked((short)(current.fuelCount + packet.count)), checked((short)(current.fuelInc + packet.inc))); power.genPool[id] = current; return true; }, coat: gen.fuelMask != 1 || config.sprayThermalFuel.Value);
            }
        }
        SupplyExchangers();
        var turrets = f.defenseSystem?.turrets;
        if (turrets?.buffer is not null) foreach (var id in Due(Job.Turret)) {
            var turret = turrets.buffer[id];
            if (turret.id != id || !Entity(turret.entityId) || turret.itemCount > 1 || turret.ammoType == EAmmoType.None) continue;
            var ammo = turret.itemId > 0 ? turret.itemId : ChooseAmmo(turret);
            if (ammo == 0) continue;
            // SetNewItem can refuse the item; the accept callback then returns false and Supply
            // stops without debiting. Turrets are topped up to 5, and only once down to one item.
            Supply(ammo, 5 - turret.itemCount, packet => { var current = turrets.buffer[id]; if (!current.SetNewItem(ammo, checked((short)(current.itemCount + packet.count)), checked((short)(current.itemInc + packet.inc)))) return false; turrets.buffer[id] = current; return true; });
        }
        var factorySystem = f.factorySystem;
        if (factorySystem is null) return;
        // Ejectors and silos holding at most one item are refilled to 20 with the bullet id
        // already set on them; with none set, nothing is supplied.
        if (factorySystem.ejectorPool is not null) foreach (var id in Due(Job.Ejector)) {
            var ejector = factorySystem.ejectorPool[id];
            if (ejector.id != id || !Entity(ejector.entityId) || ejector.bulletCount > 1) continue;
            var bullet = ejector.bulletId;
            if (bullet <= 0) continue;
            Supply(bullet, 20 - ejector.bulletCount, packet => { var current = factorySystem.ejectorPool[id]; current.bulletCount = checked(current.bulletCount + packet.count); current.bulletInc = checked(current.bulletInc + packet.inc); factorySystem.ejectorPool[id] = current; return true; });
        }
        if (factorySystem.siloPool is null) return;
        foreach (var id in Due(Job.Silo)) {
            var silo = factorySystem.siloPool[id];
            if (silo.id != id || !Entity(silo.entityId) || silo.bulletCount > 1) continue;
            var bullet = silo.bulletId;
            if (bullet <= 0) continue;
            Supply(bullet, 20 - silo.bulletCount, packet => { var current = factorySystem.siloPool[id]; current.bulletCount = checked(current.bulletCount + packet.count); current.bulletInc = checked(current.bulletInc + packet.inc); factorySystem.siloPool[id] = current; return true; });
        }
    }

    /// <summary>
    /// Recipe machines first, then catalyst generators that have a product and no outlet, at rank
    /// 1.
    /// </summary>
    private void RecoverProducts() {
        RecoverScheduledRecipes();
        var power = f.powerSystem;
        if (power?.genPool is null) return;
        foreach (var id in Due(Job.Photon)) {
            var gen = power.genPool[id];
            if (gen.id != id || !Entity(gen.entityId) || !gen.gamma || HasOutput(gen.entityId) || gen.productId <= 0 || gen.productCount < 1) continue;
            Recover(gen.productId, () => (int)power.genPool[id].productCount,
                n => { var current = power.genPool[id]; current.productCount -= n; power.genPool[id] = current; }, rank: RecoveryPriority.Unlimited);
        }
    }

    /// <summary>
    /// Under the inventory lock, drains all products of a machine as soon as one product slot
    /// passes the checks: it has output, the production limit leaves room, and recovery is
    /// preferred at the recipe's rank.
    /// </summary>
    private void RecoverRecipe(RecipeExecuteData recipe, int[] produced) {
        if (recipe?.products is null || produced is null) return;
        var rank = Flags(recipe).recovery;
        lock (inventory)
            for (var i = 0; i < recipe.products.Length && i < produced.Length; i++) {
                var item = recipe.products[i];
                if (item <= 0 || produced[i] <= 0 || ProductionLimit.Room(inventory, item, config.buildingStacks.Value, config.matrixStacks.Value, config.itemStackLimits.Value, config.allItemStacks.Value) <= 0 || !PreferRecovery(item, rank) || produced[i] <= 0 || ProductionLimit.Room(inventory, item, config.buildingStacks.Value, config.matrixStacks.Value, config.itemStackLimits.Value, config.allItemStacks.Value) <= 0) continue;
                DrainRecipeProducts(recipe, produced);
                return;
            }
    }

    /// <summary>
    /// Moves each product slot's output into the stock, capped by stock room, and returns what was
    /// moved from returnedSlot; that slot's amount is not added to the stock, because the caller
    /// hands it on. With produced [5, 3], ample room and returnedSlot 1, 5 units go to the stock
    /// and 3 are returned. The default -1 adds everything.
    /// </summary>
    private int DrainRecipeProducts(RecipeExecuteData recipe, int[] produced, int returnedSlot = -1) {
        var returned = 0;
        for (var i = 0; i < recipe.products.Length && i < produced.Length; i++) {
            var product = recipe.products[i];
            if (product <= 0 || produced[i] <= 0) continue;
            var movable = (int)Math.Min(produced[i], inventory.Room(product));
            if (movable <= 0) continue;
            produced[i] -= movable;
            moved += movable;
            if (i == returnedSlot) returned = movable;
            else inventory.Add(product, movable);
        }
        return returned;
    }

    /// <summary>
    /// For counts without increments: once the stock delegate reports output and recovery is
    /// preferred, moves as much as the production limit allows. The delegate is read twice, once to
    /// test and once to size the move.
    /// </summary>
    private void Recover(int item, Func<int> stock, Action<int> subtract, int rank = RecoveryPriority.Normal) {
        if (stock() <= 0 || !PreferRecovery(item, rank)) return;
        var movable = (int)Math.Min(Math.Max(0, stock()), ProductionLimit.Room(inventory, item, config.buildingStacks.Value, config.matrixStacks.Value, config.itemStackLimits.Value, config.allItemStacks.Value));
        if (movable <= 0) return;
        subtract(movable);
        inventory.Add(item, movable);
        moved += movable;
    }

    /// <summary>
    /// targetState 1 tops up the empty-item slot and -1 the full-item slot, to 5 units, only when
    /// one or none remain; other states get nothing. These deliveries are uncoated.
    /// </summary>
    private void SupplyExchangers() {
        var power = f.powerSystem;
        if (power?.excPool is null) return;
        foreach (var id in Due(Job.ExchangerSupply)) {
            var exchanger = power.excPool[id];
            if (exchanger.id != id || !Entity(exchanger.entityId)) continue;
            if (exchanger.targetState == 1) {
                if (exchanger.emptyCount > 1 || exchanger.emptyId <= 0) continue;
                Supply(exchanger.emptyId, 5 - exchanger.emptyCount, packet => { var current = power.excPool[id]; var inc = checked((short)packet.inc); current.SetEmptyCount(checked(current.emptyCount + packet.count), checked(current.emptyInc + inc)); power.excPool[id] = current; return true; }, coat: false);
            } else if (exchanger.targetState == -1) {
                if (exchanger.fullCount > 1 || exchanger.fullId <= 0) continue;
                Supply(exchanger.fullId, 5 - exchanger.fullCount, packet => { var current = power.excPool[id]; var inc = checked((short)packet.inc); current.SetFullCount(checked(current.fullCount + packet.count), checked(current.fullInc + inc)); power.excPool[id] = current; return true; }, coat: false);
            }
        }
    }

    /// <summary>
    /// The opposite slot of SupplyExchangers: targetState 1 returns full items and -1 returns empty
    /// items, for exchangers without an outlet.
    /// </summary>
    private void RecoverExchangers() {
        var power = f.powerSystem;
        if (power?.excPool is null) return;
        foreach (var id in Due(Job.ExchangerRecover)) {
            var exchanger = power.excPool[id];
            if (exchanger.id != id || !Entity(exchanger.entityId) || HasOutput(exchanger.entityId)) continue;
            if (exchanger.targetState == 1 && exchanger.fullId > 0) RecoverPacket(exchanger.fullId,
                () => new(power.excPool[id].fullCount, power.excPool[id].fullInc),
                packet => { var current = power.excPool[id]; current.SetFullCount(packet.count, packet.inc); power.excPool[id] = current; }, rank: RecoveryPriority.Normal);
            else if (exchanger.targetState == -1 && exchanger.emptyId > 0) RecoverPacket(exchanger.emptyId,
                () => new(power.excPool[id].emptyCount, power.excPool[id].emptyInc),
                packet => { var current = power.excPool[id]; current.SetEmptyCount(packet.count, packet.inc); power.excPool[id] = current; }, rank: RecoveryPriority.Normal);
        }
    }

    // Miners and vein collectors are reviewed every 12 ticks.
    private void RecoverMiners() {
        if (WorkTick < nextRecoverMiners) return;
        nextRecoverMiners = WorkTick + 12;
        var sys = f.factorySystem;
        if (sys?.minerPool is null) return;
        foreach (var i in Active(PoolKind.Miner, sys.minerPool, sys.minerCursor)) { var m = sys.minerPool[i];
            // A miner qualifies only without an insert target and without any outlet. Its product
            // carries no increments, so the packet is built with 0.
            if (m.id != i || !Entity(m.entityId) || m.productId <= 0 || m.insertTarget != 0 || HasOutput(m.entityId)) continue;
            RecoverPacket(m.productId, () => new(sys.minerPool[i].productCount, 0),
                packet => { var current = sys.minerPool[i]; current.productCount = packet.count; sys.minerPool[i] = current; }, rank: RecoveryPriority.Mining);
        }
        var transport = f.transport;
        if (transport?.stationPool is null) return;
        foreach (var i in Active(PoolKind.Station, transport.stationPool, transport.stationCursor)) { var station = transport.stationPool[i];
            if (station is null || station.id != i || !station.isVeinCollector || !Entity(station.entityId) || HasOutput(station.entityId) || station.storage is null) continue;
            var minerId = f.entityPool[station.entityId].minerId;
            // A vein collector is recovered only when its entity's miner slot is live, belongs to
            // the same entity and has no insert target.
            if (minerId <= 0 || minerId >= sys.minerPool.Length || sys.minerPool[minerId].id != minerId || sys.minerPool[minerId].entityId != station.entityId || sys.minerPool[minerId].insertTarget != 0) continue;
            for (var j = 0; j < station.storage.Length; j++) { int slot = j;
                var store = station.storage[slot];
                if (store.itemId <= 0 || store.count <= 0) continue;
                var amount = Rules.StationAvailable(store.count, store.localOrder, store.remoteOrder);
                RecoverPacket(store.itemId, () => new(station.storage[slot].count, station.storage[slot].inc),
                    packet => { var current = station.storage[slot]; current.count = packet.count; current.inc = packet.inc; station.storage[slot] = current; }, amount, true, RecoveryPriority.Mining);
            }
        }
    }

    /// <summary>
    /// Moves count and increments from one source slot into the stock. The amount is the smallest
    /// of the slot count, limit, and room, which is the production-limit room when
    /// applyAcceptanceLimit is set and plain stock room otherwise. With count 10, limit 3 and room
    /// 50 the slot is set to 7. Sources with negative increments are left alone.
    /// </summary>
    private void RecoverPacket(int item, Func<Packet> stock, Action<Packet> set, int limit = int.MaxValue, bool applyAcceptanceLimit = true, int rank = RecoveryPriority.Normal) {
        var current = stock();
        if (current.count <= 0) return;
        if (applyAcceptanceLimit && !PreferRecovery(item, rank)) return;
        var movable = (int)Math.Min(Math.Min(Math.Max(0, current.count), Math.Max(0, limit)), applyAcceptanceLimit ? ProductionLimit.Room(inventory, item, config.buildingStacks.Value, config.matrixStacks.Value, config.itemStackLimits.Value, config.allItemStacks.Value) : inventory.Room(item));
        if (movable <= 0 || current.inc < 0) return;
        var inc = Rules.SplitInc(current.count, current.inc, movable);
        set(new(current.count - movable, current.inc - inc));
        inventory.Add(item, movable);
        moved += movable;
    }

    /// <summary>
    /// Refills only when a coater asked for it and no refill is already running.
    /// </summary>
    private void EnsureCoaters() {
        if (coatersNeedRefill && !supplyingCoaters) SupplyCoaters();
    }

    // Do not debit a coater until the complete recipe credit is known. Short coverage remains exact.
    private SprayPlan PlanSpray(Packet p) {
        // Returns null when there is nothing to plan or the packet already carries more than 10
        // increments per unit.
        if (p.count <= 0 || p.inc < 0 || p.inc > p.count * 10L) return null;
        // A running helper remains selected; invalid or removed helpers are rediscovered.
        // Use the highest-ability usable coater; otherwise keep the lowest slot id.
        var id = selectedCoater;
        var ability = 0;
        if (id > 0 && id < f.cargoTraffic.spraycoaterPool.Length) {
            var selected = f.cargoTraffic.spraycoaterPool[id];
            if (selected.id == id && Entity(selected.entityId) && selected.incAbility > 0 && selected.incAbility <= 10 && selected.incSprayTimes > 0 && selected.incCount >= 0 && selected.extraIncCount >= 0 && selected.incCount + (long)selected.extraIncCount > 0 && Powered(selected)) ability = selected.incAbility; else id = -1;
        }
        if (id < 0) {
            id = 0;
            foreach (var index in coaters) {
                var candidate = f.cargoTraffic.spraycoaterPool[index];
                if (candidate.id != index || !Entity(candidate.entityId) || candidate.incAbility <= 0 || candidate.incAbility > 10 || candidate.incSprayTimes <= 0 || candidate.incCount < 0 || candidate.extraIncCount < 0 || candidate.incCount + (long)candidate.extraIncCount <= 0 || !Powered(candidate)) continue;
                if (candidate.incAbility > ability || (candidate.incAbility == ability && (id == 0 || index < id))) { id = index; ability = candidate.incAbility; }
            }
            selectedCoater = id;
        }
        if (id == 0) return null;
        var coater = f.cargoTraffic.spraycoaterPool[id];
        // The plan covers at most the coater's remaining points, so a short coater yields a plan
        // for fewer points than Rules.SprayCost asks for.
        var available = Math.Min((int)Math.Min(int.MaxValue, coater.incCount + (long)coater.extraIncCount), Rules.SprayCost(p.count, p.inc, ability));
        if (available <= 0) return null;
        // Extra points are spent before base points.
        var extra = Math.Min(coater.extraIncCount, available);
        var @base = available - extra;
        // The plan and debit objects are reused, so a plan is only valid until the next PlanSpray
        // call.
        var plan = reusableSprayPlan;
        plan.points = Rules.SprayInc(p.count, p.inc, ability, available);
        plan.debits.Clear();
        var debit = reusableSprayDebit;
        debit.id = id;
        debit.baseCount = @base;
        debit.extraCount = extra;
        debit.item = coater.incItemId;
        // Spray items used up: whole multiples of incSprayTimes crossed by removing the base
        // points. With incSprayTimes 60, incCount 130 and 20 base points, 130 / 60 = 2 and 110 /
        // 60 = 1, so 1 item is counted.
        debit.consumed = coater.incCount / coater.incSprayTimes - (coater.incCount - @base) / coater.incSprayTimes;
        plan.debits.Add(debit);
        return plan;
    }

    /// <summary>
    /// A coater without an animation pool, or outside its range, counts as unpowered.
    /// </summary>
    private bool Powered(SpraycoaterComponent c) => f.entityAnimPool is not null && c.entityId < f.entityAnimPool.Length && f.entityAnimPool[c.entityId].power > 0.1f;

    // Statistics are committed only after the matching factory input has been created.
    private void CommitSpray(SprayPlan plan) {
        foreach (var debit in plan.debits) {
            var coater = f.cargoTraffic.spraycoaterPool[debit.id];
            coater.incCount -= debit.baseCount;
            coater.extraIncCount -= debit.extraCount;
            // An emptied coater forgets its item and ability and is queued for an immediate
            // refill.
            if (coater.incCount == 0 && coater.extraIncCount == 0) { coater.incItemId = 0; coater.incAbility = 0; coatersNeedRefill = true; coaterWork.Schedule(debit.id, 0); }
            f.cargoTraffic.spraycoaterPool[debit.id] = coater;
            CoaterConsumed(debit.id);
            var statistics = f.gameData.statistics?.production?.factoryStatPool;
            // The spray items used up are added to this factory's consumption register when the
            // pool and the item id are in range.
            if (statistics is not null && f.index < statistics.Length && statistics[f.index]?.consumeRegister is { } registry && debit.item > 0 && debit.item < registry.Length) registry[debit.item] += debit.consumed;
        }
    }

    /// <summary>
    /// Takes every due coater and fills it one spray item at a time until another item would exceed
    /// capacity or the stock runs dry. Coaters are visited again only when CommitSpray or
    /// CoaterConsumed re-queue them or a watched signal wakes them.
    /// </summary>
    private void SupplyCoaters() {
        if (!config.spray.Value || supplyingCoaters) return;
        selectedCoater = -1;
        supplyingCoaters = true;
        coatersNeedRefill = false;
        try {
            while (coaterWork.Take(WorkTick, out var id)) {
                var coater = f.cargoTraffic.spraycoaterPool[id];
                if (coater.id != id || !Entity(coater.entityId)) continue;
                var item = 0;
                // The first of sprayItems that is in stock and either fits an empty coater or
                // matches what the coater already holds, so different items are never mixed.
                foreach (var candidate in sprayItems) if (Has(candidate) && (coater.incCount + coater.extraIncCount == 0 || candidate == coater.incItemId)) { item = candidate; break; }
                if (item == 0) {
                    // With none in stock, the coater is parked with no deadline and watches every
                    // spray item, so it wakes when one arrives.
                    var watch = coaterWork.Park(id, long.MaxValue);
                    foreach (var candidate in sprayItems) inventory.signals.Watch(candidate, true, coaterWork, id, watch, 1);
                    continue;
                }
                var proto = LDB.items.Select(item);
                if (proto is null || proto.HpMax <= 0 || proto.Ability <= 0 || proto.Ability >= Cargo.incTable.Length) continue;
                while (true) {
                    coater = f.cargoTraffic.spraycoaterPool[id];
                    // Stops when counts are negative or when one more item's HpMax points would
                    // exceed incCapacity.
                    if (coater.incCount < 0 || coater.extraIncCount < 0 || coater.incCount + (long)coater.extraIncCount + proto.HpMax > coater.incCapacity) break;
                    if (Supply(item, 1, packet => {
                        coater = f.cargoTraffic.spraycoaterPool[id];
                        var increment = Math.Min(10, packet.inc);
                        // A coated spray item adds extra points: HpMax times the incTable entry
                        // for its increment level, times 0.001, rounded by adding 0.1 and
                        // truncating. The callback re-checks capacity with these extras and
                        // refuses if they do not fit.
                        var extraPoints = (int)(proto.HpMax * Cargo.incTable[increment] * 0.001 + 0.1);
                        var incCount = checked(coater.incCount + proto.HpMax);
                        var extraIncCount = checked(coater.extraIncCount + extraPoints);
                        if (incCount + (long)extraIncCount > coater.incCapacity) return false;
                        coater.incItemId = item;
                        coater.incAbility = proto.Ability;
                        coater.incSprayTimes = proto.HpMax;
                        coater.incCount = incCount;
                        coater.extraIncCount = extraIncCount;
                        coater.incUsed = coater.incUsed || extraPoints > 0;
                        f.cargoTraffic.spraycoaterPool[id] = coater;
                        return true;
                    }, coat: false) == 0) break;
                    if (!Has(item)) break;
                }
            }
        } finally {
            supplyingCoaters = false;
        }
    }

    /// <summary>
    /// All schedules use the global game tick.
    /// </summary>
    private long WorkTick => GameMain.gameTick;
    internal void InvalidateWork() => workDirty = true;

    /// <summary>
    /// Flags are computed once per recipe object and kept until EnsureWork clears the table.
    /// </summary>
    private RecipeFlags Flags(RecipeExecuteData recipe) {
        if (recipe is null) return default;
        if (recipeFlags.TryGetValue(recipe, out var flags)) return flags;
        flags = new() { self = IsSelfProducing(recipe), resources = AllResources(recipe.requires) || AllResources(recipe.products), recovery = RecoveryPriority.Recipe(recipe) };
        recipeFlags[recipe] = flags;
        return flags;
    }

    private bool workDirty = true;
    /// <summary>
    /// Feed queues are split by whether the recipe produces its own input; recovery queues by
    /// machine type.
    /// </summary>
    private readonly WorkQueue feedSelfAssemblers = new(), feedAssemblers = new(), feedSelfLabs = new(), feedLabs = new();
    private readonly WorkQueue recoverAssemblers = new(), recoverLabs = new();
    private int selectedCoater = -1;
    private readonly SprayPlan reusableSprayPlan = new();
    private readonly SprayDebit reusableSprayDebit = new();
    private readonly Dictionary<RecipeExecuteData, RecipeFlags> recipeFlags = new();
    /// <summary>
    /// Lab id to the number of labs in its nextLabId chain, itself included, capped at 64.
    /// </summary>
    private readonly Dictionary<int, int> labContributors = new();
    /// <summary>
    /// Snapshot of tech, research speed, pool references and cursors; any change triggers a rebuild
    /// of the machine queues.
    /// </summary>
    private int workTech = -1, workAssemblerCursor, workLabCursor;
    private float workResearchSpeed = -1;
    private Array workAssemblers, workLabs;

    /// <summary>
    /// Rebuilds all machine queues when the snapshot changed or workDirty was set. Every live
    /// assembler and lab is queued at tick 0, so all are examined on the next pass, and recovery
    /// sources are marked for re-registration.
    /// </summary>
    private void EnsureWork() {
        var factory = f.factorySystem;
        if (factory is null) return;
        if (workResearchSpeed != f.gameData.history.techSpeed) { workResearchSpeed = f.gameData.history.techSpeed; workDirty = true; }
        if (workTech != f.gameData.history.currentTech) { workTech = f.gameData.history.currentTech; workDirty = true; }
        if (!ReferenceEquals(workAssemblers, factory.assemblerPool) || !ReferenceEquals(workLabs, factory.labPool) ||
            workAssemblerCursor != factory.assemblerCursor || workLabCursor != factory.labCursor) workDirty = true;
        if (!workDirty) return;
        recoverySourcesDirty = true;
        workDirty = false;
        workAssemblers = factory.assemblerPool;
        workLabs = factory.labPool;
        workAssemblerCursor = factory.assemblerCursor;
        workLabCursor = factory.labCursor;
        feedSelfAssemblers.Clear(); feedAssemblers.Clear(); feedSelfLabs.Clear(); feedLabs.Clear();
        recoverAssemblers.Clear(); recoverLabs.Clear(); recipeFlags.Clear(); labContributors.Clear();
        if (factory.assemblerPool is not null) foreach (var i in Active(PoolKind.Assembler, factory.assemblerPool, factory.assemblerCursor)) {
            var recipe = factory.assemblerPool[i].recipeExecuteData;
            (Flags(recipe).self ? feedSelfAssemblers : feedAssemblers).Schedule(i, 0);
            recoverAssemblers.Schedule(i, 0);
        }
        if (factory.labPool is not null) foreach (var i in Active(PoolKind.Lab, factory.labPool, factory.labCursor)) {
            var count = 1;
            var next = factory.labPool[i].nextLabId;
            // The walk stops at a dead slot, an out-of-range id or 64 labs, which also bounds a
            // chain that loops.
            while (next > 0 && next < factory.labPool.Length && count < 64) {
                var lab = factory.labPool[next];
                if (lab.id != next) break;
                count++;
                next = lab.nextLabId;
            }
            labContributors[i] = count;
            // Only labs in recipe mode can go to the self-producing queue; research labs always
            // use feedLabs.
            var current = factory.labPool[i];
            (!current.researchMode && Flags(current.recipeExecuteData).self ? feedSelfLabs : feedLabs).Schedule(i, 0);
            recoverLabs.Schedule(i, 0);
        }
    }

    /// <summary>
    /// Reschedules a fed machine: in 60 ticks if any input slot still lacks one full cycle,
    /// otherwise after delay. A missing recipe or array also waits 60 ticks.
    /// </summary>
    private void ScheduleFeed(WorkQueue queue, int id, RecipeExecuteData recipe, int[] served, int delay, int cycles = 1, int items = 0) {
        if (recipe?.requires is null || recipe.requireCounts is null || served is null) { queue.Schedule(id, WorkTick + 60); return; }
        var missing = false;
        for (var i = 0; i < recipe.requires.Length && i < recipe.requireCounts.Length && i < served.Length; i++) if (Rules.Missing(served[i], recipe.requireCounts[i]) > 0) { missing = true; break; }
        queue.Schedule(id, WorkTick + (missing ? 60 : delay));
    }

    /// <summary>
    /// Cycles of input to buffer: speed times 180 divided by timeSpend, plus 1, at least 2. Speed 2
    /// and timeSpend 120 give 360 / 120 + 1 = 4; missing data gives 2.
    /// </summary>
    private static int InputCycles(RecipeExecuteData recipe, int speed) {
        if (recipe is null || recipe.timeSpend <= 0) return 2;
        return (int)Math.Max(2L, Math.Min(int.MaxValue, Math.Max(0, speed) * 180L / recipe.timeSpend + 1L));
    }

    /// <summary>
    /// Estimates when inputs run low. Whole cycles on hand are the minimum of served / requireCount
    /// over the slots, with each slot counted at most requireCount + relayReserve when a reserve is
    /// given. The running cycle's remaining progress is added, the total divided by speed, less 1,
    /// then halved and kept within 1 to 1800. With timeSpend 120, speed 2, progress 40, served [5]
    /// and requireCounts [2]: (80 + 240) / 2 - 1 = 159, result 79.
    /// </summary>
    private static int InputDelay(RecipeExecuteData recipe, int[] served, int progress, int speed, bool running, int relayReserve = -1) {
        if (recipe?.requireCounts is null || served is null || recipe.timeSpend <= 0 || speed <= 0) return 60;
        long cycles = long.MaxValue;
        for (var i = 0; i < served.Length && i < recipe.requireCounts.Length; i++) if (recipe.requireCounts[i] > 0) cycles = Math.Min(cycles, (relayReserve < 0 ? served[i] : Math.Min(served[i], recipe.requireCounts[i] + relayReserve)) / recipe.requireCounts[i]);
        if (cycles == long.MaxValue) return 60;
        var ticks = ((running ? Math.Max(0L, (long)recipe.timeSpend - progress) : 0L) + cycles * recipe.timeSpend) / Math.Max(1L, speed) - 1L;
        return (int)Math.Max(1L, Math.Min(1800L, ticks / 2));
    }

    /// <summary>
    /// Takes every assembler due in the chosen queue. Dead or out-of-range ids are dropped and come
    /// back only with the next EnsureWork rebuild.
    /// </summary>
    private void SupplyScheduledAssemblers(bool self) {
        var factory = f.factorySystem;
        var queue = self ? feedSelfAssemblers : feedAssemblers;
        while (queue.Take(WorkTick, out var id)) {
            if (factory?.assemblerPool is null || id >= factory.assemblerPool.Length) continue;
            // assembler is a struct copy, but served and incServed are arrays, so feeding the copy
            // fills the live machine; UpdateNeeds is then called on the pool entry itself.
            var assembler = factory.assemblerPool[id];
            if (assembler.id != id || !Entity(assembler.entityId)) continue;
            // An assembler without a recipe is checked again in 60 ticks.
            if (assembler.recipeId <= 0) { queue.Schedule(id, WorkTick + 60); continue; }
            // A recipe change can move an assembler between the self and normal queues; it is
            // handed to the other queue, due at once.
            if (Flags(assembler.recipeExecuteData).self != self) { (self ? feedAssemblers : feedSelfAssemblers).Schedule(id, WorkTick); continue; }
            var speed = RecipeSpeed(assembler.recipeExecuteData, assembler.served, assembler.incServed, assembler.speed, assembler.forceAccMode);
            if (NeedsRecipe(assembler.recipeExecuteData, assembler.served) && FeedRecipe(assembler.recipeExecuteData, assembler.served, assembler.incServed, InputCycles(assembler.recipeExecuteData, speed), 0))
                factory.assemblerPool[id].UpdateNeeds();
            // Speed is recomputed because newly coated input can change the acceleration level.
            speed = RecipeSpeed(assembler.recipeExecuteData, assembler.served, assembler.incServed, assembler.speed, assembler.forceAccMode);
            ScheduleFeed(queue, id, assembler.recipeExecuteData, assembler.served, InputDelay(assembler.recipeExecuteData, assembler.served, assembler.time, speed, assembler.replicating), InputCycles(assembler.recipeExecuteData, speed));
        }
    }

    /// <summary>
    /// Labs follow the same pattern: recipe-mode labs are fed like assemblers but with an item
    /// buffer, and research labs get matrix items for the current tech.
    /// </summary>
    private void SupplyScheduledLabs(bool self) {
        var factory = f.factorySystem;
        var queue = self ? feedSelfLabs : feedLabs;
        TechProto tech = null;
        var hasTech = false;
        while (queue.Take(WorkTick, out var id)) {
            if (factory?.labPool is null || id >= factory.labPool.Length) continue;
            var lab = factory.labPool[id];
            if (lab.id != id || !Entity(lab.entityId)) continue;
            if ((!lab.researchMode && Flags(lab.recipeExecuteData).self) != self) { (self ? feedLabs : feedSelfLabs).Schedule(id, WorkTick); continue; }
            if (!lab.researchMode) {
                // bufferItems is 6 for recipes with timeSpend over 5400000; otherwise it is 3
                // times the rounded speed in units of 10000, plus 3. Speed 20000 gives 25001 /
                // 10000 = 2 and 3 * 2 + 3 = 9.
                if (lab.recipeId > 0 && NeedsRecipe(lab.recipeExecuteData, lab.served) && FeedRecipe(lab.recipeExecuteData, lab.served, lab.incServed, 1, lab.recipeExecuteData.timeSpend > 5400000 ? 6 : 3 * ((RecipeSpeed(lab.recipeExecuteData, lab.served, lab.incServed, lab.speed, lab.forceAccMode) + 5001) / 10000) + 3)) factory.labPool[id].UpdateNeedsAssemble();
                // Chained labs pass a relay reserve of 1 for long recipes, else 1 + speedOverride
                // / 20000; unchained labs pass -1, which means no cap.
                ScheduleFeed(queue, id, lab.recipeExecuteData, lab.served, InputDelay(lab.recipeExecuteData, lab.served, lab.time, RecipeSpeed(lab.recipeExecuteData, lab.served, lab.incServed, lab.speed, lab.forceAccMode), lab.replicating, lab.nextLabId > 0 ? lab.recipeExecuteData?.timeSpend > 5400000 ? 1 : 1 + lab.speedOverride / 20000 : -1), 1, lab.recipeExecuteData?.timeSpend > 5400000 ? 6 : 3 * ((RecipeSpeed(lab.recipeExecuteData, lab.served, lab.incServed, lab.speed, lab.forceAccMode) + 5001) / 10000) + 3);
                continue;
            }
            // The current tech is looked up once per call and shared by every lab taken in it.
            if (!hasTech) { tech = LDB.techs.Select(f.gameData.history.currentTech); hasTech = true; }
            if (tech?.Items is null || lab.matrixServed is null || lab.matrixIncServed is null) { queue.Schedule(id, WorkTick + 60); continue; }
            var any = false;
            for (var i = 0; i < lab.matrixServed.Length && i < lab.matrixIncServed.Length && i < 6; i++) { int item = 6001 + i, slot = i;
                // Matrix item 6001 + i feeds slot i, and only when the tech needs it and the slot
                // holds under 7200.
                if (Array.IndexOf(tech.Items, item) < 0 || lab.matrixServed[i] >= 7200 || inventory.Count(item) <= 0) continue;
                // Each matrix item adds 3600 to served and 3600 times its increment; with 3600
                // served, the request is (36000 - 3600) / 3600 = 9 items, filling the slot to
                // 36000.
                if (Supply(item, Math.Max(0, (36000 - lab.matrixServed[i]) / 3600), packet => { var count = checked(lab.matrixServed[slot] + 3600 * packet.count); var increments = checked(lab.matrixIncServed[slot] + 3600 * packet.inc); lab.matrixServed[slot] = count; lab.matrixIncServed[slot] = increments; return true; }) > 0) any = true;
            }
            if (any) factory.labPool[id].UpdateNeedsResearch();
            var waiting = false;
            // A lab still under 3600 in any needed matrix slot is checked again in 60 ticks;
            // otherwise ResearchDelay sets the next check.
            for (var i = 0; i < lab.matrixServed.Length && i < 6; i++) if (Array.IndexOf(tech.Items, 6001 + i) >= 0 && lab.matrixServed[i] < 3600) { waiting = true; break; }
            queue.Schedule(id, WorkTick + (waiting ? 60 : ResearchDelay(lab, tech)));
        }
    }

    /// <summary>
    /// Reschedules recovery. When the stock can take no product and the machine has output, the
    /// machine is parked with a 60-tick fallback and a watch per product sized to its output, at
    /// least 1; otherwise it is due after delay.
    /// </summary>
    private void ScheduleRecovery(WorkQueue queue, int id, RecipeExecuteData recipe, int[] produced, int delay) {
        if (recipe?.products is null) { queue.Schedule(id, WorkTick + 60); return; }
        // Multi-product recipes count as blocked only when all products are over the limit; others
        // when every product has no room.
        var clear = ProductionLimit.MultipleProducts(recipe.products)
            ? ProductionLimit.AllProductsOverLimit(inventory, recipe.products, config.buildingStacks.Value, config.matrixStacks.Value, config.itemStackLimits.Value, config.allItemStacks.Value)
            : Array.TrueForAll(recipe.products, item => ProductionLimit.Room(inventory, item, config.buildingStacks.Value, config.matrixStacks.Value, config.itemStackLimits.Value, config.allItemStacks.Value) <= 0);
        var hasOutput = false;
        if (produced is not null) foreach (var amount in produced) if (amount > 0) { hasOutput = true; break; }
        if (clear && hasOutput) {
            var watch = queue.Park(id, WorkTick + 60);
            for (var i = 0; i < recipe.products.Length; i++) if (recipe.products[i] > 0) inventory.signals.Watch(recipe.products[i], false, queue, id, watch,
                produced is not null && i < produced.Length ? Math.Max(1, produced[i]) : 1);
        } else queue.Schedule(id, WorkTick + delay);
    }

    /// <summary>
    /// True while any slot holds at most one cycle's worth, so machines are topped up before they
    /// starve but not on every pass.
    /// </summary>
    private static bool NeedsRecipe(RecipeExecuteData recipe, int[] served) {
        if (recipe?.requireCounts is null || served is null) return false;
        for (var i = 0; i < served.Length && i < recipe.requireCounts.Length; i++) if (served[i] <= recipe.requireCounts[i]) return true;
        return false;
    }

    /// <summary>
    /// Effective speed with spray acceleration; productive recipes return the base speed unless
    /// forceAccMode is set. The level is the smallest inc / served ratio among filled slots,
    /// starting from 10 and clamped to the table. served [4, 6] and inc [8, 30] give level 2 and
    /// speed times (1 + accTableMilli[2]).
    /// </summary>
    private static int RecipeSpeed(RecipeExecuteData recipe, int[] served, int[] inc, int speed, bool force) {
        if (recipe is null || speed <= 0 || recipe.productive && !force) return speed;
        var increments = 10;
        if (served is null || inc is null) return speed;
        for (var i = 0; i < served.Length && i < inc.Length; i++) if (served[i] > 0) increments = Math.Min(increments, inc[i] / served[i]);
        increments = Math.Max(0, Math.Min(Cargo.accTableMilli.Length - 1, increments));
        return (int)Math.Min(int.MaxValue, speed * (1.0 + Cargo.accTableMilli[increments]) + 0.1);
    }

    /// <summary>
    /// Time until matrix runs short: for each needed matrix, the served amount over its
    /// matrixPoints, divided by techSpeed rounded up and at least 1, starting from 3600. Chained
    /// labs count at most 7200 served. The minimum goes through Deadline and is halved, at least 1.
    /// </summary>
    private int ResearchDelay(LabComponent lab, TechProto tech) {
        var seconds = 3600d;
        var multiplier = Math.Max(1d, Math.Ceiling((double)f.gameData.history.techSpeed));
        for (var i = 0; i < lab.matrixServed.Length && i < 6; i++) {
            int item = 6001 + i;
            if (Array.IndexOf(tech.Items, item) < 0 || LabComponent.matrixPoints[i] <= 0) continue;
            seconds = Math.Min(seconds, (double)(lab.nextLabId > 0 ? Math.Min(7200, lab.matrixServed[i]) : lab.matrixServed[i]) / LabComponent.matrixPoints[i] / multiplier);
        }
        return Math.Max(1, Deadline(seconds) / 2);
    }

    /// <summary>
    /// Estimates ticks until output reaches a per-type ceiling: for labs 10 per started 10000 of
    /// speed, for assemble recipes 10 per product count, for smelt 100, for others 20 per product
    /// count. Cycles left are (ceiling - produced) / count - 1, at least 0, and elapsed progress
    /// and chained contributors shorten the wait.
    /// </summary>
    private static int RecoveryDelay(RecipeExecuteData recipe, int[] produced, int speed, int time, int extraSpeed, int extraTime, ERecipeType type, bool lab, int contributors = 1) {
        if (recipe?.productCounts is null || recipe.timeSpend <= 0 || speed <= 0) return 60;
        var cyclesUntilEnd = double.MaxValue;
        for (var i = 0; i < recipe.productCounts.Length && i < produced.Length; i++) {
            var count = recipe.productCounts[i];
            if (count <= 0) continue;
            var limit = lab ? 10 * Math.Max(1, (speed + 9999) / 10000)
                : type == ERecipeType.Assemble ? count * 10
                : type == ERecipeType.Smelt ? 100
                : count * 20;
            cyclesUntilEnd = Math.Min(cyclesUntilEnd, Math.Max(0, (limit - produced[i]) / count - 1));
        }
        if (cyclesUntilEnd == double.MaxValue) return 60;
        var progress = (double)speed / recipe.timeSpend;
        if (recipe.extraTimeSpend > 0) progress += Math.Max(0, extraSpeed) / (double)recipe.extraTimeSpend;
        var elapsed = (double)time / recipe.timeSpend + (recipe.extraTimeSpend > 0 ? (double)extraTime / recipe.extraTimeSpend : 0);
        // Assemble, count 1, produced 3 gives (10 - 3) / 1 - 1 = 6 cycles. With speed 1, timeSpend
        // 64, time 32 and no extra time, progress is 1/64 and elapsed 0.5, so 5.5 * 64 = 352 and
        // Deadline gives 351.
        return Deadline((cyclesUntilEnd - elapsed * contributors) / Math.Max(1e-6, progress * contributors));
    }

    /// <summary>
    /// Takes due assemblers and labs, recovers their products and reschedules them. Machines with
    /// an outlet, and labs in research mode, are only checked again every 60 ticks.
    /// </summary>
    private void RecoverScheduledRecipes() {
        var factory = f.factorySystem;
        if (factory is null) return;
        while (recoverAssemblers.Take(WorkTick, out var id)) {
            if (factory.assemblerPool is null || id >= factory.assemblerPool.Length) continue;
            var assembler = factory.assemblerPool[id];
            if (assembler.id != id || !Entity(assembler.entityId)) continue;
            if (HasOutput(assembler.entityId)) { recoverAssemblers.Schedule(id, WorkTick + 60); continue; }
            RecoverRecipe(assembler.recipeExecuteData, assembler.produced);
            var current = RecipeSpeed(assembler.recipeExecuteData, assembler.served, assembler.incServed, assembler.speed, assembler.forceAccMode);
            // Extra speed is the higher of the machine's value and speed times the largest
            // incTableMilli, so the estimate errs early.
            ScheduleRecovery(recoverAssemblers, id, assembler.recipeExecuteData, assembler.produced, RecoveryDelay(assembler.recipeExecuteData, assembler.produced, current, assembler.time, Math.Max(assembler.extraSpeed, (int)(assembler.speed * Maximum(Cargo.incTableMilli))), assembler.extraTime, assembler.recipeType, false));
        }
        while (recoverLabs.Take(WorkTick, out var id)) {
            if (factory.labPool is null || id >= factory.labPool.Length) continue;
            var lab = factory.labPool[id];
            if (lab.id != id || !Entity(lab.entityId)) continue;
            if (lab.researchMode || HasOutput(lab.entityId)) { recoverLabs.Schedule(id, WorkTick + 60); continue; }
            RecoverRecipe(lab.recipeExecuteData, lab.produced);
            var current = RecipeSpeed(lab.recipeExecuteData, lab.served, lab.incServed, lab.speed, lab.forceAccMode);
            // Chained labs pass their chain length, so the estimate scales with all contributors.
            ScheduleRecovery(recoverLabs, id, lab.recipeExecuteData, lab.produced, RecoveryDelay(lab.recipeExecuteData, lab.produced, current, lab.time, Math.Max(lab.extraSpeed, (int)(lab.speed * Maximum(Cargo.incTableMilli))), lab.extraTime, ERecipeType.Research, true, labContributors.TryGetValue(id, out var n) ? n : 1));
        }
    }

    /// <summary>
    /// Spray items in preference order for SupplyCoaters.
    /// </summary>
    private static readonly int[] sprayItems = { 1143, 1142, 1141 };

    /// <summary>
    /// Releases every recovery registration and storage event subscription. EnsureStorage calls it
    /// before subscribing again, so handlers are never attached twice; machine and utility queues
    /// are left untouched.
    /// </summary>
    internal void Dispose() {
        ReleaseRecoverySources();
        foreach (var track in storageTracks.Values) { track.storage.onStorageChange -= track.changed; track.storage.onStorageSizeChange -= track.changed; }
        storageTracks.Clear();
        collectStorageWork.Clear();
        supplyStorageWork.Clear();
    }

    // Coater consumption may be reported from other threads; this thread-safe queue hands it to the tick.
    private readonly ConcurrentQueue<int> nativeCoaterConsumption = new();
    internal void NotifyCoaterConsumed(int id) => nativeCoaterConsumption.Enqueue(id);

    /// <summary>
    /// Applies consumption queued from other threads, then forces a refill pass on every StartTick.
    /// </summary>
    private void ProcessCoaterWork() {
        while (nativeCoaterConsumption.TryDequeue(out var id)) CoaterConsumed(id);
        coatersNeedRefill = true;
        SupplyCoaters();
    }

    /// <summary>
    /// Queues the coater for an immediate refill and drops the selected coater, so the next plan
    /// re-evaluates. Out-of-range ids are ignored.
    /// </summary>
    internal void CoaterConsumed(int id) {
        if (id <= 0 || f.cargoTraffic?.spraycoaterPool is null || id >= f.cargoTraffic.spraycoaterPool.Length) return;
        coaterWork.Schedule(id, 0);
        coatersNeedRefill = true;
        selectedCoater = -1;
    }

    /// <summary>
    /// Change events raised while that same box is being processed are ignored; otherwise
    /// NotifyStorageChange in the collect and supply passes would re-queue the box just handled.
    /// </summary>
    private void StorageChanged(int id) {
        if (processingStorage == id) return;
        collectStorageWork.Schedule(id, 0); supplyStorageWork.Schedule(id, 0);
    }

    private bool storageDirty = true;
    /// <summary>
    /// Id of the box whose grids are being changed, or -1.
    /// </summary>
    private int processingStorage = -1;
    /// <summary>
    /// Boxes already subscribed in this rebuild; stops loops and shared tails in nextStorage
    /// chains.
    /// </summary>
    private readonly HashSet<StorageComponent> visitedStorage = new();
    /// <summary>
    /// Keeps the exact delegate subscribed per box, since unsubscribing needs the same instance.
    /// </summary>
    private readonly Dictionary<int, StorageTrack> storageTracks = new();
    private readonly WorkQueue collectStorageWork = new(), supplyStorageWork = new();
    private sealed class StorageTrack { internal StorageComponent storage; internal Action changed; }

    /// <summary>
    /// Rebuilds subscriptions when storageDirty is set. It drops old ones, walks every collector's
    /// nextStorage chain, subscribes each box to content and size changes, and queues it for
    /// collecting and supplying at once. Boxes with id 0 or below are passed over, but their chain
    /// is still followed.
    /// </summary>
    private void EnsureStorage() {
        if (!storageDirty) return;
        storageDirty = false;
        Dispose();
        visitedStorage.Clear();
        foreach (var source in collectors) for (var storage = source; storage is not null && visitedStorage.Add(storage); storage = storage.nextStorage) {
            if (storage.id <= 0) continue;
            var id = storage.id;
            StorageTrack track = new() { storage = storage };
            track.changed = () => StorageChanged(id);
            storageTracks[id] = track;
            storage.onStorageChange += track.changed;
            storage.onStorageSizeChange += track.changed;
            collectStorageWork.Schedule(id, 0); supplyStorageWork.Schedule(id, 0);
        }
    }

    /// <summary>
    /// A tracked box is valid only while it is still the same object at its pool index, its entity
    /// is live and it has grids.
    /// </summary>
    private bool ValidStorage(int id, out StorageComponent storage) {
        storage = null;
        if (!storageTracks.TryGetValue(id, out var track)) return false;
        storage = track.storage;
        var factoryStorage = f.factoryStorage;
        return storage is not null && storage.id == id && factoryStorage?.storagePool is not null && id < factoryStorage.storagePool.Length && ReferenceEquals(factoryStorage.storagePool[id], storage) && Entity(storage.entityId) && storage.grids is not null;
    }

    /// <summary>
    /// Moves loose items from due boxes into the stock, then checks each box again 60 ticks later
    /// even without a change event.
    /// </summary>
    private void CollectChangedStorage() {
        while (collectStorageWork.Take(WorkTick, out var id)) {
            if (!ValidStorage(id, out var storage)) continue;
            var changed = false;
            processingStorage = id;
            try {
                lock (storage) {
                    for (var j = 0; j < storage.size && j < storage.grids.Length; j++) {
                        var grid = storage.grids[j];
                        if (grid.itemId <= 0 || grid.count <= 0) continue;
                        // A slot filtered to the item it holds keeps one filter stack: with stack
                        // size 100 and 250 units, 150 are moved if the stock has room.
                        var reserved = grid.itemId == grid.filter ? FilterCapacity(grid) : 0;
                        var movable = (int)Math.Min(Math.Max(0, grid.count - reserved), inventory.Room(grid.itemId));
                        if (movable <= 0) continue;
                        var item = grid.itemId;
                        var inc = Rules.SplitInc(grid.count, Math.Max(0, grid.inc), movable);
                        grid.count -= movable;
                        grid.inc -= inc;
                        // An emptied slot returns to its filter item, and an unfiltered slot also
                        // loses its stack size.
                        if (grid.count == 0) { grid.itemId = grid.filter; grid.inc = 0; if (grid.filter == 0) grid.stackSize = 0; }
                        storage.grids[j] = grid;
                        inventory.Add(item, movable);
                        moved += movable;
                        changed = true;
                    }
                }
                // The change notification comes after the lock is released; StorageChanged ignores
                // it through processingStorage.
                if (changed) { storage.ResetOptimizationFlags(); storage.NotifyStorageChange(); }
            } finally { processingStorage = -1; }
            collectStorageWork.Schedule(id, WorkTick + 60);
        }
    }

    /// <summary>
    /// Fills filtered slots of due boxes up to one stack of their filter item, uncoated. Slots from
    /// size - bans onward are not touched.
    /// </summary>
    private void SupplyChangedStorage() {
        while (supplyStorageWork.Take(WorkTick, out var id)) {
            if (!ValidStorage(id, out var storage)) continue;
            var changed = false;
            processingStorage = id;
            try {
                lock (storage) {
                    for (var j = 0; j < storage.size - storage.bans && j < storage.grids.Length; j++) {
                        var grid = storage.grids[j];
                        // A filtered slot is filled only when it is empty or already holds its
                        // filter item.
                        if (grid.filter <= 0 || grid.count < 0 || (grid.count > 0 && grid.itemId != grid.filter)) continue;
                        var capacity = FilterCapacity(grid); var missing = Rules.Missing(grid.count, capacity);
                        if (missing <= 0 || inventory.Count(grid.filter) <= 0) continue;
                        int item = grid.filter, slot = j;
                        Supply(item, missing, packet => { var current = storage.grids[slot]; current.itemId = item; current.count += packet.count; current.stackSize = capacity; storage.grids[slot] = current; changed = true; return true; }, coat: false);
                    }
                }
                if (changed) { storage.ResetOptimizationFlags(); storage.NotifyStorageChange(); }
            } finally { processingStorage = -1; }
            // Afterwards the box is parked with a 60-tick fallback and watches each still-short
            // slot's filter item for the missing count, so it wakes when stock arrives.
            var watch = supplyStorageWork.Park(id, WorkTick + 60);
            for (var j = 0; j < storage.size - storage.bans && j < storage.grids.Length; j++) { var grid = storage.grids[j];
                if (grid.filter > 0 && grid.count >= 0 && (grid.count == 0 || grid.itemId == grid.filter) && Rules.Missing(grid.count, FilterCapacity(grid)) > 0) inventory.signals.Watch(grid.filter, true, supplyStorageWork, id, watch, Rules.Missing(grid.count, FilterCapacity(grid)));
            }
        }
    }

    private DueIds Due(Job job) => new(this, job);

    /// <summary>
    /// Enumerates ids due now in one utility queue. Each MoveNext first re-queues the previous id
    /// through RescheduleUtility, so the deadline is computed after the loop body has acted; loops
    /// over it must run to the end, or the current id is not re-queued.
    /// </summary>
    private readonly struct DueIds {
        private readonly Network owner; private readonly Job job;
        internal DueIds(Network n, Job j) { owner = n; job = j; }
        public Enumerator GetEnumerator() => new(owner, job);
        internal struct Enumerator {
            private readonly Network owner; private readonly Job job; private int id; private bool pending;
            internal Enumerator(Network n, Job j) { owner = n; job = j; id = 0; pending = false; }
            public int Current => id;
            public bool MoveNext() { if (pending) owner.RescheduleUtility(job, id); return pending = owner.utilityWork[(int)job].Take(owner.WorkTick, out id); }
        }
    }

    /// <summary>
    /// One utility queue per job, indexed by the enum value.
    /// </summary>
    private enum Job { Fuel, Photon, ExchangerSupply, ExchangerRecover, Turret, Ejector, Silo, FractionatorRecover }
    /// <summary>
    /// Indexes poolViews; its 12 members match that array's length.
    /// </summary>
    private enum PoolKind { Assembler, Lab, Tank, Station, Fractionator, Monitor, Generator, Ejector, Silo, Exchanger, Miner, Turret }
    private struct RecipeFlags { internal bool self; internal bool resources; internal int recovery; }
    private readonly WorkQueue[] utilityWork = { new(), new(), new(), new(), new(), new(), new(), new() };
    private readonly WorkQueue coaterWork = new();
    private int utilityGeneration = -1;
    /// <summary>
    /// utilityShape combines the six pool cursors into one number; a different shape, pool
    /// generation or directRecovery setting rebuilds the utility queues.
    /// </summary>
    private long utilityShape = -1;

    /// <summary>
    /// Rebuilds all utility queues and the coater queue and queues every live machine at tick 0 for
    /// its jobs: generators get both fuel and photon jobs, exchangers both supply and recovery.
    /// </summary>
    private void EnsureUtilityWork() {
        var factory = f.factorySystem;
        var power = f.powerSystem;
        var defense = f.defenseSystem?.turrets;
        var shape = (power?.genCursor ?? 0) + 31L * (power?.excCursor ?? 0) + 997L * (factory?.ejectorCursor ?? 0) + 65537L * (factory?.siloCursor ?? 0) + 1000003L * (defense?.cursor ?? 0) + 7919L * (factory?.fractionatorCursor ?? 0);
        if (utilityGeneration == poolGeneration && utilityShape == shape && utilityRecovery == config.directRecovery.Value) return;
        recoverySourcesDirty = true;
        utilityGeneration = poolGeneration;
        utilityShape = shape;
        utilityRecovery = config.directRecovery.Value;
        foreach (var queue in utilityWork) queue.Clear();
        coaterWork.Clear();
        if (power?.genPool is not null) foreach (var i in Active(PoolKind.Generator, power.genPool, power.genCursor)) { utilityWork[(int)Job.Fuel].Schedule(i, 0); utilityWork[(int)Job.Photon].Schedule(i, 0); }
        if (power?.excPool is not null) foreach (var i in Active(PoolKind.Exchanger, power.excPool, power.excCursor)) { utilityWork[(int)Job.ExchangerSupply].Schedule(i, 0); utilityWork[(int)Job.ExchangerRecover].Schedule(i, 0); }
        if (defense?.buffer is not null) foreach (var i in Active(PoolKind.Turret, defense.buffer, defense.cursor)) utilityWork[(int)Job.Turret].Schedule(i, 0);
        if (factory?.ejectorPool is not null) foreach (var i in Active(PoolKind.Ejector, factory.ejectorPool, factory.ejectorCursor)) utilityWork[(int)Job.Ejector].Schedule(i, 0);
        if (factory?.siloPool is not null) foreach (var i in Active(PoolKind.Silo, factory.siloPool, factory.siloCursor)) utilityWork[(int)Job.Silo].Schedule(i, 0);
        if (factory?.fractionatorPool is not null) foreach (var i in Active(PoolKind.Fractionator, factory.fractionatorPool, factory.fractionatorCursor)) utilityWork[(int)Job.FractionatorRecover].Schedule(i, 0);
        foreach (var i in coaters) coaterWork.Schedule(i, 0);
    }

    // Integer deadlines round down, so board updates and item signals cannot wake a machine early.
    private static int Deadline(double ticks) => double.IsNaN(ticks) ? 60 : (int)Math.Max(1, Math.Min(3600, Math.Floor(ticks) - 1));

    /// <summary>
    /// Computes a machine's next due tick after its job ran. delay estimates the ticks until action
    /// is needed, wait means it cannot progress until the stock changes, immediate means it waits
    /// for the item to arrive rather than for room, and needed is the amount its watch asks for.
    /// </summary>
    private void RescheduleUtility(Job job, int id) {
        var delay = 60;
        int item = 0;
        var immediate = true;
        var wait = false;
        long needed = 1;
        var power = f.powerSystem;
        var factory = f.factorySystem;
        switch (job) {
            case Job.Fuel:
                if (power?.genPool is null || id >= power.genPool.Length || power.genPool[id].id != id) return;
                var gen = power.genPool[id];
                // Catalyst: catalystCount times 3600 plus the remaining points, waiting when empty
                // with one point or less. Fuel: stored energy plus fuelCount times fuelHeat, over
                // the upper-bound FuelRate; energy 1000, 2 fuels of heat 5000 and rate 100 give
                // 110 ticks, Deadline 109, halved to 54.
                if (gen.gamma) { needed = Math.Max(1, 2 - gen.catalystCount); item = gen.catalystId > 0 ? gen.catalystId : ChooseCatalyst(gen); delay = Deadline(gen.catalystCount * 3600d + gen.catalystPoint); wait = gen.catalystCount == 0 && gen.catalystPoint <= 1; }
                else if (gen.fuelMask != 0) { needed = Math.Max(1, 10 - gen.fuelCount); item = gen.fuelId > 0 ? gen.fuelId : ChooseFuel(gen); var rate = FuelRate(gen); delay = rate > 0 ? Deadline((gen.fuelEnergy + gen.fuelCount * (double)gen.fuelHeat) / rate) : 60; wait = gen.fuelCount == 0 && gen.fuelEnergy <= FuelRate(gen); }
                else return;
                break;
            case Job.Photon:
                if (power?.genPool is null || id >= power.genPool.Length || power.genPool[id].id != id) return;
                gen = power.genPool[id];
                // A generator whose product changed since registration forces the recovery sources
                // to be rebuilt.
                if (!recoveryPhotonItems.TryGetValue(id, out var recorded) || recorded != gen.productId) recoverySourcesDirty = true;
                if (!gen.gamma) return;
                item = gen.productId;
                immediate = false;
                if (item > 0 && gen.productHeat > 0) {
                    // Capacity is an upper bound using the best catalyst, the best acceleration
                    // and boost, so the estimate errs early. With 4 products, productHeat 100 and
                    // capacity 10 the delay is (19 - 4) * 100 / 10 = 150, so Deadline gives 149.
                    var capacity = Math.Max(gen.capacityCurrentTick, gen.genEnergyPerTick * 20.0 * CatalystCeiling() * (1 + Maximum(Cargo.accTableMilli)) * (gen.boost ? 100 : 1));
                    delay = capacity > 0 ? Deadline(Math.Max(0, 19 - gen.productCount) * gen.productHeat / capacity) : 60;
                    needed = Math.Max(1L, (long)gen.productCount);
                    wait = gen.productCount >= 1 && ProductionLimit.Room(inventory, item, config.buildingStacks.Value, config.matrixStacks.Value, config.itemStackLimits.Value, config.allItemStacks.Value) <= 0;
                }
                break;
            case Job.ExchangerSupply:
            case Job.ExchangerRecover:
                if (power?.excPool is null || id >= power.excPool.Length || power.excPool[id].id != id) return;
                var exchanger = power.excPool[id];
                var supply = job == Job.ExchangerSupply;
                // Exchangers in any other state keep the 60-tick default, which the supply job
                // then halves to 30.
                if (exchanger.targetState != 1f && exchanger.targetState != -1f) break;
                var stock = supply ? (exchanger.targetState == 1f ? exchanger.emptyCount : exchanger.fullCount) : (exchanger.targetState == 1f ? exchanger.fullCount : exchanger.emptyCount);
                item = supply ? (exchanger.targetState == 1f ? exchanger.emptyId : exchanger.fullId) : (exchanger.targetState == 1f ? exchanger.fullId : exchanger.emptyId);
                immediate = supply;
                var energyRate = exchanger.energyPerTick * (1 + Maximum(Cargo.accTableMilli));
                var pool = exchanger.targetState == 1f ? exchanger.maxPoolEnergy - exchanger.currPoolEnergy : exchanger.currPoolEnergy;
                var remaining = supply ? Math.Max(0, stock - 1) : Math.Max(0, 19 - stock);
                // Time to use up the current pool energy plus the remaining whole units at the
                // highest acceleration; supply counts the units beyond one, recovery the units
                // left until 19.
                delay = energyRate > 0 ? Deadline((Math.Max(0, pool) + remaining * (double)exchanger.maxPoolEnergy) / energyRate) : 60;
                needed = supply ? Math.Max(1, 5 - stock) : Math.Max(1, stock);
                wait = supply ? stock == 0 : stock > 0 && ProductionLimit.Room(inventory, item, config.buildingStacks.Value, config.matrixStacks.Value, config.itemStackLimits.Value, config.allItemStacks.Value) <= 0;
                break;
            case Job.Turret:
                var turrets = f.defenseSystem?.turrets;
                if (turrets?.buffer is null || id >= turrets.buffer.Length || turrets.buffer[id].id != id) return;
                var turret = turrets.buffer[id];
                if (turret.ammoType == EAmmoType.None) return;
                needed = Math.Max(1, 5 - turret.itemCount);
                item = turret.itemId > 0 ? turret.itemId : ChooseAmmo(turret);
                var bullets = Math.Max(1, (int)turret.itemBulletCount);
                // Ticks until ammo runs low: items beyond the loaded one times bullets per item,
                // plus the bullets loaded. With 3 items of 10 bullets and 4 loaded that is 24,
                // Deadline 23, halved to 11.
                delay = Deadline(Math.Max(0, turret.itemCount - 1) * bullets + turret.bulletCount);
                wait = turret.itemCount == 0;
                break;
            case Job.Ejector:
                if (factory?.ejectorPool is null || id >= factory.ejectorPool.Length || factory.ejectorPool[id].id != id) return;
                var ejector = factory.ejectorPool[id];
                needed = Math.Max(1, 20 - ejector.bulletCount); item = ejector.bulletId; delay = LaunchDelay(ejector.bulletCount, ejector.chargeSpend, ejector.coldSpend, ejector.boost);
                wait = ejector.bulletCount == 0;
                break;
            case Job.Silo:
                if (factory?.siloPool is null || id >= factory.siloPool.Length || factory.siloPool[id].id != id) return;
                var silo = factory.siloPool[id];
                needed = Math.Max(1, 20 - silo.bulletCount); item = silo.bulletId; delay = LaunchDelay(silo.bulletCount, silo.chargeSpend, silo.coldSpend, silo.boost);
                wait = silo.bulletCount == 0;
                break;
            case Job.FractionatorRecover:
                if (factory?.fractionatorPool is null || id >= factory.fractionatorPool.Length || factory.fractionatorPool[id].id != id) return;
                var fractionator = factory.fractionatorPool[id];
                if (outputSorters.Contains(fractionator.entityId)) return;
                var recoveryDelay = double.MaxValue;
                if (fractionator.belt0 <= 0 && fractionator.productId > 0) {
                    // Slots left before the output maximum, minus 1, are halved and passed through
                    // Deadline; a full output with no stock room waits for room instead.
                    recoveryDelay = Math.Min(recoveryDelay, Math.Max(0, fractionator.productOutputMax - fractionator.productOutputCount - 1));
                    if (fractionator.productOutputCount >= fractionator.productOutputMax && ProductionLimit.Room(inventory, fractionator.productId, config.buildingStacks.Value, config.matrixStacks.Value, config.itemStackLimits.Value, config.allItemStacks.Value) <= 0) { wait = true; item = fractionator.productId; immediate = false; }
                }
                if ((fractionator.belt1 <= 0 || !fractionator.isOutput1) && (fractionator.belt2 <= 0 || !fractionator.isOutput2)) {
                    recoveryDelay = Math.Min(recoveryDelay, Math.Max(0, fractionator.fluidOutputMax - fractionator.fluidOutputCount - 1));
                    if (fractionator.fluidOutputCount >= fractionator.fluidOutputMax && inventory.Room(fractionator.fluidId) <= 0) { wait = true; item = fractionator.fluidId; immediate = false; }
                }
                if (recoveryDelay == double.MaxValue) return;
                delay = Deadline(recoveryDelay / 2);
                break;
        }
        // Supply jobs are checked again at half the estimate, so machines are refilled before they
        // run dry.
        if (job is Job.Fuel or Job.ExchangerSupply or Job.Turret or Job.Ejector or Job.Silo) delay = Math.Max(1, delay / 2);
        var queue = utilityWork[(int)job];
        // Parks the machine when it is blocked on an item: always for recovery waits, and for
        // supply waits only while the stock has none. Otherwise it is due after the delay, at
        // least 60 ticks when waiting.
        if (wait && item > 0 && (!immediate || inventory.Count(item) <= 0)) {
            var watch = queue.Park(id, WorkTick + 60);
            inventory.signals.Watch(item, immediate, queue, id, watch, needed);
        } else queue.Schedule(id, WorkTick + Math.Max(wait ? 60 : 1, delay));
    }

    /// <summary>
    /// Largest element, never below 0; an empty array gives 0.
    /// </summary>
    private static double Maximum(double[] values) { var result = 0.0; foreach (var value in values) result = Math.Max(result, value); return result; }

    private static double catalystCeiling = 1;
    private static float[] cachedCatalysts;
    /// <summary>
    /// Highest catalyst ability, at least 1, recomputed only when the game's array reference
    /// changes.
    /// </summary>
    private static double CatalystCeiling() {
        var current = ItemProto.catalystAbilityById;
        if (!ReferenceEquals(current, cachedCatalysts)) {
            cachedCatalysts = current;
            catalystCeiling = 1;
            if (current is not null) foreach (var value in current) catalystCeiling = Math.Max(catalystCeiling, value);
        }
        return catalystCeiling;
    }
    /// <summary>
    /// Upper-bound burn per tick: maximum acceleration, 100 times with boost, doubled for fuelMask
    /// 4.
    /// </summary>
    private static double FuelRate(PowerGeneratorComponent gen) => gen.useFuelPerTick * (1 + Maximum(Cargo.accTableMilli)) * (gen.boost ? 100 : 1) * (gen.fuelMask == 4 ? 2 : 1);
    /// <summary>
    /// Ticks for launcher stock beyond 2 to run out: (count - 2) times charge plus cold time, over
    /// 10000 times the best acceleration, 10 times faster with boost.
    /// </summary>
    private static int LaunchDelay(int count, int charge, int cold, bool boost) => Deadline((double)Math.Max(0, count - 2) * Math.Max(0L, charge + (long)cold) / (10000d * (1 + Maximum(Cargo.accTableMilli)) * (boost ? 10 : 1)));

    /// <summary>
    /// The directRecovery value when the utility queues were last built.
    /// </summary>
    private bool utilityRecovery;

    private bool recoverySourcesDirty = true;
    /// <summary>
    /// Generator id to the product id it had at registration; RescheduleUtility compares against
    /// it.
    /// </summary>
    private readonly Dictionary<int, int> recoveryPhotonItems = new();
    private void ReleaseRecoverySources() { inventory.recovery.Remove(this); recoverySourcesDirty = true; recoveryPhotonItems.Clear(); }
    /// <summary>
    /// Asks the shared recovery registry whether this source, at this rank, should supply the item
    /// under the configured stack limits.
    /// </summary>
    private bool PreferRecovery(int item, int rank) => inventory.recovery.Prefer(item, rank, config.buildingStacks.Value, config.matrixStacks.Value, config.itemStackLimits.Value, config.allItemStacks.Value);

    /// <summary>
    /// Registers this network's output sources with the shared recovery registry, each as a stock
    /// delegate and a take delegate that returns the amount taken without adding it to the stock.
    /// Recipe machines use the recipe's rank, collectors and catalyst generators rank 1. Runs only
    /// when marked dirty.
    /// </summary>
    private void EnsureRecoverySources() {
        if (!recoverySourcesDirty) return;
        recoverySourcesDirty = false;
        inventory.recovery.Remove(this);
        recoveryPhotonItems.Clear();
        var factory = f.factorySystem;
        if (factory?.assemblerPool is not null) foreach (var i in Active(PoolKind.Assembler, factory.assemblerPool, factory.assemblerCursor)) { var assembler = factory.assemblerPool[i];
            RegisterRecipe(i, assembler.entityId, assembler.recipeExecuteData, assembler.produced, false); }
        if (factory?.labPool is not null) foreach (var i in Active(PoolKind.Lab, factory.labPool, factory.labCursor)) { var lab = factory.labPool[i];
            if (!lab.researchMode) RegisterRecipe(i, lab.entityId, lab.recipeExecuteData, lab.produced, true); }
        var transport = f.transport;
        if (transport?.stationPool is not null) foreach (var i in Active(PoolKind.Station, transport.stationPool, transport.stationCursor)) { var station = transport.stationPool[i];
            if (station?.isCollector != true || station.storage is null) continue;
            for (var j = 0; j < station.storage.Length; j++) { int index = j; var item = station.storage[j].itemId;
                // The delegates capture station, slot and item; once the slot no longer matches,
                // CollectorStock reports 0, so stale entries give nothing until the next rebuild.
                inventory.recovery.Add(this, item, RecoveryPriority.Unlimited, () => CollectorStock(i, station, index, item), requested => { var moved = Math.Min(requested, CollectorStock(i, station, index, item)); if (moved <= 0) return 0; var slot = station.storage[index]; var inc = Rules.SplitInc(slot.count, Math.Max(0, slot.inc), moved); slot.count -= moved; slot.inc -= inc; station.storage[index] = slot; this.moved += moved; return moved; });
            }
        }
        var power = f.powerSystem;
        // Every generator's product id is recorded, including generators that are not registered.
        if (power?.genPool is not null) foreach (var i in Active(PoolKind.Generator, power.genPool, power.genCursor)) { var gen = power.genPool[i]; recoveryPhotonItems[i] = gen.productId; if (!gen.gamma || gen.productId <= 0) continue; var item = gen.productId; var entity = gen.entityId;
            inventory.recovery.Add(this, item, RecoveryPriority.Unlimited, () => PhotonStock(i, entity, item), requested => { var moved = Math.Min(requested, PhotonStock(i, entity, item)); if (moved <= 0) return 0; var current = f.powerSystem.genPool[i]; current.productCount -= moved; f.powerSystem.genPool[i] = current; this.moved += moved; return moved; }); }
    }

    private void RegisterRecipe(int id, int entity, RecipeExecuteData recipe, int[] produced, bool lab) {
        if (recipe?.products is null || produced is null) return;
        var rank = Flags(recipe).recovery;
        for (var slot = 0; slot < recipe.products.Length && slot < produced.Length; slot++) { int index = slot;
            var item = recipe.products[slot];
            // Taking drains all products of the machine but returns only the requested slot's
            // share; the machine is re-queued for recovery on the next tick.
            inventory.recovery.Add(this, item, rank, () => RecipeStock(id, entity, recipe, produced, index, lab), requested => { if (requested <= 0 || RecipeStock(id, entity, recipe, produced, index, lab) <= 0) return 0; var moved = DrainRecipeProducts(recipe, produced, index); (lab ? recoverLabs : recoverAssemblers).Schedule(id, WorkTick + 1); return moved; });
        }
    }

    /// <summary>
    /// Stock a recipe machine can hand over: 0 unless directRecovery is on, the entity is live
    /// without an outlet, and the slot still holds the same machine, recipe object and produced
    /// array it was registered with.
    /// </summary>
    private int RecipeStock(int id, int entity, RecipeExecuteData recipe, int[] produced, int slot, bool lab) {
        if (!config.directRecovery.Value || !Entity(entity) || HasOutput(entity)) return 0;
        var factory = f.factorySystem;
        if (factory is null) return 0;
        if (lab) {
            if (factory.labPool is null || id >= factory.labPool.Length) return 0;
            var labState = factory.labPool[id];
            if (labState.id != id || labState.entityId != entity || labState.researchMode || labState.recipeExecuteData != recipe || labState.produced != produced) return 0;
        } else {
            if (factory.assemblerPool is null || id >= factory.assemblerPool.Length) return 0;
            var assembler = factory.assemblerPool[id];
            if (assembler.id != id || assembler.entityId != entity || assembler.recipeExecuteData != recipe || assembler.produced != produced) return 0;
        }
        return Math.Max(0, produced[slot]);
    }

    /// <summary>
    /// Collector slot stock through Rules.StationAvailable, or 0 when recovery is off, the station
    /// was replaced or has gained an outlet, the slot holds another item, or its increments are
    /// negative.
    /// </summary>
    private int CollectorStock(int id, StationComponent station, int slot, int item) {
        var transport = f.transport;
        if (!config.directRecovery.Value || transport?.stationPool is null || id >= transport.stationPool.Length || transport.stationPool[id] != station || station.id != id || !station.isCollector || !Entity(station.entityId) || HasOutput(station.entityId) || slot >= station.storage.Length) return 0;
        var store = station.storage[slot];
        return store.itemId != item || store.inc < 0 ? 0 : Rules.StationAvailable(store.count, store.localOrder, store.remoteOrder);
    }

    /// <summary>
    /// Product count of a catalyst generator, or 0 once it no longer matches the registered entity
    /// and product or has gained an outlet.
    /// </summary>
    private int PhotonStock(int id, int entity, int item) {
        var power = f.powerSystem;
        if (!config.directRecovery.Value || power?.genPool is null || id >= power.genPool.Length || !Entity(entity) || HasOutput(entity)) return 0;
        var gen = power.genPool[id];
        return gen.id != id || gen.entityId != entity || !gen.gamma || gen.productId != item ? 0 : Math.Max(0, (int)gen.productCount);
    }
}
