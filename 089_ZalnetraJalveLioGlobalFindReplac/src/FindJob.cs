/*
 * Collects preview rows for names that match the search text, reading a Revit document in small
 * time-limited slices so the caller can run it repeatedly. Begin fills work queues for subcategory
 * ids, user workset ids, family type names and light groups. It also prepares either a queue of
 * chosen element ids or an iterator over every element and element type. Each Step call drains
 * those queues in a fixed order, then moves through elements. It turns each element into a FindRow
 * through FindApi and keeps the row only if it can be previewed and its name matches. Rows returns
 * the kept results in sorted order, and Dispose releases the collector and iterator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Lighting;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    /// <summary>Bounded iterator/queue state machine that collects preview rows for matching names.</summary>
    internal sealed class FindJob : IDisposable
    {
        private readonly Document document;
        private readonly LiteralReplacement replacement;
        /// <summary>
        /// Keyed by row Key with ordinal comparison, so a later row with the same key overwrites
        /// the earlier one.
        /// </summary>
        private readonly Dictionary<string, FindRow> results = new Dictionary<string, FindRow>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the UniqueIds of elements already described, so an owner reached from several
        /// selected elements is read only once.
        /// </summary>
        private readonly HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<long> categories = new Queue<long>();
        private readonly Queue<int> worksets = new Queue<int>();
        private readonly Queue<string> familyTypes = new Queue<string>();
        private readonly Queue<KeyValuePair<long, string>> lightGroups = new Queue<KeyValuePair<long, string>>();
        private FilteredElementCollector collector;
        private FilteredElementIdIterator iterator;
        /// <summary>
        /// Non-null only when Begin received explicit ids; in that case it replaces the
        /// document-wide iterator as the element source.
        /// </summary>
        private Queue<ElementId> selected;
        /// <summary>
        /// Processed counts element ids taken from the selection or iterator, not queue items;
        /// ReadErrors counts items whose reading threw.
        /// </summary>
        internal int Processed, ReadErrors;

        internal FindJob(Document doc, FindSettings settings)
        {
            document = doc;
            replacement = new LiteralReplacement(settings);
        }

        /// <summary>
        /// Begin must run before Step, because Step uses the iterator whenever no selection was
        /// given.
        /// </summary>
        internal void Begin(IEnumerable<ElementId> ids)
        {
            // With explicit ids the method returns here, so no subcategories, worksets, family
            // types or light groups are queued; only the named owners of the selection are read.
            if (ids != null)
            {
                selected = new Queue<ElementId>(ids);
                return;
            }
            collector = new FilteredElementCollector(document);
            // Combining the type filter and the non-type filter with OR lets the collector take
            // every element, both instances and types.
            collector.WherePasses(new LogicalOrFilter(
                new ElementIsElementTypeFilter(false),
                new ElementIsElementTypeFilter(true)));
            iterator = collector.GetElementIdIterator();
            iterator.Reset();
            // Walks subcategories only under categories whose FindApi.Number value is negative.
            foreach (Category c in document.Settings.Categories)
                if (FindApi.Number(c.Id) < 0)
                    QueueChildren(c);
            // Worksets are queued only for workshared documents, and only user worksets are
            // included.
            if (document.IsWorkshared)
                using (FilteredWorksetCollector user = new FilteredWorksetCollector(document)
                    .OfKind(WorksetKind.UserWorkset))
                    foreach (Workset w in user.ToWorksets())
                        worksets.Enqueue(w.Id.IntegerValue);
            // Family documents queue their type names. Project documents queue light groups
            // instead, and a failure while reading light groups is counted in ReadErrors rather
            // than thrown.
            if (document.IsFamilyDocument)
            {
                foreach (FamilyType t in document.FamilyManager.Types)
                    familyTypes.Enqueue(t.Name);
            }
            else try
            {
                // Only the id and name are copied into the queue, so each LightGroup can be
                // disposed immediately.
                using (LightGroupManager manager = LightGroupManager.GetLightGroupManager(document))
                    foreach (LightGroup group in manager.GetGroups())
                        using (group)
                            lightGroups.Enqueue(new KeyValuePair<long, string>(
                                FindApi.Number(group.Id), group.Name));
            }
            catch { ReadErrors++; }
        }

        /// <summary>
        /// Depth-first recursion. It queues each subcategory at any depth whose number is positive,
        /// and it still descends into the children of subcategories it skips.
        /// </summary>
        private void QueueChildren(Category parent)
        {
            foreach (Category child in parent.SubCategories)
            {
                if (FindApi.Number(child.Id) > 0)
                    categories.Enqueue(FindApi.Number(child.Id));
                QueueChildren(child);
            }
        }

        /// <summary>
        /// Drops null rows, rows that cannot be previewed, and rows whose current name does not
        /// match. Each remaining row gets its proposed name and is stored under its Key.
        /// </summary>
        private void Add(FindRow row)
        {
            if (row == null || !row.CanPreview || !replacement.Matches(row.Old))
                return;
            row.Proposed = replacement.Replace(row.Old);
            results[row.Key] = row;
        }

        /// <summary>One bounded slice of work; returns true once everything has been read.</summary>
        internal bool Step()
        {
            Stopwatch timer = Stopwatch.StartNew();
            int count = 0;
            // Each call handles at least one item, then stops after 32 items or once 20 ms have
            // passed. For example, if the first item takes 25 ms, the loop exits after that single
            // item and returns false.
            while (count < 32 && (count == 0 || timer.ElapsedMilliseconds < 20))
            {
                count++;
                // Sources are drained strictly in this order: subcategories, worksets, family
                // types, light groups, then elements. An exception on one item is counted, and the
                // loop moves on to the next item.
                if (categories.Count > 0)
                {
                    try { ReadCategory(categories.Dequeue()); } catch { ReadErrors++; }
                }
                else if (worksets.Count > 0)
                {
                    try { ReadWorkset(worksets.Dequeue()); } catch { ReadErrors++; }
                }
                else if (familyTypes.Count > 0)
                {
                    try { ReadFamilyType(familyTypes.Dequeue()); } catch { ReadErrors++; }
                }
                else if (lightGroups.Count > 0)
                {
                    KeyValuePair<long, string> group = lightGroups.Dequeue();
                    Add(new FindRow { Key = "light-group:" + group.Key,
                        Group = FindGroups.Systems, Category = "Light Groups",
                        NameKind = "Element name", Location = "Rendering light group",
                        Owner = group.Value, Old = group.Value, ElementId = group.Key,
                        Target = FindTarget.LightGroupName, Editable = true });
                }
                else
                {
                    ElementId id;
                    if (selected != null)
                    {
                        // Returns true only when every queue is empty and the element source is
                        // also exhausted.
                        if (selected.Count == 0) return true;
                        id = selected.Dequeue();
                    }
                    else
                    {
                        if (!iterator.MoveNext()) return true;
                        id = iterator.Current;
                    }
                    Processed++;
                    try 
                    {
                        Element element = document.GetElement(id);
                        // A missing element still counts toward Processed and toward the 32-item
                        // limit of the slice.
                        if (element == null)
                            continue;
                        // A full scan describes each element itself. A selection instead describes
                        // the named owners that FindApi finds for each picked element.
                        if (selected == null)
                            ReadElement(element);
                        else foreach (Element owner in FindApi.NamedOwners(element))
                            ReadElement(owner);
                    }
                    catch { ReadErrors++; }
                }
            }
            return false;
        }

        private void ReadElement(Element element)
        {
            // The visited check runs before describing, so a repeated element is never passed to
            // FindApi.Describe again.
            if (visited.Add(element.UniqueId)) Add(FindApi.Describe(element));
        }

        /// <summary>
        /// Keeps only subcategories that resolve to a category with a parent, and to an element
        /// that is not a GraphicsStyle and whose name equals the category name. Subcategories of
        /// the lines category are listed as Line Styles.
        /// </summary>
        private void ReadCategory(long id)
        {
            Category category = Category.GetCategory(document, FindApi.Id(id));
            Element element = document.GetElement(FindApi.Id(id));
            if (category == null || category.Parent == null || element == null ||
                element is GraphicsStyle || element.Name != category.Name)
                return;
            Add(new FindRow { Key = "category:" + id, Group = FindGroups.Graphics,
                Category = FindApi.CategoryIs(category.Parent, BuiltInCategory.OST_Lines) ?
                    "Line Styles" : "Subcategories", NameKind = "Element name",
                Location = "Subcategory of " + category.Parent.Name,
                Owner = category.Parent.Name, Old = category.Name, ElementId = id,
                UniqueId = element.UniqueId, Target = FindTarget.CategoryName, Editable = true });
        }

        private void ReadWorkset(int id)
        {
            // The workset is looked up again by id when the step runs, and it is skipped if it no
            // longer exists or is no longer a user workset.
            Workset workset = document.GetWorksetTable().GetWorkset(new WorksetId(id));
            if (workset == null || workset.Kind != WorksetKind.UserWorkset)
                return;
            Add(new FindRow { Key = "workset:" + id, Group = FindGroups.Organization,
                Category = "Worksets", NameKind = "Element name", Location = "User workset",
                Owner = workset.Name, Old = workset.Name, ElementId = id,
                Target = FindTarget.WorksetName, Editable = true });
        }

        /// <summary>
        /// Files the type under the group that FindApi derives from the owning family's category,
        /// and adds nothing when no group is returned. UniqueId carries the type name here, and the
        /// row is editable only while the family manager has a current type.
        /// </summary>
        private void ReadFamilyType(string name)
        {
            Family family = document.OwnerFamily;
            Category category = family == null ? null : family.FamilyCategory;
            string group = FindApi.CategoryGroup(category);
            if (group == null)
                return;
            Add(new FindRow { Key = "family-type:" + name, Group = group,
                Category = category.Name, NameKind = "Type name",
                Location = "Current family document",
                Owner = family.Name, Old = name, UniqueId = name,
                Target = FindTarget.FamilyTypeName,
                Editable = document.FamilyManager.CurrentType != null });
        }

        internal System.Collections.Generic.List<FindRow> Rows
        {
            get
            {
                // The filter applies to every row at once, so the whole list is empty while the
                // document is read-only. Ties on group, category, name kind and old name are
                // settled by Key, which keeps the order stable.
                return results.Values.Where(r => !document.IsReadOnly && r.CanPreview)
                    .OrderBy(r => r.Group, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(r => r.Category, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(r => r.NameKind, StringComparer.Ordinal)
                    .ThenBy(r => r.Old, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(r => r.Key, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>
        /// Sets the fields to null after disposing them, so repeated calls do nothing more.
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
