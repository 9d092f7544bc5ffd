/*
 * Builds and maintains the exporter's sheet list, format choices, preset lists and saved sheet-set
 * picker, and adjusts window behaviour when the form is embedded rather than top level. Sheet
 * collection starts once after the form is shown. It reuses cached basic sheets when the document
 * cache has them; otherwise it queries sheet ids and reads them in time-boxed slices, each posted
 * back through BeginInvoke. A generation counter abandons any slice or follow-up whose collection
 * has been superseded. Once collection finishes, the list is sorted, cached, shown in the grid,
 * and followed by deferred sheet-set, detail and parameter work.
 */
using System.Diagnostics.CodeAnalysis;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Compact post-selection exporter for PDF and/or DWG output.
    /// </summary>
    internal sealed partial class SmartExporterForm : Form
    {
        /// <summary>
        /// Win32 message and command values used by WndProc to pin an embedded exporter in place;
        /// the mask drops the low four bits of a system-menu command's wParam, which the system
        /// uses internally.
        /// </summary>
        private const int SystemMenuCommandMessage = 0x0112;
        private const long SystemMenuCommandMask = 0xFFF0;
        private const long SizeCommand = 0xF000;
        private const long MoveCommand = 0xF010;
        private const long MaximizeCommand = 0xF030;
        private const int NonClientHitTestMessage = 0x0084;
        private const int HitClient = 1;
        /// <summary>
        /// Time budget for one slice of sheet reading; a slice stops early once this many
        /// milliseconds have passed after a sheet was added.
        /// </summary>
        private const long SheetCollectionSliceMilliseconds = 40;

        /// <summary>
        /// Gets the confirmed export request when the user presses OK.
        /// </summary>
        public SmartExportRequest Request { get; private set; }

        /// <summary>
        /// Raised when the exporter asks the hosting entrypoint to start an export.
        /// </summary>
        public event Action<SmartExportRequest> ExportRequested;

        /// <summary>
        /// Schedules the first sheet collection exactly once. The posted delegate runs only after
        /// the current message handling completes, and it checks disposal and closing again because
        /// the form may close before the posted call executes.
        /// </summary>
        protected override void OnShown(EventArgs args)
        {
            base.OnShown(args);
            // Skipped when a collection is already scheduled, running or done, or when the form is
            // going away, so repeated Shown events never start a second collection.
            if (initialSheetCollectionScheduled || sheetsCollected || sheetCollectionInProgress
                || IsDisposed || Disposing || lifecycleClosing)
            {
                return;
            }

            initialSheetCollectionScheduled = true;
            BeginInvoke(new MethodInvoker(delegate()
            {
                if (!IsDisposed && !Disposing && !lifecycleClosing)
                {
                    BeginSheetCollection();
                }
            }));
        }

        /// <summary>
        /// Exposes the sheet grid itself so a host can place it elsewhere while this form still
        /// owns and populates it.
        /// </summary>
        internal Control EmbeddedSheetList
        {
            get { return sheetGrid; }
        }
        /// <summary>
        /// Only valid for an embedded exporter; a top-level form throws. Hiding the button also
        /// clears AcceptButton, so Enter cannot trigger a submit that is not visible, and the
        /// workflow's navigation is refreshed to match.
        /// </summary>
        internal void SetEmbeddedSubmitVisible(bool visible)
        {
            if (TopLevel)
            {
                throw new InvalidOperationException("This action requires an embedded exporter.");
            }

            exportButton.Visible = visible;
            if (workflow != null)
            {
                workflow.SubmitVisible = visible;
                workflow.UpdateNavigation();
            }

            AcceptButton = visible ? (IButtonControl)exportButton : null;
        }

        /// <summary>
        /// Submits the current request on behalf of an embedded host. The pending flag blocks a
        /// second request until the first one's delegate has run. Because the flag is cleared in
        /// the delegate's finally block, it resets even when AcceptRequest throws.
        /// </summary>
        internal void RequestEmbeddedSubmit()
        {
            if (TopLevel)
            {
                throw new InvalidOperationException("This action requires an embedded exporter.");
            }

            if (embeddedSubmitPending || executionInProgress)
            {
                return;
            }

            embeddedSubmitPending = true;
            Action submitAction = delegate()
            {
                try
                {
                    AcceptRequest();
                }
                finally
                {
                    embeddedSubmitPending = false;
                }
            };

            // The submit runs inline only when RunInRevitContext returns true; on false, the
            // delegate passed to it is the only path by which it can run, and the pending flag
            // stays set until then.
            if (RunInRevitContext(submitAction))
            {
                submitAction();
            }
        }

        /// <summary>
        /// Hands callers the result of Clone on a freshly built state rather than the state object
        /// BuildSessionState returns.
        /// </summary>
        internal SmartExporterSessionState CaptureSessionState()
        {
            return BuildSessionState().Clone();
        }

        /// <summary>
        /// When embedded, swallows system-menu size, move and maximize commands so the window
        /// cannot be repositioned or resized. For example, a wParam of 0xF012 masks to 0xF010 and
        /// is dropped.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (!TopLevel && message.Msg == SystemMenuCommandMessage)
            {
                long command = message.WParam.ToInt64() & SystemMenuCommandMask;
                if (command == SizeCommand || command == MoveCommand || command == MaximizeCommand)
                {
                    return;
                }
            }

            base.WndProc(ref message);
            // After default processing, an embedded form reports every hit test as client area, so
            // its borders and caption cannot start a drag or resize.
            if (!TopLevel && message.Msg == NonClientHitTestMessage)
            {
                message.Result = new IntPtr(HitClient);
            }
        }

        internal SmartExporterDocumentCache DocumentCache
        {
            get { return documentCache; }
        }

        /// <summary>
        /// In exact browser-selection mode (not legacy), sheets are never recollected, so only the
        /// mixed-name data and the preview are refreshed. Otherwise the cached sheet data and
        /// timings are discarded and a list refresh is queued.
        /// </summary>
        internal void InvalidateDocumentCache()
        {
            if (browserSelection != null && !legacyBrowserSheetCollection)
            {
                InvalidateMixedNames();
                SchedulePreview();
                return;
            }

            if (browserSelection != null)
            {
                InvalidateMixedNames();
            }

            documentCache.Invalidate();
            // Both timings are reset to -1 so the next catalog and preview runs set them afresh.
            namingCatalogMilliseconds = -1;
            previewMilliseconds = -1;
            // Also read by CompleteSheetCollection: if a collection is running when this is set,
            // the basic sheets it stores are discarded again so stale data is not reused.
            sheetListRefreshPending = true;
            QueueSheetListRefresh();
        }

        /// <summary>
        /// Puts the sheet area into its pre-collection state: only the Manual set entry, an empty
        /// grid and export disabled until sheets arrive.
        /// </summary>
        private void InitializeEmptySheetArea()
        {
            // The flag makes SheetSetSelectionChanged ignore the programmatic change to index 0,
            // so no set gets loaded while the list is rebuilt.
            updatingSheetSetSelection = true;
            try
            {
                sheetSetComboBox.Items.Clear();
                sheetSetComboBox.Items.Add(SheetSetChoice.Manual());
                sheetSetComboBox.SelectedIndex = 0;
            }
            finally
            {
                updatingSheetSetSelection = false;
            }

            sheetGrid.Rows.Clear();
            sheetSetStatusLabel.Text = "Not collected";
            statusLabel.Text = "Loading Sheets...";
            statusLabel.ForeColor = ZalnetraUi.TextMuted;
            requestReady = false;
            exportButton.Enabled = false;
            UpdateSheetSetButtons();
        }

        /// <summary>
        /// Starts or restarts sheet collection. With an exact browser selection (not legacy), it
        /// applies that selection instead and collects nothing. Otherwise it records what is
        /// checked, bumps the generations, disables controls, and hands off to
        /// PrepareSheetCollection.
        /// </summary>
        private void BeginSheetCollection()
        {
            if (browserSelection != null && !legacyBrowserSheetCollection)
            {
                if (!RunInRevitContext(new Action(delegate() { ApplyExactBrowserSelection(browserSelection); })))
                {
                    return;
                }

                ApplyExactBrowserSelection(browserSelection);
                return;
            }

            if (sheetCollectionInProgress || IsDisposed || Disposing || lifecycleClosing)
            {
                return;
            }

            sheetListRefreshPending = false;
            // On a recollection, the checked sheets' UniqueIds and any named set are saved so the
            // new list can restore them; blank UniqueIds are left out because they cannot be
            // matched again.
            if (sheetsCollected)
            {
                pendingSelectedSheetUniqueIds = sheets
                    .Where(item => item.IsChecked)
                    .Select(item => item.UniqueId)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .ToList();
                SheetSetChoice selectedSet = GetSelectedSheetSet();
                // A Manual or missing selection is stored as an empty name, which RefreshSheetSets
                // treats as "no preferred set".
                pendingSheetSetName = selectedSet == null || selectedSet.IsManual ? string.Empty : selectedSet.Name;
            }
            sheetCollectionInProgress = true;
            sheetParameterCollectionInProgress = false;
            sheetParametersReady = false;
            // Bumping both generations makes every pending slice, completion and parameter job
            // from an earlier run fail its generation check and stop.
            sheetParameterGeneration++;
            sheetsCollected = false;
            sheetCollectionGeneration++;
            int generation = sheetCollectionGeneration;
            collectSheetsButton.Enabled = false;
            if (workflow != null)
            {
                workflow.NextButton.Enabled = false;
            }
            requestReady = false;
            exportButton.Enabled = false;
            statusLabel.Text = "Collecting Sheets...";
            statusLabel.ForeColor = ZalnetraUi.TextMuted;

            if (!RunInRevitContext(new Action(delegate()
            {
                PrepareSheetCollection(generation);
            })))
            {
                return;
            }

            // Runs inline only when RunInRevitContext returned true; the captured generation lets
            // a run started later cancel this one.
            PrepareSheetCollection(generation);
        }

        /// <summary>
        /// Either rebuilds the item list from the document cache or queries all sheet element ids
        /// and starts slicing through them. Both paths end in CompleteSheetCollection with the same
        /// generation.
        /// </summary>
        private void PrepareSheetCollection(int generation)
        {
            if (!IsCurrentSheetCollection(generation))
            {
                return;
            }

            basicCollectionTimer = Stopwatch.StartNew();
            basicCollectionWorkMilliseconds = 0;

            // On a cache hit, nothing is read from the document; items come straight from the
            // stored basic sheets.
            if (documentCache.BasicSheets != null)
            {
                sheets.Clear();
                foreach (SmartExporterBasicSheet basicSheet in documentCache.BasicSheets)
                {
                    sheets.Add(new SheetExportItem
                    {
                        ItemKind = "Sheet",
                        SheetId = basicSheet.Id,
                        UniqueId = basicSheet.UniqueId,
                        SheetNumber = basicSheet.Number,
                        SheetName = basicSheet.Name,
                        CanBePrinted = basicSheet.Printable
                    });
                }
                basicCollectionWorkMilliseconds = basicCollectionTimer.ElapsedMilliseconds;
                // CompleteSheetCollection must run before RecordPerformance here, because it is
                // what sets basicCollectionMilliseconds from the timer.
                CompleteSheetCollection(generation);
                RecordPerformance("session-cache-hit", sheets.Count, basicCollectionMilliseconds, basicCollectionWorkMilliseconds);
                return;
            }

            // A cache miss clears any partial cache before the element query, so
            // CompleteSheetCollection stores a complete fresh set.
            documentCache.Invalidate();
            Stopwatch queryTimer = Stopwatch.StartNew();
            sheetCollectionIds = new FilteredElementCollector(document)
                .OfClass(typeof(ViewSheet))
                .ToElementIds()
                .ToList();
            basicCollectionWorkMilliseconds += queryTimer.ElapsedMilliseconds;
            nextSheetCollectionIndex = 0;
            sheets.Clear();
            // Clears both the list and the grid because slices append to sheets from index zero of
            // the new id list.
            sheetGrid.Rows.Clear();
            ContinueSheetCollectionInRevit(generation);
        }

        /// <summary>
        /// Entry point for each posted slice. It re-enters the Revit context when needed and drops
        /// the work if its generation is stale.
        /// </summary>
        private void ContinueSheetCollection(int generation)
        {
            if (!IsCurrentSheetCollection(generation))
            {
                return;
            }

            if (!RunInRevitContext(new Action(delegate()
            {
                ContinueSheetCollectionInRevit(generation);
            })))
            {
                return;
            }

            ContinueSheetCollectionInRevit(generation);
        }

        /// <summary>
        /// Reads one slice of sheets: at most SheetCollectionBatchSize ids, and fewer if the 40 ms
        /// budget runs out. It then either posts the next slice or finishes the collection.
        /// </summary>
        private void ContinueSheetCollectionInRevit(int generation)
        {
            if (!IsCurrentSheetCollection(generation))
            {
                return;
            }

            Stopwatch sliceTimer = Stopwatch.StartNew();
            int end = Math.Min(nextSheetCollectionIndex + SheetCollectionBatchSize, sheetCollectionIds.Count);
            while (nextSheetCollectionIndex < end)
            {
                Element element = document.GetElement(sheetCollectionIds[nextSheetCollectionIndex]);
                ViewSheet sheet = element as ViewSheet;
                // Placeholder sheets and ids that no longer resolve to a ViewSheet are skipped,
                // but the index still advances past them.
                if (sheet != null && !sheet.IsPlaceholder)
                {
                    sheets.Add(new SheetExportItem
                    {
                        ItemKind = "Sheet",
                        SheetId = sheet.Id,
                        UniqueId = sheet.UniqueId,
                        SheetNumber = sheet.SheetNumber,
                        SheetName = sheet.Name,
                        CanBePrinted = sheet.CanBePrinted
                    });

                    // The time check runs only after a sheet is added. The index is advanced
                    // before break because break skips the increment at the loop's end. For
                    // example, if the budget expires after adding the sheet at index 17, the next
                    // slice resumes at 18.
                    if (sliceTimer.ElapsedMilliseconds >= SheetCollectionSliceMilliseconds)
                    {
                        nextSheetCollectionIndex++;
                        break;
                    }
                }
                nextSheetCollectionIndex++;
            }
            basicCollectionWorkMilliseconds += sliceTimer.ElapsedMilliseconds;

            // Posting the next slice through BeginInvoke returns control to the message loop
            // between slices, which keeps the form responsive during long collections.
            if (nextSheetCollectionIndex < sheetCollectionIds.Count)
            {
                BeginInvoke(new MethodInvoker(delegate()
                {
                    ContinueSheetCollection(generation);
                }));
                return;
            }

            CompleteSheetCollection(generation);
        }

        /// <summary>
        /// Finalises a collection: stops timing, sorts, caches, restores checks, fills the grid,
        /// and then starts the follow-up work.
        /// </summary>
        private void CompleteSheetCollection(int generation)
        {
            if (!IsCurrentSheetCollection(generation))
            {
                return;
            }

            if (basicCollectionTimer != null)
            {
                basicCollectionTimer.Stop();
                basicCollectionMilliseconds = basicCollectionTimer.ElapsedMilliseconds;
                basicCollectionTimer = null;
            }
            // Sorts by sheet number and then by name, both ignoring case under the current
            // culture. For example, "a-101" and "A-101" tie on number, so their names decide the
            // order.
            sheets.Sort(delegate(SheetExportItem left, SheetExportItem right)
            {
                int number = StringComparer.CurrentCultureIgnoreCase.Compare(left.SheetNumber, right.SheetNumber);
                return number != 0 ? number : StringComparer.CurrentCultureIgnoreCase.Compare(left.SheetName, right.SheetName);
            });
            // The cache receives the sorted list, so a later cache hit in PrepareSheetCollection
            // rebuilds items already in display order.
            documentCache.StoreBasicSheets(sheets.Select(item => new SmartExporterBasicSheet(
                item.SheetId,
                item.UniqueId,
                item.SheetNumber,
                item.SheetName,
                item.CanBePrinted)));
            if (sheetListRefreshPending)
            {
                documentCache.Invalidate();
            }
            // Check state is restored before the grid is rebuilt, so the rebuilt rows show the
            // restored ticks.
            RestoreCheckedSheets(pendingSelectedSheetUniqueIds);
            // These flags are cleared before the deferred setup is posted. From here on,
            // IsCurrentSheetCollection returns false for this generation, which is why
            // CompleteSecondarySheetSetup checks the generation directly.
            sheetsCollected = true;
            sheetCollectionInProgress = false;
            collectSheetsButton.Enabled = true;
            Stopwatch gridTimer = Stopwatch.StartNew();
            RebuildSheetGrid(true);
            gridTimer.Stop();
            gridPopulationMilliseconds = gridTimer.ElapsedMilliseconds;
            RecordPerformance("collection", sheets.Count, basicCollectionMilliseconds, basicCollectionWorkMilliseconds);
            RecordPerformance("grid", sheetGrid.Rows.Count, gridPopulationMilliseconds, gridPopulationMilliseconds);
            statusLabel.Text = sheets.Count + " sheets loaded.";
            statusLabel.ForeColor = ZalnetraUi.Positive;
            BeginInvoke(new MethodInvoker(delegate()
            {
                CompleteSecondarySheetSetup(generation);
            }));
            QueueVisibleSheetDetails();
            BeginSheetParameterCollection(generation);
            QueueSheetListRefresh();
        }

        /// <summary>
        /// Reloads the saved sheet sets after the collection finishes, keeping any preferred set
        /// selected. A saved set's own selection is applied only when no previous ticks were
        /// captured. When captured ticks were restored, the set is marked dirty because they may
        /// differ from it.
        /// </summary>
        private void CompleteSecondarySheetSetup(int generation)
        {
            if (IsDisposed || Disposing || !sheetsCollected || generation != sheetCollectionGeneration)
            {
                return;
            }

            RefreshSheetSets(pendingSheetSetName, pendingSelectedSheetUniqueIds == null);
            if (pendingSelectedSheetUniqueIds != null)
            {
                MarkSheetSetDirty();
            }
        }

        /// <summary>
        /// True only while a collection is running and this generation is the latest; every step of
        /// a collection checks it before touching shared state.
        /// </summary>
        private bool IsCurrentSheetCollection(int generation)
        {
            return !IsDisposed && !Disposing && sheetCollectionInProgress && generation == sheetCollectionGeneration;
        }

        /// <summary>
        /// Does nothing when no collection is running. A null exception resets the state without
        /// showing a report.
        /// </summary>
        private void EndSheetCollectionWithError(Exception exception)
        {
            if (!sheetCollectionInProgress)
            {
                return;
            }

            sheetCollectionInProgress = false;
            basicCollectionTimer = null;
            sheetsCollected = false;
            collectSheetsButton.Enabled = true;
            statusLabel.Text = "Sheet collection failed.";
            statusLabel.ForeColor = ZalnetraUi.Danger;
            if (exception != null)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheets Not Collected", exception.Message);
            }
        }

        /// <summary>
        /// Offers three format choices when the document supports PDF export and only "DWG only"
        /// when it does not.
        /// </summary>
        private void PopulateFormats(SmartExporterSessionState state)
        {
            if (RevitExportCompatibility.SupportsPdfExport(document))
            {
                exportFormatComboBox.Items.Add(new ExportFormatChoice("PDF only", true, false));
                exportFormatComboBox.Items.Add(new ExportFormatChoice("DWG only", false, true));
                exportFormatComboBox.Items.Add(new ExportFormatChoice("PDF + DWG", true, true));
            }
            else
            {
                exportFormatComboBox.Items.Add(new ExportFormatChoice("DWG only", false, true));
            }

            SelectFormat(state);
        }

        /// <summary>
        /// Picks the combo entry that matches the saved flags. PDF is dropped when unsupported, and
        /// DWG is forced on whenever PDF is off, so the pair is never both false. For example, a
        /// saved PDF-only state on a document without PDF support becomes "DWG only".
        /// </summary>
        private void SelectFormat(SmartExporterSessionState state)
        {
            bool exportPdf = state.ExportPdf && RevitExportCompatibility.SupportsPdfExport(document);
            bool exportDwg = state.ExportDwg || !exportPdf;
            for (int index = 0; index < exportFormatComboBox.Items.Count; index++)
            {
                ExportFormatChoice choice = exportFormatComboBox.Items[index] as ExportFormatChoice;
                if (choice != null && choice.ExportPdf == exportPdf && choice.ExportDwg == exportDwg)
                {
                    exportFormatComboBox.SelectedIndex = index;
                    return;
                }
            }
            // Fallback when nothing matches: the last entry, which is "PDF + DWG" in the
            // three-item list and "DWG only" in the one-item list.
            exportFormatComboBox.SelectedIndex = exportFormatComboBox.Items.Count - 1;
        }

        private void PopulatePresets(SmartExporterSessionState state)
        {
            foreach (string name in ExportPresetService.GetPdfPresetNames(document))
            {
                pdfPresetComboBox.Items.Add(name);
            }
            foreach (string name in ExportPresetService.GetDwgPresetNames(document))
            {
                dwgPresetComboBox.Items.Add(name);
            }

            SelectSavedOrFirst(pdfPresetComboBox, state.PdfPresetName);
            SelectSavedOrFirst(dwgPresetComboBox, state.DwgPresetName);
            pdfSupportLabel.Text = RevitExportCompatibility.GetPdfSupportDescription(document);
        }

        /// <summary>
        /// Each preset combo is enabled only when its format is chosen and it has presets to pick
        /// from. The PDF setup button also requires PDF support in the document.
        /// </summary>
        private void UpdatePresetEnabledStates()
        {
            ExportFormatChoice choice = exportFormatComboBox.SelectedItem as ExportFormatChoice;
            bool exportPdf = choice != null && choice.ExportPdf;
            bool exportDwg = choice != null && choice.ExportDwg;
            pdfPresetComboBox.Enabled = exportPdf && pdfPresetComboBox.Items.Count > 0;
            editPdfSetupButton.Enabled = exportPdf && RevitExportCompatibility.SupportsPdfExport(document);
            dwgPresetComboBox.Enabled = exportDwg && dwgPresetComboBox.Items.Count > 0;
            editDwgSetupButton.Enabled = exportDwg;
            UpdatePdfOutputEnabledState();
        }

        private void UpdatePdfOutputEnabledState()
        {
            ExportFormatChoice choice = exportFormatComboBox.SelectedItem as ExportFormatChoice;
            bool exportPdf = choice != null && choice.ExportPdf;
            pdfOutputModeComboBox.Enabled = exportPdf;
            // The combined file name is editable only when PDF is chosen and the output mode's
            // second entry is selected.
            combinedPdfFileNameTextBox.Enabled = exportPdf && pdfOutputModeComboBox.SelectedIndex == 1;
        }

        /// <summary>
        /// Case-insensitive match on the saved name. Non-string items never match. If nothing
        /// matches, the first item is selected, and an empty combo is left with no selection.
        /// </summary>
        private static void SelectSavedOrFirst(ComboBox comboBox, string savedValue)
        {
            if (!string.IsNullOrWhiteSpace(savedValue))
            {
                for (int index = 0; index < comboBox.Items.Count; index++)
                {
                    if (string.Equals(comboBox.Items[index] as string, savedValue, StringComparison.CurrentCultureIgnoreCase))
                    {
                        comboBox.SelectedIndex = index;
                        return;
                    }
                }
            }

            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Builds the sheet grid. Columns are referred to by position below, so the order of the
        /// Add calls fixes the meaning of indexes 0 to 7.
        /// </summary>
        private DataGridView CreateSheetGrid()
        {
            DataGridView grid = new BrivotoExporterSheetGrid();
            grid.Name = "smartExporterSelectionGrid";
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.AutoGenerateColumns = false;
            grid.BackgroundColor = ZalnetraUi.InputBackground;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.GridColor = ZalnetraUi.Border;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = true;
            grid.ScrollBars = ScrollBars.Both;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeight = 30;
            grid.RowTemplate.Height = 26;
            grid.ColumnHeadersDefaultCellStyle.BackColor = ZalnetraUi.RaisedBackground;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = ZalnetraUi.RaisedBackground;
            grid.DefaultCellStyle.BackColor = ZalnetraUi.InputBackground;
            grid.DefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            grid.DefaultCellStyle.SelectionBackColor = ZalnetraUi.Border;
            grid.DefaultCellStyle.SelectionForeColor = ZalnetraUi.TextPrimary;

            DataGridViewCheckBoxColumn checkColumn = new DataGridViewCheckBoxColumn();
            checkColumn.Name = "Export";
            checkColumn.HeaderText = string.Empty;
            checkColumn.Width = 32;
            // The check column is read-only, so the grid does not toggle it itself;
            // CellValueChanged below reacts only when the value is set through code.
            checkColumn.ReadOnly = true;
            checkColumn.SortMode = DataGridViewColumnSortMode.Programmatic;
            grid.Columns.Add(checkColumn);

            DataGridViewTextBoxColumn sheetNumberColumn = CreateTextColumn("Sheet Number", 112);
            sheetNumberColumn.Name = "SheetNumber";
            grid.Columns.Add(sheetNumberColumn);

            DataGridViewTextBoxColumn sheetNameColumn = CreateFillTextColumn("Sheet Name", 22F);
            sheetNameColumn.Name = "SheetName";
            grid.Columns.Add(sheetNameColumn);

            DataGridViewTextBoxColumn pdfPreviewColumn = CreateFillTextColumn("PDF preview", 26F);
            pdfPreviewColumn.Name = "CustomFilename";
            grid.Columns.Add(pdfPreviewColumn);

            DataGridViewTextBoxColumn dwgPreviewColumn = CreateFillTextColumn("DWG preview", 26F);
            dwgPreviewColumn.Name = "DwgPreview";
            grid.Columns.Add(dwgPreviewColumn);

            DataGridViewTextBoxColumn statusColumn = CreateFillTextColumn("Status", 26F);
            statusColumn.Name = "Status";
            grid.Columns.Add(statusColumn);

            DataGridViewTextBoxColumn revisionColumn = CreateTextColumn("Revision", 72);
            revisionColumn.Name = "Revision";
            grid.Columns.Add(revisionColumn);

            DataGridViewTextBoxColumn sizeColumn = CreateTextColumn("Size", 120);
            sizeColumn.Name = "Size";
            grid.Columns.Add(sizeColumn);

            // Column 3 is retitled "Custom filename" and weighted against the sheet name. The DWG
            // preview and Status columns are hidden. After the DisplayIndex changes, the visible
            // order is check, number, name, Revision, Size, Custom filename.
            grid.Columns[3].HeaderText = "Custom filename";
            grid.Columns[3].FillWeight = 40F;
            grid.Columns[2].FillWeight = 60F;
            grid.Columns[4].Visible = false;
            grid.Columns[5].Visible = false;
            grid.Columns[6].DisplayIndex = 3;
            grid.Columns[7].DisplayIndex = 4;
            // Scrolling or resizing changes which rows are on screen, so details for the newly
            // visible rows are queued.
            grid.Scroll += delegate(object sender, ScrollEventArgs args) { QueueVisibleSheetDetails(); };
            grid.SizeChanged += delegate(object sender, EventArgs args) { QueueVisibleSheetDetails(); };
            // Commits a pending cell edit at once so CellValueChanged fires on the toggle itself
            // rather than when the cell loses focus.
            grid.CurrentCellDirtyStateChanged += delegate(object sender, EventArgs args)
            {
                if (grid.IsCurrentCellDirty)
                {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            grid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs args)
            {
                // Ignored during programmatic updates, for header cells and for every column
                // except the check column.
                if (updatingGrid || args.RowIndex < 0
                    || args.ColumnIndex != 0)
                {
                    return;
                }

                DataGridViewRow row = grid.Rows[args.RowIndex];
                SheetExportItem item = row.Tag as SheetExportItem;
                if (item != null)
                {
                    // A null cell value counts as unchecked. The row's Tag item is the source of
                    // truth that later selection and preview work read.
                    item.IsChecked = Convert.ToBoolean(row.Cells[0].Value ?? false);
                    MarkSheetSetDirty();
                    SchedulePreview();
                }
            };
            ConfigureSheetGridInteractions(grid);

            return grid;
        }

        /// <summary>
        /// Sets every row between the anchor and the target, both ends included, to one check
        /// state. An empty index list from GetInclusiveIndices leaves everything unchanged.
        /// </summary>
        private void ApplySheetSelectionRange(
            DataGridView grid,
            int anchorRowIndex,
            int targetRowIndex,
            bool destination)
        {
            IList<int> rowIndexes = SmartExporterSheetRangeSelection.GetInclusiveIndices(
                grid.Rows.Count,
                anchorRowIndex,
                targetRowIndex);
            if (rowIndexes.Count == 0)
            {
                return;
            }

            // The updatingGrid flag stops CellValueChanged from running once per row, so the set
            // is marked dirty and the preview scheduled a single time after the loop.
            updatingGrid = true;
            try
            {
                foreach (int rowIndex in rowIndexes)
                {
                    DataGridViewRow row = grid.Rows[rowIndex];
                    SheetExportItem item = row.Tag as SheetExportItem;
                    if (item != null)
                    {
                        item.IsChecked = destination;
                        row.Cells[0].Value = destination;
                    }
                }
            }
            finally
            {
                updatingGrid = false;
            }

            MarkSheetSetDirty();
            SchedulePreview();
        }

        private static DataGridViewTextBoxColumn CreateTextColumn(string header, int width)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.HeaderText = header;
            column.Width = width;
            column.ReadOnly = true;
            column.SortMode = DataGridViewColumnSortMode.Programmatic;
            return column;
        }

        /// <summary>
        /// Fill columns start at 120 pixels and never shrink below it; beyond that, space is shared
        /// by FillWeight.
        /// </summary>
        private static DataGridViewTextBoxColumn CreateFillTextColumn(string header, float fillWeight)
        {
            DataGridViewTextBoxColumn column = CreateTextColumn(header, 120);
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            column.FillWeight = fillWeight;
            column.MinimumWidth = 120;
            return column;
        }

        /// <summary>
        /// Recreates all rows from the filtered and sorted sheet list. Rows are built off-grid and
        /// added in one AddRange call while layout is suspended and the updatingGrid flag is set.
        /// </summary>
        private void RebuildSheetGrid(bool schedulePreview = true)
        {
            sheetSearchPending = false;
            if (sheetGrid == null)
            {
                return;
            }

            updatingGrid = true;
            sheetGrid.SuspendLayout();
            try
            {
                // The selection anchor is reset because row indexes change with the rebuild, so an
                // old anchor would refer to a different sheet.
                sheetSelectionAnchorRowIndex = -1;
                sheetGrid.Rows.Clear();
                List<DataGridViewRow> rows = new List<DataGridViewRow>();
                foreach (SheetExportItem item in GetFilteredAndSortedSheets())
                {
                    DataGridViewRow row = new DataGridViewRow();
                    row.CreateCells(sheetGrid, BuildSheetGridValues(item));
                    // The Tag links each row back to its SheetExportItem. The check handlers rely
                    // on it to update the item rather than just the cell.
                    row.Tag = item;
                    rows.Add(row);
                }
                sheetGrid.Rows.AddRange(rows.ToArray());
                ApplySheetSortGlyph();
            }
            finally
            {
                updatingGrid = false;
                sheetGrid.ResumeLayout();
            }

            QueueVisibleSheetDetails();
            if (schedulePreview)
            {
                SchedulePreview();
            }
        }

        /// <summary>
        /// Checks or unchecks only the rows currently in the grid, so sheets hidden by the filter
        /// keep their state. A pending search is applied first so the affected rows match the
        /// current filter.
        /// </summary>
        private void SetVisibleSelection(bool isChecked)
        {
            if (sheetSearchPending)
            {
                RebuildSheetGrid(false);
            }

            updatingGrid = true;
            try
            {
                foreach (DataGridViewRow row in sheetGrid.Rows)
                {
                    SheetExportItem item = row.Tag as SheetExportItem;
                    if (item != null)
                    {
                        item.IsChecked = isChecked;
                        row.Cells[0].Value = isChecked;
                    }
                }
            }
            finally
            {
                updatingGrid = false;
            }

            MarkSheetSetDirty();
            SchedulePreview();
        }

        /// <summary>
        /// Repopulates the saved sheet-set list with Manual at index 0. It selects the set whose
        /// name matches preferredName, ignoring case, and falls back to Manual when none matches.
        /// When loadSelection is true, it then loads the chosen set's selection.
        /// </summary>
        private void RefreshSheetSets(string preferredName, bool loadSelection)
        {
            if (!RunInRevitContext(new Action(delegate()
            {
                RefreshSheetSets(preferredName, loadSelection);
            })))
            {
                return;
            }

            updatingSheetSetSelection = true;
            try
            {
                sheetSetComboBox.BeginUpdate();
                sheetSetComboBox.Items.Clear();
                sheetSetComboBox.Items.Add(SheetSetChoice.Manual());
                foreach (SmartExporterSheetSetInfo info in sheetSetService.GetSavedSets(document))
                {
                    sheetSetComboBox.Items.Add(new SheetSetChoice(info));
                }

                sheetSetComboBox.SelectedIndex = 0;
                if (!string.IsNullOrWhiteSpace(preferredName))
                {
                    // The search starts at index 1 so the Manual entry is never treated as a named
                    // match.
                    for (int index = 1; index < sheetSetComboBox.Items.Count; index++)
                    {
                        SheetSetChoice choice = sheetSetComboBox.Items[index] as SheetSetChoice;
                        if (choice != null && string.Equals(choice.Name, preferredName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            sheetSetComboBox.SelectedIndex = index;
                            break;
                        }
                    }
                }
            }
            finally
            {
                sheetSetComboBox.EndUpdate();
                updatingSheetSetSelection = false;
            }

            SheetSetChoice selected = GetSelectedSheetSet();
            if (loadSelection && selected != null && !selected.IsManual)
            {
                LoadSheetSet(selected);
            }
            else
            {
                // When no set is loaded, the current ticks are treated as clean, so the set
                // buttons show no unsaved change.
                sheetSetDirty = false;
                UpdateSheetSetButtons();
            }
        }

        /// <summary>
        /// Reacts to a user choice in the set combo. Manual clears the dirty state and refreshes
        /// the preview, while a saved set loads its selection. Changes made while the list is being
        /// rebuilt are ignored.
        /// </summary>
        private void SheetSetSelectionChanged()
        {
            if (!RunInRevitContext(new Action(SheetSetSelectionChanged)))
            {
                return;
            }

            if (updatingSheetSetSelection)
            {
                return;
            }

            SheetSetChoice selected = GetSelectedSheetSet();
            if (selected == null || selected.IsManual)
            {
                sheetSetDirty = false;
                UpdateSheetSetButtons();
                SchedulePreview();
                return;
            }

            LoadSheetSet(selected);
        }
    }
}
