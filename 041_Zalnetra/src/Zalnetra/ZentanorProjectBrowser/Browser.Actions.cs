/*
 * Runs the browser's selection actions in Revit: placing selected views or schedules on a sheet,
 * exporting schedules as text tables, or passing the selection to an exporter callback.
 * BrowserActions.Execute first checks that the active document still matches the request's context
 * key, resolves the requested unique ids into views, then calls Place or ExportSchedules. Those
 * ask the user through BrowserActionDialog and append one note per item, and the notes are shown
 * at the end in a read-only results dialog. Every dialog is owned by the Revit main window through
 * NativeOwner, and the chosen sheet or folder is handed back to the runtime.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.ZentanorProjectBrowser
{
    /// <summary>
    /// Modal form hosting one body control above a single action button; the constructor is
    /// private, so Report and ChooseSheet are the only ways to show it.
    /// </summary>
    internal sealed class BrowserActionDialog : Form
    {
        /// <summary>
        /// arranging guards OnLayout against re-entry, because the SetBounds calls it makes raise
        /// layout again.
        /// </summary>
        readonly TableLayoutPanel content; readonly Button actionButton; bool arranging;
        BrowserActionDialog(string title, Control body, string action)
        {
            // With content at Left 28 and Width 664 the side margins start equal (28 + 664 + 28 =
            // 720), which OnLayout then keeps.
            ClientSize = new Size(720, 520); StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, title + " | v0.2.13");
            content = new TableLayoutPanel { Name = "browserActionContent", Left = 28, Top = 76, Width = 664,
                Height = 358, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom,
                ColumnCount = 1, RowCount = 3, Padding = Padding.Empty, Margin = Padding.Empty };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Three rows: the body takes all leftover height, then an 8-pixel gap, then a 32-pixel
            // button row.
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); content.RowStyles.Add(new RowStyle(SizeType.Absolute, 8)); content.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            body.Dock = DockStyle.Fill; body.Margin = Padding.Empty; content.Controls.Add(body, 0, 0);
            TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty, ColumnCount = 5, RowCount = 1 };
            // Columns 0, 2 and 4 each get a third of the free width and columns 1 and 3 are
            // 8-pixel gutters. Only column 4 is filled, so the action button sits in the right
            // third.
            for (int i = 0; i < 5; i++) buttons.ColumnStyles.Add(new ColumnStyle(i % 2 == 0 ? SizeType.Percent : SizeType.Absolute, i % 2 == 0 ? 33.3333f : 8f));
            buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); actionButton = new Button { Text = action, Dock = DockStyle.Fill, Margin = Padding.Empty, DialogResult = DialogResult.OK };
            buttons.Controls.Add(actionButton, 4, 0); content.Controls.Add(buttons, 0, 2); Controls.Add(content);
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo("BRIVOTO Browser", "0.2.13",
                new ToolRelease("0.2.13", new DateTime(2026,10,22), "Independent row/check selection, chosen-sheet placement and schedule text-table XLSX/PNG export.")));
            // Lets the form shrink to 560x420; OnLayout then refits the content between header and
            // footer.
            ZalnetraUi.EnableResponsiveForm(this, new Size(560, 420));
            AcceptButton = actionButton;
        }
        /// <summary>
        /// Pins the footer to the bottom edge and stretches the content between header and footer,
        /// using the content's left offset as the margin on every side. Both controls are looked up
        /// by name after base layout, so nothing moves until both exist.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs args)
        {
            base.OnLayout(args);
            if (arranging || content == null) return;
            Control header = Controls["__zentanorHeader"]; Control footer = Controls["versionFooter"];
            if (header == null || footer == null) return;
            arranging = true;
            try
            {
                // m comes from the content's current Left, which SetBounds below sets back to m,
                // so the margin stays 28 across repeated layouts; a 720-wide client gives content
                // width 720 - 56 = 664.
                int m = content.Left;
                footer.SetBounds(0, ClientSize.Height - footer.Height, ClientSize.Width, footer.Height);
                // Height is clamped at zero so a very short window cannot give a negative size
                // when header and footer nearly meet.
                content.SetBounds(m, header.Bottom + m, ClientSize.Width - 2 * m, Math.Max(0, footer.Top - header.Bottom - 2 * m));
            }
            finally { arranging = false; }
        }
        /// <summary>
        /// Shows the notes in a scrolling read-only text box with word wrap off, so each note stays
        /// on one line; the call blocks until the dialog closes.
        /// </summary>
        internal static void Report(UIApplication app, string text)
        {
            TextBox body = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = text };
            using (BrowserActionDialog window = new BrowserActionDialog("Browser results", body, "Close"))
                window.ShowDialog(new NativeOwner(app.MainWindowHandle));
        }
        /// <summary>
        /// Returns the id of the picked sheet, or null on cancel or with no row selected. ids and
        /// labels are parallel: the label at index i is shown and the id at i is returned.
        /// </summary>
        internal static string ChooseSheet(UIApplication app, string[] ids, string[] labels, string previous)
        {
            ListBox list = new ListBox { SelectionMode = SelectionMode.One, IntegralHeight = false, HorizontalScrollbar = true, DrawMode = DrawMode.OwnerDrawFixed };
            // Row height follows any later font change but never drops below 32: font height 16
            // gives 32, font height 30 gives 38.
            list.FontChanged += delegate { list.ItemHeight = Math.Max(32, list.Font.Height + 8); };
            list.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                // Owner drawing paints the row background itself, the raised color marking the
                // selected row; e.Index is checked because a draw event can arrive with -1 when
                // the list is empty.
                using (SolidBrush b = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? ZalnetraUi.RaisedBackground : ZalnetraUi.InputBackground)) e.Graphics.FillRectangle(b, e.Bounds);
                // NoPrefix keeps an '&' in a sheet name from being treated as a mnemonic marker.
                if (e.Index >= 0) TextRenderer.DrawText(e.Graphics, Convert.ToString(list.Items[e.Index]), list.Font, e.Bounds, ZalnetraUi.TextPrimary, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
                e.DrawFocusRectangle();
            };
            // Preselects the previous sheet if its id is still listed, else the first sheet, else
            // nothing. Example: previous equals ids[3] selects row 3; a deleted previous sheet
            // selects row 0.
            list.Items.AddRange(labels); list.SelectedIndex = Array.IndexOf(ids, previous) >= 0 ? Array.IndexOf(ids, previous) : labels.Length > 0 ? 0 : -1;
            using (BrowserActionDialog window = new BrowserActionDialog("Choose destination sheet", list, "Place selected items"))
            {
                // With no sheets the button is disabled, so the dialog can only be closed and null
                // comes back.
                window.actionButton.Enabled = ids.Length > 0;
                return window.ShowDialog(new NativeOwner(app.MainWindowHandle)) == DialogResult.OK && list.SelectedIndex >= 0 ? ids[list.SelectedIndex] : null;
            }
        }
        /// <summary>
        /// Last folder confirmed in ChooseFolder during this process; the fallback start folder
        /// when the caller's previous one no longer exists.
        /// </summary>
        static string lastFolder;
        internal static string ChooseFolder(UIApplication app, string previous)
        {
            // Start folder priority: the request's folder if it exists, else lastFolder, else an
            // empty path.
            using (FolderBrowserDialog f = new FolderBrowserDialog { Description = "Choose schedule export folder", SelectedPath = Directory.Exists(previous) ? previous : lastFolder ?? "", ShowNewFolderButton = true })
            {
                if (f.ShowDialog(new NativeOwner(app.MainWindowHandle)) != DialogResult.OK) return null;
                // lastFolder changes only on OK, so a cancelled dialog keeps the earlier choice.
                lastFolder = f.SelectedPath; return lastFolder;
            }
        }
        /// <summary>
        /// Wraps Revit's main window handle as an IWin32Window so each dialog is modal over Revit.
        /// </summary>
        sealed class NativeOwner : IWin32Window { public IntPtr Handle { get; private set; } internal NativeOwner(IntPtr handle) { Handle = handle; } }
    }

    internal sealed class BrowserActionRequest
    {
        internal BrowserAction Kind; internal string DocumentKey, ContextKey, OutputFolder, DestinationSheet; internal string[] UniqueIds;
        /// <summary>
        /// Kept as object and compared by reference in Execute, so only the same Document instance
        /// passes the exporter check.
        /// </summary>
        internal object ExpectedDocument;
    }

    internal static class BrowserActions
    {
        /// <summary>
        /// An InvalidOperationException thrown before the final Report escapes to the caller, so
        /// those failures show no results dialog.
        /// </summary>
        internal static void Execute(UIApplication app, BrowserActionRequest request)
        {
            UIDocument active = app.ActiveUIDocument;
            // The active document's context key must equal the one stored when the request was
            // built; a switched or closed project stops the action here.
            if (active == null || !active.Document.IsValidObject || BrowserCatalogBuilder.ContextKey(active.Document) != request.ContextKey)
                throw new InvalidOperationException("The browser project changed. Refresh and select items again.");
            Document document = active.Document;
            if (request.Kind == BrowserAction.Exporter)
            {
                // The exporter path needs the very same document object, not just an equal key,
                // because it hands that object on.
                if (document != request.ExpectedDocument) throw new InvalidOperationException("The browser's source document is no longer current. Refresh before sending selection.");
                SendExporter(app, request);
                return;
            }
            List<View> views = new List<View>(); List<string> notes = new List<string>();
            // Duplicate ids are handled once. Ids that no longer resolve, resolve to non-views, or
            // name view templates become notes instead of stopping the run.
            foreach (string id in request.UniqueIds.Distinct())
            {
                View v = document.GetElement(id) as View;
                if (v == null || v.IsTemplate) notes.Add(id + ": deleted or unsupported item.");
                else views.Add(v);
            }
            // Every kind other than Place goes to ExportSchedules; Image selects PNG output, any
            // other kind the workbook.
            if (request.Kind == BrowserAction.Place) Place(app, views, notes, request);
            else ExportSchedules(app, views, notes, request.Kind == BrowserAction.Image, request);
            // notes stays empty only when nothing wrote a message, e.g. an export request with no
            // ids, where ExportSchedules returns before adding anything.
            BrowserActionDialog.Report(app, notes.Count == 0 ? "No eligible items." : string.Join(Environment.NewLine, notes));
        }

        static void Place(UIApplication app, IList<View> views, List<string> notes, BrowserActionRequest request)
        {
            Document document = app.ActiveUIDocument.Document;
            // Real sheets only, placeholders excluded, sorted by sheet number; the two arrays
            // built from this list stay index-aligned for ChooseSheet.
            List<ViewSheet> sheets = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => !s.IsPlaceholder).OrderBy(s => s.SheetNumber).ToList();
            string chosen = BrowserActionDialog.ChooseSheet(app, sheets.Select(s => s.UniqueId).ToArray(), sheets.Select(s => s.SheetNumber + " | " + s.Name).ToArray(), request.DestinationSheet);
            if (chosen == null) { notes.Add("Placement cancelled. No items changed."); return; }
            // Recorded before any placement, so the choice is kept even if every item below fails.
            ZentanorProjectBrowserRuntime.RememberActionChoice(request.ContextKey, null, chosen);
            ViewSheet sheet = document.GetElement(chosen) as ViewSheet;
            // Rejects a sheet deleted since it was listed, a read-only document, and an already
            // modifiable document, where an open transaction would keep the new one from starting.
            if (sheet == null || document.IsReadOnly || document.IsModifiable) throw new InvalidOperationException("The chosen sheet cannot be modified in the current mode.");
            // Counts successful placements only, so a failed item leaves no gap in the staggered
            // positions.
            int offset = 0;
            foreach (View view in views)
            {
                try
                {
                    // Each check throws into the catch below, which turns the reason into that
                    // item's note while the loop moves on.
                    if (view is ViewSheet) throw new InvalidOperationException("A sheet cannot be placed on another sheet.");
                    ViewSchedule schedule = view as ViewSchedule;
                    // Schedules skip this check because they are placed as schedule instances, not
                    // viewports.
                    if (schedule == null && !Viewport.CanAddViewToSheet(document, sheet.Id, view.Id)) throw new InvalidOperationException("Revit does not permit a viewport for this item on this sheet.");
                    // One transaction per item, so a failure rolls back only that item.
                    using (Transaction t = new Transaction(document, "BRIVOTO Browser place selected item"))
                    {
                        if (t.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start placement.");
                        // Sheet outline centre shifted right and down by 0.1 per earlier success:
                        // the third placed item (offset 2) lands at centre U + 0.2, centre V -
                        // 0.2.
                        XYZ point = new XYZ((sheet.Outline.Min.U + sheet.Outline.Max.U) / 2 + offset * 0.1, (sheet.Outline.Min.V + sheet.Outline.Max.V) / 2 - offset * 0.1, 0);
                        if (schedule != null) ScheduleSheetInstance.Create(document, sheet.Id, schedule.Id, point); else Viewport.Create(document, sheet.Id, view.Id, point);
                        if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back this placement.");
                    }
                    offset++; notes.Add(view.Name + ": placed on " + sheet.SheetNumber + ".");
                }
                catch (Exception ex) { notes.Add(view.Name + ": not placed — " + ex.Message); }
            }
        }

        static void SendExporter(UIApplication app, BrowserActionRequest request)
        {
            var handoff = ZentanorProjectBrowserRuntime.ExporterHandoff;
            // Without a published callback the whole action fails and nothing is exported.
            if (handoff == null) throw new InvalidOperationException("The verified host-authorized Smart Exporter selection bridge is unavailable. No export was started.");
            // Passes a copy of the ids, or an empty array if they are null, so the callback cannot
            // alter the request's array.
            handoff(app, (Document)request.ExpectedDocument, (string[])(request.UniqueIds ?? new string[0]).Clone());
        }

        static void ExportSchedules(UIApplication app, IList<View> views, List<string> notes, bool image, BrowserActionRequest request)
        {
            ViewSchedule[] schedules = views.OfType<ViewSchedule>().ToArray();
            foreach (View skipped in views.Where(v => !(v is ViewSchedule))) notes.Add(skipped.Name + ": not a schedule; skipped.");
            // With no schedules the folder dialog is never shown.
            if (schedules.Length == 0) return;
            string folder = BrowserActionDialog.ChooseFolder(app, request.OutputFolder);
            if (folder == null) { notes.Add("Schedule export cancelled."); return; }
            ZentanorProjectBrowserRuntime.RememberActionChoice(request.ContextKey, folder, null);
            foreach (ViewSchedule schedule in schedules)
            {
                try
                {
                    ScheduleTable table = new ScheduleTable { Title = schedule.Name };
                    TableData data = schedule.GetTableData();
                    // Only Header and Body are read; other table sections are not exported.
                    foreach (SectionType kind in new[] { SectionType.Header, SectionType.Body })
                    {
                        TableSectionData section = data.GetSectionData(kind);
                        // Empty sections are skipped; the row range is inclusive, so a 3-row body
                        // starting at 0 reads rows 0, 1 and 2.
                        if (section.NumberOfRows == 0 || section.NumberOfColumns == 0) continue;
                        for (int row = section.FirstRowNumber; row <= section.LastRowNumber; row++)
                        {
                            List<string> values = new List<string>();
                            for (int column = section.FirstColumnNumber; column <= section.LastColumnNumber; column++)
                            {
                                // One graphic cell abandons that whole schedule; the catch records
                                // why and the next schedule continues.
                                if (section.GetCellType(row, column) == CellType.Graphic) throw new InvalidOperationException("Schedule contains graphic cells. Text-table export cannot preserve those graphics.");
                                // Null cell text becomes an empty string so each row keeps one
                                // value per column.
                                values.Add(schedule.GetCellText(kind, row, column) ?? "");
                            }
                            table.Rows.Add(values.ToArray());
                        }
                    }
                    if (table.Rows.Count == 0) throw new InvalidOperationException("Schedule has no readable cells.");
                    // Appending the element id value keeps file names distinct when two schedules
                    // share a name.
                    string name = ScheduleTableFiles.SafeName(schedule.Name) + "-" + BrowserCatalogBuilder.IdValue(schedule.Id);
                    notes.Add(schedule.Name + ": " + (image ? ScheduleTableFiles.WriteImages(folder, name, table, null) : ScheduleTableFiles.WriteWorkbook(folder, name, table, null)));
                }
                catch (Exception ex) { notes.Add(schedule.Name + ": not exported — " + ex.Message); }
            }
            // Added once after the loop whenever a folder was chosen, even if every schedule
            // failed.
            notes.Add("Exports contain displayed cell text. Excel is a real .xlsx workbook with text values; PNG is a readable table rendering, not a pixel-identical Revit sheet capture. Model values, merges, graphics and formulas are not edited.");
        }
    }
}
