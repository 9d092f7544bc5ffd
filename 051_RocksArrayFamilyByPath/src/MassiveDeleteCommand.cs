/*
 * Runs Massive Delete. Execute shows the options form seeded with the previous run's choices, asks
 * PreviewElements for the ids those choices select, deletes them in one transaction and reports
 * chosen against actually deleted counts. PreviewElements collects placed content from the chosen
 * scope through MassiveDeleteCatalog.IsPlacedContent. For the entire model only, it also adds the
 * ticked cleanup definitions, after measuring their dependents with a rolled-back deletion. Any
 * exception ends the command as failed and shows its details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// The Massive Delete button: the window chooses what to delete and previews it; Run deletes
    /// those elements in one transaction and reports.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class MassiveDeleteCommand : IExternalCommand
    {
        private const string ToolName = "Massive Delete";

        /// <summary>
        /// The last run's choices, the window's defaults for the rest of the session.
        /// </summary>
        private static MassiveDeleteOptions lastOptions;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            // Family documents are refused, and so are sessions with no active document.
            if (uidoc == null || uidoc.Document.IsFamilyDocument)
            {
                message = "Open a Revit project before running Massive Delete.";
                return Result.Failed;
            }
            Document doc = uidoc.Document;
            try
            {
                MassiveDeleteOptions options;
                using (MassiveDeleteOptionsForm form = new MassiveDeleteOptionsForm(uidoc, doc, lastOptions))
                {
                    // Cancelling, or closing the form without options, leaves lastOptions
                    // unchanged.
                    if (form.ShowDialog() != DialogResult.OK || form.Options == null)
                        return Result.Cancelled;
                    options = form.Options;
                }
                // Stored before deleting, so the choices are remembered even if the deletion then
                // fails.
                lastOptions = options;

                // Runs before the deletion transaction starts, because the preview may open and
                // roll back its own transaction and Revit does not allow a second transaction
                // while one is open.
                MassiveDeletePreview preview = PreviewElements(doc, uidoc, options);
                ICollection<ElementId> deleted;
                using (Transaction transaction = new Transaction(doc, "ZENTANOR - Massive Delete"))
                {
                    transaction.Start();
                    // Revit returns the ids of everything it deleted, including elements removed
                    // along with the chosen ones, so the count can exceed the chosen ids.
                    deleted = doc.Delete(preview.ElementIds);
                    if (transaction.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit rolled back the deletion.");
                }
                // Example: 10 chosen ids and 14 ids returned by Delete report "deleted with them:
                // 4".
                ZalnetraUi.ShowReport(null, ToolName, "Massive Delete Complete",
                    "Deleted: " + deleted.Count + " element(s)." + Environment.NewLine +
                    "Chosen: " + preview.TotalCount + " (cleanup: " + preview.CleanupCount + "); deleted with them: " + (deleted.Count - preview.TotalCount) + ".");
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // The message goes back to Revit, while the report window shows the full exception
                // text, stack trace included.
                message = exception.Message;
                ZalnetraUi.ShowReport(null, ToolName, "Error Details", exception.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// Turns ids into long values so the catalog and the preview can hash and compare them in
        /// sets.
        /// </summary>
        internal static long GetElementIdValue(ElementId id)
        {
            return id.Value;
        }

        /// <summary>
        /// The placed elements of the chosen categories in the scope (pinned ones only when asked),
        /// and, for the entire model, the chosen cleanup definitions, whose deletion is tried and
        /// rolled back to count what Revit would delete with them.
        /// </summary>
        internal static MassiveDeletePreview PreviewElements(Document doc, UIDocument uidoc, MassiveDeleteOptions options)
        {
            // Category ids become long values so each element's category can be looked up in a
            // set.
            HashSet<long> categories = new HashSet<long>(options.CategoryIds.Select(GetElementIdValue));
            IEnumerable<Element> scoped;
            if (options.Scope == MassiveDeleteScope.ActiveView)
            {
                if (doc.ActiveView == null) throw new InvalidOperationException("There is no active view.");
                // A collector bound to the view yields only the elements visible in that view.
                scoped = new FilteredElementCollector(doc, doc.ActiveView.Id).WhereElementIsNotElementType();
            }
            else if (options.Scope == MassiveDeleteScope.CurrentSelection)
                scoped = uidoc.Selection.GetElementIds().Select(doc.GetElement).Where(delegate(Element element) { return element != null; });
            else
                scoped = new FilteredElementCollector(doc).WhereElementIsNotElementType();

            MassiveDeletePreview preview = new MassiveDeletePreview();
            preview.ElementIds.AddRange(scoped.Where(delegate(Element element)
            {
                // Pinned elements pass only when the options include them.
                return MassiveDeleteCatalog.IsPlacedContent(element) && categories.Contains(GetElementIdValue(element.Category.Id)) && (options.IncludePinnedElements || !element.Pinned);
            }).Select(delegate(Element element) { return element.Id; }));
            // Cleanup definitions are model-wide, so the active-view and selection scopes stop
            // here with placed content only.
            if (options.Scope != MassiveDeleteScope.EntireModel)
                return preview;

            // The catalog is rebuilt so cleanup ids reflect the model as it is now, not as the
            // window listed it; only cleanup entries whose key was ticked are kept.
            List<MassiveDeleteEntry> cleanup = MassiveDeleteCatalog.Build(doc).Where(delegate(MassiveDeleteEntry entry) { return entry.IsCleanup && options.SelectionKeys.Contains(entry.Key); }).ToList();
            List<ElementId> cleanupIds = cleanup.SelectMany(delegate(MassiveDeleteEntry entry) { return entry.ElementIds; })
                .Where(delegate(ElementId id) { return options.IncludePinnedElements || !doc.GetElement(id).Pinned; }).ToList();
            // With nothing to clean up, no probe transaction opens and the cleanup counts stay
            // zero.
            if (cleanupIds.Count == 0)
                return preview;
            using (Transaction probe = new Transaction(doc, "ZENTANOR - Massive Delete cleanup preview"))
            {
                probe.Start();
                // Example: deleting 5 definitions that returns 8 ids gives 3 dependents; the
                // rollback then undoes the deletion, so the model is unchanged.
                preview.CleanupDependentCount = doc.Delete(cleanupIds).Count - cleanupIds.Count;
                probe.RollBack();
            }
            preview.CleanupCount = cleanupIds.Count;
            preview.ElementIds.AddRange(cleanupIds);
            StringBuilder report = new StringBuilder("Tried and rolled back; nothing is deleted until Run." + Environment.NewLine);
            foreach (MassiveDeleteEntry entry in cleanup)
                report.AppendLine(entry.Group + " | " + entry.Name + ": " + entry.ElementIds.Count(cleanupIds.Contains));
            report.Append("Elements Revit would delete with them: " + preview.CleanupDependentCount + ".");
            preview.CleanupReport = report.ToString();
            return preview;
        }
    }
}
