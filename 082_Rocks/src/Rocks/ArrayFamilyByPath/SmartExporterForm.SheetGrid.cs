/*
 * Fills and drives the form's sheet grid, and hosts the export workflow layout that holds the
 * form's existing controls. Each row is built from a SheetExportItem by matching column names,
 * including "Parameter:" columns that are rebuilt from visibleSheetParameterColumns through a
 * right-click header menu. Toggling a checkbox spans two events: mouse-down records the target
 * rows and the new value, and mouse-click uses that pending state and writes it through
 * ApplySheetCheckState, which the Space key also uses. Sort and column changes bump
 * settingsGeneration and restart settingsTimer. ConfigureWorkflowLayout hides the old panels and
 * keeps the workflow sized between the header and the footer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WinFormsAction = System.Action;
using WinFormsDrawingSize = System.Drawing.Size;
using WinFormsForm = System.Windows.Forms.Form;
using WinFormsLabel = System.Windows.Forms.Label;
using WinFormsPoint = System.Drawing.Point;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : WinFormsForm
    {
        /// <summary>
        /// Builds one row's values in the grid's current column order, so the array length always
        /// equals Columns.Count, and a column with an unmatched name leaves its slot null.
        /// DwgPreview is always blank here. Status shows "Not printable" for an item that cannot be
        /// printed, and otherwise PreviewStatus or an empty string. A column named "Parameter:Drawn
        /// By" is filled from GetSheetParameterValue(item, "Drawn By").
        /// </summary>
        private object[] BuildSheetGridValues(SheetExportItem item)
        {
            var values = new object[sheetGrid.Columns.Count];
            for (var index = 0; index < sheetGrid.Columns.Count; index++)
            {
                var column = sheetGrid.Columns[index];
                var columnName = column.Name;
                if (columnName == "Export") values[index] = item.IsChecked;
                else if (columnName == "SheetNumber") values[index] = item.SheetNumber;
                else if (columnName == "SheetName") values[index] = item.SheetName;
                else if (columnName == "CustomFilename") values[index] = item.PreviewName ?? string.Empty;
                else if (columnName == "DwgPreview") values[index] = string.Empty;
                else if (columnName == "Status") values[index] = item.CanBePrinted ? item.PreviewStatus ?? string.Empty : "Not printable";
                else if (columnName == "Revision") values[index] = item.Revision;
                else if (columnName == "Size") values[index] = item.PaperSize;
                else if (columnName != null && columnName.StartsWith("Parameter:", StringComparison.Ordinal))
                {
                    // Strips the prefix so the lookup gets the bare parameter name that
                    // RebuildDynamicParameterColumns put after "Parameter:".
                    values[index] = GetSheetParameterValue(item, columnName.Substring("Parameter:".Length));
                }
            }

            return values;
        }

        /// <summary>
        /// Wires the sort, selection, checkbox and Space-key handling onto the grid. It also
        /// creates the column menu once and ties its disposal to the form's Disposed event.
        /// </summary>
        private void ConfigureSheetGridInteractions(System.Windows.Forms.DataGridView grid)
        {
            grid.ColumnHeaderMouseClick += (sender, args) =>
            {
                // ColumnIndex is negative for the top-left header cell, which has no column to
                // sort by.
                if (args.Button != System.Windows.Forms.MouseButtons.Left || args.ColumnIndex < 0) return;
                var name = grid.Columns[args.ColumnIndex].Name;
                var firstSort = !string.Equals(sheetSortColumn, name, StringComparison.Ordinal);
                sheetSortColumn = name;
                // A click on a different column always starts ascending, and a repeat click on the
                // same column flips the direction. For example, Size ascending becomes Size
                // descending after a second click on Size.
                sheetSortAscending = firstSort || !sheetSortAscending;
                RebuildSheetGrid(false);
                // Stopping and restarting the timer restarts its interval, so a burst of header
                // clicks ends in a single tick after the last one.
                settingsGeneration++;
                settingsTimer.Stop();
                settingsTimer.Start();
            };
            grid.CellMouseDown += (sender, args) =>
            {
                // RowIndex -1 is the header row, and a right-click there opens the parameter
                // column menu at the cursor, converted to grid coordinates.
                if (args.RowIndex == -1 && args.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    ShowSheetColumnMenu(grid, grid.PointToClient(System.Windows.Forms.Control.MousePosition));
                    return;
                }
                // Pending state is recorded only for left presses on data rows in the Export
                // column, and only inside the checkbox's content bounds. Presses elsewhere in the
                // cell leave it unchanged.
                if (args.RowIndex < 0
                    || args.Button != System.Windows.Forms.MouseButtons.Left
                    || args.ColumnIndex != grid.Columns["Export"].Index)
                {
                    return;
                }

                var checkboxBounds = grid.Rows[args.RowIndex].Cells["Export"].GetContentBounds(args.RowIndex);
                if (!checkboxBounds.Contains(args.X, args.Y)) return;

                pendingCheckboxRow = args.RowIndex;
                // The new value is the inverse of the pressed row's current value. A null cell
                // counts as unchecked, so it becomes checked.
                pendingCheckboxDestination =
                    !Convert.ToBoolean(grid.Rows[args.RowIndex].Cells["Export"].Value ?? false);
                // If the pressed row belongs to a selection of more than one row, every selected
                // row becomes a target, in ascending index order. Otherwise only the pressed row
                // is a target, which lets one checkbox click change a whole selection.
                pendingCheckboxTargets = grid.Rows[args.RowIndex].Selected && grid.SelectedRows.Count > 1
                    ? grid.SelectedRows.Cast<System.Windows.Forms.DataGridViewRow>()
                        .Select(row => row.Index).OrderBy(index => index).ToList()
                    : new List<int> { args.RowIndex };
            };
            grid.CellMouseClick += HandleSheetGridCellMouseClick;
            grid.KeyDown += HandleSheetGridKeyDown;

            sheetColumnMenu = new System.Windows.Forms.ContextMenuStrip();
            sheetColumnMenu.BackColor = ZalnetraUi.RaisedBackground;
            sheetColumnMenu.ForeColor = ZalnetraUi.TextPrimary;
            Disposed += (sender, args) =>
            {
                if (sheetColumnMenu != null) sheetColumnMenu.Dispose();
            };
        }

        /// <summary>
        /// Extends the selection on Shift, adds to it on Ctrl, and then applies a checkbox toggle.
        /// The toggle uses the targets that mouse-down recorded when the press was on the same row.
        /// </summary>
        private void HandleSheetGridCellMouseClick(object sender, System.Windows.Forms.DataGridViewCellMouseEventArgs args)
        {
            var grid = sender as System.Windows.Forms.DataGridView;
            if (grid == null || args.RowIndex < 0 || args.Button != System.Windows.Forms.MouseButtons.Left)
            {
                return;
            }

            var range = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0;
            var additive = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0;
            var checkboxBounds = grid.Rows[args.RowIndex].Cells["Export"].GetContentBounds(args.RowIndex);
            var isCheckboxClick = args.ColumnIndex == grid.Columns["Export"].Index && checkboxBounds.Contains(args.X, args.Y);
            // Shift with a valid anchor selects every row between the anchor and the clicked row,
            // inclusive, and clears the old selection first unless Ctrl is also held. The anchor
            // does not move, so further Shift-clicks extend from the same origin.
            if (range && sheetSelectionAnchorRowIndex >= 0 && sheetSelectionAnchorRowIndex < grid.Rows.Count)
            {
                if (!additive) grid.ClearSelection();
                foreach (var index in SmartExporterSheetRangeSelection.GetInclusiveIndices(
                    grid.Rows.Count, sheetSelectionAnchorRowIndex, args.RowIndex))
                {
                    grid.Rows[index].Selected = true;
                }
            }
            else if (!range)
            {
                // Plain clicks and Ctrl-clicks move the anchor. Shift-clicks never move it.
                sheetSelectionAnchorRowIndex = args.RowIndex;
            }

            // Selection has been handled at this point, and only clicks inside the checkbox go on
            // to change check state.
            if (!isCheckboxClick) return;

            // A Shift-click toggles the current selection. Otherwise the targets from mouse-down
            // are used only when the press was on the same row, and the code falls back to the
            // clicked row alone.
            var selected = range
                ? grid.SelectedRows.Cast<System.Windows.Forms.DataGridViewRow>()
                    .Select(row => row.Index).OrderBy(index => index).ToList()
                : pendingCheckboxRow == args.RowIndex && pendingCheckboxTargets != null
                    ? new List<int>(pendingCheckboxTargets)
                    : new List<int> { args.RowIndex };
            // The value chosen at mouse-down wins for the same row. Otherwise the value is
            // recomputed from the cell, as the mouse-down handler does.
            var destination = pendingCheckboxRow == args.RowIndex && pendingCheckboxDestination.HasValue
                ? pendingCheckboxDestination.Value
                : !Convert.ToBoolean(grid.Rows[args.RowIndex].Cells["Export"].Value ?? false);
            // Clearing the pending state means a later click cannot reuse targets recorded for an
            // earlier press.
            pendingCheckboxRow = -1;
            pendingCheckboxTargets = null;
            pendingCheckboxDestination = null;

            // The clicked row must always be affected. For example, a Shift-click on row 7 with no
            // valid anchor and rows 2 and 3 selected toggles only row 7.
            if (!selected.Contains(args.RowIndex))
            {
                selected.Clear();
                selected.Add(args.RowIndex);
            }

            ApplySheetCheckState(grid, selected, destination);
        }

        /// <summary>
        /// Space toggles all selected rows, or the current row when nothing is selected. Every
        /// target gets the inverse of the current row's value, so a mixed selection ends uniform.
        /// For example, if the current row is checked, all selected rows become unchecked.
        /// </summary>
        private void HandleSheetGridKeyDown(object sender, System.Windows.Forms.KeyEventArgs args)
        {
            var grid = sender as System.Windows.Forms.DataGridView;
            if (grid == null || args.KeyCode != System.Windows.Forms.Keys.Space) return;
            var selected = grid.SelectedRows.Cast<System.Windows.Forms.DataGridViewRow>()
                .Select(row => row.Index).OrderBy(index => index).ToList();
            if (selected.Count == 0 && grid.CurrentRow != null) selected.Add(grid.CurrentRow.Index);
            if (selected.Count == 0) return;
            var current = grid.CurrentRow == null ? selected[0] : grid.CurrentRow.Index;
            var destination = !Convert.ToBoolean(grid.Rows[current].Cells["Export"].Value ?? false);
            ApplySheetCheckState(grid, selected, destination);
            // Marking the key handled and suppressing the key press keeps the grid from also
            // acting on the Space.
            args.Handled = true;
            args.SuppressKeyPress = true;
        }

        /// <summary>
        /// Writes the check state to both the SheetExportItem and the Export cell, so the model and
        /// the grid stay in step. Duplicate indices, out-of-range indices and rows without a
        /// SheetExportItem tag are skipped. The dirty mark and the preview request follow once per
        /// call, even when no row matched.
        /// </summary>
        private void ApplySheetCheckState(System.Windows.Forms.DataGridView grid, IEnumerable<int> indices, bool destination)
        {
            // The try/finally guarantees that updatingGrid is lowered again even if a cell write
            // throws.
            updatingGrid = true;
            try
            {
                foreach (var index in indices.Distinct())
                {
                    if (index < 0) continue;
                    if (index >= grid.Rows.Count) continue;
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

            MarkSheetSetDirty();
            SchedulePreview();
        }

        /// <summary>
        /// Rebuilds the menu from the document cache each time it opens. An empty name list shows
        /// one disabled entry whose text depends on whether parameter collection is still running.
        /// </summary>
        private void ShowSheetColumnMenu(System.Windows.Forms.DataGridView grid, WinFormsPoint location)
        {
            if (sheetColumnMenu == null) return;
            sheetColumnMenu.Items.Clear();
            var parameterNames = documentCache.GetSheetParameterNames();
            if (parameterNames.Count == 0)
            {
                var empty = new System.Windows.Forms.ToolStripMenuItem(sheetParameterCollectionInProgress
                    ? "Loading sheet parameters..." : "No sheet parameters available");
                empty.Enabled = false;
                sheetColumnMenu.Items.Add(empty);
            }
            else
            {
                foreach (var parameterName in parameterNames)
                {
                    // Parameter names are compared case-insensitively under the current culture,
                    // so "Drawn By" and "drawn by" count as the same visible column.
                    var item = new System.Windows.Forms.ToolStripMenuItem(parameterName)
                    {
                        CheckOnClick = true,
                        Checked = visibleSheetParameterColumns.Contains(parameterName, StringComparer.CurrentCultureIgnoreCase),
                        BackColor = ZalnetraUi.RaisedBackground,
                        ForeColor = ZalnetraUi.TextPrimary
                    };
                    // Checking adds the name only if no case variant is already present.
                    // Unchecking removes every case variant. In both cases the columns and rows
                    // are rebuilt and the settings timer restarts.
                    item.CheckedChanged += (sender, args) =>
                    {
                        if (item.Checked)
                        {
                            if (!visibleSheetParameterColumns.Contains(parameterName, StringComparer.CurrentCultureIgnoreCase))
                            {
                                visibleSheetParameterColumns.Add(parameterName);
                            }
                        }
                        else
                        {
                            visibleSheetParameterColumns.RemoveAll(value =>
                                string.Equals(value, parameterName, StringComparison.CurrentCultureIgnoreCase));
                        }

                        RebuildDynamicParameterColumns();
                        RebuildSheetGrid(false);
                        settingsGeneration++;
                        settingsTimer.Stop();
                        settingsTimer.Start();
                    };
                    sheetColumnMenu.Items.Add(item);
                }
            }

            sheetColumnMenu.Show(grid, location);
        }

        /// <summary>
        /// Drops every "Parameter:" column and re-adds one for each visible name, in list order, at
        /// the end of the column collection. Each gets a width of 150 and a minimum of 96.
        /// </summary>
        private void RebuildDynamicParameterColumns()
        {
            if (sheetGrid == null) return;
            var existing = sheetGrid.Columns.Cast<System.Windows.Forms.DataGridViewColumn>()
                .Where(column => column.Name != null
                    && column.Name.StartsWith("Parameter:", StringComparison.Ordinal))
                .ToList();
            foreach (var column in existing) sheetGrid.Columns.Remove(column);
            foreach (var parameterName in visibleSheetParameterColumns)
            {
                var column = CreateTextColumn(parameterName, 150);
                column.Name = "Parameter:" + parameterName;
                column.MinimumWidth = 96;
                sheetGrid.Columns.Add(column);
            }
            // The sort column may have just been removed or re-created, so the header glyphs are
            // applied again.
            ApplySheetSortGlyph();
        }

        /// <summary>
        /// Clears every header glyph, then marks only the current sort column. If that column no
        /// longer exists, no glyph is shown.
        /// </summary>
        private void ApplySheetSortGlyph()
        {
            if (sheetGrid == null) return;
            foreach (System.Windows.Forms.DataGridViewColumn column in sheetGrid.Columns)
            {
                column.HeaderCell.SortGlyphDirection = System.Windows.Forms.SortOrder.None;
            }

            if (sheetGrid.Columns.Contains(sheetSortColumn))
            {
                sheetGrid.Columns[sheetSortColumn].HeaderCell.SortGlyphDirection = sheetSortAscending
                    ? System.Windows.Forms.SortOrder.Ascending
                    : System.Windows.Forms.SortOrder.Descending;
            }
        }

        /// <summary>
        /// Hands the form's existing controls and sheet-set actions to a new workflow layout, along
        /// with whether a handoff receiver is present. The layout replaces the old content and
        /// action panels, which are hidden.
        /// </summary>
        private void ConfigureWorkflowLayout(
            System.Windows.Forms.Panel oldContent,
            System.Windows.Forms.TableLayoutPanel oldActions,
            System.Windows.Forms.FlowLayoutPanel profiles,
            System.Windows.Forms.Button browse,
            System.Windows.Forms.Button naming,
            System.Windows.Forms.Button select,
            System.Windows.Forms.Button clear,
            System.Windows.Forms.Button cancel)
        {
            workflow = new SmartExporterWorkflowLayout(new SmartExporterWorkflowControls
            {
                ProfileActions = profiles,
                SheetSet = sheetSetComboBox,
                SheetSetStatus = sheetSetStatusLabel,
                Collect = collectSheetsButton,
                UpdateSet = updateSheetSetButton,
                SaveSet = saveSheetSetAsButton,
                RenameSet = renameSheetSetButton,
                DeleteSet = deleteSheetSetButton,
                UpdateSetAction = UpdateSelectedSheetSet,
                SaveSetAction = SaveCurrentSheetsAsSet,
                RenameSetAction = RenameSelectedSheetSet,
                DeleteSetAction = DeleteSelectedSheetSet,
                Search = searchTextBox,
                SelectVisible = select,
                Clear = clear,
                Naming = namingTemplateTextBox,
                FilterParameter = sheetFilterParameterComboBox,
                FilterOperator = sheetFilterOperatorComboBox,
                FilterValue = sheetFilterValueTextBox,
                ClearFilters = clearSheetFiltersButton,
                EditNaming = naming,
                SheetGrid = sheetGrid,
                Formats = CreateWorkflowFormatPicker(),
                PdfPreset = pdfPresetComboBox,
                EditPdf = editPdfSetupButton,
                DwgPreset = dwgPresetComboBox,
                EditDwg = editDwgSetupButton,
                KeepDwgPcp = keepDwgPcpFilesCheckBox,
                PdfSupport = pdfSupportLabel,
                PdfMode = pdfOutputModeComboBox,
                CombinedName = combinedPdfFileNameTextBox,
                Folder = outputFolderTextBox,
                Browse = browse,
                Subfolders = formatSubfoldersCheckBox,
                ExistingFiles = overwritePolicyComboBox,
                Status = statusLabel,
                Preview = pdfPreviewButton,
                Export = exportButton,
                Together = togetherButton,
                Cancel = cancel
            },
            SmartExporterHandoffModule.Receiver != null);
            Controls.Add(workflow);
            oldContent.Visible = false;
            oldActions.Visible = false;
            oldContent.AutoScroll = false;
            workflow.Anchor = System.Windows.Forms.AnchorStyles.Top
                | System.Windows.Forms.AnchorStyles.Left
                | System.Windows.Forms.AnchorStyles.Right
                | System.Windows.Forms.AnchorStyles.Bottom;
            // The Layout and Resize handlers both reposition the workflow. Resize also repaints
            // the workflow and queues list and detail refreshes, but does nothing while the form
            // is minimized.
            Layout += (sender, args) => LayoutWorkflow();
            Resize += (sender, args) =>
            {
                if (WindowState == System.Windows.Forms.FormWindowState.Minimized) return;
                LayoutWorkflow();
                workflow.Invalidate(true);
                QueueSheetListRefresh();
                QueueVisibleSheetDetails();
            };
            workflow.PageChanged += HandleWorkflowPageChanged;
            // A change of PDF preset discards the cached preset and built fields. The fields are
            // reloaded right away only outside initialization and state restore, and only when a
            // page after the first is selected.
            pdfPresetComboBox.SelectedIndexChanged += (sender, args) =>
            {
                workflowPreset = null; workflowFieldsBuilt = false;
                if (!initializing && !applyingState && workflow.Pages.SelectedIndex > 0) LoadWorkflowPdfFields();
            };
            exportFormatComboBox.SelectedIndexChanged += (sender, args) => UpdateWorkflowFormatEnabled();
            // Enter maps to the Next button, but that button starts disabled.
            AcceptButton = workflow.NextButton;
            workflow.NextButton.Enabled = false;
            ZalnetraUi.ApplyFonts(workflow);
            workflow.ApplyWorkflowTheme();
            LayoutWorkflow();
        }

        /// <summary>
        /// Shows PDF and DWG checkboxes that mirror exportFormatComboBox. The reflect action copies
        /// the combo's choice into the boxes, and the updating flag stops those writes from firing
        /// change.
        /// </summary>
        private System.Windows.Forms.Control CreateWorkflowFormatPicker()
        {
            var picker = new System.Windows.Forms.FlowLayoutPanel { WrapContents = false, Margin = System.Windows.Forms.Padding.Empty };
            var pdf = new SmartExporterGlyphCheckBox
            {
                Text = "PDF",
                Width = 80,
                Height = 32,
                Enabled = RevitExportCompatibility.SupportsPdfExport(document)
            };
            var dwg = new SmartExporterGlyphCheckBox { Text = "DWG", Width = 80, Height = 32 };
            picker.Controls.Add(pdf);
            picker.Controls.Add(dwg);
            var updating = false;
            Action reflect = () =>
            {
                updating = true;
                var selected = exportFormatComboBox.SelectedItem as ExportFormatChoice;
                pdf.Checked = selected != null && selected.ExportPdf;
                dwg.Checked = selected != null && selected.ExportDwg;
                updating = false;
            };
            // Finds the combo entry whose PDF and DWG flags match both boxes, keeping the last
            // match. With no match the index becomes -1, and reflect then shows both boxes
            // unchecked.
            Action change = () =>
            {
                if (updating) return;
                var match = -1;
                for (var index = 0; index < exportFormatComboBox.Items.Count; index++)
                {
                    var choice = exportFormatComboBox.Items[index] as ExportFormatChoice;
                    if (choice != null && choice.ExportPdf == pdf.Checked && choice.ExportDwg == dwg.Checked) match = index;
                }
                exportFormatComboBox.SelectedIndex = match;
            };
            pdf.CheckedChanged += (sender, args) => change();
            dwg.CheckedChanged += (sender, args) => change();
            exportFormatComboBox.SelectedIndexChanged += (sender, args) => reflect();
            // The boxes start in step with the combo's current selection. The PDF box is disabled
            // when the document does not support PDF export.
            reflect();
            return picker;
        }

        /// <summary>
        /// Places the workflow between the header's bottom and the footer's top, with a 1-pixel
        /// side margin. The fallbacks are 48 and ClientSize.Height - 58. For example, a 1000x700
        /// client area with the header bottom at 60 and the footer top at 650 gives (1, 60, 998,
        /// 590).
        /// </summary>
        private void LayoutWorkflow()
        {
            if (workflow == null || WindowState == System.Windows.Forms.FormWindowState.Minimized) return;
            var header = Controls["__zentanorHeader"];
            var footer = Controls["versionFooter"];
            var top = header == null ? 48 : header.Bottom;
            var bottom = footer == null ? ClientSize.Height - 58 : footer.Top;
            var bounds = new System.Drawing.Rectangle(
                1,
                top,
                Math.Max(1, ClientSize.Width - 2),
                Math.Max(1, bottom - top));
            // Bounds are assigned only when they change, which avoids a redundant layout pass on
            // each call.
            if (workflow.Bounds != bounds) workflow.Bounds = bounds;
        }
    }
}
