using HarmonyLib;
using Xunit;

/// <summary>The player's package is the store: the game methods the patches hook, called as the game calls them.</summary>
public class PlayerTests : PluginHost
{
    Player Player => GameMain.mainPlayer;

    public PlayerTests() { Frames(1); }

    [Fact]
    public void Each_frame_the_package_and_the_delivery_slots_empty_into_the_store()
    {
        Player.package.AddItem(1131, 70, 0, out _);
        Frames(1);
        Player.package.grids[3] = new StorageComponent.GRID { itemId = 1001, count = 30, stackSize = 100 };
        Player.deliveryPackage.grids[2] = new DeliveryPackage.GRID { itemId = 1101, count = 12, requireCount = 50, stackSizeModified = 100 };
        Frames(1);
        Assert.Equal(0, Player.package.grids[3].count); Assert.Equal(30, Store.Count(1001)); Assert.Equal(70, Store.Count(1131));
        Assert.Equal(0, Player.deliveryPackage.grids[2].count); Assert.Equal(12, Store.Count(1101));
        Assert.False(Player.deliveryPackage.enable); Assert.Equal(0, Player.deliveryPackage.grids[2].requireCount);
    }

    [Fact]
    public void The_package_counts_report_the_store()
    {
        Store.Add(1101, 50);
        Assert.Equal(50, Player.package.GetItemCount(1101));
        Assert.Equal(50, Player.package.GetItemCount(1101, out int inc)); Assert.Equal(0, inc);
        Assert.Equal(50, Player.packageUtility.GetPackageItemCount(1101));
    }

    [Fact]
    public void Consumer_actions_take_from_the_store_and_manual_research_cannot_take_research_products()
    {
        Store.Add(2303, 5); Store.Add(1101, 10); Store.Add(1131, 100); Store.Add(6001, 3);
        var click = new BuildTool_Click { player = Player };
        click.buildItems.Add(2303); click.buildItems.Add(2303);
        Assert.Equal(2, click.CreatePrebuilds());
        Player.mecha.forge.AddTask(5, 4);
        int item = 2303, count = 1;
        Assert.Equal(1, Player.TakeItemFromPlayer(ref item, ref count, out _));
        Assert.True(new BuildTool_Reform { player = Player, reformCount = 60 }.ConsumeItemsAndRegisterStats());
        var entry = new UnityEngine.GameObject().AddComponent<UIControlPanelObjectEntry>(); entry.itemId = 2303; entry.count = 1;
        AccessTools.Method(typeof(UIControlPanelObjectEntry), "ReplenishItems").Invoke(entry, null);
        Assert.Equal(1, Store.Count(2303)); Assert.Equal(6, Store.Count(1101)); Assert.Equal(40, Store.Count(1131));
        Assert.Equal(4, Player.mecha.forge.tasks.Count);

        GameMain.data.history.currentTech = 1001;
        Player.mecha.lab.ManageSupply();
        Assert.Equal(3, Store.Count(6001)); Assert.Equal(0, Player.mecha.lab.itemPoints.GetCount(6001));

        Player.package.AddItem(1201, 1, 0, out _);
        Assert.Equal(0, Player.package.TakeItem(1201, 1, out _));
    }

    [Fact]
    public void What_the_game_adds_to_the_package_goes_into_the_store()
    {
        Assert.Equal(10, Player.package.AddItem(1201, 10, 25, out int remainInc));
        Assert.Equal(0, remainInc);
        Assert.Equal(4, Player.package.AddItemStacked(1101, 4, 0, out _));
        Assert.Equal(10, Store.Count(1201)); Assert.Equal(4, Store.Count(1101));
        Assert.Equal(0, Player.package.grids[0].count);
        // With room for 4 of 10, the 4 take their share of the spray points and the caller keeps the rest.
        Store.Add(1201, lordaTix.Inventory.Maximum - 14);
        Assert.Equal(4, Player.package.AddItem(1201, 10, 20, out remainInc));
        Assert.Equal(12, remainInc);
    }

    [Fact]
    public void Construction_drones_place_from_the_store_also_for_a_battle_base()
    {
        Store.Add(2303, 3); Store.Add(2001, 5);
        var mechaModule = new ConstructionModuleComponent();
        mechaModule.PlaceItems(factory, Player, new[] { 2303, 2303 });
        var battleBase = factory.defenseSystem.AddBattleBase(4);
        var baseModule = new ConstructionModuleComponent { entityId = battleBase.entityId, battleBaseId = battleBase.id };
        baseModule.PlaceItems(factory, Player, new[] { 2001 });
        Assert.Equal(new[] { 2303, 2303 }, mechaModule.placed); Assert.Equal(new[] { 2001 }, baseModule.placed);
        Assert.Equal(1, Store.Count(2303)); Assert.Equal(4, Store.Count(2001));
        Assert.Equal(0, battleBase.storage.grids[0].count);
    }

    static System.Action duringMechaPlacement;
    static void PauseMechaPlacement() { var run = duringMechaPlacement; duringMechaPlacement = null; run?.Invoke(); }

    [Fact]
    public void A_battle_base_placing_on_another_thread_does_not_collect_the_mecha_modules_view_of_the_store()
    {
        Store.Add(2303, 3); Store.Add(2001, 5);
        var battleBase = factory.defenseSystem.AddBattleBase(4);
        var baseModule = new ConstructionModuleComponent { entityId = battleBase.entityId, battleBaseId = battleBase.id };
        var other = new System.Threading.Thread(() => baseModule.PlaceItems(factory, Player, new[] { 2001 }));
        // The battle base starts while the mecha module shows the store's stock in the package.
        duringMechaPlacement = () => { other.Start(); other.Join(500); };
        var harmony = new Harmony("tests.pause");
        harmony.Patch(AccessTools.Method(typeof(StorageComponent), nameof(StorageComponent.TakeTailItems)), postfix: new HarmonyMethod(typeof(PlayerTests), nameof(PauseMechaPlacement)));
        try { new ConstructionModuleComponent().PlaceItems(factory, Player, new[] { 2303 }); other.Join(); }
        finally { harmony.UnpatchAll("tests.pause"); }
        Assert.Equal(2, Store.Count(2303)); Assert.Equal(4, Store.Count(2001));
    }

    [Fact]
    public void Build_and_replicator_checks_see_the_store_and_leave_the_package_as_it_was()
    {
        Store.Add(2303, 2); Store.Add(1101, 3);
        var before = (StorageComponent.GRID[])Player.package.grids.Clone();
        var click = new BuildTool_Click { player = Player, handItemId = 2303 };
        click.buildItems.Add(2303); click.buildItems.Add(2303);
        Assert.True(click.CheckBuildConditions());
        click.buildItems.Add(2303);
        Assert.False(click.CheckBuildConditions());
        click._GameTick(1);
        Assert.Equal(2, click.handItemCount);
        Assert.True(Player.mecha.forge.TryAddTask(5, 3)); Assert.False(Player.mecha.forge.TryAddTask(5, 4));
        Assert.Equal(before, Player.package.grids); Assert.Equal(2, Store.Count(2303));

        var inspector = new UnityEngine.GameObject().AddComponent<UIBlueprintInspector>();
        inspector.usage = UIBlueprintInspector.EUsage.BlueprintPaste; inspector.counts[2303] = 0;
        inspector._OnUpdate();
        Assert.Equal(2, inspector.counts[2303]);
    }

    [Fact]
    public void Research_products_in_the_mecha_lab_buffer_return_to_the_store()
    {
        Player.mecha.lab.itemPoints.Alter(6001, 7300); Player.mecha.lab.itemPoints.Alter(1101, 7200);
        Frames(1);
        Assert.Equal(2, Store.Count(6001)); Assert.Equal(100, Player.mecha.lab.itemPoints.GetCount(6001));
        Assert.Equal(7200, Player.mecha.lab.itemPoints.GetCount(1101));
    }

    [Fact]
    public void Hangar_fighters_go_into_the_store_and_the_warper_slot_is_filled()
    {
        Player.mecha.fighterStorage.AddItem(5101, 3, 0, out _);
        Store.Add(1210, 50);
        Frames(1);
        Assert.Equal(3, Store.Count(5101)); Assert.Equal(0, Player.mecha.fighterStorage.GetItemCount(5101));
        Assert.Equal(20, Player.mecha.warpStorage.GetItemCount(1210)); Assert.Equal(30, Store.Count(1210));
    }

    [Fact]
    public void Fleet_replenishment_draws_a_missing_fighter_from_the_store()
    {
        Store.Add(5101, 2); Store.Add(5111, 2);
        var ground = Player.mecha.groundCombatModule; ground.fighterItemId = 5101;
        ground.AutoReplenishAllFleets(Player.mecha.fighterStorage);
        Assert.Equal(1, ground.fleetFighters); Assert.Equal(1, Store.Count(5101));
        ground.fighterItemId = 5111;
        ground.AutoReplenishAllFleets(Player.mecha.fighterStorage);
        Assert.Equal(1, ground.fleetFighters); Assert.Equal(2, Store.Count(5111));
    }
}

