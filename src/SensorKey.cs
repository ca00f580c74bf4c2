/*
 * Key for sensor settings; equality and hashing use both planet and entity, so it works as a
 * dictionary key.
 */
namespace lordaTix {
  internal struct SensorKey : System.IEquatable<SensorKey> {
    internal int planet,entity; internal SensorKey(int p,int e) { planet=p;entity=e;} public bool Equals(SensorKey o){return planet==o.planet&&entity==o.entity;} public override bool Equals(object o){return o is SensorKey s&&Equals(s);} public override int GetHashCode(){unchecked{return planet*397^entity;}}
  }
}
