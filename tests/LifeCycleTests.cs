using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using lordaTix;
using UnityEngine;
using Xunit;

/// <summary>The plug-in's own patches and life cycle, through the game methods they hook.</summary>
public class LifeCycleTests : PluginHost
{
    public LifeCycleTests() { Frames(1); }

    [Fact]
    public void A_failing_pass_stops_transfers_logs_and_pops_a_tip_until_a_new_game()
    {
        int monitor = factory.cargoTraffic.AddMonitor(factory.cargoTraffic.AddBelt(4), 0);
        plugin.State.SetSensor(factory.planetId, factory.cargoTraffic.monitorPool[monitor].entityId, SensorMode.Input, 0);
        factory.entityAnimPool = new AnimData[1];
        var log = new StringWriter(); var console = Console.Out; Console.SetOut(log);
        try { Frames(1); } finally { Console.SetOut(console); }

        Assert.Contains("Dimensional Storage transfer stopped", log.ToString());
        Assert.Equal(new[] { "Dimensional Storage transfer failed. Check LogOutput.log." }, UIRealtimeTip.shown);
        factory.entityAnimPool = new AnimData[64];
        var box = Box(factory, 1001, 20);
        factory.CreateEntityLogicComponents(box.entityId, null, 0);
        Frames(5);
        Assert.Equal(20, box.GetItemCount(1001));

        GameMain.data = new GameData();
        var fresh = Box(GameMain.data.GetOrCreateFactory(105), 1001, 20);
        Frames(1);
        Assert.Equal(0, fresh.GetItemCount(1001)); Assert.Equal(20, Store.Count(1001));
    }

    [Fact]
    public void Planets_are_visited_in_rotated_order_each_phase_on_all_before_the_next()
    {
        var second = GameMain.data.GetOrCreateFactory(104);
        var boxes = new[] { factory.factoryStorage.AddStorage(2101, 1), second.factoryStorage.AddStorage(2101, 1) };
        foreach (var box in boxes) box.grids[0].filter = 1101;
        factory.CreateEntityLogicComponents(boxes[0].entityId, null, 0);
        // The second planet is visited first, yet the first planet's box is collected before its station asks.
        var station = second.transport.AddStation(false, 1);
        station.storage[0] = new StationStore { itemId = 1201, max = 100, localLogic = ELogisticStorage.Demand };
        var source = Box(factory, 1201, 50);
        factory.CreateEntityLogicComponents(source.entityId, null, 0);
        Frames(1);
        Assert.Equal(50, station.storage[0].count);
        // Both boxes ask for the same scarce stock in two frames: the planet visited first differs.
        var winners = new int[2];
        for (int round = 0; round < 2; round++)
        {
            foreach (var box in boxes) { box.grids[0] = new StorageComponent.GRID { filter = 1101 }; box.NotifyStorageChange(); }
            Store.Add(1101, 60);
            Frames(1);
            winners[round] = boxes[0].grids[0].count == 60 ? 0 : 1;
            Assert.Equal(60, boxes[winners[round]].grids[0].count); Assert.Equal(0, boxes[1 - winners[round]].grids[0].count);
        }
        Assert.NotEqual(winners[0], winners[1]);
    }

    [Fact]
    public void Stellar_stations_skip_remote_dispatch_and_local_pairs_are_hidden_during_local_ticks()
    {
        var stellar = factory.transport.AddStation(true, 1); var planetary = factory.transport.AddStation(false, 1);
        var collector = factory.transport.AddStation(true, 1); collector.isCollector = true;
        stellar.remotePairCount = planetary.remotePairCount = 2;
        stellar.DetermineDispatch(); planetary.DetermineDispatch();
        Assert.Equal(0, stellar.dispatchedCount); Assert.Equal(2, planetary.dispatchedCount);

        planetary.localPairCount = collector.localPairCount = 3;
        planetary.InternalTickLocal(factory, 0); collector.InternalTickLocal(factory, 0);
        Assert.Equal(2, planetary.dispatchedCount); Assert.Equal(3, collector.dispatchedCount);
        Assert.Equal(3, planetary.localPairCount);
        Assert.Throws<NullReferenceException>(() => planetary.InternalTickLocal(null, 0));
        Assert.Equal(3, planetary.localPairCount);
    }

    [Fact]
    public void Building_connection_and_recipe_changes_are_picked_up_on_the_next_frame()
    {
        Frames(1);
        var hooks = new Action<StorageComponent>[] {
            box => factory.CreateEntityLogicComponents(box.entityId, null, 0),
            box => factory.UpgradeEntityWithComponents(box.entityId, LDB.items.Select(2101)),
            box => factory.RemoveEntityWithComponents(factory.AddEntityData(2001), false),
            box => factory.WriteObjectConn(box.entityId, 0, true, factory.AddEntityData(2011), 1),
            box => factory.WriteObjectConnDirect(box.entityId, 1, true, 0, 0),
            box => factory.ClearObjectConn(box.entityId) };
        foreach (var hook in hooks)
        {
            var box = Box(factory, 1001, 10);
            hook(box);
            Frames(1);
            Assert.Equal(0, box.GetItemCount(1001));
        }

        int assembler = factory.factorySystem.AddAssembler(2303, 5);
        var window = new GameObject().AddComponent<UIAssemblerWindow>(); window.factory = factory; window.assemblerId = assembler;
        int lab = factory.factorySystem.AddLab(false, 9);
        var labWindow = new GameObject().AddComponent<UILabWindow>(); labWindow.factory = factory; labWindow.labId = lab;
        Frames(2);
        var works = new Action[] {
            () => factory.factorySystem.assemblerPool[assembler].SetRecipe(5, factory.entitySignPool),
            () => factory.factorySystem.labPool[lab].SetFunction(false, 9, 0, factory.entitySignPool),
            window.OnIncSwitchClick, window.OnManualServingContentChange,
            labWindow.OnIncSwitchClick, () => labWindow.OnItemButtonClick(2), () => labWindow.OnPlayerIntendToTransferItems(6001, 0, 0) };
        foreach (var work in works)
        {
            factory.factorySystem.assemblerPool[assembler].served[0] = 0;
            Store.Add(1101, 100);
            work();
            Frames(1);
            Assert.True(factory.factorySystem.assemblerPool[assembler].served[0] > 0, "work " + Array.IndexOf(works, work));
            Store.Remove(1101, Store.Count(1101));
        }
    }

    [Fact]
    public void A_dispenser_connecting_collects_the_planets_boxes_at_once()
    {
        var box = Box(factory, 1001, 15);
        factory.transport.ConnectToDispenser(factory.AddEntityData(2107));
        Assert.Equal(0, box.GetItemCount(1001)); Assert.Equal(15, Store.Count(1001));
    }

    [Fact]
    public void Removing_a_belt_monitor_drops_its_sensor_setting()
    {
        int monitor = factory.cargoTraffic.AddMonitor(factory.cargoTraffic.AddBelt(4), 0);
        plugin.State.SetSensor(factory.planetId, factory.cargoTraffic.monitorPool[monitor].entityId, SensorMode.Output, 1201);
        factory.cargoTraffic.RemoveMonitorComponent(monitor);
        Assert.Empty(plugin.State.sensors);
    }

    [Fact]
    public void Unloading_disposes_the_networks_restores_the_inventory_window_and_removes_every_patch()
    {
        UIRoot.instance = new GameObject("UI Root").AddComponent<UIRoot>();
        UIRoot.instance.uiGame = UIRoot.instance.gameObject.AddComponent<UIGame>();
        UIRoot.instance.uiGame.inventoryWindow = new GameObject("Inventory Window", typeof(RectTransform), typeof(UIInventoryWindow)).GetComponent<UIInventoryWindow>();
        var box = Box(factory, 1001, 5);
        factory.CreateEntityLogicComponents(box.entityId, null, 0);
        Frames(1);
        Assert.NotNull(UIRoot.instance.uiGame.inventoryWindow.GetComponent<CanvasGroup>());
        Assert.NotNull(Traverse.Create(box).Field("onStorageChange").GetValue());

        Destroy();

        Assert.Null(UIRoot.instance.uiGame.inventoryWindow.GetComponent<CanvasGroup>());
        Assert.Null(Traverse.Create(box).Field("onStorageChange").GetValue());
        Assert.DoesNotContain(Plugin.Guid, Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
        Assert.Null(Plugin.Instance);
    }
}
