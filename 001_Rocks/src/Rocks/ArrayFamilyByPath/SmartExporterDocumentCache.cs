/*
 * Caches what is read from one Revit document during preview, so repeated requests for sheet
 * lists, naming catalogs, title blocks and sheet details do not query the model again. Some
 * entries fill lazily on first request: the title-block index on the first GetFirstTitleBlock,
 * display info per sheet on its first GetSheetDisplayInfo, and the representative sheet on the
 * first GetRepresentativeSheet. Sheet lists, parameter values and naming catalogs are pushed in by
 * callers through the Store methods. Invalidate empties every entry, so the next reads scan the
 * document again. There is no locking anywhere in the cache.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Per-document cache for preview-time naming catalogs, title blocks,
    /// sheet display data and sheet parameter values.
    /// </summary>
    internal sealed class SmartExporterDocumentCache
    {
        private readonly Document document;
        private readonly Dictionary<string, NamingTokenCatalog> namingCatalogs;
        /// <summary>
        /// Null until EnsureTitleBlockIndex runs, and set back to null by Invalidate.
        /// </summary>
        private Dictionary<ElementId, FamilyInstance> titleBlocksBySheet;
        /// <summary>
        /// Sheets that own more than one title block. Their first one is still indexed, but
        /// GetSheetDisplayInfo does not use its size.
        /// </summary>
        private HashSet<ElementId> multipleTitleBlockSheets;
        private readonly Dictionary<ElementId, SmartExporterSheetDisplayInfo> sheetDisplayInfo = new Dictionary<ElementId, SmartExporterSheetDisplayInfo>();
        private readonly Dictionary<ElementId, IDictionary<string, string>> sheetParameterValues = new Dictionary<ElementId, IDictionary<string, string>>();
        /// <summary>
        /// Union of parameter names from every stored sheet, deduplicated and sorted ignoring case
        /// under the current culture. Only Invalidate removes names.
        /// </summary>
        private readonly SortedSet<string> sheetParameterNames = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        private ViewSheet representativeSheet;
        /// <summary>
        /// A separate flag lets a document with no non-placeholder sheet cache the null result
        /// instead of rescanning on every call.
        /// </summary>
        private bool representativeSheetResolved;
        /// <summary>
        /// Null means no list has been stored since construction or the last Invalidate.
        /// </summary>
        private IList<SmartExporterBasicSheet> basicSheets;

        public SmartExporterDocumentCache(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            this.document = document;
            namingCatalogs = new Dictionary<string, NamingTokenCatalog>(StringComparer.Ordinal);
        }

internal Document DocumentIdentity
{
    get { return document; }
}

        public bool Matches(Document candidate)
        {
            return SmartExporterDocumentIdentity.Matches(document, candidate);
        }

        /// <summary>
        /// Call after the document changes. Lazily built indexes are rebuilt on next use, while
        /// pushed entries stay empty until stored again.
        /// </summary>
        public void Invalidate()
        {
            basicSheets = null;
            namingCatalogs.Clear();
            titleBlocksBySheet = null;
            multipleTitleBlockSheets = null;
            sheetDisplayInfo.Clear();
            sheetParameterValues.Clear();
            sheetParameterNames.Clear();
            representativeSheet = null;
            representativeSheetResolved = false;
        }


        internal IList<SmartExporterBasicSheet> BasicSheets
        {
            get { return basicSheets; }
        }

        internal void StoreBasicSheets(IEnumerable<SmartExporterBasicSheet> values)
        {
            // Snapshotted into a read-only list, so later changes to the source sequence do not
            // reach the cache.
            basicSheets = values.ToList().AsReadOnly();
        }
        public ViewSheet GetRepresentativeSheet()
        {
            if (representativeSheetResolved)
            {
                return representativeSheet;
            }

            representativeSheetResolved = true;
            // Takes the first sheet in collector order that is not a placeholder.
            foreach (ViewSheet sheet in new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                if (!sheet.IsPlaceholder)
                {
                    representativeSheet = sheet;
                    break;
                }
            }

            return representativeSheet;
        }

        public FamilyInstance GetFirstTitleBlock(ViewSheet sheet)
        {
            if (sheet == null)
            {
                return null;
            }

            // Builds the index for all sheets at once, so looking up many sheets costs a single
            // collector scan.
            EnsureTitleBlockIndex();
            FamilyInstance titleBlock;
            return titleBlocksBySheet.TryGetValue(sheet.Id, out titleBlock) ? titleBlock : null;
        }

        public bool TryGetNamingCatalog(IList<ElementId> sheetIds, out NamingTokenCatalog catalog)
        {
            // The key is built from the sorted ids, so the same sheets in any order hit the same
            // entry.
            return namingCatalogs.TryGetValue(BuildScopeKey(sheetIds), out catalog);
        }

        internal bool HasSheetDisplayInfo(ElementId id)
        {
            return id != null && sheetDisplayInfo.ContainsKey(id);
        }

        internal bool TryGetSheetParameterValues(ElementId id, out IDictionary<string, string> values)
        {
            values = null;
            return id != null && sheetParameterValues.TryGetValue(id, out values);
        }

        internal void StoreSheetParameterValues(ElementId id, IDictionary<string, string> values)
        {
            if (id == null || values == null)
            {
                return;
            }

            // Copies the values, so later changes by the caller do not leak into the cache.
            // Lookups by parameter name ignore case.
            Dictionary<string, string> copy = new Dictionary<string, string>(values, StringComparer.CurrentCultureIgnoreCase);
            sheetParameterValues[id] = copy;
            foreach (string name in copy.Keys)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // Names are trimmed before adding, so " Drawn By" and "drawn by" become one
                    // entry.
                    sheetParameterNames.Add(name.Trim());
                }
            }
        }

        internal IList<string> GetSheetParameterNames()
        {
            return sheetParameterNames.ToList().AsReadOnly();
        }

        internal SmartExporterSheetDisplayInfo GetSheetDisplayInfo(ViewSheet sheet)
        {
            SmartExporterSheetDisplayInfo cached;
            // Precondition: sheet must not be null, since its Id is read directly.
            if (sheetDisplayInfo.TryGetValue(sheet.Id, out cached))
            {
                return cached;
            }

            // A missing parameter or null value gives an empty revision.
            Parameter revisionParameter = sheet.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION);
            SmartExporterSheetDisplayInfo info = new SmartExporterSheetDisplayInfo
            {
                Revision = revisionParameter == null ? string.Empty : (revisionParameter.AsString() ?? string.Empty),
                PaperSize = "Automatic",
                Orientation = "Auto"
            };

            // GetFirstTitleBlock builds the index, and that is what makes multipleTitleBlockSheets
            // non-null for the check that follows, so this call must come first.
            FamilyInstance titleBlock = GetFirstTitleBlock(sheet);
            if (titleBlock != null && !multipleTitleBlockSheets.Contains(sheet.Id))
            {
                Parameter widthParameter = titleBlock.get_Parameter(BuiltInParameter.SHEET_WIDTH);
                Parameter heightParameter = titleBlock.get_Parameter(BuiltInParameter.SHEET_HEIGHT);
                if (widthParameter != null && heightParameter != null &&
                    widthParameter.StorageType == StorageType.Double &&
                    heightParameter.StorageType == StorageType.Double)
                {
                    double width = widthParameter.AsDouble();
                    double height = heightParameter.AsDouble();
                    // Width and height are in the document's internal feet. Zero, negative or
                    // infinite values keep the "Automatic"/"Auto" defaults.
                    if (width > 0 && height > 0 && !double.IsInfinity(width) && !double.IsInfinity(height))
                    {
                        // Example: width 2.0 ft and height 1.5 ft give 609.6 and 457.2 mm, rounded
                        // to "610 x 457 mm" and Landscape. Equal sides also count as Landscape.
                        const double feetToMm = 304.8;
                        info.PaperSize = (width * feetToMm).ToString("0", CultureInfo.InvariantCulture) + " x " +
                            (height * feetToMm).ToString("0", CultureInfo.InvariantCulture) + " mm";
                        info.Orientation = width >= height ? "Landscape" : "Portrait";
                    }
                }
            }

            // Reached only after a cache miss, so Add never meets an existing key for this sheet.
            sheetDisplayInfo.Add(sheet.Id, info);
            return info;
        }

        /// <summary>
        /// A null catalog is ignored, so any earlier entry for the same scope stays.
        /// </summary>
        public void StoreNamingCatalog(IList<ElementId> sheetIds, NamingTokenCatalog catalog)
        {
            if (catalog == null)
            {
                return;
            }

            namingCatalogs[BuildScopeKey(sheetIds)] = catalog;
        }

        private void EnsureTitleBlockIndex()
        {
            if (titleBlocksBySheet != null)
            {
                return;
            }

            titleBlocksBySheet = new Dictionary<ElementId, FamilyInstance>();
            multipleTitleBlockSheets = new HashSet<ElementId>();
            // Each title block instance is counted toward its owner view. The first one seen is
            // kept, and any later one marks that sheet as having several.
            foreach (FamilyInstance titleBlock in new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>())
            {
                ElementId sheetId = titleBlock.OwnerViewId;
                if (sheetId != null && !titleBlocksBySheet.ContainsKey(sheetId))
                {
                    titleBlocksBySheet.Add(sheetId, titleBlock);
                }
                else if (sheetId != null)
                {
                    multipleTitleBlockSheets.Add(sheetId);
                }
            }
        }

        private static string BuildScopeKey(IList<ElementId> sheetIds)
        {
            // A null list and an empty list share the empty key.
            if (sheetIds == null || sheetIds.Count == 0)
            {
                return string.Empty;
            }

            // Example: ids 12 and 5 sort ordinally as "12" before "5", giving "12|5". Null ids are
            // dropped and duplicates are kept.
            return string.Join("|", sheetIds
                .Where(id => id != null)
                .Select(id => id.ToString())
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray());
        }
    }


    /// <summary>
    /// Display strings for the preview. "Automatic" and "Auto" mean the size could not be read.
    /// </summary>
    internal sealed class SmartExporterSheetDisplayInfo
    {
        public string Revision;
        public string PaperSize;
        public string Orientation;
    }

    /// <summary>
    /// Immutable record of one sheet's id, unique id, number, name and printable flag, stored as
    /// plain values.
    /// </summary>
    internal sealed class SmartExporterBasicSheet
    {
        internal SmartExporterBasicSheet(ElementId id, string uniqueId, string number, string name, bool printable)
        {
            Id = id;
            UniqueId = uniqueId;
            Number = number;
            Name = name;
            Printable = printable;
        }
        public ElementId Id { get; private set; }
        public string UniqueId { get; private set; }
        public string Number { get; private set; }
        public string Name { get; private set; }
        public bool Printable { get; private set; }
    }
}
