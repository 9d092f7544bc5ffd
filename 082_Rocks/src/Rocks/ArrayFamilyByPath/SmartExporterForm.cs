/*
 * Loads a Revit document's sheets into a selectable grid and gathers the export format, preset and
 * sheet-set choices that feed an export request. Sheet loading starts once the form is shown. It
 * either copies a cached sheet list or reads sheet ids and converts them in small timed batches,
 * each queued with BeginInvoke so the UI stays responsive. A generation counter lets every queued
 * step see that a newer collection has replaced it and stop. Grid edits, range selection and
 * sheet-set changes update the items' IsChecked flags and then mark the sheet set dirty and
 * schedule a preview.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : System.Windows.Forms.Form
    {
        public SmartExportRequest Request { get; private set; }

        public event Action<SmartExportRequest> ExportRequested
        {
            add
            {
                // Lock-free subscribe: combine with the delegate read, then swap it in only if no
                // other thread replaced it meanwhile; otherwise retry with the value
                // CompareExchange returned.
                Action<SmartExportRequest> current = kk, previous;
                do
                {
                    previous = current;
                    Action<SmartExportRequest> updated = (Action<SmartExportRequest>)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref kk, updated, previous);
                } while (!ReferenceEquals(current, previous));
            }
            remove
            {
                // Same retry loop as add, using Delegate.Remove, so concurrent unsubscribes never
                // lose each other's changes.
                Action<SmartExportRequest> current = kk, previous;
                do
                {
                    previous = current;
                    Action<SmartExportRequest> updated = (Action<SmartExportRequest>)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref kk, updated, previous);
                } while (!ReferenceEquals(current, previous));
            }
        }

        protected override void OnShown(EventArgs args)
        {
            base.OnShown(args);
            // Every one of these flags blocks a second start, so showing the form again or showing
            // it while it closes never begins another collection.
            if (initialSheetCollectionScheduled || sheetsCollected || sheetCollectionInProgress ||
                IsDisposed || Disposing || lifecycleClosing)
            {
                return;
            }
            initialSheetCollectionScheduled = true;
            // Deferred with BeginInvoke so the first paint happens before collection starts; the
            // closing checks are repeated because the form may be disposed before the queued call
            // runs.
            BeginInvoke(new MethodInvoker(() =>
            {
                if (!IsDisposed && !Disposing && !lifecycleClosing)
                {
                    BeginSheetCollection();
                }
            }));
        }

        internal Control EmbeddedSheetList => sheetGrid;

        /// <summary>
        /// Only valid when the form is hosted inside another control; as a top-level window it
        /// throws.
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
            // Clearing AcceptButton when the button is hidden stops Enter from submitting through
            // an invisible button.
            AcceptButton = visible ? exportButton : null;
        }

        internal void RequestEmbeddedSubmit()
        {
            if (TopLevel)
            {
                throw new InvalidOperationException("This action requires an embedded exporter.");
            }
            // Blocks a second submit while one is queued or an execution is running.
            if (embeddedSubmitPending || executionInProgress)
            {
                return;
            }
            embeddedSubmitPending = true;
            Action submit = () =>
            {
                // The finally clears the pending flag even if AcceptRequest throws, so later
                // submits are not blocked forever.
                try
                {
                    AcceptRequest();
                }
                finally
                {
                    embeddedSubmitPending = false;
                }
            };
            // When RunInRevitContext returns false the submit is not run here; when it returns
            // true it runs inline.
            if (RunInRevitContext(submit))
            {
                submit();
            }
        }

        /// <summary>
        /// Returns a clone, so callers can change the captured state without affecting the form.
        /// </summary>
        internal SmartExporterSessionState CaptureSessionState() { return BuildSessionState().Clone(); }

        protected override void WndProc(ref System.Windows.Forms.Message message)
        {
            // When embedded, system-command messages are filtered: the low four bits of WParam are
            // masked off with 0xFFF0, and three command codes are swallowed before base handling.
            if (!TopLevel && message.Msg == 0x0112)
            {
                long command = (long)((long)message.WParam & 0xFFF0);
                if (command == 0xF000 || command == 0xF010 || command == 0xF030) { return; }
            }
            base.WndProc(ref message);
            // After base handling, an embedded form forces the result of this one message to 1.
            if (!TopLevel && message.Msg == 0x0084) { message.Result = new IntPtr(1); }
        }

internal SmartExporterDocumentCache DocumentCache { get { return documentCache; } }

        /// <summary>
        /// The -1 timings mark the naming and preview measurements as not yet taken for the new
        /// cache state.
        /// </summary>
        internal void InvalidateDocumentCache()
        {
            documentCache.Invalidate();
            namingCatalogMilliseconds = -1;
            previewMilliseconds = -1;
            // Setting this flag before queuing lets a collection that is already running drop the
            // cache it is about to store.
            sheetListRefreshPending = true;
            QueueSheetListRefresh();
        }


        private void InitializeEmptySheetArea()
        {
            // The flag keeps SheetSetSelectionChanged from reacting while the combo is filled with
            // only the Manual choice.
            updatingSheetSetSelection = true;
            try
            {
                sheetSetComboBox.Items.Clear();
                sheetSetComboBox.Items.Add(SheetSetChoice.Manual());
                sheetSetComboBox.SelectedIndex = 0;
            }
            finally { updatingSheetSetSelection = false; }
            sheetGrid.Rows.Clear();
            sheetSetStatusLabel.Text = "Not collected";
            statusLabel.Text = "Loading Sheets...";
            statusLabel.ForeColor = ZalnetraUi.TextMuted;
            requestReady = false;
            exportButton.Enabled = false;
            UpdateSheetSetButtons();
        }

        /// <summary>
        /// Starts a fresh collection; a run already in progress, or a disposing or closing form,
        /// makes this a no-op.
        /// </summary>
        private void BeginSheetCollection()
        {
            if (sheetCollectionInProgress || IsDisposed || Disposing || lifecycleClosing)
            {
                return;
            }

            sheetListRefreshPending = false;
            // On a re-collection, the checked sheets' non-blank UniqueIds and the chosen saved set
            // name are saved so CompleteSheetCollection can restore them; Manual or no choice
            // saves an empty name.
            if (sheetsCollected)
            {
                pendingSelectedSheetUniqueIds = sheets.Where(item => item.IsChecked)
                    .Select(item => item.UniqueId).Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
                SheetSetChoice previous = GetSelectedSheetSet();
                pendingSheetSetName = previous == null || previous.IsManual ? string.Empty : previous.Name;
            }

            sheetCollectionInProgress = true;
            sheetParameterCollectionInProgress = false;
            sheetParametersReady = false;
            // Raising both generations makes any queued batch or parameter work from an earlier
            // run fail its generation check and stop.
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

            // When RunInRevitContext returns false the preparation is not run here; when true it
            // runs inline below.
            if (!RunInRevitContext(() => PrepareSheetCollection(generation)))
            {
                return;
            }

            PrepareSheetCollection(generation);
        }

        /// <summary>
        /// Fills sheets from the document cache when one exists, otherwise lists sheet ids and
        /// starts the batched conversion.
        /// </summary>
        private void PrepareSheetCollection(int generation)
        {
            if (!IsCurrentSheetCollection(generation))
            {
                return;
            }

            basicCollectionTimer = Stopwatch.StartNew();
            basicCollectionWorkMilliseconds = 0;
            // Cache hit: items are rebuilt from the cached records, so no Revit elements are read.
            if (documentCache.BasicSheets != null)
            {
                sheets.Clear();
                foreach (SmartExporterBasicSheet value in documentCache.BasicSheets)
                {
                    sheets.Add(new SheetExportItem
                    {
                        SheetId = value.Id,
                        UniqueId = value.UniqueId,
                        SheetNumber = value.Number,
                        SheetName = value.Name,
                        CanBePrinted = value.Printable
                    });
                }
                basicCollectionWorkMilliseconds = basicCollectionTimer.ElapsedMilliseconds;
                CompleteSheetCollection(generation);
                // CompleteSheetCollection has already copied the timer into
                // basicCollectionMilliseconds, so this records the cache-hit duration.
                RecordPerformance("session-cache-hit", sheets.Count, basicCollectionMilliseconds,
                    basicCollectionWorkMilliseconds);
                return;
            }

            // Cache miss: only element ids are fetched here; ContinueSheetCollectionInRevit opens
            // the elements in batches.
            documentCache.Invalidate();
            Stopwatch identityTimer = Stopwatch.StartNew();
            sheetCollectionIds = new FilteredElementCollector(document)
                .OfClass(typeof(ViewSheet))
                .ToElementIds()
                .ToList();
            basicCollectionWorkMilliseconds += identityTimer.ElapsedMilliseconds;
            nextSheetCollectionIndex = 0;
            sheets.Clear();
            sheetGrid.Rows.Clear();
            ContinueSheetCollectionInRevit(generation);
        }

        /// <summary>
        /// Queued re-entry point for the next batch, again routed through RunInRevitContext.
        /// </summary>
        private void ContinueSheetCollection(int generation)
        {
            if (!IsCurrentSheetCollection(generation))
            {
                return;
            }

            if (!RunInRevitContext(() => ContinueSheetCollectionInRevit(generation)))
            {
                return;
            }

            ContinueSheetCollectionInRevit(generation);
        }

        private void ContinueSheetCollectionInRevit(int generation)
        {
            if (!IsCurrentSheetCollection(generation))
            {
                return;
            }

            Stopwatch timeBudget = Stopwatch.StartNew();
            // A batch stops at SheetCollectionBatchSize ids or the end of the list; for example,
            // at index 200 with 250 ids it never goes past 250.
            int endIndex = Math.Min(nextSheetCollectionIndex + SheetCollectionBatchSize, sheetCollectionIds.Count);
            while (nextSheetCollectionIndex < endIndex)
            {
                ViewSheet sheet = document.GetElement(sheetCollectionIds[nextSheetCollectionIndex]) as ViewSheet;
                // Placeholder sheets and ids that no longer resolve to a ViewSheet are skipped,
                // but the index still moves on.
                if (sheet != null && !sheet.IsPlaceholder)
                {
                    sheets.Add(new SheetExportItem
                    {
                        SheetId = sheet.Id,
                        UniqueId = sheet.UniqueId,
                        SheetNumber = sheet.SheetNumber,
                        SheetName = sheet.Name,
                        CanBePrinted = sheet.CanBePrinted
                    });
                    // After 40 ms the batch ends early; the index is moved past the sheet just
                    // added so the next batch does not add it twice.
                    if (timeBudget.ElapsedMilliseconds >= 40)
                    {
                        nextSheetCollectionIndex++;
                        break;
                    }
                }
                nextSheetCollectionIndex++;
            }
            basicCollectionWorkMilliseconds += timeBudget.ElapsedMilliseconds;

            if (nextSheetCollectionIndex < sheetCollectionIds.Count)
            {
                // More ids remain, so the next batch is queued behind pending UI messages instead
                // of running in a loop.
                BeginInvoke(new MethodInvoker(() => ContinueSheetCollection(generation)));
            }
            else
            {
                CompleteSheetCollection(generation);
            }
        }

        /// <summary>
        /// Finishes a collection from either path: sorts, caches, restores checks, fills the grid
        /// and starts follow-up work.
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
            // Sorted by sheet number, then by name, both ignoring case under the current culture;
            // "a101" and "A101" compare equal, so their names decide the order.
            sheets.Sort((left, right) =>
            {
                int compared = StringComparer.CurrentCultureIgnoreCase.Compare(left.SheetNumber,
                    right.SheetNumber);
                return compared != 0 ? compared : StringComparer.CurrentCultureIgnoreCase.Compare(
                    left.SheetName, right.SheetName);
            });
            documentCache.StoreBasicSheets(sheets.Select(item => new SmartExporterBasicSheet(
                item.SheetId, item.UniqueId, item.SheetNumber, item.SheetName, item.CanBePrinted)));
            // If the cache was invalidated while collecting, the list just stored may already be
            // stale, so it is dropped at once.
            if (sheetListRefreshPending) { documentCache.Invalidate(); }

            RestoreCheckedSheets(pendingSelectedSheetUniqueIds);
            // These flags are set before the grid rebuild and follow-up work so that their
            // generation checks see a finished collection.
            sheetsCollected = true;
            sheetCollectionInProgress = false;
            collectSheetsButton.Enabled = true;
            Stopwatch gridTimer = Stopwatch.StartNew();
            RebuildSheetGrid();
            gridTimer.Stop();
            gridPopulationMilliseconds = gridTimer.ElapsedMilliseconds;
            RecordPerformance("collection", sheets.Count, basicCollectionMilliseconds,
                basicCollectionWorkMilliseconds);
            RecordPerformance("grid", sheetGrid.Rows.Count, gridPopulationMilliseconds, gridPopulationMilliseconds);
            statusLabel.Text = sheets.Count + " sheets loaded.";
            statusLabel.ForeColor = ZalnetraUi.Positive;
            // Sheet-set setup is queued so the loaded grid can appear first.
            BeginInvoke(new MethodInvoker(() => CompleteSecondarySheetSetup(generation)));
            QueueVisibleSheetDetails();
            BeginSheetParameterCollection(generation);
            QueueSheetListRefresh();
        }

        private void CompleteSecondarySheetSetup(int generation)
        {
            // Skips if another collection started after this one or the form is being disposed.
            if (IsDisposed || Disposing || !sheetsCollected || generation != sheetCollectionGeneration)
            {
                return;
            }

            // A null saved selection means no earlier selection was captured, so the saved set's
            // own selection is loaded; otherwise the restored checks are kept and the set is
            // marked dirty.
            RefreshSheetSets(pendingSheetSetName, pendingSelectedSheetUniqueIds == null);
            if (pendingSelectedSheetUniqueIds != null)
            {
                MarkSheetSetDirty();
            }
        }

        /// <summary>
        /// A step is current only while collection is running, the form is alive, and its
        /// generation is the latest.
        /// </summary>
        private bool IsCurrentSheetCollection(int generation)
        {
            return !IsDisposed && !Disposing && sheetCollectionInProgress &&
                generation == sheetCollectionGeneration;
        }

        private void EndSheetCollectionWithError(Exception exception)
        {
            // Does nothing unless a collection is running; a null exception changes the status
            // without showing a report.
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

        private void PopulateFormats(SmartExporterSessionState state)
        {
            // All three PDF/DWG choices are offered only when the document supports PDF export;
            // otherwise DWG is the only choice.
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

        private void SelectFormat(SmartExporterSessionState state)
        {
            // PDF is wanted only if saved and supported; DWG is forced whenever PDF is not, so
            // both are never false. Saved PDF off and DWG off gives "DWG only".
            bool wantPdf = state.ExportPdf && RevitExportCompatibility.SupportsPdfExport(document);
            bool wantDwg = state.ExportDwg || !wantPdf;
            for (int index = 0; index < exportFormatComboBox.Items.Count; index++)
            {
                ExportFormatChoice choice = exportFormatComboBox.Items[index] as ExportFormatChoice;
                if (choice != null && choice.ExportPdf == wantPdf && choice.ExportDwg == wantDwg)
                {
                    exportFormatComboBox.SelectedIndex = index;
                    return;
                }
            }
            // With no exact match the last item is selected: "PDF + DWG" when PDF is supported,
            // otherwise "DWG only".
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

        private void UpdatePresetEnabledStates()
        {
            ExportFormatChoice choice = exportFormatComboBox.SelectedItem as ExportFormatChoice;
            // A preset combo is enabled only when the chosen format includes that output and the
            // combo has presets.
            pdfPresetComboBox.Enabled = choice != null && choice.ExportPdf && pdfPresetComboBox.Items.Count > 0;
            editPdfSetupButton.Enabled = choice != null && choice.ExportPdf &&
                RevitExportCompatibility.SupportsPdfExport(document);
            dwgPresetComboBox.Enabled = choice != null && choice.ExportDwg && dwgPresetComboBox.Items.Count > 0;
            editDwgSetupButton.Enabled = choice != null && choice.ExportDwg;
            UpdatePdfOutputEnabledState();
        }

        private void UpdatePdfOutputEnabledState()
        {
            ExportFormatChoice choice = exportFormatComboBox.SelectedItem as ExportFormatChoice;
            bool enabled = choice != null && choice.ExportPdf;
            pdfOutputModeComboBox.Enabled = enabled;
            // The combined file name box is enabled only for PDF output with the second output
            // mode selected.
            combinedPdfFileNameTextBox.Enabled = enabled && pdfOutputModeComboBox.SelectedIndex == 1;
        }

        /// <summary>
        /// Selects the saved name by case-insensitive match, else the first item; an empty combo is
        /// left with no selection.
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

            // Column order matters: code below and elsewhere addresses columns by index, 0 Export
            // through 7 Size.
            DataGridViewCheckBoxColumn exportColumn = new DataGridViewCheckBoxColumn();
            exportColumn.Name = "Export";
            exportColumn.HeaderText = string.Empty;
            exportColumn.Width = 32;
            // The check column is read-only, so its values change through code rather than by
            // direct cell editing.
            exportColumn.ReadOnly = true;
            exportColumn.SortMode = DataGridViewColumnSortMode.Programmatic;
            grid.Columns.Add(exportColumn);
            DataGridViewTextBoxColumn numberColumn = CreateTextColumn("Sheet Number", 112);
            numberColumn.Name = "SheetNumber";
            grid.Columns.Add(numberColumn);
            DataGridViewTextBoxColumn nameColumn = CreateFillTextColumn("Sheet Name", 22);
            nameColumn.Name = "SheetName";
            grid.Columns.Add(nameColumn);
            DataGridViewTextBoxColumn customColumn = CreateFillTextColumn("PDF preview", 26);
            customColumn.Name = "CustomFilename";
            grid.Columns.Add(customColumn);
            DataGridViewTextBoxColumn dwgColumn = CreateFillTextColumn("DWG preview", 26);
            dwgColumn.Name = "DwgPreview";
            grid.Columns.Add(dwgColumn);
            DataGridViewTextBoxColumn statusColumn = CreateFillTextColumn("Status", 26);
            statusColumn.Name = "Status";
            grid.Columns.Add(statusColumn);
            DataGridViewTextBoxColumn revisionColumn = CreateTextColumn("Revision", 72);
            revisionColumn.Name = "Revision";
            grid.Columns.Add(revisionColumn);
            DataGridViewTextBoxColumn sizeColumn = CreateTextColumn("Size", 120);
            sizeColumn.Name = "Size";
            grid.Columns.Add(sizeColumn);
            // Column 3 is relabelled and given 40 against the name column's 60, the two DWG
            // preview and status columns are hidden, and Revision and Size are shown at display
            // positions 3 and 4.
            grid.Columns[3].HeaderText = "Custom filename";
            grid.Columns[3].FillWeight = 40;
            grid.Columns[2].FillWeight = 60;
            grid.Columns[4].Visible = false;
            grid.Columns[5].Visible = false;
            grid.Columns[6].DisplayIndex = 3;
            grid.Columns[7].DisplayIndex = 4;
            grid.Scroll += delegate { QueueVisibleSheetDetails(); };
            grid.SizeChanged += delegate { QueueVisibleSheetDetails(); };
            // Committing at once makes a checkbox change raise CellValueChanged immediately rather
            // than when the cell loses focus.
            grid.CurrentCellDirtyStateChanged += delegate
            {
                if (grid.IsCurrentCellDirty)
                {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            grid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs args)
            {
                // Ignores bulk updates (updatingGrid), header events (row -1) and every column
                // except the check column.
                if (updatingGrid || args.RowIndex < 0 || args.ColumnIndex != 0)
                {
                    return;
                }
                DataGridViewRow row = grid.Rows[args.RowIndex];
                SheetExportItem item = row.Tag as SheetExportItem;
                if (item != null)
                {
                    item.IsChecked = Convert.ToBoolean(row.Cells[0].Value ?? false);
                    MarkSheetSetDirty();
                    SchedulePreview();
                }
            };
            ConfigureSheetGridInteractions(grid);
            return grid;
        }

        /// <summary>
        /// Sets every row between anchor and target, inclusive, to one checked state, then marks
        /// the set dirty and schedules a single preview.
        /// </summary>
        private void ApplySheetSelectionRange(DataGridView grid, int anchorRowIndex, int targetRowIndex, bool destination)
        {
            IList<int> rowIndices = SmartExporterSheetRangeSelection.GetInclusiveIndices(
                grid.Rows.Count, anchorRowIndex, targetRowIndex);
            if (rowIndices.Count == 0)
            {
                return;
            }

            // updatingGrid stops the CellValueChanged handler from reacting to each cell, so the
            // whole range costs one dirty mark and one preview.
            updatingGrid = true;
            try
            {
                foreach (int rowIndex in rowIndices)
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
            finally { updatingGrid = false; }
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
        /// Fill columns share the leftover width in proportion to fillWeight but never shrink below
        /// 120 pixels.
        /// </summary>
        private static DataGridViewTextBoxColumn CreateFillTextColumn(string header, float fillWeight)
        {
            DataGridViewTextBoxColumn column = CreateTextColumn(header, 120);
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            column.FillWeight = fillWeight;
            column.MinimumWidth = 120;
            return column;
        }

        private void RebuildSheetGrid(bool schedulePreview = true)
        {
            // A rebuild applies the current filter, so any search waiting to be applied is cleared
            // here.
            sheetSearchPending = false;
            if (sheetGrid == null)
            {
                return;
            }

            updatingGrid = true;
            sheetGrid.SuspendLayout();
            try
            {
                // Row indices change on rebuild, so the range-selection anchor is reset.
                sheetSelectionAnchorRowIndex = -1;
                sheetGrid.Rows.Clear();
                List<DataGridViewRow> rows = new List<DataGridViewRow>();

                foreach (SheetExportItem item in GetFilteredAndSortedSheets())
                {
                    DataGridViewRow row = new DataGridViewRow();
                    row.CreateCells(sheetGrid, BuildSheetGridValues(item));
                    row.Tag = item;
                    rows.Add(row);
                }

                // Rows are added in one AddRange call inside SuspendLayout instead of one by one.
                sheetGrid.Rows.AddRange(rows.ToArray());
                ApplySheetSortGlyph();
            }
            finally
            {
                updatingGrid = false;
                sheetGrid.ResumeLayout();
            }
            QueueVisibleSheetDetails();

            // SetVisibleSelection passes false because it schedules its own preview after changing
            // the checks.
            if (schedulePreview)
            {
                SchedulePreview();
            }
        }

        private void SetVisibleSelection(bool isChecked)
        {
            // A pending search is applied first, so "visible" means rows that match the current
            // filter.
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
            finally { updatingGrid = false; }
            MarkSheetSetDirty();
            SchedulePreview();
        }

        /// <summary>
        /// Reloads the saved sheet sets into the combo, keeping Manual at index 0 and selecting
        /// preferredName when found.
        /// </summary>
        private void RefreshSheetSets(string preferredName, bool loadSelection)
        {
            if (!RunInRevitContext(() => RefreshSheetSets(preferredName, loadSelection)))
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
                    // The search starts at index 1 because index 0 is always the Manual choice.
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
            // Only a saved set is loaded, and only when the caller asked for it; otherwise the
            // sheet set is treated as unchanged.
            if (loadSelection && selected != null && !selected.IsManual)
            {
                LoadSheetSet(selected);
            }
            else
            {
                sheetSetDirty = false;
                UpdateSheetSetButtons();
            }
        }

        private void SheetSetSelectionChanged()
        {
            if (!RunInRevitContext(SheetSetSelectionChanged))
            {
                return;
            }
            // Changes caused by RefreshSheetSets or InitializeEmptySheetArea are ignored here.
            if (updatingSheetSetSelection)
            {
                return;
            }

            SheetSetChoice selected = GetSelectedSheetSet();
            // Choosing Manual keeps the current checks, marks the set as unchanged and only
            // refreshes the preview.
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
