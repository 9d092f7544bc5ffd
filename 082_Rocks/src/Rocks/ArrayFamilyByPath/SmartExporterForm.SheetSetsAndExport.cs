/*
 * Manages the exporter form's Revit sheet sets, its live export preview and the steps that prepare
 * an export. Loading a sheet set rewrites which sheet items are checked. While that happens, a
 * flag keeps MarkSheetSetDirty from reacting. Dirty tracking and UpdateSheetSetButtons then keep
 * the buttons and labels in step with the selection. SchedulePreview debounces changes into
 * RefreshPreview, which asks exportCore for a plan and writes the planned file names and issues
 * into grid columns 3 to 5. AcceptRequest and RequestHandoff both pass through TryPrepareExport:
 * it validates the full plan, confirms any overwrites, stores Request and saves the session state
 * before the request leaves the form.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Applies a stored set to the checklist. Every sheet item is checked exactly when its id
        /// is in the loaded set, so the set replaces the current selection rather than adding to
        /// it. On any exception the message is reported and the sheet-set list is refreshed with an
        /// empty name.
        /// </summary>
        private void LoadSheetSet(SheetSetChoice choice)
        {
            try
            {
                var result = sheetSetService.Load(document, choice.Id);
                var ids = new HashSet<ElementId>(result.SheetIds);
                // While this flag is set, MarkSheetSetDirty returns early, so the programmatic
                // checkbox changes cannot mark the set that was just loaded as modified. The
                // finally clears the flag even if RebuildSheetGrid throws.
                updatingSheetSetSelection = true;
                try
                {
                    foreach (var item in sheets)
                        item.IsChecked = ids.Contains(item.SheetId);
                    RebuildSheetGrid(true);
                }
                finally { updatingSheetSetSelection = false; }

                // Cleared only after the flag is released, because the checked sheets now match
                // the set by construction.
                sheetSetDirty = false;
                UpdateSheetSetButtons();
                // This overwrites the label text that UpdateSheetSetButtons has just written.
                // Example: 12 sheets and 3 other views give "12 sheet(s) · 3 ignored"; with no
                // other views the text is just "12 sheet(s)".
                sheetSetStatusLabel.Text = result.SheetIds.Count + " sheet(s)" +
                    (result.OtherViewCount > 0 ? " · " + result.OtherViewCount + " ignored" : string.Empty);
                statusLabel.Text = choice.Name + " loaded: " + result.SheetIds.Count + " sheet(s)." +
                    (result.OtherViewCount > 0 ? " " + result.OtherViewCount + " non-sheet view(s) ignored." : string.Empty);
                statusLabel.ForeColor = result.SheetIds.Count > 0 ? ZalnetraUi.Positive : ZalnetraUi.TextMuted;
                // The checked sheets changed, so names and issues are recomputed through the
                // debounced preview.
                SchedulePreview();
            }
            catch (Exception ex)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Set Not Loaded", ex.Message);
                RefreshSheetSets(string.Empty, false);
            }
        }

        /// <summary>
        /// Recomputes whether the checked sheets differ from the selected stored set. As with the
        /// other handlers here, a false result from RunInRevitContext means the method was handed
        /// over as a delegate, so this call stops.
        /// </summary>
        private void MarkSheetSetDirty()
        {
            if (!RunInRevitContext(MarkSheetSetDirty))
                return;
            // The null check covers calls that arrive before the combo box exists.
            if (updatingSheetSetSelection || sheetSetComboBox == null)
                return;

            var choice = GetSelectedSheetSet();
            // A custom selection has no stored set to differ from, so it is never dirty.
            if (choice == null || choice.IsManual)
            {
                sheetSetDirty = false;
            }
            else
            {
                // If the comparison throws, the selection is treated as modified, which keeps the
                // Update button enabled when sheets are checked.
                try { sheetSetDirty = !sheetSetService.MatchesSheetSelection(document, choice.Id, GetCheckedSheetIds()); }
                catch { sheetSetDirty = true; }
            }
            UpdateSheetSetButtons();
        }

        /// <summary>
        /// Only a managed set, one that is neither manual nor automatic, can be updated, renamed or
        /// deleted. Update also needs at least one checked sheet and the dirty flag. Save As needs
        /// only a checked sheet.
        /// </summary>
        private void UpdateSheetSetButtons()
        {
            if (updateSheetSetButton == null)
                return;

            var choice = GetSelectedSheetSet();
            bool managedSet = choice != null && !choice.IsManual && !choice.IsAutomatic;
            bool hasCheckedSheets = sheets.Exists(item => item.IsChecked);
            updateSheetSetButton.Enabled = managedSet && hasCheckedSheets && sheetSetDirty;
            // The asterisk shows the dirty state even when the button is disabled, for example
            // when no sheets are checked.
            updateSheetSetButton.Text = sheetSetDirty ? "Update *" : "Update";
            saveSheetSetAsButton.Enabled = hasCheckedSheets;
            renameSheetSetButton.Enabled = managedSet;
            deleteSheetSetButton.Enabled = managedSet;

            // The branches are tested in this order. Example: an automatic set whose dirty flag is
            // true still shows "Automatic · load only".
            if (choice == null || choice.IsManual)
                sheetSetStatusLabel.Text = "Custom selection";
            else if (choice.IsAutomatic)
                sheetSetStatusLabel.Text = "Automatic · load only";
            else if (sheetSetDirty)
                sheetSetStatusLabel.Text = "Modified · save/update";
            else
                sheetSetStatusLabel.Text = "Saved set";
        }

        /// <summary>
        /// Example of the suggested name: a stored set named "Level 1" suggests "Level 1 Copy",
        /// while a custom selection suggests the fixed default. Cancelling the dialog changes
        /// nothing.
        /// </summary>
        private void SaveCurrentSheetsAsSet()
        {
            if (!RunInRevitContext(SaveCurrentSheetsAsSet))
                return;

            var current = GetSelectedSheetSet();
            string suggested = current == null || current.IsManual ? "ZENTANOR Export Set" : current.Name + " Copy";
            using (var form = new SheetSetNameForm("Save Sheet Set As",
                "Save the currently checked sheets as a Revit sheet set:", suggested, "Save As"))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    var saved = sheetSetService.SaveAs(document, form.SheetSetName, GetCheckedSheetIds());
                    // The new set is reselected by the name the service returns. If the service
                    // returns null, the typed name is used instead.
                    RefreshSheetSets(saved == null ? form.SheetSetName : saved.Name, true);
                    statusLabel.Text = "Sheet set saved in the Revit project. Save or Sync the RVT to retain it.";
                    statusLabel.ForeColor = ZalnetraUi.Positive;
                }
                catch (Exception ex)
                {
                    ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Set Not Saved", ex.Message);
                }
            }
        }

        /// <summary>
        /// Overwrites the selected stored set with the checked sheets. With no selection or a
        /// custom selection it does nothing.
        /// </summary>
        private void UpdateSelectedSheetSet()
        {
            if (!RunInRevitContext(UpdateSelectedSheetSet))
                return;

            var current = GetSelectedSheetSet();
            if (current == null || current.IsManual)
                return;

            try
            {
                sheetSetService.Update(document, current.Id, GetCheckedSheetIds());
                // The name is read from the choice before the list is refreshed. It is then used
                // both to reselect the set and in the status text.
                string name = current.Name;
                RefreshSheetSets(name, true);
                statusLabel.Text = "Sheet set '" + name + "' updated. Save or Sync the RVT to retain it.";
                statusLabel.ForeColor = ZalnetraUi.Positive;
            }
            catch (Exception ex)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Set Not Updated", ex.Message);
            }
        }

        private void RenameSelectedSheetSet()
        {
            if (!RunInRevitContext(RenameSelectedSheetSet))
                return;

            var current = GetSelectedSheetSet();
            if (current == null || current.IsManual)
                return;

            // The dialog is pre-filled with the current name. After a successful rename the list
            // is reselected by the new name.
            using (var form = new SheetSetNameForm("Rename Sheet Set", "Enter the new Revit sheet-set name:", current.Name, "Rename"))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    sheetSetService.Rename(document, current.Id, form.SheetSetName);
                    RefreshSheetSets(form.SheetSetName, true);
                    statusLabel.Text = "Sheet set renamed. Save or Sync the RVT to retain it.";
                    statusLabel.ForeColor = ZalnetraUi.Positive;
                }
                catch (Exception ex)
                {
                    ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Set Not Renamed", ex.Message);
                }
            }
        }

        private void DeleteSelectedSheetSet()
        {
            if (!RunInRevitContext(DeleteSelectedSheetSet))
                return;

            var current = GetSelectedSheetSet();
            if (current == null || current.IsManual)
                return;

            // The dialog defaults to No, so only an explicit Yes reaches the delete.
            var dialog = new Autodesk.Revit.UI.TaskDialog("ZENTANOR | BRIVOTO Exporter")
            {
                MainInstruction = "Delete Revit sheet set '" + current.Name + "'?",
                MainContent = "The checked sheets remain selected in BRIVOTO Exporter. Save or Sync the RVT after deletion.",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No,
                MainIcon = Autodesk.Revit.UI.TaskDialogIcon.TaskDialogIconWarning
            };
            if (dialog.Show() != TaskDialogResult.Yes)
                return;

            try
            {
                sheetSetService.Delete(document, current.Id);
                // An empty name is passed, the same refresh call used when a load fails.
                RefreshSheetSets(string.Empty, false);
                statusLabel.Text = "Sheet set deleted. Current sheets remain as a custom selection.";
                statusLabel.ForeColor = ZalnetraUi.Positive;
            }
            catch (Exception ex)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Set Not Deleted", ex.Message);
            }
        }

        /// <summary>
        /// Returns the ids in the order of the sheets list. Save As, Update and the dirty
        /// comparison all use this list.
        /// </summary>
        private List<ElementId> GetCheckedSheetIds()
        {
            return sheets.Where(item => item.IsChecked).Select(item => item.SheetId).ToList();
        }

        private SheetSetChoice GetSelectedSheetSet()
        {
            // Returns null when the combo box is missing or its item is not a SheetSetChoice.
            return sheetSetComboBox == null ? null : sheetSetComboBox.SelectedItem as SheetSetChoice;
        }

        /// <summary>
        /// Stopping and starting the timer delays the preview until a full interval passes without
        /// another call. settingsGeneration counts only changes made after initialization.
        /// TryPrepareExport later passes it to ApplySettingsSaveResult.
        /// </summary>
        private void SchedulePreview()
        {
            if (previewTimer == null)
                return;
            previewTimer.Stop();
            previewTimer.Start();
            if (!initializing)
                settingsGeneration++;
            if (settingsTimer != null)
            {
                settingsTimer.Stop();
                settingsTimer.Start();
            }
        }

        private void RefreshPreview()
        {
            // No preview runs while the form is closing, persisting on close, or executing an
            // export.
            if (lifecycleClosing || closePersistencePending || executionInProgress)
                return;

            // Before the sheets are collected there is no plan, so export stays disabled. The
            // loading text is written only when no collection is running.
            if (!sheetsCollected)
            {
                requestReady = false;
                exportButton.Enabled = false;
                if (!sheetCollectionInProgress)
                {
                    statusLabel.Text = "Loading Sheets...";
                    statusLabel.ForeColor = ZalnetraUi.TextMuted;
                }
                return;
            }

            // All Revit queries must happen inside the Revit context; a request
            // that is already pending is not queued twice.
            if (!insideRevitContext && revitDispatcher != null && !initializing)
            {
                if (previewRequestPending)
                    return;
                previewRequestPending = true;
                Action requestPreview = null;
                requestPreview = () =>
                {
                    // The pending flag is cleared before re-entering, so later changes can queue
                    // another request.
                    previewRequestPending = false;
                    RefreshPreview();
                };
                if (!RunInRevitContext(requestPreview))
                    return;
            }

            // This local Stopwatch hides the previewTimer field inside this method. It only
            // measures how long the preview takes.
            var previewTimer = Stopwatch.StartNew();
            // On workflow page index 2, or when there is no workflow, the full request gets a
            // fully validated plan. Other pages use the grid-limited request and a metadata-only
            // plan.
            var previewRequest = workflow != null && workflow.Pages.SelectedIndex == 2
                ? BuildRequest() : BuildPreviewRequest();
            bool fullValidation = workflow == null || workflow.Pages.SelectedIndex == 2;
            SmartExportPlan plan;
            if (fullValidation)
            {
                plan = exportCore.BuildPlan(document, previewRequest, false);
            }
            else
            {
                // Only this local request is forced to SkipExisting. The user's overwrite choice
                // in the combo box is not changed.
                previewRequest.OverwritePolicy = SmartExporterOverwritePolicy.SkipExisting;
                plan = exportCore.BuildMetadataOnlyPlan(document, previewRequest);
            }
            // Plan items without a sheet are dropped. If a sheet appears more than once, its first
            // item wins.
            var byId = plan.Items.Where(item => item.Sheet != null)
                .GroupBy(item => item.Sheet.Id).ToDictionary(group => group.Key, group => group.First());

            updatingGrid = true;
            try
            {
                foreach (DataGridViewRow row in sheetGrid.Rows)
                {
                    SheetExportItem item = row.Tag as SheetExportItem;
                    if (item == null)
                        continue;

                    // For unchecked rows the name columns 3 and 4 are cleared. Column 5 shows "Not
                    // printable" only for sheets that cannot print.
                    if (!item.IsChecked)
                    {
                        item.PreviewName = string.Empty;
                        item.PreviewStatus = item.CanBePrinted ? string.Empty : "Not printable";
                        row.Cells[3].Value = string.Empty;
                        row.Cells[4].Value = string.Empty;
                        row.Cells[5].Value = item.PreviewStatus;
                        continue;
                    }

                    SmartExportPlanItem planned;
                    byId.TryGetValue(item.SheetId, out planned);
                    // A checked row with no plan item gets only the status text. Its name columns
                    // and PreviewName keep their previous values.
                    if (planned == null)
                    {
                        row.Cells[5].Value = "Sheet unavailable";
                        continue;
                    }

                    // Column 3 shows the PDF name when PDF is exported, otherwise the DWG name.
                    // Column 4 shows the DWG name only for DWG exports. Example: a DWG-only export
                    // shows the same DWG name in both columns.
                    item.PreviewName = previewRequest.ExportPdf
                        ? GetPreviewFileName(planned.PdfPath) : GetPreviewFileName(planned.DwgPath);
                    row.Cells[3].Value = item.PreviewName;
                    row.Cells[4].Value = previewRequest.ExportDwg ? GetPreviewFileName(planned.DwgPath) : string.Empty;
                    // The issue with the highest severity supplies the status text. With no issues
                    // the row reads "Ready", and HasErrors alone decides whether the row turns
                    // red.
                    var issue = planned.Issues.OrderByDescending(value => value.Severity).FirstOrDefault();
                    item.PreviewStatus = issue == null ? "Ready" : issue.Message;
                    row.Cells[5].Value = item.PreviewStatus;
                    row.DefaultCellStyle.ForeColor = planned.HasErrors ? ZalnetraUi.Danger : ZalnetraUi.TextPrimary;
                }
            }
            finally { updatingGrid = false; }

            int selected = sheets.Count(item => item.IsChecked);
            int planErrorCount = plan.AllIssues().Count(issue => issue.Severity == ExportIssueSeverity.Error);
            previewTimer.Stop();
            previewMilliseconds = previewTimer.ElapsedMilliseconds;
            RecordPerformance("preview", previewRequest.SheetIds.Count, previewMilliseconds, previewMilliseconds);
            if (planErrorCount > 0)
            {
                string firstError = plan.AllIssues().Where(issue => issue.Severity == ExportIssueSeverity.Error)
                    .Select(issue => issue.Message).FirstOrDefault();
                // Example: three errors whose first message is M give "Needs attention: M (and 2
                // more)". A blank first message is replaced with generic text.
                statusLabel.Text = "Needs attention: " + (string.IsNullOrWhiteSpace(firstError) ? "Review the export settings." : firstError) +
                    (planErrorCount > 1 ? " (and " + (planErrorCount - 1) + " more)" : string.Empty);
                statusLabel.ForeColor = ZalnetraUi.Danger;
            }
            else
            {
                statusLabel.Text = selected > 0 ? "Ready" : "No sheets selected";
                statusLabel.ForeColor = selected > 0 ? ZalnetraUi.Positive : ZalnetraUi.TextMuted;
            }

            // Readiness depends only on having checked sheets. Plan errors leave Export enabled;
            // TryPrepareExport stops the export and lists them.
            requestReady = selected > 0;
            UpdateWorkflowPlan(previewRequest, plan, selected);
            exportButton.Enabled = requestReady && !executionInProgress;
            // The PDF preview needs PDF support and at least one sheet, checked or not. It is also
            // blocked during an export or another preview.
            pdfPreviewButton.Enabled = (RevitExportCompatibility.SupportsPdfExport(document) &&
                sheets.Count > 0 && !executionInProgress && !pdfPreviewInProgress);
        }

        /// <summary>
        /// Builds a new request from the current control values. Null folder text becomes empty.
        /// When no format is selected, both the PDF and DWG flags are false. PdfSetup gets Clone()
        /// of the current setup, or null.
        /// </summary>
        private SmartExportRequest BuildRequest()
        {
            var request = new SmartExportRequest();
            request.OutputFolder = (outputFolderTextBox.Text ?? string.Empty).Trim();
            request.NamingTemplate = namingTemplate;
            var selectedFormat = exportFormatComboBox.SelectedItem as ExportFormatChoice;
            request.ExportPdf = selectedFormat != null && selectedFormat.ExportPdf;
            request.ExportDwg = selectedFormat != null && selectedFormat.ExportDwg;
            request.PdfPresetName = pdfPresetComboBox.SelectedItem as string;
            request.PdfSetup = currentPdfSetup == null ? null : currentPdfSetup.Clone();
            request.DwgPresetName = dwgPresetComboBox.SelectedItem as string;
            request.KeepDwgPcpFiles = keepDwgPcpFilesCheckBox.Checked;
            request.UseFormatSubfolders = formatSubfoldersCheckBox.Checked;
            // Index 1 means one combined PDF. Any other index, including -1 for no selection,
            // means separate files.
            request.PdfOutputMode = pdfOutputModeComboBox.SelectedIndex == 1
                ? SmartExporterPdfOutputMode.Combined : SmartExporterPdfOutputMode.Separate;
            request.CombinedPdfFileName = (combinedPdfFileNameTextBox.Text ?? string.Empty).Trim();
            request.OverwritePolicy = IndexToPolicy(overwritePolicyComboBox.SelectedIndex);

            foreach (SheetExportItem item in sheets)
                if (item.IsChecked) request.SheetIds.Add(item.SheetId);
            return request;
        }

        /// <summary>
        /// Keeps the same settings but narrows the sheets to checked items that are also grid rows.
        /// The order still follows the sheets list.
        /// </summary>
        private SmartExportRequest BuildPreviewRequest()
        {
            SmartExportRequest request = BuildRequest();
            var planned = new HashSet<ElementId>(sheetGrid.Rows.Cast<DataGridViewRow>()
                .Select(row => row.Tag as SheetExportItem)
                .Where(item => item != null && item.IsChecked)
                .Select(item => item.SheetId));
            request.SheetIds.Clear();
            foreach (SheetExportItem item in sheets)
                if (item.IsChecked && planned.Contains(item.SheetId)) request.SheetIds.Add(item.SheetId);
            return request;
        }

        private void AcceptRequest()
        {
            if (!RunInRevitContext(AcceptRequest))
                return;

            SmartExportRequest request;
            SmartExportPlan plan;
            if (!TryPrepareExport(out request, out plan))
                return;

            // Copying the event to a local means the null check and the call use the same delegate
            // list.
            var handler = ExportRequested;
            if (handler != null)
                handler(request);
        }

        // Render the current request into a
        // ZENTANOR-Together Controller handoff request.
        private void RequestHandoff()
        {
            // Returns at once while a handoff or an export is running, or when no receiver is
            // registered.
            if (handoffPending || executionInProgress)
                return;
            ZENTANOR.Contracts.ExportHandoff.IExportHandoffReceiver receiver =
                SmartExporterHandoffModule.Receiver;
            if (receiver == null)
                return;

            // The button stays disabled until the finally below, which also runs when
            // TryPrepareExport returns false. That finally re-enables it only if no export is
            // running and a receiver still exists.
            handoffPending = true;
            togetherButton.Enabled = false;
            Action buildAndRender = () =>
            {
                try
                {
                    SmartExportRequest request;
                    SmartExportPlan plan;
                    if (!TryPrepareExport(out request, out plan))
                        return;
                    // The frozen handoff has its local output paths validated before the receiver
                    // is shown it. Any exception along the way is reported and leaves the form
                    // unchanged.
                    var handoff = SmartExporterHandoffAdapter.Freeze(
                        document, request, plan, BuildSessionState());
                    SmartExporterHandoffAdapter.ValidateLocalOutputPaths(handoff);
                    receiver.AcceptAndShow(handoff);
                    statusLabel.Text = "Request sent to Together. " +
                        "Review and start execution in the Control Panel.";
                }
                catch (Exception ex)
                {
                    ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Together Handoff", ex.Message);
                }
                finally
                {
                    handoffPending = false;
                    togetherButton.Enabled = !executionInProgress &&
                        SmartExporterHandoffModule.Receiver != null;
                }
            };
            // When RunInRevitContext returns true, the work runs right here instead of being
            // deferred.
            if (RunInRevitContext(buildAndRender))
                buildAndRender();
        }

        private bool TryPrepareExport(out SmartExportRequest request, out SmartExportPlan plan)
        {
            // Here previewTimer is the field, so a preview that is waiting cannot fire during
            // preparation. The plan is built with true, unlike the preview's false.
            previewTimer.Stop();
            request = BuildRequest();
            plan = exportCore.BuildPlan(document, request, true);
            if (plan.HasErrors)
            {
                // Error messages are deduplicated case-insensitively, capped at 12, and shown one
                // per line with a "- " prefix. RefreshPreview then shows the issues in the grid.
                List<string> errors = plan.AllIssues()
                    .Where(issue => issue.Severity == ExportIssueSeverity.Error)
                    .Select(issue => issue.Message).Distinct(StringComparer.CurrentCultureIgnoreCase).Take(12).ToList();
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Export Cannot Start",
                    "Export cannot start:" + Environment.NewLine + Environment.NewLine +
                    string.Join(Environment.NewLine, errors.Select(error => "- " + error).ToArray()));
                RefreshPreview();
                return false;
            }

            // Ask only after the complete plan validates.
            if (!ConfirmReplaceExisting(request, plan))
                return false;

            // Request is stored before the session state is saved. The method returns true even
            // when the project or profile save fails, in which case the user only sees a warning.
            Request = request;
            SmartExporterSettingsSaveResult saveResult = SmartExporterSessionSettings.SaveAuthoritative(
                document, BuildSessionState());
            ApplySettingsSaveResult(saveResult, settingsGeneration);
            if (!saveResult.ProjectSaved)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Project Settings Not Saved",
                    "Export can continue, but the current exporter input was saved only to the local recovery file." +
                    Environment.NewLine + Environment.NewLine +
                    (saveResult.ProjectError == null ? string.Empty : saveResult.ProjectError.Message));
            }
            else if (saveResult.ProfileConflict || (saveResult.ProfileUpdateAttempted &&
                                                    (!saveResult.ProfileSaved || saveResult.ProfileError != null)))
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Supplemental Profile Not Updated",
                    saveResult.ProfileConflict
                        ? "The active shared profile changed externally and was not overwritten. The Revit project state is saved."
                        : "The Revit project state is saved, but the active supplemental profile could not be updated." +
                    Environment.NewLine + Environment.NewLine +
                    (saveResult.ProfileError == null ? string.Empty : saveResult.ProfileError.Message));
            }
            return true;
        }

        /// <summary>
        /// Only the ReplaceExisting policy asks the user; any other policy continues without a
        /// prompt.
        /// </summary>
        private static bool ConfirmReplaceExisting(SmartExportRequest request, SmartExportPlan plan)
        {
            if (request.OverwritePolicy != SmartExporterOverwritePolicy.ReplaceExisting)
                return true;

            int existing = 0;
            // PDF and DWG paths share one case-insensitive set, so a file is counted once.
            // Example: two items with the same existing PDF path, as a combined PDF may produce,
            // count as 1.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SmartExportPlanItem item in plan.Items)
            {
                if (!string.IsNullOrWhiteSpace(item.PdfPath) && seen.Add(item.PdfPath) && File.Exists(item.PdfPath))
                    existing++;
                if (!string.IsNullOrWhiteSpace(item.DwgPath) && seen.Add(item.DwgPath) && File.Exists(item.DwgPath))
                    existing++;
            }
            if (existing == 0)
                return true;

            // The dialog defaults to No, and only Yes lets the export go ahead.
            return new Autodesk.Revit.UI.TaskDialog("ZENTANOR | BRIVOTO Exporter")
            {
                MainInstruction = "Replace " + existing + " existing export file(s)?",
                MainContent = "Each existing file is moved to a temporary backup before export and restored if Revit fails.",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No,
                MainIcon = Autodesk.Revit.UI.TaskDialogIcon.TaskDialogIconWarning
            }.Show() == TaskDialogResult.Yes;
        }

        private void BrowseForFolder()
        {
            string selected;
            // The current folder text is passed as the starting point. The text box changes only
            // when the picker returns true.
            if (ExplorerFolderPicker.TrySelectFolder(this, outputFolderTextBox.Text, out selected))
                outputFolderTextBox.Text = selected;
        }

        private void PreviewPdf()
        {
            if (!RunInRevitContext(PreviewPdf))
                return;
            if (pdfPreviewInProgress || executionInProgress)
                return;

            // The sheet is chosen in this order: the grid's current row, then the first checked
            // printable sheet, then any printable sheet. A current row is used even if it cannot
            // print.
            SheetExportItem item = null;
            if (sheetGrid.CurrentRow != null)
                item = sheetGrid.CurrentRow.Tag as SheetExportItem;
            if (item == null)
                item = sheets.FirstOrDefault(value => value.IsChecked && value.CanBePrinted);
            if (item == null)
                item = sheets.FirstOrDefault(value => value.CanBePrinted);
            if (item == null)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO PDF Pro", "Preview Unavailable",
                    "Collect at least one printable Sheet before creating a PDF preview.");
                return;
            }

            pdfPreviewInProgress = true;
            pdfPreviewButton.Enabled = false;
            // The finally restores the button and keeps the wait cursor only while an export is
            // still running.
            UseWaitCursor = true;
            try
            {
                var sheet = document.GetElement(item.SheetId) as ViewSheet;
                BrivotoPdfPreviewResult preview = BrivotoPdfPreviewService.Create(
                    document, sheet, pdfPresetComboBox.SelectedItem as string,
                    currentPdfSetup == null ? null : currentPdfSetup.Clone());
                Zalnetra.PdfPro.BrivotoPdfProLauncher.Open(new[] { preview.PdfPath }, "preview", ZalnetraUi.IsLightTheme);
                statusLabel.Text = "Exact PDF preview created for " + item.SheetNumber + ".";
                statusLabel.ForeColor = ZalnetraUi.Positive;
            }
            catch (Exception ex)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO PDF Pro", "Preview Could Not Be Created", ex.Message);
            }
            finally
            {
                pdfPreviewInProgress = false;
                pdfPreviewButton.Enabled = RevitExportCompatibility.SupportsPdfExport(document) &&
                    sheets.Count > 0 && !executionInProgress;
                UseWaitCursor = executionInProgress;
            }
        }

        private void SetNamingSystem()
        {
            if (!RunInRevitContext(SetNamingSystem))
                return;

            // With no checked sheets, the cache's representative sheet is used instead. The
            // catalog flag is set only when such a sheet was found.
            List<ElementId> selected = sheets.Where(item => item.IsChecked).Select(item => item.SheetId).ToList();
            bool onlyRepresentative = selected.Count == 0;
            if (onlyRepresentative)
            {
                ViewSheet representative = documentCache.GetRepresentativeSheet();
                if (representative != null)
                    selected.Add(representative.Id);
            }

            var catalogTimer = System.Diagnostics.Stopwatch.StartNew();
            var catalog = new NamingTokenCatalogService().Build(document, selected, documentCache);
            catalog.UsesRepresentativeSheetBecauseNoneSelected = onlyRepresentative && selected.Count > 0;
            catalogTimer.Stop();
            // The catalog build time is recorded against the total sheet count, not the selected
            // count.
            namingCatalogMilliseconds = catalogTimer.ElapsedMilliseconds;
            RecordPerformance("naming", sheets.Count, namingCatalogMilliseconds, namingCatalogMilliseconds);
            statusLabel.Text = BuildPerformanceSummary();
            using (var namingForm = new NamingSystemForm(document, selected, catalog, documentCache, namingTemplate))
            {
                // Only OK applies the edited template and reschedules the preview; cancelling
                // leaves naming unchanged.
                if (namingForm.ShowDialog(this) == DialogResult.OK)
                {
                    SetNamingTemplate(namingForm.NamingTemplate);
                    SchedulePreview();
                }
            }
        }
    }
}
