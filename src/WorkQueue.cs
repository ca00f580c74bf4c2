/*
 * Orders job ids by due time in a binary min-heap. When due times are equal, the id scheduled
 * first runs first. Each id keeps one Entry: Schedule inserts or repositions it, Take pops the
 * earliest due one, and Park schedules a retry and marks it waiting. Every Schedule or Take issues
 * a fresh token, so subscriptions and wakes tied to an older token are cancelled or ignored.
 */
using System.Collections.Generic;

namespace lordaTix;

internal sealed class WorkQueue
{
    private readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
    private readonly List<Entry> heap = new List<Entry>();
    private long serial;

    internal int Count { get { return heap.Count; } }

    private static void Cancel(Entry e)
    {
        if (e.subscriptions == null) return;
        foreach (var w in e.subscriptions) w.Cancel();
        e.subscriptions.Clear();
    }

    /// <summary>
    /// A subscription is kept only if the id is still parked under the same token. Otherwise the
    /// wait has already ended, so the subscription is cancelled at once instead of staying
    /// registered.
    /// </summary>
    internal void Attach(int id, long token, IStockWait subscription)
    {
        Entry e;
        if (entries.TryGetValue(id, out e) && e.waiting && e.token == token)
        {
            if (e.subscriptions == null) e.subscriptions = new List<IStockWait>();
            e.subscriptions.Add(subscription);
            return;
        }
        subscription.Cancel();
    }

    /// <summary>
    /// Empties the heap but keeps every Entry, marking each one unscheduled and not waiting so that
    /// a later Schedule reinserts it.
    /// </summary>
    internal void Clear()
    {
        foreach (var e in entries.Values)
        {
            Cancel(e);
            e.waiting = false;
            e.index = -1;
        }
        heap.Clear();
        serial++;
    }

    /// <summary>
    /// Example: two entries due at 5 with orders 3 and 7 put order 3 first.
    /// </summary>
    private static bool Before(Entry a, Entry b)
    {
        return a.due < b.due || (a.due == b.due && a.order < b.order);
    }

    private void Swap(int a, int b)
    {
        var t = heap[a];
        heap[a] = heap[b];
        heap[b] = t;
        heap[a].index = a;
        heap[b].index = b;
    }

    private void Up(int i)
    {
        while (i > 0)
        {
            var p = (i - 1) / 2;
            if (!Before(heap[i], heap[p])) break;
            Swap(i, p);
            i = p;
        }
    }

    private void Down(int i)
    {
        for (;;)
        {
            var l = i * 2 + 1;
            if (l >= heap.Count) return;
            var s = l;
            var r = l + 1;
            if (r < heap.Count && Before(heap[r], heap[l])) s = r;
            if (!Before(heap[s], heap[i])) return;
            Swap(s, i);
            i = s;
        }
    }

    /// <summary>
    /// An id already in the heap is sifted both up and down, because its new due time may be
    /// earlier or later than before. Earlier subscriptions are cancelled because the new token
    /// makes them stale.
    /// </summary>
    internal void Schedule(int id, long due)
    {
        Entry e;
        if (!entries.TryGetValue(id, out e)) entries[id] = e = new Entry { id = id };
        Cancel(e);
        e.waiting = false;
        e.token = ++serial;
        e.order = serial;
        e.due = due;
        if (e.index < 0)
        {
            e.index = heap.Count;
            heap.Add(e);
            Up(e.index);
        }
        else
        {
            Up(e.index);
            Down(e.index);
        }
    }

    /// <summary>
    /// Moves the last element to the root and sifts it down. The popped entry gets a new token, so
    /// any pending wake for its earlier wait does nothing.
    /// </summary>
    internal bool Take(long now, out int id)
    {
        if (heap.Count == 0 || heap[0].due > now)
        {
            id = 0;
            return false;
        }
        var e = heap[0];
        var last = heap.Count - 1;
        if (last > 0)
        {
            heap[0] = heap[last];
            heap[0].index = 0;
        }
        heap.RemoveAt(last);
        e.index = -1;
        Cancel(e);
        e.waiting = false;
        e.token = ++serial;
        if (heap.Count > 0) Down(0);
        id = e.id;
        return true;
    }

    /// <summary>
    /// The returned token is what callers pass to Watch and Wake. It stays valid until the id is
    /// next scheduled or taken.
    /// </summary>
    internal long Park(int id, long retry)
    {
        Schedule(id, retry);
        var e = entries[id];
        e.waiting = true;
        return e.token;
    }

    internal bool Waiting(int id, long token)
    {
        Entry e;
        return entries.TryGetValue(id, out e) && e.waiting && e.token == token;
    }

    internal void Wake(int id, long token)
    {
        if (Waiting(id, token)) Schedule(id, 0);
    }

    private sealed class Entry
    {
        internal int id;
        internal long due;
        internal long order;
        internal long token;
        internal bool waiting;
        internal List<IStockWait> subscriptions;
        internal int index = -1;
    }
}
