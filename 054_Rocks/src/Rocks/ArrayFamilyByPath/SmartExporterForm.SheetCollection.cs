/*
 * Loads the document's sheets into the exporter's grid and manages the export-format, preset and
 * sheet-set controls that sit around it. Collection runs on the UI thread in posted batches, and
 * each batch yields after about 40 ms. A generation counter makes continuations from an earlier
 * run stop themselves. Basic sheet data goes into a document cache so a later collection can skip
 * the element query. Work that needs Revit goes through RunInRevitContext: when it returns false
 * the caller returns, and when it returns true the caller runs the work itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath {
    internal sealed partial class SmartExporterForm : System.Windows.Forms.Form {
        public SmartExportRequest Request { get; private set; }
        /// <summary>
        /// Adds and removes handlers without a lock. Each accessor builds the new invocation list
        /// from a snapshot of the backing field and swaps it in with CompareExchange. If another
        /// thread changed the field in between, the loop retries with the value it found.
        /// </summary>
        public event Action<SmartExportRequest> ExportRequested {
            add {
                Action<SmartExportRequest> expected;
                Action<SmartExportRequest> actual = exportRequested;
                do {
                    expected = actual;
                    Action<SmartExportRequest> updated = (Action<SmartExportRequest>)Delegate.Combine(expected, value);
                    // CompareExchange returns whatever was in the field. If that is not the
                    // snapshot the new list was built from, the exchange did not happen, and the
                    // loop starts again from the returned value.
                    actual = Interlocked.CompareExchange(ref exportRequested, updated, expected);
                } while (!ReferenceEquals(actual, expected));
            }
            remove {
                Action<SmartExportRequest> expected;
                Action<SmartExportRequest> actual = exportRequested;
                do {
                    expected = actual;
                    // Removing a handler that is not subscribed gives back the same list, so the
                    // exchange succeeds on the first pass and the loop ends.
                    Action<SmartExportRequest> updated = (Action<SmartExportRequest>)Delegate.Remove(expected, value);
                    actual = Interlocked.CompareExchange(ref exportRequested, updated, expected);
                } while (!ReferenceEquals(actual, expected));
            }
        }

        /// <summary>
        /// Starts the first sheet collection once per form. It is posted with BeginInvoke, so
        /// OnShown returns before any collection work begins.
        /// </summary>
        protected override void OnShown(EventArgs args) {
            base.OnShown(args);
            if (initialSheetCollectionScheduled || sheetsCollected || sheetCollectionInProgress ||
                IsDisposed || Disposing || lifecycleClosing)
                return;
            // The flag is set before posting, so a repeated OnShown cannot queue a second
            // collection.
            initialSheetCollectionScheduled = true;
            BeginInvoke((MethodInvoker)delegate {
                // The form may have been closed between posting and running, so its state is
                // checked again here.
                if (!IsDisposed && !Disposing && !lifecycleClosing) BeginSheetCollection();
            });
        }

        internal System.Windows.Forms.Control EmbeddedSheetList { get { return sheetGrid; } }

        /// <summary>
        /// Only valid when the form is embedded rather than top-level. It keeps the workflow's
        /// submit flag and navigation in step with the button. AcceptButton is cleared while the
        /// button is hidden, so Enter does not trigger a button that cannot be seen.
        /// </summary>
        internal void SetEmbeddedSubmitVisible(Boolean visible) {
            if (TopLevel) throw new InvalidOperationException(
                "This action requires an embedded exporter.");
            exportButton.Visible = visible;
            if (workflow != null) {
                workflow.SubmitVisible = visible;
                workflow.UpdateNavigation();
            }
            AcceptButton = visible ? (IButtonControl)exportButton : null;
        }

        /// <summary>
        /// embeddedSubmitPending blocks a second submit while one is queued or running. It is
        /// cleared in finally, so an exception from AcceptRequest does not leave it set. When the
        /// submit is deferred, the flag stays set until the deferred delegate runs.
        /// </summary>
        internal void RequestEmbeddedSubmit() {
            if (TopLevel) throw new InvalidOperationException(
                "This action requires an embedded exporter.");
            if (embeddedSubmitPending || executionInProgress) return;
            embeddedSubmitPending = true;
            Action submit = delegate {
                try { AcceptRequest(); }
                finally { embeddedSubmitPending = false; }
            };
            if (RunInRevitContext(submit)) submit();
        }

        /// <summary>
        /// Returns the Clone of the built state rather than the built object itself.
        /// </summary>
        internal SmartExporterSessionState CaptureSessionState() {
            return BuildSessionState().Clone();
        }

        protected override void WndProc(ref Message message) {
            // An embedded exporter must not be sized, moved or maximized
            // through system commands.
            const Int32 WindowMessageSystemCommand = 0x0112;
            const Int32 WindowMessageHitTest = 0x0084;
            const Int32 SystemCommandSize = 0xF000;
            const Int32 SystemCommandMove = 0xF010;
            const Int32 SystemCommandMaximize = 0xF030;
            if (!TopLevel && message.Msg == WindowMessageSystemCommand) {
                // Windows uses the low four bits of a system-command WParam itself, so they are
                // masked off before the comparison. Any other command, such as minimize or close,
                // passes through.
                Int64 command = message.WParam.ToInt64() & 0xFFF0;
                if (command == SystemCommandSize ||
                    command == SystemCommandMove ||
                    command == SystemCommandMaximize)
                    return;
            }
            base.WndProc(ref message);
            // A hit-test result of 1 means client area. It is set after base processing, so it
            // replaces whatever result the base produced.
            if (!TopLevel && message.Msg == WindowMessageHitTest) {
                // Report every point as client area so the frame cannot be
                // dragged or resized.
                message.Result = new IntPtr(1);
            }
        }

        internal SmartExporterDocumentCache DocumentCache {
            get { return documentCache; }
        }

        /// <summary>
        /// Drops the cached sheet data and resets both timings to -1. The pending flag lets
        /// CompleteSheetCollection discard a list stored by a collection that was already underway.
        /// BeginSheetCollection clears the flag when it starts.
        /// </summary>
        internal void InvalidateDocumentCache() {
            documentCache.Invalidate();
            namingCatalogMilliseconds = -1;
            previewMilliseconds = -1;
            sheetListRefreshPending = true;
            QueueSheetListRefresh();
        }

        /// <summary>
        /// updatingSheetSetSelection makes SheetSetSelectionChanged and MarkSheetSetDirty ignore
        /// the programmatic combo reset. Export stays disabled until sheets arrive.
        /// </summary>
        private void InitializeEmptySheetArea() {
            updatingSheetSetSelection = true;
            try {
                sheetSetComboBox.Items.Clear();
                sheetSetComboBox.Items.Add(SmartExporterForm.SheetSetChoice.Manual());
                sheetSetComboBox.SelectedIndex = 0;
            } finally { updatingSheetSetSelection = false; }
            sheetGrid.Rows.Clear();
            sheetSetStatusLabel.Text = "Not collected";
            statusLabel.Text = "Loading Sheets...";
            statusLabel.ForeColor = ZalnetraUi.TextMuted;
            requestReady = false;
            exportButton.Enabled = false;
            UpdateSheetSetButtons();
        }

        /// <summary>
        /// When sheets were collected before, the checked sheets' UniqueIds and the selected named
        /// set are saved first, so the new collection can restore them. Incrementing both
        /// generation counters makes queued batches and parameter work from an earlier run fail
        /// their generation checks and stop.
        /// </summary>
        private void BeginSheetCollection() {
            if (sheetCollectionInProgress || IsDisposed || Disposing || lifecycleClosing) return;
            sheetListRefreshPending = false;
            if (sheetsCollected) {
                pendingSelectedSheetUniqueIds = sheets
                                                .Where(item => item.IsChecked)
                                                .Select(item => item.UniqueId)
                                                .Where(value => !String.IsNullOrWhiteSpace(value))
                                                .ToList();
                SmartExporterForm.SheetSetChoice current = GetSelectedSheetSet();
                // The Manual choice is saved as an empty string, so RefreshSheetSets leaves the
                // Manual entry selected.
                pendingSheetSetName = current == null || current.IsManual
                    ? String.Empty : current.Name;
            }
            sheetCollectionInProgress = true;
            sheetParameterCollectionInProgress = false;
            sheetParametersReady = false;
            sheetParameterGeneration++;
            sheetsCollected = false;
            sheetCollectionGeneration++;
            // The generation is captured in a local so each continuation compares the run it
            // belongs to against the current counter.
            Int32 generation = sheetCollectionGeneration;
            collectSheetsButton.Enabled = false;
            if (workflow != null) workflow.NextButton.Enabled = false;
            requestReady = false;
            exportButton.Enabled = false;
            statusLabel.Text = "Collecting Sheets...";
            statusLabel.ForeColor = ZalnetraUi.TextMuted;
            // A false result means the preparation was handed off to run later, so it must not
            // also run here.
            if (!RunInRevitContext(delegate { PrepareSheetCollection(generation); })) return;
            PrepareSheetCollection(generation);
        }

        /// <summary>
        /// On a cache hit, items are built from the cached basic sheets and the collection
        /// completes at once. On a miss, all ViewSheet ids are queried, and batched reading begins
        /// with the first batch run directly.
        /// </summary>
        private void PrepareSheetCollection(Int32 generation) {
            if (!IsCurrentSheetCollection(generation)) return;
            basicCollectionTimer = Stopwatch.StartNew();
            basicCollectionWorkMilliseconds = 0;
            if (documentCache.BasicSheets != null) {
                // The first foreground phase only creates grid metadata.
                sheets.Clear();
                foreach (SmartExporterBasicSheet basic in documentCache.BasicSheets)
                    sheets.Add(new SheetExportItem {
                        SheetId = basic.Id,
                        UniqueId = basic.UniqueId,
                        SheetNumber = basic.Number,
                        SheetName = basic.Name,
                        CanBePrinted = basic.Printable
                    });
                // Records the time spent building items from the cache, which RecordPerformance
                // reports together with the collection time.
                basicCollectionWorkMilliseconds = basicCollectionTimer.ElapsedMilliseconds;
                CompleteSheetCollection(generation);
                RecordPerformance("session-cache-hit", sheets.Count,
                    basicCollectionMilliseconds, basicCollectionWorkMilliseconds);
                return;
            }
            // The cache is cleared before the fresh query, because CompleteSheetCollection refills
            // it from the new result.
            documentCache.Invalidate();
            Stopwatch queryTimer = Stopwatch.StartNew();
            sheetCollectionIds = new FilteredElementCollector(document)
                                 .OfClass(typeof(ViewSheet)).ToElementIds().ToList();
            // Only the id query is timed here. Reading each sheet's properties is added batch by
            // batch.
            basicCollectionWorkMilliseconds += queryTimer.ElapsedMilliseconds;
            nextSheetCollectionIndex = 0;
            sheets.Clear();
            sheetGrid.Rows.Clear();
            ContinueSheetCollectionInRevit(generation);
        }

        private void ContinueSheetCollection(Int32 generation) {
            // Runs between batches. It re-checks the generation before routing the next batch
            // through the Revit context.
            if (!IsCurrentSheetCollection(generation)) return;
            if (!RunInRevitContext(delegate { ContinueSheetCollectionInRevit(generation); })) return;
            ContinueSheetCollectionInRevit(generation);
        }

        /// <summary>
        /// Reads sheets from nextSheetCollectionIndex up to end = min(index +
        /// SheetCollectionBatchSize, id count). It stops early once 40 ms have passed after adding
        /// a sheet. Example: with 250 ids and the index at 240, end is 250 whenever the batch size
        /// is at least 10.
        /// </summary>
        private void ContinueSheetCollectionInRevit(Int32 generation) {
            if (!IsCurrentSheetCollection(generation)) return;
            Stopwatch batchTimer = Stopwatch.StartNew();
            Int32 end = Math.Min(nextSheetCollectionIndex + SheetCollectionBatchSize, sheetCollectionIds.Count);
            while (nextSheetCollectionIndex < end) {
                ViewSheet view = document.GetElement(sheetCollectionIds[nextSheetCollectionIndex]) as ViewSheet;
                // Placeholder sheets and ids that no longer resolve to a ViewSheet are skipped.
                // The time check runs only after a sheet is added.
                if (view != null && !view.IsPlaceholder) {
                    sheets.Add(new SheetExportItem {
                        SheetId = view.Id,
                        UniqueId = view.UniqueId,
                        SheetNumber = view.SheetNumber,
                        SheetName = view.Name,
                        CanBePrinted = view.CanBePrinted
                    });
                    if (batchTimer.ElapsedMilliseconds >= 40) {
                        // break skips the increment at the bottom of the loop, so it is done here.
                        // Without it, the same sheet would be added again by the next batch.
                        nextSheetCollectionIndex++;
                        break;
                    }
                }
                nextSheetCollectionIndex++;
            }
            basicCollectionWorkMilliseconds += batchTimer.ElapsedMilliseconds;
            // When ids remain, the next batch is posted with BeginInvoke, so queued UI messages
            // are handled between batches. The generation travels with the continuation.
            if (nextSheetCollectionIndex < sheetCollectionIds.Count) {
                MethodInvoker collectSheetsContinuation = delegate {
                    ContinueSheetCollection(generation);
                };
                BeginInvoke(collectSheetsContinuation);
                return;
            }
            CompleteSheetCollection(generation);
        }

        /// <summary>
        /// Finishes a collection that is still current. It sorts the items, refreshes the cache,
        /// restores earlier checks and rebuilds the grid. Sheet-set setup, visible-row details and
        /// parameter collection are then started after it.
        /// </summary>
        private void CompleteSheetCollection(Int32 generation) {
            if (!IsCurrentSheetCollection(generation)) return;
            if (basicCollectionTimer != null) {
                basicCollectionTimer.Stop();
                basicCollectionMilliseconds = basicCollectionTimer.ElapsedMilliseconds;
                basicCollectionTimer = null;
            }
            // Sorts by sheet number, then by sheet name, ignoring case under the current culture.
            // For example, "a101" and "A101" tie on number, so their names decide the order.
            sheets.Sort((left, right) => {
                Int32 result = StringComparer.CurrentCultureIgnoreCase.Compare(
                    left.SheetNumber, right.SheetNumber);
                return result == 0
                    ? StringComparer.CurrentCultureIgnoreCase.Compare(left.SheetName, right.SheetName)
                    : result;
            });
            documentCache.StoreBasicSheets(sheets.Select(item => new SmartExporterBasicSheet(
                item.SheetId, item.UniqueId, item.SheetNumber, item.SheetName, item.CanBePrinted)));
            // If InvalidateDocumentCache ran during this collection, the list just stored may be
            // out of date, so it is dropped again.
            if (sheetListRefreshPending) documentCache.Invalidate();
            // On the first collection the saved id list is null; on later collections it holds the
            // sheets that were checked before.
            RestoreCheckedSheets(pendingSelectedSheetUniqueIds);
            // Completion is marked only after the checks are restored, so both
            // IsCurrentSheetCollection and EndSheetCollectionWithError treat the run as finished
            // from here on.
            sheetsCollected = true;
            sheetCollectionInProgress = false;
            collectSheetsButton.Enabled = true;
            Stopwatch gridTimer = Stopwatch.StartNew();
            RebuildSheetGrid(true);
            gridTimer.Stop();
            gridPopulationMilliseconds = gridTimer.ElapsedMilliseconds;
            RecordPerformance("collection", sheets.Count,
                basicCollectionMilliseconds, basicCollectionWorkMilliseconds);
            RecordPerformance("grid", sheetGrid.Rows.Count,
                gridPopulationMilliseconds, gridPopulationMilliseconds);
            statusLabel.Text = sheets.Count + " sheets loaded.";
            statusLabel.ForeColor = ZalnetraUi.Positive;
            // Sheet-set setup is posted, so it runs after the grid is filled. It checks the
            // generation again before doing anything.
            BeginInvoke((MethodInvoker)delegate {
                CompleteSecondarySheetSetup(generation);
            });
            QueueVisibleSheetDetails();
            BeginSheetParameterCollection(generation);
            QueueSheetListRefresh();
        }

        /// <summary>
        /// This cannot use IsCurrentSheetCollection, because sheetCollectionInProgress is already
        /// false once collection completes. A set's saved selection is loaded only when there are
        /// no saved ids, which is the first collection. On later runs the restored checks are kept,
        /// and dirty state is recomputed against the set.
        /// </summary>
        private void CompleteSecondarySheetSetup(Int32 generation) {
            if (IsDisposed || Disposing || !sheetsCollected || generation != sheetCollectionGeneration) return;
            RefreshSheetSets(pendingSheetSetName, pendingSelectedSheetUniqueIds == null);
            if (pendingSelectedSheetUniqueIds != null) MarkSheetSetDirty();
        }

        /// <summary>
        /// True only while this run is in progress, matches the latest generation and the form is
        /// not being disposed.
        /// </summary>
        private bool IsCurrentSheetCollection(Int32 generation) {
            return !IsDisposed && !Disposing && sheetCollectionInProgress
                && generation == sheetCollectionGeneration;
        }

        /// <summary>
        /// Does nothing once collection has finished. A null exception resets the state without
        /// showing a report.
        /// </summary>
        private void EndSheetCollectionWithError(Exception exception) {
            if (!sheetCollectionInProgress) return;
            sheetCollectionInProgress = false;
            basicCollectionTimer = null;
            sheetsCollected = false;
            collectSheetsButton.Enabled = true;
            statusLabel.Text = "Sheet collection failed.";
            statusLabel.ForeColor = ZalnetraUi.Danger;
            if (exception != null)
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheets Not Collected", exception.Message);
        }

        /// <summary>
        /// The three PDF choices are offered only when the document supports PDF export. Otherwise
        /// "DWG only" is the sole entry.
        /// </summary>
        private void PopulateFormats(SmartExporterSessionState state) {
            if (RevitExportCompatibility.SupportsPdfExport(document)) {
                exportFormatComboBox.Items.Add(new SmartExporterForm.ExportFormatChoice("PDF only", true, false));
                exportFormatComboBox.Items.Add(new SmartExporterForm.ExportFormatChoice("DWG only", false, true));
                exportFormatComboBox.Items.Add(new SmartExporterForm.ExportFormatChoice("PDF + DWG", true, true));
            } else {
                exportFormatComboBox.Items.Add(new SmartExporterForm.ExportFormatChoice("DWG only", false, true));
            }
            SelectFormat(state);
        }

        /// <summary>
        /// PDF is turned off when unsupported, and DWG is forced on whenever PDF is off. Example: a
        /// saved PDF-only state on a document without PDF support gives pdf=false and dwg=true, so
        /// "DWG only" is selected. If no entry matches, the last entry is chosen.
        /// </summary>
        private void SelectFormat(SmartExporterSessionState state) {
            bool pdf = state.ExportPdf && RevitExportCompatibility.SupportsPdfExport(document);
            bool dwg = state.ExportDwg || !pdf;
            for (Int32 i = 0; i < exportFormatComboBox.Items.Count; i++) {
                SmartExporterForm.ExportFormatChoice choice = exportFormatComboBox.Items[i] as SmartExporterForm.ExportFormatChoice;
                if (choice != null && choice.ExportPdf == pdf && choice.ExportDwg == dwg) {
                    exportFormatComboBox.SelectedIndex = i;
                    return;
                }
            }
            exportFormatComboBox.SelectedIndex = exportFormatComboBox.Items.Count - 1;
        }

        /// <summary>
        /// Fills both preset lists for the document and selects the saved name when present,
        /// otherwise the first entry.
        /// </summary>
        private void PopulatePresets(SmartExporterSessionState state) {
            foreach (String name in ExportPresetService.GetPdfPresetNames(document))
                pdfPresetComboBox.Items.Add(name);
            foreach (String name in ExportPresetService.GetDwgPresetNames(document))
                dwgPresetComboBox.Items.Add(name);
            SelectSavedOrFirst(pdfPresetComboBox, state.PdfPresetName);
            SelectSavedOrFirst(dwgPresetComboBox, state.DwgPresetName);
            pdfSupportLabel.Text = RevitExportCompatibility.GetPdfSupportDescription(document);
        }

        /// <summary>
        /// A preset combo is enabled only when its format is chosen and it has entries. The PDF
        /// setup button also needs PDF support, while the DWG setup button needs only the DWG
        /// format.
        /// </summary>
        private void UpdatePresetEnabledStates() {
            SmartExporterForm.ExportFormatChoice choice = exportFormatComboBox.SelectedItem as SmartExporterForm.ExportFormatChoice;
            pdfPresetComboBox.Enabled = choice != null && choice.ExportPdf && pdfPresetComboBox.Items.Count > 0;
            editPdfSetupButton.Enabled = choice != null && choice.ExportPdf && RevitExportCompatibility.SupportsPdfExport(document);
            dwgPresetComboBox.Enabled = choice != null && choice.ExportDwg && dwgPresetComboBox.Items.Count > 0;
            editDwgSetupButton.Enabled = choice != null && choice.ExportDwg;
            UpdatePdfOutputEnabledState();
        }

        private void UpdatePdfOutputEnabledState() {
            SmartExporterForm.ExportFormatChoice choice = exportFormatComboBox.SelectedItem as SmartExporterForm.ExportFormatChoice;
            Boolean pdf = choice != null && choice.ExportPdf;
            pdfOutputModeComboBox.Enabled = pdf;
            // The combined file name is editable only for a PDF format when the output mode at
            // index 1 is selected.
            combinedPdfFileNameTextBox.Enabled = pdf && pdfOutputModeComboBox.SelectedIndex == 1;
        }
/// <summary>
/// Matches the saved value case-insensitively under the current culture. A blank or unmatched value
/// selects the first item, and an empty combo is left without a selection.
/// </summary>
private static void SelectSavedOrFirst(ComboBox comboBox, String savedValue) {
            if (!String.IsNullOrWhiteSpace(savedValue)) {
                for (Int32 i = 0; i < comboBox.Items.Count; i++) {
                    if (String.Equals(comboBox.Items[i] as String, savedValue, StringComparison.CurrentCultureIgnoreCase)) {
                        comboBox.SelectedIndex = i;
                        return;
                    }
                }
            }
            if (comboBox.Items.Count > 0) comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Columns are added in this order, indices 0 to 7: Export, SheetNumber, SheetName,
        /// CustomFilename, DwgPreview, Status, Revision and Size. The index-based changes below
        /// depend on this order, and row handlers read the checkbox as cell 0.
        /// </summary>
        private DataGridView CreateSheetGrid() {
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
            DataGridViewCheckBoxColumn exportColumn = new DataGridViewCheckBoxColumn();
            exportColumn.Name = "Export"; exportColumn.HeaderText = String.Empty;
            // The checkbox column is read-only, so its values change only through code that sets
            // the cells, as in the selection methods below.
            exportColumn.Width = 32; exportColumn.ReadOnly = true;
            exportColumn.SortMode = DataGridViewColumnSortMode.Programmatic;
            grid.Columns.Add(exportColumn);
            DataGridViewTextBoxColumn numberColumn = CreateTextColumn("Sheet Number", 112);
            numberColumn.Name = "SheetNumber";
            grid.Columns.Add(numberColumn);
            DataGridViewTextBoxColumn nameColumn = CreateFillTextColumn("Sheet Name", 22); nameColumn.Name = "SheetName";
            grid.Columns.Add(nameColumn);
            DataGridViewTextBoxColumn pdfColumn = CreateFillTextColumn(
                "PDF preview", 26);
            pdfColumn.Name = "CustomFilename";
            grid.Columns.Add(pdfColumn);
            DataGridViewTextBoxColumn dwgColumn = CreateFillTextColumn(
                "DWG preview", 26);
            dwgColumn.Name = "DwgPreview";
            grid.Columns.Add(dwgColumn);
            DataGridViewTextBoxColumn statusColumn = CreateFillTextColumn("Status", 26); statusColumn.Name = "Status";
            grid.Columns.Add(statusColumn);
            DataGridViewTextBoxColumn revisionColumn = CreateTextColumn("Revision", 72); revisionColumn.Name = "Revision";
            grid.Columns.Add(revisionColumn);
            DataGridViewTextBoxColumn sizeColumn = CreateTextColumn("Size", 120); sizeColumn.Name = "Size";
            grid.Columns.Add(sizeColumn);
            // Column 3 is shown as "Custom filename", the preview and status columns are hidden,
            // and Revision and Size are moved to display positions 3 and 4.
            grid.Columns[3].HeaderText = "Custom filename";
            grid.Columns[3].FillWeight = 40;
            grid.Columns[2].FillWeight = 60;
            grid.Columns[4].Visible = false;
            grid.Columns[5].Visible = false;
            grid.Columns[6].DisplayIndex = 3;
            grid.Columns[7].DisplayIndex = 4;
            grid.Scroll += delegate { QueueVisibleSheetDetails(); };
            grid.SizeChanged += delegate { QueueVisibleSheetDetails(); };
            // Commits a pending edit at once, so CellValueChanged fires as soon as a checkbox
            // changes rather than when the cell loses focus.
            grid.CurrentCellDirtyStateChanged += delegate {
                if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            grid.CellValueChanged += delegate(Object sender, DataGridViewCellEventArgs args) {
                // updatingGrid is set during bulk updates, so this handler stays quiet while they
                // run and they mark dirty state and schedule the preview once afterwards. Only
                // checkbox changes on real rows count.
                if (updatingGrid || args.RowIndex < 0 || args.ColumnIndex != 0) return;
                DataGridViewRow row = grid.Rows[args.RowIndex];
                SheetExportItem item = row.Tag as SheetExportItem;
                if (item != null) {
                    // A null cell value is treated as unchecked.
                    item.IsChecked = Convert.ToBoolean(row.Cells[0].Value ?? false);
                    MarkSheetSetDirty();
                    SchedulePreview();
                }
            };
            ConfigureSheetGridInteractions(grid);
            return grid;
        }
/// <summary>
/// Sets every row in the inclusive range between the anchor and the target to the destination
/// state, in both the items and the cells. An empty index list leaves both the grid and the dirty
/// state unchanged.
/// </summary>
private void ApplySheetSelectionRange(DataGridView grid, Int32 anchorRowIndex,
                                             Int32 targetRowIndex, Boolean destination) {
            IList<Int32> indices = SmartExporterSheetRangeSelection.GetInclusiveIndices(
                grid.Rows.Count, anchorRowIndex, targetRowIndex);
            if (indices.Count == 0) return;
            updatingGrid = true;
            try {
                foreach (Int32 rowIndex in indices) {
                    DataGridViewRow row = grid.Rows[rowIndex];
                    SheetExportItem item = row.Tag as SheetExportItem;
                    if (item != null) {
                        item.IsChecked = destination;
                        row.Cells[0].Value = destination;
                    }
                }
            } finally { updatingGrid = false; }
            MarkSheetSetDirty(); SchedulePreview();
        }

        private static DataGridViewTextBoxColumn CreateTextColumn(String header, Int32 width) {
            return new DataGridViewTextBoxColumn {
                HeaderText = header, Width = width, ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.Programmatic
            };
        }

        /// <summary>
        /// Fill columns share the spare width in proportion to their weights and never shrink below
        /// 120 pixels.
        /// </summary>
        private static DataGridViewTextBoxColumn CreateFillTextColumn(String header, Single fillWeight) {
            DataGridViewTextBoxColumn column = CreateTextColumn(header, 120);
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            column.FillWeight = fillWeight; column.MinimumWidth = 120;
            return column;
        }

        /// <summary>
        /// Rebuilds all rows from the filtered, sorted list, with each row's Tag pointing to its
        /// item. The rows are built in a list and added with one AddRange while layout is
        /// suspended. The range anchor is reset because old row indices no longer match.
        /// </summary>
        private void RebuildSheetGrid(Boolean schedulePreview = true) {
            sheetSearchPending = false;
            if (sheetGrid == null) return;
            updatingGrid = true;
            sheetGrid.SuspendLayout();
            try {
                sheetSelectionAnchorRowIndex = -1;
                sheetGrid.Rows.Clear();
                List<DataGridViewRow> rows = new List<DataGridViewRow>();
                foreach (SheetExportItem item in GetFilteredAndSortedSheets()) {
                    DataGridViewRow row = new DataGridViewRow();
                    row.CreateCells(sheetGrid, BuildSheetGridValues(item));
                    row.Tag = item;
                    rows.Add(row);
                }
                sheetGrid.Rows.AddRange(rows.ToArray());
                ApplySheetSortGlyph();
            } finally {
                updatingGrid = false;
                sheetGrid.ResumeLayout();
            }
            QueueVisibleSheetDetails();
            if (schedulePreview) SchedulePreview();
        }

        /// <summary>
        /// Changes only the rows currently in the grid, so sheets hidden by the filter keep their
        /// state. A pending search is applied first, so the visible rows match the current filter.
        /// </summary>
        private void SetVisibleSelection(Boolean isChecked) {
            if (sheetSearchPending) RebuildSheetGrid(false);
            updatingGrid = true;
            try {
                foreach (DataGridViewRow row in sheetGrid.Rows) {
                    SheetExportItem item = row.Tag as SheetExportItem;
                    if (item != null) {
                        item.IsChecked = isChecked;
                        row.Cells[0].Value = isChecked;
                    }
                }
            } finally { updatingGrid = false; }
            MarkSheetSetDirty(); SchedulePreview();
        }

        /// <summary>
        /// Rebuilds the list with Manual at index 0 and the saved sets after it. The preferred name
        /// is searched case-insensitively from index 1, and Manual stays selected if it is not
        /// found. A named set's selection is loaded only when requested; otherwise the set is
        /// marked clean.
        /// </summary>
        private void RefreshSheetSets(String preferredName, Boolean loadSelection) {
            if (!RunInRevitContext(delegate { RefreshSheetSets(preferredName, loadSelection); })) return;
            updatingSheetSetSelection = true;
            try {
                sheetSetComboBox.BeginUpdate();
                sheetSetComboBox.Items.Clear();
                sheetSetComboBox.Items.Add(SmartExporterForm.SheetSetChoice.Manual());
                foreach (SmartExporterSheetSetInfo set in sheetSetService.GetSavedSets(document))
                    sheetSetComboBox.Items.Add(new SmartExporterForm.SheetSetChoice(set));
                sheetSetComboBox.SelectedIndex = 0;
                if (!String.IsNullOrWhiteSpace(preferredName)) {
                    for (Int32 i = 1; i < sheetSetComboBox.Items.Count; i++) {
                        SmartExporterForm.SheetSetChoice choice = sheetSetComboBox.Items[i] as SmartExporterForm.SheetSetChoice;
                        if (choice != null && String.Equals(choice.Name, preferredName, StringComparison.CurrentCultureIgnoreCase)) {
                            sheetSetComboBox.SelectedIndex = i;
                            break;
                        }
                    }
                }
            } finally {
                sheetSetComboBox.EndUpdate();
                updatingSheetSetSelection = false;
            }
            SmartExporterForm.SheetSetChoice selected = GetSelectedSheetSet();
            if (loadSelection && selected != null && !selected.IsManual) LoadSheetSet(selected);
            else { sheetSetDirty = false; UpdateSheetSetButtons(); }
        }

        /// <summary>
        /// Ignores selection changes made by code. Choosing Manual keeps the current checks and
        /// only clears the dirty mark.
        /// </summary>
        private void SheetSetSelectionChanged() {
            if (!RunInRevitContext(SheetSetSelectionChanged)) return;
            if (updatingSheetSetSelection) return;
            SmartExporterForm.SheetSetChoice choice = GetSelectedSheetSet();
            if (choice == null || choice.IsManual) {
                sheetSetDirty = false; UpdateSheetSetButtons();
                SchedulePreview();
                return;
            }
            LoadSheetSet(choice);
        }

        /// <summary>
        /// Checks exactly the sheets whose ids are in the set and unchecks all the others. Example:
        /// 12 sheets and 3 other views give "12 sheet(s) · 3 ignored". If loading fails, the error
        /// is reported and the list is rebuilt with Manual selected.
        /// </summary>
        private void LoadSheetSet(SmartExporterForm.SheetSetChoice choice) {
            try {
                SmartExporterSheetSetLoadResult result = sheetSetService.Load(document, choice.Id);
                HashSet<ElementId> ids = new HashSet<ElementId>(result.SheetIds);
                // The flag makes MarkSheetSetDirty and SheetSetSelectionChanged ignore calls made
                // while the checks are being replaced.
                updatingSheetSetSelection = true;
                try {
                    foreach (SheetExportItem item in sheets) item.IsChecked = ids.Contains(item.SheetId);
                    RebuildSheetGrid();
                } finally { updatingSheetSetSelection = false; }
                sheetSetDirty = false; UpdateSheetSetButtons();
                sheetSetStatusLabel.Text = result.SheetIds.Count + " sheet(s)"
                    + (result.OtherViewCount > 0 ? " · " + result.OtherViewCount + " ignored" : String.Empty);
                statusLabel.Text = choice.Name + " loaded: " + result.SheetIds.Count + " sheet(s)."
                    + (result.OtherViewCount > 0 ? " " + result.OtherViewCount + " non-sheet view(s) ignored." : String.Empty);
                statusLabel.ForeColor = result.SheetIds.Count > 0 ? ZalnetraUi.Positive : ZalnetraUi.TextMuted;
                SchedulePreview();
            } catch (Exception exception) {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Set Not Loaded", exception.Message);
                RefreshSheetSets(String.Empty, false);
            }
        }

        /// <summary>
        /// A named set is dirty when the checked sheet ids no longer match it. If the comparison
        /// throws, the set is treated as dirty.
        /// </summary>
        private void MarkSheetSetDirty() {
            if (!RunInRevitContext(MarkSheetSetDirty)) return;
            if (updatingSheetSetSelection || sheetSetComboBox == null) return;
            SmartExporterForm.SheetSetChoice choice = GetSelectedSheetSet();
            if (choice == null || choice.IsManual) sheetSetDirty = false;
            else {
                try {
                    sheetSetDirty = !sheetSetService.MatchesSheetSelection(document, choice.Id, GetCheckedSheetIds());
                } catch { sheetSetDirty = true; }
            }
            UpdateSheetSetButtons();
        }

        /// <summary>
        /// Automatic sets can be loaded but not updated, renamed or deleted. Update needs a dirty
        /// saved set with at least one checked sheet, and Save As needs only a checked sheet.
        /// </summary>
        private void UpdateSheetSetButtons() {
            if (updateSheetSetButton == null) return;
            SmartExporterForm.SheetSetChoice choice = GetSelectedSheetSet();
            Boolean persisted = choice != null && !choice.IsManual && !choice.IsAutomatic;
            Boolean hasSelection = sheets.Exists(item => item.IsChecked);
            updateSheetSetButton.Enabled = persisted && hasSelection && sheetSetDirty;
            updateSheetSetButton.Text = sheetSetDirty ? "Update *" : "Update";
            saveSheetSetAsButton.Enabled = hasSelection;
            renameSheetSetButton.Enabled = persisted;
            deleteSheetSetButton.Enabled = persisted;
            if (choice == null || choice.IsManual) sheetSetStatusLabel.Text = "Custom selection";
            else if (choice.IsAutomatic) sheetSetStatusLabel.Text = "Automatic · load only";
            else if (sheetSetDirty) sheetSetStatusLabel.Text = "Modified · save/update";
            else sheetSetStatusLabel.Text = "Saved set";
        }
    }
}
