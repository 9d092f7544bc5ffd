/*
 * Lists, loads and edits a document's Revit print sheet sets (ViewSheetSet elements). Read methods
 * walk each set's Views. Write methods check names and sheet ids up front, then run the change
 * through ExecuteWrite. ExecuteWrite switches the print manager to a selected-views range and
 * applies the change to the ViewSheetSetting, inside its own transaction unless one is already
 * open. Afterwards it restores the in-session set, the active set and the print range. Sets that
 * report themselves as automatic can be loaded but not updated, renamed or deleted, and failures
 * surface as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class SmartExporterSheetSetService
    {
        public IList<SmartExporterSheetSetInfo> GetSavedSets(Document document)
        {
            if (document == null) throw new ArgumentNullException("document");

            List<SmartExporterSheetSetInfo> sets = new List<SmartExporterSheetSetInfo>();
            foreach (ViewSheetSet revitSet in new FilteredElementCollector(document)
                .OfClass(typeof(ViewSheetSet))
                .Cast<ViewSheetSet>())
            {
                // Placeholder sheets count as sheets here, while Load puts them in the other-view
                // count.
                int sheetCount = 0;
                int otherCount = 0;
                foreach (View view in revitSet.Views)
                {
                    if (view is ViewSheet)
                        sheetCount++;
                    else
                        otherCount++;
                }

                sets.Add(new SmartExporterSheetSetInfo
                {
                    Id = revitSet.Id,
                    Name = revitSet.Name ?? string.Empty,
                    SheetCount = sheetCount,
                    OtherViewCount = otherCount,
                    IsAutomatic = ReadIsAutomatic(revitSet)
                });
            }

            // Sorted by name, case-insensitively in the current culture.
            return sets
                .OrderBy(delegate(SmartExporterSheetSetInfo item) { return item.Name; }, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        public SmartExporterSheetSetLoadResult Load(Document document, ElementId setId)
        {
            ViewSheetSet revitSet = GetSet(document, setId);
            SmartExporterSheetSetLoadResult result = new SmartExporterSheetSetLoadResult();
            foreach (View view in revitSet.Views)
            {
                ViewSheet sheet = view as ViewSheet;
                // Placeholder sheets and non-sheet views both go into OtherViewCount instead of
                // the id list.
                if (sheet != null && !sheet.IsPlaceholder)
                    result.SheetIds.Add(sheet.Id);
                else
                    result.OtherViewCount++;
            }

            return result;
        }

        public bool MatchesSheetSelection(Document document, ElementId setId, IEnumerable<ElementId> sheetIds)
        {
            SmartExporterSheetSetLoadResult loaded = Load(document, setId);
            // Set equality ignores order and duplicates; a null selection matches only a set with
            // no loadable sheets.
            HashSet<ElementId> selected = new HashSet<ElementId>(sheetIds ?? new List<ElementId>());
            return selected.SetEquals(loaded.SheetIds);
        }

        public SmartExporterSheetSetInfo SaveAs(Document document, string name, IEnumerable<ElementId> sheetIds)
        {
            // Name and views are validated before ExecuteWrite, so bad input throws without
            // touching the document.
            string validName = ValidateNewName(document, name, null);
            ViewSet views = BuildViewSet(document, sheetIds);
            ExecuteWrite(document, "Save ZENTANOR export sheet set", delegate(ViewSheetSetting setting)
            {
                // The in-session set is made current and filled with the new views, and SaveAs
                // then stores it under the new name.
                setting.CurrentViewSheetSet = setting.InSession;
                setting.CurrentViewSheetSet.Views = views;
                if (!setting.SaveAs(validName))
                    throw new InvalidOperationException("Revit could not save the sheet set as '" + validName + "'.");
            });

            // Looks the new set up again by name; this returns null if none matches.
            return FindByName(document, validName);
        }

        public void Update(Document document, ElementId setId, IEnumerable<ElementId> sheetIds)
        {
            ViewSheetSet revitSet = GetSet(document, setId);
            // Automatic sets are rejected before any views are built or written.
            EnsureManual(revitSet, "update");

            ViewSet views = BuildViewSet(document, sheetIds);
            // Non-sheet views already in the set are carried over, so only its sheets are
            // replaced.
            foreach (View nonSheet in revitSet.Views)
            {
                if (!(nonSheet is ViewSheet))
                    views.Insert(nonSheet);
            }

            ExecuteWrite(document, "Update ZENTANOR export sheet set", delegate(ViewSheetSetting setting)
            {
                setting.CurrentViewSheetSet = revitSet;
                setting.CurrentViewSheetSet.Views = views;
                if (!setting.Save())
                    throw new InvalidOperationException("Revit could not update the sheet set '" + revitSet.Name + "'.");
            });
        }

        public void Rename(Document document, ElementId setId, string newName)
        {
            ViewSheetSet revitSet = GetSet(document, setId);
            EnsureManual(revitSet, "rename");
            // The set's own id is excluded, so it can be renamed to a case variant of its current
            // name.
            string validName = ValidateNewName(document, newName, revitSet.Id);

            ExecuteWrite(document, "Rename ZENTANOR export sheet set", delegate(ViewSheetSetting setting)
            {
                setting.CurrentViewSheetSet = revitSet;
                if (!setting.Rename(validName))
                    throw new InvalidOperationException("Revit could not rename the sheet set.");
            });
        }

        public void Delete(Document document, ElementId setId)
        {
            ViewSheetSet revitSet = GetSet(document, setId);
            EnsureManual(revitSet, "delete");
            // The name is read before the write so the failure message does not depend on the
            // deleted set.
            string name = revitSet.Name;

            ExecuteWrite(document, "Delete ZENTANOR export sheet set", delegate(ViewSheetSetting setting)
            {
                setting.CurrentViewSheetSet = revitSet;
                if (!setting.Delete())
                    throw new InvalidOperationException("Revit could not delete the sheet set '" + name + "'.");
            });
        }

        private static void ExecuteWrite(Document document, string transactionName, Action<ViewSheetSetting> operation)
        {
            if (document == null) throw new ArgumentNullException("document");
            // A read-only project is rejected before the print settings are touched.
            if (document.IsReadOnly)
                throw new InvalidOperationException("The Revit project is read-only, so its sheet sets cannot be changed.");

            PrintManager printManager = document.PrintManager;
            // The caller's print range is saved here and restored in the finally block.
            PrintRange originalRange = printManager.PrintRange;
            ViewSheetSetting setting = null;
            IViewSheetSet originalActiveSet = null;
            ViewSet originalContents = null;
            Transaction transaction = null;
            try
            {
                // The range is switched to Select before ViewSheetSetting is read, and the change
                // is made under that range.
                printManager.PrintRange = PrintRange.Select;
                setting = printManager.ViewSheetSetting;
                originalActiveSet = setting.CurrentViewSheetSet;
                originalContents = new ViewSet();
                // The in-session views are copied so the temporary set used by SaveAs can be
                // restored afterwards.
                foreach (View session in setting.InSession.Views)
                    originalContents.Insert(session);

                // If the caller already has a transaction open, the change joins it and committing
                // is left to the caller.
                if (!document.IsModifiable)
                {
                    transaction = new Transaction(document, transactionName);
                    if (transaction.Start() != TransactionStatus.Started)
                        throw new InvalidOperationException("Revit could not start the sheet-set transaction.");
                }

                operation(setting);

                // Only a transaction started here is committed; a failed commit is reported as an
                // exception.
                if (transaction != null && transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit did not commit the sheet-set change.");
            }
            catch
            {
                // Rolls back only a transaction this call started and that is still open, then
                // rethrows the original error.
                if (transaction != null && transaction.GetStatus() == TransactionStatus.Started)
                    transaction.RollBack();
                throw;
            }
            finally
            {
                try
                {
                    if (setting != null)
                    {
                        // Restores the in-session views first, then makes the previously active
                        // set current again, or the in-session set if there was none.
                        if (originalContents != null)
                        {
                            setting.CurrentViewSheetSet = setting.InSession;
                            setting.CurrentViewSheetSet.Views = originalContents;
                        }
                        setting.CurrentViewSheetSet = originalActiveSet ?? setting.InSession;
                    }
                }
                catch
                {
                    // Best-effort cleanup only; swallowing this secondary exception avoids hiding the real failure.
                    try { setting.CurrentViewSheetSet = setting.InSession; } catch { }
                }

                // The nested finally disposes the transaction even if restoring the print range
                // throws.
                try { printManager.PrintRange = originalRange; }
                finally
                {
                    if (transaction != null) transaction.Dispose();
                }
            }
        }

        private static ViewSet BuildViewSet(Document document, IEnumerable<ElementId> sheetIds)
        {
            ViewSet views = new ViewSet();
            // Duplicate ids collapse in the hash set.
            HashSet<ElementId> preserveOrder = new HashSet<ElementId>(sheetIds ?? new List<ElementId>());
            foreach (ElementId id in preserveOrder)
            {
                ViewSheet sheet = document.GetElement(id) as ViewSheet;
                // Ids that are not sheets, or are placeholders, are skipped silently, but a
                // non-printable sheet aborts the whole save.
                if (sheet != null && !sheet.IsPlaceholder)
                {
                    if (!sheet.CanBePrinted)
                        throw new InvalidOperationException("Sheet " + sheet.SheetNumber + " is not printable and cannot be saved in an export sheet set.");
                    views.Insert(sheet);
                }
            }

            // Throws when no usable sheet remains, for example when every id is missing or a
            // placeholder.
            if (views.IsEmpty)
                throw new InvalidOperationException("Select at least one printable sheet before saving a sheet set.");
            return views;
        }

        private static string ValidateNewName(Document document, string name, ElementId excludedId)
        {
            // Null becomes empty and so fails the check below.
            string normalized = (name ?? string.Empty).Trim();
            if (normalized.Length == 0)
                throw new InvalidOperationException("Enter a sheet-set name.");

            foreach (ViewSheetSet existing in new FilteredElementCollector(document)
                .OfClass(typeof(ViewSheetSet))
                .Cast<ViewSheetSet>())
            {
                // Skips the set being renamed so it does not clash with itself.
                if (excludedId != null && existing.Id.Equals(excludedId))
                    continue;
                // Names clash case-insensitively in the current culture: "Issue A" conflicts with
                // an existing "issue a".
                if (string.Equals(existing.Name, normalized, StringComparison.CurrentCultureIgnoreCase))
                    throw new InvalidOperationException("A Revit sheet set named '" + normalized + "' already exists.");
            }

            return normalized;
        }

        private static SmartExporterSheetSetInfo FindByName(Document document, string name)
        {
            // Uses a fresh service to list sets and returns the first case-insensitive name match,
            // or null if none.
            return new SmartExporterSheetSetService().GetSavedSets(document)
                .FirstOrDefault(delegate(SmartExporterSheetSetInfo item)
                {
                    return string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase);
                });
        }

        private static ViewSheetSet GetSet(Document document, ElementId setId)
        {
            if (document == null) throw new ArgumentNullException("document");
            // A null id is treated the same as a set that no longer exists.
            ViewSheetSet revitSet = setId == null ? null : document.GetElement(setId) as ViewSheetSet;
            if (revitSet == null)
                throw new InvalidOperationException("The selected Revit sheet set no longer exists.");
            return revitSet;
        }

        private static bool ReadIsAutomatic(ViewSheetSet set)
        {
            // DB.ViewSheetSet.IsAutomatic is not present in all Revit versions. Read it
            // only when the host exposes the public property; absence means unknown.
            PropertyInfo property = set.GetType().GetProperty("IsAutomatic", BindingFlags.Public | BindingFlags.Instance);
            object value = property == null || !property.CanRead ? null : property.GetValue(set, null);
            // A missing, unreadable or non-bool property reads as false, so an unknown set counts
            // as manual.
            return value is bool && (bool)value;
        }

        private static void EnsureManual(ViewSheetSet set, string action)
        {
            // Only a true reading blocks the action; an unknown state is allowed through.
            if (ReadIsAutomatic(set))
            {
                throw new InvalidOperationException(
                    "The selected set is automatic in this Revit version. It can be loaded, but BRIVOTO Exporter cannot " +
                    action + " it. Use Save As to create a manual export set.");
            }
        }
    }
}
