/*
 * Stand-in for the factory game's planet systems and their component pools (global namespace).
 * Pools are arrays with a cursor one past the last used slot; a slot is live when its id equals
 * its index. The setters do what their names say on the component's fields.
 */
using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Gives the planet's factory, storage, transport, power, cargo and defense systems component pools
/// of sixteen slots each. The components get small methods that set their own fields from recipe
/// and item prototypes looked up in LDB. Setting a recipe on an assembler or lab rebuilds its
/// served, incServed, produced and needs arrays to fit that recipe, so the needs updates rely on an
/// earlier SetRecipe or SetFunction call. The spraycoater finds its belt slot through
/// CargoTraffic's beltPool and a CargoPath, and writes the raised spray amount back there.
/// </summary>
public class RecipeExecuteData
{
    public int[] requires, requireCounts, products, productCounts;
    public int timeSpend, extraTimeSpend;
    public bool productive;
    public RecipeExecuteData(RecipeProto recipe)
    {
        requires = recipe.Items; requireCounts = recipe.ItemCounts; products = recipe.Results; productCounts = recipe.ResultCounts;
        timeSpend = recipe.TimeSpend * 10000; extraTimeSpend = recipe.TimeSpend * 100000; productive = recipe.productive;
    }
}

public struct InserterComponent { public int id, entityId, pickTarget; }

public struct AssemblerComponent
{
    public int id, entityId, recipeId, speed, time, extraSpeed, extraTime;
    public ERecipeType recipeType;
    public RecipeExecuteData recipeExecuteData;
    public int[] served, incServed, produced, needs;
    public bool forceAccMode, replicating;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRecipe(int recpId, SignData[] signPool)
    {
        RecipeProto recipe = LDB.recipes.Select(recpId);
        recipeId = recipe?.ID ?? 0; recipeType = recipe?.Type ?? ERecipeType.None;
        recipeExecuteData = recipe == null ? null : new RecipeExecuteData(recipe);
        served = new int[recipe?.Items.Length ?? 0]; incServed = new int[served.Length]; needs = new int[served.Length];
        produced = new int[recipe?.Results.Length ?? 0];
        replicating = false; time = 0;
    }
    /// <summary>An input is needed while it holds less than three cycles.</summary>
    public void UpdateNeeds() { for (int i = 0; i < needs.Length; i++) needs[i] = served[i] < recipeExecuteData.requireCounts[i] * 3 ? recipeExecuteData.requires[i] : 0; }
}

public struct LabComponent
{
    public static int[] matrixPoints = { 3600, 3600, 3600, 3600, 3600, 3600 };
    public int id, entityId, recipeId, techId, speed, speedOverride, time, extraSpeed, extraTime, nextLabId;
    public bool researchMode, forceAccMode, replicating;
    public RecipeExecuteData recipeExecuteData;
    public int[] served, incServed, produced, needs, matrixServed, matrixIncServed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFunction(bool _researchMode, int _recpId, int _techId, SignData[] signPool)
    {
        researchMode = _researchMode; techId = _techId; needs = new int[6];
        RecipeProto recipe = _researchMode ? null : LDB.recipes.Select(_recpId);
        recipeId = recipe?.ID ?? 0;
        recipeExecuteData = recipe == null ? null : new RecipeExecuteData(recipe);
        served = new int[recipe?.Items.Length ?? 0]; incServed = new int[served.Length]; produced = new int[recipe?.Results.Length ?? 0];
        matrixServed = new int[6]; matrixIncServed = new int[6];
    }
    public void UpdateNeedsAssemble() { for (int i = 0; i < served.Length; i++) needs[i] = served[i] < recipeExecuteData.requireCounts[i] * 3 ? recipeExecuteData.requires[i] : 0; }
    public void UpdateNeedsResearch() { for (int i = 0; i < 6; i++) needs[i] = matrixServed[i] < 36000 ? 6001 + i : 0; }
}

public struct FractionatorComponent
{
    public int id, entityId, belt0, belt1, belt2, fluidId, productId, fluidInputCount, fluidInputInc, productOutputCount, productOutputMax,
        fluidOutputCount, fluidOutputInc, fluidOutputMax;
    public float fluidInputCargoCount;
    public bool isOutput1, isOutput2;
    /// <summary>Takes the fractionation recipe whose input is needId: its input fluid and its product.</summary>
    public void SetRecipe(int needId, SignData[] signPool)
    {
        fluidId = 0; productId = 0;
        foreach (RecipeProto recipe in RecipeProto.fractionatorRecipes)
            if (recipe.Items.Length > 0 && recipe.Items[0] == needId) { fluidId = needId; productId = recipe.Results[0]; break; }
    }
}

public struct EjectorComponent { public int id, entityId, bulletId, bulletCount, bulletInc, chargeSpend, coldSpend; public bool boost; }
public struct SiloComponent { public int id, entityId, bulletId, bulletCount, bulletInc, chargeSpend, coldSpend; public bool boost; }
public struct MinerComponent { public int id, entityId, productId, productCount, insertTarget; }

public class FactorySystem
{
    public PlanetFactory factory;
    public InserterComponent[] inserterPool = new InserterComponent[16]; public int inserterCursor = 1;
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[16]; public int assemblerCursor = 1;
    public LabComponent[] labPool = new LabComponent[16]; public int labCursor = 1;
    public FractionatorComponent[] fractionatorPool = new FractionatorComponent[16]; public int fractionatorCursor = 1;
    public EjectorComponent[] ejectorPool = new EjectorComponent[16]; public int ejectorCursor = 1;
    public SiloComponent[] siloPool = new SiloComponent[16]; public int siloCursor = 1;
    public MinerComponent[] minerPool = new MinerComponent[16]; public int minerCursor = 1;
    public FactorySystem(PlanetFactory factory) { this.factory = factory; }
}

public struct TankComponent { public int id, entityId, fluidId, fluidCount, fluidInc; }

public class FactoryStorage
{
    public PlanetFactory factory;
    public StorageComponent[] storagePool = new StorageComponent[16]; public int storageCursor = 1;
    public TankComponent[] tankPool = new TankComponent[16]; public int tankCursor = 1;
    public FactoryStorage(PlanetFactory factory) { this.factory = factory; }

}

public struct StationStore { public int itemId, count, inc, max, localOrder, remoteOrder; public ELogisticStorage localLogic, remoteLogic; }

public class StationComponent
{
    public int id, entityId, localPairCount, remotePairCount, dispatchedCount;
    public bool isStellar, isCollector, isVeinCollector;
    public StationStore[] storage;
    /// <summary>Records a remote dispatch for every remote pair: the plain outcome of deciding to send ships.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DetermineDispatch() { dispatchedCount += remotePairCount; }
    /// <summary>Records a local dispatch for every local pair, while the station is still in its planet's pool.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalTickLocal(PlanetFactory factory, int timeGene) { var stations = factory.transport.stationPool; for (int i = 0; i < localPairCount; i++) if (stations[id] == this) dispatchedCount++; }
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public StationComponent[] stationPool = new StationComponent[16]; public int stationCursor = 1;
    public int dispenserCursor = 1;
    public PlanetTransport(PlanetFactory factory) { this.factory = factory; }
    /// <summary>A logistics dispenser joins the planet's transport network and gets the next id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int ConnectToDispenser(int entityId) => dispenserCursor++;
}

public struct PowerGeneratorComponent
{
    public int id, entityId, fuelMask, fuelId, catalystId, catalystMask, catalystPoint, productId;
    public short fuelCount, fuelInc, catalystCount, catalystInc;
    public long fuelEnergy, fuelHeat, useFuelPerTick, genEnergyPerTick, capacityCurrentTick;
    public float productCount, productHeat;
    public bool gamma, boost;
    public void SetNewFuel(int _itemId, short _count, short _inc) { fuelId = _itemId; fuelCount = _count; fuelInc = _inc; fuelHeat = LDB.items.Select(_itemId)?.HeatValue ?? 0; }
    public void SetNewCatalyst(int _itemId, short _count, short _inc) { catalystId = _itemId; catalystCount = _count; catalystInc = _inc; }
}

public struct PowerExchangerComponent
{
    public int id, entityId, emptyId, fullId, emptyCount, fullCount, emptyInc, fullInc;
    public float targetState;
    public long energyPerTick, maxPoolEnergy, currPoolEnergy;
    public void SetEmptyCount(int count, int inc) { emptyCount = count; emptyInc = inc; }
    public void SetFullCount(int count, int inc) { fullCount = count; fullInc = inc; }
}

public class PowerSystem
{
    public PlanetFactory factory;
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[16]; public int genCursor = 1;
    public PowerExchangerComponent[] excPool = new PowerExchangerComponent[16]; public int excCursor = 1;
    public PowerSystem(PlanetFactory factory) { this.factory = factory; }
}

public struct BeltComponent { public int id, segPathId, segIndex, segPivotOffset; }
public struct MonitorComponent { public int id, entityId, targetBeltId, offset; }

public struct SpraycoaterComponent
{
    public int id, entityId, incItemId, incAbility, incSprayTimes, incCount, extraIncCount, incCapacity, cargoBeltId;
    public bool incUsed;
    /// <summary>Sprays the cargo under the coater once: one point of proliferator per item, extra points first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate(CargoTraffic _traffic, AnimData[] animPool, int[] consumeRegister)
    {
        if (incCount + extraIncCount <= 0 || cargoBeltId <= 0) return;
        BeltComponent belt = _traffic.beltPool[cargoBeltId];
        CargoPath path = _traffic.GetCargoPath(belt.segPathId);
        int index = belt.segIndex + belt.segPivotOffset, item = path.QueryItemAtIndex(index, out byte stack, out byte inc);
        if (item <= 0 || inc >= stack * incAbility) return;
        int need = Math.Min(stack, incCount + extraIncCount);
        path.SetIncAtIndex(index, (byte)(inc + need * incAbility));
        int extra = Math.Min(extraIncCount, need);
        extraIncCount -= extra; incCount -= need - extra;
    }
}

/// <summary>A belt path as a row of cargo slots; a cargo takes one slot and holds a stack of up to 4.</summary>
public class CargoPath
{
    public int pathLength;
    readonly int[] items; readonly byte[] stacks, incs;
    public CargoPath(int length) { pathLength = length; items = new int[length]; stacks = new byte[length]; incs = new byte[length]; }
    public bool TryInsertItem(int index, int itemId, byte stack, byte inc)
    {
        if (index < 0 || index >= pathLength || items[index] != 0 || itemId <= 0 || stack <= 0) return false;
        items[index] = itemId; stacks[index] = stack; incs[index] = inc; return true;
    }
    public int QueryItemAtIndex(int index, out byte stack, out byte inc)
    {
        stack = index >= 0 && index < pathLength ? stacks[index] : (byte)0; inc = index >= 0 && index < pathLength ? incs[index] : (byte)0;
        return index >= 0 && index < pathLength ? items[index] : 0;
    }
    public bool RemoveCargoAtIndex(int index)
    {
        if (index < 0 || index >= pathLength || items[index] == 0) return false;
        items[index] = 0; stacks[index] = 0; incs[index] = 0; return true;
    }
    public void SetIncAtIndex(int index, byte inc) => incs[index] = inc;
}

public class CargoTraffic
{
    public PlanetFactory factory;
    public BeltComponent[] beltPool = new BeltComponent[16]; public int beltCursor = 1;
    public MonitorComponent[] monitorPool = new MonitorComponent[16]; public int monitorCursor = 1;
    public SpraycoaterComponent[] spraycoaterPool = new SpraycoaterComponent[16]; public int spraycoaterCursor = 1;
    public CargoPath[] pathPool = new CargoPath[16]; public int pathCursor = 1;
    public CargoTraffic(PlanetFactory factory) { this.factory = factory; }

    public CargoPath GetCargoPath(int index) => index > 0 && index < pathCursor ? pathPool[index] : null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveMonitorComponent(int id) { factory.entityPool[monitorPool[id].entityId] = default; monitorPool[id] = default; }
}

public struct TurretComponent
{
    public int id, entityId, itemId;
    public short itemCount, itemInc, itemBulletCount, bulletCount;
    public EAmmoType ammoType;
    /// <summary>Refuses an item of another ammo type.</summary>
    public bool SetNewItem(int _itemId, short _itemCount, short _itemInc)
    {
        if (LDB.items.Select(_itemId)?.AmmoType != ammoType) return false;
        itemId = _itemId; itemCount = _itemCount; itemInc = _itemInc; return true;
    }
}

public class DataPool<T> where T : struct { public T[] buffer = new T[16]; public int cursor = 1; }
public class ObjectPool<T> where T : class { public T[] buffer = new T[16]; public int cursor = 1; }
public class BattleBaseComponent { public int id, entityId; public StorageComponent storage; }

public class DefenseSystem
{
    public PlanetFactory factory;
    public DataPool<TurretComponent> turrets = new DataPool<TurretComponent>();
    public ObjectPool<BattleBaseComponent> battleBases = new ObjectPool<BattleBaseComponent>();
    public DefenseSystem(PlanetFactory factory) { this.factory = factory; }
}
