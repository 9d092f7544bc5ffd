/*
 * Builds the list of parameters offered for filtering, limited to the chosen categories. It splits
 * them into parameters every candidate element has a value for and those only some elements have.
 * Each entry is a copy of a snapshot descriptor carrying its own counts, so label changes here
 * leave the snapshot's descriptors untouched. Both lists end sorted by display label, ignoring
 * case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENTANOR.FilterSelectionPlus.Core
{
    public sealed class ParameterCatalog
    {
        public IList<ParameterDescriptor> Common { get; private set; }
        public IList<ParameterDescriptor> Partial { get; private set; }

        /// <summary>
        /// Private, so instances come only from Build.
        /// </summary>
        private ParameterCatalog()
        {
            Common = new List<ParameterDescriptor>();
            Partial = new List<ParameterDescriptor>();
        }

        public static ParameterCatalog Build(
            SelectionSnapshot snapshot,
            IEnumerable<long> selectedCategoryIds)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            // A null or empty category set keeps every record; otherwise only records whose
            // category is in the set are kept.
            HashSet<long> categories = new HashSet<long>(
                selectedCategoryIds ?? new long[0]);
            IList<ElementRecord> records = snapshot.Elements
                .Where(item => categories.Count == 0 || categories.Contains(item.CategoryId))
                .ToList();
            ParameterCatalog catalog = new ParameterCatalog();

            foreach (ParameterDescriptor source in snapshot.Parameters)
            {
                int count = records.Count(item =>
                    item.Values.ContainsKey(source.StableKey) &&
                    item.Values[source.StableKey].Available);
                // A parameter that no remaining record holds an available value for is dropped, so
                // an empty record list gives an empty catalog.
                if (count == 0) continue;

                HashSet<long> observedCategories = new HashSet<long>(
                    records.Where(item => item.Values.ContainsKey(source.StableKey) &&
                        item.Values[source.StableKey].Available)
                        .Select(item => item.CategoryId));
                ParameterDescriptor descriptor = source.CopyForCatalog(
                    count,
                    records.Count,
                    observedCategories);
                if (descriptor.IsCommon) catalog.Common.Add(descriptor);
                else
                {
                    // With 5 records and 3 holding a value, the label gains " (available 3/5)".
                    descriptor.DisplayLabel += " (available " + count + "/" + records.Count + ")";
                    catalog.Partial.Add(descriptor);
                }
            }

            Comparison<ParameterDescriptor> comparison =
                (left, right) => String.Compare(
                    left.DisplayLabel,
                    right.DisplayLabel,
                    StringComparison.CurrentCultureIgnoreCase);
            List<ParameterDescriptor> sortedCommon = catalog.Common.ToList();
            List<ParameterDescriptor> sortedPartial = catalog.Partial.ToList();
            sortedCommon.Sort(comparison);
            sortedPartial.Sort(comparison);
            catalog.Common = sortedCommon;
            catalog.Partial = sortedPartial;
            return catalog;
        }
    }
}
