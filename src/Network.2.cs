/*
 * Moves items each tick between one shared Inventory and the buildings of one PlanetFactory. It
 * first pulls output from storage chains, tanks, stations, producers, exchangers, miners and belt
 * sensors into the inventory, then feeds recipes, research, generators, turrets, ejectors, silos,
 * stations and filtered storage slots from it. Tick runs the phases StartTick, SupplyTier 0 to 3
 * and FinishTick in that order. Every pool walk goes through Cycle, whose start index shifts with
 * the rotation counter. Deliveries go through Supply, which may spray-coat via cached coaters;
 * drains go through Recover or RecoverPacket, capped by inventory room. Cached topology is rebuilt
 * every 61 StartTick calls or after InvalidateTopology.
 */
using System;
using System.Collections.Generic;

namespace lordaTix {
    internal sealed class Network {
        /// <summary>
        /// Factory whose pools every loop reads and writes; Entity checks ids against its
        /// entityPool before any slot is trusted.
        /// </summary>
        private readonly PlanetFactory f;
        private readonly Plugin config;
        private readonly Inventory inventory;
        /// <summary>
        /// Entity ids that some inserter picks from, rebuilt by RefreshTopology; HasOutput and
        /// RecoverFractionators treat these buildings as already emptied by something else and
        /// leave them alone.
        /// </summary>
        private readonly HashSet<int> outputSorters = new();
        /// <summary>
        /// Spray coater pool ids whose entity was live at the last topology refresh; PlanSpray
        /// chooses from them and SupplyCoaters refills them, each re-checking the id before use.
        /// </summary>
        private readonly List<int> coaters = new();
        /// <summary>
        /// Root storage components whose entity is a battle base or a storage prefab;
        /// CollectStorage empties their nextStorage chains and SupplyFilteredStorage refills
        /// filtered slots along the same chains.
        /// </summary>
        private readonly List<StorageComponent> collectors = new();
        /// <summary>
        /// Fuel items held in the inventory, sorted by heat value from highest to lowest with ties
        /// broken by lower ID.
        /// </summary>
        private readonly List<ItemProto> fuelsHigh = new();
        /// <summary>
        /// The same fuel items as fuelsHigh, but sorted from lowest heat value upward; used only as
        /// the thermal fallback when LowestHeatValue is configured.
        /// </summary>
        private readonly List<ItemProto> fuelsLow = new();
        /// <summary>
        /// Fuel IDs in the order the fuelPriority setting lists them; ChooseFuel tries these first
        /// for generators whose fuelMask is 1.
        /// </summary>
        private readonly List<int> thermalPriority = new();
        /// <summary>
        /// Ammo items held in the inventory, grouped by ammo type and sorted by Ability descending,
        /// so ChooseAmmo returns the strongest one that is in stock.
        /// </summary>
        private readonly Dictionary<int, List<ItemProto>> ammoCandidates = new();
        /// <summary>
        /// Advanced once per StartTick and wrapped to 0 at int.MaxValue, so it never goes negative;
        /// it seeds the start index of Cycle and the step order of FinishTick.
        /// </summary>
        private int rotation;
        /// <summary>
        /// Units moved in either direction since the last StartTick; every transfer adds to it and
        /// FinishTick returns it.
        /// </summary>
        private long moved;
        /// <summary>
        /// Starts above the 60 threshold so the first StartTick rebuilds the topology caches before
        /// anything reads them.
        /// </summary>
        private int topologyAge = 1000;
        /// <summary>
        /// Cache keys for RefreshSelections; fuel and ammo rankings are rebuilt only when the
        /// inventory's KindCount or the fuelPriority string differs from these stored values.
        /// </summary>
        private int selectionKeyCount = -1;
        private string cachedPriority;
        /// <summary>
        /// Set at every StartTick and whenever CommitSpray drains a coater to zero; EnsureCoaters
        /// refills coaters only while this is true.
        /// </summary>
        private bool coatersNeedRefill = true;
        /// <summary>
        /// Guard held by SupplyCoaters for its whole run, so EnsureCoaters cannot start a second,
        /// nested refill pass.
        /// </summary>
        private bool supplyingCoaters;

        internal Network(PlanetFactory factory, Plugin settings, Inventory stock) {
            f = factory;
            config = settings;
            inventory = stock;
        }

        /// <summary>
        /// Pushing the age past 60 makes the next StartTick rebuild the inserter, coater and
        /// storage caches instead of waiting out the interval.
        /// </summary>
        internal void InvalidateTopology() { topologyAge = 1000; }

        /// <summary>
        /// Runs one complete pass and returns the units moved. Callers that split the work must
        /// call the same four phases in this order, because StartTick resets the counter and fills
        /// the inventory that the supply tiers draw from.
        /// </summary>
        internal long Tick() {
            StartTick();
            SupplyTier(0);
            SupplyTier(1);
            SupplyTier(2);
            SupplyTier(3);
            return FinishTick();
        }

        /// <summary>
        /// Does the recovery half of a tick: resets the counter, refreshes stale topology, then
        /// drains storage, tanks, Demand station slots, the optional direct-recovery sources and
        /// Input sensors into the inventory. Coaters are refilled last, so spraying has charge
        /// before the supply tiers start delivering.
        /// </summary>
        internal void StartTick() {
            moved = 0;
            // Post-increment compares the old age. With age 0 after a refresh, the check first
            // passes when the old value is 60, which is the 61st call.
            if (topologyAge++ >= 60) RefreshTopology();
            rotation = rotation == int.MaxValue ? 0 : rotation + 1;
            CollectStorage();
            RecoverTanks();
            TransferStations(false);
            // Pulling straight from producers, exchangers, miners, fractionators and collector
            // stations is skipped entirely unless directRecovery is enabled.
            if (config.directRecovery.Value) {
                RecoverProducts();
                RecoverExchangers();
                RecoverMiners();
                RecoverFractionators();
                RecoverCollectors();
            }
            TransferSensors(true);
            // Forcing the flag makes SupplyCoaters run even if no coater emptied during the
            // previous tick.
            coatersNeedRefill = true;
            SupplyCoaters();
        }

        /// <summary>
        /// Tier order decides who gets scarce stock. Tier 0 feeds only assembler and lab recipes
        /// whose inputs include one of their own products. Tier 1 feeds the remaining labs, both
        /// recipe and research. Tier 2 feeds the remaining assemblers and the fractionators. Tier 3
        /// feeds generators, exchangers, turrets, ejectors and silos. Any other tier value does
        /// nothing.
        /// </summary>
        internal void SupplyTier(int tier) {
            switch (tier) {
                case 0:
                    SupplyAssemblers(true);
                    SupplyLabs(true);
                    break;
                case 1:
                    SupplyLabs(false);
                    break;
                case 2:
                    SupplyAssemblers(false);
                    SupplyFractionators();
                    break;
                case 3:
                    SupplyOther();
                    break;
            }
        }

        /// <summary>
        /// Runs the three output steps in an order rotated by the rotation counter, so each one
        /// takes first pick in turn. For example, with rotation 4 the order is sensors (4%3=1),
        /// then filtered storage, then stations.
        /// </summary>
        internal long FinishTick() {
            for (int tick = 0; tick < 3; tick++)
                switch ((rotation + tick) % 3) {
                    case 0:
                        TransferStations(true);
                        break;
                    case 1:
                        TransferSensors(false);
                        break;
                    case 2:
                        SupplyFilteredStorage();
                        break;
                }
            return moved;
        }

        /// <summary>
        /// Rebuilds the storage cache and drains storage at once, outside the normal tick interval.
        /// </summary>
        internal void CollectDispenserNow() {
            RefreshTopology();
            CollectStorage();
        }

        /// <summary>
        /// Yields pool ids 1 through count, where count is min(cursor, length) - 1, starting at
        /// rotation % count and wrapping around. For example, cursor 5, length 8 and rotation 6
        /// give count 4 and start 2, so the ids come out as 3, 4, 1, 2. Index 0 is never yielded,
        /// and a cursor of 1 or less yields nothing.
        /// </summary>
        private IEnumerable<int> Cycle(int cursor, int length) {
            int count = Math.Min(cursor, length) - 1;
            if (count <= 0) yield break;
            int start = rotation % count;
            for (int n = 0; n < count; n++) yield return 1 + (start + n) % count;
        }

        /// <summary>
        /// A pool slot is treated as live only when its id is in range and the entity at that index
        /// still carries the same id.
        /// </summary>
        private bool Entity(int id) { return id > 0 && id < f.entityPool.Length && f.entityPool[id].id == id; }

        /// <summary>
        /// Rebuilds the three cached lists from the current pools and resets the age counter, so
        /// the next rebuild comes 61 StartTick calls later.
        /// </summary>
        private void RefreshTopology() {
            topologyAge = 0;
            outputSorters.Clear();
            coaters.Clear();
            collectors.Clear();
            FactorySystem sys = f.factorySystem;
            if (sys?.inserterPool != null)
                foreach (int id in Cycle(sys.inserterCursor, sys.inserterPool.Length)) {
                    InserterComponent x = sys.inserterPool[id];
                    // Records the entity this inserter picks from, which marks that building as
                    // having an output.
                    if (x.id == id && x.pickTarget > 0) outputSorters.Add(x.pickTarget);
                }

            CargoTraffic traffic = f.cargoTraffic;
            if (traffic?.spraycoaterPool != null)
                foreach (int id in Cycle(traffic.spraycoaterCursor, traffic.spraycoaterPool.Length)) {
                    SpraycoaterComponent c = traffic.spraycoaterPool[id];
                    if (c.id == id && Entity(c.entityId)) coaters.Add(id);
                }

            FactoryStorage fs = f.factoryStorage;
            if (fs?.storagePool != null)
                foreach (int id in Cycle(fs.storageCursor, fs.storagePool.Length)) {
                    StorageComponent s = fs.storagePool[id];
                    if (s == null || s.id != id || !Entity(s.entityId)) continue;
                    // The protoId of the storage's entity is looked up to keep only real storage
                    // buildings; battle bases qualify even when their proto is not a storage
                    // prefab.
                    ItemProto item = LDB.items.Select((int)f.entityPool[s.entityId].protoId);
                    if (f.entityPool[s.entityId].battleBaseId > 0 || (item?.prefabDesc?.isStorage ?? false))
                        collectors.Add(s);
                }
        }

        /// <summary>
        /// Returns true when an inserter picks from the entity, or when any of its 16 connection
        /// slots is an output that leads to an entity sitting on a belt. Only buildings without
        /// such an output are drained directly by the recover methods.
        /// </summary>
        private bool HasOutput(int entity) {
            if (outputSorters.Contains(entity)) return true;
            if (Entity(entity))
                for (int slot = 0; slot < 16; slot++) {
                    f.ReadObjectConn(entity, slot, out bool output, out int other, out _);
                    if (output && Entity(other) && f.entityPool[other].beltId > 0) return true;
                }

            return false;
        }

        private bool Has(int item) { return inventory.Count(item) > 0; }
        /// <summary>
        /// Two specific item IDs are never spray-coated; every other item may be.
        /// </summary>
        private static bool CanCoat(int item) { return item != 2206 && item != 2207; }

        /// <summary>
        /// Delivers up to wanted units of item through accept and returns how many were taken. Each
        /// round sizes a packet from the remaining amount and the stock. It may replace the
        /// packet's count and inc with the totals of a spray plan, then removes inventory and
        /// commits the spray only after accept returns true. A rejected packet therefore costs
        /// nothing and ends the loop, as does running out of stock. Zero or negative wanted returns
        /// 0.
        /// </summary>
        private int Supply(int item, int wanted, Func<Packet, bool> accept, bool coat = true) {
            if (wanted <= 0) return 0;
            bool shouldCoat = coat && config.spray.Value && CanCoat(item);
            int delivered = 0;
            while (delivered < wanted) {
                // Refills emptied coaters before planning, so a coater drained by the previous
                // round can be reloaded mid-delivery.
                if (shouldCoat) EnsureCoaters();
                int count = (int)Math.Min(wanted - delivered, inventory.Count(item));
                if (count <= 0) break;
                Packet p = new(count);
                // Spraying applies only when the caller allows it, the spray setting is on and the
                // item is coatable; with no usable coater the plan is null and the packet goes out
                // uncoated.
                SprayPlan plan = shouldCoat ? PlanSpray(p) : null;
                if (plan != null) {
                    int total = 0;
                    foreach (SprayDebit d in plan.debits) total += d.baseCount + d.extraCount;
                    p.count = total;
                    p.inc = plan.points;
                }

                // Stops without touching the inventory when the receiver refuses; receivers that
                // always return true take the whole packet.
                if (!accept(p)) break;
                inventory.Remove(item, p.count);
                if (plan != null) CommitSpray(plan);
                moved += p.count;
                delivered += p.count;
            }

            return delivered;
        }

        /// <summary>
        /// Capacity of a filtered slot is the filter item's stack size. It is 0 when the slot has
        /// no filter or the item proto is unknown, and is clamped so it is never negative.
        /// </summary>
        private static int FilterCapacity(StorageComponent.GRID grid) {
            if (grid.filter <= 0) return 0;
            return Math.Max(0, LDB.items.Select(grid.filter)?.StackSize ?? 0);
        }

        /// <summary>
        /// Drains every slot of each cached storage chain into the inventory, bounded by inventory
        /// room. A slot holding its own filter item keeps one full stack and gives up only the
        /// excess. For example, with a filter stack size of 100 and a count of 130, 30 units are
        /// taken. The seen set makes shared or looping chains visit each box once.
        /// </summary>
        private void CollectStorage() {
            HashSet<StorageComponent> seen = new();
            foreach (StorageComponent root in collectors) {
                FactoryStorage fs = f.factoryStorage;
                // Skips roots that have left the storage pool or whose entity is gone since the
                // last topology refresh.
                if (root.id <= 0 || fs?.storagePool == null || root.id >= fs.storagePool.Length ||
                    root != fs.storagePool[root.id] || !Entity(root.entityId))
                    continue;
                for (StorageComponent box = root; box != null && seen.Add(box); box = box.nextStorage) {
                    if (box.grids == null) continue;
                    bool changed = false;
                    // Grids are read, changed and written back under a lock on the box, so other
                    // code locking the same box never sees a slot half updated.
                    lock (box) {
                        for (int slot = 0; slot < box.size && slot < box.grids.Length; slot++) {
                            StorageComponent.GRID g = box.grids[slot];
                            if (g.itemId <= 0 || g.count <= 0) continue;
                            int targetCap = g.itemId == g.filter ? FilterCapacity(g) : 0;
                            int count = (int)Math.Min(Math.Max(0, g.count - targetCap), inventory.Room(g.itemId));
                            if (count <= 0) continue;
                            int item = g.itemId;
                            // The inc carried by the removed units is taken out of the slot
                            // together with them, as computed by Rules.SplitInc from the slot's
                            // full count.
                            int inc = Rules.SplitInc(g.count, Math.Max(0, g.inc), count);
                            g.count -= count;
                            g.inc -= inc;
                            // An emptied slot returns to its filter item, or to no item. Its stack
                            // size is cleared only when no filter is set, so filtered slots keep
                            // their reservation.
                            if (g.count == 0) {
                                g.itemId = g.filter;
                                g.inc = 0;
                                if (g.filter == 0) g.stackSize = 0;
                            }

                            box.grids[slot] = g;
                            inventory.Add(item, count);
                            changed = true;
                            moved += count;
                        }
                    }

                    // Change notifications go out only when at least one slot moved, which avoids
                    // resetting a box's optimization flags on every tick.
                    if (changed) {
                        box.ResetOptimizationFlags();
                        box.NotifyStorageChange();
                    }
                }
            }
        }

        /// <summary>
        /// Tops up each filtered slot of the cached storage chains to one full stack of its filter
        /// item, uncoated. Slots holding a different item are skipped, as are the last bans slots
        /// of each box. Rules.Missing gives the shortfall from the current count to the stack size.
        /// </summary>
        private void SupplyFilteredStorage() {
            HashSet<StorageComponent> seen = new();
            foreach (StorageComponent root in collectors)
                for (StorageComponent box = root;
                     box != null && seen.Add(box);
                     box = box.nextStorage) {
                    if (box.grids == null) continue;
                    bool changed = false;
                    lock (box) {
                        for (int slot = 0; slot < box.size - box.bans && slot < box.grids.Length; slot++) {
                            StorageComponent.GRID grid = box.grids[slot];
                            int item = grid.filter;
                            if (item <= 0 || grid.count < 0 || grid.count > 0 && grid.itemId != item) continue;
                            int cap = FilterCapacity(grid);
                            if (cap <= 0) continue;
                            int target = slot;
                            // The slot is re-read inside the receiver, so each packet adds to the
                            // latest count rather than to the snapshot taken before the loop.
                            Supply(item, Rules.Missing(grid.count, cap), packet => {
                                StorageComponent.GRID g = box.grids[target];
                                g.itemId = item;
                                g.count += packet.count;
                                g.stackSize = cap;
                                box.grids[target] = g;
                                changed = true;
                                return true;
                            }, false);
                        }
                    }

                    if (changed) {
                        box.ResetOptimizationFlags();
                        box.NotifyStorageChange();
                    }
                }
        }

        /// <summary>
        /// Drains fluid from tanks into the inventory up to the available room, moving the matching
        /// share of fluidInc with it. Tanks that are empty, or become empty, have their fluid id
        /// and inc cleared so they can take any fluid later.
        /// </summary>
        private void RecoverTanks() {
            FactoryStorage fs = f.factoryStorage;
            if (fs?.tankPool == null) return;
            foreach (int id in Cycle(fs.tankCursor, fs.tankPool.Length)) {
                TankComponent tank = fs.tankPool[id];
                if (tank.id != id || !Entity(tank.entityId)) continue;
                if (tank.fluidCount == 0) {
                    tank.fluidId = 0;
                    tank.fluidInc = 0;
                    fs.tankPool[id] = tank;
                    continue;
                }

                // A negative count or inc, or no fluid id, leaves the tank untouched.
                if (tank.fluidId <= 0 || tank.fluidCount < 0 || tank.fluidInc < 0) continue;
                int count = (int)Math.Min(tank.fluidCount, inventory.Room(tank.fluidId));
                if (count <= 0) continue;
                int item = tank.fluidId;
                int inc = Rules.SplitInc(tank.fluidCount, tank.fluidInc, count);
                tank.fluidCount -= count;
                tank.fluidInc -= inc;
                if (tank.fluidCount == 0) {
                    tank.fluidId = 0;
                    tank.fluidInc = 0;
                }

                fs.tankPool[id] = tank;
                inventory.Add(item, count);
                moved += count;
            }
        }

        /// <summary>
        /// Handles ordinary stations only; collectors and vein collectors are handled by the
        /// recover methods. Stellar stations follow their remote logic and others their local
        /// logic. With output true, Supply slots are filled up to the smaller of Rules.StationRoom
        /// and one stack, or 100 when the item proto is missing. With output false, Demand slots
        /// give up what Rules.StationAvailable allows, bounded by inventory room.
        /// </summary>
        private void TransferStations(bool output) {
            PlanetTransport pt = f.transport;
            if (pt?.stationPool == null) return;
            foreach (int id in Cycle(pt.stationCursor, pt.stationPool.Length)) {
                StationComponent s = pt.stationPool[id];
                if (s == null || s.id != id || s.isCollector || s.isVeinCollector || !Entity(s.entityId) ||
                    s.storage == null) continue;
                // The whole storage array is updated under a lock on it, so slot reads and writes
                // for one station happen together.
                lock (s.storage) {
                    for (int slot = 0; slot < s.storage.Length; slot++) {
                        StationStore st = s.storage[slot];
                        if (st.itemId <= 0) continue;
                        ELogisticStorage logic = s.isStellar ? st.remoteLogic : st.localLogic;
                        if (output && logic == ELogisticStorage.Supply) {
                            int room = Rules.StationRoom(st.count, st.max, st.localOrder, st.remoteOrder);
                            int wanted = Math.Min(
                                room, LDB.items.Select(st.itemId)?.StackSize ?? 100);
                            Supply(st.itemId, wanted, p => {
                                // Re-reads the slot so repeated packets accumulate on the current
                                // count.
                                StationStore x = s.storage[slot]; x.count += p.count; s.storage[slot] = x;
                                return true;
                            }, false);
                        } else if (!output && logic == ELogisticStorage.Demand) {
                            int available = Rules.StationAvailable(st.count, st.localOrder, st.remoteOrder);
                            int count = (int)Math.Min(available, inventory.Room(st.itemId));
                            if (count <= 0) continue;
                            int inc = Rules.SplitInc(st.count, Math.Max(0, st.inc), count);
                            StationStore x = st; x.count -= count; x.inc -= inc;
                            s.storage[slot] = x;
                            inventory.Add(st.itemId, count);
                            moved += count;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drains collector stations that have no output into the inventory, slot by slot. The
        /// limit is fixed from Rules.StationAvailable at the time of the loop, and ProductionLimit
        /// room also applies.
        /// </summary>
        private void RecoverCollectors() {
            PlanetTransport pt = f.transport;
            if (pt?.stationPool == null) return;
            foreach (int id in Cycle(pt.stationCursor, pt.stationPool.Length)) {
                StationComponent s = pt.stationPool[id];
                if (s == null || s.id != id || !s.isCollector || s.storage == null || HasOutput(s.entityId)) continue;
                for (int slot = 0; slot < s.storage.Length; slot++) {
                    StationStore store = s.storage[slot];
                    if (store.itemId <= 0) continue;
                    int fixedSlot = slot;
                    RecoverPacket(store.itemId, () => new Packet(s.storage[fixedSlot].count,
                            s.storage[fixedSlot].inc), p => {
                        StationStore x = s.storage[fixedSlot];
                        x.count = p.count;
                        x.inc = p.inc;
                        s.storage[fixedSlot] = x;
                    }, Rules.StationAvailable(store.count, store.localOrder, store.remoteOrder), true);
                }
            }
        }

        /// <summary>
        /// Skips fractionators with a belt connected as input on either side; those are fed by
        /// belts. An idle unit gets the first fractionator recipe that is unlocked and whose input
        /// is in stock. Units below fluidInputMax then receive up to 4 units of input, coated only
        /// if sprayFractionator is set.
        /// </summary>
        private void SupplyFractionators() {
            FactorySystem sys = f.factorySystem;
            if (sys?.fractionatorPool == null) return;
            foreach (int id in Cycle(sys.fractionatorCursor, sys.fractionatorPool.Length)) {
                FractionatorComponent fr = sys.fractionatorPool[id];
                if (fr.id != id || !Entity(fr.entityId) || fr.belt1 > 0 && !fr.isOutput1 ||
                    fr.belt2 > 0 && !fr.isOutput2)
                    continue;
                if (fr.fluidId <= 0)
                    foreach (RecipeProto r in RecipeProto.fractionatorRecipes)
                        if (r.Items is {Length: > 0} && Has(r.Items[0]) && f.gameData.history.RecipeUnlocked(r.ID)) {
                            fr.SetRecipe(r.Items[0], f.entitySignPool);
                            sys.fractionatorPool[id] = fr;
                            break;
                        }

                if (fr.fluidId <= 0 || fr.fluidInputCargoCount >= fr.fluidInputMax) continue;
                int target = id;
                bool inputCargoAdded = false;
                Supply(fr.fluidId, 4, p => {
                    FractionatorComponent x = sys.fractionatorPool[target];
                    x.fluidInputCount += p.count;
                    // However many packets Supply delivers in this call, the input cargo counter
                    // rises by one.
                    if (!inputCargoAdded) {
                        x.fluidInputCargoCount++;
                        inputCargoAdded = true;
                    }

                    x.fluidInputInc += p.inc;
                    sys.fractionatorPool[target] = x;
                    return true;
                }, config.sprayFractionator.Value);
            }
        }

        /// <summary>
        /// Leaves fractionators alone when an inserter picks from them. The product is drained only
        /// when belt0 is absent, within ProductionLimit room. Fluid output is drained when neither
        /// side belt is an output, limited only by plain inventory room.
        /// </summary>
        private void RecoverFractionators() {
            FactorySystem sys = f.factorySystem;
            if (sys?.fractionatorPool == null) return;
            foreach (int id in Cycle(sys.fractionatorCursor, sys.fractionatorPool.Length)) {
                int fixedId = id;
                FractionatorComponent fr = sys.fractionatorPool[id];
                if (fr.id != id || !Entity(fr.entityId) || outputSorters.Contains(fr.entityId)) continue;
                if (fr.productId > 0 && fr.belt0 <= 0)
                    Recover(fr.productId, () => sys.fractionatorPool[fixedId].productOutputCount, n => {
                        FractionatorComponent x = sys.fractionatorPool[fixedId];
                        x.productOutputCount -= n;
                        sys.fractionatorPool[fixedId] = x;
                    });
                if (fr.fluidId > 0 && (fr.belt1 <= 0 || !fr.isOutput1) && (fr.belt2 <= 0 || !fr.isOutput2))
                    RecoverPacket(fr.fluidId,
                        () => new Packet(sys.fractionatorPool[fixedId].fluidOutputCount,
                            sys.fractionatorPool[fixedId].fluidOutputInc), p => {
                            FractionatorComponent x = sys.fractionatorPool[fixedId];
                            x.fluidOutputCount = p.count;
                            x.fluidOutputInc = p.inc;
                            sys.fractionatorPool[fixedId] = x;
                        }, int.MaxValue, false);
            }
        }

        /// <summary>
        /// Moves cargo between belts and the inventory at sensor positions configured per planet
        /// and entity. Normal sensors are ignored. The input pass handles Input mode and the other
        /// pass handles every other mode. The belt must be valid, the sensor powered above 0.1, and
        /// the sensor's offset on the belt must fall inside the cargo path.
        /// </summary>
        private void TransferSensors(bool input) {
            CargoTraffic traffic = f.cargoTraffic;
            if (traffic?.monitorPool == null) return;
            foreach (int id in Cycle(traffic.monitorCursor, traffic.monitorPool.Length)) {
                MonitorComponent monitor = traffic.monitorPool[id];
                if (monitor.id != id || !Entity(monitor.entityId)) continue;
                SensorSetting cfg = config.State.Sensor(f.planetId, monitor.entityId);
                if (cfg.mode == SensorMode.Normal || input != (cfg.mode == SensorMode.Input)) continue;
                int beltId = monitor.targetBeltId;
                if (beltId <= 0 || beltId >= traffic.beltPool.Length ||
                    traffic.beltPool[beltId].id != beltId ||
                    f.entityAnimPool == null ||
                    f.entityAnimPool[monitor.entityId].power <= 0.1f)
                    continue;
                BeltComponent belt = traffic.beltPool[beltId];
                CargoPath path = traffic.GetCargoPath(belt.segPathId);
                if (path == null) continue;
                // The path index is the belt's segment index plus its pivot offset plus the
                // sensor's own offset.
                int index = belt.segIndex + belt.segPivotOffset + monitor.offset;
                if (index < 0 || index >= path.pathLength) continue;
                if (cfg.mode == SensorMode.Output) {
                    int item = cfg.item;
                    // Output mode inserts up to 4 of the configured item with zero inc, and
                    // removes them from the inventory only when the belt accepts them.
                    if (item <= 0 || inventory.Count(item) == 0) continue;
                    byte count = (byte)Math.Min(4L, inventory.Count(item));
                    if (path.TryInsertItem(index, item, count, 0)) {
                        inventory.Remove(item, count);
                        moved += count;
                    }
                } else {
                    int wanted = 0;
                    // Otherwise the cargo at the index is taken off the belt, but only if the
                    // inventory has room for its whole stack count.
                    int item = path.QueryItemAtIndex(index, out byte amount, out _);
                    if (item <= 0 || wanted > 0 && item != wanted || inventory.Room(item) < amount) continue;
                    if (path.RemoveCargoAtIndex(index)) {
                        inventory.Add(item, amount);
                        moved += amount;
                    }
                }
            }
        }

        /// <summary>
        /// Feeds the recipe inputs of live assemblers whose self-producing status matches the pass,
        /// and asks the pooled component to recompute its needs when anything arrived.
        /// </summary>
        private void SupplyAssemblers(bool selfProducing) {
            FactorySystem s = f.factorySystem;
            if (s == null) return;
            if (s.assemblerPool != null)
                foreach (int id in Cycle(s.assemblerCursor, s.assemblerPool.Length)) {
                    AssemblerComponent a = s.assemblerPool[id];
                    if (a.id != id || !Entity(a.entityId) || a.recipeId <= 0 ||
                        IsSelfProducing(a.recipeExecuteData) != selfProducing)
                        continue;
                    if (FeedRecipe(a.recipeExecuteData, a.served, a.incServed)) s.assemblerPool[id].UpdateNeeds();
                }
        }

        /// <summary>
        /// Labs in recipe mode are fed like assemblers. Labs in research mode are fed only in the
        /// pass that is not self-producing, and only while a current tech can be looked up.
        /// </summary>
        private void SupplyLabs(bool selfProducing) {
            FactorySystem s = f.factorySystem;
            if (s == null) return;
            if (s.labPool != null)
                foreach (int id in Cycle(s.labCursor, s.labPool.Length)) {
                    LabComponent lab = s.labPool[id];
                    if (lab.id != id || !Entity(lab.entityId)) continue;
                    if (!lab.researchMode) {
                        if (lab.recipeId > 0 && IsSelfProducing(lab.recipeExecuteData) == selfProducing &&
                            FeedRecipe(lab.recipeExecuteData, lab.served, lab.incServed))
                            s.labPool[id].UpdateNeedsAssemble();
                        continue;
                    }

                    if (selfProducing || lab.matrixServed == null || lab.matrixIncServed == null) continue;
                    TechProto tech = LDB.techs.Select(f.gameData.history.currentTech);
                    if (tech == null) continue;
                    bool changed = false;
                    // At most 6 slots are fed, each with item 6001 plus the slot index. A slot is
                    // fed only when the current tech lists that item and the slot's served value
                    // is below 3600. One unit raises served by 3600 per count; for example, 1200
                    // becomes 4800.
                    for (int slot = 0; slot < lab.matrixServed.Length && slot < 6; slot++) {
                        int item = 6001 + slot;
                        if (Array.IndexOf(tech.Items, item) < 0 || lab.matrixServed[slot] >= 3600) continue;
                        int fixedSlot = slot;
                        if (Supply(item, 1, p => {
                                // Checked arithmetic turns an overflowing served or inc total into
                                // an exception instead of a wrapped negative value.
                                checked {
                                    int count = lab.matrixServed[fixedSlot] + 3600 * p.count;
                                    int inc = lab.matrixIncServed[fixedSlot] + 3600 * p.inc;
                                    lab.matrixServed[fixedSlot] = count;
                                    lab.matrixIncServed[fixedSlot] = inc;
                                }

                                return true;
                            }) > 0)
                            changed = true;
                    }

                    if (changed) s.labPool[id].UpdateNeedsResearch();
                }
        }

        /// <summary>
        /// A recipe counts as self-producing when any positive input ID also appears among its
        /// products; missing arrays count as not self-producing.
        /// </summary>
        private static bool IsSelfProducing(RecipeExecuteData recipe) {
            if (recipe?.requires == null || recipe.products == null) return false;
            foreach (int input in recipe.requires)
                if (input > 0 && Array.IndexOf(recipe.products, input) >= 0)
                    return true;

            return false;
        }

        /// <summary>
        /// True only for a non-empty list in which every item exists and is of Resource type.
        /// </summary>
        private static bool AllResources(int[] items) {
            if (items == null || items.Length == 0) return false;
            foreach (int id in items) {
                ItemProto proto = LDB.items.Select(id);
                if (proto == null || proto.Type != EItemType.Resource) return false;
            }

            return true;
        }

        /// <summary>
        /// Delivers each input slot's shortfall against its required count and returns true if any
        /// slot received items. Coating is allowed when sprayResourceOnlyRecipes is set or neither
        /// the inputs nor the outputs are all resources. The recipe must also be productive, unless
        /// spraySpeedOnlyRecipes is set.
        /// </summary>
        private bool FeedRecipe(RecipeExecuteData recipe, int[] served, int[] inc) {
            if (recipe?.requires == null || recipe.requireCounts == null || served == null || inc == null)
                return false;
            bool eligible = (config.sprayResourceOnlyRecipes.Value || !AllResources(recipe.requires) &&
                !AllResources(recipe.products)) &&
                (recipe.productive || config.spraySpeedOnlyRecipes.Value);
            bool progress = false;
            for (int slot = 0;
                 slot < recipe.requires.Length && slot < served.Length && slot < inc.Length &&
                 slot < recipe.requireCounts.Length;
                 slot++) {
                int fixedSlot = slot;
                // The loop bound stops at the shortest of the four arrays, so mismatched lengths
                // never index out of range.
                int count = Rules.Missing(served[slot], recipe.requireCounts[slot]);
                if (count <= 0) continue;
                if (Supply(recipe.requires[slot], count, p => {
                        checked {
                            int totalCount = served[fixedSlot] + p.count;
                            int totalInc = inc[fixedSlot] + p.inc;
                            served[fixedSlot] = totalCount;
                            inc[fixedSlot] = totalInc;
                        }

                        return true;
                    }, eligible) > 0) progress = true;
            }

            return progress;
        }

        /// <summary>
        /// Rebuilds the fuel and ammo rankings from the current inventory only when its kind count
        /// or the fuel priority string has changed since the last rebuild.
        /// </summary>
        private void RefreshSelections() {
            if (selectionKeyCount == inventory.KindCount && cachedPriority == config.fuelPriority.Value) return;
            selectionKeyCount = inventory.KindCount;
            cachedPriority = config.fuelPriority.Value;
            fuelsHigh.Clear();
            fuelsLow.Clear();
            thermalPriority.Clear();
            ammoCandidates.Clear();
            foreach (int id in inventory.ItemIds) {
                ItemProto p = LDB.items.Select(id);
                if (p == null) continue;
                // Any item with a positive heat value and a nonzero fuel type counts as fuel,
                // whatever generator it suits; FuelAllowed filters per generator later.
                if (p.HeatValue > 0 && p.FuelType != 0) fuelsHigh.Add(p);
                if (p.AmmoType == 0) continue;
                if (!ammoCandidates.TryGetValue((int)p.AmmoType, out List<ItemProto> candidates))
                    ammoCandidates[(int)p.AmmoType] = candidates = new List<ItemProto>();
                candidates.Add(p);
            }

            // Ties in heat value or Ability are broken by lower ID, so the choice stays the same
            // from tick to tick.
            fuelsHigh.Sort((a, b) => {
                int cmp = b.HeatValue.CompareTo(a.HeatValue);
                return cmp != 0 ? cmp : a.ID.CompareTo(b.ID);
            });
            fuelsLow.AddRange(fuelsHigh);
            fuelsLow.Sort((a, b) => {
                int cmp = a.HeatValue.CompareTo(b.HeatValue);
                return cmp != 0 ? cmp : a.ID.CompareTo(b.ID);
            });
            foreach (List<ItemProto> ammo in ammoCandidates.Values)
                ammo.Sort((a, b) => {
                    int cmp = b.Ability.CompareTo(a.Ability);
                    return cmp != 0 ? cmp : a.ID.CompareTo(b.ID);
                });
            // The priority string is split on commas and each trimmed token is matched against
            // fuel IDs and both name properties, ignoring case. For example, the token "12"
            // matches the fuel with ID 12. Matches are appended in token order, so a fuel named
            // twice appears twice.
            foreach (string raw in cachedPriority.Split(',')) {
                string token = raw.Trim();
                if (token.Length == 0) continue;
                foreach (ItemProto p in fuelsHigh)
                    if ((!int.TryParse(token, out int id) || id != p.ID) &&
                        !string.Equals(p.name, token, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(p.Name, token, StringComparison.OrdinalIgnoreCase))
                        continue;
                    else {
                        thermalPriority.Add(p.ID);
                    }
            }
        }

        /// <summary>
        /// For generators whose fuelMask is 1, the priority list is tried first. If
        /// restrictThermalFuel is on, nothing else is tried. Otherwise the fallback is lowest heat
        /// first when so configured, or highest heat first. Other generators always take the
        /// highest-heat allowed fuel that is in stock, or 0 when none is.
        /// </summary>
        private int ChooseFuel(PowerGeneratorComponent gen) {
            RefreshSelections();
            bool thermal = gen.fuelMask == 1;
            if (thermal)
                foreach (int id in thermalPriority) {
                    ItemProto proto = LDB.items.Select(id);
                    if (FuelAllowed(proto, gen) && Has(id)) return id;
                }

            if (thermal && config.restrictThermalFuel.Value) return 0;
            List<ItemProto> candidates = thermal && config.fuelFallbackOrder.Value ==
                FuelFallbackOrder.LowestHeatValue
                ? fuelsLow
                : fuelsHigh;
            foreach (ItemProto p in candidates)
                if (FuelAllowed(p, gen) && Has(p.ID))
                    return p.ID;

            return 0;
        }

        /// <summary>
        /// Requires a positive heat value and a fuel type that overlaps the generator's mask. For
        /// mask 1 it also excludes IDs 1141 through 1143, and allows ID 1120 only when
        /// HydrogenPolicy.CanUse accepts the current count against the configured minimum.
        /// </summary>
        private bool FuelAllowed(ItemProto p, PowerGeneratorComponent gen) {
            return p != null && p.HeatValue > 0 && (p.FuelType & gen.fuelMask) != 0 &&
                (gen.fuelMask != 1 || p.ID < 1141 || p.ID > 1143) && (gen.fuelMask != 1 || p.ID != 1120 ||
                HydrogenPolicy.CanUse(inventory.Count(p.ID),
                    config.hydrogenMinimumInventory.Value));
        }

        /// <summary>
        /// Returns the in-stock item that matches the catalyst mask with the highest Ability,
        /// preferring the lower ID on ties; 0 means nothing fits. Starting from int.MinValue lets
        /// the first match win regardless of its Ability.
        /// </summary>
        private int ChooseCatalyst(PowerGeneratorComponent gen) {
            int best = 0, ability = int.MinValue;
            foreach (int id in inventory.ItemIds) {
                ItemProto p = LDB.items.Select(id);
                if (p == null || (p.CatalystType & gen.catalystMask) == 0 || !Has(id)) continue;
                if (p.Ability > ability || p.Ability == ability && (best == 0 || id < best)) {
                    best = id;
                    ability = p.Ability;
                }
            }

            return best;
        }

        /// <summary>
        /// Returns the first in-stock item of the turret's ammo type in the Ability-descending
        /// list, or 0.
        /// </summary>
        private int ChooseAmmo(TurretComponent turret) {
            RefreshSelections();
            if (ammoCandidates.TryGetValue((int)turret.ammoType, out List<ItemProto> candidates))
                foreach (ItemProto p in candidates)
                    if (Has(p.ID))
                        return p.ID;

            return 0;
        }

        private void SupplyOther() {
            PowerSystem power = f.powerSystem;
            if (power?.genPool != null)
                foreach (int id in Cycle(power.genCursor, power.genPool.Length)) {
                    PowerGeneratorComponent g = power.genPool[id];
                    if (g.id != id || !Entity(g.entityId)) continue;
                    int cursor = id;
                    // Generators marked gamma receive only a catalyst, one unit, when theirs is
                    // empty and the ion layer is in use; they never go through the fuel branch.
                    if (g.gamma) {
                        if (g.catalystCount == 0 && f.gameData.history.useIonLayer) {
                            int item = ChooseCatalyst(g);
                            if (item > 0) Supply(item, 1, p => {
                                PowerGeneratorComponent x = power.genPool[cursor];
                                // The packet's inc is narrowed to short under checked, so an inc
                                // beyond the short range throws rather than wrapping.
                                x.SetNewCatalyst(item, 1, checked((short)p.inc));
                                power.genPool[cursor] = x;
                                return true;
                            });
                        }

                        continue;
                    }

                    // Only generators that accept fuel and are fully out of it get a single unit.
                    // Coating applies to all non-thermal fuel, and to thermal fuel only when
                    // sprayThermalFuel is set.
                    if (g.fuelMask == 0 || g.fuelCount != 0) continue;
                    int fuel = ChooseFuel(g);
                    if (fuel > 0) Supply(fuel, 1, p => {
                        PowerGeneratorComponent x = power.genPool[cursor];
                        x.SetNewFuel(fuel, 1, checked((short)p.inc));
                        power.genPool[cursor] = x;
                        return true;
                    }, g.fuelMask != 1 || config.sprayThermalFuel.Value);
                }

            SupplyExchangers();
            DefenseSystem defense = f.defenseSystem;
            DataPool<TurretComponent> turrets = defense?.turrets;
            if (turrets?.buffer != null)
                foreach (int id in Cycle(turrets.cursor, turrets.buffer.Length)) {
                    TurretComponent turret = turrets.buffer[id];
                    if (turret.id != id || !Entity(turret.entityId) || turret.itemCount != 0 ||
                        turret.ammoType == EAmmoType.None)
                        continue;
                    int cursor = id;
                    int item = ChooseAmmo(turret);
                    if (item == 0) continue;
                    Supply(item, 1, p => {
                        TurretComponent x = turrets.buffer[cursor];
                        // When the turret refuses the item, returning false stops Supply before
                        // anything is removed from the inventory.
                        if (!x.SetNewItem(item, 1, checked((short)p.inc))) return false;
                        turrets.buffer[cursor] = x;
                        return true;
                    });
                }

            FactorySystem sys = f.factorySystem;
            if (sys == null) return;
            if (sys.ejectorPool != null)
                foreach (int id in Cycle(sys.ejectorCursor, sys.ejectorPool.Length)) {
                    EjectorComponent e = sys.ejectorPool[id];
                    // Ejectors and silos get one unit of their set bullet only when empty, and the
                    // delivered inc is added to any inc already held.
                    if (e.id != id || !Entity(e.entityId) || e.bulletCount != 0) continue;
                    int fixedId = id;
                    int bullet = e.bulletId;
                    if (bullet > 0) Supply(bullet, 1, p => {
                        EjectorComponent x = sys.ejectorPool[fixedId];
                        x.bulletCount = 1;
                        x.bulletInc = checked(x.bulletInc + p.inc);
                        sys.ejectorPool[fixedId] = x;
                        return true;
                    });
                }

            if (sys.siloPool != null)
                foreach (int id in Cycle(sys.siloCursor, sys.siloPool.Length)) {
                    SiloComponent s = sys.siloPool[id];
                    if (s.id != id || !Entity(s.entityId) || s.bulletCount != 0) continue;
                    int fixedId = id;
                    int bullet = s.bulletId;
                    if (bullet > 0) Supply(bullet, 1, p => {
                        SiloComponent x = sys.siloPool[fixedId];
                        x.bulletCount = 1;
                        x.bulletInc = checked(x.bulletInc + p.inc);
                        sys.siloPool[fixedId] = x;
                        return true;
                    });
                }
        }

        /// <summary>
        /// Drains finished products from assemblers, recipe-mode labs and gamma generators that
        /// have no output. Generator product counts are truncated to whole units, and a generator
        /// is skipped until it holds at least one.
        /// </summary>
        private void RecoverProducts() {
            FactorySystem s = f.factorySystem;
            if (s?.assemblerPool != null)
                foreach (int id in Cycle(s.assemblerCursor, s.assemblerPool.Length)) {
                    AssemblerComponent a = s.assemblerPool[id];
                    if (a.id != id || !Entity(a.entityId) || HasOutput(a.entityId)) continue;
                    RecoverRecipe(a.recipeExecuteData, a.produced);
                }

            if (s?.labPool != null)
                foreach (int id in Cycle(s.labCursor, s.labPool.Length)) {
                    LabComponent produce = s.labPool[id];
                    if (produce.id != id || !Entity(produce.entityId) || produce.researchMode ||
                        HasOutput(produce.entityId)) {
                    } else {
                        RecoverRecipe(produce.recipeExecuteData, produce.produced);
                    }
                }

            PowerSystem power = f.powerSystem;
            if (power?.genPool != null)
                foreach (int id in Cycle(power.genCursor, power.genPool.Length)) {
                    PowerGeneratorComponent g = power.genPool[id];
                    if (g.id != id || !Entity(g.entityId) || !g.gamma || HasOutput(g.entityId) ||
                        g.productId <= 0 || g.productCount < 1f)
                        continue;
                    int fixedId = id;
                    Recover(g.productId, () => (int)power.genPool[fixedId].productCount, n => {
                        PowerGeneratorComponent x = power.genPool[fixedId];
                        x.productCount -= n;
                        power.genPool[fixedId] = x;
                    });
                }
        }

        /// <summary>
        /// When ProductionLimit.MultipleProducts is false, each product slot drains through Recover
        /// under ProductionLimit room. Otherwise, under a lock on the inventory, nothing is taken
        /// if all products are over their limits. Products whose configured maximum is 0 are
        /// skipped, and the rest drain up to plain inventory room.
        /// </summary>
        private void RecoverRecipe(RecipeExecuteData recipe, int[] produced) {
            if (recipe?.products == null || produced == null) return;
            if (!ProductionLimit.MultipleProducts(recipe.products)) {
                for (int slot = 0; slot < recipe.products.Length && slot < produced.Length; slot++) {
                    if (produced[slot] <= 0) continue;
                    int fixedSlot = slot;
                    Recover(recipe.products[slot], () => produced[fixedSlot], n => produced[fixedSlot] -= n);
                }

                return;
            }

            lock (inventory) {
                if (ProductionLimit.AllProductsOverLimit(inventory, recipe.products, config.buildingStacks.Value,
                        config.matrixStacks.Value, config.itemStackLimits.Value, config.allItemStacks.Value))
                    return;
                for (int slot = 0; slot < recipe.products.Length && slot < produced.Length; slot++) {
                    int item = recipe.products[slot];
                    if (item <= 0 || produced[slot] <= 0) continue;
                    if (ProductionLimit.Maximum(item, config.buildingStacks.Value, config.matrixStacks.Value,
                            config.itemStackLimits.Value, config.allItemStacks.Value) == 0)
                        continue;
                    int count = (int)Math.Min(produced[slot], inventory.Room(item));
                    if (count <= 0) continue;
                    produced[slot] -= count;
                    inventory.Add(item, count);
                    moved += count;
                }
            }
        }

        /// <summary>
        /// Takes min(stock, ProductionLimit room) units, with negative stock treated as 0. It
        /// subtracts them from the source before adding them to the inventory, and does nothing
        /// when the result is 0.
        /// </summary>
        private void
            Recover(int item, Func<int> stock, Action<int> subtract) {
            int count = (int)Math.Min(Math.Max(0, stock()),
                ProductionLimit.Room(inventory, item, config.buildingStacks.Value, config.matrixStacks.Value,
                    config.itemStackLimits.Value, config.allItemStacks.Value));
            if (count <= 0) return;
            subtract(count);
            inventory.Add(item, count);
            moved += count;
        }

        /// <summary>
        /// Exchangers set to state 1 get one uncoated empty item when they hold none. Those set to
        /// -1 get one uncoated full item when they hold none.
        /// </summary>
        private void SupplyExchangers() {
            PowerSystem power = f.powerSystem;
            if (power?.excPool == null) return;
            foreach (int id in Cycle(power.excCursor, power.excPool.Length)) {
                PowerExchangerComponent x = power.excPool[id];
                if (x.id != id || !Entity(x.entityId)) continue;
                int cursor = id;
                if (x.targetState == 1 && x.emptyCount == 0 && x.emptyId > 0)
                    Supply(x.emptyId, 1, p => {
                        PowerExchangerComponent e = power.excPool[cursor];
                        short inc = checked((short)p.inc);
                        e.SetEmptyCount(1, inc);
                        power.excPool[cursor] = e;
                        return true;
                    }, false);
                else if (x.targetState == -1 && x.fullCount == 0 && x.fullId > 0)
                    Supply(x.fullId, 1, p => {
                        PowerExchangerComponent e = power.excPool[cursor];
                        short inc = checked((short)p.inc);
                        e.SetFullCount(1, inc);
                        power.excPool[cursor] = e;
                        return true;
                    }, false);
            }
        }

        /// <summary>
        /// Exchangers without an output give up their full items in state 1 and their empty items
        /// in state -1, with inc moved along and ProductionLimit room applied.
        /// </summary>
        private void RecoverExchangers() {
            PowerSystem power = f.powerSystem;
            if (power?.excPool == null) return;
            foreach (int id in Cycle(power.excCursor, power.excPool.Length)) {
                PowerExchangerComponent x = power.excPool[id];
                if (x.id != id || !Entity(x.entityId) || HasOutput(x.entityId)) continue;
                int cursor = id;
                if (x.targetState == 1 && x.fullId > 0)
                    RecoverPacket(x.fullId, () => new Packet(power.excPool[cursor].fullCount,
                            power.excPool[cursor].fullInc), p => {
                        PowerExchangerComponent e = power.excPool[cursor];
                        e.SetFullCount(p.count, p.inc);
                        power.excPool[cursor] = e;
                    }, int.MaxValue, true);
                else if (x.targetState == -1 && x.emptyId > 0)
                    RecoverPacket(x.emptyId, () => new Packet(power.excPool[cursor].emptyCount,
                            power.excPool[cursor].emptyInc), p => {
                        PowerExchangerComponent e = power.excPool[cursor];
                        e.SetEmptyCount(p.count, p.inc);
                        power.excPool[cursor] = e;
                    }, int.MaxValue, true);
            }
        }

        /// <summary>
        /// Drains miners that have a product, no insert target and no output. Vein collector
        /// stations are drained slot by slot too, but only when their entity's miner is valid,
        /// belongs to the same entity and has no insert target. Each slot is bounded by
        /// Rules.StationAvailable.
        /// </summary>
        private void RecoverMiners() {
            FactorySystem sys = f.factorySystem;
            if (sys?.minerPool == null) return;
            foreach (int id in Cycle(sys.minerCursor, sys.minerPool.Length)) {
                MinerComponent m = sys.minerPool[id];
                if (m.id != id || !Entity(m.entityId) || m.productId <= 0 || m.insertTarget != 0 ||
                    HasOutput(m.entityId))
                    continue;
                int fixedId = id;
                RecoverPacket(m.productId, () => new Packet(sys.minerPool[fixedId].productCount),
                    p => {
                        MinerComponent x = sys.minerPool[fixedId];
                        x.productCount = p.count;
                        sys.minerPool[fixedId] = x;
                    }, int.MaxValue, true);
            }

            PlanetTransport pt = f.transport;
            if (pt?.stationPool == null) return;
            foreach (int id in Cycle(pt.stationCursor, pt.stationPool.Length)) {
                StationComponent station = pt.stationPool[id];
                if (station == null || station.id != id || !station.isVeinCollector || !Entity(station.entityId) ||
                    HasOutput(station.entityId) || station.storage == null)
                    continue;
                int minerId = f.entityPool[station.entityId].minerId;
                if (minerId <= 0 || minerId >= sys.minerPool.Length || sys.minerPool[minerId].id != minerId ||
                    sys.minerPool[minerId].entityId != station.entityId ||
                    sys.minerPool[minerId].insertTarget != 0)
                    continue;
                for (int slot = 0; slot < station.storage.Length; slot++) {
                    int fixedSlot = slot;
                    StationStore store = station.storage[fixedSlot];
                    if (store.itemId <= 0 || store.count <= 0) continue;
                    int limit = Rules.StationAvailable(store.count, store.localOrder, store.remoteOrder);
                    RecoverPacket(store.itemId,
                        () => new Packet(station.storage[fixedSlot].count,
                            station.storage[fixedSlot].inc), p => {
                            StationStore x = station.storage[fixedSlot];
                            x.count = p.count;
                            x.inc = p.inc;
                            station.storage[fixedSlot] = x;
                        }, limit, true);
                }
            }
        }

        /// <summary>
        /// Takes the smallest of the stock count, the limit and the room, from ProductionLimit or
        /// plain inventory room as chosen. It moves the matching inc share computed by
        /// Rules.SplitInc, and writes the remainder back through set. A negative inc or a zero
        /// count leaves the source untouched.
        /// </summary>
        private void RecoverPacket(int item, Func<Packet> stock, Action<Packet> set, int limit = int.MaxValue,
            bool applyAcceptanceLimit = true) {
            Packet p = stock();
            int count = (int)Math.Min(Math.Min(Math.Max(0, p.count), Math.Max(0, limit)),
                applyAcceptanceLimit
                    ? ProductionLimit.Room(inventory, item, config.buildingStacks.Value, config.matrixStacks.Value,
                        config.itemStackLimits.Value, config.allItemStacks.Value)
                    : inventory.Room(item));
            if (count <= 0 || p.inc < 0) return;
            int inc = Rules.SplitInc(p.count, p.inc, count);
            set(new Packet(p.count - count, p.inc - inc));
            inventory.Add(item, count);
            moved += count;
        }

        /// <summary>
        /// Refills only when a refill is pending and none is already running.
        /// </summary>
        private void EnsureCoaters() {
            if (coatersNeedRefill && !supplyingCoaters) SupplyCoaters();
        }

        /// <summary>
        /// Picks the live, powered coater with charge and an incAbility from 1 to 10 that has the
        /// highest ability, preferring the lower id on ties. It prices the packet with
        /// Rules.SprayCost, capped by that coater's total charge. Packets with negative inc, or
        /// with inc above 10 per unit, get no plan.
        /// </summary>
        private SprayPlan PlanSpray(Packet p) {
            if (p.count <= 0 || p.inc < 0 || p.inc > p.count * 10L) return null;
            int selected = 0, ability = 0;
            foreach (int id in coaters) {
                SpraycoaterComponent c = f.cargoTraffic.spraycoaterPool[id];
                if (c.id != id || !Entity(c.entityId) || c.incAbility <= 0 || c.incAbility > 10 ||
                    c.incSprayTimes <= 0 || c.incCount < 0 || c.extraIncCount < 0 ||
                    (long)c.incCount + c.extraIncCount <= 0 || !Powered(c))
                    continue;
                if (c.incAbility > ability || c.incAbility == ability && (selected == 0 || id < selected)) {
                    selected = id;
                    ability = c.incAbility;
                }
            }

            if (selected == 0) return null;
            SpraycoaterComponent coater = f.cargoTraffic.spraycoaterPool[selected];
            int available = (int)Math.Min(int.MaxValue, (long)coater.incCount + coater.extraIncCount);
            int cost = Math.Min(available, Rules.SprayCost(p.count, p.inc, ability));
            if (cost <= 0) return null;
            // Extra charge is spent first and base charge covers the rest.
            int extra = Math.Min(coater.extraIncCount, cost), baseCost = cost - extra;
            SprayPlan plan = new() {points = Rules.SprayInc(p.count, p.inc, ability, cost)};
            plan.debits.Add(new SprayDebit {
                id = selected, baseCount = baseCost, extraCount = extra, item = coater.incItemId,
                consumed = coater.incCount / coater.incSprayTimes -
                    (coater.incCount - baseCost) / coater.incSprayTimes
            });
            return plan;
        }

        /// <summary>
        /// Unpowered means an anim pool entry missing or at power 0.1 or below; coaters that fail
        /// this are skipped by PlanSpray.
        /// </summary>
        private bool Powered(SpraycoaterComponent c) {
            return f.entityAnimPool != null && c.entityId < f.entityAnimPool.Length &&
                f.entityAnimPool[c.entityId].power > 0.1f;
        }

        /// <summary>
        /// Applies each debit to its coater. A coater drained to zero loses its item and ability
        /// and triggers a refill. Consumed spray items are added to the factory's consumption
        /// statistics when that register exists and the item index fits.
        /// </summary>
        private void CommitSpray(SprayPlan plan) {
            foreach (SprayDebit debit in plan.debits) {
                SpraycoaterComponent coater = f.cargoTraffic.spraycoaterPool[debit.id];
                coater.incCount -= debit.baseCount;
                coater.extraIncCount -= debit.extraCount;
                if (coater.incCount == 0 && coater.extraIncCount == 0) {
                    coater.incItemId = 0;
                    coater.incAbility = 0;
                    coatersNeedRefill = true;
                }

                f.cargoTraffic.spraycoaterPool[debit.id] = coater;
                FactoryProductionStat[] stats = f.gameData.statistics?.production?.factoryStatPool;
                if (stats != null && f.index < stats.Length && stats[f.index]?.consumeRegister != null) {
                    int[] consumed = stats[f.index].consumeRegister;
                    if (debit.item > 0 && debit.item < consumed.Length) consumed[debit.item] += debit.consumed;
                }
            }
        }

        /// <summary>
        /// Loads only coaters that are completely empty, using the first of items 1143, 1142 and
        /// 1141 found in stock. It keeps adding single uncoated units while the capacity has room
        /// for another HpMax of base charge plus the extra a fully coated unit would bring. For
        /// example, with HpMax 60, a capacity of 200 and an empty coater, units are added while the
        /// current charge plus 60 plus requiredExtra stays within 200.
        /// </summary>
        private void SupplyCoaters() {
            if (!config.spray.Value || supplyingCoaters) return;
            supplyingCoaters = true;
            coatersNeedRefill = false;
            try {
                foreach (int id in coaters) {
                    SpraycoaterComponent coater = f.cargoTraffic.spraycoaterPool[id];
                    if (coater.id != id || !Entity(coater.entityId) || coater.incCount != 0 ||
                        coater.extraIncCount != 0)
                        continue;
                    int item = 0;
                    foreach (int candidate in new[]
                                 {1143, 1142, 1141})
                        if (Has(candidate)) {
                            item = candidate;
                            break;
                        }

                    if (item == 0) continue;
                    ItemProto proto = LDB.items.Select(item);
                    if (proto == null || proto.HpMax <= 0 || proto.Ability <= 0 ||
                        proto.Ability >= Cargo.incTable.Length)
                        continue;
                    // Worst-case extra charge per unit, taken from incTable at index 10, so the
                    // capacity check before each unit cannot be exceeded by the unit's own inc.
                    int requiredExtra = (int)(proto.HpMax * Cargo.incTable[10] * 0.001 + 0.1);
                    while (Has(item)) {
                        coater = f.cargoTraffic.spraycoaterPool[id];
                        if (coater.incCount < 0 || coater.extraIncCount < 0 ||
                            (long)coater.incCount + coater.extraIncCount + proto.HpMax + requiredExtra >
                            coater.incCapacity)
                            break;
                        int accepted = Supply(item, 1, p => {
                            SpraycoaterComponent c = f.cargoTraffic.spraycoaterPool[id];
                            int selected = Math.Min(10, p.inc);
                            // Actual extra charge uses the packet's inc, capped at 10, as the
                            // incTable index; the receiver still refuses if the totals would pass
                            // capacity.
                            int extra = (int)(proto.HpMax * Cargo.incTable[selected] * 0.001 + 0.1);
                            int count = checked(c.incCount + proto.HpMax),
                                total = checked(c.extraIncCount + extra);
                            if ((long)count + total > c.incCapacity) return false;
                            c.incItemId = item;
                            c.incAbility = proto.Ability;
                            c.incSprayTimes = proto.HpMax;
                            c.incCount = count;
                            c.extraIncCount = total;
                            c.incUsed = c.incUsed || extra > 0;
                            f.cargoTraffic.spraycoaterPool[id] = c;
                            return true;
                        }, false);
                        if (accepted == 0) break;
                    }
                }
            } finally {
                // Clearing the guard in finally lets later refills run even if a checked overflow
                // throws during loading.
                supplyingCoaters = false;
            }
        }
    }
}
