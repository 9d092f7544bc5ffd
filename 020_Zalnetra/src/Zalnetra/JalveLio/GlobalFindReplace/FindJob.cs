/*
 * Collects names in a Revit document that match the find text, pairs each with its proposed
 * replacement, and does the work in small time-boxed batches. Begin either takes explicit element
 * ids or opens a collector over every element and element type. A full scan also queues
 * subcategory ids, user workset ids, and family type names in family documents or light groups
 * otherwise. Each Step drains those side queues first, in that order, and then reads elements.
 * Every candidate passes through Add, which keeps only previewable matching rows, keyed by Key.
 * Rows returns the kept results sorted, and DisposeNative frees the collector and iterator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Lighting;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal sealed class FindJob : IDisposable
    {
        readonly Document document;
        private readonly LiteralReplacement replacement;
        /// <summary>
        /// Keyed by FindRow.Key with ordinal comparison; a later row with the same key overwrites
        /// the earlier one.
        /// </summary>
        private readonly Dictionary<string, FindRow> results = new Dictionary<string, FindRow>(StringComparer.Ordinal);
        /// <summary>
        /// UniqueIds already described, so an element reached more than once, for example as the
        /// owner of several picked elements, yields only one row.
        /// </summary>
        private readonly HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<long> categories = new Queue<long>();
        private readonly Queue<int> worksets = new Queue<int>();
        private readonly Queue<string> familyTypes = new Queue<string>();
        /// <summary>
        /// Light group id and name pairs, copied in Begin while the manager and each group are
        /// still open.
        /// </summary>
        private readonly Queue<KeyValuePair<long, string>> lightGroups = new Queue<KeyValuePair<long, string>>();
        private FilteredElementCollector collector;
        private FilteredElementIdIterator iterator;
        /// <summary>
        /// Non-null only when Begin received explicit ids; Step then reads from this queue instead
        /// of the iterator.
        /// </summary>
        private Queue<ElementId> selected;
        /// <summary>
        /// Counts element ids taken from the queue or the iterator, including ids that no longer
        /// resolve; side-queue items are not counted.
        /// </summary>
        internal int Processed;
        /// <summary>
        /// Counts reads that threw; these failures are swallowed so one bad item does not end the
        /// scan.
        /// </summary>
        internal int ReadErrors;

        internal List<FindRow> Rows
        {
            get
            {
                // Rebuilt on every access. It returns nothing for a read-only document; otherwise
                // the last sort key, Key, breaks ties so the order stays stable.
                return results.Values.Where(r => !document.IsReadOnly && r.CanPreview)
                    .OrderBy(r => r.Group, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(r => r.Category, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(r => r.NameKind, StringComparer.Ordinal)
                    .ThenBy(r => r.Old, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(r => r.Key, StringComparer.Ordinal)
                    .ToList();
            }
        }

        internal FindJob(Document doc, FindSettings settings)
        {
            document = doc;
            replacement = new LiteralReplacement(settings);
        }

        internal void Begin(IEnumerable<ElementId> ids)
        {
            // With explicit ids, Begin returns at once, so no categories, worksets, family types
            // or light groups are queued.
            if (ids != null)
            {
                selected = new Queue<ElementId>(ids);
                return;
            }
            collector = new FilteredElementCollector(document);
            // ORing the element-type filter with its inverse passes every element, because a
            // collector must have a filter applied before it can be iterated.
            collector.WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(false), new ElementIsElementTypeFilter(true)));
            iterator = collector.GetElementIdIterator();
            iterator.Reset();
            // Only top-level categories whose id number is negative are walked for subcategories.
            foreach (Category category in document.Settings.Categories)
                if (FindApi.Number(category.Id) < 0)
                    QueueChildren(category);
            if (document.IsWorkshared)
                using (var worksetCollector = new FilteredWorksetCollector(document).OfKind(WorksetKind.UserWorkset))
                    foreach (Workset workset in worksetCollector.ToWorksets())
                        worksets.Enqueue(workset.Id.IntegerValue);
            // Family documents queue their type names, and other documents queue light groups. A
            // failure while reading light groups adds one read error and keeps whatever was queued
            // before it.
            if (document.IsFamilyDocument)
            {
                foreach (FamilyType type in document.FamilyManager.Types)
                    familyTypes.Enqueue(type.Name);
            }
            else
                try
                {
                    using (var manager = LightGroupManager.GetLightGroupManager(document))
                        foreach (var group in manager.GetGroups())
                            using (group)
                                lightGroups.Enqueue(new KeyValuePair<long, string>(FindApi.Number(group.Id), group.Name));
                }
                catch { ReadErrors++; }
        }

        private void QueueChildren(Category parent)
        {
            // Recurses through every level of subcategories but queues only those with a positive
            // id number.
            foreach (Category child in parent.SubCategories)
            {
                if (FindApi.Number(child.Id) > 0)
                    categories.Enqueue(FindApi.Number(child.Id));
                QueueChildren(child);
            }
        }

        private void Add(FindRow row)
        {
            // Null rows, rows that cannot preview, and rows whose old name has no match are
            // dropped before any replacement is computed.
            if (row == null || !row.CanPreview || !replacement.Matches(row.Old))
                return;
            row.Proposed = replacement.Replace(row.Old);
            results[row.Key] = row;
        }

        internal bool Step()
        {
            Stopwatch timer = Stopwatch.StartNew();
            // Each call reads at most 32 items and stops early once 20 ms have passed, but it
            // always reads at least one. Example: at 8 ms per read, the checks pass at 8 and 16 ms
            // and fail at 24 ms, so the call makes three reads.
            for (int read = 0; read < 32 && (read == 0 || timer.ElapsedMilliseconds < 20); read++)
            {
                if (categories.Count > 0)
                {
                    try { ReadCategory(categories.Dequeue()); }
                    catch { ReadErrors++; }
                    // Each side-queue item uses one slot of the batch, and elements are not read
                    // until all four side queues are empty.
                    continue;
                }
                if (worksets.Count > 0)
                {
                    try { ReadWorkset(worksets.Dequeue()); }
                    catch { ReadErrors++; }
                    continue;
                }
                if (familyTypes.Count > 0)
                {
                    try { ReadFamilyType(familyTypes.Dequeue()); }
                    catch { ReadErrors++; }
                    continue;
                }
                if (lightGroups.Count > 0)
                {
                    KeyValuePair<long, string> group = lightGroups.Dequeue();
                    Add(new FindRow
                    {
                        // A rename carries the stable Id, not the old name.
                        Key = "light-group:" + group.Key, Group = FindGroups.Systems, Category = "Light Groups",
                        NameKind = "Element name", Location = "Rendering light group", Owner = group.Value,
                        Old = group.Value, ElementId = group.Key, Target = FindTarget.LightGroupName,
                        Editable = true
                    });
                    continue;
                }
                ElementId id;
                if (selected != null)
                {
                    // Returning true signals that the scan is finished.
                    if (selected.Count == 0)
                        return true;
                    id = selected.Dequeue();
                }
                else
                {
                    if (!iterator.MoveNext())
                        return true;
                    id = iterator.Current;
                }
                Processed++;
                try
                {
                    Element element = document.GetElement(id);
                    if (element == null)
                        continue;
                    // A full scan describes each element directly; a picked element is first
                    // mapped through FindApi.NamedOwners, and each owner is described.
                    if (selected == null)
                        ReadElement(element);
                    else
                        foreach (Element owner in FindApi.NamedOwners(element))
                            ReadElement(owner);
                }
                catch { ReadErrors++; }
            }
            // False only means the batch limit was reached; the next call may find nothing left
            // and return true.
            return false;
        }

        private void ReadElement(Element element)
        {
            // HashSet.Add returns false for a UniqueId already seen, so each element is described
            // at most once per job.
            if (!visited.Add(element.UniqueId))
                return;
            Add(FindApi.Describe(element));
        }

        private void ReadCategory(long id)
        {
            Category category = Category.GetCategory(document, FindApi.Id(id));
            Element owner = document.GetElement(FindApi.Id(id));
            // Skips top-level categories, categories with no backing element, categories backed by
            // a GraphicsStyle, and those whose element name differs from the category name.
            if (category == null || category.Parent == null || owner == null || owner is GraphicsStyle || owner.Name != category.Name)
                return;
            Add(new FindRow
            {
                // Id-keyed: Old carries the read-time name.
                Key = "category:" + id, Group = FindGroups.Graphics,
                Category = FindApi.CategoryIs(category.Parent, BuiltInCategory.OST_Lines) ? "Line Styles" : "Subcategories",
                NameKind = "Element name", Location = "Subcategory of " + category.Parent.Name,
                Owner = category.Parent.Name, Old = category.Name, ElementId = id, UniqueId = owner.UniqueId,
                Target = FindTarget.CategoryName, Editable = true
            });
        }

        private void ReadWorkset(int id)
        {
            Workset workset = document.GetWorksetTable().GetWorkset(new WorksetId(id));
            // The workset is looked up again here, and it is skipped if it is gone or no longer a
            // user workset.
            if (workset == null || workset.Kind != WorksetKind.UserWorkset)
                return;
            Add(new FindRow
            {
                Key = "workset:" + id, Group = FindGroups.Organization, Category = "Worksets",
                NameKind = "Element name", Location = "User workset", Owner = workset.Name, Old = workset.Name,
                ElementId = id, Target = FindTarget.WorksetName, Editable = true
            });
        }

        private void ReadFamilyType(string name)
        {
            Family family = document.OwnerFamily;
            Category category = family == null ? null : family.FamilyCategory;
            string group = FindApi.CategoryGroup(category);
            // When the family category has no group, no family type row is added.
            if (group == null)
                return;
            Add(new FindRow
            {
                Key = "family-type:" + name, Group = group, Category = category.Name, NameKind = "Type name",
                Location = "Current family document", Owner = family.Name, Old = name, UniqueId = name,
                Target = FindTarget.FamilyTypeName, Editable = document.FamilyManager.CurrentType != null
            });
        }

        /// <summary>
        /// Each field is nulled after disposal, so a repeated call does nothing.
        /// </summary>
        internal void DisposeNative()
        {
            if (iterator != null)
            {
                iterator.Dispose();
                iterator = null;
            }
            if (collector != null)
            {
                collector.Dispose();
                collector = null;
            }
        }

        public void Dispose()
        {
            DisposeNative();
        }
    }
}
