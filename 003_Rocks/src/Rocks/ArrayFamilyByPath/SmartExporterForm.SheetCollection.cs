/*
 * Loads the Revit document's sheets into the exporter form, fills the sheet grid, manages the
 * export format and preset choices, and tracks whether the checked sheets still match a saved
 * sheet set. Sheet collection runs on the UI thread in small batches, each re-posted with
 * BeginInvoke, so the form stays responsive. A generation counter makes any batch queued by an
 * earlier run return without effect. Many entry points first pass themselves to RunInRevitContext:
 * when it returns false they stop, and when it returns true they do the work directly. The
 * updatingGrid and updatingSheetSetSelection flags stop event handlers from reacting to changes
 * the code makes itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Win32 message and system-command values used by WndProc to pin the window in place when
        /// the form is hosted inside another control instead of being top level.
        /// </summary>
        private const int WmSysCommand = 0x0112;
        private const int WmNcHitTest = 0x0084;
        /// <summary>
        /// The low four bits of a WM_SYSCOMMAND wParam are used by the system, so the command is
        /// masked before it is compared with the SC_ values.
        /// </summary>
        private const long SysCommandMask = 0xFFF0L;
        private const long ScSize = 0xF000L;
        private const long ScMove = 0xF010L;
        private const long ScMaximize = 0xF030L;

        public SmartExportRequest Request { get; private set; }

        public event Action<SmartExportRequest> ExportRequested;

        /// <summary>
        /// Starts the first sheet collection only once and only if nothing else has already started
        /// or finished one.
        /// </summary>
        protected override void OnShown(EventArgs args)
        {
            base.OnShown(args);
            if (initialSheetCollectionScheduled || sheetsCollected || sheetCollectionInProgress || IsDisposed || Disposing || lifecycleClosing)
            {
                return;
            }

            initialSheetCollectionScheduled = true;
            // BeginInvoke posts the collection to the message queue so it runs after OnShown
            // returns. The form can close in between, so the delegate checks disposal and closing
            // again.
            BeginInvoke((MethodInvoker)delegate
            {
                if (!IsDisposed && !Disposing && !lifecycleClosing)
                {
                    BeginSheetCollection();
                }
            });
        }

        internal System.Windows.Forms.Control EmbeddedSheetList
        {
            get { return sheetGrid; }
        }

        /// <summary>
        /// Only valid when the form is embedded. Showing or hiding the export button is mirrored
        /// into the workflow's navigation.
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

            // Clearing AcceptButton when the button is hidden stops the Enter key from triggering
            // an export the user cannot see.
            AcceptButton = visible ? exportButton : null;
        }

        internal void RequestEmbeddedSubmit()
        {
            if (TopLevel)
            {
                throw new InvalidOperationException("This action requires an embedded exporter.");
            }

            // embeddedSubmitPending blocks a second submit while one is queued or running. The
            // finally block clears it even if AcceptRequest throws.
            if (embeddedSubmitPending || executionInProgress)
            {
                return;
            }

            embeddedSubmitPending = true;
            Action submit = delegate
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

            if (RunInRevitContext(submit))
            {
                submit();
            }
        }

        internal SmartExporterSessionState CaptureSessionState()
        {
            return BuildSessionState().Clone();
        }

        /// <summary>
        /// When embedded, drops size, move and maximize system commands, and reports every hit test
        /// as HTCLIENT (1), so borders and caption act like client area and the user cannot drag or
        /// resize the hosted form.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (!TopLevel && message.Msg == WmSysCommand)
            {
                long command = message.WParam.ToInt64() & SysCommandMask;
                if (command == ScSize || command == ScMove || command == ScMaximize)
                {
                    return;
                }
            }

            base.WndProc(ref message);
            if (!TopLevel && message.Msg == WmNcHitTest)
            {
                message.Result = new IntPtr(1);
            }
        }

        internal SmartExporterDocumentCache DocumentCache
        {
            get { return documentCache; }
        }

        /// <summary>
        /// With an exact browser selection (non-legacy mode), only the mixed names and the preview
        /// are refreshed and the document cache is left alone. Otherwise the cache and timings are
        /// reset and a sheet list refresh is queued.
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
            // -1 resets these timings to a value no measured elapsed time can have.
            namingCatalogMilliseconds = -1L;
            previewMilliseconds = -1L;
            // Read by CompleteSheetCollection, which invalidates the cache again if this flag is
            // still set when a collection finishes.
            sheetListRefreshPending = true;
            QueueSheetListRefresh();
        }

        /// <summary>
        /// Resets the sheet area to its pre-collection state: only the Manual choice in the
        /// sheet-set box, no rows, and export disabled until sheets load.
        /// </summary>
        private void InitializeEmptySheetArea()
        {
            // Setting the Manual choice raises a selection change, and this flag makes
            // SheetSetSelectionChanged ignore it.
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
        private void BeginSheetCollection()
        {
            // In exact browser-selection mode the listed browser selection is applied instead of
            // collecting every sheet in the document.
            if (browserSelection != null && !legacyBrowserSheetCollection)
            {
                if (!RunInRevitContext(delegate { ApplyExactBrowserSelection(browserSelection); }))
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

            // On a re-collection, remembers the checked sheets by UniqueId and the chosen saved
            // set name so CompleteSheetCollection and CompleteSecondarySheetSetup can restore
            // them. Blank UniqueIds are dropped, and the Manual choice is stored as an empty name.
            if (sheetsCollected)
            {
                pendingSelectedSheetUniqueIds = sheets.Where(delegate (SheetExportItem item) { return item.IsChecked; })
                    .Select(delegate (SheetExportItem item) { return item.UniqueId; })
                    .Where(delegate (string value) { return !string.IsNullOrWhiteSpace(value); })
                    .ToList();
                SheetSetChoice choice = GetSelectedSheetSet();
                pendingSheetSetName = choice == null || choice.IsManual
                    ? string.Empty
                    : choice.Name;
            }

            sheetCollectionInProgress = true;
            sheetParameterCollectionInProgress = false;
            sheetParametersReady = false;
            // Bumping both generations makes IsCurrentSheetCollection reject any batch or
            // parameter work still queued from an earlier run.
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

            if (!RunInRevitContext(delegate { PrepareSheetCollection(generation); }))
            {
                return;
            }

            PrepareSheetCollection(generation);
        }

        /// <summary>
        /// Uses the cached basic sheets when the document cache has them, and finishes
        /// synchronously. Otherwise it gathers all ViewSheet ids up front and starts the first
        /// batch.
        /// </summary>
        private void PrepareSheetCollection(int generation)
        {
            if (!IsCurrentSheetCollection(generation))
            {
                return;
            }

            basicCollectionTimer = Stopwatch.StartNew();
            basicCollectionWorkMilliseconds = 0L;

            IList<SmartExporterBasicSheet> cachedSheets = documentCache.BasicSheets;
            if (cachedSheets != null)
            {
                sheets.Clear();
                foreach (SmartExporterBasicSheet cachedSheet in cachedSheets)
                {
                    sheets.Add(new SheetExportItem
                    {
                        ItemKind = "Sheet",
                        SheetId = cachedSheet.Id,
                        UniqueId = cachedSheet.UniqueId,
                        SheetNumber = cachedSheet.Number,
                        SheetName = cachedSheet.Name,
                        CanBePrinted = cachedSheet.Printable
                    });
                }

                // CompleteSheetCollection stops basicCollectionTimer and sets
                // basicCollectionMilliseconds, so the cache-hit record below logs the value that
                // call just measured.
                basicCollectionWorkMilliseconds = basicCollectionTimer.ElapsedMilliseconds;
                CompleteSheetCollection(generation);
                RecordPerformance("session-cache-hit", sheets.Count, basicCollectionMilliseconds, basicCollectionWorkMilliseconds);
                return;
            }

            // A cache miss clears any partial cache state before fresh ids are gathered.
            documentCache.Invalidate();
            Stopwatch idCollection = Stopwatch.StartNew();
            sheetCollectionIds = new FilteredElementCollector(document)
                .OfClass(typeof(ViewSheet))
                .ToElementIds()
                .ToList();
            basicCollectionWorkMilliseconds += idCollection.ElapsedMilliseconds;
            nextSheetCollectionIndex = 0;
            sheets.Clear();
            sheetGrid.Rows.Clear();
            ContinueSheetCollectionInRevit(generation);
        }

        /// <summary>
        /// Re-entry point for the batches after the first one, each posted with BeginInvoke. It
        /// goes through RunInRevitContext before touching the document.
        /// </summary>
        private void ContinueSheetCollection(int generation)
        {
            if (!IsCurrentSheetCollection(generation))
            {
                return;
            }

            if (!RunInRevitContext(delegate { ContinueSheetCollectionInRevit(generation); }))
            {
                return;
            }

            ContinueSheetCollectionInRevit(generation);
        }

        /// <summary>
        /// Processes at most SheetCollectionBatchSize ids per call, and stops earlier once 40 ms
        /// have passed. It then either posts the next batch or finishes the collection.
        /// </summary>
        private void ContinueSheetCollectionInRevit(int generation)
        {
            if (!IsCurrentSheetCollection(generation))
            {
                return;
            }

            Stopwatch batchTimer = Stopwatch.StartNew();
            // `processed` is the exclusive end index of this batch, clamped to the id count. For
            // example, with 250 ids, a start index of 200 and a batch size larger than 50, the
            // batch ends at 250.
            int processed = Math.Min(nextSheetCollectionIndex + SheetCollectionBatchSize, sheetCollectionIds.Count);

            while (nextSheetCollectionIndex < processed)
            {
                // Ids that no longer resolve to a ViewSheet, and placeholder sheets, are skipped
                // without being added.
                if (document.GetElement(sheetCollectionIds[nextSheetCollectionIndex]) is ViewSheet sheet && !sheet.IsPlaceholder)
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

                    // The time limit is checked only after a sheet has been added. The index is
                    // advanced here because break skips the increment at the bottom of the loop.
                    if (batchTimer.ElapsedMilliseconds >= 40L)
                    {
                        nextSheetCollectionIndex++;
                        break;
                    }
                }

                nextSheetCollectionIndex++;
            }

            basicCollectionWorkMilliseconds += batchTimer.ElapsedMilliseconds;

            if (nextSheetCollectionIndex < sheetCollectionIds.Count)
            {
                BeginInvoke((MethodInvoker)delegate { ContinueSheetCollection(generation); });
                return;
            }

            CompleteSheetCollection(generation);
        }

        /// <summary>
        /// Finishes a collection from either path: it sorts, caches, restores checks, fills the
        /// grid, records timings, and then starts the follow-up work.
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

            // Orders by sheet number, then by sheet name when the numbers compare equal. Both
            // comparisons use the current culture and ignore case.
            sheets.Sort(delegate (SheetExportItem left, SheetExportItem right)
            {
                int number = StringComparer.CurrentCultureIgnoreCase.Compare(left.SheetNumber, right.SheetNumber);
                return number == 0 ? StringComparer.CurrentCultureIgnoreCase.Compare(left.SheetName, right.SheetName) : number;
            });

            documentCache.StoreBasicSheets(sheets.Select(item =>
                new SmartExporterBasicSheet(
                    item.SheetId,
                    item.UniqueId,
                    item.SheetNumber,
                    item.SheetName,
                    item.CanBePrinted)));
            // A refresh requested while the collection was running makes the cache just stored
            // stale, so it is dropped at once.
            if (sheetListRefreshPending)
            {
                documentCache.Invalidate();
            }
            RestoreCheckedSheets(pendingSelectedSheetUniqueIds);
            sheetsCollected = true;
            // After this, IsCurrentSheetCollection returns false for this generation. The later
            // steps therefore check sheetsCollected and the generation directly.
            sheetCollectionInProgress = false;
            collectSheetsButton.Enabled = true;
            Stopwatch gridTimer = Stopwatch.StartNew();
            RebuildSheetGrid(schedulePreview: true);
            gridTimer.Stop();
            gridPopulationMilliseconds = gridTimer.ElapsedMilliseconds;
            RecordPerformance("collection", sheets.Count, basicCollectionMilliseconds, basicCollectionWorkMilliseconds);
            RecordPerformance("grid", sheetGrid.Rows.Count, gridPopulationMilliseconds, gridPopulationMilliseconds);
            statusLabel.Text = sheets.Count + " sheets loaded.";
            statusLabel.ForeColor = ZalnetraUi.Positive;
            // Sheet-set setup is posted so it runs after the grid has been shown.
            BeginInvoke((MethodInvoker)delegate
            {
                CompleteSecondarySheetSetup(generation);
            });
            QueueVisibleSheetDetails();
            BeginSheetParameterCollection(generation);
            QueueSheetListRefresh();
        }

        /// <summary>
        /// Refreshes the sheet-set list, reselecting the remembered set name. If there was no
        /// remembered selection, the set's own sheets are loaded. If there was one, the restored
        /// checks are kept and only the dirty state is recalculated.
        /// </summary>
        private void CompleteSecondarySheetSetup(int generation)
        {
            if (IsDisposed || Disposing || !sheetsCollected || generation != sheetCollectionGeneration)
            {
                return;
            }

            RefreshSheetSets(pendingSheetSetName, loadSelection: pendingSelectedSheetUniqueIds == null);
            if (pendingSelectedSheetUniqueIds != null)
            {
                MarkSheetSetDirty();
            }
        }

        private bool IsCurrentSheetCollection(int generation)
        {
            return !IsDisposed && !Disposing && sheetCollectionInProgress && generation == sheetCollectionGeneration;
        }

        /// <summary>
        /// Does nothing unless a collection is running. Otherwise it resets the collection state
        /// and re-enables the collect button so the user can retry. A report is shown only when an
        /// exception is passed.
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
                ZalnetraUi.ShowReport(
                    this,
                    "BRIVOTO Exporter",
                    "Sheets Not Collected",
                    exception.Message);
            }
        }
        /// <summary>
        /// PDF choices are offered only when the document supports PDF export. Otherwise DWG is the
        /// only format.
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
        /// PDF is chosen only if it was saved and is supported, and DWG is forced on whenever PDF
        /// is off, so some format is always selected. For example, saved PDF-only on a document
        /// without PDF support gives pdf=false, dwg=true, which selects "DWG only".
        /// </summary>
        private void SelectFormat(SmartExporterSessionState state)
        {
            bool pdf = state.ExportPdf && RevitExportCompatibility.SupportsPdfExport(document);
            bool dwg = state.ExportDwg || !pdf;
            for (int index = 0; index < exportFormatComboBox.Items.Count; index++)
            {
                ExportFormatChoice choice = exportFormatComboBox.Items[index] as ExportFormatChoice;
                if (choice != null && choice.ExportPdf == pdf && choice.ExportDwg == dwg)
                {
                    exportFormatComboBox.SelectedIndex = index;
                    return;
                }
            }

            // Fallback when no item matches: the last item, or -1 (no selection) when the box is
            // empty.
            exportFormatComboBox.SelectedIndex = exportFormatComboBox.Items.Count - 1;
        }

        /// <summary>
        /// Fills both preset boxes from the document, then selects each saved preset name, or the
        /// first entry if that name is absent.
        /// </summary>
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
        /// A preset box is enabled only if its format is part of the selected choice and the box
        /// has entries. The PDF setup button also requires PDF support.
        /// </summary>
        private void UpdatePresetEnabledStates()
        {
            ExportFormatChoice choice = exportFormatComboBox.SelectedItem as ExportFormatChoice;
            bool pdf = choice != null && choice.ExportPdf;

            pdfPresetComboBox.Enabled = pdf && pdfPresetComboBox.Items.Count > 0;
            editPdfSetupButton.Enabled = pdf && RevitExportCompatibility.SupportsPdfExport(document);

            bool dwg = choice != null && choice.ExportDwg;

            dwgPresetComboBox.Enabled = dwg && dwgPresetComboBox.Items.Count > 0;
            editDwgSetupButton.Enabled = dwg;
            UpdatePdfOutputEnabledState();
        }

        private void UpdatePdfOutputEnabledState()
        {
            ExportFormatChoice choice = exportFormatComboBox.SelectedItem as ExportFormatChoice;
            bool pdf = choice != null && choice.ExportPdf;

            pdfOutputModeComboBox.Enabled = pdf;
            // The combined file name applies only to output mode index 1, so the text box is
            // disabled for every other mode.
            combinedPdfFileNameTextBox.Enabled = pdf &&
                pdfOutputModeComboBox.SelectedIndex == 1;
        }
        /// <summary>
        /// Matches items as strings, ignoring case, so non-string items never match. An empty or
        /// blank saved value goes straight to the first item. An empty box keeps its current
        /// selection.
        /// </summary>
        private static void SelectSavedOrFirst(System.Windows.Forms.ComboBox comboBox, string savedValue)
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
        /// Builds the grid with eight columns in this order: Export, SheetNumber, SheetName,
        /// CustomFilename, DwgPreview, Status, Revision, Size. The index-based changes below depend
        /// on that order.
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

            DataGridViewCheckBoxColumn selectColumn = new DataGridViewCheckBoxColumn();
            selectColumn.Name = "Export";
            selectColumn.HeaderText = string.Empty;
            selectColumn.Width = 32;
            // The check column is read-only, so changes come from code that writes the cell values
            // rather than from direct cell editing.
            selectColumn.ReadOnly = true;
            selectColumn.SortMode = DataGridViewColumnSortMode.Programmatic;
            grid.Columns.Add(selectColumn);
            DataGridViewTextBoxColumn fixedSheetNumberColumn = CreateTextColumn("Sheet Number", 112);
            fixedSheetNumberColumn.Name = "SheetNumber";
            grid.Columns.Add(fixedSheetNumberColumn);
            DataGridViewTextBoxColumn sheetNameColumn = CreateFillTextColumn("Sheet Name", 22f);
            sheetNameColumn.Name = "SheetName";
            grid.Columns.Add(sheetNameColumn);
            DataGridViewTextBoxColumn customFilenameColumn = CreateFillTextColumn("PDF preview", 26f);
            customFilenameColumn.Name = "CustomFilename";
            grid.Columns.Add(customFilenameColumn);
            DataGridViewTextBoxColumn dwgPreviewColumn = CreateFillTextColumn("DWG preview", 26f);
            dwgPreviewColumn.Name = "DwgPreview";
            grid.Columns.Add(dwgPreviewColumn);
            DataGridViewTextBoxColumn statusColumn = CreateFillTextColumn("Status", 26f);
            statusColumn.Name = "Status";
            grid.Columns.Add(statusColumn);
            DataGridViewTextBoxColumn revisionColumn = CreateTextColumn("Revision", 72);
            revisionColumn.Name = "Revision";
            grid.Columns.Add(revisionColumn);
            DataGridViewTextBoxColumn sizeColumn = CreateTextColumn("Size", 120);
            sizeColumn.Name = "Size";
            grid.Columns.Add(sizeColumn);
            // Relabels column 3 and reweights it against the name column, hides the DWG preview
            // and status columns, and moves Revision and Size to display positions 3 and 4.
            grid.Columns[3].HeaderText = "Custom filename";
            grid.Columns[3].FillWeight = 40f;
            grid.Columns[2].FillWeight = 60f;
            grid.Columns[4].Visible = false;
            grid.Columns[5].Visible = false;
            grid.Columns[6].DisplayIndex = 3;
            grid.Columns[7].DisplayIndex = 4;

            // Scrolling or resizing changes which rows are visible, so their details are queued
            // again.
            grid.Scroll += delegate { QueueVisibleSheetDetails(); };
            grid.SizeChanged += delegate { QueueVisibleSheetDetails(); };
            // Committing a dirty cell at once makes CellValueChanged fire immediately, not only
            // when the current cell loses focus.
            grid.CurrentCellDirtyStateChanged += delegate
            {
                if (grid.IsCurrentCellDirty)
                {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            grid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs args)
            {
                // Ignores changes made by code (updatingGrid), header-row events, and every column
                // except the check column.
                if (updatingGrid || args.RowIndex < 0 || args.ColumnIndex != 0)
                {
                    return;
                }

                DataGridViewRow row = grid.Rows[args.RowIndex];
                SheetExportItem item = row.Tag as SheetExportItem;
                if (item != null)
                {
                    // A null cell value counts as unchecked. The change goes into the item, so it
                    // survives grid rebuilds.
                    item.IsChecked = Convert.ToBoolean(row.Cells[0].Value ?? false);
                    MarkSheetSetDirty();
                    SchedulePreview();
                }
            };

            ConfigureSheetGridInteractions(grid);
            return grid;
        }

        /// <summary>
        /// Sets every row between the anchor and the target, inclusive, to one checked state. The
        /// dirty check and the preview run once at the end, not once per row. An empty index list
        /// changes nothing.
        /// </summary>
        private void ApplySheetSelectionRange(
            DataGridView grid,
            int anchorRowIndex,
            int targetRowIndex,
            bool destination)
        {
            IList<int> indices = SmartExporterSheetRangeSelection
                .GetInclusiveIndices(grid.Rows.Count, anchorRowIndex, targetRowIndex);
            if (indices.Count == 0)
            {
                return;
            }

            // Suppresses the per-cell CellValueChanged handler while the cells are written.
            updatingGrid = true;
            try
            {
                foreach (int index in indices)
                {
                    DataGridViewRow row = grid.Rows[index];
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
            return new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                Width = width,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.Programmatic
            };
        }

        /// <summary>
        /// Fill columns start and stay at least 120 pixels wide. Extra width is shared out by fill
        /// weight.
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
        /// Replaces all rows with the filtered and sorted sheets. Each row's Tag holds its
        /// SheetExportItem, and the other handlers read the checked state from that item.
        /// </summary>
        private void RebuildSheetGrid(bool schedulePreview = true)
        {
            // Cleared before the null check, so a pending search counts as applied even when there
            // is no grid yet.
            sheetSearchPending = false;
            if (sheetGrid == null)
            {
                return;
            }

            updatingGrid = true;
            sheetGrid.SuspendLayout();
            try
            {
                // Old row indices are meaningless once the rows are replaced, so the
                // range-selection anchor is reset.
                sheetSelectionAnchorRowIndex = -1;
                sheetGrid.Rows.Clear();
                // Rows are built first and added with one AddRange call, while layout is
                // suspended.
                List<DataGridViewRow> rows = new List<DataGridViewRow>();
                foreach (SheetExportItem item in GetFilteredAndSortedSheets())
                {
                    DataGridViewRow row = new DataGridViewRow();
                    row.CreateCells(sheetGrid, BuildSheetGridValues(item));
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
        /// Changes only the rows currently in the grid, so sheets hidden by the filter keep their
        /// state. A pending search is applied first so the rows match the current filter.
        /// </summary>
        private void SetVisibleSelection(bool isChecked)
        {
            if (sheetSearchPending)
            {
                RebuildSheetGrid(schedulePreview: false);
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
        /// Rebuilds the sheet-set box with Manual at index 0 followed by the saved sets, then
        /// selects preferredName if present. With loadSelection, that set's sheets are checked.
        /// Otherwise the dirty flag is cleared.
        /// </summary>
        private void RefreshSheetSets(string preferredName, bool loadSelection)
        {
            if (!RunInRevitContext(delegate { RefreshSheetSets(preferredName, loadSelection); }))
            {
                return;
            }

            updatingSheetSetSelection = true;
            try
            {
                sheetSetComboBox.BeginUpdate();
                sheetSetComboBox.Items.Clear();
                sheetSetComboBox.Items.Add(SheetSetChoice.Manual());
                foreach (SmartExporterSheetSetInfo set in sheetSetService.GetSavedSets(document))
                {
                    sheetSetComboBox.Items.Add(new SheetSetChoice(set));
                }

                sheetSetComboBox.SelectedIndex = 0;
                if (!string.IsNullOrWhiteSpace(preferredName))
                {
                    // The search starts at index 1, so the Manual entry can never match a
                    // preferred name.
                    for (int index = 1; index < sheetSetComboBox.Items.Count; index++)
                    {
                        SheetSetChoice choice = sheetSetComboBox.Items[index] as SheetSetChoice;
                        if (choice != null &&
                            string.Equals(choice.Name, preferredName, StringComparison.CurrentCultureIgnoreCase))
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

            SheetSetChoice currentChoice = GetSelectedSheetSet();
            if (loadSelection && currentChoice != null && !currentChoice.IsManual)
            {
                LoadSheetSet(currentChoice);
            }
            else
            {
                sheetSetDirty = false;
                UpdateSheetSetButtons();
            }
        }

        /// <summary>
        /// Reacts to the user picking a set. Choosing Manual keeps the current checks and clears
        /// the dirty flag. Choosing any other set replaces the checks with that set's sheets.
        /// </summary>
        private void SheetSetSelectionChanged()
        {
            if (!RunInRevitContext(SheetSetSelectionChanged))
            {
                return;
            }

            if (updatingSheetSetSelection)
            {
                return;
            }

            SheetSetChoice choice = GetSelectedSheetSet();
            if (choice == null || choice.IsManual)
            {
                sheetSetDirty = false;
                UpdateSheetSetButtons();
                SchedulePreview();
                return;
            }

            LoadSheetSet(choice);
        }

        /// <summary>
        /// Checks exactly the sheets whose ids the set contains and unchecks all others. For
        /// example, 12 sheets plus 3 other views gives the label "12 sheet(s) · 3 ignored".
        /// </summary>
        private void LoadSheetSet(SheetSetChoice choice)
        {
            try
            {
                SmartExporterSheetSetLoadResult result = sheetSetService.Load(document, choice.Id);
                HashSet<ElementId> selected = new HashSet<ElementId>(result.SheetIds);
                // Keeps MarkSheetSetDirty and SheetSetSelectionChanged from reacting while the
                // set's checks are applied and the grid is rebuilt.
                updatingSheetSetSelection = true;
                try
                {
                    foreach (SheetExportItem sheet in sheets)
                    {
                        sheet.IsChecked = selected.Contains(sheet.SheetId);
                    }
                    RebuildSheetGrid();
                }
                finally
                {
                    updatingSheetSetSelection = false;
                }

                sheetSetDirty = false;
                UpdateSheetSetButtons();
                sheetSetStatusLabel.Text = result.SheetIds.Count + " sheet(s)" + (result.OtherViewCount > 0 ? " · " + result.OtherViewCount + " ignored" : string.Empty);
                statusLabel.Text = choice.Name + " loaded: " + result.SheetIds.Count + " sheet(s)." +
                    (result.OtherViewCount > 0 ? " " + result.OtherViewCount + " non-sheet view(s) ignored." : string.Empty);
                statusLabel.ForeColor = result.SheetIds.Count > 0 ? ZalnetraUi.Positive : ZalnetraUi.TextMuted;
                SchedulePreview();
            }
            catch (Exception exception)
            {
                ZalnetraUi.ShowReport(
                    this,
                    "BRIVOTO Exporter",
                    "Sheet Set Not Loaded",
                    exception.Message);
                // After a failed load, the box is reset to Manual without loading a selection, so
                // the user's current checks stay as they are.
                RefreshSheetSets(string.Empty, loadSelection: false);
            }
        }

        /// <summary>
        /// A set counts as dirty when the checked sheet ids no longer match the saved set. Manual
        /// is never dirty, and if the comparison throws, the set is treated as dirty.
        /// </summary>
        private void MarkSheetSetDirty()
        {
            if (!RunInRevitContext(MarkSheetSetDirty))
            {
                return;
            }

            if (updatingSheetSetSelection || sheetSetComboBox == null)
            {
                return;
            }

            SheetSetChoice choice = GetSelectedSheetSet();
            if (choice == null || choice.IsManual)
            {
                sheetSetDirty = false;
            }
            else
            {
                try
                {
                    sheetSetDirty = !sheetSetService.MatchesSheetSelection(document, choice.Id, GetCheckedSheetIds());
                }
                catch
                {
                    sheetSetDirty = true;
                }
            }
            UpdateSheetSetButtons();
        }

        /// <summary>
        /// Update needs a saved (not automatic) set, at least one checked sheet, and unsaved
        /// changes. Save As needs only a checked sheet anywhere in the list, visible or not. Rename
        /// and Delete apply only to saved sets.
        /// </summary>
        private void UpdateSheetSetButtons()
        {
            if (updateSheetSetButton == null)
            {
                return;
            }

            SheetSetChoice choice = GetSelectedSheetSet();
            bool saved = choice != null && !choice.IsManual && !choice.IsAutomatic;
            bool hasSelection = sheets.Exists(delegate(SheetExportItem item) { return item.IsChecked; });
            updateSheetSetButton.Enabled = saved && hasSelection && sheetSetDirty;
            updateSheetSetButton.Text = sheetSetDirty ? "Update *" : "Update";
            saveSheetSetAsButton.Enabled = hasSelection;
            renameSheetSetButton.Enabled = saved;
            deleteSheetSetButton.Enabled = saved;

            if (choice == null || choice.IsManual)
            {
                sheetSetStatusLabel.Text = "Custom selection";
            }
            else if (choice.IsAutomatic)
            {
                sheetSetStatusLabel.Text = "Automatic · load only";
            }
            else
            {
                sheetSetStatusLabel.Text = sheetSetDirty ? "Modified · save/update" : "Saved set";
            }
        }
    }
}
