/*
 * Removes the views, and the sheet elements, that were recorded as created for door and window
 * types. Each public operation runs one outer Transaction with a SubTransaction per bundle: a
 * failing bundle is rolled back and listed in the report while the others still commit. Views are
 * found through four owner keys per opening. Sheet elements are found through the bundle's
 * preparation key plus a role suffix, both checked with RevitViewOwnership. Each operation returns
 * a text summary. A failure outside the per-bundle handling rolls back the whole transaction and
 * is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal sealed class OpeningMaintenanceService
    {
        private readonly Document document;

        internal OpeningMaintenanceService(Document document) { this.document = document; }

        /// <summary>
        /// True when any view is recorded under any of the four owner keys.
        /// </summary>
        internal bool HasCreatedViews(SheetOpeningBundle bundle)
        {
            return OwnedViews(bundle).Count > 0;
        }

        /// <summary>
        /// Only the frame and the viewport roles count; preparation-only elements such as texts or
        /// dimensions do not. Each key checked is a full document scan, so up to four scans.
        /// </summary>
        internal bool HasSheetPlacement(SheetOpeningBundle bundle)
        {
            string key = PreparationKey(bundle);
            if (OwnedElements(key + "|FRAME").Any()) return true;
            return ViewportRoles().Any(role => OwnedElements(key + "|" + role).Any());
        }

        /// <summary>
        /// For each bundle, removes sheet placement and then deletes the owned views, plus
        /// elevation markers recorded under an owner key followed by "|MARKER". The progress
        /// callback receives the running count and bundles.Count.
        /// </summary>
        internal string DeleteCreatedViews(IList<SheetOpeningBundle> bundles, Action<int, int> progress = null)
        {
            int types = 0, viewCount = 0;
            StringBuilder problems = new StringBuilder();
            using (Transaction transaction = new Transaction(document, "ZENTANOR Delete Created Opening Views"))
            {
                if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Revit did not start the delete transaction.");
                RevitTransactionPolicy.Configure(transaction);
                try
                {
                    int done = 0;
                    foreach (SheetOpeningBundle bundle in bundles)
                    {
                        using (SubTransaction item = new SubTransaction(document))
                        {
                            if (item.Start() != TransactionStatus.Started)
                            {
                                problems.AppendLine(bundle.Opening.Identity.Label + " — item transaction did not start.");
                                continue;
                            }
                            try
                            {
                                List<View> views = OwnedViews(bundle);
                                // A bundle with no owned views has nothing deleted, not even its
                                // sheet placement, and is not counted.
                                if (views.Count == 0) { item.RollBack(); continue; }
                                // Runs before the views are deleted because it collects
                                // preparation elements by scanning inside those views. Sharing the
                                // sub-transaction means a failure in either step undoes both.
                                RemoveFromSheetsCore(bundle, views);
                                List<ElementId> ids = views.Select(view => view.Id).ToList();
                                // The id check keeps a marker from being added twice when several
                                // owner keys record it.
                                foreach (string owner in ViewOwnerKeys(bundle))
                                    foreach (ElevationMarker marker in RevitViewOwnership.FindMarkers(document, owner).Where(value => RevitViewOwnership.IsRecorded(value, owner + "|MARKER")))
                                        if (!ids.Any(id => RevitElementId.ValueCompat(id) == RevitElementId.ValueCompat(marker.Id)))
                                            ids.Add(marker.Id);
                                document.Delete(ids);
                                if (item.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit this type.");
                                // The counters change only after the bundle commits, so
                                // rolled-back bundles are not counted.
                                types++; viewCount += views.Count;
                            }
                            catch (Exception error)
                            {
                                // The rollback is guarded because a failed Commit may already have
                                // left the sub-transaction ended. The error is recorded and the
                                // loop moves on to the next bundle.
                                if (item.GetStatus() == TransactionStatus.Started) item.RollBack();
                                problems.AppendLine(bundle.Opening.Identity.Label + " — " + error.Message);
                            }
                        }
                        done++;
                        if (progress != null) progress(done, bundles.Count);
                    }
                    // If this commit fails, the catch below rolls back the work of every bundle,
                    // including the sub-transactions that had committed.
                    if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit the delete transaction.");
                }
                catch
                {
                    if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                    throw;
                }
            }
            StringBuilder result = new StringBuilder();
            result.AppendLine("Deleted " + viewCount + " tool-created views for " + types + " door / window types.");
            if (problems.Length > 0) { result.AppendLine(); result.AppendLine("Not deleted:"); result.Append(problems); }
            return result.ToString();
        }

        /// <summary>
        /// Uses the same transaction structure as DeleteCreatedViews but keeps the views. It counts
        /// only bundles where something was actually deleted.
        /// </summary>
        internal string RemoveFromSheets(IList<SheetOpeningBundle> bundles, Action<int, int> progress = null)
        {
            int types = 0;
            StringBuilder problems = new StringBuilder();
            using (Transaction transaction = new Transaction(document, "ZENTANOR Remove Opening Views From Sheets"))
            {
                if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Revit did not start the sheet-removal transaction.");
                RevitTransactionPolicy.Configure(transaction);
                try
                {
                    int done = 0;
                    foreach (SheetOpeningBundle bundle in bundles)
                    {
                        using (SubTransaction item = new SubTransaction(document))
                        {
                            if (item.Start() != TransactionStatus.Started)
                            {
                                problems.AppendLine(bundle.Opening.Identity.Label + " — item transaction did not start.");
                                continue;
                            }
                            try
                            {
                                // Runs even when the bundle has no owned views; frames and role
                                // viewports can still be found by key.
                                bool changed = RemoveFromSheetsCore(bundle, OwnedViews(bundle));
                                if (item.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit this type.");
                                if (changed) types++;
                            }
                            catch (Exception error)
                            {
                                if (item.GetStatus() == TransactionStatus.Started) item.RollBack();
                                problems.AppendLine(bundle.Opening.Identity.Label + " — " + error.Message);
                            }
                        }
                        done++;
                        if (progress != null) progress(done, bundles.Count);
                    }
                    if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit the sheet-removal transaction.");
                }
                catch
                {
                    if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
                    throw;
                }
            }
            StringBuilder result = new StringBuilder();
            result.AppendLine("Removed tool placement and preparation for " + types + " door / window types. The views were preserved.");
            if (problems.Length > 0) { result.AppendLine(); result.AppendLine("Not removed:"); result.Append(problems); }
            return result.ToString();
        }

        /// <summary>
        /// Collects ids into a set, so an element matched by several roles or searches is deleted
        /// once. It gathers three groups: role-tagged viewports and frames anywhere in the
        /// document, any viewport of an owned view on a sheet holding a frame, and elements inside
        /// owned views recorded under a preparation role. It returns false without calling Delete
        /// when nothing matched.
        /// </summary>
        private bool RemoveFromSheetsCore(SheetOpeningBundle bundle, IList<View> views)
        {
            string key = PreparationKey(bundle);
            HashSet<long> ids = new HashSet<long>();
            foreach (string role in ViewportRoles())
                foreach (Element element in OwnedElements(key + "|" + role))
                    ids.Add(RevitElementId.ValueCompat(element.Id));
            List<Element> frames = OwnedElements(key + "|FRAME");
            foreach (Element frame in frames) ids.Add(RevitElementId.ValueCompat(frame.Id));
            HashSet<long> viewIds = new HashSet<long>(views.Select(view => RevitElementId.ValueCompat(view.Id)));
            // A frame's OwnerViewId is the sheet it sits on. Only those sheets are searched, so
            // placements of the same views on other sheets remain.
            HashSet<long> frameSheets = new HashSet<long>(frames.Select(frame => RevitElementId.ValueCompat(frame.OwnerViewId)));
            if (frameSheets.Count > 0)
                foreach (Viewport viewport in new FilteredElementCollector(document).OfClass(typeof(Viewport)).Cast<Viewport>())
                    if (frameSheets.Contains(RevitElementId.ValueCompat(viewport.SheetId)) && viewIds.Contains(RevitElementId.ValueCompat(viewport.ViewId)))
                        ids.Add(RevitElementId.ValueCompat(viewport.Id));
            // The collector is scoped to each view, and the break stops role checks after the
            // first match.
            foreach (View view in views)
                foreach (Element element in new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType())
                    foreach (string role in PreparationRoles)
                        if (RevitViewOwnership.IsRecorded(element, key + "|" + role)) { ids.Add(RevitElementId.ValueCompat(element.Id)); break; }
            if (ids.Count == 0) return false;
            document.Delete(ids.Select(RevitElementId.Create).ToList());
            return true;
        }

        /// <summary>
        /// Keys views by id, so a view found through several owner keys appears once. IsRecorded is
        /// checked again on each view returned by Find.
        /// </summary>
        private List<View> OwnedViews(SheetOpeningBundle bundle)
        {
            Dictionary<long, View> map = new Dictionary<long, View>();
            foreach (string owner in ViewOwnerKeys(bundle))
                foreach (View view in RevitViewOwnership.Find(document, owner))
                    if (RevitViewOwnership.IsRecorded(view, owner))
                        map[RevitElementId.ValueCompat(view.Id)] = view;
            return map.Values.ToList();
        }

        /// <summary>
        /// Gives four keys: plan and section on the exterior side, plus exterior and interior
        /// elevations. They are produced lazily on each enumeration.
        /// </summary>
        private IEnumerable<string> ViewOwnerKeys(SheetOpeningBundle bundle)
        {
            yield return RevitViewCreationService.OwnerKey(bundle.Opening, RequestedViewKind.Plan, "Exterior");
            yield return RevitViewCreationService.OwnerKey(bundle.Opening, RequestedViewKind.Section, "Exterior");
            yield return RevitViewCreationService.OwnerKey(bundle.Opening, RequestedViewKind.Elevation, "Exterior");
            yield return RevitViewCreationService.OwnerKey(bundle.Opening, RequestedViewKind.Elevation, "Interior");
        }

        /// <summary>
        /// Scans every non-type element in the document for each key requested.
        /// </summary>
        private List<Element> OwnedElements(string key)
        {
            return new FilteredElementCollector(document).WhereElementIsNotElementType().Where(element => RevitViewOwnership.IsRecorded(element, key)).ToList();
        }

        private static IEnumerable<string> ViewportRoles() { return new[] { "VIEWPORT_P", "VIEWPORT_E", "VIEWPORT_S" }; }
        /// <summary>
        /// Roles are appended after another "|", giving a key such as the prefix, bundle.Key and
        /// "|FRAME".
        /// </summary>
        internal static string PreparationKey(SheetOpeningBundle bundle) { return "zentanor.doorwindowschedules.sheetprep|" + bundle.Key; }
        private static readonly string[] PreparationRoles = new[] { "PLAN_BREAK_L", "PLAN_BREAK_R", "SECTION_BREAK", "ZERO", "ZERO_SECTION", "ELEV_COVER", "TXT_E", "TXT_S", "TXT_P", "TXT_IN_S", "TXT_OUT_S", "TXT_IN_P", "TXT_OUT_P", "DIM_W", "DIM_H", "DIM_H_CHAIN", "DIM_H_TOTAL", "DIM_S_H", "DIM_S_H_CHAIN", "DIM_S_H_TOTAL" };
    }
}
