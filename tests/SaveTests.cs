/*
 * Round-trips the whole game through Export and Import to check that the plug-in's store and
 * sensor settings are saved and read back. It also checks that a save with no plug-in block, a
 * damaged block or an old-format block is handled. Import replaces GameMain.data with a fresh
 * GameData before reading, so every check after it sees only what the save held.
 */
using System;
using System.IO;
using lordaTix;
using Xunit;

public class SaveTests : PluginHost
{
    static byte[] Export()
    {
        var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream)) GameMain.data.Export(w);
        return stream.ToArray();
    }

    static void Import(byte[] save)
    {
        GameMain.data = new GameData();
        using var r = new BinaryReader(new MemoryStream(save));
        GameMain.data.Import(r);
    }

    /// <summary>A box on the loaded game's planet, to see whether transfers run.</summary>
    static StorageComponent BoxWithOre() => Box(GameMain.data.factories[0], 1001, 30);

    [Fact]
    public void Store_and_sensor_settings_survive_a_save_and_transfers_resume()
    {
        Frames(1);
        // 4567890123 is above int.MaxValue, so it only comes back intact if the count is saved as
        // a 64-bit value.
        Store.Add(1001, 123); Store.Add(1101, 4567890123L); Store.Add(6001, 7);
        plugin.State.SetSensor(103, 5, SensorMode.Input, 0);
        plugin.State.SetSensor(103, 6, SensorMode.Output, 1201);

        Import(Export());

        Assert.Equal(123, Store.Count(1001)); Assert.Equal(4567890123L, Store.Count(1101)); Assert.Equal(7, Store.Count(6001));
        Assert.Equal(SensorMode.Input, plugin.State.Sensor(103, 5).mode);
        Assert.Equal(SensorMode.Output, plugin.State.Sensor(103, 6).mode); Assert.Equal(1201, plugin.State.Sensor(103, 6).item);
        Assert.Equal(2, plugin.State.sensors.Count);
        var box = BoxWithOre();
        // The new box's 30 join the restored 123 to give 153, showing transfers restart after an
        // import.
        Frames(1);
        Assert.Equal(0, box.GetItemCount(1001));
        Assert.Equal(153, Store.Count(1001));
    }

    [Fact]
    public void A_save_without_the_block_loads_an_empty_store()
    {
        // Unloading first leaves the export with no plug-in block; the store is filled afterwards
        // so the import can be seen to empty it.
        Destroy();
        byte[] save = Export();
        Load(); Frames(1); Store.Add(1001, 50);

        Import(save);

        Assert.Equal(0, Store.KindCount);
        var box = BoxWithOre(); Frames(1);
        Assert.Equal(30, Store.Count(1001));
    }

    [Fact]
    public void A_damaged_block_fails_the_load_logs_it_and_stops_transfers()
    {
        Frames(1); Store.Add(1001, 10);
        byte[] save = Export();
        // Flipping one bit near the end damages the plug-in block. Console output is captured so
        // the log line can be read.
        save[save.Length - 3] ^= 0x40;
        var log = new StringWriter(); var console = Console.Out; Console.SetOut(log);
        try { Assert.Throws<InvalidDataException>(() => Import(save)); }
        finally { Console.SetOut(console); }

        Assert.Contains("Dimensional Storage save load failed", log.ToString());
        Assert.False(plugin.Ready);
        var box = BoxWithOre(); Frames(3);
        Assert.Equal(30, box.GetItemCount(1001));
    }

    [Fact]
    public void A_save_with_an_old_header_is_refused()
    {
        Destroy();
        var stream = new MemoryStream();
        // The trailer appended to a save written without the plug-in is the old header that must
        // be refused with its own message.
        using (var w = new BinaryWriter(stream)) { w.Write(Export()); w.Write(3554277243486295119UL); w.Write(0L); }
        Load();

        var error = Assert.Throws<InvalidDataException>(() => Import(stream.ToArray()));
        Assert.Contains("Old save format is no longer supported", error.Message);
    }
}
