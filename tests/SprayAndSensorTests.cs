/*
 * Drives spray coaters, sprayed deliveries and belt sensors through frames of the plug-in and
 * checks proliferator use against the store. Most tests build a coater or a belt, pass one frame
 * with an empty store, then stock the store and run more frames. The helpers SprayedAssembler and
 * Sensor hold that setup.
 */
using lordaTix;
using Xunit;

/// <summary>Spray coaters and belt sensors, through the Plugin's frame.</summary>
public class SprayAndSensorTests : PluginHost
{
    CargoTraffic Traffic => factory.cargoTraffic;

    [Fact]
    public void Coaters_are_refilled_with_the_best_proliferator_in_stock()
    {
        int coater = Traffic.AddSpraycoater(0);
        Frames(1);
        // Only 1143 is used. It fills the coater to 960 with ability 4 and takes 16 units, from
        // 100 down to 84, so one unit gives 60 sprays. 1141 stays at 100.
        Store.Add(1141, 100); Store.Add(1143, 100);
        Frames(1);
        var filled = Traffic.spraycoaterPool[coater];
        Assert.Equal(1143, filled.incItemId); Assert.Equal(4, filled.incAbility); Assert.Equal(960, filled.incCount);
        Assert.Equal(84, Store.Count(1143)); Assert.Equal(100, Store.Count(1141));
    }

    int SprayedAssembler(bool spray)
    {
        plugin.spray.Value = spray;
        Traffic.AddSpraycoater(0);
        int assembler = factory.factorySystem.AddAssembler(2303, 5);
        Frames(1);
        // 10 units of 1143 fill the coater to 600 at 60 each, and 100 of 1101 feed the recipe-5
        // assembler over 60 frames.
        Store.Add(1143, 10); Store.Add(1101, 100);
        Frames(60);
        return assembler;
    }

    [Fact]
    public void Deliveries_are_sprayed_by_a_powered_coater_and_the_use_is_registered()
    {
        var assembler = factory.factorySystem.assemblerPool[SprayedAssembler(true)];
        int served = assembler.served[0];
        Assert.True(served > 0);
        // Each served unit adds the ability, 4, to incServed and takes one spray from the coater's
        // 600.
        Assert.Equal(served * 4, assembler.incServed[0]);
        Assert.Equal(600 - served, Traffic.spraycoaterPool[1].incCount);
        // The spray used also shows in the planet's production statistics as consumption of 1143.
        Assert.True(GameMain.data.statistics.production.factoryStatPool[factory.index].consumeRegister[1143] >= 1);
    }

    [Fact]
    public void With_spray_off_deliveries_stay_unsprayed()
    {
        var assembler = factory.factorySystem.assemblerPool[SprayedAssembler(false)];
        Assert.True(assembler.served[0] > 0);
        Assert.Equal(0, assembler.incServed[0]);
        // With spray off the coater is never filled, so its count stays 0.
        Assert.Equal(0, Traffic.spraycoaterPool[1].incCount);
    }

    [Fact]
    public void Thermal_fuel_and_resource_only_recipes_are_sprayed_only_when_their_settings_say_so()
    {
        Traffic.AddSpraycoater(0);
        int plant = factory.powerSystem.AddGenerator(2204, 1), smelter = factory.factorySystem.AddAssembler(2302, 1);
        Frames(1);
        Store.Add(1143, 10); Store.Add(1006, 50); Store.Add(1001, 50);
        Frames(60);
        // By default neither the plant's fuel nor the smelter's input, 1001, gets spray.
        Assert.True(factory.powerSystem.genPool[plant].fuelCount > 0); Assert.Equal(0, factory.powerSystem.genPool[plant].fuelInc);
        Assert.True(factory.factorySystem.assemblerPool[smelter].served[0] > 0); Assert.Equal(0, factory.factorySystem.assemblerPool[smelter].incServed[0]);

        // Once both options are on, buildings added afterwards are sprayed within one frame.
        plugin.sprayThermalFuel.Value = true; plugin.sprayResourceOnlyRecipes.Value = true;
        int sprayedPlant = factory.powerSystem.AddGenerator(2204, 1), sprayedSmelter = factory.factorySystem.AddAssembler(2302, 1);
        Frames(1);
        Assert.True(factory.powerSystem.genPool[sprayedPlant].fuelInc > 0);
        Assert.True(factory.factorySystem.assemblerPool[sprayedSmelter].incServed[0] > 0);
    }

    [Fact]
    public void A_coaters_own_consumption_is_reported_and_refilled()
    {
        int belt = Traffic.AddBelt(4);
        int coater = Traffic.AddSpraycoater(belt);
        Frames(1);
        Store.Add(1143, 20);
        Frames(1);
        var path = Traffic.GetCargoPath(Traffic.beltPool[belt].segPathId);
        // Each pass puts a 4-stack of 1101 under the coater, runs the coater's own update directly
        // and removes the cargo. 15 passes use 60 sprays, taking the count from 960 to 900.
        for (int i = 0; i < 15; i++)
        {
            path.TryInsertItem(0, 1101, 4, 0);
            Traffic.spraycoaterPool[coater].InternalUpdate(Traffic, factory.entityAnimPool, null);
            path.RemoveCargoAtIndex(0);
        }
        Assert.Equal(900, Traffic.spraycoaterPool[coater].incCount);
        // The next frame reports the use and refills the coater to 960 with one more unit. That
        // leaves 20 - 16 - 1 = 3 in the store.
        Frames(1);
        Assert.Equal(960, Traffic.spraycoaterPool[coater].incCount);
        Assert.Equal(3, Store.Count(1143));
    }

    CargoPath Sensor(SensorMode mode, int item)
    {
        // Builds a ten-long belt with a monitor at index 3. The sensor is set after the first
        // frame, keyed by planet and the monitor's entity id, and the cargo path is returned for
        // reading at index 3.
        int belt = Traffic.AddBelt(10);
        int monitor = Traffic.AddMonitor(belt, 3);
        int entity = Traffic.monitorPool[monitor].entityId;
        Frames(1);
        plugin.State.SetSensor(factory.planetId, entity, mode, item);
        return Traffic.GetCargoPath(Traffic.beltPool[belt].segPathId);
    }

    [Fact]
    public void A_sensor_in_input_mode_takes_the_cargo_under_it()
    {
        var path = Sensor(SensorMode.Input, 0);
        path.TryInsertItem(3, 1201, 4, 0);
        Frames(1);
        Assert.Equal(0, path.QueryItemAtIndex(3, out _, out _)); Assert.Equal(4, Store.Count(1201));
    }

    [Fact]
    public void A_sensor_in_output_mode_puts_the_chosen_item_on_the_belt()
    {
        var path = Sensor(SensorMode.Output, 1201);
        Store.Add(1201, 10);
        Frames(1);
        // The sensor puts a 4-stack at its index, taking the store from 10 to 6; another frame
        // leaves it at 6.
        Assert.Equal(1201, path.QueryItemAtIndex(3, out byte stack, out _)); Assert.Equal(4, stack);
        Assert.Equal(6, Store.Count(1201));
        Frames(1);
        Assert.Equal(6, Store.Count(1201));
    }

    [Fact]
    public void A_sensor_in_normal_mode_leaves_the_belt_alone()
    {
        var path = Sensor(SensorMode.Normal, 1201);
        path.TryInsertItem(3, 1101, 2, 0);
        Store.Add(1201, 10);
        Frames(2);
        // Normal mode neither takes the 2-stack of 1101 nor adds any 1201.
        Assert.Equal(1101, path.QueryItemAtIndex(3, out byte stack, out _)); Assert.Equal(2, stack);
        Assert.Equal(10, Store.Count(1201)); Assert.Equal(0, Store.Count(1101));
    }
}
