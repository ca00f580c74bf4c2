/*
 * Stand-in for the factory game's player side (global namespace): storages and the player's
 * package, the delivery package, the mecha with its lab, forge, hangar and combat and
 * construction modules, and the player with its package utility. Each consumer method does the
 * one take that its name implies, from the player's package or the storage it works on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class StorageComponent
{
    public struct GRID { public int itemId, filter, count, stackSize, inc; }
    public int id, entityId, size, bans;
    public GRID[] grids;
    public StorageComponent nextStorage, previousStorage, topStorage;
    public event Action onStorageChange, onStorageSizeChange;
    /// <summary>An item that found no room since the last reset; adding it again fails at once.</summary>
    int lastFullItem = -1;

    public StorageComponent(int size) { this.size = size; grids = new GRID[size]; }

    public void NotifyStorageChange() => onStorageChange?.Invoke();
    public void ResetOptimizationFlags() => lastFullItem = -1;

    static int IncShare(int count, int inc, int take) => count <= 0 ? 0 : (int)((long)inc * take / count);
    static int StackOf(int itemId) => LDB.items.Select(itemId)?.StackSize ?? 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetItemCount(int itemId) { int n = 0; for (int i = 0; i < size; i++) if (grids[i].itemId == itemId) n += grids[i].count; return n; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetItemCount(int itemId, out int inc) { int n = 0; inc = 0; for (int i = 0; i < size; i++) if (grids[i].itemId == itemId) { n += grids[i].count; inc += grids[i].inc; } return n; }

    /// <summary>Tops up stacks of the item, then fills empty grids whose filter allows it.</summary>
    int Add(int itemId, int count, int inc, int start, int length, out int remainInc)
    {
        remainInc = inc;
        if (itemId <= 0 || count <= 0 || itemId == lastFullItem) return 0;
        int added = 0, end = Math.Min(size, start + length);
        for (int pass = 0; pass < 2 && added < count; pass++)
            for (int i = start; i < end && added < count; i++)
            {
                if (i >= size - bans && pass == 1) break;
                GRID g = grids[i];
                if (pass == 0 ? g.itemId != itemId || g.count <= 0 : g.count != 0 || (g.filter != 0 && g.filter != itemId)) continue;
                int stack = g.stackSize > 0 && g.itemId == itemId ? g.stackSize : StackOf(itemId);
                int n = Math.Min(count - added, stack - g.count);
                if (n <= 0) continue;
                int share = IncShare(count - added, remainInc, n);
                g.itemId = itemId; g.stackSize = stack; g.count += n; g.inc += share;
                grids[i] = g; added += n; remainInc -= share;
            }
        if (added < count) lastFullItem = itemId;
        if (added > 0) NotifyStorageChange();
        return added;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddItem(int itemId, int count, int inc, out int remainInc, bool useBan = false) => Add(itemId, count, inc, 0, size, out remainInc);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddItem(int itemId, int count, int startIndex, int length, int inc, out int remainInc) => Add(itemId, count, inc, startIndex, length, out remainInc);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddItemStacked(int itemId, int count, int inc, out int remainInc) => Add(itemId, count, inc, 0, size, out remainInc);

    int Take(int gridIndex, int itemId, int count, out int inc)
    {
        GRID g = grids[gridIndex]; inc = 0;
        if (g.itemId != itemId || g.count <= 0 || count <= 0) return 0;
        int n = Math.Min(count, g.count);
        inc = IncShare(g.count, g.inc, n);
        g.count -= n; g.inc -= inc;
        if (g.count == 0) { g.itemId = g.filter; g.inc = 0; if (g.filter == 0) g.stackSize = 0; }
        grids[gridIndex] = g;
        return n;
    }

    /// <summary>Takes from the first grids on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int TakeItem(int itemId, int count, out int inc)
    {
        int taken = 0; inc = 0;
        for (int i = 0; i < size && taken < count; i++) { taken += Take(i, itemId, count - taken, out int share); inc += share; }
        if (taken > 0) { lastFullItem = -1; NotifyStorageChange(); }
        return taken;
    }

    /// <summary>Takes from the last grids back; itemId turns 0 when nothing was there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeTailItems(ref int itemId, ref int count, out int inc, bool useBan = false)
    {
        int taken = 0; inc = 0;
        for (int i = size - 1; i >= 0 && taken < count; i--) { taken += Take(i, itemId, count - taken, out int share); inc += share; }
        count = taken;
        if (taken == 0) itemId = 0; else { lastFullItem = -1; NotifyStorageChange(); }
    }

    /// <summary>Takes from one grid; count 0 asks for the whole grid, itemId 0 for whatever it holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeItemFromGrid(int gridIndex, ref int itemId, ref int count, out int inc)
    {
        inc = 0;
        if (gridIndex < 0 || gridIndex >= size) { itemId = 0; count = 0; return; }
        if (itemId <= 0) itemId = grids[gridIndex].itemId;
        count = Take(gridIndex, itemId, count == 0 ? grids[gridIndex].count : count, out inc);
        if (count == 0) itemId = 0; else NotifyStorageChange();
    }

    /// <summary>
    /// Foundations: incTable[i] is how many items of spray level i are wanted. Takes from the tail,
    /// lowers the table by what it got and succeeds when nothing is still wanted.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeTailItemsByIncTable(int itemId, ref int count, int[] incTable)
    {
        count = 0;
        for (int level = 0; level < incTable.Length; level++)
        {
            int item = itemId, wanted = incTable[level];
            if (wanted <= 0) continue;
            TakeTailItems(ref item, ref wanted, out _);
            incTable[level] -= wanted; count += wanted;
        }
        foreach (int left in incTable) if (left > 0) return false;
        return true;
    }
}

public class DeliveryPackage
{
    public struct GRID { public int itemId, count, inc, requireCount, recycleCount, clampedRequireCount, stackSizeModified, ordered; }
    public GRID[] grids;
    public int colCount = 10, rowCount = 1;
    public bool unlocked = true, enable = true;
    public bool unlockedAndEnabled => unlocked && enable;
    public DeliveryPackage(int count) { grids = new GRID[count]; }
    public bool IsGridActive(int index) => index >= 0 && index < colCount * rowCount;
    public void TakeItemFromGrid(int gridIndex, ref int itemId, ref int count, out int inc)
    {
        GRID g = grids[gridIndex]; inc = 0;
        if (g.itemId != itemId || g.count <= 0) { itemId = 0; count = 0; return; }
        count = Math.Min(count, g.count);
        inc = g.count <= 0 ? 0 : (int)((long)g.inc * count / g.count);
        g.count -= count; g.inc -= inc; grids[gridIndex] = g;
    }
    public int AddItem(int gridIndex, int itemId, int count, int inc, out int remainInc)
    {
        GRID g = grids[gridIndex]; remainInc = inc;
        if (g.itemId != itemId) return 0;
        int n = Math.Max(0, Math.Min(count, g.stackSizeModified - g.count));
        int share = count <= 0 ? 0 : (int)((long)inc * n / count);
        g.count += n; g.inc += share; remainInc -= share; grids[gridIndex] = g;
        return n;
    }
}

/// <summary>Item amounts kept in points: 3600 points make one item.</summary>
public class ItemBundle
{
    public Dictionary<int, int> items = new Dictionary<int, int>();
    public int GetCount(int itemId) => items.TryGetValue(itemId, out int n) ? n : 0;
    public void Alter(int itemId, int count) { int n = GetCount(itemId) + count; if (n == 0) items.Remove(itemId); else items[itemId] = n; }
}

public class MechaLab
{
    public Mecha mecha;
    public ItemBundle itemPoints = new ItemBundle();
    /// <summary>Takes one of each matrix the current tech needs from the package into the points buffer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ManageSupply()
    {
        TechProto tech = LDB.techs.Select(GameMain.data.history.currentTech);
        if (tech == null) return;
        foreach (int item in tech.Items)
            if (itemPoints.GetCount(item) < 3600 && mecha.player.package.TakeItem(item, 1, out _) > 0) itemPoints.Alter(item, 3600);
    }
}

public class MechaForge
{
    public Player player;
    public readonly List<int> tasks = new List<int>();
    /// <summary>True when the package holds every input of the recipe count times.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryAddTask(int recipeId, int count)
    {
        RecipeProto recipe = LDB.recipes.Select(recipeId);
        if (recipe == null) return false;
        for (int i = 0; i < recipe.Items.Length; i++) if (player.package.GetItemCount(recipe.Items[i]) < recipe.ItemCounts[i] * count) return false;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryTaskWithTestPackage(int recipeId, int count) => TryAddTask(recipeId, count);
    /// <summary>Takes the inputs from the package and queues the task.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTask(int recipeId, int count)
    {
        RecipeProto recipe = LDB.recipes.Select(recipeId);
        if (recipe == null || !TryAddTask(recipeId, count)) return;
        for (int i = 0; i < recipe.Items.Length; i++) player.package.TakeItem(recipe.Items[i], recipe.ItemCounts[i] * count, out _);
        for (int i = 0; i < count; i++) tasks.Add(recipeId);
    }
}

public class CombatModuleComponent
{
    public int entityId, fighterItemId;
    public bool autoReplenishFleet = true, isSpace;
    public int fleetFighters;
    /// <summary>Puts one fighter from the storage into a fleet slot that lacks one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoReplenishAllFleets(StorageComponent storage)
    {
        if (!autoReplenishFleet || fighterItemId <= 0) return;
        int item = fighterItemId, count = 1;
        storage.TakeTailItems(ref item, ref count, out _);
        if (item > 0 && count > 0) fleetFighters += count;
    }
}

public class ConstructionModuleComponent
{
    public int entityId, battleBaseId;
    public readonly List<int> placed = new List<int>();
    /// <summary>Places one building of each waiting kind, taking it from the player's package or the battle base's storage chain.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceItems(PlanetFactory factory, Player player, int[] waiting)
    {
        foreach (int wanted in waiting)
        {
            int item = wanted, count = 1;
            if (entityId == 0) player.package.TakeTailItems(ref item, ref count, out _);
            else { item = 0; for (var store = factory.defenseSystem.battleBases.buffer[battleBaseId].storage.topStorage; store != null && item == 0; store = store.previousStorage) { item = wanted; count = 1; store.TakeTailItems(ref item, ref count, out _); } }
            if (item > 0 && count > 0) placed.Add(item);
        }
    }
}

public class Mecha
{
    public Player player;
    public MechaLab lab = new MechaLab();
    public MechaForge forge = new MechaForge();
    public StorageComponent fighterStorage = new StorageComponent(5), warpStorage = new StorageComponent(1);
    public CombatModuleComponent groundCombatModule = new CombatModuleComponent(), spaceCombatModule = new CombatModuleComponent { isSpace = true };
    public Mecha(Player player) { this.player = player; lab.mecha = this; forge.player = player; }
    /// <summary>Moves one fighter of the item from the package into the hangar.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReplenishHangar(int itemId)
    {
        int taken = player.package.TakeItem(itemId, 1, out int inc);
        if (taken > 0) fighterStorage.AddItem(itemId, taken, inc, out _);
    }
    /// <summary>Fills the warper slot from the package.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoReplenishWarper()
    {
        int need = (LDB.items.Select(1210)?.StackSize ?? 20) - warpStorage.GetItemCount(1210);
        if (need <= 0) return;
        int taken = player.package.TakeItem(1210, need, out int inc);
        if (taken > 0) warpStorage.AddItem(1210, taken, inc, out _);
    }
}

public class Player
{
    public StorageComponent package;
    public DeliveryPackage deliveryPackage = new DeliveryPackage(10);
    public Mecha mecha;
    public PlayerPackageUtility packageUtility;
    public int inhandItemId, inhandItemCount, inhandItemInc;
    public Player(int packageSize) { package = new StorageComponent(packageSize); mecha = new Mecha(this); packageUtility = new PlayerPackageUtility(this); }
    public void SetHandItemId_Unsafe(int itemId) => inhandItemId = itemId;
    public void SetHandItemCount_Unsafe(int count) => inhandItemCount = count;
    public void SetHandItemInc_Unsafe(int inc) => inhandItemInc = inc;
    /// <summary>Takes items from the package for a game action; returns what it got.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int TakeItemFromPlayer(ref int itemId, ref int count, out int inc, bool useBan = false)
    {
        package.TakeTailItems(ref itemId, ref count, out inc, useBan);
        return count;
    }
}

public class PlayerPackageUtility
{
    public Player player;
    public PlayerPackageUtility(Player player) { this.player = player; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetPackageItemCount(int itemId) => player.package.GetItemCount(itemId);
}
