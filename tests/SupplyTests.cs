/*
 * Each test sets any plug-in settings, adds buildings, runs the first frame and stocks the store.
 * It then checks what each building received and what stayed in the store.
 */
using Xunit;

/// <summary>
/// The store feeds the planets, through the Plugin's frame. The first frame enters the game with
/// an empty store; machines that found nothing come back for the stock within 60 ticks.
/// </summary>
public class SupplyTests : PluginHost
{
    FactorySystem Machines => factory.factorySystem;
    PowerSystem Power => factory.powerSystem;

    [Fact]
    public void Assemblers_and_recipe_labs_get_inputs_self_producing_recipes_first()
    {
        // Recipe 58 is the self-producing one: both units of 1120 go to its second slot, so recipe
        // 115 gets none.
        int normal = Machines.AddAssembler(2303, 115);
        int self = Machines.AddAssembler(2303, 58);
        int gears = Machines.AddAssembler(2303, 5);
        int lab = Machines.AddLab(false, 9);
        Machines.AddLab(false, 0); // an idle lab with no recipe yet
        Frames(1);
        Store.Add(1120, 2); Store.Add(1114, 5); Store.Add(1101, 100);
        Frames(60);
        Assert.Equal(2, Machines.assemblerPool[self].served[1]); Assert.Equal(0, Machines.assemblerPool[normal].served[0]);
        Assert.True(Machines.assemblerPool[gears].served[0] >= 2);
        Assert.True(Machines.labPool[lab].served[0] >= 3);
        // None of the 100 units of 1101 is lost: the store plus both served counts stays 100.
        Assert.Equal(100, Store.Count(1101) + Machines.assemblerPool[gears].served[0] + Machines.labPool[lab].served[0]);
    }

    [Fact]
    public void Research_labs_get_the_matrices_of_the_current_tech()
    {
        GameMain.data.history.currentTech = 1001;
        int lab = Machines.AddLab(true, 0);
        Frames(1);
        Store.Add(6001, 25); Store.Add(6002, 25);
        Frames(60);
        // Only matrix 6001 is sent: 10 units, 25 down to 15, show as 36000 served, so 3600 per
        // unit. 6002 is untouched.
        Assert.Equal(36000, Machines.labPool[lab].matrixServed[0]); Assert.Equal(0, Machines.labPool[lab].matrixServed[1]);
        Assert.Equal(15, Store.Count(6001)); Assert.Equal(25, Store.Count(6002));
    }

    [Fact]
    public void Thermal_plants_take_the_priority_list_then_the_fallback_order_and_never_proliferators()
    {
        plugin.fuelPriority.Value = "coal";
        plugin.fuelFallbackOrder.Value = lordaTix.FuelFallbackOrder.LowestHeatValue;
        int first = Power.AddGenerator(2204, 1), second = Power.AddGenerator(2204, 1);
        Frames(1);
        Store.Add(1006, 5); Store.Add(1114, 20); Store.Add(1120, 20); Store.Add(1143, 20);
        Frames(60);
        // Whichever plant is served first takes the listed coal; the other gets the lowest-heat fuel left.
        var fuels = new[] { (Power.genPool[first].fuelId, (int)Power.genPool[first].fuelCount), (Power.genPool[second].fuelId, (int)Power.genPool[second].fuelCount) };
        // The other plant takes 10 of 1114 over 1120 under the lowest-heat order, and 1143 is
        // never burnt.
        Assert.Contains((1006, 5), fuels); Assert.Contains((1114, 10), fuels);
        Assert.Equal(20, Store.Count(1143));
    }

    [Fact]
    public void Restricted_to_the_priority_list_plants_without_a_listed_fuel_stay_unfed()
    {
        plugin.fuelPriority.Value = "Coal"; plugin.restrictThermalFuel.Value = true;
        int plant = Power.AddGenerator(2204, 1);
        Frames(1);
        Store.Add(1120, 20);
        Frames(90);
        // With the list restricted and only 1120 in stock, the plant gets no fuel id and the store
        // keeps all 20.
        Assert.Equal(0, Power.genPool[plant].fuelId); Assert.Equal(20, Store.Count(1120));
    }

    [Fact]
    public void Hydrogen_is_not_burnt_at_or_below_the_minimum()
    {
        plugin.hydrogenMinimumInventory.Value = 50;
        int plant = Power.AddGenerator(2204, 1);
        Frames(1);
        Store.Add(1120, 50);
        Frames(90);
        // A stock of exactly 50 equals the minimum and is not burnt; at 55 the plant receives 10.
        Assert.Equal(0, Power.genPool[plant].fuelCount);
        Store.Add(1120, 5);
        Frames(90);
        Assert.Equal(1120, Power.genPool[plant].fuelId); Assert.Equal(10, Power.genPool[plant].fuelCount);
    }

    [Fact]
    public void Ray_receivers_get_lenses_once_the_ion_layer_is_unlocked()
    {
        int receiver = Power.AddGenerator(2208, 0, gamma: true, productId: 1208);
        Frames(1);
        Store.Add(1209, 10);
        Frames(61);
        // Before useIonLayer is set, 61 frames deliver no 1209; afterwards 2 arrive.
        Assert.Equal(0, Power.genPool[receiver].catalystCount);
        GameMain.data.history.useIonLayer = true;
        Frames(61);
        Assert.Equal(1209, Power.genPool[receiver].catalystId); Assert.Equal(2, Power.genPool[receiver].catalystCount);
    }

    [Fact]
    public void Exchangers_get_empty_or_full_accumulators_by_their_mode()
    {
        int charging = Power.AddExchanger(1f), discharging = Power.AddExchanger(-1f);
        Frames(1);
        Store.Add(2206, 20); Store.Add(2207, 20);
        Frames(60);
        // A positive value charges and gets empty 2206; a negative one discharges and gets full
        // 2207. Each takes 5 of the 20 stocked.
        Assert.Equal(5, Power.excPool[charging].emptyCount); Assert.Equal(0, Power.excPool[charging].fullCount);
        Assert.Equal(5, Power.excPool[discharging].fullCount); Assert.Equal(0, Power.excPool[discharging].emptyCount);
    }

    [Fact]
    public void Turrets_get_their_best_ammo_and_ejectors_and_silos_their_bullets()
    {
        int turret = factory.defenseSystem.AddTurret(EAmmoType.Bullet);
        int ejector = Machines.AddEjector(1501), silo = Machines.AddSilo(1503);
        Frames(1);
        Store.Add(1601, 50); Store.Add(1602, 50); Store.Add(1604, 50); Store.Add(1501, 100); Store.Add(1503, 100);
        Frames(60);
        var loaded = factory.defenseSystem.turrets.buffer[turret];
        // Of 1601, 1602 and 1604 the turret is loaded with 5 of 1602. The ejector and silo each
        // get 20 of the item they were built with.
        Assert.Equal(1602, loaded.itemId); Assert.Equal(5, loaded.itemCount);
        Assert.Equal(20, Machines.ejectorPool[ejector].bulletCount); Assert.Equal(20, Machines.siloPool[silo].bulletCount);
    }

    [Fact]
    public void Fractionators_without_an_input_belt_get_a_fractionation_input()
    {
        int fed = Machines.AddFractionator(), belted = Machines.AddFractionator();
        // Setting belt1 gives that fractionator an input belt, so it is skipped, while the other
        // receives 240 of 1120.
        Machines.fractionatorPool[belted].belt1 = 1;
        Frames(1);
        Store.Add(1120, 1000);
        Frames(60);
        Assert.Equal(1120, Machines.fractionatorPool[fed].fluidId); Assert.Equal(240, Machines.fractionatorPool[fed].fluidInputCount);
        Assert.Equal(0, Machines.fractionatorPool[belted].fluidInputCount);
    }

    [Fact]
    public void Station_demand_slots_are_filled_up_to_their_room()
    {
        var station = factory.transport.AddStation(false, 1);
        // Room is max minus count minus local order: 100 - 30 - 20 = 50. The slot reaches 80 and
        // the store drops from 500 to 450.
        station.storage[0] = new StationStore { itemId = 1101, count = 30, max = 100, localOrder = 20, localLogic = ELogisticStorage.Demand };
        Frames(1);
        Store.Add(1101, 500);
        Frames(60);
        Assert.Equal(80, station.storage[0].count); Assert.Equal(450, Store.Count(1101));
    }

    [Fact]
    public void Filtered_storage_slots_are_topped_up_to_one_stack()
    {
        var box = factory.factoryStorage.AddStorage(2101, 4);
        // Only filtered slot 1 is filled, to one stack of 100, taking the store from 500 to 400.
        box.grids[1].filter = 1101;
        Frames(1);
        Store.Add(1101, 500);
        Frames(60);
        Assert.Equal(1101, box.grids[1].itemId); Assert.Equal(100, box.grids[1].count); Assert.Equal(400, Store.Count(1101));
    }
}
