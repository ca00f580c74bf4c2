/*
 * Pairs a count with an inc value; the constructor sets both.
 */
namespace lordaTix
{
    internal struct Packet
    {
        internal int count, inc;
        internal Packet(int count, int inc) { this.count = count; this.inc = inc; }
    }
}
