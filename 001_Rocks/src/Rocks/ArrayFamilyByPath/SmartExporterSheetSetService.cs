/*
 * Lists, loads, compares and edits Revit's saved print sheet sets. Listing and loading read
 * ViewSheetSet elements directly and count sheets apart from other views. Every edit first
 * validates its name and sheets, then runs through ExecuteWrite. ExecuteWrite switches the print
 * range to Select and snapshots the current set and the in-session views. It then applies the edit
 * inside a transaction when none is open and restores the snapshot afterwards, even on failure.
 * After SaveAs, the set is looked up again by name to return its listing entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Saved sheet-set metadata displayed in the exporter.
    /// </summary>
    internal sealed class SmartExporterSheetSetInfo
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public int SheetCount { get; set; }
        public int OtherViewCount { get; set; }
        public bool IsAutomatic { get; set; }

        /// <summary>
        /// For example, a set of 1 sheet gives "Name  (1 sheet)", and an automatic set of 3 gives
        /// "Name  (3 sheets · automatic)".
        /// </summary>
        public override string ToString()
        {
            string sheets = SheetCount.ToString() + (SheetCount == 1 ? " sheet" : " sheets");
            string automatic_label = IsAutomatic ? " · automatic" : string.Empty;
            return Name + "  (" + sheets + automatic_label + ")";
        }
    }

    /// <summary>
    /// Splits a loaded set into printable, non-placeholder sheet ids and a count of every other
    /// view.
    /// </summary>
    internal sealed class SmartExporterSheetSetLoadResult
    {
        public SmartExporterSheetSetLoadResult()
        {
            SheetIds = new List<ElementId>();
        }

        /// <summary>
        /// The list is created once in the constructor and callers add to it, so it is never null.
        /// </summary>
        public List<ElementId> SheetIds { get; private set; }
        public int OtherViewCount { get; set; }
    }

    /// <summary>
    /// Host-only adapter around Revit's saved sheet-set API.
    /// 
    /// ViewSheetSetting is active state.  Every create/update/rename/delete
    /// operation therefore restores Revit's current sheet set, the print range,
    /// and the in-session sheet selection.
    /// </summary>
    internal sealed class SmartExporterSheetSetService
    {
        public IList<SmartExporterSheetSetInfo> GetSavedSets(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            List<SmartExporterSheetSetInfo> result = new List<SmartExporterSheetSetInfo>();
            foreach (ViewSheetSet item in new FilteredElementCollector(document)
                .OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>())
            {
                int sheets = 0;
                int others = 0;
                // Here every ViewSheet counts as a sheet, placeholders included. Load, by
                // contrast, counts placeholders under OtherViewCount.
                foreach (View view in item.Views)
                {
                    if (view is ViewSheet) { sheets++; } else { others++; }
                }
                result.Add(new SmartExporterSheetSetInfo
                {
                    Id = item.Id,
                    Name = item.Name ?? string.Empty,
                    SheetCount = sheets,
                    OtherViewCount = others,
                    IsAutomatic = ReadIsAutomatic(item)
                });
            }
            // Sorted by name, ignoring case under the current culture.
            return result.OrderBy(delegate(SmartExporterSheetSetInfo item)
            {
                return item.Name;
            }, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public SmartExporterSheetSetLoadResult Load(Document document, ElementId setId)
        {
            ViewSheetSet set = GetSet(document, setId);
            SmartExporterSheetSetLoadResult result = new SmartExporterSheetSetLoadResult();
            foreach (View view in set.Views)
            {
                ViewSheet sheet = view as ViewSheet;
                // Placeholder sheets are counted with the non-sheet views, so they are never
                // reselected.
                if (sheet != null && !sheet.IsPlaceholder)
                {
                    result.SheetIds.Add(sheet.Id);
                }
                else
                {
                    result.OtherViewCount++;
                }
            }
            return result;
        }

        public bool MatchesSheetSelection(Document document, ElementId setId, IEnumerable<ElementId> sheetIds)
        {
            SmartExporterSheetSetLoadResult loaded = Load(document, setId);
            // A null selection counts as empty. Set equality ignores order and duplicates, so {A,
            // B, B} matches a set holding {B, A}.
            HashSet<ElementId> left = new HashSet<ElementId>(sheetIds ?? new List<ElementId>());
            return left.SetEquals(loaded.SheetIds);
        }

        public SmartExporterSheetSetInfo SaveAs(Document document, string name, IEnumerable<ElementId> sheetIds)
        {
            // The name and sheets are validated before any write, so these errors never start a
            // transaction.
            string validName = ValidateNewName(document, name, null);
            ViewSet views = BuildViewSet(document, sheetIds);
            ExecuteWrite(document, "Save ZENTANOR export sheet set", delegate(ViewSheetSetting setting)
            {
                // The in-session set is made current and filled, and SaveAs then stores it under
                // the new name. ExecuteWrite later puts back the in-session views this overwrote.
                setting.CurrentViewSheetSet = setting.InSession;
                setting.CurrentViewSheetSet.Views = views;
                if (!setting.SaveAs(validName))
                {
                    throw new InvalidOperationException("Revit could not save the sheet set as '" + validName + "'.");
                }
            });
            // Returns null if no set with that name is found after saving.
            return FindByName(document, validName);
        }

        public void Update(Document document, ElementId setId, IEnumerable<ElementId> sheetIds)
        {
            ViewSheetSet set = GetSet(document, setId);
            EnsureManual(set, "update");
            ViewSet views = BuildViewSet(document, sheetIds);
            // Preserve non-sheet views already saved in an existing set.
            foreach (View view in set.Views)
            {
                // BuildViewSet inserts only sheets, so the views added here cannot duplicate them.
                if (!(view is ViewSheet))
                {
                    views.Insert(view);
                }
            }
            ExecuteWrite(document, "Update ZENTANOR export sheet set", delegate(ViewSheetSetting setting)
            {
                // The set must be current before Save, because Save writes to the current set.
                setting.CurrentViewSheetSet = set;
                setting.CurrentViewSheetSet.Views = views;
                if (!setting.Save()) { throw new InvalidOperationException("Revit could not update the sheet set '" + set.Name + "'."); }
            });
        }

        public void Rename(Document document, ElementId setId, string newName)
        {
            ViewSheetSet set = GetSet(document, setId);
            EnsureManual(set, "rename");
            // Excluding the set's own id lets a set be renamed to a different casing of its
            // current name.
            string validName = ValidateNewName(document, newName, set.Id);
            ExecuteWrite(document, "Rename ZENTANOR export sheet set", delegate(ViewSheetSetting setting)
            {
                setting.CurrentViewSheetSet = set;
                if (!setting.Rename(validName)) { throw new InvalidOperationException("Revit could not rename the sheet set."); }
            });
        }

        public void Delete(Document document, ElementId setId)
        {
            ViewSheetSet set = GetSet(document, setId);
            EnsureManual(set, "delete");
            // The name is captured before deletion so the error message can still use it.
            string name = set.Name;
            ExecuteWrite(document, "Delete ZENTANOR export sheet set", delegate(ViewSheetSetting setting)
            {
                setting.CurrentViewSheetSet = set;
                if (!setting.Delete()) { throw new InvalidOperationException("Revit could not delete the sheet set '" + name + "'."); }
            });
        }

        /// <summary>
        /// Runs one sheet-set edit. It leaves the print range, the current set and the in-session
        /// views as it found them, whether the edit succeeds or throws.
        /// </summary>
        private static void ExecuteWrite(Document document, string transactionName, Action<ViewSheetSetting> operation)
        {
            if (document == null) { throw new ArgumentNullException("document"); }
            if (document.IsReadOnly)
            {
                throw new InvalidOperationException("The Revit project is read-only, so its sheet sets cannot be changed.");
            }
            PrintManager printManager = document.PrintManager;
            PrintRange originalRange = printManager.PrintRange;
            ViewSheetSetting setting = null;
            IViewSheetSet originalSet = null;
            ViewSet originalWindowViews = null;
            Transaction transaction = null;
            try
            {
                // The print range is switched before ViewSheetSetting is read, and it is restored
                // at the end.
                printManager.PrintRange = PrintRange.Select;
                setting = printManager.ViewSheetSetting;
                originalSet = setting.CurrentViewSheetSet;
                originalWindowViews = new ViewSet();
                // The in-session views are copied into a new ViewSet, because SaveAs replaces the
                // live collection.
                foreach (View view in setting.InSession.Views) { originalWindowViews.Insert(view); }

                // If the document already has an open transaction, the edit joins it and
                // committing is left to the caller.
                if (!document.IsModifiable)
                {
                    transaction = new Transaction(document, transactionName);
                    if (transaction.Start() != TransactionStatus.Started)
                    {
                        throw new InvalidOperationException("Revit could not start the sheet-set transaction.");
                    }
                }

                operation(setting);

                if (transaction != null && transaction.Commit() != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException("Revit did not commit the sheet-set change.");
                }
            }
            catch
            {
                // Rollback happens only when this method started the transaction and it is still
                // open. The rethrow keeps the original exception.
                if (transaction != null && transaction.GetStatus() == TransactionStatus.Started)
                {
                    transaction.RollBack();
                }
                throw;
            }
            finally
            {
                try
                {
                    // The restore order matters. The in-session views can only be written back by
                    // making InSession current, and only after that is the original current set
                    // reselected. A null original falls back to InSession.
                    if (setting != null)
                    {
                        if (originalWindowViews != null)
                        {
                            setting.CurrentViewSheetSet = setting.InSession;
                            setting.CurrentViewSheetSet.Views = originalWindowViews;
                        }
                        setting.CurrentViewSheetSet = originalSet ?? setting.InSession;
                    }
                }
                catch
                {
                    // If the restore fails, the code tries to leave InSession current and swallows
                    // any further error, so the original exception is not masked.
                    try { setting.CurrentViewSheetSet = setting.InSession; } catch { }
                }
                // The print range is restored even when restoring the set failed. The transaction
                // is disposed last, in its own finally.
                try { printManager.PrintRange = originalRange; }
                finally { if (transaction != null) { transaction.Dispose(); } }
            }
        }

        private static ViewSet BuildViewSet(Document document, IEnumerable<ElementId> sheetIds)
        {
            ViewSet views = new ViewSet();
            // The ids are deduplicated and null counts as empty. Missing ids, non-sheets and
            // placeholders are skipped silently, but one unprintable sheet fails the whole call.
            foreach (ElementId id in new HashSet<ElementId>(sheetIds ?? new List<ElementId>()))
            {
                ViewSheet sheet = document.GetElement(id) as ViewSheet;
                if (sheet == null || sheet.IsPlaceholder) { continue; }
                if (!sheet.CanBePrinted)
                {
                    throw new InvalidOperationException("Sheet " + sheet.SheetNumber + " is not printable and cannot be saved in an export sheet set.");
                }
                views.Insert(sheet);
            }
            if (views.IsEmpty)
            {
                throw new InvalidOperationException("Select at least one printable sheet before saving a sheet set.");
            }
            return views;
        }

        private static string ValidateNewName(Document document, string name, ElementId excludedId)
        {
            // The name is trimmed, so "  A " and "a" clash with an existing set named "A".
            string clean = (name ?? string.Empty).Trim();
            if (clean.Length == 0) { throw new InvalidOperationException("Enter a sheet-set name."); }
            foreach (ViewSheetSet existing in new FilteredElementCollector(document).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>())
            {
                if (excludedId != null && Equals(existing.Id, excludedId)) { continue; }
                if (string.Equals(existing.Name, clean, StringComparison.CurrentCultureIgnoreCase))
                {
                    throw new InvalidOperationException("A Revit sheet set named '" + clean + "' already exists.");
                }
            }
            return clean;
        }

        private static SmartExporterSheetSetInfo FindByName(Document document, string name)
        {
            // GetSavedSets is an instance method, so a new service is created just to call it. The
            // name match ignores case, as ValidateNewName does.
            return new SmartExporterSheetSetService().GetSavedSets(document).FirstOrDefault(delegate(SmartExporterSheetSetInfo item)
            {
                return string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase);
            });
        }

        private static ViewSheetSet GetSet(Document document, ElementId setId)
        {
            if (document == null) { throw new ArgumentNullException("document"); }
            // A null id and an id for some other element type both give the same "no longer
            // exists" error.
            ViewSheetSet set = setId == null ? null : document.GetElement(setId) as ViewSheetSet;
            if (set == null) { throw new InvalidOperationException("The selected Revit sheet set no longer exists."); }
            return set;
        }

        private static bool ReadIsAutomatic(ViewSheetSet set)
        {
            // The property is looked up at runtime. If there is no readable public IsAutomatic
            // property, or its value is not a bool, the set counts as manual.
            PropertyInfo property = set.GetType().GetProperty("IsAutomatic", BindingFlags.Public | BindingFlags.Instance);
            object value = property == null || !property.CanRead ? null : property.GetValue(set, null);
            return value is bool && (bool)value;
        }

        private static void EnsureManual(ViewSheetSet set, string action)
        {
            // Automatic sets can still be listed and loaded. Only update, rename and delete are
            // refused.
            if (ReadIsAutomatic(set))
            {
                throw new InvalidOperationException("The selected set is automatic in this Revit version. It can be loaded, but BRIVOTO Exporter cannot " + action + " it. Use Save As to create a manual export set.");
            }
        }
    }
}
