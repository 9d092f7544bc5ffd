/*
 * Handles the exporter form's sheet-set commands (save as, update, rename, delete), the live
 * export preview, and the steps that turn the form's inputs into an export request. Most command
 * methods first pass themselves to RunInRevitContext and go on only when it returns true. Control
 * edits call SchedulePreview, whose timers later lead to RefreshPreview. RefreshPreview builds a
 * plan from the current request and writes file names and status into the sheet grid. Export,
 * handoff and DWG setup share the executionInProgress flag. TryPrepareExport is the common gate
 * before a request is accepted or handed off: it validates the plan, confirms overwrites and saves
 * session settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : Form
    {
        /// <summary>
        /// Stores the checked sheets as a new Revit sheet set under a name the user confirms in a
        /// dialog. Cancelling the dialog changes nothing, and any service error is shown as a
        /// report rather than thrown.
        /// </summary>
        private void SaveCurrentSheetsAsSet()
        {
            if (!RunInRevitContext(SaveCurrentSheetsAsSet))
            {
                return;
            }

            SheetSetChoice selectedSet = GetSelectedSheetSet();
            // The suggested name is the selected saved set's name plus " Copy", so a set named
            // "Level 1" suggests "Level 1 Copy". With no selection, or with the manual entry
            // selected, a fixed default name is suggested.
            string suggestedName = selectedSet == null || selectedSet.IsManual
                ? "ZENTANOR Export Set"
                : selectedSet.Name + " Copy";
            using (SheetSetNameForm dialog = new SheetSetNameForm(
                "Save Sheet Set As",
                "Save the currently checked sheets as a Revit sheet set:",
                suggestedName,
                "Save As"))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    SmartExporterSheetSetInfo info = this.sheetSetService.SaveAs(
                        this.document,
                        dialog.SheetSetName,
                        GetCheckedSheetIds());
                    // Uses the name returned by the service when there is one and the typed name
                    // when it returns null, so the combo box can reselect the set just stored.
                    RefreshSheetSets(info == null ? dialog.SheetSetName : info.Name, true);
                    this.statusLabel.Text = "Sheet set saved in the Revit project. Save or Sync the RVT to retain it.";
                    this.statusLabel.ForeColor = ZalnetraUi.Positive;
                }
                catch (Exception exception)
                {
                    ZalnetraUi.ShowReport(
                        this,
                        "BRIVOTO Exporter",
                        "Sheet Set Not Saved",
                        exception.Message);
                }
            }
        }

        /// <summary>
        /// Replaces the members of the selected saved set with the sheets checked now, then reloads
        /// the set list with that set still selected.
        /// </summary>
        private void UpdateSelectedSheetSet()
        {
            if (!RunInRevitContext(UpdateSelectedSheetSet))
            {
                return;
            }

            SheetSetChoice selectedSet = GetSelectedSheetSet();
            // The manual entry stands for a custom selection with no Revit set behind it, so there
            // is nothing to update; rename and delete use the same guard.
            if (selectedSet == null || selectedSet.IsManual)
            {
                return;
            }

            try
            {
                this.sheetSetService.Update(
                    this.document,
                    selectedSet.Id,
                    GetCheckedSheetIds());
                // The name is taken from the old selection because RefreshSheetSets rebuilds the
                // combo box items.
                string name = selectedSet.Name;
                RefreshSheetSets(name, true);
                this.statusLabel.Text =
                    "Sheet set '" + name + "' updated. Save or Sync the RVT to retain it.";
                this.statusLabel.ForeColor = ZalnetraUi.Positive;
            }
            catch (Exception exception)
            {
                ZalnetraUi.ShowReport(
                    this,
                    "BRIVOTO Exporter",
                    "Sheet Set Not Updated",
                    exception.Message);
            }
        }

        /// <summary>
        /// Renames the selected saved set to the name entered in the dialog, then reloads the list
        /// and selects the set under its new name.
        /// </summary>
        private void RenameSelectedSheetSet()
        {
            if (!RunInRevitContext(RenameSelectedSheetSet))
            {
                return;
            }

            SheetSetChoice selectedSet = GetSelectedSheetSet();
            if (selectedSet == null || selectedSet.IsManual)
            {
                return;
            }

            using (SheetSetNameForm dialog = new SheetSetNameForm(
                "Rename Sheet Set",
                "Enter the new Revit sheet-set name:",
                selectedSet.Name,
                "Rename"))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    this.sheetSetService.Rename(this.document, selectedSet.Id, dialog.SheetSetName);
                    RefreshSheetSets(dialog.SheetSetName, true);
                    this.statusLabel.Text =
                        "Sheet set renamed. Save or Sync the RVT to retain it.";
                    this.statusLabel.ForeColor = ZalnetraUi.Positive;
                }
                catch (Exception exception)
                {
                    ZalnetraUi.ShowReport(
                        this,
                        "BRIVOTO Exporter",
                        "Sheet Set Not Renamed",
                        exception.Message);
                }
            }
        }

        /// <summary>
        /// Deletes the selected saved set after a Yes/No warning whose default is No. The sheet
        /// check states are left as they are, so the grid keeps the same sheets as a custom
        /// selection.
        /// </summary>
        private void DeleteSelectedSheetSet()
        {
            if (!RunInRevitContext(DeleteSelectedSheetSet))
            {
                return;
            }

            SheetSetChoice selectedSet = GetSelectedSheetSet();
            if (selectedSet == null || selectedSet.IsManual)
            {
                return;
            }

            TaskDialog confirmation = new TaskDialog("ZENTANOR | BRIVOTO Exporter")
            {
                MainInstruction = "Delete Revit sheet set '" + selectedSet.Name + "'?",
                MainContent =
                    "The checked sheets remain selected in BRIVOTO Exporter. Save or Sync the RVT after deletion.",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No,
                MainIcon = TaskDialogIcon.TaskDialogIconWarning
            };
            if (confirmation.Show() != TaskDialogResult.Yes)
            {
                return;
            }

            try
            {
                this.sheetSetService.Delete(this.document, selectedSet.Id);
                // Nothing is reselected because the deleted set no longer exists.
                RefreshSheetSets(string.Empty, false);
                this.statusLabel.Text = "Sheet set deleted. Current sheets remain as a custom selection.";
                this.statusLabel.ForeColor = ZalnetraUi.Positive;
            }
            catch (Exception exception)
            {
                ZalnetraUi.ShowReport(
                    this,
                    "BRIVOTO Exporter",
                    "Sheet Set Not Deleted",
                    exception.Message);
            }
        }

        /// <summary>
        /// Returns checked sheets in the order of this.sheets, including checked sheets the grid is
        /// not showing; BuildPreviewRequest is the one that narrows to visible rows.
        /// </summary>
        private List<ElementId> GetCheckedSheetIds()
        {
            return this.sheets
                .Where(item => item.IsChecked)
                .Select(item => item.SheetId)
                .ToList();
        }

        /// <summary>
        /// Returns null when the combo box has not been created yet or when its selected item is
        /// not a SheetSetChoice.
        /// </summary>
        private SheetSetChoice GetSelectedSheetSet()
        {
            return this.sheetSetComboBox == null
                ? null
                : this.sheetSetComboBox.SelectedItem as SheetSetChoice;
        }

        /// <summary>
        /// Debounces preview work. Each call restarts the preview timer and the settings timer, so
        /// a burst of edits ends in a single preview when the timer fires. Until the timer exists,
        /// calls are ignored.
        /// </summary>
        private void SchedulePreview()
        {
            if (this.previewTimer == null)
            {
                return;
            }
            this.previewTimer.Stop();
            this.previewTimer.Start();
            // settingsGeneration counts user-driven edits. TryPrepareExport passes it to
            // ApplySettingsSaveResult alongside the save result. Edits made during initialization
            // do not count.
            if (!this.initializing)
            {
                this.settingsGeneration++;
            }
            if (this.settingsTimer != null)
            {
                this.settingsTimer.Stop();
                this.settingsTimer.Start();
            }
        }

        /// <summary>
        /// Recomputes output names and validation status for every grid row and updates the status
        /// label, the export button and the PDF preview button. It does nothing while the form is
        /// closing, persisting on close or executing.
        /// </summary>
        private void RefreshPreview()
        {
            if (this.lifecycleClosing || this.closePersistencePending || this.executionInProgress)
            {
                return;
            }

            // Until sheet collection finishes there is nothing to plan, so export stays disabled.
            // The loading text is written only when no collection is running, so that collection's
            // own status text is not overwritten.
            if (!this.sheetsCollected)
            {
                this.requestReady = false;
                this.exportButton.Enabled = false;
                if (!this.sheetCollectionInProgress)
                {
                    this.statusLabel.Text = "Loading Sheets...";
                    this.statusLabel.ForeColor = ZalnetraUi.TextMuted;
                }
                return;
            }

            // Called from outside the Revit context, the refresh goes through RunInRevitContext
            // instead. previewRequestPending lets only one such request wait at a time, and
            // further timer ticks are dropped until it runs.
            if (!this.insideRevitContext && this.revitDispatcher != null && !this.initializing)
            {
                if (this.previewRequestPending)
                {
                    return;
                }
                this.previewRequestPending = true;
                // The delegate clears the pending flag before calling RefreshPreview again, so a
                // refresh that arrives while this one runs can queue a new request.
                if (!RunInRevitContext(delegate
                {
                    this.previewRequestPending = false;
                    RefreshPreview();
                }))
                {
                    return;
                }
            }

            Stopwatch stopwatch = Stopwatch.StartNew();
            // Workflow page index 2 gets the full request and a full BuildPlan. Any other page, or
            // an unchecked visible row, uses the narrower preview request and a metadata-only plan
            // that skips existing files. Without a workflow, the full path is always used.
            SmartExportRequest request = this.workflow != null && this.workflow.Pages.SelectedIndex == 2
                ? BuildRequest()
                : BuildPreviewRequest();
            bool fullPreview = this.workflow == null || this.workflow.Pages.SelectedIndex == 2;
            SmartExportPlan plan;
            if (fullPreview)
            {
                plan = this.exportCore.BuildPlan(this.document, request, false);
            }
            else
            {
                // The overwrite policy is changed only on this local preview request. The request
                // built for the real export reads the combo box again.
                request.OverwritePolicy = SmartExporterOverwritePolicy.SkipExisting;
                plan = this.exportCore.BuildMetadataOnlyPlan(this.document, request);
            }
            // Plan items without a sheet are dropped. When several items share a sheet id, only
            // the first is used for that sheet's row.
            Dictionary<ElementId, SmartExportPlanItem> itemBySheetId = plan.Items
                .Where(item => item.Sheet != null)
                .GroupBy(item => item.Sheet.Id)
                .ToDictionary(group => group.Key, group => group.First());

            // updatingGrid stays true while cells are written and is reset in finally even if a
            // cell write throws.
            this.updatingGrid = true;
            try
            {
                foreach (DataGridViewRow row in this.sheetGrid.Rows)
                {
                    SheetExportItem item = row.Tag as SheetExportItem;
                    if (item == null)
                    {
                        continue;
                    }

                    // Unchecked rows lose their preview names. Their status is blank, or "Not
                    // printable" when the sheet cannot be printed.
                    if (!item.IsChecked)
                    {
                        item.PreviewName = string.Empty;
                        item.PreviewStatus = item.CanBePrinted ? string.Empty : "Not printable";
                        row.Cells[3].Value = string.Empty;
                        row.Cells[4].Value = string.Empty;
                        row.Cells[5].Value = item.PreviewStatus;
                        continue;
                    }

                    // A checked sheet with no plan item keeps its old name cells and is only
                    // marked unavailable.
                    itemBySheetId.TryGetValue(item.SheetId, out SmartExportPlanItem planItem);
                    if (planItem == null)
                    {
                        row.Cells[5].Value = "Sheet unavailable";
                        continue;
                    }
                    // The first name column shows the PDF path's file name when PDF export is on,
                    // otherwise the DWG path's. The second column is filled only when DWG export
                    // is on.
                    item.PreviewName = request.ExportPdf
                        ? GetPreviewFileName(planItem.PdfPath)
                        : GetPreviewFileName(planItem.DwgPath);
                    row.Cells[3].Value = item.PreviewName;
                    row.Cells[4].Value = request.ExportDwg
                        ? GetPreviewFileName(planItem.DwgPath)
                        : string.Empty;

                    // Picks the issue with the highest Severity value; a row without issues reads
                    // "Ready". Rows with plan errors are drawn in the danger color.
                    ExportValidationIssue worstIssue = planItem.Issues
                        .OrderByDescending(issue => issue.Severity)
                        .FirstOrDefault();
                    item.PreviewStatus = worstIssue == null ? "Ready" : worstIssue.Message;
                    row.Cells[5].Value = item.PreviewStatus;
                    row.DefaultCellStyle.ForeColor = planItem.HasErrors
                        ? ZalnetraUi.Danger
                        : ZalnetraUi.TextPrimary;
                }
            }
            finally
            {
                this.updatingGrid = false;
            }

            // Counts all checked sheets, not only visible rows. Errors are counted across the
            // whole plan, not only per row.
            int checkedCount = this.sheets.Count(item => item.IsChecked);
            int errorCount = plan.AllIssues().Count(issue => issue.Severity == ExportIssueSeverity.Error);
            stopwatch.Stop();
            this.previewMilliseconds = stopwatch.ElapsedMilliseconds;
            // The same elapsed time is passed twice because preview has a single measured phase.
            RecordPerformance("preview", request.SheetIds.Count, this.previewMilliseconds, this.previewMilliseconds);

            if (errorCount > 0)
            {
                string firstError = plan.AllIssues()
                    .Where(issue => issue.Severity == ExportIssueSeverity.Error)
                    .Select(issue => issue.Message)
                    .FirstOrDefault();
                // With three errors whose first message is "Folder missing", the label reads
                // "Needs attention: Folder missing (and 2 more)". An empty first message is
                // replaced by a generic prompt.
                this.statusLabel.Text = "Needs attention: "
                    + (string.IsNullOrWhiteSpace(firstError) ? "Review the export settings." : firstError)
                    + (errorCount > 1 ? " (and " + (errorCount - 1) + " more)" : string.Empty);
                this.statusLabel.ForeColor = ZalnetraUi.Danger;
            }
            else
            {
                this.statusLabel.Text = checkedCount > 0 ? "Ready" : "No sheets selected";
                this.statusLabel.ForeColor = checkedCount > 0 ? ZalnetraUi.Positive : ZalnetraUi.TextMuted;
            }
            // Readiness depends only on having checked sheets. Errors change the label, and
            // TryPrepareExport checks them again before anything runs.
            this.requestReady = checkedCount > 0;
            UpdateWorkflowPlan(request, plan, checkedCount);
            this.exportButton.Enabled = this.requestReady && !this.executionInProgress;
            this.pdfPreviewButton.Enabled = RevitExportCompatibility.SupportsPdfExport(this.document)
                && this.sheets.Count > 0 && !this.executionInProgress && !this.pdfPreviewInProgress;
        }

        /// <summary>
        /// Builds an export request from the current control values and every checked sheet in
        /// this.sheets. Missing text becomes an empty string and is trimmed. A format item that is
        /// not an ExportFormatChoice turns off both PDF and DWG.
        /// </summary>
        private SmartExportRequest BuildRequest()
        {
            SmartExportRequest result = new SmartExportRequest();
            result.OutputFolder = (this.outputFolderTextBox.Text ?? string.Empty).Trim();
            result.NamingTemplate = this.namingTemplate;
            ExportFormatChoice format = this.exportFormatComboBox.SelectedItem as ExportFormatChoice;
            result.ExportPdf = format != null && format.ExportPdf;
            result.ExportDwg = format != null && format.ExportDwg;
            result.PdfPresetName = this.pdfPresetComboBox.SelectedItem as string;
            result.PdfSetup = this.currentPdfSetup == null ? null : this.currentPdfSetup.Clone();
            result.DwgPresetName = this.dwgPresetComboBox.SelectedItem as string;
            result.KeepDwgPcpFiles = this.keepDwgPcpFilesCheckBox.Checked;
            result.UseFormatSubfolders = this.formatSubfoldersCheckBox.Checked;
            // Index 1 selects the combined, reversed PDF; any other index, including -1, gives
            // separate files.
            result.PdfOutputMode = this.pdfOutputModeComboBox.SelectedIndex == 1
                ? SmartExporterPdfOutputMode.CombinedReversed
                : SmartExporterPdfOutputMode.Separate;
            result.CombinedPdfFileName = (this.combinedPdfFileNameTextBox.Text ?? string.Empty).Trim();
            result.OverwritePolicy = IndexToPolicy(this.overwritePolicyComboBox.SelectedIndex);
            foreach (SheetExportItem item in this.sheets)
            {
                if (item.IsChecked)
                {
                    result.SheetIds.Add(item.SheetId);
                }
            }
            return result;
        }

        /// <summary>
        /// Same request as BuildRequest, but its sheet ids are limited to sheets checked both in
        /// this.sheets and in the rows the grid currently holds. Sheets filtered out of the grid
        /// are left out, and the order still follows this.sheets.
        /// </summary>
        private SmartExportRequest BuildPreviewRequest()
        {
            SmartExportRequest result = BuildRequest();
            HashSet<ElementId> checkedIds = new HashSet<ElementId>(
                sheetGrid.Rows.Cast<DataGridViewRow>()
                    .Select(row => row.Tag as SheetExportItem)
                    .Where(item => item != null && item.IsChecked)
                    .Select(item => item.SheetId));
            result.SheetIds.Clear();
            foreach (SheetExportItem item in this.sheets)
            {
                if (item.IsChecked && checkedIds.Contains(item.SheetId))
                {
                    result.SheetIds.Add(item.SheetId);
                }
            }
            return result;
        }

        /// <summary>
        /// Runs TryPrepareExport and, on success, raises SheetsGenerated with the prepared request.
        /// If preparation fails or is cancelled, the event is not raised.
        /// </summary>
        private void AcceptRequest()
        {
            if (!RunInRevitContext(AcceptRequest))
            {
                return;
            }

            SmartExportRequest request;
            SmartExportPlan plan;
            if (!TryPrepareExport(out request, out plan))
            {
                return;
            }

            // Reads the event into a local so the null check and the call use the same delegate.
            Action<SmartExportRequest> handler = this.SheetsGenerated;
            if (handler != null)
            {
                handler(request);
            }
        }

        /// <summary>
        /// Sends a validated request to the registered handoff receiver. Nothing happens while a
        /// handoff or an execution is running, or when no receiver is registered.
        /// </summary>
        private void RequestHandoff()
        {
            if (this.handoffPending || this.executionInProgress)
            {
                return;
            }
            ZENTANOR.Contracts.ExportHandoff.IExportHandoffReceiver receiver =
                SmartExporterHandoffModule.Receiver;
            if (receiver == null)
            {
                return;
            }
            // The pending flag and the disabled button block repeat clicks while the handoff waits
            // for the Revit context. The finally block restores both, whether preparation fails,
            // returns false or throws.
            this.handoffPending = true;
            this.togetherButton.Enabled = false;
            Action handoff = delegate
            {
                try
                {
                    SmartExportRequest request;
                    SmartExportPlan plan;
                    if (!TryPrepareExport(out request, out plan))
                    {
                        return;
                    }
                    ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest handoffRequest =
                        SmartExporterHandoffAdapter.Freeze(document, request, plan, BuildSessionState());
                    SmartExporterHandoffAdapter.ValidateLocalOutputPaths(handoffRequest);
                    receiver.AcceptAndShow(handoffRequest);
                    statusLabel.Text = "Request sent to Together. Review and start execution in the Control Panel.";
                }
                catch (Exception exception)
                {
                    ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Together Handoff", exception.Message);
                }
                finally
                {
                    handoffPending = false;
                    togetherButton.Enabled = !executionInProgress
                        && SmartExporterHandoffModule.Receiver != null;
                }
            };
            // A true result means the code is already in the Revit context, so the handoff runs
            // immediately; otherwise the method returns.
            if (RunInRevitContext(handoff))
            {
                handoff();
            }
        }

        /// <summary>
        /// Common gate before export. It builds a full plan and blocks on any error, asks before
        /// replacing existing files, then stores the request and saves session settings. It returns
        /// false only for plan errors or a declined overwrite. Settings problems are reported, but
        /// the method still returns true.
        /// </summary>
        private bool TryPrepareExport(
            out SmartExportRequest request,
            out SmartExportPlan plan)
        {
            // Stops the preview timer so a pending preview does not run during preparation;
            // RefreshPreview is called directly only in the error branch.
            this.previewTimer.Stop();
            request = BuildRequest();
            plan = this.exportCore.BuildPlan(this.document, request, true);
            if (plan.HasErrors)
            {
                // Error messages are deduplicated ignoring case, and at most 12 are listed, so a
                // plan where 30 sheets report the same missing folder shows one line.
                List<string> errors = plan.AllIssues()
                    .Where(issue => issue.Severity == ExportIssueSeverity.Error)
                    .Select(issue => issue.Message)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .Take(12)
                    .ToList();
                ZalnetraUi.ShowReport(
                    this,
                    "BRIVOTO Exporter",
                    "Export Cannot Start",
                    "Export cannot start:" + Environment.NewLine + Environment.NewLine
                    + string.Join(
                        Environment.NewLine,
                        errors.Select(error => "- " + error).ToArray()));
                RefreshPreview();
                return false;
            }

            if (!ConfirmReplaceExisting(request, plan))
            {
                return false;
            }

            // Request is set before the settings save, so a failed save does not stop the export.
            this.Request = request;
            SmartExporterSettingsSaveResult saveResult = SmartExporterSessionSettings.SaveAuthoritative(
                this.document, BuildSessionState());
            // Passes the generation current at save time together with the save result.
            ApplySettingsSaveResult(saveResult, this.settingsGeneration);
            // If the project save fails, the user is told that only the local recovery file holds
            // the input. If the project is saved but the shared profile had a conflict or its
            // update failed, a separate report is shown.
            if (!saveResult.ProjectSaved)
            {
                ZalnetraUi.ShowReport(
                    this,
                    "BRIVOTO Exporter",
                    "Project Settings Not Saved",
                    "Export can continue, but the current exporter input was saved only to the local recovery file."
                    + Environment.NewLine + Environment.NewLine
                    + (saveResult.ProjectError == null ? string.Empty : saveResult.ProjectError.Message));
            }
            else if (saveResult.ProfileConflict
                || (saveResult.ProfileUpdateAttempted && (!saveResult.ProfileSaved || saveResult.ProfileError != null)))
            {
                ZalnetraUi.ShowReport(
                    this,
                    "BRIVOTO Exporter",
                    "Supplemental Profile Not Updated",
                    saveResult.ProfileConflict
                     ? "The active shared profile changed externally and was not overwritten. The Revit project state is saved."
                     : "The Revit project state is saved, but the active supplemental profile could not be updated."
                    + Environment.NewLine + Environment.NewLine
                    + (saveResult.ProfileError == null ? string.Empty : saveResult.ProfileError.Message));
            }
            return true;
        }

        /// <summary>
        /// Asks for confirmation only under ReplaceExisting and only when at least one planned
        /// output file already exists on disk. Otherwise it returns true without showing a dialog.
        /// </summary>
        private static bool ConfirmReplaceExisting(
            SmartExportRequest request,
            SmartExportPlan plan)
        {
            if (request.OverwritePolicy != SmartExporterOverwritePolicy.ReplaceExisting)
            {
                return true;
            }

            int existing = 0;
            // One case-insensitive set is shared by PDF and DWG paths. Add runs before
            // File.Exists, so each distinct path is checked and counted once. If three sheets
            // share one combined PDF path that already exists, the count is 1.
            HashSet<string> inspectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SmartExportPlanItem item in plan.Items)
            {
                if (!string.IsNullOrWhiteSpace(item.PdfPath)
                    && inspectedPaths.Add(item.PdfPath)
                    && File.Exists(item.PdfPath))
                {
                    existing++;
                }
                if (!string.IsNullOrWhiteSpace(item.DwgPath)
                    && inspectedPaths.Add(item.DwgPath)
                    && File.Exists(item.DwgPath))
                {
                    existing++;
                }
            }
            if (existing == 0)
            {
                return true;
            }

            TaskDialog confirmation = new TaskDialog("ZENTANOR | BRIVOTO Exporter")
            {
                MainInstruction = "Replace " + existing + " existing export file(s)?",
                MainContent =
                    "Each existing file is moved to a temporary backup before export and restored if Revit fails.",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No,
                MainIcon = TaskDialogIcon.TaskDialogIconWarning
            };
            return confirmation.Show() == TaskDialogResult.Yes;
        }

        /// <summary>
        /// The text box changes only when the picker reports that a folder was chosen. The current
        /// text is passed as the starting folder.
        /// </summary>
        private void BrowseForFolder()
        {
            string selectedPath;
            if (ExplorerFolderPicker.TrySelectFolder(this, this.outputFolderTextBox.Text, out selectedPath))
            {
                this.outputFolderTextBox.Text = selectedPath;
            }
        }

        /// <summary>
        /// Creates a PDF for one sheet with the selected preset and PDF setup, then opens it in the
        /// PDF viewer. Nothing happens while a preview or an execution is running.
        /// </summary>
        private void PreviewPdf()
        {
            if (!RunInRevitContext(PreviewPdf))
            {
                return;
            }
            if (this.pdfPreviewInProgress || this.executionInProgress)
            {
                return;
            }

            // Sheet choice falls back in order: the grid's current row, the first checked
            // printable sheet, then any printable sheet. If none is found, a report is shown
            // instead.
            SheetExportItem selected = this.sheetGrid.CurrentRow == null
                ? null
                : this.sheetGrid.CurrentRow.Tag as SheetExportItem;
            if (selected == null)
            {
                selected = this.sheets.FirstOrDefault(item => item.IsChecked && item.CanBePrinted);
            }
            if (selected == null)
            {
                selected = this.sheets.FirstOrDefault(item => item.CanBePrinted);
            }
            if (selected == null)
            {
                ZalnetraUi.ShowReport(
                    this,
                    "BRIVOTO PDF Pro",
                    "Preview Unavailable",
                    "Collect at least one printable Sheet before creating a PDF preview.");
                return;
            }

            // The flag and disabled button block re-entry while the preview is created; the
            // finally block resets the flag. It re-enables the button under the same conditions
            // RefreshPreview uses and keeps the wait cursor only while an execution is running.
            this.pdfPreviewInProgress = true;
            this.pdfPreviewButton.Enabled = false;
            this.UseWaitCursor = true;
            try
            {
                ViewSheet sheet = this.document.GetElement(selected.SheetId) as ViewSheet;
                BrivotoPdfPreviewResult preview = BrivotoPdfPreviewService.Create(
                    this.document,
                    sheet,
                    this.pdfPresetComboBox.SelectedItem as string,
                    this.currentPdfSetup == null ? null : this.currentPdfSetup.Clone());
                // The PDF path is passed as a one-element array together with the current theme
                // flag.
                Zalnetra.PdfPro.BrivotoPdfProLauncher.Open(new[] { preview.PdfPath }, "preview", ZalnetraUi.IsLightTheme);
                this.statusLabel.Text = "Exact PDF preview created for " + selected.SheetNumber + ".";
                this.statusLabel.ForeColor = ZalnetraUi.Positive;
            }
            catch (Exception exception)
            {
                ZalnetraUi.ShowReport(
                    this,
                    "BRIVOTO PDF Pro",
                    "Preview Could Not Be Created",
                    exception.Message);
            }
            finally
            {
                this.pdfPreviewInProgress = false;
                this.pdfPreviewButton.Enabled = RevitExportCompatibility.SupportsPdfExport(this.document)
                    && this.sheets.Count > 0 && !this.executionInProgress;
                this.UseWaitCursor = this.executionInProgress;
            }
        }

        /// <summary>
        /// Builds a naming-token catalog from the checked sheets, records how long that took, and
        /// opens the naming dialog. When the dialog returns OK, its template is applied and a
        /// preview is scheduled.
        /// </summary>
        private void SetNamingSystem()
        {
            if (!RunInRevitContext(SetNamingSystem))
            {
                return;
            }

            List<ElementId> catalogIds = this.sheets
                .Where(item => item.IsChecked)
                .Select(item => item.SheetId)
                .ToList();
            // With no checked sheets, the catalog is built from the document's representative
            // sheet. The flag on the catalog is set only when such a sheet was actually added, so
            // an empty list leaves it false.
            bool usesRepresentativeSheet = catalogIds.Count == 0;
            if (usesRepresentativeSheet)
            {
                ViewSheet representative = this.documentCache.GetRepresentativeSheet();
                if (representative != null)
                {
                    catalogIds.Add(representative.Id);
                }
            }
            Stopwatch stopwatch = Stopwatch.StartNew();
            NamingTokenCatalog catalog = new NamingTokenCatalogService()
                .Build(this.document, catalogIds, this.documentCache);
            catalog.UsesRepresentativeSheetBecauseNoneSelected = usesRepresentativeSheet
                && catalogIds.Count > 0;
            stopwatch.Stop();
            this.namingCatalogMilliseconds = stopwatch.ElapsedMilliseconds;
            RecordPerformance("naming", this.sheets.Count, this.namingCatalogMilliseconds, this.namingCatalogMilliseconds);
            this.statusLabel.Text = BuildPerformanceSummary();

            using (NamingSystemForm dialog = new NamingSystemForm(
                this.document,
                catalogIds,
                catalog,
                this.documentCache,
                this.namingTemplate))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SetNamingTemplate(dialog.NamingTemplate);
                    SchedulePreview();
                }
            }
        }

        /// <summary>
        /// Opens the PDF setup editor for the selected preset and current setup. On OK, it stores a
        /// Clone of the result, or null. It then rebuilds the workflow PDF fields, refreshes the
        /// button text and schedules a preview.
        /// </summary>
        private void EditPdfSetup()
        {
            if (!RunInRevitContext(EditPdfSetup))
            {
                return;
            }

            string selectedPreset = this.pdfPresetComboBox.SelectedItem as string;
            using (PdfSetupEditorForm dialog = new PdfSetupEditorForm(
                this.document,
                selectedPreset,
                this.currentPdfSetup))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.currentPdfSetup = dialog.PdfSetup == null
                        ? null
                        : dialog.PdfSetup.Clone();
                    // Clearing workflowFieldsBuilt first makes LoadWorkflowPdfFields fill the
                    // fields again from the new setup.
                    this.workflowFieldsBuilt = false;
                    LoadWorkflowPdfFields();
                    UpdatePdfSetupButtonText();
                    SchedulePreview();
                }
            }
        }

        /// <summary>
        /// Drops the custom PDF setup when its base preset no longer matches the selected preset.
        /// The comparison ignores case and treats null as empty. During initialization only the
        /// button text is refreshed, so a restored setup is kept.
        /// </summary>
        private void ResetPdfSetupWhenPresetChanges()
        {
            if (this.initializing)
            {
                UpdatePdfSetupButtonText();
                return;
            }

            string selectedPreset = this.pdfPresetComboBox.SelectedItem as string;
            if (this.currentPdfSetup != null
                && !string.Equals(
                    this.currentPdfSetup.BasePresetName ?? string.Empty,
                    selectedPreset ?? string.Empty,
                    StringComparison.CurrentCultureIgnoreCase))
            {
                this.currentPdfSetup = null;
            }
            UpdatePdfSetupButtonText();
        }

        /// <summary>
        /// The asterisk marks that an enabled custom PDF setup is in use.
        /// </summary>
        private void UpdatePdfSetupButtonText()
        {
            if (this.editPdfSetupButton == null)
            {
                return;
            }
            this.editPdfSetupButton.Text = this.currentPdfSetup != null
                && this.currentPdfSetup.Enabled
                    ? "Edit PDF Setup *"
                    : "Edit PDF Setup...";
        }

        /// <summary>
        /// Captures the form's inputs for persistence, using the same request BuildRequest makes.
        /// </summary>
        private SmartExporterSessionState BuildSessionState()
        {
            SmartExportRequest request = BuildRequest();
            SheetSetChoice selectedSet = GetSelectedSheetSet();
            // Format and preset values come from the controls only after the user has touched
            // them; otherwise the restored values are written back unchanged. Before sheets are
            // collected, the pending selection is copied, or null is kept, so the saved selection
            // is not lost.
            return new SmartExporterSessionState
            {
                OutputFolder = request.OutputFolder,
                NamingTemplate = request.NamingTemplate,
                ExportPdf = this.exportFormatTouched ? request.ExportPdf : this.restoredExportPdf,
                ExportDwg = this.exportFormatTouched ? request.ExportDwg : this.restoredExportDwg,
                PdfPresetName = this.pdfPresetTouched ? request.PdfPresetName : this.restoredPdfPresetName,
                DwgPresetName = this.dwgPresetTouched ? request.DwgPresetName : this.restoredDwgPresetName,
                KeepDwgPcpFiles = request.KeepDwgPcpFiles,
                OverwritePolicy = request.OverwritePolicy,
                PdfSetup = request.PdfSetup == null ? null : request.PdfSetup.Clone(),
                SheetSetName = selectedSet == null || selectedSet.IsManual ? string.Empty : selectedSet.Name,
                UseFormatSubfolders = request.UseFormatSubfolders,
                PdfOutputMode = request.PdfOutputMode,
                CombinedPdfFileName = request.CombinedPdfFileName,
                SelectedSheetUniqueIds = this.sheetsCollected
                    ? this.sheets.Where(item => item.IsChecked)
                        .Select(item => item.UniqueId)
                        .Where(uniqueId => !string.IsNullOrWhiteSpace(uniqueId))
                        .ToList()
                    : (this.pendingSelectedSheetUniqueIds == null
                        ? null
                        : new List<string>(this.pendingSelectedSheetUniqueIds)),
                SearchText = this.searchTextBox == null ? string.Empty : this.searchTextBox.Text,
                SheetFilterParameter = this.sheetFilterParameterComboBox == null || this.sheetFilterParameterComboBox.SelectedIndex <= 0
                    ? string.Empty : this.sheetFilterParameterComboBox.Text,
                SheetFilterOperator = this.sheetFilterOperatorComboBox == null
                    ? "Contains" : this.sheetFilterOperatorComboBox.Text,
                SheetFilterValue = this.sheetFilterValueTextBox == null
                    ? string.Empty : this.sheetFilterValueTextBox.Text,
                VisibleSheetParameterColumns = new List<string>(this.visibleSheetParameterColumns),
                SheetSortColumn = this.sheetSortColumn,
                SheetSortAscending = this.sheetSortAscending,
                ActiveProfilePath = this.activeProfilePath
            };
        }

        /// <summary>
        /// Opens the DWG export setup session. When the session ends, its callback passes the
        /// earlier preset choice and preset names to CompleteDwgSetup along with any error.
        /// </summary>
        private void EditDwgSetup()
        {
            if (!RunInRevitContext(EditDwgSetup))
            {
                return;
            }
            // A session that is still open, or a running execution, blocks a second session.
            if (dwgSetupSession != null || executionInProgress)
            {
                return;
            }
            var selected = dwgPresetComboBox.SelectedItem as string;
            // The preset names are captured before the session opens so CompleteDwgSetup has the
            // list from before setup to work with.
            var previousNames = dwgPresetComboBox.Items.Cast<string>().ToArray();
            dwgSetupSession = new SmartExporterDwgSetupSession(
                new Autodesk.Revit.UI.UIApplication(document.Application), document, error =>
                {
                    CompleteDwgSetup(selected, previousNames, error);
                });
            try
            {
                // Execution is marked as in progress before Open so other commands stay blocked
                // while the setup runs. A top-level form is then hidden.
                SetExecutionInProgress(true);
                dwgSetupSession.Open();
                if (TopLevel)
                {
                    Hide();
                }
            }
            catch (Exception exception)
            {
                // If Open throws, cleanup goes through the same completion path as a normal close,
                // with the exception passed as the error.
                CompleteDwgSetup(selected, previousNames, exception);
            }
        }
    }
}
