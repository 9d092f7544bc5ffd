/*
 * Manages Revit sheet sets, the live export preview and the start of an export or a Together
 * handoff for the exporter form. The sheet-set actions read the checked rows in `sheets`, call
 * `sheetSetService`, reload the set combo and report through `statusLabel`. `SchedulePreview`
 * restarts the timers and bumps `settingsGeneration`. `RefreshPreview` builds a request and a
 * plan, writes file names and status into grid columns 3 to 5, and sets which buttons are enabled.
 * `AcceptRequest` and `RequestHandoff` both go through `TryPrepareExport`, which validates the
 * full plan, confirms overwrites, stores `Request` and saves the state from `BuildSessionState`;
 * when `NeedsMixedPlan` is true, the mixed-item paths handle the work instead.
 */
namespace Rocks.ArrayFamilyByPath
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing.Drawing2D;
    using System.Linq;
    using System.Windows.Forms;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using ZENTANOR.Contracts.ExportHandoff;

    internal sealed partial class SmartExporterForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Saves the checked sheets under a new name. The suggested name is "ZENTANOR Export Set"
        /// when no set or the manual choice is selected; otherwise it is the selected name plus "
        /// Copy", so "Level 1" becomes "Level 1 Copy". Cancelling the dialog changes nothing. A
        /// service failure is shown as a report and leaves the status label as it was.
        /// </summary>
        private void SaveCurrentSheetsAsSet()
        {
            // Passes itself to `RunInRevitContext` and continues only when that returns true. On
            // false it returns at once and does nothing further here. The other Revit-bound
            // actions below use the same pattern.
            if (!RunInRevitContext(SaveCurrentSheetsAsSet))
            {
                return;
            }

            SheetSetChoice selected = GetSelectedSheetSet();
            string suggested = selected == null || selected.IsManual
                ? "ZENTANOR Export Set"
                : selected.Name + " Copy";
            using (SheetSetNameForm dialog = new SheetSetNameForm(
                "Save Sheet Set As",
                "Save the currently checked sheets as a Revit sheet set:",
                suggested,
                "Save As"))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    SmartExporterSheetSetInfo saved = sheetSetService.SaveAs(
                        document,
                        dialog.SheetSetName,
                        GetCheckedSheetIds());
                    // Selects the saved set by the name the service returns. If the service
                    // returns null, it falls back to the name typed in the dialog.
                    RefreshSheetSets(saved == null ? dialog.SheetSetName : saved.Name, true);
                    // The change exists only in the open Revit document, so the status tells the
                    // user to save or sync the model.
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
        /// Replaces the membership of the selected Revit sheet set with the currently checked
        /// sheets. With no selection, or the manual choice, it returns silently. An empty checked
        /// list is passed to the service unchanged.
        /// </summary>
        private void UpdateSelectedSheetSet()
        {
            if (!RunInRevitContext(UpdateSelectedSheetSet))
            {
                return;
            }

            SheetSetChoice selected = GetSelectedSheetSet();
            if (selected == null || selected.IsManual)
            {
                return;
            }

            try
            {
                sheetSetService.Update(document, selected.Id, GetCheckedSheetIds());
                string selectedName = selected.Name;
                // Reselects the set by the name captured from the selected choice, so the combo
                // stays on the set just updated.
                RefreshSheetSets(selectedName, true);
                statusLabel.Text = "Sheet set '" + selectedName + "' updated. Save or Sync the RVT to retain it.";
                statusLabel.ForeColor = ZalnetraUi.Positive;
            }
            catch (Exception ex)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Set Not Updated", ex.Message);
            }
        }

        /// <summary>
        /// Renames the selected sheet set, with the dialog pre-filled with its current name. Does
        /// nothing for no selection, the manual choice, or a cancelled dialog.
        /// </summary>
        private void RenameSelectedSheetSet()
        {
            if (!RunInRevitContext(RenameSelectedSheetSet))
            {
                return;
            }

            SheetSetChoice selected = GetSelectedSheetSet();
            if (selected == null || selected.IsManual)
            {
                return;
            }

            using (SheetSetNameForm dialog = new SheetSetNameForm(
                "Rename Sheet Set",
                "Enter the new Revit sheet-set name:",
                selected.Name,
                "Rename"))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    sheetSetService.Rename(document, selected.Id, dialog.SheetSetName);
                    // Reselects the set by its new name, because the old name no longer exists
                    // after the rename.
                    RefreshSheetSets(dialog.SheetSetName, true);
                    statusLabel.Text = "Sheet set renamed. Save or Sync the RVT to retain it.";
                    statusLabel.ForeColor = ZalnetraUi.Positive;
                }
                catch (Exception ex)
                {
                    ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Set Not Renamed", ex.Message);
                }
            }
        }

        /// <summary>
        /// Deletes the selected sheet set after a Revit `TaskDialog` confirmation. The checked
        /// state of the sheets is not touched, so the current selection becomes a custom selection.
        /// </summary>
        private void DeleteSelectedSheetSet()
        {
            if (!RunInRevitContext(DeleteSelectedSheetSet))
            {
                return;
            }

            SheetSetChoice selected = GetSelectedSheetSet();
            if (selected == null || selected.IsManual)
            {
                return;
            }

            TaskDialog confirmation = new TaskDialog("ZENTANOR | BRIVOTO Exporter")
            {
                MainInstruction = "Delete Revit sheet set '" + selected.Name + "'?",
                MainContent = "The checked sheets remain selected in BRIVOTO Exporter. Save or Sync the RVT after deletion.",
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
                sheetSetService.Delete(document, selected.Id);
                // Refreshes the combo with an empty name, so no set is reselected after the
                // deletion.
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
        /// Returns the ids of checked sheets in the order of the `sheets` list. The list is empty
        /// when nothing is checked.
        /// </summary>
        private List<ElementId> GetCheckedSheetIds()
        {
            return sheets
                .Where(item => item.IsChecked)
                .Select(item => item.SheetId)
                .ToList();
        }

        /// <summary>
        /// Returns null both before `sheetSetComboBox` exists and when its selected item is not a
        /// `SheetSetChoice`. Every caller treats null like the manual choice.
        /// </summary>
        private SheetSetChoice GetSelectedSheetSet()
        {
            if (sheetSetComboBox != null)
            {
                return sheetSetComboBox.SelectedItem as SheetSetChoice;
            }

            return null;
        }

        /// <summary>
        /// Debounces preview work. Stopping and restarting `previewTimer` resets its interval, so a
        /// burst of edits leads to one tick after the last edit. If `previewTimer` is not created
        /// yet, the method returns before touching `settingsGeneration` or `settingsTimer`.
        /// </summary>
        private void SchedulePreview()
        {
            if (previewTimer == null)
            {
                return;
            }

            previewTimer.Stop();
            previewTimer.Start();
            // `settingsGeneration` counts user edits only. Changes made while the form is
            // initializing do not bump it. `TryPrepareExport` later passes this value to
            // `ApplySettingsSaveResult`.
            if (!initializing)
            {
                settingsGeneration++;
            }

            if (settingsTimer != null)
            {
                settingsTimer.Stop();
                settingsTimer.Start();
            }
        }

        /// <summary>
        /// Rebuilds the preview grid and status. It exits early, in this order, when the form is
        /// closing or a close save is pending, when an export is running, or when sheets are not
        /// collected yet.
        /// </summary>
        private void RefreshPreview()
        {
            if (lifecycleClosing || closePersistencePending)
            {
                return;
            }

            if (executionInProgress)
            {
                return;
            }

            // Until sheets are collected, no request can be built, so export stays disabled. The
            // "Loading Sheets..." text is written only when no collection is running.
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

            // Outside the Revit context, the refresh is routed through `RunInRevitContext`.
            // `previewRequestPending` makes extra calls return while one dispatched refresh is
            // outstanding. The delegate clears the flag before calling `RefreshPreview` again.
            if (!insideRevitContext && revitDispatcher != null && !initializing)
            {
                if (previewRequestPending)
                {
                    return;
                }

                previewRequestPending = true;
                if (!RunInRevitContext(delegate
                    {
                        previewRequestPending = false;
                        RefreshPreview();
                    }))
                {
                    return;
                }
            }

            // Mixed-item selections use their own preview and skip the sheet grid logic below.
            if (NeedsMixedPlan())
            {
                RefreshMixedPreview();
                return;
            }

            Stopwatch previewWatch = Stopwatch.StartNew();
            // On workflow page index 2, the full request (every checked sheet) is checked with the
            // strict `BuildPlan`. On other pages, only checked sheets that have a grid row are
            // used, with a metadata-only plan. When `workflow` is null, the preview request is
            // still used, but it is validated strictly.
            SmartExportRequest request = workflow != null && workflow.Pages.SelectedIndex == 2
                ? BuildRequest() : BuildPreviewRequest();
            bool strictCoreExportValidation = workflow == null || workflow.Pages.SelectedIndex == 2;
            SmartExportPlan plan;
            if (strictCoreExportValidation)
            {
                plan = exportCore.BuildPlan(document, request, false);
            }
            else
            {
                // This request is a new object from `BuildPreviewRequest`, so forcing
                // `SkipExisting` here does not change the overwrite combo or the request used for
                // export.
                request.OverwritePolicy = SmartExporterOverwritePolicy.SkipExisting;
                plan = exportCore.BuildMetadataOnlyPlan(document, request);
            }

            // Indexes plan items by sheet id for the row loop. Items with no sheet are dropped,
            // and if a sheet appears more than once, its first item wins.
            Dictionary<ElementId, SmartExportPlanItem> byId = plan.Items
                .Where(item => item.Sheet != null)
                .GroupBy(item => item.Sheet.Id)
                .ToDictionary(group => group.Key, group => group.First());
            // `updatingGrid` stays true while cells are written. The `finally` block clears it
            // even if a row throws.
            updatingGrid = true;
            try
            {
                foreach (DataGridViewRow row in sheetGrid.Rows)
                {
                    SheetExportItem item = row.Tag as SheetExportItem;
                    if (item == null)
                    {
                        continue;
                    }

                    // Unchecked rows clear columns 3 and 4. Their status shows "Not printable"
                    // only when the sheet cannot be printed; otherwise it is empty.
                    if (!item.IsChecked)
                    {
                        item.PreviewName = string.Empty;
                        item.PreviewStatus = item.CanBePrinted ? string.Empty : "Not printable";
                        row.Cells[3].Value = string.Empty;
                        row.Cells[4].Value = string.Empty;
                        row.Cells[5].Value = item.PreviewStatus;
                        continue;
                    }

                    // A checked sheet missing from the plan gets only the status text. Its
                    // `PreviewName`, the other cells and the row colour keep their earlier values.
                    if (!byId.TryGetValue(item.SheetId, out SmartExportPlanItem planItem))
                    {
                        row.Cells[5].Value = "Sheet unavailable";
                        continue;
                    }

                    // Column 3 shows the PDF name when PDF is exported, otherwise the DWG name.
                    // Column 4 shows the DWG name only when DWG is also exported. With PDF and DWG
                    // both on, column 3 holds the PDF name and column 4 the DWG name; with DWG
                    // only, both name columns come from `DwgPath` but column 3 alone is filled.
                    item.PreviewName = request.ExportPdf ? GetPreviewFileName(planItem.PdfPath) : GetPreviewFileName(planItem.DwgPath);
                    row.Cells[3].Value = item.PreviewName;
                    row.Cells[4].Value = request.ExportDwg ? GetPreviewFileName(planItem.DwgPath) : string.Empty;
                    // Shows the message of the issue with the largest `Severity` value, or "Ready"
                    // when the item has no issues. The row turns to the danger colour only when
                    // the item has errors.
                    ExportValidationIssue issue = planItem.Issues
                        .OrderByDescending(candidate => candidate.Severity)
                        .FirstOrDefault();
                    item.PreviewStatus = issue == null ? "Ready" : issue.Message;
                    row.Cells[5].Value = item.PreviewStatus;
                    row.DefaultCellStyle.ForeColor = planItem.HasErrors ? ZalnetraUi.Danger : ZalnetraUi.TextPrimary;
                }
            }
            finally
            {
                updatingGrid = false;
            }

            int checkedCount = sheets.Count(item => item.IsChecked);
            int errorCount = plan.AllIssues().Count(issue => issue.Severity == ExportIssueSeverity.Error);
            previewWatch.Stop();
            previewMilliseconds = previewWatch.ElapsedMilliseconds;
            // The timing is recorded against the number of sheets in the request, which on preview
            // pages can be fewer than the checked count.
            RecordPerformance("preview", request.SheetIds.Count, previewMilliseconds, previewMilliseconds);
            // With three errors, the status reads "Needs attention: " plus the first error message
            // and " (and 2 more)". A blank first message is replaced by a generic prompt.
            if (errorCount > 0)
            {
                string firstError = plan.AllIssues()
                    .Where(issue => issue.Severity == ExportIssueSeverity.Error)
                    .Select(issue => issue.Message)
                    .FirstOrDefault();
                statusLabel.Text = "Needs attention: "
                    + (string.IsNullOrWhiteSpace(firstError) ? "Review the export settings." : firstError)
                    + (errorCount > 1 ? " (and " + (errorCount - 1) + " more)" : string.Empty);
                statusLabel.ForeColor = ZalnetraUi.Danger;
            }
            else
            {
                statusLabel.Text = checkedCount > 0 ? "Ready" : "No sheets selected";
                statusLabel.ForeColor = checkedCount > 0 ? ZalnetraUi.Positive : ZalnetraUi.TextMuted;
            }

            // Readiness depends only on at least one sheet being checked. Export stays enabled
            // even when the plan has errors; `TryPrepareExport` then rebuilds the plan and blocks
            // the export.
            requestReady = checkedCount > 0;
            UpdateWorkflowPlan(request, plan, checkedCount);
            exportButton.Enabled = requestReady && !executionInProgress;
            // PDF preview needs PDF export support in this Revit document, at least one collected
            // sheet, and no export or preview already running.
            pdfPreviewButton.Enabled = RevitExportCompatibility.SupportsPdfExport(document)
                && sheets.Count > 0
                && !executionInProgress
                && !pdfPreviewInProgress;
            // The Together button is managed here only for a browser selection that does not need
            // the mixed plan. It also needs an available handoff receiver and no handoff in
            // flight.
            if (browserSelection != null && !NeedsMixedPlan())
            {
                togetherButton.Enabled = !executionInProgress
                    && !handoffPending
                    && SmartExporterHandoffModule.Receiver != null;
            }
            // Adds a note to whatever status was set above when XLSX or TSV is chosen, because
            // those formats do not apply to sheets.
            if (browserSelection != null
                && !NeedsMixedPlan()
                && (SelectedMixedFormats() & (MixedFormat.Xlsx | MixedFormat.Tsv)) != 0)
            {
                statusLabel.Text += " XLSX/TSV do not apply to sheets; PDF/DWG workflow is unchanged.";
            }
        }

        /// <summary>
        /// Reads every export setting fresh from the controls on each call. Text fields are
        /// trimmed, and null text becomes empty. With no format choice selected, both PDF and DWG
        /// are false. The PDF setup is cloned, so later edits to `currentPdfSetup` do not reach
        /// this request. Only `pdfOutputModeComboBox` index 1 maps to mode 1; any other index,
        /// including -1, maps to 0. Sheet ids follow the order of `sheets`.
        /// </summary>
        private SmartExportRequest BuildRequest()
        {
            SmartExportRequest request = new SmartExportRequest
            {
                OutputFolder = (outputFolderTextBox.Text ?? string.Empty).Trim(),
                NamingTemplate = namingTemplate,
                ExportPdf = (exportFormatComboBox.SelectedItem as ExportFormatChoice)?.ExportPdf ?? false,
                ExportDwg = (exportFormatComboBox.SelectedItem as ExportFormatChoice)?.ExportDwg ?? false,
                PdfPresetName = pdfPresetComboBox.SelectedItem as string,
                PdfSetup = currentPdfSetup == null ? null : currentPdfSetup.Clone(),
                DwgPresetName = dwgPresetComboBox.SelectedItem as string,
                KeepDwgPcpFiles = keepDwgPcpFilesCheckBox.Checked,
                UseFormatSubfolders = formatSubfoldersCheckBox.Checked,
                PdfOutputMode = (SmartExporterPdfOutputMode)(pdfOutputModeComboBox.SelectedIndex == 1 ? 1 : 0),
                CombinedPdfFileName = (combinedPdfFileNameTextBox.Text ?? string.Empty).Trim(),
                OverwritePolicy = IndexToPolicy(overwritePolicyComboBox.SelectedIndex)
            };

            foreach (SheetExportItem item in sheets)
            {
                if (item.IsChecked)
                {
                    request.SheetIds.Add(item.SheetId);
                }
            }

            return request;
        }

        /// <summary>
        /// Narrows the full request to checked sheets that also have a row in `sheetGrid`. A
        /// checked sheet with no grid row is left out of the preview but stays in an export
        /// request. The order still follows `sheets`, not the grid.
        /// </summary>
        private SmartExportRequest BuildPreviewRequest()
        {
            SmartExportRequest request = BuildRequest();
            HashSet<ElementId> includedSheetIds = new HashSet<ElementId>(
                sheetGrid.Rows
                    .Cast<DataGridViewRow>()
                    .Select(row => row.Tag as SheetExportItem)
                    .Where(item => item != null && item.IsChecked)
                    .Select(item => item.SheetId));
            request.SheetIds.Clear();
            foreach (SheetExportItem item in sheets)
            {
                if (item.IsChecked && includedSheetIds.Contains(item.SheetId))
                {
                    request.SheetIds.Add(item.SheetId);
                }
            }
            return request;
        }

        /// <summary>
        /// Prepares and validates the export, then passes the request to `ExportRequested`
        /// subscribers. Nothing is raised if preparation fails or the user declines, and the plan
        /// is not used here.
        /// </summary>
        private void AcceptRequest()
        {
            if (!RunInRevitContext(AcceptRequest))
            {
                return;
            }

            if (!TryPrepareExport(out SmartExportRequest request, out SmartExportPlan plan))
            {
                return;
            }

            // Copies the event to a local before the null check, so the delegate that was checked
            // is the one invoked.
            Action<SmartExportRequest> accept = ExportRequested;
            if (accept != null)
            {
                accept(request);
            }
        }

        /// <summary>
        /// Sends the prepared sheet export to the Together receiver instead of running it here.
        /// Mixed selections are refused with a report. The call is ignored while a handoff or an
        /// export is running, or when no receiver is registered.
        /// </summary>
        private void RequestHandoff()
        {
            if (browserSelection != null && NeedsMixedPlan())
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Handoff Unavailable",
                    "The existing Together handoff supports sheets with PDF/DWG only. Mixed items/table/image formats remain in this exporter.");
                return;
            }

            if (handoffPending || executionInProgress)
            {
                return;
            }

            IExportHandoffReceiver receiver = SmartExporterHandoffModule.Receiver;
            if (receiver == null)
            {
                return;
            }

            // The flag and the disabled button are set before the work is dispatched, so a second
            // click cannot queue another handoff. The `finally` block inside the operation resets
            // both.
            handoffPending = true;
            togetherButton.Enabled = false;
            Action operation = delegate
            {
                try
                {
                    if (!TryPrepareExport(
                        out SmartExportRequest request,
                        out SmartExportPlan plan))
                    {
                        return;
                    }
                    // Freezes the request, the plan and the current session state into one handoff
                    // request. Its local output paths are validated before the receiver sees it,
                    // and any exception from these steps is shown as a report.
                    ExportHandoffRequest handoffRequest =
                        SmartExporterHandoffAdapter.Freeze(
                            document, request, plan, BuildSessionState());
                    SmartExporterHandoffAdapter.ValidateLocalOutputPaths(handoffRequest);
                    receiver.AcceptAndShow(handoffRequest);
                    statusLabel.Text =
                        "Request sent to Together. Review and start execution in the Control Panel.";
                }
                catch (Exception ex)
                {
                    ZalnetraUi.ShowReport(
                        this, "BRIVOTO Exporter", "Together Handoff", ex.Message);
                }
                finally
                {
                    handoffPending = false;
                    togetherButton.Enabled = !executionInProgress
                        && SmartExporterHandoffModule.Receiver != null;
                }
            };
            // When `RunInRevitContext` returns true, the operation runs inline here. When it
            // returns false, running it is left to `RunInRevitContext`.
            if (RunInRevitContext(operation))
            {
                operation();
            }
        }

        /// <summary>
        /// Produces a request and plan ready to execute, or returns false. Mixed selections are
        /// delegated. Otherwise it builds the full request and a strict plan, with `true` as the
        /// third argument where preview passes `false`. Errors block the export, and overwrites
        /// must be confirmed. The settings are then saved and `Request` is set.
        /// </summary>
        private bool TryPrepareExport(out SmartExportRequest request, out SmartExportPlan plan)
        {
            if (NeedsMixedPlan())
            {
                return TryPrepareMixedExport(out request, out plan);
            }

            // Stops `previewTimer`, so a pending preview tick does not fire while the export is
            // being prepared.
            previewTimer.Stop();
            request = BuildRequest();
            plan = exportCore.BuildPlan(document, request, true);
            if (plan.HasErrors)
            {
                // Lists at most 12 distinct error messages, compared case-insensitively. The
                // preview is then refreshed, so the grid and status show the same errors.
                List<string> errorsToShow = plan.AllIssues()
                    .Where(issue => issue.Severity == ExportIssueSeverity.Error)
                    .Select(issue => issue.Message)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .Take(12)
                    .ToList();
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Export Cannot Start",
                    "Export cannot start:" + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, errorsToShow.Select(error => "- " + error)));
                RefreshPreview();
                return false;
            }

            if (!ConfirmReplaceExisting(request, plan))
            {
                return false;
            }

            // `Request` and the saved settings are updated only after validation and confirmation
            // succeed.
            Request = request;
            SmartExporterSettingsSaveResult saveResult = SmartExporterSessionSettings.SaveAuthoritative(
                document,
                BuildSessionState());
            ApplySettingsSaveResult(saveResult, settingsGeneration);
            // A failed project save does not stop the export. The user is told the state exists
            // only in the local recovery file, and the method still returns true.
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
                || (saveResult.ProfileUpdateAttempted
                    && (!saveResult.ProfileSaved || saveResult.ProfileError != null)))
            {
                // With a profile conflict, only the conflict sentence is shown. The newline and
                // the `ProfileError` text are concatenated into the second branch of the
                // conditional only.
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
        /// Asks before replacing files that already exist, but only under `ReplaceExisting`. PDF
        /// and DWG paths are collected in one case-insensitive set, and `Add` runs before
        /// `File.Exists`, so each path is counted once. Example: two items sharing one existing PDF
        /// path, plus one existing DWG, gives a count of 2. A count of 0 skips the prompt.
        /// </summary>
        private static bool ConfirmReplaceExisting(SmartExportRequest request, SmartExportPlan plan)
        {
            if (request.OverwritePolicy != SmartExporterOverwritePolicy.ReplaceExisting)
            {
                return true;
            }

            int count = 0;
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SmartExportPlanItem item in plan.Items)
            {
                if (!string.IsNullOrWhiteSpace(item.PdfPath) && paths.Add(item.PdfPath) && System.IO.File.Exists(item.PdfPath))
                {
                    count++;
                }

                if (!string.IsNullOrWhiteSpace(item.DwgPath) && paths.Add(item.DwgPath) && System.IO.File.Exists(item.DwgPath))
                {
                    count++;
                }
            }

            if (count == 0)
            {
                return true;
            }

            TaskDialog dialog = new TaskDialog("ZENTANOR | BRIVOTO Exporter")
            {
                MainInstruction = "Replace " + count + " existing export file(s)?",
                MainContent = "Each existing file is moved to a temporary backup before export and restored if Revit fails.",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };
            dialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
            return dialog.Show() == TaskDialogResult.Yes;
        }

        /// <summary>
        /// Changes the output folder text only when the picker reports a selection. A cancelled
        /// picker leaves the text as it was.
        /// </summary>
        private void BrowseForFolder()
        {
            string selected;
            if (ExplorerFolderPicker.TrySelectFolder(this, outputFolderTextBox.Text, out selected))
            {
                outputFolderTextBox.Text = selected;
            }
        }

        /// <summary>
        /// Creates an exact PDF of one sheet and opens it in the PDF viewer. The sheet is chosen in
        /// this order: the current grid row, then the first checked printable sheet, then the first
        /// printable sheet. The current row is used as-is even if it is unchecked.
        /// </summary>
        private void PreviewPdf()
        {
            if (browserSelection != null && NeedsMixedPlan())
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Preview Unavailable",
                    "The existing PDF preview supports the sheet workflow. Review mixed-item capabilities and output names here before explicit Export.");
                return;
            }

            if (!RunInRevitContext(PreviewPdf))
            {
                return;
            }

            if (pdfPreviewInProgress || executionInProgress)
            {
                return;
            }

            SheetExportItem sheetItem = null;
            if (sheetGrid.CurrentRow != null)
            {
                sheetItem = sheetGrid.CurrentRow.Tag as SheetExportItem;
            }
            if (sheetItem == null)
            {
                sheetItem = sheets.FirstOrDefault(item => item.IsChecked && item.CanBePrinted);
            }
            if (sheetItem == null)
            {
                sheetItem = sheets.FirstOrDefault(item => item.CanBePrinted);
            }

            if (sheetItem == null)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO PDF Pro", "Preview Unavailable",
                    "Collect at least one printable Sheet before creating a PDF preview.");
                return;
            }

            // The in-progress flag, the disabled button and the wait cursor stop a second preview.
            // The `finally` block restores them; the wait cursor stays on if an export is running.
            pdfPreviewInProgress = true;
            pdfPreviewButton.Enabled = false;
            UseWaitCursor = true;
            try
            {
                ViewSheet sheet = document.GetElement(sheetItem.SheetId) as ViewSheet;
                BrivotoPdfPreviewResult preview = BrivotoPdfPreviewService.Create(
                    document,
                    sheet,
                    pdfPresetComboBox.SelectedItem as string,
                    currentPdfSetup == null ? null : currentPdfSetup.Clone());
                Zalnetra.PdfPro.BrivotoPdfProLauncher.Open(
                    new[] { preview.PdfPath },
                    "preview",
                    ZalnetraUi.IsLightTheme);
                statusLabel.Text = "Exact PDF preview created for " + sheetItem.SheetNumber + ".";
                statusLabel.ForeColor = ZalnetraUi.Positive;
            }
            catch (Exception ex)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO PDF Pro", "Preview Could Not Be Created", ex.Message);
            }
            finally
            {
                pdfPreviewInProgress = false;
                pdfPreviewButton.Enabled = RevitExportCompatibility.SupportsPdfExport(document)
                    && sheets.Count > 0 && !executionInProgress;
                UseWaitCursor = executionInProgress;
            }
        }

        /// <summary>
        /// Opens the naming-template editor with a token catalog built from the checked sheets.
        /// With none checked, the cache's representative sheet is used instead. The catalog flag is
        /// set only when that representative was actually found. If no sheet is available at all,
        /// the catalog is built from an empty id list.
        /// </summary>
        private void SetNamingSystem()
        {
            if (!RunInRevitContext(SetNamingSystem))
            {
                return;
            }
            if (browserSelection != null && NeedsMixedPlan())
            {
                SetMixedNamingSystem();
                return;
            }

            List<ElementId> selectedSheetIds = sheets
                .Where(item => item.IsChecked)
                .Select(item => item.SheetId)
                .ToList();
            bool usingRepresentativeSheet = selectedSheetIds.Count == 0;
            if (usingRepresentativeSheet)
            {
                ViewSheet representative = documentCache.GetRepresentativeSheet();
                if (representative != null)
                {
                    selectedSheetIds.Add(representative.Id);
                }
            }

            Stopwatch catalogWatch = Stopwatch.StartNew();
            NamingTokenCatalog catalog = new NamingTokenCatalogService().Build(document, selectedSheetIds, documentCache);
            catalog.UsesRepresentativeSheetBecauseNoneSelected = usingRepresentativeSheet && selectedSheetIds.Count > 0;
            catalogWatch.Stop();
            namingCatalogMilliseconds = catalogWatch.ElapsedMilliseconds;
            // Catalog timing is recorded against all collected sheets, not only the selected ones.
            // The status then shows the performance summary.
            RecordPerformance("naming", sheets.Count, namingCatalogMilliseconds, namingCatalogMilliseconds);
            statusLabel.Text = BuildPerformanceSummary();
            using (NamingSystemForm dialog = new NamingSystemForm(
                document,
                selectedSheetIds,
                catalog,
                documentCache,
                namingTemplate,
                null))
            {
                // Only an OK result changes the template and schedules a preview. A cancelled
                // dialog leaves the current template in force.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SetNamingTemplate(dialog.NamingTemplate);
                    SchedulePreview();
                }
            }
        }

        /// <summary>
        /// Edits the custom PDF setup on top of the selected preset. On OK, a clone of the dialog's
        /// setup replaces `currentPdfSetup`, or null clears it. `workflowFieldsBuilt` is cleared
        /// right before the workflow PDF fields reload. The button text and a debounced preview
        /// follow.
        /// </summary>
        private void EditPdfSetup()
        {
            if (!RunInRevitContext(EditPdfSetup))
            {
                return;
            }

            string basePreset = pdfPresetComboBox.SelectedItem as string;
            using (PdfSetupEditorForm dialog = new PdfSetupEditorForm(
                document,
                basePreset,
                currentPdfSetup))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    currentPdfSetup = dialog.PdfSetup == null ? null : dialog.PdfSetup.Clone();
                    workflowFieldsBuilt = false;
                    LoadWorkflowPdfFields();
                    UpdatePdfSetupButtonText();
                    SchedulePreview();
                }
            }
        }

        /// <summary>
        /// Keeps the custom PDF setup during initialization, so a restored setup survives the
        /// preset combo being filled. Afterwards, the setup is dropped when its base preset differs
        /// from the selection, compared case-insensitively with null treated as empty. A setup
        /// based on "A3" stays when "a3" is chosen and is cleared when "A1" is chosen.
        /// </summary>
        private void ResetPdfSetupWhenPresetChanges()
        {
            if (initializing)
            {
                UpdatePdfSetupButtonText();
                return;
            }

            string selectedPreset = pdfPresetComboBox.SelectedItem as string;
            if (currentPdfSetup != null
                && !string.Equals(currentPdfSetup.BasePresetName ?? string.Empty,
                    selectedPreset ?? string.Empty,
                    StringComparison.CurrentCultureIgnoreCase))
            {
                currentPdfSetup = null;
            }
            UpdatePdfSetupButtonText();
        }

        private void UpdatePdfSetupButtonText()
        {
            if (editPdfSetupButton == null)
            {
                return;
            }

            // The asterisk shows that an enabled custom PDF setup overrides the preset. A disabled
            // or null setup shows the plain label.
            editPdfSetupButton.Text = currentPdfSetup != null && currentPdfSetup.Enabled
                ? "Edit PDF Setup *"
                : "Edit PDF Setup...";
        }

        /// <summary>
        /// Snapshots the form into a session state to save or hand off. The export format and
        /// preset fields keep their restored values until the user touches those controls, so
        /// control defaults do not replace restored choices. Selected sheets are saved as non-blank
        /// UniqueIds once sheets are collected. Before that, the pending list is copied, or left
        /// null when none is pending. A filter-parameter index of 0 or below saves an empty
        /// parameter name. A missing operator combo saves "Contains". The column list is copied, so
        /// later form changes do not alter the saved state.
        /// </summary>
        private SmartExporterSessionState BuildSessionState()
        {
            SmartExportRequest request = BuildRequest();
            SheetSetChoice sheetSet = GetSelectedSheetSet();
            return new SmartExporterSessionState
            {
                OutputFolder = request.OutputFolder,
                NamingTemplate = request.NamingTemplate,
                ExportPdf = exportFormatTouched ? request.ExportPdf : restoredExportPdf,
                ExportDwg = exportFormatTouched ? request.ExportDwg : restoredExportDwg,
                PdfPresetName = pdfPresetTouched ? request.PdfPresetName : restoredPdfPresetName,
                DwgPresetName = dwgPresetTouched ? request.DwgPresetName : restoredDwgPresetName,
                KeepDwgPcpFiles = request.KeepDwgPcpFiles,
                OverwritePolicy = request.OverwritePolicy,
                PdfSetup = request.PdfSetup == null ? null : request.PdfSetup.Clone(),
                SheetSetName = sheetSet == null || sheetSet.IsManual ? string.Empty : sheetSet.Name,
                UseFormatSubfolders = request.UseFormatSubfolders,
                PdfOutputMode = request.PdfOutputMode,
                CombinedPdfFileName = request.CombinedPdfFileName,
                SelectedSheetUniqueIds = sheetsCollected
                    ? sheets
                        .Where(item => item.IsChecked)
                        .Select(item => item.UniqueId)
                        .Where(uniqueId => !string.IsNullOrWhiteSpace(uniqueId))
                        .ToList()
                    : pendingSelectedSheetUniqueIds == null
                        ? null
                        : new List<string>(pendingSelectedSheetUniqueIds),
                SearchText = searchTextBox == null ? string.Empty : searchTextBox.Text,
                SheetFilterParameter = sheetFilterParameterComboBox == null || sheetFilterParameterComboBox.SelectedIndex <= 0
                    ? string.Empty
                    : sheetFilterParameterComboBox.Text,
                SheetFilterOperator = sheetFilterOperatorComboBox == null
                    ? "Contains"
                    : sheetFilterOperatorComboBox.Text,
                SheetFilterValue = GetSheetFilterValue(),
                VisibleSheetParameterColumns = new List<string>(visibleSheetParameterColumns),
                SheetSortColumn = sheetSortColumn,
                SheetSortAscending = sheetSortAscending,
                ActiveProfilePath = activeProfilePath
            };
        }
    }
}
