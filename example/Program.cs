/*
 * Starts the plug-in as the game and its loader do, on a small game: one planet with a storage
 * box holding iron ore, an assembler making gears from iron ingots with no output sorter, and a
 * thermal power plant with no fuel; a player whose package holds a few items. It runs about 120
 * frames, prints what the store and the machines then hold, saves, loads the save into a fresh
 * game and prints the store again.
 */
using System;
using System.IO;

PlanetFactory factory = Game.NewGame();
factory.factoryStorage.AddStorage(2101, 30).AddItem(1001, 250, 0, out _);
int assembler = factory.factorySystem.AddAssembler(2303, 5);
int plant = factory.powerSystem.AddGenerator(2204, 1);
GameMain.mainPlayer.package.AddItem(1101, 40, 0, out _);
GameMain.mainPlayer.package.AddItem(1006, 30, 0, out _);
GameMain.mainPlayer.package.AddItem(1201, 5, 0, out _);

var manager = Game.LoadPlugin(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
for (int frame = 0; frame < 120; frame++) Game.Frame(manager);

// The player's package reports the store's totals, so the store is read through it.
void PrintStore(string title)
{
    Console.WriteLine(title);
    foreach (ItemProto item in LDB.items.dataArray) { int count = GameMain.mainPlayer.package.GetItemCount(item.ID); if (count > 0) Console.WriteLine($"  {item.name} ({item.ID}): {count}"); }
}
PrintStore($"Store after {GameMain.gameTick} frames:");
var machine = factory.factorySystem.assemblerPool[assembler];
Console.WriteLine($"Assembler inputs (Iron Ingot): {machine.served[0]}");
var generator = factory.powerSystem.genPool[plant];
Console.WriteLine($"Thermal power plant fuel: {LDB.items.Select(generator.fuelId)?.name ?? "none"} x {generator.fuelCount}");

string save = Path.Combine(Directory.GetCurrentDirectory(), "example.save");
using (var w = new BinaryWriter(File.Create(save))) GameMain.data.Export(w);
GameMain.data = new GameData();
using (var r = new BinaryReader(File.OpenRead(save))) GameMain.data.Import(r);
Console.WriteLine($"Saved to {save} ({new FileInfo(save).Length} bytes) and loaded into a fresh game.");
PrintStore("Store after the load:");
