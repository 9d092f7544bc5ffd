/*
 * Runs one browser action against the active Revit document. It first checks that the request's
 * context key still matches the current document, then either hands the selection to an external
 * exporter delegate, places the selected views on a chosen sheet, or exports schedules as workbook
 * or image tables. Execute resolves unique ids to views and records a note for each unusable id.
 * Placement and export then add one note per item, and Execute shows all notes in a single report
 * dialog, while the exporter path returns without a report. Sheet and folder choices are saved
 * through RememberActionChoice under the context key, and every item runs in its own try block, so
 * one failure does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.ZentanorProjectBrowser
{
    internal sealed class BrowserActionRequest
    {
        /// <summary>
        /// ExpectedDocument is compared by reference with the live document, not by title or path.
        /// </summary>
        internal BrowserAction Kind; internal string DocumentKey; internal string ContextKey; internal string OutputFolder; internal string DestinationSheet; internal string[] UniqueIds; internal object ExpectedDocument;
    }

    internal static class BrowserActions
    {
        internal static void Execute(UIApplication app, BrowserActionRequest request)
        {
            // Context keys belong to each Document object, so a closed and reopened or switched
            // project fails this check even if it has the same title.
            UIDocument ui = app.ActiveUIDocument; if (ui == null || !ui.Document.IsValidObject || BrowserCatalogBuilder.ContextKey(ui.Document) != request.ContextKey) throw new InvalidOperationException("The browser project changed. Refresh and select items again.");
            Document document = ui.Document;
            if (request.Kind == BrowserAction.Exporter)
            {
                // The exporter path also needs the exact Document object the snapshot was built
                // from.
                if (!object.ReferenceEquals(document, request.ExpectedDocument)) throw new InvalidOperationException("The browser's source document is no longer current. Refresh before sending selection.");
                SendExporter(app, request); return;
            }
            List<View> views = new List<View>(); List<string> notes = new List<string>();
            // Distinct stops an id listed twice from being placed or exported twice. Missing ids,
            // non-view elements and templates become notes instead.
            foreach (string uniqueId in request.UniqueIds.Distinct()) { View view = document.GetElement(uniqueId) as View; if (view == null || view.IsTemplate) notes.Add(uniqueId + ": deleted or unsupported item."); else views.Add(view); }
            if (request.Kind == BrowserAction.Place) Place(app, views, notes, request); else ExportSchedules(app, views, notes, request.Kind == BrowserAction.Image, request);
            // The fallback text appears only when nothing at all produced a note.
            BrowserActionDialog.Report(app, notes.Count == 0 ? "No eligible items." : string.Join(Environment.NewLine, notes));
        }

        private static void Place(UIApplication app, IList<View> views, List<string> notes, BrowserActionRequest request)
        {
            Document document = app.ActiveUIDocument.Document;
            // Placeholder sheets cannot host views, so they are dropped. The rest are listed in
            // sheet-number order for the picker.
            List<ViewSheet> sheets = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => !s.IsPlaceholder).OrderBy(s => s.SheetNumber).ToList();
            string destination = BrowserActionDialog.ChooseSheet(app, sheets.Select(s => s.UniqueId).ToArray(), sheets.Select(s => s.SheetNumber + " | " + s.Name).ToArray(), request.DestinationSheet);
            if (destination == null) { notes.Add("Placement cancelled. No items changed."); return; }
            ZentanorProjectBrowserRuntime.RememberActionChoice(request.ContextKey, null, destination);
            // IsModifiable is true while a transaction is already open, and the loop below must
            // start its own transactions.
            ViewSheet sheet = document.GetElement(destination) as ViewSheet; if (sheet == null || document.IsReadOnly || document.IsModifiable) throw new InvalidOperationException("The chosen sheet cannot be modified in the current mode.");
            int index = 0;
            // Each view gets its own transaction, so a failure rolls back only that item. Index
            // counts only successful placements.
            foreach (View view in views) try
            {
                if (view is ViewSheet) throw new InvalidOperationException("A sheet cannot be placed on another sheet.");
                ViewSchedule schedule = view as ViewSchedule;
                // Schedules skip this check because they are placed as ScheduleSheetInstance, not
                // as viewports.
                if (schedule == null && !Viewport.CanAddViewToSheet(document, sheet.Id, view.Id)) throw new InvalidOperationException("Revit does not permit a viewport for this item on this sheet.");
                using (Transaction transaction = new Transaction(document, "BRIVOTO Browser place selected item"))
                {
                    if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start placement.");
                    // Starts at the centre of the sheet outline and shifts 0.1 right and 0.1 down
                    // per placed item, so views do not stack exactly. For an outline of U 0..2.76
                    // and V 0..1.95, the first goes to (1.38, 0.975) and the second to (1.48,
                    // 0.875).
                    XYZ point = new XYZ((sheet.Outline.Min.U + sheet.Outline.Max.U) / 2.0 + index * .1, (sheet.Outline.Min.V + sheet.Outline.Max.V) / 2.0 - index * .1, 0);
                    if (schedule != null) ScheduleSheetInstance.Create(document, sheet.Id, schedule.Id, point); else Viewport.Create(document, sheet.Id, view.Id, point);
                    if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back this placement.");
                }
                index++; notes.Add(view.Name + ": placed on " + sheet.SheetNumber + ".");
            } catch (Exception ex) { notes.Add(view.Name + ": not placed — " + ex.Message); }
        }

        private static void SendExporter(UIApplication app, BrowserActionRequest request)
        {
            Action<UIApplication, Document, string[]> handoff = ZentanorProjectBrowserRuntime.ExporterHandoff;
            if (handoff == null) throw new InvalidOperationException("The verified host-authorized Smart Exporter selection bridge is unavailable. No export was started.");
            // Passes a copy of the ids, with null treated as empty, so the receiver cannot change
            // the request's array.
            handoff(app, (Document)request.ExpectedDocument, (string[])(request.UniqueIds ?? new string[0]).Clone());
        }

        private static void ExportSchedules(UIApplication app, IList<View> views, List<string> notes, bool image, BrowserActionRequest request)
        {
            ViewSchedule[] schedules = views.OfType<ViewSchedule>().ToArray();
            foreach (View skipped in views.Where(v => !(v is ViewSchedule))) notes.Add(skipped.Name + ": not a schedule; skipped.");
            // With no schedules, no folder prompt appears; only the skip notes remain.
            if (schedules.Length == 0) return;
            string folder = BrowserActionDialog.ChooseFolder(app, request.OutputFolder);
            if (folder == null) { notes.Add("Schedule export cancelled."); return; }
            ZentanorProjectBrowserRuntime.RememberActionChoice(request.ContextKey, folder, null);
            foreach (ViewSchedule view in schedules) try
            {
                ScheduleTable table = new ScheduleTable { Title = view.Name };
                TableData data = view.GetTableData();
                // Reads only the header and body sections, in that order, into one flat row list.
                foreach (SectionType section in new[] { SectionType.Header, SectionType.Body })
                {
                    TableSectionData sectionData = data.GetSectionData(section);
                    if (sectionData.NumberOfRows == 0 || sectionData.NumberOfColumns == 0) continue;
                    for (int row = sectionData.FirstRowNumber; row <= sectionData.LastRowNumber; row++)
                    {
                        List<string> fields = new List<string>();
                        for (int col = sectionData.FirstColumnNumber; col <= sectionData.LastColumnNumber; col++)
                        {
                            // One graphic cell abandons the whole schedule through the catch
                            // below, so no partial file is written.
                            if (sectionData.GetCellType(row, col) == CellType.Graphic) throw new InvalidOperationException("Schedule contains graphic cells. Text-table export cannot preserve those graphics.");
                            fields.Add(view.GetCellText(section, row, col) ?? "");
                        }
                        table.Rows.Add(fields.ToArray());
                    }
                }
                if (table.Rows.Count == 0) throw new InvalidOperationException("Schedule has no readable cells.");
                // Adding the element id keeps file names apart for schedules whose cleaned names
                // are the same.
                string baseName = ScheduleTableFiles.SafeName(view.Name) + "-" + BrowserCatalogBuilder.IdValue(view.Id);
                string result = image ? ScheduleTableFiles.WriteImages(folder, baseName, table, null) : ScheduleTableFiles.WriteWorkbook(folder, baseName, table, null);
                notes.Add(view.Name + ": " + result);
            } catch (Exception ex) { notes.Add(view.Name + ": not exported — " + ex.Message); }
            // Added once after all schedules, whether or not any export succeeded.
            notes.Add("Exports contain displayed cell text. Excel is a real .xlsx workbook with text values; PNG is a readable table rendering, not a pixel-identical Revit sheet capture. Model values, merges, graphics and formulas are not edited.");
        }
    }
}
