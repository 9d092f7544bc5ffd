/*
 * Caches lookups for one batch pass so they are not rebuilt for every item. It keeps three lazily
 * built maps: instances already produced from each source, one representative item per assembly
 * group, and the first owned part of each independent family. It also keeps a reuse cache of
 * prototype shapes that is limited by both entry count and total weight. Clear drops the maps and
 * only marks the shapes as stale; the shapes are disposed on the next Reference or
 * ReleaseInvalidated call. Record patches whichever maps are already built after an item is
 * converted, so later lookups in the same pass see it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.InPlaceFamilies {
    internal sealed class ReFamilyPassCache {
        Dictionary<string, List<string>> owned;
        List<BatchItem> assemblies;
        Dictionary<string, string> independent;
        /// <summary>
        /// Set by Clear so that cached shapes can be disposed later, on the next Reference, rather
        /// than at the moment of clearing.
        /// </summary>
        bool invalidated;
        /// <summary>
        /// Holds at most 32 prototypes and 50000 weight units, where weight is counted as faces
        /// plus edges plus anchor points.
        /// </summary>
        readonly ReFamilyPrototypeCache<Shape> shapes =
            new ReFamilyPrototypeCache<Shape>(32, 50000);
        internal void Clear() {
            owned = null;
            assemblies = null;
            independent = null;
            invalidated = true;
        }

        internal void ReleaseInvalidated() {
            if (!invalidated) return;
            shapes.Clear();
            invalidated = false;
        }

        /// <summary>
        /// Source is nulled before caching, so a cached prototype never carries its source. For
        /// example, two parts with 6 faces, 12 edges and 2 anchor points each weigh 40. The read
        /// and hit counters are cumulative since the shapes were last cleared.
        /// </summary>
        internal ReFamilyPrototypeCache<Shape>.Lease Reference(string key,
            Func<Shape> read, AuditReport report) {
            ReleaseInvalidated();
            ReFamilyPrototypeCache<Shape>.Lease lease = shapes.Acquire(key,
                () => { Shape shape = read(); shape.Source = null; return
                    shape; }, shape => shape.Parts.Sum(p => p.Solid.Faces.Size
                    + p.Solid.Edges.Size + p.AnchorPoints.Count));
            report.Messages.Add("Prototype reuse | reads: " +
                shapes.Reads + " | hits: " + shapes.Hits);
            return lease;
        }
        /// <summary>
        /// Excludes Independent items, group numbers of zero or less, and empty targets. From each
        /// group it keeps the first item whose target resolves to a FamilyInstance; a group with no
        /// such item is dropped.
        /// </summary>
        internal List<BatchItem> Assemblies(Document doc, ReFamilyRun run) {
            if (assemblies == null) assemblies = run.Data.Items.Where(
                i => i.Mode != "Independent" && i.Group > 0 &&
                !string.IsNullOrEmpty(i.Target)).GroupBy(i => i.Group)
                .Select(g => g.FirstOrDefault(i => doc.GetElement(
                i.Target) is FamilyInstance)).Where(i => i != null).ToList();
            return assemblies;
        }
        internal List<FamilyInstance> Independent(Document doc,
            ReFamilyRun run) {
            // Keyed by family UniqueId, so each family contributes only one part, however many
            // part targets point to it.
            if (independent == null) {
                independent = new Dictionary<string, string>();
                foreach (string uid in run.Data.Items.Where(i => i.Mode ==
                    "Independent").SelectMany(i => i.PartTargets).Distinct())
                    AddPart(doc, uid);
            }
            // Ids are resolved again on every call, and the results are filtered through
            // ReFamilyIndependent.Owned, so parts deleted since the map was built do not appear.
            return independent.Values.Select(uid => doc.GetElement(uid) as
                FamilyInstance).Where(ReFamilyIndependent.Owned).ToList();
        }
        /// <summary>
        /// The first part seen for a family wins; later parts of the same family are ignored.
        /// </summary>
        void AddPart(Document doc, string uid) {
            FamilyInstance part = doc.GetElement(uid) as FamilyInstance;
            if (ReFamilyIndependent.Owned(part) &&
                !independent.ContainsKey(part.Symbol.Family.UniqueId))
                independent.Add(part.Symbol.Family.UniqueId, uid);
        }
        internal List<FamilyInstance> Find(Document doc, string source) {
            // Built once per pass from every owned or independently owned instance in the
            // document, grouped by provenance. Instances with an empty provenance are left out.
            if (owned == null) owned = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance)).
                Cast<FamilyInstance>().Where(i => ReFamilyEngine.IsOwned(i) ||
                ReFamilyIndependent.Owned(i)).GroupBy(
                ReFamilyEngine.Provenance).Where(g => !string.IsNullOrEmpty(
                g.Key)).ToDictionary(g => g.Key, g => g.Select(
                i => i.UniqueId).ToList());
            List<string> ids;
            // An unknown source gives an empty list, and ids that no longer resolve are skipped.
            return !owned.TryGetValue(source, out ids) ? new
                List<FamilyInstance>() : ids.Select(uid => doc.GetElement(
                uid) as FamilyInstance).Where(i => i != null).ToList();
        }
        /// <summary>
        /// Maps that are still null are left alone, because their first use will build them from
        /// the document, which by then holds this item. An existing entry for the source is
        /// replaced, not merged. An assembly item is added only when its group has no
        /// representative yet.
        /// </summary>
        internal void Record(Document doc, BatchItem item) {
            if (owned != null) owned[item.Source] = item.Mode == "Independent" ?
                new List<string>(item.PartTargets) : new List<string> {
                item.Target };
            if (item.Mode == "Independent") {
                if (independent != null) foreach (string uid in
                    item.PartTargets) AddPart(doc, uid);
            } else if (assemblies != null && !assemblies.Any(i => i.Group ==
                item.Group)) assemblies.Add(item);
        }
    }

    /// <summary>
    /// Least-recently-used cache. The front of the list is the newest entry, and the tail is
    /// evicted first.
    /// </summary>
    internal sealed class ReFamilyPrototypeCache<T> where T : class,
        IDisposable {
        readonly int limit;
        readonly int budget;
        int cost;
        internal int Hits;
        internal int Reads;
        readonly Dictionary<string, LinkedListNode<Entry>> entries =
            new Dictionary<string, LinkedListNode<Entry>>();
        readonly LinkedList<Entry> recent = new LinkedList<Entry>();

        /// <summary>
        /// Both limits must be at least 1. This guarantees that the eviction loop in Acquire can
        /// always make room.
        /// </summary>
        internal ReFamilyPrototypeCache(int count, int weight) {
            if (count < 1 || weight < 1)
                throw new ArgumentOutOfRangeException();
            limit = count;
            budget = weight;
        }

        internal Lease Acquire(string key, Func<T> read,
            Func<T, int> weight) {
            LinkedListNode<Entry> node;
            // On a hit, the entry moves to the front and is returned in a lease that does not own
            // it, so disposing the lease leaves the cached value alone.
            if (entries.TryGetValue(key, out node)) {
                recent.Remove(node);
                recent.AddFirst(node);
                ++Hits;
                return new Lease(node.Value.Value, false);
            }
            T value = read();
            ++Reads;
            int size;
            // Weight is clamped to at least 1. If weighing throws, the freshly read value is
            // disposed before the exception is rethrown.
            try { size = Math.Max(1, weight(value)); } catch {
                value.Dispose();
                throw;
            }
            // A value heavier than the whole budget is never cached. Its lease owns the value and
            // disposes it.
            if (size > budget) return new Lease(value, true);
            // The check is written as budget - size rather than cost + size, which avoids
            // overflow. For example, with budget 50000, cost 49990 and size 20, entries are
            // evicted until cost is at most 49980.
            while (entries.Count >= limit || cost > budget - size) {
                Entry last = recent.Last.Value;
                entries.Remove(last.Key);
                recent.RemoveLast();
                cost -= last.Cost;
                last.Value.Dispose();
            }
            node = recent.AddFirst(new Entry { Key = key, Value = value,
                Cost = size });
            entries.Add(key, node);
            cost += size;
            return new Lease(value, false);
        }

        /// <summary>
        /// Values already handed out through leases that do not own them are disposed here as well,
        /// so they must not be used after a Clear.
        /// </summary>
        internal void Clear() {
            foreach (Entry e in recent) e.Value.Dispose();
            recent.Clear();
            entries.Clear();
            cost = 0;
            Hits = Reads = 0;
        }

        internal sealed class Lease : IDisposable {
            internal readonly T Value;
            readonly bool owned;
            bool disposed;
            internal Lease(T value, bool dispose) {
                Value = value;
                owned = dispose;
            }
            /// <summary>
            /// A second Dispose call does nothing.
            /// </summary>
            public void Dispose() {
                if (!disposed && owned) Value.Dispose();
                disposed = true;
            }
        }

        sealed class Entry {
            internal string Key;
            internal T Value;
            internal int Cost;
        }
    }
}
