/*
 * Tracks, per item, sources that report a count and can give items up. Sources are grouped by
 * owner for bulk removal and by rank into five buckets. Prefer decides whether a given rank may be
 * used: it first drains every lower-ranked source into the shared inventory, as far as
 * ProductionLimit.Room allows, and answers false if any of them still holds stock. Answers are
 * cached per item, rank and game tick, and any Add or Remove clears that cache.
 */
using System;
using System.Collections.Generic;

namespace lordaTix
{
    internal sealed class RecoveryRegistry
    {
        private sealed class Source { internal int item, rank; internal Func<int> count; internal Func<int, int> take; internal LinkedListNode<Source> node; }
        private readonly Inventory inventory;
        private readonly Dictionary<object, List<Source>> owners = new Dictionary<object, List<Source>>();
        private readonly Dictionary<int, LinkedList<Source>[]> items = new Dictionary<int, LinkedList<Source>[]>();
        private struct Scan { internal long tick; internal bool allowed; }
        private readonly Dictionary<long, Scan> scans = new Dictionary<long, Scan>();
        internal RecoveryRegistry(Inventory stock) => inventory = stock;
        internal void Remove(object owner)
        {
            List<Source> values; if (!owners.TryGetValue(owner, out values)) return;
            // A node that is already detached from its list is skipped, so removing it twice does
            // nothing.
            foreach (var value in values) if (value.node.List != null) value.node.List.Remove(value.node);
            owners.Remove(owner); scans.Clear();
        }
        internal void Add(object owner, int item, int rank, Func<int> count, Func<int, int> take)
        {
            // Sources ranked Mining or higher are not stored, since only buckets 0 to 4 exist.
            if (item <= 0 || rank >= RecoveryPriority.Mining) return;
            List<Source> values; if (!owners.TryGetValue(owner, out values)) owners[owner] = values = new List<Source>();
            LinkedList<Source>[] buckets; if (!items.TryGetValue(item, out buckets)) { buckets = new[] { new LinkedList<Source>(), new LinkedList<Source>(), new LinkedList<Source>(), new LinkedList<Source>(), new LinkedList<Source>() }; items[item] = buckets; }
            var value = new Source { item = item, rank = rank, count = count, take = take }; value.node = buckets[rank].AddLast(value); values.Add(value); scans.Clear();
        }
        internal bool Prefer(int item, int rank, int buildings, int matrices, string overrides, int all)
        {
            LinkedList<Source>[] buckets; if (rank <= 0 || !items.TryGetValue(item, out buckets)) return true;
            // The key packs item and rank, so item 1101 with rank 3 gives 8811; a hit from the
            // same tick skips the scan.
            long key = ((long)item << 3) | (uint)rank; long tick = GameMain.gameTick; Scan cached; if (scans.TryGetValue(key, out cached) && cached.tick == tick) return cached.allowed;
            bool allowed = true;
            lock (inventory) for (int bucket = 0; bucket < rank && bucket < buckets.Length; bucket++)
            {
                // attempts caps the walk at the bucket's starting size, because nodes that gave
                // items are moved to the tail and would otherwise be visited again.
                var list = buckets[bucket]; int attempts = list.Count; var node = list.First;
                while (attempts-- > 0 && node != null)
                {
                    var next = node.Next; var value = node.Value; int stock = value.count(); if (stock <= 0) { node = next; continue; }
                    long room = ProductionLimit.Room(inventory, item, buildings, matrices, overrides, all);
                    if (room > 0)
                    {
                        int got = value.take((int)Math.Min(stock, room));
                        // Moving a source that gave items to the tail spreads later pulls across
                        // sources of the same rank.
                        if (got > 0) { inventory.Add(item, got); list.Remove(node); list.AddLast(node); }
                    }
                    if (value.count() > 0) { allowed = false; break; }
                    node = next;
                }
                if (!allowed) break;
            }
            scans[key] = new Scan { tick = tick, allowed = allowed }; return allowed;
        }
    }
}
