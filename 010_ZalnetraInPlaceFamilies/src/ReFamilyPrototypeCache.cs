/*
 * Caches disposable values by string key, limited both by entry count and by total weight, and
 * evicts the least recently used entry first. A dictionary finds each node in a linked list whose
 * front holds the most recent use. Acquire moves a hit to the front, or reads a miss, weighs it
 * and inserts it there after making room. Callers get a Lease, which disposes the value only when
 * the cache did not keep it.
 */
using System;
using System.Collections.Generic;

namespace Zalnetra.InPlaceFamilies
{
    internal sealed class ReFamilyPrototypeCache<T> where T : class, IDisposable
    {
        private readonly int limit;
        private readonly int budget;
        private int cost;
        internal int Hits;
        internal int Reads;
        private readonly Dictionary<string, LinkedListNode<Entry>> entries =
            new Dictionary<string, LinkedListNode<Entry>>();
        private readonly LinkedList<Entry> recent = new LinkedList<Entry>();

        /// <summary>
        /// Both limits must be at least 1: count caps the number of entries and weight caps the
        /// summed entry costs.
        /// </summary>
        internal ReFamilyPrototypeCache(int count, int weight)
        {
            if (count < 1 || weight < 1)
            {
                throw new ArgumentOutOfRangeException();
            }

            limit = count;
            budget = weight;
        }

        internal Lease Acquire(string key, Func<T> read, Func<T, int> weight)
        {
            LinkedListNode<Entry> node;
            if (entries.TryGetValue(key, out node))
            {
                recent.Remove(node);
                recent.AddFirst(node);
                Hits++;
                return new Lease(node.Value.Value, false);
            }

            T value = read();
            Reads++;
            int size;
            try
            {
                // Weights below 1 count as 1, so every entry adds to cost. If the weight callback
                // throws, the value just read is disposed before the exception escapes.
                size = Math.Max(1, weight(value));
            }
            catch
            {
                value.Dispose();
                throw;
            }

            // A value heavier than the whole budget is never cached, so its lease owns it and
            // disposes it.
            if (size > budget)
            {
                return new Lease(value, true);
            }

            // Evicts from the back until there is both a free entry slot and room for size.
            // Writing budget - size cannot overflow because size ≤ budget here. Example: budget
            // 10, cost 7 and size 4 give 7 > 6, so the oldest entry is removed.
            while (entries.Count >= limit || cost > budget - size)
            {
                Entry oldest = recent.Last.Value;
                entries.Remove(oldest.Key);
                recent.RemoveLast();
                cost -= oldest.Cost;
                oldest.Value.Dispose();
            }

            node = recent.AddFirst(new Entry { Key = key, Value = value, Cost = size });
            entries.Add(key, node);
            cost += size;
            return new Lease(value, false);
        }

        /// <summary>
        /// Disposes each cached value, empties both structures, and resets cost and the hit and
        /// read counters.
        /// </summary>
        internal void Clear()
        {
            foreach (Entry entry in recent)
            {
                entry.Value.Dispose();
            }

            recent.Clear();
            entries.Clear();
            cost = 0;
            Hits = Reads = 0;
        }

        internal sealed class Lease : IDisposable
        {
            internal readonly T Value;
            private readonly bool owned;
            private bool disposed;

            internal Lease(T value, bool dispose)
            {
                Value = value;
                owned = dispose;
            }

            /// <summary>
            /// Repeat calls do nothing, and only an owned value is ever disposed.
            /// </summary>
            public void Dispose()
            {
                if (!disposed && owned)
                {
                    Value.Dispose();
                }

                disposed = true;
            }
        }

        private sealed class Entry
        {
            internal string Key;
            internal T Value;
            internal int Cost;
        }
    }
}
