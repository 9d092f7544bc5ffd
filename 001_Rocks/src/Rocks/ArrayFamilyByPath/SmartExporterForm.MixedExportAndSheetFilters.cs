/*
 * Drives the exporter form's sheet list and its mixed-format export preview. RefreshMixedPreview
 * works out, for each grid row, which of the chosen output formats the item supports, and gates
 * the Export button on that; TryPrepareMixedExport then turns the checked items into a request.
 * Sheet details and sheet parameter values are loaded in slices of about 40 ms, each re-queued
 * with BeginInvoke, and generation counters stop stale slices. Once parameters are loaded, the
 * filter catalog and value list are rebuilt, and MatchesSheetFilters and CompareSheetItems use
 * them to filter and order the rows the grid shows.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : Form
    {
        private void RefreshMixedPreview()
        {
            // Skips work until a browser selection exists and its collection has finished.
            // RunInRevitContext returning false ends this call, and the method is passed to it as
            // the action to run.
            if (browserSelection == null || browserCollecting) return;
            if (!RunInRevitContext(RefreshMixedPreview)) return;
            if (!EnsureMixedNames()) return;
            MixedFormat formats = SelectedMixedFormats();
            int checkedCount = sheets.Count(i => i.IsChecked);
            int ready = 0;
            // The flag stays raised while cells are written and is reset in finally, even if a row
            // write throws.
            updatingGrid = true;
            try
            {
                foreach (DataGridViewRow row in sheetGrid.Rows)
                {
                    var item = row.Tag as SheetExportItem;
                    if (item == null) continue;
                    // The chosen formats for this item are the selected formats it also supports
                    // (bitwise AND).
                    var chosen = item.Formats & formats;
                    string capability = !string.IsNullOrEmpty(item.TransferReason)?item.TransferReason:MixedCapabilityPolicy.Describe(item.Formats);
                    // Holds the selected formats the item lacks. For example, with two formats
                    // selected and only the first supported, only the second is described here.
                    string unavailable = MixedCapabilityPolicy.Describe((MixedFormat)((int)formats & ~(int)item.Formats));
                    if(item.ItemKind=="Schedule"||item.ItemKind=="Panel schedule")capability+=
                        " | Table outputs contain displayed text; graphics, merges and original styling are not preserved. Graphic cells are rejected.";
                    if(item.IsChecked)
                    {
                        // A checked item counts as ready only if it supports at least one selected
                        // format and has no naming problem.
                        if(chosen!=0 && string.IsNullOrEmpty(item.MixedNameReason))ready++;
                        capability=(chosen==0?"No chosen format supported. ":"Ready: "+MixedCapabilityPolicy.Describe(chosen)+". ")+capability;
                        if(unavailable.Length>0)capability+=" | Unavailable: "+unavailable;
                    }
                    if(!string.IsNullOrEmpty(item.MixedNameReason))capability+=" | "+item.MixedNameReason;
                    item.PreviewStatus = capability;
                    row.Cells[2].Value = item.SheetName;
                    row.Cells[3].Value = item.MixedPlannedName;
                    row.Cells[4].Value = "";
                    row.Cells[5].Value = capability;
                    // Rows whose item supports no format at all are drawn in the danger colour,
                    // whether or not they are checked.
                    row.DefaultCellStyle.ForeColor = item.Formats == MixedFormat.None ? ZalnetraUi.Danger : ZalnetraUi.TextPrimary;
                }
            }
            finally { updatingGrid = false; }
            // Export is allowed only when something is checked, at least one checked item is ready
            // and some format is selected.
            requestReady = checkedCount > 0 && ready > 0 && formats != MixedFormat.None;
            exportButton.Enabled = requestReady && !executionInProgress;
            pdfPreviewButton.Enabled = false; togetherButton.Enabled = false;
            statusLabel.Text = checkedCount+" items checked; "+ready+" have a chosen format. Unsupported item/format pairs are reported; nothing exports until Export.";
            if(workflow!=null)
            {
                workflow.SelectionCount.Text = checkedCount+" items selected";
                workflow.NextButton.Enabled = checkedCount>0 && !executionInProgress;
                // The output table on the third workflow page gets one row per checked item per
                // selected format, including formats the item cannot produce.
                if(workflow.Pages.SelectedIndex==2)
                {
                    workflow.OutputGrid.Rows.Clear();
                    foreach(var item in sheets.Where(i=>i.IsChecked))foreach(var format in MixedCapabilityPolicy.Values(formats))
                    {
                        string state=(item.Formats&format)==0?"Unavailable for this item":item.PreviewStatus;
                        workflow.OutputGrid.Rows.Add(item.SheetNumber,item.SheetName,format.ToString().ToUpperInvariant(),
                            "Native / displayed table","Preserved",string.IsNullOrEmpty(item.MixedPlannedName)?outputFolderTextBox.Text:
                            MixedOutputFiles.PreviewPath(BuildRequest(),item.MixedPlannedName,format,
                            item.ItemKind=="Schedule"||item.ItemKind=="Panel schedule"),state);
                    }
                }
            }
        }

        private bool TryPrepareMixedExport(out SmartExportRequest request, out SmartExportPlan plan)
        {
            // The request is built before validation, but Request is assigned only after every
            // check passes.
            request = BuildRequest(); plan = new SmartExportPlan();
            request.IsBrowserSelection = true;
            // The native primary flag is removed, so AdditionalFormats carries only the extra
            // selected formats.
            request.AdditionalFormats = SelectedMixedFormats() & ~MixedFormat.NativePrimary;
            request.ExactUniqueIds = sheets.Where(i => i.IsChecked).Select(i => i.UniqueId).ToArray();
            // ToDictionary throws if two checked items share a UniqueId. Items with no planned
            // name map to an empty string.
            request.ExpectedMixedNames = sheets.Where(i => i.IsChecked)
                .ToDictionary(i => i.UniqueId, i => i.MixedPlannedName ?? "", StringComparer.Ordinal);
            // An empty selection or no selected format is rejected here rather than widened to
            // every item.
            if (browserCollecting || request.ExactUniqueIds.Length == 0 || SelectedMixedFormats() == MixedFormat.None)
            {
                ZalnetraUi.ShowReport(this,"BRIVOTO Exporter","Export Cannot Start","Choose at least one item and one supported output format. Empty selection never exports all."); return false;
            }
            if (request.ExportPdf && request.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile)
            {
                ZalnetraUi.ShowReport(this,"BRIVOTO Exporter","Export Cannot Start","Browser mixed selections currently require Separate files. Normal sheet combined export is unchanged."); return false;
            }
            // Any exception from folder validation is shown to the user and stops the export.
            try { MixedOutputFiles.ValidateFolder(request.OutputFolder); }
            catch (Exception ex) { ZalnetraUi.ShowReport(this,"BRIVOTO Exporter","Export Cannot Start",ex.Message); return false; }
            Request = request; return true;
        }
        private void ScheduleSheetSearch()
        {
            // Records that a search is due, then reuses the preview scheduler to run it.
            sheetSearchPending = true;
            SchedulePreview();
        }
        private void QueueVisibleSheetDetails()
        {
            // Only runs in the non-browser path or the legacy browser collection mode.
            if (browserSelection != null && !legacyBrowserSheetCollection) return;
            // sheetDetailsPending allows at most one queued batch at a time, and nothing is queued
            // while the form is hidden, minimized, closing or busy.
            if (sheetDetailsPending || !sheetsCollected || sheetCollectionInProgress ||
                IsDisposed || Disposing || lifecycleClosing || executionInProgress ||
                !Visible || WindowState == FormWindowState.Minimized || !IsHandleCreated) return;
            sheetDetailsPending = true;
            // The batch is deferred to the UI message loop. The form state is checked again
            // because it may have closed in the meantime.
            BeginInvoke((MethodInvoker)(() =>
            {
                if (IsDisposed || Disposing || lifecycleClosing) { sheetDetailsPending = false; return; }
                Action action = delegate
                {
                    bool continueRendering = false;
                    // The pending flag is cleared in finally so a throwing batch does not block
                    // later queues. A true result means rows are left, so another batch is queued.
                    try { continueRendering = LoadVisibleSheetDetails(); }
                    finally { sheetDetailsPending = false; }
                    if (continueRendering) QueueVisibleSheetDetails();
                };
                if (RunInRevitContext(action)) action();
            }));
        }
        private bool LoadVisibleSheetDetails()
        {
            if (!sheetsCollected || sheetCollectionInProgress || executionInProgress ||
                WindowState == FormWindowState.Minimized || !sheetGrid.Visible) return false;
            // A negative first displayed index means no row is on screen.
            int firstIndex = sheetGrid.FirstDisplayedScrollingRowIndex;
            if (firstIndex < 0) return false;
            // DisplayedRowCount(true) includes a partly visible last row. The end is clamped to
            // Rows.Count.
            int lastIndex = Math.Min(sheetGrid.Rows.Count, firstIndex + sheetGrid.DisplayedRowCount(true));
            var stopwatch = Stopwatch.StartNew();
            int loaded = 0;
            for (int rowIndex = firstIndex; rowIndex < lastIndex; rowIndex++)
            {
                DataGridViewRow row = sheetGrid.Rows[rowIndex];
                var item = row.Tag as SheetExportItem;
                if (item == null) continue;
                // A row is skipped only if its info is already cached and both grid cells already
                // show the item's values.
                bool alreadyCached = documentCache.HasSheetDisplayInfo(item.SheetId);
                if (alreadyCached && item.PaperSize != null && Object.Equals(row.Cells[6].Value, item.Revision)
                    && Object.Equals(row.Cells[7].Value, item.PaperSize)) continue;
                ApplySheetDisplayInfo(item);
                // loaded counts only rows that needed a fresh lookup, not ones filled from the
                // cache.
                if (!alreadyCached) loaded++;
                if (!Object.Equals(row.Cells[6].Value, item.Revision)) row.Cells[6].Value = item.Revision;
                if (!Object.Equals(row.Cells[7].Value, item.PaperSize)) row.Cells[7].Value = item.PaperSize;
                // The budget is 40 ms. For example, if rows 10 to 29 are visible and time runs out
                // at row 15, it returns true because 16 is below 30, and the caller queues the
                // remaining rows.
                if (stopwatch.ElapsedMilliseconds >= 40)
                {
                    if (loaded > 0) RecordPerformance("visible-details",loaded,stopwatch.ElapsedMilliseconds,stopwatch.ElapsedMilliseconds);
                    return rowIndex + 1 < lastIndex;
                }
            }
            if (loaded > 0) RecordPerformance("visible-details",loaded,stopwatch.ElapsedMilliseconds,stopwatch.ElapsedMilliseconds);
            return false;
        }
        private void QueueSheetListRefresh()
        {
            if (browserSelection != null && !legacyBrowserSheetCollection) return;
            // Runs only when a refresh has been requested and none is already queued.
            if (!sheetListRefreshPending || sheetListRefreshQueued || sheetCollectionInProgress ||
                executionInProgress || IsDisposed || Disposing || lifecycleClosing || !IsHandleCreated ||
                !Visible || WindowState == FormWindowState.Minimized) return;
            sheetListRefreshQueued = true;
            BeginInvoke((MethodInvoker)(() =>
            {
                // The queued flag is cleared first so a later request can queue again, even if
                // this one then bails out.
                sheetListRefreshQueued = false;
                if (!sheetListRefreshPending || executionInProgress || IsDisposed || Disposing ||
                    lifecycleClosing || !Visible || WindowState == FormWindowState.Minimized) return;
                BeginSheetCollection();
            }));
        }
        private void ApplySheetDisplayInfo(SheetExportItem item)
        {
            ViewSheet sheet = document.GetElement(item.SheetId) as ViewSheet;
            // Elements that are missing or are not sheets leave the item unchanged.
            if (sheet == null) return;
            SmartExporterSheetDisplayInfo info = documentCache.GetSheetDisplayInfo(sheet);
            item.Revision = info.Revision;
            item.PaperSize = info.PaperSize;
            item.Orientation = info.Orientation;
        }
        private void RecordPerformance(string phase, int count, long wallMilliseconds, long workMilliseconds)
        {
            try
            {
                // Timings are appended to a per-user folder under local application data.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZALNETRA","SmartExporter","performance");
                Directory.CreateDirectory(folder);
                // The invariant culture and the round-trip "O" format keep the lines parseable
                // whatever the user's locale.
                string line = string.Format(CultureInfo.InvariantCulture,
                    "{0:O} session={1} phase={2} count={3} wall_ms={4} work_ms={5} tool={6}\r\n",
                    DateTime.UtcNow,performanceSession,phase,count,wallMilliseconds,workMilliseconds,
                    SmartExporterReleaseInfo.Current.Version);
                // There is one file per UTC day. Once it passes 1 MiB, further lines that day are
                // dropped.
                string file = Path.Combine(folder,"timings-"+DateTime.UtcNow.ToString("yyyyMMdd",CultureInfo.InvariantCulture)+".log");
                if(File.Exists(file)&&new FileInfo(file).Length>1048576)return;
                File.AppendAllText(file,line,new System.Text.UTF8Encoding(false));
            }
            catch
            {
            }
        }
        private void InitializeSheetFilterControls(SmartExporterSessionState state, Control temporaryParent)
        {
            // A null state is replaced with defaults so a first run has nothing to restore.
            state = state ?? new SmartExporterSessionState();
            visibleSheetParameterColumns.Clear();
            // Saved column names are restored without blanks or case-insensitive duplicates, and
            // are trimmed.
            foreach (string column in state.VisibleSheetParameterColumns ?? new List<string>())
                if (!string.IsNullOrWhiteSpace(column) && !visibleSheetParameterColumns.Contains(column, StringComparer.CurrentCultureIgnoreCase))
                    visibleSheetParameterColumns.Add(column.Trim());
            // With no saved sort column, sorting is by sheet number ascending, whatever the saved
            // ascending flag says.
            sheetSortColumn = String.IsNullOrWhiteSpace(state.SheetSortColumn) ? "SheetNumber" : state.SheetSortColumn;
            sheetSortAscending = String.IsNullOrWhiteSpace(state.SheetSortColumn) || state.SheetSortAscending;
            sheetFilterParameterComboBox = new ComboBox { Name = "brivotoExporterSheetFilterParameter", DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false };
            sheetFilterOperatorComboBox = new ComboBox { Name = "brivotoExporterSheetFilterOperator", DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (string operatorName in new[] { "Contains", "Equals", "Does not equal", "Starts with", "Ends with", "Does not contain", "Is empty", "Is not empty" })
                sheetFilterOperatorComboBox.Items.Add(operatorName);
            // If the saved operator is not in the list, SelectedIndex stays -1 and the next line
            // falls back to the first entry, "Contains".
            sheetFilterOperatorComboBox.SelectedItem = String.IsNullOrWhiteSpace(state.SheetFilterOperator) ? "Contains" : state.SheetFilterOperator;
            if (sheetFilterOperatorComboBox.SelectedIndex < 0) sheetFilterOperatorComboBox.SelectedIndex = 0;
            // The saved value is held here until a value list can be built once parameters have
            // loaded.
            pendingSheetFilterValue = state.SheetFilterValue ?? String.Empty;
            sheetFilterValueComboBox = new ComboBox
            {
                Name = "brivotoExporterSheetFilterValue",
                DropDownStyle = ComboBoxStyle.DropDown,
                FormattingEnabled = true,
                Text = pendingSheetFilterValue
            };
            // An empty string item is displayed as "(Empty)", while the item itself stays empty
            // for matching.
            sheetFilterValueComboBox.Format += delegate(Object sender, ListControlConvertEventArgs args)
            {
                if (String.Equals(args.ListItem as String, String.Empty, StringComparison.Ordinal)) args.Value = "(Empty)";
            };
            clearSheetFiltersButton = new Button { Name = "brivotoExporterClearSheetFilters", Text = "Clear filters" };
            temporaryParent.Controls.Add(sheetFilterParameterComboBox);
            temporaryParent.Controls.Add(sheetFilterOperatorComboBox);
            temporaryParent.Controls.Add(sheetFilterValueComboBox);
            temporaryParent.Controls.Add(clearSheetFiltersButton);
            // Selection changes caused by rebuilding the catalog do not trigger a search.
            sheetFilterParameterComboBox.SelectedIndexChanged += delegate { if (!populatingSheetFilterCatalog) { UpdateSheetFilterValueEnabled(); ScheduleSheetSearch(); } };
            sheetFilterOperatorComboBox.SelectedIndexChanged += delegate { UpdateSheetFilterValueEnabled(); ScheduleSheetSearch(); };
            // Only user edits discard the held saved value. Programmatic updates made under
            // updatingSheetFilterValue keep it.
            sheetFilterValueComboBox.TextChanged += delegate { if (!updatingSheetFilterValue) pendingSheetFilterValue = null; ScheduleSheetSearch(); };
            sheetFilterValueComboBox.SelectedIndexChanged += delegate { if (!updatingSheetFilterValue) pendingSheetFilterValue = null; ScheduleSheetSearch(); };
            // Each reset below may fire its own change handler. The final ScheduleSheetSearch
            // makes sure a search runs anyway.
            clearSheetFiltersButton.Click += delegate
            {
                searchTextBox.Text = String.Empty;
                if (sheetFilterParameterComboBox.Items.Count > 0) sheetFilterParameterComboBox.SelectedIndex = 0;
                sheetFilterOperatorComboBox.SelectedItem = "Contains";
                pendingSheetFilterValue = null;
                sheetFilterValueComboBox.SelectedIndex = -1;
                sheetFilterValueComboBox.Text = String.Empty;
                ScheduleSheetSearch();
            };
            // The saved parameter name is parked in Tag until PopulateSheetFilterCatalog can
            // select it.
            sheetFilterParameterComboBox.Tag = state.SheetFilterParameter ?? String.Empty;
            UpdateSheetFilterValueEnabled();
        }
        private void UpdateSheetFilterValueEnabled()
        {
            if (sheetFilterValueComboBox == null || sheetFilterOperatorComboBox == null) return;
            string condition = sheetFilterOperatorComboBox.Text;
            // Equals and Does not equal choose from a fixed list of existing values. The other
            // operators take free text.
            bool valueRequired = condition == "Equals" || condition == "Does not equal";
            // The held saved value takes priority over whatever the control currently shows.
            string currentValue = pendingSheetFilterValue ?? GetSheetFilterValue();
            updatingSheetFilterValue = true;
            sheetFilterValueComboBox.BeginUpdate();
            try
            {
                sheetFilterValueComboBox.Items.Clear();
                sheetFilterValueComboBox.DropDownStyle = valueRequired ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
                // Before parameters load, a fixed-list operator leaves the list empty and the
                // control disabled. Index 0, "Any sheet parameter", passes null so that values of
                // every parameter are listed.
                if (valueRequired && sheetParametersReady)
                {
                    string parameter = sheetFilterParameterComboBox.SelectedIndex <= 0 ? null : sheetFilterParameterComboBox.SelectedItem as string;
                    foreach (string value in SmartExporterSheetParameterService.GetDistinctValues(sheets.Select(item => item.ParameterValues), parameter))
                    {
                        int index = sheetFilterValueComboBox.Items.Add(value);
                        // The previous value is reselected ignoring case. If it is no longer
                        // present, nothing is selected.
                        if (String.Equals(value, currentValue, StringComparison.CurrentCultureIgnoreCase)) sheetFilterValueComboBox.SelectedIndex = index;
                    }
                }
                else if (!valueRequired) sheetFilterValueComboBox.Text = currentValue;
                // Is empty and Is not empty need no value, so the box is disabled for them.
                sheetFilterValueComboBox.Enabled = valueRequired ? sheetParametersReady : (condition != "Is empty" && condition != "Is not empty");
                // Once real values are available, the held saved value has been applied and is
                // discarded.
                if (sheetParametersReady) pendingSheetFilterValue = null;
            }
            finally
            {
                sheetFilterValueComboBox.EndUpdate();
                updatingSheetFilterValue = false;
            }
        }
        private string GetSheetFilterValue()
        {
            // The held saved value wins. Otherwise the selected list item is used, or the typed
            // text if none is selected.
            if (pendingSheetFilterValue != null) return pendingSheetFilterValue;
            if (sheetFilterValueComboBox == null) return String.Empty;
            return sheetFilterValueComboBox.SelectedItem as String ?? sheetFilterValueComboBox.Text;
        }
        private void BeginSheetParameterCollection(int generation)
        {
            if (browserSelection != null && !legacyBrowserSheetCollection) return;
            // It does not start if the sheet list has changed since the caller's generation or a
            // collection is already running.
            if (!sheetsCollected || generation != sheetCollectionGeneration || sheetParameterCollectionInProgress || IsDisposed || Disposing) return;
            // Bumping the parameter generation makes any older slice chain stop at its next
            // IsCurrentParameterCollection check.
            sheetParameterGeneration++;
            int parameterGeneration = sheetParameterGeneration;
            nextSheetParameterIndex = 0;
            sheetParameterCollectionInProgress = true;
            sheetParametersReady = false;
            if (sheetFilterParameterComboBox != null) sheetFilterParameterComboBox.Enabled = false;
            // Only the fixed-list value box depends on loaded parameters, so a free-text box stays
            // usable.
            if (sheetFilterValueComboBox != null && sheetFilterValueComboBox.DropDownStyle == ComboBoxStyle.DropDownList)
                sheetFilterValueComboBox.Enabled = false;
            ContinueSheetParameterCollection(generation, parameterGeneration);
        }
        private void ContinueSheetParameterCollection(int collectionGeneration, int parameterGeneration)
        {
            if (!IsCurrentParameterCollection(collectionGeneration, parameterGeneration)) return;
            // The action is run directly only when RunInRevitContext returns true. Otherwise this
            // call stops.
            Action action = delegate { ContinueSheetParameterCollectionInRevit(collectionGeneration, parameterGeneration); };
            if (!RunInRevitContext(action)) return;
            action();
        }
        private void ContinueSheetParameterCollectionInRevit(int collectionGeneration, int parameterGeneration)
        {
            if (!IsCurrentParameterCollection(collectionGeneration, parameterGeneration)) return;
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (nextSheetParameterIndex < sheets.Count)
            {
                // The index advances before the item is processed, so a slice that stops early
                // resumes at the next sheet.
                SheetExportItem item = sheets[nextSheetParameterIndex++];
                IDictionary<string, string> values;
                ViewSheet sheet = null;
                // Parameter values are read from the element only on a cache miss, and the result
                // is stored for later collections.
                if (!documentCache.TryGetSheetParameterValues(item.SheetId, out values))
                {
                    sheet = document.GetElement(item.SheetId) as ViewSheet;
                    values = SmartExporterSheetParameterService.ReadValues(sheet);
                    documentCache.StoreSheetParameterValues(item.SheetId, values);
                }
                item.ParameterValues = values;
                // Paper size is filled in for sheets whose visible-row details were never loaded.
                if (item.PaperSize == null)
                {
                    if (sheet == null) sheet = document.GetElement(item.SheetId) as ViewSheet;
                    if (sheet != null) ApplySheetDisplayInfo(item);
                }
                if (stopwatch.ElapsedMilliseconds >= 40) break;
            }
            if (nextSheetParameterIndex < sheets.Count)
            {
                // The next slice is posted to the UI loop with the same generations, so a newer
                // collection makes it a no-op.
                BeginInvoke((MethodInvoker)(() => ContinueSheetParameterCollection(collectionGeneration, parameterGeneration)));
                return;
            }
            // Completion order matters. The catalog, then the parameter columns and then the grid
            // are rebuilt from the now-ready values.
            sheetParameterCollectionInProgress = false;
            sheetParametersReady = true;
            PopulateSheetFilterCatalog();
            RebuildDynamicParameterColumns();
            RebuildSheetGrid(false);
        }
        private bool IsCurrentParameterCollection(int collectionGeneration, int parameterGeneration)
        {
            return sheetParameterCollectionInProgress && sheetsCollected && collectionGeneration == sheetCollectionGeneration &&
                parameterGeneration == sheetParameterGeneration && !IsDisposed && !Disposing && !lifecycleClosing;
        }
        private void PopulateSheetFilterCatalog()
        {
            if (sheetFilterParameterComboBox == null) return;
            // The current choice is kept across rebuilds. On the first build the saved name from
            // Tag is used instead.
            string preferredParameter = sheetFilterParameterComboBox.SelectedItem as String;
            if (String.IsNullOrWhiteSpace(preferredParameter)) preferredParameter = sheetFilterParameterComboBox.Tag as String;
            populatingSheetFilterCatalog = true;
            sheetFilterParameterComboBox.BeginUpdate();
            try
            {
                sheetFilterParameterComboBox.Items.Clear();
                // Index 0 is always the catch-all "Any sheet parameter". Real names start at index
                // 1, so the search below starts at 1.
                sheetFilterParameterComboBox.Items.Add("Any sheet parameter");
                foreach (var name in documentCache.GetSheetParameterNames()) sheetFilterParameterComboBox.Items.Add(name);
                int selectedIndex = 0;
                if (!String.IsNullOrWhiteSpace(preferredParameter))
                {
                    for (int index = 1; index < sheetFilterParameterComboBox.Items.Count; index++)
                    {
                        if (String.Equals(sheetFilterParameterComboBox.Items[index] as String, preferredParameter, StringComparison.CurrentCultureIgnoreCase))
                        {
                            selectedIndex = index;
                            break;
                        }
                    }
                }
                sheetFilterParameterComboBox.SelectedIndex = selectedIndex;
                // Tag is cleared so the saved name is applied only once.
                sheetFilterParameterComboBox.Tag = null;
                sheetFilterParameterComboBox.Enabled = true;
            }
            finally
            {
                sheetFilterParameterComboBox.EndUpdate();
                populatingSheetFilterCatalog = false;
            }
            // The value list is rebuilt for whichever parameter ended up selected.
            UpdateSheetFilterValueEnabled();
        }
        private bool MatchesSheetFilters(SheetExportItem item)
        {
            string searchText = (searchTextBox.Text ?? String.Empty).Trim();
            // The search text must appear, ignoring case, in the sheet number or the sheet name.
            if (searchText.Length > 0 &&
                (item.SheetNumber ?? String.Empty).IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) < 0 &&
                (item.SheetName ?? String.Empty).IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) < 0)
                return false;
            // Until parameters are loaded, only the text search filters.
            if (!sheetParametersReady || sheetFilterParameterComboBox == null || sheetFilterParameterComboBox.SelectedIndex < 0) return true;
            string parameterName = sheetFilterParameterComboBox.SelectedItem as String;
            string condition = sheetFilterOperatorComboBox == null ? "Contains" : sheetFilterOperatorComboBox.Text;
            // An Equals or Does not equal filter with no chosen value filters nothing.
            if ((condition == "Equals" || condition == "Does not equal") && sheetFilterValueComboBox.SelectedIndex < 0) return true;
            string expected = GetSheetFilterValue();
            // With "Any sheet parameter", an item matches if any one of its values matches. Items
            // without loaded values are excluded.
            if (sheetFilterParameterComboBox.SelectedIndex == 0)
                return item.ParameterValues != null && item.ParameterValues.Values.Any(value => SmartExporterSheetParameterService.Matches(value, condition, expected));
            // A parameter the sheet lacks is compared as an empty string.
            return SmartExporterSheetParameterService.Matches(GetSheetParameterValue(item, parameterName), condition, expected);
        }
        private IEnumerable<SheetExportItem> GetFilteredAndSortedSheets()
        {
            List<SheetExportItem> filtered = sheets.Where(MatchesSheetFilters).ToList();
            // Items are filtered first and then sorted in a new list, so the master sheets list
            // keeps its order.
            filtered.Sort(CompareSheetItems);
            return filtered;
        }
        private int CompareSheetItems(SheetExportItem left, SheetExportItem right)
        {
            string leftValue = GetSheetSortValue(left);
            string rightValue = GetSheetSortValue(right);
            int comparison;
            // The Export column sorts by checked state, so unchecked items come before checked
            // ones when ascending.
            if (String.Equals(sheetSortColumn, "Export", StringComparison.Ordinal)) comparison = left.IsChecked.CompareTo(right.IsChecked);
            else comparison = StringComparer.CurrentCultureIgnoreCase.Compare(leftValue, rightValue);
            // Ties are broken by sheet number. The whole result, tie-break included, is negated
            // for descending order.
            if (comparison == 0) comparison = StringComparer.CurrentCultureIgnoreCase.Compare(left.SheetNumber, right.SheetNumber);
            return sheetSortAscending ? comparison : -comparison;
        }
        private string GetSheetSortValue(SheetExportItem item)
        {
            if (item == null) return String.Empty;
            if (String.Equals(sheetSortColumn, "SheetName", StringComparison.Ordinal)) return item.SheetName ?? String.Empty;
            if (String.Equals(sheetSortColumn, "Revision", StringComparison.Ordinal)) return item.Revision ?? String.Empty;
            if (String.Equals(sheetSortColumn, "Size", StringComparison.Ordinal)) return item.PaperSize ?? String.Empty;
            if (String.Equals(sheetSortColumn, "CustomFilename", StringComparison.Ordinal)) return item.PreviewName ?? String.Empty;
            if (String.Equals(sheetSortColumn, "Status", StringComparison.Ordinal)) return item.PreviewStatus ?? String.Empty;
            // Columns named with the "Parameter:" prefix sort by the value of the named sheet
            // parameter.
            if (sheetSortColumn != null && sheetSortColumn.StartsWith("Parameter:", StringComparison.Ordinal))
                return GetSheetParameterValue(item, sheetSortColumn.Substring("Parameter:".Length));
            return item.SheetNumber ?? String.Empty;
        }
        private static string GetSheetParameterValue(SheetExportItem item, string parameterName)
        {
            if (item == null || item.ParameterValues == null || String.IsNullOrWhiteSpace(parameterName)) return String.Empty;
            string value;
            // Missing parameters and null values both come back as an empty string, so callers
            // never see null.
            if (!item.ParameterValues.TryGetValue(parameterName, out value)) return String.Empty;
            return value ?? String.Empty;
        }
        private object[] BuildSheetGridValues(SheetExportItem item)
        {
            // Values are matched to columns by name, not position, so reordering columns is safe.
            // Columns with unknown names stay null.
            object[] values = new object[sheetGrid.Columns.Count];
            for (int index = 0; index < sheetGrid.Columns.Count; index++)
            {
                string columnName = sheetGrid.Columns[index].Name;
                if (columnName == "Export") values[index] = item.IsChecked;
                else if (columnName == "SheetNumber") values[index] = item.SheetNumber;
                else if (columnName == "SheetName") values[index] = item.SheetName;
                else if (columnName == "CustomFilename") values[index] = item.PreviewName ?? String.Empty;
                else if (columnName == "DwgPreview") values[index] = String.Empty;
                else if (columnName == "Status") values[index] = browserSelection == null ? (!item.CanBePrinted ? "Not printable" : item.PreviewStatus ?? String.Empty) : item.PreviewStatus;
                else if (columnName == "Revision") values[index] = item.Revision;
                else if (columnName == "Size") values[index] = item.PaperSize;
                else if (columnName != null && columnName.StartsWith("Parameter:", StringComparison.Ordinal))
                    values[index] = GetSheetParameterValue(item, columnName.Substring("Parameter:".Length));
            }
            return values;
        }
    }
}
