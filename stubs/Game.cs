/*
 * Stand-in for the factory game's own assembly (global namespace), which is not on these machines:
 * the data the plug-in reads and writes (game data, planet factories and their component pools,
 * item, recipe, tech and vein protos) and the methods it calls or patches, each doing the plain
 * work its name says on that data. No production is simulated: machines only hold what the host
 * or the plug-in puts in them. Every method that a Harmony patch targets is declared once, on the
 * type the patch names, and is not inlined so that the patch takes effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

public enum EItemType { Unknown, Resource, Material, Component, Product, Logistics, Production, Decoration, Turret, Defense, DarkFog, Matrix }
public enum EAmmoType { None, Bullet, Laser, Cannon, Plasma, Missile, EMCapsule, FighterBullet }
public enum ERecipeType { None, Smelt, Chemical, Refine, Assemble, Particle, Exchange, PhotonStore, Fractionate, Research = 15 }
public enum ELogisticStorage { None, Supply, Demand }

public class Proto { public int ID; public string Name; public string name; }

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    public T Select(int id) { foreach (T proto in dataArray) if (proto != null && proto.ID == id) return proto; return null; }
}

public class PrefabDesc { public bool isStorage; }

public class ItemProto : Proto
{
    public EItemType Type;
    public int GridIndex, StackSize = 100, FuelType, CatalystType, Ability, HpMax;
    public long HeatValue;
    public EAmmoType AmmoType;
    public bool isFighter, isSpaceCraft;
    public PrefabDesc prefabDesc;
    public UnityEngine.Sprite iconSprite;
    public static float[] catalystAbilityById;
}

public class RecipeProto : Proto
{
    public ERecipeType Type;
    public int[] Items = new int[0], ItemCounts = new int[0], Results = new int[0], ResultCounts = new int[0];
    public int TimeSpend = 60;
    public bool productive = true;
    public static RecipeProto[] fractionatorRecipes = new RecipeProto[0];
}

public class TechProto : Proto { public int[] Items = new int[0]; }
public class VeinProto : Proto { public int MiningItem; }

public static class LDB
{
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static ProtoSet<RecipeProto> recipes = new ProtoSet<RecipeProto>();
    public static ProtoSet<TechProto> techs = new ProtoSet<TechProto>();
    public static ProtoSet<VeinProto> veins = new ProtoSet<VeinProto>();
}

public static class Cargo
{
    public static int[] incTable = { 0, 250, 300, 350, 400, 425, 450, 475, 500, 525, 550 };
    public static double[] incTableMilli = { 0, 0.125, 0.2, 0.225, 0.25, 0.275, 0.3, 0.325, 0.35, 0.375, 0.4 };
    public static double[] accTableMilli = { 0, 0.25, 0.5, 0.75, 1, 1.25, 1.5, 1.75, 2, 2.25, 2.5 };
}

public static class Localization
{
    public static bool isJAJA;
    /// <summary>Translations of internal names in the current language; a name without one is returned as it is.</summary>
    public static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
    public static string Translate(string key) => key != null && strings.TryGetValue(key, out string text) ? text : key;
}

public class GameMain
{
    public static GameData data;
    public static Player mainPlayer;
    public static GameMain instance;
    public static bool isRunning;
    public static long gameTick;
    public bool isMenuDemo;
}

public class GameHistoryData
{
    public int currentTech, techSpeed = 1;
    public bool useIonLayer;
    public readonly HashSet<int> recipeUnlocked = new HashSet<int>();
    public bool RecipeUnlocked(int recipeId) => recipeUnlocked.Contains(recipeId);
}

public class FactoryProductionStat { public int[] consumeRegister = new int[12000]; }
public class ProductionStatistics { public FactoryProductionStat[] factoryStatPool = new FactoryProductionStat[0]; }
public class GameStatData { public ProductionStatistics production = new ProductionStatistics(); }

public class GameData
{
    public string gameName = "";
    public PlanetFactory[] factories = new PlanetFactory[0];
    public int factoryCount;
    public GameHistoryData history = new GameHistoryData();
    public GameStatData statistics = new GameStatData();

    /// <summary>Adds a planet factory with its own production statistics slot.</summary>
    public PlanetFactory GetOrCreateFactory(int planetId)
    {
        foreach (var existing in factories) if (existing != null && existing.planetId == planetId) return existing;
        var factory = new PlanetFactory(this, planetId, factoryCount);
        Array.Resize(ref factories, factoryCount + 1); factories[factoryCount++] = factory;
        var stats = statistics.production.factoryStatPool;
        Array.Resize(ref stats, factoryCount); stats[factory.index] = new FactoryProductionStat(); statistics.production.factoryStatPool = stats;
        return factory;
    }

    /// <summary>Writes the game's own data; the plug-in's block follows it in the same stream.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Export(BinaryWriter w)
    {
        // Only the name, tick, current tech and planet ids are written, so an Import brings back
        // empty factories with no machines or stored items; the game's own save holds its whole
        // state.
        w.Write(gameName); w.Write(GameMain.gameTick); w.Write(history.currentTech);
        w.Write(factoryCount); for (int i = 0; i < factoryCount; i++) w.Write(factories[i].planetId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        gameName = r.ReadString(); GameMain.gameTick = r.ReadInt64(); history.currentTech = r.ReadInt32();
        int count = r.ReadInt32(); for (int i = 0; i < count; i++) GetOrCreateFactory(r.ReadInt32());
    }
}

public class GameLogic
{
    public GameData data;
    /// <summary>The game's logic frame; the game's own per-frame work is not simulated here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LogicFrame() { }
}

public struct EntityData { public int id, protoId, beltId, minerId, battleBaseId; }
public struct AnimData { public float power; }
public struct SignData { }

public class PlanetFactory
{
    public int planetId, index;
    public GameData gameData;
    public EntityData[] entityPool = new EntityData[64];
    public int entityCursor = 1;
    public AnimData[] entityAnimPool = new AnimData[64];
    public SignData[] entitySignPool = new SignData[64];
    public FactorySystem factorySystem;
    public FactoryStorage factoryStorage;
    public PlanetTransport transport;
    public PowerSystem powerSystem;
    public CargoTraffic cargoTraffic;
    public DefenseSystem defenseSystem;
    /// <summary>Connections by object id and slot: (isOutput, other object, other slot).</summary>
    readonly Dictionary<(int, int), (bool, int, int)> connections = new Dictionary<(int, int), (bool, int, int)>();

    public PlanetFactory(GameData data, int planetId, int index)
    {
        gameData = data; this.planetId = planetId; this.index = index;
        factorySystem = new FactorySystem(this); factoryStorage = new FactoryStorage(this); transport = new PlanetTransport(this);
        powerSystem = new PowerSystem(this); cargoTraffic = new CargoTraffic(this); defenseSystem = new DefenseSystem(this);
    }


    /// <summary>
    /// Empty here: no component is created from the prefab, unlike the game, which builds the
    /// entity's logic components.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateEntityLogicComponents(int entityId, PrefabDesc desc, int prebuildId) { }
    /// <summary>
    /// Only clears the entity's connections on slots 0 to 15 and resets its record; its components
    /// stay in their pools, whereas the game removes them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEntityWithComponents(int id, bool needApplyNearbyCollision) { for (int slot = 0; slot < 16; slot++) ClearObjectConn(id, slot); entityPool[id] = default; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpgradeEntityWithComponents(int entityId, ItemProto newProto) { entityPool[entityId].protoId = newProto.ID; }

    public void ReadObjectConn(int objId, int slot, out bool isOutput, out int otherObjId, out int otherSlot)
    {
        if (connections.TryGetValue((objId, slot), out var c)) { isOutput = c.Item1; otherObjId = c.Item2; otherSlot = c.Item3; }
        else { isOutput = false; otherObjId = 0; otherSlot = 0; }
    }
    /// <summary>Connects both ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WriteObjectConn(int objId, int slot, bool isOutput, int otherObjId, int otherSlot)
    {
        connections[(objId, slot)] = (isOutput, otherObjId, otherSlot);
        connections[(otherObjId, otherSlot)] = (!isOutput, objId, slot);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WriteObjectConnDirect(int objId, int slot, bool isOutput, int otherObjId, int otherSlot) => connections[(objId, slot)] = (isOutput, otherObjId, otherSlot);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearObjectConn(int objId) { for (int slot = 0; slot < 16; slot++) ClearObjectConn(objId, slot); }
    public void ClearObjectConn(int objId, int slot)
    {
        if (connections.TryGetValue((objId, slot), out var c)) { connections.Remove((objId, slot)); connections.Remove((c.Item2, c.Item3)); }
    }

    /// <summary>Tops up the inputs of the entity's assembler with one cycle from the player's package.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EntityFastFillIn(int entityId)
    {
        Player player = GameMain.mainPlayer;
        int id = 0;
        for (int i = 1; i < factorySystem.assemblerCursor; i++) if (factorySystem.assemblerPool[i].id == i && factorySystem.assemblerPool[i].entityId == entityId) id = i;
        if (player == null || id == 0) return;
        ref AssemblerComponent assembler = ref factorySystem.assemblerPool[id];
        if (assembler.recipeExecuteData == null) return;
        for (int i = 0; i < assembler.served.Length; i++)
        {
            int item = assembler.recipeExecuteData.requires[i], count = assembler.recipeExecuteData.requireCounts[i];
            player.package.TakeTailItems(ref item, ref count, out int inc);
            if (item > 0) { assembler.served[i] += count; assembler.incServed[i] += inc; }
        }
    }
}
