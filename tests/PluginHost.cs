using System;
using System.IO;
using lordaTix;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A new game with one planet and the plug-in loaded as the loader does, in a config folder of
/// its own; unloaded again after each test, which removes its patches.
/// </summary>
public abstract class PluginHost : IDisposable
{
    protected readonly string configFolder = Path.Combine(Path.GetTempPath(), "ds-tests-" + Guid.NewGuid().ToString("N"));
    protected readonly PlanetFactory factory;
    protected GameObject manager;
    protected Plugin plugin;
    private protected Inventory Store => plugin.State.inventory;

    protected PluginHost(bool load = true)
    {
        factory = Game.NewGame();
        UIRealtimeTip.shown.Clear(); UIRoot.instance = null; UnityEngine.EventSystems.EventSystem.current = null;
        if (load) Load();
    }

    protected void Load()
    {
        manager = Game.LoadPlugin(configFolder);
        plugin = manager.GetComponent<Plugin>();
    }

    /// <summary>A storage box on a planet holding some of an item.</summary>
    protected static StorageComponent Box(PlanetFactory on, int item, int count) { var box = on.factoryStorage.AddStorage(2101, 10); box.AddItem(item, count, 0, out _); return box; }

    protected void Frames(int count) { for (int i = 0; i < count; i++) Game.Frame(manager); }

    /// <summary>Unloads the plug-in as the loader does when the game quits.</summary>
    protected void Destroy() { UnityEngine.Object.Destroy(manager); manager = null; }

    public void Dispose()
    {
        if (manager != null) Destroy();
        if (Directory.Exists(configFolder)) Directory.Delete(configFolder, true);
    }
}
