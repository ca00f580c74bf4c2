/*
 * Keeps per-item lists of jobs parked in a WorkQueue until stock of that item rises or falls.
 * Watch registers a waiter only for a job still waiting under its token, and attaches it to the
 * queue so that rescheduling the job removes the waiter from its list. Notify wakes waiters oldest
 * first.
 */
using System;
using System.Collections.Generic;

namespace lordaTix;

internal sealed class StockSignals
{
    private readonly Dictionary<int, LinkedList<Waiter>> gains = new Dictionary<int, LinkedList<Waiter>>();
    private readonly Dictionary<int, LinkedList<Waiter>> losses = new Dictionary<int, LinkedList<Waiter>>();

    internal void Watch(int item, bool gain, WorkQueue queue, int id, long token, long amount = 1L)
    {
        if (!queue.Waiting(id, token)) return;
        var set = gain ? gains : losses;
        LinkedList<Waiter> list;
        if (!set.TryGetValue(item, out list)) set[item] = list = new LinkedList<Waiter>();
        var w = new Waiter { queue = queue, id = id, token = token, amount = Math.Max(1L, amount) };
        w.node = list.AddLast(w);
        queue.Attach(id, token, w);
    }

    /// <summary>
    /// Each front waiter is removed whether it is live or stale, and only live ones use up the
    /// notified amount. Example: an amount of 5 with waiters of 2, 4 and 1 wakes the first two and
    /// leaves the third.
    /// </summary>
    internal void Notify(int item, bool gain, long amount = 1L)
    {
        if (amount <= 0L) return;
        LinkedList<Waiter> list;
        var set = gain ? gains : losses;
        if (!set.TryGetValue(item, out list)) return;
        while (list.First != null)
        {
            var w = list.First.Value;
            w.Cancel();
            if (w.queue.Waiting(w.id, w.token))
            {
                amount -= Math.Min(amount, w.amount);
                w.queue.Wake(w.id, w.token);
                if (amount <= 0L) break;
            }
        }
    }

    private sealed class Waiter : IStockWait
    {
        internal WorkQueue queue;
        internal int id;
        internal long token;
        internal long amount;
        internal LinkedListNode<Waiter> node;

        public void Cancel()
        {
            if (node != null && node.List != null) node.List.Remove(node);
            node = null;
        }
    }
}
