using System.IO;
using HarmonyLib;
using Xunit;

public class LoadTests : PluginHost
{
    public LoadTests() : base(load: false) { }

    [Fact]
    public void Load_moves_old_sections_drops_retired_keys_saves_and_patches()
    {
        Directory.CreateDirectory(configFolder);
        string file = Path.Combine(configFolder, "bridaza-DraveLio.cfg");
        File.WriteAllText(file, "[01 General]\nIntervalTicks = 30\n\n[02 Facilities]\nAllItemProductionStacks = 5\n\n[03 Spray]\nEnabled = false\n\n[04 Fuel]\nThermalFuelPriority = Coal\n");

        Load();

        Assert.Equal(5, plugin.allItemStacks.Value);
        Assert.False(plugin.spray.Value);
        Assert.Equal("Coal", plugin.fuelPriority.Value);
        string saved = File.ReadAllText(file);
        Assert.Contains("[01 Facilities]", saved); Assert.Contains("AllItemProductionStacks = 5", saved);
        Assert.Contains("[02 Spray]", saved); Assert.Contains("Enabled = False", saved);
        Assert.Contains("[03 Fuel]", saved); Assert.Contains("ThermalFuelPriority = Coal", saved);
        Assert.DoesNotContain("IntervalTicks", saved);
        Assert.DoesNotContain("[02 Facilities]", saved); Assert.DoesNotContain("[04 Fuel]", saved);
        Assert.Contains(plugin.GetType().GetField("Guid").GetValue(null), Harmony.GetPatchInfo(AccessTools.Method(typeof(GameLogic), "LogicFrame")).Owners);
    }
}
