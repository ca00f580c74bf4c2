/*
 * Stand-in for the factory game's build tools and player actions (global namespace). Each one
 * takes from the player's package what its action uses, so that where its items come from can be
 * seen; build checks run on a copy of the package in the tool's tmpPackage.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class BuildTool
{
    public Player player;
    public int handItemId, handItemCount;
    /// <summary>The items of the buildings being placed, one each.</summary>
    public readonly List<int> buildItems = new List<int>();
    /// <summary>Reads how many of the held building the package has.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _GameTick(long time) => handItemCount = player.package.GetItemCount(handItemId);

    /// <summary>Copies the package into tmp and takes one of each building from it; false when one is missing.</summary>
    protected bool CheckOn(ref StorageComponent tmp)
    {
        tmp ??= new StorageComponent(player.package.size);
        tmp.grids = (StorageComponent.GRID[])player.package.grids.Clone(); tmp.size = player.package.size;
        bool ok = true;
        foreach (int wanted in buildItems) { int item = wanted, count = 1; tmp.TakeTailItems(ref item, ref count, out _); ok &= item > 0; }
        return ok;
    }
    /// <summary>Takes one of each building from the package; returns how many were placed.</summary>
    protected int Create()
    {
        int placed = 0;
        foreach (int wanted in buildItems) { int item = wanted, count = 1; player.package.TakeTailItems(ref item, ref count, out _); if (item > 0) placed++; }
        return placed;
    }
}

public class BuildTool_Click : BuildTool
{
    public StorageComponent tmpPackage;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool CheckBuildConditions() => CheckOn(ref tmpPackage);
    [MethodImpl(MethodImplOptions.NoInlining)] public int CreatePrebuilds() => Create();
}
public class BuildTool_Path : BuildTool
{
    public StorageComponent tmpPackage;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool CheckBuildConditions() => CheckOn(ref tmpPackage);
    [MethodImpl(MethodImplOptions.NoInlining)] public int CreatePrebuilds() => Create();
}
public class BuildTool_Inserter : BuildTool
{
    public StorageComponent tmpPackage;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool CheckBuildConditions() => CheckOn(ref tmpPackage);
    [MethodImpl(MethodImplOptions.NoInlining)] public int CreatePrebuilds() => Create();
}
public class BuildTool_Addon : BuildTool
{
    public StorageComponent tmpPackage;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool CheckBuildConditions() => CheckOn(ref tmpPackage);
    [MethodImpl(MethodImplOptions.NoInlining)] public int CreatePrebuilds() => Create();
}
public class BuildTool_BlueprintPaste : BuildTool
{
    public StorageComponent tmpPackage;
    public int reformCount;
    public bool reformsOk;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool CheckBuildConditions() => CheckOn(ref tmpPackage);
    [MethodImpl(MethodImplOptions.NoInlining)] public int CreatePrebuilds() => Create();
    /// <summary>Takes the foundations the paste needs (item 1131, spray level 0).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DetermineReforms() { int count = 0; reformsOk = reformCount <= 0 || player.package.TakeTailItemsByIncTable(1131, ref count, new[] { reformCount }); }
}

public class BuildTool_Reform : BuildTool
{
    public int reformCount, pitCount;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItemsAndRegisterStats() { int count = 0; return player.package.TakeTailItemsByIncTable(1131, ref count, new[] { reformCount }); }
    /// <summary>Filling a base pit uses one foundation per pit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int RemoveBasePit() => player.package.TakeItem(1131, pitCount, out _);
}

public class PlayerAction_Build
{
    public Player player;
    /// <summary>Takes the item of the upgraded building.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool DoUpgradeObject(int objId, ItemProto upgradeProto) { int item = upgradeProto.ID, count = 1; player.package.TakeTailItems(ref item, ref count, out _); return item > 0; }
}

public class PlayerAction_Inspect
{
    public Player player;
    /// <summary>The item and amount the inspected machine asks to be refilled with.</summary>
    public int refillItemId, refillCount, refilled;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long timei) { if (refillItemId > 0 && refillCount > 0) refilled += player.package.TakeItem(refillItemId, refillCount, out _); }
}
