/*
 * Builds the list of naming tokens a user can pick for export file names, scoped to the sheets
 * passed in. Build first asks the document cache for a catalog already built for the same
 * selection. Otherwise it filters the selection down to real sheets and appends options in a fixed
 * order: common fields, fixed separator text, sheet parameters, project information parameters,
 * then title block parameters. Each parameter option records how many scope sheets expose that
 * name, so a name found on only some sheets can be told apart from one found on all. The finished
 * catalog is stored back in the cache under the caller's selection.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Builds dropdown options from the active project sheets already selected for this export.
    /// It is intentionally a source of arbitrary supported tokens, not a file-name parser.
    /// </summary>
    internal sealed class NamingTokenCatalogService
    {
        public NamingTokenCatalog Build(Document document, IList<ElementId> selectedSheetIds)
        {
            // Passing a null cache makes the other overload create a fresh cache for this
            // document.
            return Build(document, selectedSheetIds, null);
        }

        public NamingTokenCatalog Build(Document document, IList<ElementId> selectedSheetIds, SmartExporterDocumentCache documentCache)
        {
            if (document == null) throw new ArgumentNullException("document");

            // A supplied cache is reused only when Matches accepts this document; otherwise
            // lookups and storage go to a new cache built for this document.
            SmartExporterDocumentCache cache = documentCache != null && documentCache.Matches(document)
                ? documentCache
                : new SmartExporterDocumentCache(document);
            NamingTokenCatalog cached;
            // The cache is queried with the selection exactly as passed, including null, and the
            // same value is the key when storing at the end, so lookup and store use one key.
            if (cache.TryGetNamingCatalog(selectedSheetIds, out cached)) return cached;

            NamingTokenCatalog catalog = new NamingTokenCatalog();
            // A null selection is treated as empty, which gives zero scope sheets: common fields
            // still appear with counts of 0, and the sheet and title block sections stay empty.
            IList<ElementId> effectiveSelection = selectedSheetIds ?? new List<ElementId>();
            // Nulls are dropped before Distinct so a repeated id counts once, and ids that are not
            // sheets, or are placeholder sheets, are removed after lookup. Example: ids [A, A,
            // null, P] where A is a sheet and P a placeholder give one scope sheet.
            List<ViewSheet> scopeSheets = effectiveSelection
                .Where(delegate(ElementId id) { return id != null; })
                .Distinct()
                .Select(delegate(ElementId id) { return document.GetElement(id) as ViewSheet; })
                .Where(delegate(ViewSheet sheet) { return sheet != null && !sheet.IsPlaceholder; })
                .ToList();
            catalog.SheetScopeCount = scopeSheets.Count;

            AddCommonFields(catalog, scopeSheets.Count);
            AddFixedText(catalog);
            AddParameterOptions(catalog, NamingTokenSource.SheetParameters, "Sheet", scopeSheets,
                delegate(ViewSheet sheet) { return GetParameterNames(sheet); });
            AddProjectInformationOptions(catalog, document);
            AddParameterOptions(catalog, NamingTokenSource.TitleBlockParameters, "TitleBlock", scopeSheets,
                delegate(ViewSheet sheet)
                {
                    // A sheet with no title block contributes an empty name set, so it raises no
                    // count but still counts in the scope size passed as the total.
                    FamilyInstance titleBlock = cache.GetFirstTitleBlock(sheet);
                    return titleBlock == null ? new HashSet<string>(StringComparer.CurrentCultureIgnoreCase) : GetParameterNames(titleBlock);
                });

            cache.StoreNamingCatalog(selectedSheetIds, catalog);
            return catalog;
        }

        /// <summary>
        /// Every common field is offered with both counts equal to the scope size, as if each scope
        /// sheet supplies it.
        /// </summary>
        private static void AddCommonFields(NamingTokenCatalog catalog, int scopeCount)
        {
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.CommonFields, "Project Number", "{ProjectNumber}", scopeCount, scopeCount));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.CommonFields, "Project Name", "{ProjectName}", scopeCount, scopeCount));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.CommonFields, "Sheet Number", "{SheetNumber}", scopeCount, scopeCount));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.CommonFields, "Sheet Name", "{SheetName}", scopeCount, scopeCount));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.CommonFields, "Current Revision", "{CurrentRevision}", scopeCount, scopeCount));
        }

        /// <summary>
        /// Separators are literal text, so the token is the text itself and both counts are zero.
        /// </summary>
        private static void AddFixedText(NamingTokenCatalog catalog)
        {
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.FixedText, "Underscore  _", "_", 0, 0));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.FixedText, "Hyphen  -", "-", 0, 0));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.FixedText, "Space", " ", 0, 0));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.FixedText, "Dot  .", ".", 0, 0));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.FixedText, "Revision prefix  REV-", "REV-", 0, 0));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.FixedText, "Open parenthesis  (", "(", 0, 0));
            catalog.Options.Add(new NamingTokenOption(NamingTokenSource.FixedText, "Close parenthesis  )", ")", 0, 0));
        }

        /// <summary>
        /// Project information is a single element for the document, so each of its names is
        /// offered with counts of 1 and 1 whatever the scope, sorted ignoring case.
        /// </summary>
        private static void AddProjectInformationOptions(NamingTokenCatalog catalog, Document document)
        {
            foreach (string name in GetParameterNames(document.ProjectInformation).OrderBy(delegate(string value) { return value; }, StringComparer.CurrentCultureIgnoreCase))
            {
                catalog.Options.Add(new NamingTokenOption(NamingTokenSource.ProjectInformationParameters, name, "{Project:" + name + "}", 1, 1));
            }
        }

        /// <summary>
        /// Counts how many scope sheets expose each parameter name and emits one option per name,
        /// sorted by name in the current culture ignoring case. Because the provider returns a set
        /// per sheet, a name counts at most once per sheet, so a count never exceeds the scope
        /// size. Example: three sheets where two carry Drawn By give the option {Sheet:Drawn By}
        /// with counts 2 and 3.
        /// </summary>
        private static void AddParameterOptions(NamingTokenCatalog catalog, NamingTokenSource source, string tokenPrefix, IList<ViewSheet> scopeSheets, Func<ViewSheet, HashSet<string>> nameProvider)
        {
            // Case-insensitive keys merge names that differ only in case across sheets, keeping
            // the spelling seen first.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            foreach (ViewSheet sheet in scopeSheets)
            {
                foreach (string name in nameProvider(sheet))
                {
                    if (!counts.ContainsKey(name)) counts[name] = 0;
                    counts[name]++;
                }
            }

            foreach (KeyValuePair<string, int> item in counts.OrderBy(delegate(KeyValuePair<string, int> value) { return value.Key; }, StringComparer.CurrentCultureIgnoreCase))
            {
                catalog.Options.Add(new NamingTokenOption(source, item.Key, "{" + tokenPrefix + ":" + item.Key + "}", item.Value, scopeSheets.Count));
            }
        }

        /// <summary>
        /// Collects the trimmed parameter names of an element into a case-insensitive set; a null
        /// element gives an empty set.
        /// </summary>
        private static HashSet<string> GetParameterNames(Element element)
        {
            HashSet<string> values = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            if (element == null) return values;
            foreach (Parameter parameter in element.Parameters)
            {
                try
                {
                    string name = parameter.Definition == null ? string.Empty : parameter.Definition.Name;
                    // Blank names are skipped, and names containing a brace are left out because
                    // tokens are written in the {Prefix:Name} form; the name is trimmed only after
                    // these checks.
                    if (!string.IsNullOrWhiteSpace(name) && name.IndexOf('{') < 0 && name.IndexOf('}') < 0) values.Add(name.Trim());
                }
                catch
                {
                    // Some parameters can become unavailable for built-in sheet types. Skip only that parameter.
                }
            }
            return values;
        }
    }
}
