/*
 * The host's part of the game: places machines in a planet factory's pools as the game does when
 * a building is finished, sets up the UI objects, and drives frames (game tick, logic frame, then
 * every GameObject's Update and LateUpdate). Used by Program and by the tests.
 */
using System;
using UnityEngine;

/// <summary>
/// Extension methods that place one machine each: a method takes the next free slot of its system's
/// cursor as the component id, makes an entity record through AddEntityData for entityId, fills the
/// component's fixed starting values and returns the id or the component.
/// </summary>
public static class Host
{
    /// <summary>
    /// Gives each building its entity id, and every Add method here calls it, so a machine's
    /// entityId comes from entityCursor while its component id comes from its own system's cursor.
    /// </summary>
    public static int AddEntityData(this PlanetFactory f, int protoId)
    {
        // Post-increment: id is the cursor's old value and the cursor moves past it, so two calls
        // never get the same id.
        int id = f.entityCursor++;
        // The three entity pools are read with the same id, so they are grown together and stay
        // equal in length; a pool of 64 that reaches id 64 becomes 128 long.
        if (id >= f.entityPool.Length) { Array.Resize(ref f.entityPool, id * 2); Array.Resize(ref f.entityAnimPool, id * 2); Array.Resize(ref f.entitySignPool, id * 2); }
        // A fresh record replaces whatever was in the slot, so the back-link fields beltId,
        // minerId and battleBaseId start at zero until a caller sets one.
        f.entityPool[id] = new EntityData { id = id, protoId = protoId };
        // Written on the animation entry with the same index as the new record.
        f.entityAnimPool[id].power = 1f;
        return id;
    }
    public static int AddInserter(this FactorySystem s, int pickTarget) { int id = s.inserterCursor++; s.inserterPool[id] = new InserterComponent { id = id, entityId = s.factory.AddEntityData(2011), pickTarget = pickTarget }; return id; }
    public static int AddAssembler(this FactorySystem s, int protoId, int recipeId)
    {
        int id = s.assemblerCursor++;
        s.assemblerPool[id] = new AssemblerComponent { id = id, entityId = s.factory.AddEntityData(protoId), speed = 10000 };
        // SetRecipe runs on the entry already stored in the pool and gets the factory's sign pool,
        // so the recipe lands on the machine the factory holds; protoId comes from the caller, so
        // one method serves any assembler building.
        s.assemblerPool[id].SetRecipe(recipeId, s.factory.entitySignPool);
        return id;
    }
    public static int AddLab(this FactorySystem s, bool researchMode, int recipeId)
    {
        int id = s.labCursor++;
        s.labPool[id] = new LabComponent { id = id, entityId = s.factory.AddEntityData(2901), speed = 10000 };
        // As with assemblers, the lab is stored first and SetFunction then runs on its pool entry.
        s.labPool[id].SetFunction(researchMode, recipeId, 0, s.factory.entitySignPool);
        return id;
    }
    public static int AddFractionator(this FactorySystem s) { int id = s.fractionatorCursor++; s.fractionatorPool[id] = new FractionatorComponent { id = id, entityId = s.factory.AddEntityData(2314), productOutputMax = 20, fluidOutputMax = 20 }; return id; }
    public static int AddEjector(this FactorySystem s, int bulletId) { int id = s.ejectorCursor++; s.ejectorPool[id] = new EjectorComponent { id = id, entityId = s.factory.AddEntityData(2311), bulletId = bulletId, chargeSpend = 30000, coldSpend = 10000 }; return id; }
    public static int AddSilo(this FactorySystem s, int bulletId) { int id = s.siloCursor++; s.siloPool[id] = new SiloComponent { id = id, entityId = s.factory.AddEntityData(2312), bulletId = bulletId, chargeSpend = 30000, coldSpend = 10000 }; return id; }
    /// <summary>
    /// Unlike the other one-line adders, the miner also writes its component id back into its
    /// entity record, so code holding only the entity id can reach the miner.
    /// </summary>
    public static int AddMiner(this FactorySystem s, int productId) { int id = s.minerCursor++; s.minerPool[id] = new MinerComponent { id = id, entityId = s.factory.AddEntityData(2301), productId = productId }; s.factory.entityPool[s.minerPool[id].entityId].minerId = id; return id; }

    /// <summary>A box of the given storage building; stacking it on another builds a nextStorage chain.</summary>
    public static StorageComponent AddStorage(this FactoryStorage s, int protoId, int size, StorageComponent below = null)
    {
        int id = s.storageCursor++;
        // size sets the box's capacity through the constructor, and the box gets an entity of the
        // given building proto.
        var storage = new StorageComponent(size) { id = id, entityId = s.factory.AddEntityData(protoId) };
        // Links the new box above below in both directions; with no below the box starts a stack
        // of one.
        if (below != null) { below.nextStorage = storage; storage.previousStorage = below; }
        // Walks from the new box down through previousStorage and points every box of the stack at
        // the new top. Example: A alone has top A; B on A sets B and A to B; C on B then sets C, B
        // and A to C.
        for (var bottom = storage; bottom != null; bottom = bottom.previousStorage) bottom.topStorage = storage;
        // The assignment both stores the box at slot id and returns it, so a caller can chain
        // AddItem or pass it as below for the next box.
        return s.storagePool[id] = storage;
    }
    public static int AddTank(this FactoryStorage s, int fluidId, int fluidCount) { int id = s.tankCursor++; s.tankPool[id] = new TankComponent { id = id, entityId = s.factory.AddEntityData(2106), fluidId = fluidId, fluidCount = fluidCount }; return id; }
    public static StationComponent AddStation(this PlanetTransport t, bool stellar, int slots)
    {
        int id = t.stationCursor++;
        // A stellar station gets building 2104, any other 2103; its store starts with slots empty
        // entries.
        return t.stationPool[id] = new StationComponent { id = id, entityId = t.factory.AddEntityData(stellar ? 2104 : 2103), isStellar = stellar, storage = new StationStore[slots] };
    }
    /// <summary>fuelMask 1 is a thermal plant; gamma makes a ray receiver turning photons into productId.</summary>
    public static int AddGenerator(this PowerSystem p, int protoId, int fuelMask, bool gamma = false, int productId = 0)
    {
        int id = p.genCursor++;
        // Every generator gets the same fuel use and output per tick whatever its protoId; gamma
        // alone sets catalystMask 1 and productHeat 10000, which stay 0 for a fuel-burning plant.
        p.genPool[id] = new PowerGeneratorComponent { id = id, entityId = p.factory.AddEntityData(protoId), fuelMask = fuelMask, gamma = gamma, catalystMask = gamma ? 1 : 0, productId = productId, productHeat = gamma ? 10000 : 0, useFuelPerTick = 40000, genEnergyPerTick = 20000 };
        return id;
    }
    public static int AddExchanger(this PowerSystem p, float targetState)
    {
        int id = p.excCursor++;
        // emptyId and fullId are the item ids LoadProtos defines as Accumulator (2206) and
        // Accumulator (full) (2207).
        p.excPool[id] = new PowerExchangerComponent { id = id, entityId = p.factory.AddEntityData(2209), emptyId = 2206, fullId = 2207, targetState = targetState, energyPerTick = 2500, maxPoolEnergy = 100000 };
        return id;
    }
    /// <summary>A straight belt of the given length on a path of its own.</summary>
    public static int AddBelt(this CargoTraffic t, int length)
    {
        // Each belt gets a CargoPath of its own of the given length, so belts made here are never
        // joined to each other.
        int pathId = t.pathCursor++; t.pathPool[pathId] = new CargoPath(length);
        int id = t.beltCursor++; int entity = t.factory.AddEntityData(2001);
        t.beltPool[id] = new BeltComponent { id = id, segPathId = pathId };
        // The link runs from the entity to the belt through beltId; the belt component records
        // only its path.
        t.factory.entityPool[entity].beltId = id;
        return id;
    }
    public static int AddMonitor(this CargoTraffic t, int beltId, int offset) { int id = t.monitorCursor++; t.monitorPool[id] = new MonitorComponent { id = id, entityId = t.factory.AddEntityData(2030), targetBeltId = beltId, offset = offset }; return id; }
    public static int AddSpraycoater(this CargoTraffic t, int beltId) { int id = t.spraycoaterCursor++; t.spraycoaterPool[id] = new SpraycoaterComponent { id = id, entityId = t.factory.AddEntityData(2313), incCapacity = 1000, cargoBeltId = beltId }; return id; }
    /// <summary>
    /// Defense components live in buffer and cursor pairs rather than pool fields, but the id is
    /// taken in the same way.
    /// </summary>
    public static int AddTurret(this DefenseSystem d, EAmmoType ammoType) { int id = d.turrets.cursor++; d.turrets.buffer[id] = new TurretComponent { id = id, entityId = d.factory.AddEntityData(3001), ammoType = ammoType, itemBulletCount = 10 }; return id; }
    /// <summary>A battle base whose storage chain starts at its own box.</summary>
    public static BattleBaseComponent AddBattleBase(this DefenseSystem d, int size)
    {
        int id = d.battleBases.cursor++;
        // The base has no entity of its own: its box is made with building 3009, and the base
        // reuses that box's entity id, while the box takes its own id from the storage pool.
        var storage = d.factory.factoryStorage.AddStorage(3009, size);
        // Marks the shared entity as a battle base so the base can be found from the entity side.
        d.factory.entityPool[storage.entityId].battleBaseId = id;
        return d.battleBases.buffer[id] = new BattleBaseComponent { id = id, entityId = storage.entityId, storage = storage };
    }
}

/// <summary>The game's item, recipe and tech tables, a new running game, the loader and the frame loop.</summary>
public static class Game
{
    /// <summary>
    /// Name and name both get the same text.
    /// </summary>
    static ItemProto Item(int id, string name, EItemType type, int gridIndex, int stack = 100) => new ItemProto { ID = id, Name = name, name = name, Type = type, GridIndex = gridIndex, StackSize = stack };
    /// <summary>
    /// A recipe's name is made from its id, so recipe 5 becomes "Recipe 5"; time defaults to 60.
    /// </summary>
    static RecipeProto Recipe(int id, ERecipeType type, int[] items, int[] counts, int[] results, int[] resultCounts, int time = 60) => new RecipeProto { ID = id, Name = "Recipe " + id, Type = type, Items = items, ItemCounts = counts, Results = results, ResultCounts = resultCounts, TimeSpend = time };

    /// <summary>Fills LDB with the items and recipes the game names by id.</summary>
    public static void LoadProtos()
    {
        // Each fuel is (item id, name, heat value); the loop below turns them into items.
        var fuel = new[] { (1006, "Coal", 2700000L), (1120, "Hydrogen", 8000000L), (1114, "Refined Oil", 4000000L) };
        var items = new System.Collections.Generic.List<ItemProto> {
            Item(1000, "Water", EItemType.Resource, 1109, 20), Item(1001, "Iron Ore", EItemType.Resource, 1101), Item(1002, "Copper Ore", EItemType.Resource, 1102),
            Item(1101, "Iron Ingot", EItemType.Material, 1201), Item(1109, "Energetic Graphite", EItemType.Material, 1203), Item(1121, "Deuterium", EItemType.Material, 1206, 20),
            Item(1131, "Foundation", EItemType.Material, 1209, 1000), Item(1201, "Gear", EItemType.Component, 1301), Item(1208, "Critical Photon", EItemType.Material, 1305),
            Item(1210, "Space Warper", EItemType.Component, 1306), Item(1501, "Solar Sail", EItemType.Product, 1401, 200), Item(1503, "Small Carrier Rocket", EItemType.Product, 1402, 20),
            Item(2001, "Conveyor Belt", EItemType.Logistics, 2101, 300), Item(2030, "Traffic Monitor", EItemType.Logistics, 2108, 20), Item(2206, "Accumulator", EItemType.Production, 2305, 100),
            Item(2207, "Accumulator (full)", EItemType.Production, 0, 100), Item(2303, "Assembling Machine Mk.I", EItemType.Production, 2401, 50), Item(5101, "Attack Drone", EItemType.Defense, 2601, 100),
            Item(5111, "Corvette", EItemType.Defense, 2602, 50) };
        // Grid index is picked by id: 1006 gets 1105, 1120 gets 1207 and any other fuel 1208;
        // every fuel stacks to 20 with FuelType 1.
        foreach (var (id, name, heat) in fuel) { var p = Item(id, name, EItemType.Resource, id == 1006 ? 1105 : id == 1120 ? 1207 : 1208, 20); p.HeatValue = heat; p.FuelType = 1; items.Add(p); }
        // Levels 1 to 3 become items 1141 to 1143; level 3 gets Ability 4 and HpMax 60 rather than
        // 3 and 36, while heat value stays linear at 100000, 200000 and 300000.
        for (int level = 1; level <= 3; level++) { var p = Item(1140 + level, "Proliferator Mk." + level, EItemType.Material, 1209 + level); p.Ability = level == 3 ? 4 : level; p.HpMax = 12 * (level == 3 ? 5 : level); p.HeatValue = 100000L * level; p.FuelType = 1; items.Add(p); }
        var lens = Item(1209, "Graviton Lens", EItemType.Component, 1307); lens.CatalystType = 1; lens.Ability = 2; items.Add(lens);
        // The storage box is the only item given a prefabDesc.
        var box = Item(2101, "Storage Mk.I", EItemType.Logistics, 2201, 50); box.prefabDesc = new PrefabDesc { isStorage = true }; items.Add(box);
        var baseBox = Item(3009, "Battlefield Analysis Base", EItemType.Defense, 2605, 20); items.Add(baseBox);
        // Six matrices, ids 6001 to 6006, with grid indexes 1701 to 1706.
        for (int m = 0; m < 6; m++) items.Add(Item(6001 + m, "Matrix " + (m + 1), EItemType.Matrix, 1701 + m, 200));
        // Grid index is 2500 plus the id's last two digits: 1604 gives 1500 + 4 + 1000 = 2504.
        foreach (var (id, name, ability, type) in new[] { (1601, "Magnum Ammo Box", 10, EAmmoType.Bullet), (1602, "Titanium Ammo Box", 20, EAmmoType.Bullet), (1604, "Shell Set", 30, EAmmoType.Cannon) })
        { var p = Item(id, name, EItemType.Defense, 1500 + id % 100 + 1000, 50); p.Ability = ability; p.AmmoType = type; items.Add(p); }
        // Both drones are fighters; only 5111 is also a spacecraft.
        foreach (var p in items) if (p.ID == 5101 || p.ID == 5111) { p.isFighter = true; p.isSpaceCraft = p.ID == 5111; }
        // Assigned only after every item above is built, replacing any earlier table.
        LDB.items.dataArray = items.ToArray();
        LDB.recipes.dataArray = new[] {
            Recipe(1, ERecipeType.Smelt, new[] { 1001 }, new[] { 1 }, new[] { 1101 }, new[] { 1 }),
            Recipe(5, ERecipeType.Assemble, new[] { 1101 }, new[] { 1 }, new[] { 1201 }, new[] { 1 }),
            Recipe(9, ERecipeType.Research, new[] { 1101 }, new[] { 1 }, new[] { 6001 }, new[] { 1 }, 180),
            Recipe(58, ERecipeType.Refine, new[] { 1114, 1120 }, new[] { 1, 2 }, new[] { 1120, 1109 }, new[] { 3, 1 }, 240),
            Recipe(115, ERecipeType.Fractionate, new[] { 1120 }, new[] { 100 }, new[] { 1121 }, new[] { 1 }) };
        // Must follow the recipe table above, since it looks up recipe 115 there.
        RecipeProto.fractionatorRecipes = new[] { LDB.recipes.Select(115) };
        LDB.techs.dataArray = new[] { new TechProto { ID = 1001, Name = "Electromagnetic Matrix", Items = new[] { 6001 } } };
        // Index 1 holds 2, the same value as the lens's Ability, and 1 is the lens's CatalystType.
        ItemProto.catalystAbilityById = new float[] { 0, 2 };
    }

    /// <summary>A new running game with one planet factory and a player with an empty package.</summary>
    public static PlanetFactory NewGame(int planetId = 103)
    {
        // Rebuilds the tables first, so every new game starts from the same protos.
        LoadProtos();
        // A new GameData drops every factory and unlocked recipe of an earlier game.
        GameMain.data = new GameData { gameName = "Example" };
        // Ticks restart at 0, so the first Frame runs tick 1.
        GameMain.instance = new GameMain(); GameMain.isRunning = true; GameMain.gameTick = 0;
        GameMain.mainPlayer = new Player(40);
        // Unlocks exactly the five recipes LoadProtos defines.
        foreach (int recipe in new[] { 1, 5, 9, 58, 115 }) GameMain.data.history.recipeUnlocked.Add(recipe);
        // On the fresh GameData this always creates the factory, which takes index 0.
        return GameMain.data.GetOrCreateFactory(planetId);
    }

    /// <summary>Loads the plug-in as the loader does: a GameObject gets the Plugin component, which runs Awake.</summary>
    public static GameObject LoadPlugin(string configFolder)
    {
        // Must be set before AddComponent, because the plug-in base class builds its config file
        // path from Paths.ConfigPath when the component is created.
        BepInEx.Paths.ConfigPath = configFolder;
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<lordaTix.Plugin>();
        // The caller keeps this object and passes it to every Frame.
        return manager;
    }

    /// <summary>One frame: the game tick advances, the logic frame runs, then Update and LateUpdate.</summary>
    public static void Frame(GameObject manager)
    {
        // The tick advances before the logic frame, so the logic frame and the plug-in both see
        // the new value.
        GameMain.gameTick++;
        // A new GameLogic is bound to whatever GameMain.data holds at this frame, so frames after
        // a data swap run on the new game.
        new GameLogic { data = GameMain.data }.LogicFrame();
        // SendMessage calls the named method on each component of the object, so every Update runs
        // before any LateUpdate.
        manager.SendMessage("Update");
        manager.SendMessage("LateUpdate");
    }
}
