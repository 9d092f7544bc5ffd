/*
 * Drives two parts of the export form: the sheet grid, where users sort, range-select and tick
 * sheets for export, and a paged workflow layout whose PDF settings page is rebuilt from a preset.
 * Grid clicks go through a two-step handoff: mouse-down records which rows a checkbox click should
 * change and to what value, and the later click applies that through ApplySheetCheckState, which
 * marks the sheet set dirty and schedules a preview. The format picker's checkboxes and the export
 * format combo box keep each other in step. LoadWorkflowPdfFields caches by preset name, so its
 * fields are rebuilt only after a preset change clears workflowPreset and workflowFieldsBuilt.
 */
using System.Linq;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Wires sort, selection, checkbox and key handling onto the sheet grid and creates the
        /// header context menu, which is disposed with the form.
        /// </summary>
        private void ConfigureSheetGridInteractions(System.Windows.Forms.DataGridView grid)
        {
            grid.ColumnHeaderMouseClick += (_, args) =>
            {
                // Right clicks and clicks on the row-header corner (column index -1) do not change
                // the sort.
                if (args.Button != System.Windows.Forms.MouseButtons.Left || args.ColumnIndex < 0) return;
                var column = grid.Columns[args.ColumnIndex].Name;
                var turnedOff = System.String.Equals(sheetSortColumn, column, System.StringComparison.Ordinal);
                sheetSortColumn = column;
                // Clicking the column that is already sorted reverses the direction; clicking a
                // new column always starts ascending. For example, with Name sorted ascending, a
                // second click on Name gives descending and a click on Number gives ascending.
                sheetSortAscending = !turnedOff || !sheetSortAscending;
                RebuildSheetGrid(false);
                // Stopping and then starting the timer restarts its interval, so quick header
                // clicks lead to one tick; the generation counter is raised on every click.
                settingsGeneration++;
                settingsTimer.Stop();
                settingsTimer.Start();
            };
            grid.CellMouseDown += (_, args) =>
            {
                // Row index -1 is the column header row, so a right click there opens the
                // parameter column menu at the cursor.
                if (args.RowIndex == -1 && args.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    ShowSheetColumnMenu(grid, grid.PointToClient(System.Windows.Forms.Control.MousePosition));
                    return;
                }
                if (args.RowIndex < 0 || args.Button != System.Windows.Forms.MouseButtons.Left) return;
                // Only a press inside the checkbox's content bounds counts; a press elsewhere in
                // the Export cell leaves the pending state as it was.
                if (args.ColumnIndex == grid.Columns["Export"].Index &&
                    grid.Rows[args.RowIndex].Cells["Export"].GetContentBounds(args.RowIndex).Contains(args.X, args.Y))
                {
                    // The targets are taken at mouse-down, before the grid's own click handling
                    // can collapse a multi-row selection to the pressed row. The click handler
                    // then reuses them when it sees the same row.
                    pendingCheckboxRow = args.RowIndex;
                    // The new value is the inverse of the current one, and a null cell value
                    // counts as unchecked.
                    pendingCheckboxDestination = !System.Convert.ToBoolean(grid.Rows[args.RowIndex].Cells["Export"].Value ?? false);
                    // If the pressed row is part of a multi-row selection, every selected row is a
                    // target, in ascending index order; otherwise only the pressed row is.
                    pendingCheckboxTargets = grid.Rows[args.RowIndex].Selected && grid.SelectedRows.Count > 1
                        ? grid.SelectedRows.Cast<System.Windows.Forms.DataGridViewRow>().Select(row => row.Index).OrderBy(index => index).ToList()
                        : new System.Collections.Generic.List<int>(new[] { args.RowIndex });
                }
            };
            grid.CellMouseClick += HandleSheetGridCellMouseClick;
            grid.KeyDown += HandleSheetGridKeyDown;
            sheetColumnMenu = new System.Windows.Forms.ContextMenuStrip
            {
                BackColor = ZalnetraUi.RaisedBackground,
                ForeColor = ZalnetraUi.TextPrimary
            };
            Disposed += (_, __) => sheetColumnMenu?.Dispose();
        }

        /// <summary>
        /// Handles shift and ctrl range selection and completes a checkbox toggle that began in the
        /// mouse-down handler.
        /// </summary>
        private void HandleSheetGridCellMouseClick(object sender, System.Windows.Forms.DataGridViewCellMouseEventArgs args)
        {
            if (!(sender is System.Windows.Forms.DataGridView grid) || args.RowIndex < 0 || args.Button != System.Windows.Forms.MouseButtons.Left) return;
            var shiftDown = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift;
            var controlDown = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control;
            var clickedCheckbox = args.ColumnIndex == grid.Columns["Export"].Index &&
                grid.Rows[args.RowIndex].Cells["Export"].GetContentBounds(args.RowIndex).Contains(args.X, args.Y);
            // Shift-click selects every row from the anchor to the clicked row, inclusive; with
            // Ctrl also held the earlier selection is kept. A shift-click with no valid anchor
            // changes neither the selection nor the anchor.
            if (shiftDown && sheetSelectionAnchorRowIndex >= 0 && sheetSelectionAnchorRowIndex < grid.Rows.Count)
            {
                if (!controlDown) grid.ClearSelection();
                foreach (var index in SmartExporterSheetRangeSelection.GetInclusiveIndices(
                    grid.Rows.Count, sheetSelectionAnchorRowIndex, args.RowIndex))
                    grid.Rows[index].Selected = true;
            }
            else if (!shiftDown)
            {
                // A plain or ctrl click moves the anchor; a shift-click keeps it, so repeated
                // shift-clicks grow or shrink the range from the same start row.
                sheetSelectionAnchorRowIndex = args.RowIndex;
            }
            if (!clickedCheckbox) return;
            // A shift-click ticks the newly selected range. Otherwise the targets recorded at
            // mouse-down are used when that press was on this same row, and the clicked row alone
            // is used when it was not.
            var targets = shiftDown
                ? grid.SelectedRows.Cast<System.Windows.Forms.DataGridViewRow>().Select(row => row.Index).OrderBy(index => index).ToList()
                : pendingCheckboxRow == args.RowIndex && pendingCheckboxTargets != null
                    ? new System.Collections.Generic.List<int>(pendingCheckboxTargets)
                    : new System.Collections.Generic.List<int>(new[] { args.RowIndex });
            // The value chosen at mouse-down is used when possible, so every target gets the same
            // value. For example, with rows 2, 3 and 5 selected and row 3 unchecked, pressing row
            // 3's box sets all three to checked, whatever rows 2 and 5 held.
            var destination = pendingCheckboxRow == args.RowIndex && pendingCheckboxDestination.HasValue
                ? pendingCheckboxDestination.Value
                : !System.Convert.ToBoolean(grid.Rows[args.RowIndex].Cells["Export"].Value ?? false);
            // The pending state is cleared on every checkbox click, so an old mouse-down cannot
            // affect a later click.
            pendingCheckboxRow = -1;
            pendingCheckboxTargets = null;
            pendingCheckboxDestination = null;
            // The clicked row must always change. If it is not among the targets, the toggle
            // shrinks to that row alone.
            if (!targets.Contains(args.RowIndex))
            {
                targets.Clear();
                targets.Add(args.RowIndex);
            }
            ApplySheetCheckState(grid, targets, destination);
        }

        /// <summary>
        /// Space toggles the Export box of every selected row, or of the current row when nothing
        /// is selected.
        /// </summary>
        private void HandleSheetGridKeyDown(object sender, System.Windows.Forms.KeyEventArgs args)
        {
            if (!(sender is System.Windows.Forms.DataGridView grid) || args.KeyCode != System.Windows.Forms.Keys.Space) return;
            var targets = grid.SelectedRows.Cast<System.Windows.Forms.DataGridViewRow>().Select(row => row.Index).OrderBy(index => index).ToList();
            if (targets.Count == 0 && grid.CurrentRow != null) targets.Add(grid.CurrentRow.Index);
            if (targets.Count == 0) return;
            // The current row's state sets the direction. If it was unchecked, all targets become
            // checked, even targets that were already checked.
            var target = grid.CurrentRow?.Index ?? targets[0];
            var destination = !System.Convert.ToBoolean(grid.Rows[target].Cells["Export"].Value ?? false);
            ApplySheetCheckState(grid, targets, destination);
            // Marking the key as handled and suppressing the key press stops the grid from also
            // acting on Space, which could toggle the current cell a second time.
            args.Handled = true;
            args.SuppressKeyPress = true;
        }

        /// <summary>
        /// Writes one checked value to each listed row's item and its Export cell.
        /// </summary>
        private void ApplySheetCheckState(
            System.Windows.Forms.DataGridView grid, System.Collections.Generic.IEnumerable<int> indices, bool destination)
        {
            // The flag stays raised while cell values are written. The finally block clears it
            // even if a write throws.
            updatingGrid = true;
            try
            {
                // Duplicate indices are applied once; out-of-range rows and rows whose Tag is not
                // a SheetExportItem are skipped.
                foreach (var index in indices.Distinct())
                {
                    if (index < 0 || index >= grid.Rows.Count) continue;
                    var row = grid.Rows[index];
                    if (!(row.Tag is SheetExportItem item)) continue;
                    item.IsChecked = destination;
                    row.Cells["Export"].Value = destination;
                }
            }
            finally
            {
                updatingGrid = false;
            }
            // The dirty mark and the preview request run once per batch, after every row has been
            // written, not once per row.
            MarkSheetSetDirty();
            SchedulePreview();
        }

        /// <summary>
        /// Rebuilds the column menu each time it opens, so it lists the parameter names the
        /// document cache holds at that moment.
        /// </summary>
        private void ShowSheetColumnMenu(System.Windows.Forms.DataGridView grid, System.Drawing.Point location)
        {
            if (sheetColumnMenu == null) return;
            sheetColumnMenu.Items.Clear();
            var available = documentCache.GetSheetParameterNames();
            if (available.Count == 0)
            {
                // When there are no names, one disabled item says whether collection is still
                // running or found nothing.
                var empty = new System.Windows.Forms.ToolStripMenuItem(
                    sheetParameterCollectionInProgress ? "Loading sheet parameters..." : "No sheet parameters available")
                {
                    Enabled = false
                };
                sheetColumnMenu.Items.Add(empty);
            }
            else
                foreach (var parameterName in available)
                {
                    var item = new System.Windows.Forms.ToolStripMenuItem(parameterName)
                    {
                        CheckOnClick = true,
                        Checked = visibleSheetParameterColumns.Contains(parameterName, System.StringComparer.CurrentCultureIgnoreCase),
                        BackColor = ZalnetraUi.RaisedBackground,
                        ForeColor = ZalnetraUi.TextPrimary
                    };
                    item.CheckedChanged += (_, __) =>
                    {
                        // Checking an item removes any case-insensitive equal name and then
                        // appends this one, so the new column goes last and no name appears twice.
                        // Unchecking removes every case-insensitive match.
                        visibleSheetParameterColumns = item.Checked ? visibleSheetParameterColumns.Where(name => !name.Equals(parameterName, System.StringComparison.OrdinalIgnoreCase)).Concat(new[] { parameterName }).ToList() : visibleSheetParameterColumns.Where(name => !name.Equals(parameterName, System.StringComparison.OrdinalIgnoreCase)).ToList();
                        // The list is saved as a newline-joined string, then the dynamic columns
                        // and the grid are rebuilt to show the change.
                        uiState.VisibleSheetParameterColumns = string.Join("\n", visibleSheetParameterColumns);
                        persistence.SaveUiState(uiState);
                        RebuildDynamicParameterColumns();
                        RebuildSheetGrid(false);
                    };
                    sheetColumnMenu.Items.Add(item);
                }
            sheetColumnMenu.Show(grid, location);
        }

        /// <summary>
        /// Replaces every column whose name has the Parameter: prefix with one column per visible
        /// parameter, in list order.
        /// </summary>
        private void RebuildDynamicParameterColumns()
        {
            if (sheetGrid == null) return;
            // The matches are copied to a list first because removing columns from the collection
            // being enumerated is not allowed.
            foreach (System.Windows.Forms.DataGridViewColumn column in sheetGrid.Columns.Cast<System.Windows.Forms.DataGridViewColumn>().Where(column => column.Name != null && column.Name.StartsWith("Parameter:", System.StringComparison.Ordinal)).ToList()) sheetGrid.Columns.Remove(column);
            foreach (var parameterName in visibleSheetParameterColumns)
            {
                var column = CreateTextColumn(parameterName, 150);
                column.Name = "Parameter:" + parameterName;
                column.MinimumWidth = 96;
                sheetGrid.Columns.Add(column);
            }
            // The sorted column may be one that was just recreated, so the header glyph is set
            // again.
            ApplySheetSortGlyph();
        }

        /// <summary>
        /// Clears every header's sort glyph, then marks the sort column if the grid still has it. A
        /// hidden parameter column that was sorted is left with no glyph.
        /// </summary>
        private void ApplySheetSortGlyph()
        {
            if (sheetGrid == null) return;
            foreach (System.Windows.Forms.DataGridViewColumn column in sheetGrid.Columns)
                column.HeaderCell.SortGlyphDirection = System.Windows.Forms.SortOrder.None;
            if (sheetGrid.Columns.Contains(sheetSortColumn))
                sheetGrid.Columns[sheetSortColumn].HeaderCell.SortGlyphDirection = sheetSortAscending ? System.Windows.Forms.SortOrder.Ascending : System.Windows.Forms.SortOrder.Descending;
        }

        /// <summary>
        /// Moves the existing controls into a paged workflow layout that replaces the old content
        /// and action panels, and wires resizing, page changes and preset changes to it.
        /// </summary>
        private void ConfigureWorkflowLayout(
            System.Windows.Forms.Panel oldContent, System.Windows.Forms.TableLayoutPanel oldActions,
            System.Windows.Forms.FlowLayoutPanel profiles, System.Windows.Forms.Button browse,
            System.Windows.Forms.Button naming, System.Windows.Forms.Button select,
            System.Windows.Forms.Button clear, System.Windows.Forms.Button cancel)
        {
            workflow = new SmartExporterWorkflowLayout(new SmartExporterWorkflowControls
                {
                ProfileActions = profiles,
                SheetSet = sheetSetComboBox, SheetSetStatus = sheetSetStatusLabel, Collect = collectSheetsButton,
                UpdateSet = updateSheetSetButton, SaveSet = saveSheetSetAsButton,
                RenameSet = renameSheetSetButton, DeleteSet = deleteSheetSetButton,
                UpdateSetAction = UpdateSelectedSheetSet, SaveSetAction = SaveCurrentSheetsAsSet,
                RenameSetAction = RenameSelectedSheetSet, DeleteSetAction = DeleteSelectedSheetSet,
                Search = searchTextBox, SelectVisible = select, Clear = clear,
                Naming = namingTemplateTextBox, FilterParameter = sheetFilterParameterComboBox,
                FilterOperator = sheetFilterOperatorComboBox, FilterValue = sheetFilterValueComboBox,
                ClearFilters = clearSheetFiltersButton, EditNaming = naming, SheetGrid = sheetGrid,
                Formats = CreateWorkflowFormatPicker(), PdfPreset = pdfPresetComboBox, EditPdf = editPdfSetupButton,
                DwgPreset = dwgPresetComboBox, EditDwg = editDwgSetupButton,
                KeepDwgPcp = keepDwgPcpFilesCheckBox, PdfSupport = pdfSupportLabel, PdfMode = pdfOutputModeComboBox,
                CombinedName = combinedPdfFileNameTextBox, Folder = outputFolderTextBox,
                Browse = browse, Subfolders = formatSubfoldersCheckBox, ExistingFiles = overwritePolicyComboBox,
                Status = statusLabel, Preview = pdfPreviewButton, Export = exportButton,
                Together = togetherButton, Cancel = cancel
                },
                SmartExporterHandoffModule.Receiver != null);
            Controls.Add(workflow);
            // The old containers are hidden rather than removed, because the workflow layout now
            // holds their controls.
            oldContent.Visible = false;
            oldActions.Visible = false;
            oldContent.AutoScroll = false;
            workflow.Anchor = System.Windows.Forms.AnchorStyles.Top |
                              System.Windows.Forms.AnchorStyles.Bottom |
                              System.Windows.Forms.AnchorStyles.Left |
                              System.Windows.Forms.AnchorStyles.Right;
            Layout += delegate { LayoutWorkflow(); };
            Resize += delegate
            {
                // Layout is skipped while minimized, when the client area has no usable size. The
                // sheet list and visible sheet details are queued again for the new size.
                if (WindowState == System.Windows.Forms.FormWindowState.Minimized) return;
                LayoutWorkflow();
                workflow.Invalidate(true);
                QueueSheetListRefresh();
                QueueVisibleSheetDetails();
            };
            workflow.PageChanged += delegate
            {
                // Any page after the first shows the PDF settings, so it loads or refreshes them;
                // the first page only refreshes which format controls are enabled.
                if (workflow.Pages.SelectedIndex >= 1) LoadWorkflowPdfFields();
                else UpdateWorkflowFormatEnabled();
            };
            pdfPresetComboBox.SelectedIndexChanged += (_, __) =>
            {
                // Clearing the cached preset name and the built flag makes the next load rebuild
                // the fields for the new preset.
                workflowPreset = null;
                workflowFieldsBuilt = false;
                // The rebuild runs at once only after setup and state restoring are done, and only
                // when a settings page is visible; otherwise it waits for the next page change.
                if (!initializing && !applyingState && workflow.Pages.SelectedIndex > 0) LoadWorkflowPdfFields();
            };
            exportFormatComboBox.SelectedIndexChanged += (_, __) => UpdateWorkflowFormatEnabled();
            AcceptButton = workflow.NextButton;
            // Next starts disabled.
            workflow.NextButton.Enabled = false;
            ZalnetraUi.ApplyFonts(workflow);
            workflow.ApplyWorkflowTheme();
            LayoutWorkflow();
        }

        /// <summary>
        /// Builds PDF and DWG checkboxes that mirror the export format combo box in both
        /// directions.
        /// </summary>
        private System.Windows.Forms.Control CreateWorkflowFormatPicker()
        {
            var panel = new System.Windows.Forms.FlowLayoutPanel { WrapContents = false, Margin = System.Windows.Forms.Padding.Empty };
            var pdf = new SmartExporterGlyphCheckBox
            {
                Text = "PDF",
                Width = 80,
                Height = 32,
                Enabled = RevitExportCompatibility.SupportsPdfExport(document)
            };
            var dwg = new SmartExporterGlyphCheckBox { Text = "DWG", Width = 80, Height = 32 };
            panel.Controls.Add(pdf);
            panel.Controls.Add(dwg);
            // While reflect copies the combo box into the checkboxes, this flag stops their change
            // events from writing back to the combo box.
            bool updating = false;
            System.Action reflect = () =>
            {
                updating = true;
                var choice = exportFormatComboBox.SelectedItem as ExportFormatChoice;
                pdf.Checked = choice != null && choice.ExportPdf;
                dwg.Checked = choice != null && choice.ExportDwg;
                updating = false;
            };
            System.Action change = () =>
            {
                if (updating) return;
                // Looks for the combo item whose PDF and DWG flags equal the two boxes. If several
                // match, the last one wins; if none match, index -1 clears the selection, and
                // reflect then unchecks both boxes.
                var match = -1;
                for (int index = 0; index < exportFormatComboBox.Items.Count; index++)
                {
                    var choice = exportFormatComboBox.Items[index] as ExportFormatChoice;
                    if (choice != null && choice.ExportPdf == pdf.Checked && choice.ExportDwg == dwg.Checked)
                        match = index;
                }
                exportFormatComboBox.SelectedIndex = match;
            };
            pdf.CheckedChanged += (_, __) => change();
            dwg.CheckedChanged += (_, __) => change();
            exportFormatComboBox.SelectedIndexChanged += (_, __) => reflect();
            reflect();
            // Mixed-format controls are added to the panel after the two checkboxes.
            AddMixedFormats(panel);
            return panel;
        }

        /// <summary>
        /// Sizes the workflow to fill the area between the header and the footer, with a one-pixel
        /// margin on each side.
        /// </summary>
        private void LayoutWorkflow()
        {
            if (workflow == null || WindowState == System.Windows.Forms.FormWindowState.Minimized) return;
            var header = Controls["__zentanorHeader"];
            var footer = Controls["versionFooter"];
            // Without a header or footer the edges default to 48 pixels from the top and 58 from
            // the bottom. For example, an 800 by 600 client area gives bounds of 1, 48, 798 wide
            // and 494 high.
            var top = header == null ? 48 : header.Bottom;
            var bottom = footer == null ? ClientSize.Height - 58 : footer.Top;
            // Math.Max keeps the width and height at least 1 when the form is very small.
            var bounds = new System.Drawing.Rectangle(1, top, System.Math.Max(1, ClientSize.Width - 2), System.Math.Max(1, bottom - top));
            // Setting Bounds raises layout, and the Layout handler calls this method again, so
            // assigning only on change stops that from repeating.
            if (workflow.Bounds != bounds) workflow.Bounds = bounds;
        }

        /// <summary>
        /// Builds the PDF settings page for the selected preset, or only refreshes enabled states
        /// when the page was already built for that preset.
        /// </summary>
        private void LoadWorkflowPdfFields()
        {
            // The flags block re-entry while the fields are being built and while saved state is
            // being applied.
            if (workflow == null || loadingWorkflowFields || applyingState) return;
            // A false result ends this call; the method is handed over as its own callback.
            if (!RunInRevitContext(LoadWorkflowPdfFields)) return;
            var preset = pdfPresetComboBox.SelectedItem as string ?? string.Empty;
            // Preset names are compared case-insensitively, so a change only in case does not
            // rebuild the page.
            if (workflowFieldsBuilt && string.Equals(workflowPreset ?? string.Empty, preset, System.StringComparison.CurrentCultureIgnoreCase))
            {
                UpdateWorkflowFormatEnabled();
                return;
            }
            // If the current setup is based on the same preset, a clone of it keeps the user's
            // unsaved edits; otherwise the preset is read from the document. Either way, edits go
            // to workflowSetup.
            var setup = currentPdfSetup != null &&
                        string.Equals(currentPdfSetup.BasePresetName ?? string.Empty, preset, System.StringComparison.CurrentCultureIgnoreCase)
                ? currentPdfSetup.Clone() : RevitExportCompatibility.ReadPdfSetup(document, preset);
            loadingWorkflowFields = true;
            try
            {
                workflowSetup = setup;
                workflowPreset = preset;
                // The old groups and paper controls are disposed before the rebuild. ToArray is
                // needed because disposing a control removes it from the collection being read.
                foreach (var group in workflowPdfGroups) group.Dispose();
                workflowPdfGroups.Clear();
                foreach (var control in workflow.PaperFields.Controls.Cast<System.Windows.Forms.Control>().ToArray()) control.Dispose();
                // Documents with native PDF get editable fields. Otherwise fixed text labels
                // describe what the export will do.
                var native = RevitExportCompatibility.SupportsNativePdf(document);
                var paper = AddWorkflowGroup("Paper placement", 0, 0, 5);
                if (native)
                {
                    AddWorkflowCombo(paper, 0, "Placement", setup.PaperPlacement,
                        new[] { "Center", "LowerLeft", "Margins" }, value => workflowSetup.PaperPlacement = value);
                    AddWorkflowCombo(paper, 2, "Zoom", setup.ZoomType, new[] { "FitToPage", "Zoom" },
                        value => workflowSetup.ZoomType = value);
                    var zoom = new System.Windows.Forms.NumericUpDown
                    {
                        Minimum = 10,
                        Maximum = 1000,
                        Value = System.Math.Max(10, System.Math.Min(1000, setup.ZoomPercentage)),
                        Name = "smartExporterZoom"
                    };
                    SmartExporterWorkflowLayout.Place(paper, zoom, 0, 4);
                    zoom.Enabled = setup.ZoomType == "Zoom";
                    // The Zoom combo was added after Placement, so it is the last combo box in the
                    // group. Its selection alone decides whether the percentage can be edited.
                    var mode = paper.Controls.OfType<System.Windows.Forms.ComboBox>().Last();
                    mode.SelectedIndexChanged += (_, __) => zoom.Enabled = mode.Text == "Zoom";
                    zoom.ValueChanged += (_, __) => { workflowSetup.ZoomPercentage = (int)zoom.Value; WorkflowPdfEdited(); };
                }
                else
                {
                    WorkflowValue(paper, 0, "Placement: current Sheet");
                    WorkflowValue(paper, 1, "Scale: actual Sheet dimensions");
                }
                var appearance = AddWorkflowGroup("Appearance", 1, 0, 5);
                AddWorkflowCombo(appearance, 0, "Colors", setup.ColorDepth,
                    native ? new[] { "Color", "GrayScale", "BlackLine" } : new[] { "Color", "GrayScale" },
                    value => workflowSetup.ColorDepth = value);
                if (native)
                    AddWorkflowCombo(appearance, 2, "Image quality", setup.RasterQuality,
                        new[] { "Low", "Medium", "High", "Presentation" }, value => workflowSetup.RasterQuality = value);
                else
                    WorkflowValue(appearance, 2, "Image quality: supplied by Revit");
                WorkflowValue(appearance, 4, "Processing: vector / mixed content");
                // The Options group has seven rows on the native path and three otherwise, each
                // set to a height of 30.
                var visibility = AddWorkflowGroup("Options", 2, 0, native ? 7 : 3);
                foreach (System.Windows.Forms.RowStyle style in visibility.RowStyles) style.Height = 30f;
                if (native)
                {
                    AddWorkflowCheck(visibility, 0, "View links in blue", setup.ViewLinksInBlue,
                        value => workflowSetup.ViewLinksInBlue = value);
                    AddWorkflowCheck(visibility, 1, "Hide ref/work planes", setup.HideReferencePlanes,
                        value => workflowSetup.HideReferencePlanes = value);
                    AddWorkflowCheck(visibility, 2, "Hide unreferenced view tags", setup.HideUnreferencedViewTags,
                        value => workflowSetup.HideUnreferencedViewTags = value);
                    AddWorkflowCheck(visibility, 3, "Hide scope boxes", setup.HideScopeBoxes,
                        value => workflowSetup.HideScopeBoxes = value);
                    AddWorkflowCheck(visibility, 4, "Hide crop boundaries", setup.HideCropBoundaries,
                        value => workflowSetup.HideCropBoundaries = value);
                    AddWorkflowCheck(visibility, 5, "Halftone as thin lines", setup.ReplaceHalftoneWithThinLines,
                        value => workflowSetup.ReplaceHalftoneWithThinLines = value);
                    AddWorkflowCheck(visibility, 6, "Mask coincident lines", setup.MaskCoincidentLines,
                        value => workflowSetup.MaskCoincidentLines = value);
                }
                else
                {
                    WorkflowValue(visibility, 0, "Visibility: current Sheet");
                    WorkflowValue(visibility, 1, "Shadows: retained");
                    WorkflowValue(visibility, 2, "Linework and text: vector");
                }
                var engine = AddWorkflowGroup("PDF engine", 0, 1, 3);
                WorkflowValue(engine, 0, native ? "Revit native PDF" : "BRIVOTO PDF Pro");
                WorkflowValue(engine, 1, "Windows printer: not required");
                var resolution = AddWorkflowGroup("Resolution", 1, 1, 3);
                if (native)
                    AddWorkflowCombo(resolution, 0, "Export resolution", setup.ExportQuality,
                        new[] { "DPI72", "DPI144", "DPI300", "DPI600", "DPI1200", "DPI2400", "DPI3600", "DPI4000" },
                        value => workflowSetup.ExportQuality = value);
                else WorkflowValue(resolution, 0, "Original drawing geometry");
                // Paper fields use label columns 0 and 2 and value columns 1 and 3.
                SmartExporterWorkflowLayout.Place(workflow.PaperFields,
                    SmartExporterWorkflowLayout.TextLabel("Paper size"), 0, 0);
                SmartExporterWorkflowLayout.Place(workflow.PaperFields,
                    SmartExporterWorkflowLayout.TextLabel("Orientation"), 2, 0);
                if (native)
                {
                    var paperSize = WorkflowCombo(setup.PaperFormat, RevitExportCompatibility.GetPdfPaperOptions(document));
                    var orientation = WorkflowCombo(setup.PageOrientation, new[] { "Auto", "Portrait", "Landscape" });
                    SmartExporterWorkflowLayout.Place(workflow.PaperFields, paperSize, 1, 0);
                    SmartExporterWorkflowLayout.Place(workflow.PaperFields, orientation, 3, 0);
                    // Orientation is editable only when a specific paper size is chosen; the
                    // Default size disables it.
                    orientation.Enabled = paperSize.Text != "Default";
                    paperSize.SelectedIndexChanged += (_, __) =>
                    {
                        workflowSetup.PaperFormat = paperSize.Text;
                        // Choosing a paper format clears any stored paper size name.
                        workflowSetup.PaperSizeName = string.Empty;
                        orientation.Enabled = paperSize.Text != "Default";
                        WorkflowPdfEdited();
                    };
                    orientation.SelectedIndexChanged += (_, __) => { workflowSetup.PageOrientation = orientation.Text; WorkflowPdfEdited(); };
                }
                else
                {
                    SmartExporterWorkflowLayout.Place(workflow.PaperFields,
                        SmartExporterWorkflowLayout.TextLabel("Automatic from Sheet"), 1, 0);
                    SmartExporterWorkflowLayout.Place(workflow.PaperFields,
                        SmartExporterWorkflowLayout.TextLabel("Automatic from Sheet"), 3, 0);
                }
                // Fonts, theme and enabled states are applied again because every control on the
                // page is new.
                ZalnetraUi.ApplyFonts(workflow);
                workflow.ApplyWorkflowTheme();
                UpdateWorkflowFormatEnabled();
                // The page counts as built only after every step has succeeded; if one throws, the
                // flag stays false and the next call rebuilds.
                workflowFieldsBuilt = true;
            }
            finally { loadingWorkflowFields = false; }
        }

        /// <summary>
        /// Enables the PDF groups and paper fields only when the chosen format includes PDF, and
        /// the PCP checkbox only when it includes DWG. With no format selected, all of them are
        /// disabled.
        /// </summary>
        private void UpdateWorkflowFormatEnabled()
        {
            var choice = exportFormatComboBox.SelectedItem as ExportFormatChoice;
            bool pdf = choice != null && choice.ExportPdf;
            foreach (var group in workflowPdfGroups) group.Enabled = pdf;
            if (workflow != null) workflow.PaperFields.Enabled = pdf;
            if (keepDwgPcpFilesCheckBox != null) keepDwgPcpFilesCheckBox.Enabled = choice != null && choice.ExportDwg;
        }

        /// <summary>
        /// Group returns the inner field grid. Its parent container is recorded so the next rebuild
        /// can dispose it and format changes can enable or disable it, and it is placed in the PDF
        /// fields at the given column and row.
        /// </summary>
        private System.Windows.Forms.TableLayoutPanel AddWorkflowGroup(string title, int column, int row, int fields)
        {
            var grid = SmartExporterWorkflowLayout.Group(title, fields);
            var group = grid.Parent;
            workflowPdfGroups.Add(group);
            SmartExporterWorkflowLayout.Place(workflow.PdfFields, group, column, row);
            return grid;
        }

        /// <summary>
        /// Places a read-only text label in column 0 of the given row.
        /// </summary>
        private static void WorkflowValue(System.Windows.Forms.TableLayoutPanel grid, int row, string text)
        {
            SmartExporterWorkflowLayout.Place(grid, SmartExporterWorkflowLayout.TextLabel(text), 0, row);
        }
    }
}
