/*
 * Keeps per-item counts in a locked dictionary and saves them as a binary payload, together with
 * sensor settings keyed by planet and entity. WorldState.Write writes the inventory first and then
 * the sensor entries, and WorldState.Read reads them back in that order, checking every entry.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace lordaTix
{
    internal sealed class Inventory
    {
        /// <summary>
        /// Upper bound for one item's count, 2^61 − 1; Add refuses n above Room, so Count + n never
        /// exceeds it and never overflows a long.
        /// </summary>
        internal const long Maximum=0x1fffffffffffffffL;
        internal int KindCount { get { lock(this)return counts.Count; } }
        internal IEnumerable<int> ItemIds { get{ lock(this)return new List<int>(counts.Keys); } }
        internal long Count(int item){ lock(this){ long c;return counts.TryGetValue(item,out c)?c:0; } }
        internal long Room(int item)=>item<=0?0:Maximum-Count(item);
        /// <summary>
        /// Room returns 0 for ids of 0 or below, so those ids always throw here; the nested Count
        /// and Room calls take the same lock again, which the same thread may do.
        /// </summary>
        internal void Add(int item,long n){ lock(this){ if(item<=0||n<0||n>Room(item))throw new ArgumentOutOfRangeException(); if(n>0)counts[item]=Count(item)+n; } }
        /// <summary>
        /// A count taken down to zero stays in the dictionary as 0, so KindCount and ItemIds still
        /// include it, while Write leaves it out.
        /// </summary>
        internal void Remove(int item,long n){ lock(this){ if(n<0||n>Count(item))throw new ArgumentOutOfRangeException(); if(n>0)counts[item]=Count(item)-n; } }
        /// <summary>
        /// Clamps the request to between 0 and the stock and removes only what the callback
        /// reports; e.g. stock 5 and request 8 give c = 5, and a return of 3 leaves 2.
        /// </summary>
        internal int Withdraw(int item,int requested,Func<int,int> putInBackpack){ lock(this){ int c=(int)Math.Min(Math.Max(0,requested),Count(item));if(c<=0)return 0;int moved=putInBackpack(c);if(moved<0||moved>c)throw new InvalidOperationException("Invalid backpack transfer result");Remove(item,moved);return moved; } }
        /// <summary>
        /// Sorting the ids makes equal contents produce identical bytes.
        /// </summary>
        internal void Write(BinaryWriter w){ lock(this){ var ids=new List<int>();foreach(var p in counts)if(p.Value>0)ids.Add(p.Key);ids.Sort();w.Write(ids.Count);foreach(int id in ids){w.Write(id);w.Write(counts[id]);} } }
        /// <summary>
        /// At most 100000 entries, each with a positive id, a count in 1..Maximum and no repeat.
        /// </summary>
        internal static Inventory Read(BinaryReader r){ int n=r.ReadInt32();if(n<0||n>100000)throw new InvalidDataException("Invalid RTS item count");var inv=new Inventory();for(int i=0;i<n;i++){int item=r.ReadInt32();long count=r.ReadInt64();if(item<=0||count<=0||count>Maximum||inv.counts.ContainsKey(item))throw new InvalidDataException("Invalid RTS inventory entry");inv.Add(item,count);}return inv; }
        readonly Dictionary<int,long> counts=new Dictionary<int,long>();
    }
    internal struct SensorKey : IEquatable<SensorKey>{internal int planet,entity;internal SensorKey(int p,int e){planet=p;entity=e;}public bool Equals(SensorKey o)=>planet==o.planet&&entity==o.entity;public override bool Equals(object o)=>o is SensorKey&&Equals((SensorKey)o);public override int GetHashCode()=>planet*397^entity;}
    internal sealed class SensorSetting{internal SensorMode mode;internal int item;}
    internal sealed class WorldState
    {
        internal Inventory inventory=new Inventory();
        internal readonly Dictionary<SensorKey,SensorSetting>sensors=new Dictionary<SensorKey,SensorSetting>();
        /// <summary>
        /// An unset sensor yields a fresh default setting that is not stored.
        /// </summary>
        internal SensorSetting Sensor(int planet,int entity){SensorSetting s;return sensors.TryGetValue(new SensorKey(planet,entity),out s)?s:new SensorSetting();}
        /// <summary>
        /// Normal mode is stored as no entry at all.
        /// </summary>
        internal void SetSensor(int planet,int entity,SensorMode mode,int item){ var k=new SensorKey(planet,entity);if(mode==SensorMode.Normal)sensors.Remove(k);else sensors[k]=new SensorSetting{mode=mode,item=item}; }
        internal void Write(BinaryWriter w){ inventory.Write(w);w.Write(sensors.Count);foreach(var p in sensors){w.Write(p.Key.planet);w.Write(p.Key.entity);w.Write((byte)p.Value.mode);w.Write(p.Value.item);} }
        /// <summary>
        /// Ids must be positive, the mode must lie between CollectionOnly and StorageInput, and the
        /// item may be 0.
        /// </summary>
        internal static WorldState Read(BinaryReader r){ var s=new WorldState{inventory=Inventory.Read(r)};int n=r.ReadInt32();if(n<0||n>1000000)throw new InvalidDataException("Invalid RTS sensor count");for(int i=0;i<n;i++){int planet=r.ReadInt32();int entity=r.ReadInt32();SensorMode mode=(SensorMode)r.ReadByte();int item=r.ReadInt32();if(planet<=0||entity<=0||mode<SensorMode.CollectionOnly||mode>SensorMode.StorageInput||item<0)throw new InvalidDataException("Invalid RTS sensor entry");var k=new SensorKey(planet,entity);if(s.sensors.ContainsKey(k))throw new InvalidDataException("Duplicate RTS sensor");s.sensors.Add(k,new SensorSetting{mode=mode,item=item});}return s; }
    }
}
