/*
 * Each test places buildings that hold output on the one planet, runs frames of the loaded plug-in
 * and reads where the counts ended up. What leaves a building is expected to show up in the shared
 * store. Settings are changed on the plug-in's config entries before the first frame.
 */
using Xunit;

/// <summary>Planets give to the store, through the Plugin's frame.</summary>
public class RecoveryTests : PluginHost
{
    [Fact]
    public void Boxes_drain_into_the_store_a_filtered_slot_keeps_one_stack()
    {
        // The second box is stacked on the first, and the battle base has storage of its own; all
        // three are checked after a single frame.
        var box = factory.factoryStorage.AddStorage(2101, 10);
        var upper = factory.factoryStorage.AddStorage(2101, 10, box);
        var battleBase = factory.defenseSystem.AddBattleBase(10);
        // A filter on slot 0 makes that slot keep one stack: of 250 units, 100 stay in the box and
        // 150 go to the store.
        box.grids[0].filter = 1001;
        box.AddItem(1001, 250, 0, out _); upper.AddItem(1201, 7, 0, out _); battleBase.storage.AddItem(1101, 9, 0, out _);

        Frames(1);

        Assert.Equal(100, box.GetItemCount(1001)); Assert.Equal(150, Store.Count(1001));
        Assert.Equal(0, upper.GetItemCount(1201)); Assert.Equal(7, Store.Count(1201));
        Assert.Equal(0, battleBase.storage.GetItemCount(1101)); Assert.Equal(9, Store.Count(1101));
        // An item added after the first recovery is taken on the next frame, so draining repeats
        // every frame.
        upper.AddItem(1002, 3, 0, out _);
        Frames(1);
        Assert.Equal(3, Store.Count(1002));
    }

    [Fact]
    public void Tanks_drain_into_the_store()
    {
        // All 40 units of fluid 1000 go to the store and the tank's fluid id is cleared to 0.
        int tank = factory.factoryStorage.AddTank(1000, 40);
        Frames(1);
        Assert.Equal(40, Store.Count(1000));
        Assert.Equal(0, factory.factoryStorage.tankPool[tank].fluidId);
    }

    [Fact]
    public void Station_supply_slots_drain_demand_slots_and_collectors_do_not()
    {
        // Direct recovery is off here, yet the supply slot still drains. The collector keeps its
        // 80, unlike in Orbital_collectors_are_recovered, which runs with the default.
        plugin.directRecovery.Value = false;
        var station = factory.transport.AddStation(false, 2);
        station.storage[0] = new StationStore { itemId = 1001, count = 60, max = 100, localLogic = ELogisticStorage.Supply };
        station.storage[1] = new StationStore { itemId = 1101, count = 25, inc = 50, max = 100, localLogic = ELogisticStorage.Demand };
        var collector = factory.transport.AddStation(true, 1);
        collector.isCollector = true;
        collector.storage[0] = new StationStore { itemId = 1120, count = 80, max = 100, remoteLogic = ELogisticStorage.Supply };

        Frames(1);

        Assert.Equal(0, station.storage[0].count); Assert.Equal(60, Store.Count(1001));
        // A Demand slot drained and refilled in one tick would come back uncoated.
        Assert.Equal((25, 50), (station.storage[1].count, station.storage[1].inc));
        Assert.Equal(80, collector.storage[0].count);
    }

    [Fact]
    public void Assembler_products_are_recovered_under_the_limit_and_kept_with_an_output_sorter()
    {
        // Both assemblers run recipe 5; an inserter on the second one's entity makes it keep its 8
        // products.
        int free = factory.factorySystem.AddAssembler(2303, 5);
        int sorted = factory.factorySystem.AddAssembler(2303, 1);
        factory.factorySystem.AddInserter(factory.factorySystem.assemblerPool[sorted].entityId);
        // The limit names Gear, item 1201. The first frame still takes all 30 because the store
        // starts empty.
        plugin.itemStackLimits.Value = "[Gear:1]";
        factory.factorySystem.assemblerPool[free].produced[0] = 30;
        factory.factorySystem.assemblerPool[sorted].produced[0] = 8;

        Frames(1);
        Assert.Equal(30, Store.Count(1201)); Assert.Equal(0, factory.factorySystem.assemblerPool[free].produced[0]);
        Assert.Equal(8, factory.factorySystem.assemblerPool[sorted].produced[0]);

        // 30 + 70 = 100 reaches the limit, so 120 more frames leave the new 5 products in the
        // assembler.
        Store.Add(1201, 70);
        factory.factorySystem.assemblerPool[free].produced[0] = 5;
        Frames(120);
        Assert.Equal(100, Store.Count(1201)); Assert.Equal(5, factory.factorySystem.assemblerPool[free].produced[0]);
    }

    [Fact]
    public void Miners_and_vein_collectors_are_recovered()
    {
        int miner = factory.factorySystem.AddMiner(1001);
        factory.factorySystem.minerPool[miner].productCount = 12;
        var veinCollector = factory.transport.AddStation(false, 1);
        veinCollector.isVeinCollector = true;
        veinCollector.storage[0] = new StationStore { itemId = 1002, count = 20, max = 100 };
        int veinMiner = factory.factorySystem.AddMiner(0);
        // The miner with item 0 and the flagged station are linked both ways, entity to miner and
        // miner to entity. The 20 units are expected to come from the station slot.
        factory.factorySystem.minerPool[veinMiner].entityId = veinCollector.entityId; factory.entityPool[veinCollector.entityId].minerId = veinMiner;

        Frames(1);

        Assert.Equal(12, Store.Count(1001)); Assert.Equal(0, factory.factorySystem.minerPool[miner].productCount);
        Assert.Equal(20, Store.Count(1002)); Assert.Equal(0, veinCollector.storage[0].count);
    }

    [Fact]
    public void Orbital_collectors_are_recovered()
    {
        var collector = factory.transport.AddStation(true, 1);
        collector.isCollector = true;
        collector.storage[0] = new StationStore { itemId = 1120, count = 80, max = 100, remoteLogic = ELogisticStorage.Supply };
        Frames(1);
        Assert.Equal(80, Store.Count(1120)); Assert.Equal(0, collector.storage[0].count);
    }

    [Fact]
    public void Fractionator_product_and_fluid_output_are_recovered()
    {
        int id = factory.factorySystem.AddFractionator();
        ref var fractionator = ref factory.factorySystem.fractionatorPool[id];
        fractionator.fluidId = 1120; fractionator.productId = 1121; fractionator.productOutputCount = 5; fractionator.fluidOutputCount = 10; fractionator.fluidOutputInc = 20;
        Frames(1);
        // The recovered hydrogen is fed straight back as the fractionator's input.
        var after = factory.factorySystem.fractionatorPool[id];
        Assert.Equal(5, Store.Count(1121)); Assert.Equal(0, after.fluidOutputCount); Assert.Equal(0, after.fluidOutputInc);
        // Only the sum is fixed, since some of the 10 recovered units may be fed back as input in
        // the same frame.
        Assert.Equal(10, Store.Count(1120) + after.fluidInputCount);
    }

    [Fact]
    public void Full_accumulators_are_taken_from_charging_exchangers()
    {
        // A positive value marks a charging exchanger; its 3 full units come out as item 2207.
        int id = factory.powerSystem.AddExchanger(1f);
        factory.powerSystem.excPool[id].fullCount = 3;
        Frames(1);
        Assert.Equal(3, Store.Count(2207)); Assert.Equal(0, factory.powerSystem.excPool[id].fullCount);
    }

    [Fact]
    public void Ray_receiver_photons_are_recovered()
    {
        int id = factory.powerSystem.AddGenerator(2208, 0, gamma: true, productId: 1208);
        factory.powerSystem.genPool[id].productCount = 3;
        Frames(1);
        Assert.Equal(3, Store.Count(1208)); Assert.Equal(0, factory.powerSystem.genPool[id].productCount);
    }

    [Fact]
    public void Without_direct_recovery_machines_keep_their_output()
    {
        plugin.directRecovery.Value = false;
        int assembler = factory.factorySystem.AddAssembler(2303, 5);
        factory.factorySystem.assemblerPool[assembler].produced[0] = 30;
        int miner = factory.factorySystem.AddMiner(1001);
        factory.factorySystem.minerPool[miner].productCount = 12;
        Frames(30);
        Assert.Equal(0, Store.Count(1201)); Assert.Equal(0, Store.Count(1001));
        Assert.Equal(30, factory.factorySystem.assemblerPool[assembler].produced[0]);
    }
}
