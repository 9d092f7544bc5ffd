/*
 * Builds the list of insertable naming tokens offered for a set of sheets in a Revit document. The
 * service gathers common fields, fixed separator text, sheet parameters, project information
 * parameters and title block parameters into one catalog. Each option carries the text to insert
 * into a template and how many of the scoped sheets expose it. Catalogs are cached through
 * SmartExporterDocumentCache under the selected id list, and the finished catalog hands out
 * options per source, sorted by display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// One picker entry: AvailableCount out of ScopeCount tells how many scoped sheets have this
    /// value, and null strings are stored as empty.
    /// </summary>
    internal sealed class NamingTokenOption
    {
        public NamingTokenOption(NamingTokenSource source, string displayName, string insertText, int availableCount, int scopeCount)
        {
            Source = source;
            DisplayName = displayName ?? string.Empty;
            InsertText = insertText ?? string.Empty;
            AvailableCount = availableCount;
            ScopeCount = scopeCount;
        }

        public NamingTokenSource Source { get; private set; }
        public string DisplayName { get; private set; }
        public string InsertText { get; private set; }
        public int AvailableCount { get; private set; }
        public int ScopeCount { get; private set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>
    /// Holds the options of every source in one flat list; SheetScopeCount is the number of usable
    /// sheets left after filtering the selection.
    /// </summary>
    internal sealed class NamingTokenCatalog
    {
        public NamingTokenCatalog()
        {
            Options = new List<NamingTokenOption>();
        }

        public List<NamingTokenOption> Options { get; private set; }
        public int SheetScopeCount { get; set; }
        public bool UsesRepresentativeSheetBecauseNoneSelected { get; set; }

        /// <summary>
        /// Filters to one source and sorts case-insensitively in the current culture, returning a
        /// new list on each call, so editing it leaves Options untouched.
        /// </summary>
        public IList<NamingTokenOption> GetOptions(NamingTokenSource source)
        {
            return Options
                .Where(delegate(NamingTokenOption option) { return option.Source == source; })
                .OrderBy(delegate(NamingTokenOption option) { return option.DisplayName; }, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    internal sealed class NamingTokenCatalogService
    {
        public NamingTokenCatalog Build(Document document, IList<ElementId> selectedSheetIds)
        {
            return Build(document, selectedSheetIds, null);
        }

        /// <summary>
        /// A supplied cache is reused only when it matches this document; otherwise a new cache is
        /// made for this call.
        /// </summary>
        public NamingTokenCatalog Build(Document document, IList<ElementId> selectedSheetIds, SmartExporterDocumentCache documentCache)
        {
            if (document == null) throw new ArgumentNullException("document");
            SmartExporterDocumentCache cache = documentCache != null && documentCache.Matches(document)
                ? documentCache
                : new SmartExporterDocumentCache(document);

            NamingTokenCatalog cached;
            // The lookup and the store at the end both use the raw id list as given, before nulls,
            // duplicates and non-sheets are removed.
            if (cache.TryGetNamingCatalog(selectedSheetIds, out cached))
            {
                return cached;
            }

            NamingTokenCatalog catalog = new NamingTokenCatalog();
            // Null ids, duplicate ids, ids that are not sheets and placeholder sheets are dropped,
            // and a null list gives an empty scope; for example ids of two sheets with one
            // repeated give a scope of 2.
            List<ViewSheet> selectedSheets = (selectedSheetIds ?? new List<ElementId>())
                .Where(delegate(ElementId id) { return id != null; })
                .Distinct()
                .Select(delegate(ElementId id) { return document.GetElement(id) as ViewSheet; })
                .Where(delegate(ViewSheet sheet) { return sheet != null && !sheet.IsPlaceholder; })
                .ToList();

            catalog.SheetScopeCount = selectedSheets.Count;

            // Options are appended source by source; their order in Options does not matter,
            // because GetOptions sorts.
            AddCommonFields(catalog, selectedSheets.Count);
            AddFixedText(catalog);
            AddParameterOptions(catalog, NamingTokenSource.SheetParameters, "Sheet", selectedSheets, delegate(ViewSheet sheet)
            {
                return GetParameterNames(sheet);
            });
            AddProjectInformationOptions(catalog, document);
            AddParameterOptions(catalog, NamingTokenSource.TitleBlockParameters, "TitleBlock", selectedSheets, delegate(ViewSheet sheet)
            {
                // Only the first title block the cache returns for a sheet is read; a sheet
                // without one adds no names but still counts toward the scope.
                FamilyInstance titleblock = cache.GetFirstTitleBlock(sheet);
                if (titleblock != null)
                {
                    return GetParameterNames(titleblock);
                }

                return new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            });

            cache.StoreNamingCatalog(selectedSheetIds, catalog);
            return catalog;
        }

        private static void AddCommonFields(NamingTokenCatalog catalog, int scopeCount)
        {
            // Common fields are counted as available on every scoped sheet, so both counts equal
            // the scope size; with no usable sheets both are 0.
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.CommonFields, "Project Number", "{ProjectNumber}", scopeCount, scopeCount));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.CommonFields, "Project Name", "{ProjectName}", scopeCount, scopeCount));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.CommonFields, "Sheet Number", "{SheetNumber}", scopeCount, scopeCount));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.CommonFields, "Sheet Name", "{SheetName}", scopeCount, scopeCount));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.CommonFields, "Current Revision", "{CurrentRevision}", scopeCount, scopeCount));
        }

        private static void AddFixedText(NamingTokenCatalog catalog)
        {
            // Fixed text is inserted literally rather than as a token and belongs to no sheet,
            // hence the zero counts.
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.FixedText, "Underscore  _", "_", 0, 0));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.FixedText, "Hyphen  -", "-", 0, 0));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.FixedText, "Space", " ", 0, 0));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.FixedText, "Dot  .", ".", 0, 0));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.FixedText, "Revision prefix  REV-", "REV-", 0, 0));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.FixedText, "Open parenthesis  (", "(", 0, 0));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.FixedText, "Close parenthesis  )", ")", 0, 0));
        }

        /// <summary>
        /// Project information is one element for the whole document, so each of its names gets
        /// counts of 1 of 1 whatever the sheet scope, and its insert text uses the "Project:"
        /// prefix that ParseToken recognises.
        /// </summary>
        private static void AddProjectInformationOptions(NamingTokenCatalog catalog, Document document)
        {
            HashSet<string> names = GetParameterNames(document.ProjectInformation);
            foreach (string name in names.OrderBy(delegate(string value) { return value; }, StringComparer.CurrentCultureIgnoreCase))
            {
                catalog.Options.Add(new NamingTokenOption(NamingTokenSource.ProjectInformationParameters, name, "{Project:" + name + "}", 1, 1));
            }
        }

        private static void AddParameterOptions(
            NamingTokenCatalog catalog,
            NamingTokenSource source,
            string tokenPrefix,
            IList<ViewSheet> scopeSheets,
            Func<ViewSheet, HashSet<string>> nameProvider)
        {
            // Counts how many scoped sheets expose each name; since each provider returns a set, a
            // name counts at most once per sheet. For example, three sheets of which two have
            // "Drawn By" give AvailableCount 2 and ScopeCount 3, and names differing only in case
            // share one entry.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            foreach (ViewSheet sheet in scopeSheets)
            {
                foreach (string name in nameProvider(sheet))
                {
                    if (!counts.ContainsKey(name))
                    {
                        counts[name] = 0;
                    }
                    counts[name]++;
                }
            }

            foreach (KeyValuePair<string, int> item in counts.OrderBy(delegate(KeyValuePair<string, int> value) { return value.Key; }, StringComparer.CurrentCultureIgnoreCase))
            {
                // The insert text follows the token form ParseToken reads; for example prefix
                // "TitleBlock" and name "Scale" give "{TitleBlock:Scale}".
                catalog.Options.Add(new NamingTokenOption(source, item.Key, "{" + tokenPrefix + ":" + item.Key + "}", item.Value, scopeSheets.Count));
            }
        }

        /// <summary>
        /// Collects trimmed parameter names with no case-insensitive duplicates; a null element
        /// yields an empty set.
        /// </summary>
        private static HashSet<string> GetParameterNames(Element element)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            if (element == null)
            {
                return names;
            }

            foreach (Parameter parameter in element.Parameters)
            {
                try
                {
                    string name = parameter.Definition == null ? string.Empty : parameter.Definition.Name;
                    // Names containing a brace are skipped, because inside a "{Prefix:Name}" token
                    // they would break the brace matching Render depends on.
                    if (!string.IsNullOrWhiteSpace(name) && name.IndexOf('{') < 0 && name.IndexOf('}') < 0)
                    {
                        names.Add(name.Trim());
                    }
                }
                catch
                {
                    // Ignore broken parameters.
                }
            }

            return names;
        }
    }
}
