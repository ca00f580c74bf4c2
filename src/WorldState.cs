/*
 * Holds per-save state: the extra item store and a sensor setting for each building, keyed by
 * planet and entity ids. Write stores the inventory, then a count, then one record per sensor.
 * Read must consume that same order, and it throws on bad counts, out-of-range fields or duplicate
 * keys.
 */
using System.Collections.Generic;
using System.IO;
namespace lordaTix {
  internal sealed class WorldState {
    internal readonly Dictionary<SensorKey, SensorSetting> sensors = new Dictionary<SensorKey,SensorSetting>();
    internal Inventory inventory = new Inventory();
    /// <summary>
    /// An unset building gets a fresh default setting, which is not added to the map.
    /// </summary>
    internal SensorSetting Sensor(int planet, int entity) { return sensors.TryGetValue(new SensorKey(planet,entity), out SensorSetting s)?s:new SensorSetting(); }
    /// <summary>
    /// Choosing Normal deletes the entry, so only active modes are kept and saved.
    /// </summary>
    internal void SetSensor(int planet, int entity, SensorMode mode, int item) { SensorKey k=new SensorKey(planet,entity); if(mode==SensorMode.Normal) sensors.Remove(k); else sensors[k]=new SensorSetting{mode=mode,item=item}; }
    internal void Write(BinaryWriter w) { inventory.Write(w); w.Write(sensors.Count); foreach(var pair in sensors) { w.Write(pair.Key.planet); w.Write(pair.Key.entity); w.Write((byte)pair.Value.mode); w.Write(pair.Value.item); } }
    internal static WorldState Read(BinaryReader r) {
      var result=new WorldState{inventory=Inventory.Read(r)}; int count=r.ReadInt32(); if(count<0||count>1000000) throw new InvalidDataException("Invalid RTS sensor count");
      for(int i=0;i<count;i++){ int planet=r.ReadInt32(), entity=r.ReadInt32(); var mode=(SensorMode)r.ReadByte(); int item=r.ReadInt32(); if(planet<=0||entity<=0||mode<SensorMode.Input||mode>SensorMode.Output||item<0) throw new InvalidDataException("Invalid RTS sensor entry"); var key=new SensorKey(planet,entity); if(result.sensors.ContainsKey(key)) throw new InvalidDataException("Duplicate RTS sensor"); result.sensors.Add(key,new SensorSetting{mode=mode,item=item}); }
      return result;
    }
  }
}
