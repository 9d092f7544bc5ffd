/*
 * Drives the exporter form's sheet-set commands, live preview and export preparation around one
 * shared `sheets` list, whose `IsChecked` flags are the single source of the current selection.
 * Sheet-set actions go through `sheetSetService` and then reselect the set with
 * `RefreshSheetSets`. Checkbox edits recompute `sheetSetDirty` through `MarkSheetSetDirty`, and
 * the Update, Save As, Rename and Delete buttons follow that state. `SchedulePreview` restarts
 * timers so that `RefreshPreview` later rebuilds a plan and writes file names and statuses into
 * the grid. Export and handoff both pass through `TryPrepareExport`, which validates a full plan,
 * confirms overwrites and saves session settings before `Request` is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;
using TaskDialogIcon = Autodesk.Revit.UI.TaskDialogIcon;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Checks exactly the sheets whose ids the stored set returns and unchecks every other
        /// sheet, then rebuilds the grid and reports counts. Views in the set that are not sheets
        /// are only counted as ignored. On any failure it shows the error and calls
        /// `RefreshSheetSets` with an empty name and false.
        /// </summary>
        private void LoadSheetSet(SheetSetChoice choice)
        {
            try
            {
                SmartExporterSheetSetLoadResult result = sheetSetService.Load(document, choice.Id);
                // A hash set keeps each `Contains` test constant-time across the whole sheet list.
                HashSet<ElementId> ids = new HashSet<ElementId>(result.SheetIds);
                // While this flag is true, `MarkSheetSetDirty` returns early, so checking sheets
                // here does not mark the set modified. The `finally` resets the flag even if
                // `RebuildSheetGrid` throws; otherwise later user edits would never mark the set
                // dirty.
                updatingSheetSetSelection = true;
                try
                {
                    foreach (SheetExportItem item in sheets)
                        item.IsChecked = ids.Contains(item.SheetId);
                    RebuildSheetGrid(true);
                }
                finally
                {
                    updatingSheetSetSelection = false;
                }

                // The selection now equals the stored set by construction, so the set is clean.
                sheetSetDirty = false;
                UpdateSheetSetButtons();
                // This is written after `UpdateSheetSetButtons`, so the counts replace the state
                // text it just set. For example, 12 sheets and 3 other views give "12 sheet(s) · 3
                // ignored", while zero other views give just "12 sheet(s)".
                sheetSetStatusLabel.Text = result.SheetIds.Count.ToString() +
                                           " sheet(s)" +
                                           (result.OtherViewCount > 0
                                                ? " · " + result.OtherViewCount.ToString() + " ignored"
                                                : String.Empty);
                statusLabel.Text = choice.Name + " loaded: " + result.SheetIds.Count.ToString() +
                                   " sheet(s)." +
                                   (result.OtherViewCount > 0
                                        ? " " + result.OtherViewCount.ToString() + " non-sheet view(s) ignored."
                                        : String.Empty);
                // The status turns positive only when at least one sheet was loaded; an empty set
                // shows muted.
                statusLabel.ForeColor = result.SheetIds.Count > 0 ? ZalnetraUi.Positive
                                                                  : ZalnetraUi.TextMuted;
                SchedulePreview();
            }
            catch (Exception ex)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Set Not Loaded", ex.Message);
                RefreshSheetSets(String.Empty, false);
            }
        }

        private void MarkSheetSetDirty()
        {
            // The method continues only when `RunInRevitContext` returns true, the same convention
            // `RequestHandoff` uses when it runs `submit` inline.
            if (!RunInRevitContext(MarkSheetSetDirty)) return;
            // This skips programmatic check changes made by `LoadSheetSet`, and calls made before
            // the combo box exists.
            if (updatingSheetSetSelection || sheetSetComboBox == null) return;
            SheetSetChoice choice = GetSelectedSheetSet();
            // A custom selection has no stored set to differ from, so it is never dirty.
            if (choice == null || choice.IsManual)
            {
                sheetSetDirty = false;
            }
            else
            {
                try
                {
                    // Dirty means the checked ids no longer match the stored set. If the
                    // comparison throws, the set is treated as dirty so Update stays offered.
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
        /// Enables the buttons and sets the state label from the current choice. Rename, Delete and
        /// Update need a saved set, meaning neither manual nor automatic. Update also needs at
        /// least one checked sheet and a dirty state, while Save As needs only a checked sheet. For
        /// example, an automatic choice with checked sheets enables only Save As and shows
        /// "Automatic · load only".
        /// </summary>
        private void UpdateSheetSetButtons()
        {
            // A null Update button means the controls are not built yet; the other buttons are
            // used without their own null checks.
            if (updateSheetSetButton == null) return;
            SheetSetChoice choice = GetSelectedSheetSet();
            bool savedSelection = choice != null && !choice.IsManual && !choice.IsAutomatic;
            bool hasChecked = sheets.Exists(delegate(SheetExportItem item) { return item.IsChecked; });
            updateSheetSetButton.Enabled = savedSelection && hasChecked && sheetSetDirty;
            updateSheetSetButton.Text = sheetSetDirty ? "Update *" : "Update";
            saveSheetSetAsButton.Enabled = hasChecked;
            renameSheetSetButton.Enabled = savedSelection;
            deleteSheetSetButton.Enabled = savedSelection;

            if (choice == null || choice.IsManual)
            {
                sheetSetStatusLabel.Text = "Custom selection";
                return;
            }
            if (choice.IsAutomatic)
            {
                sheetSetStatusLabel.Text = "Automatic · load only";
                return;
            }
            sheetSetStatusLabel.Text = sheetSetDirty ? "Modified · save/update" : "Saved set";
        }

        private void SaveCurrentSheetsAsSet()
        {
            if (!RunInRevitContext(SaveCurrentSheetsAsSet)) return;
            SheetSetChoice current = GetSelectedSheetSet();
            // A custom selection gets a fixed default name; a chosen set suggests its name plus "
            // Copy".
            string suggested = current == null || current.IsManual ? "ZENTANOR Export Set" : current.Name + " Copy";
            using (SheetSetNameForm form = new SheetSetNameForm("Save Sheet Set As",
                "Save the currently checked sheets as a Revit sheet set:", suggested, "Save As"))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    SmartExporterSheetSetInfo saved = sheetSetService.SaveAs(document, form.SheetSetName,
                        GetCheckedSheetIds());
                    // Falls back to the typed name when the service returns no info, so
                    // `RefreshSheetSets` can still select the new set.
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
        /// Overwrites the selected stored set with the currently checked ids. Only manual or
        /// missing choices are rejected here; the Update button's enabled state additionally
        /// requires a saved, non-automatic, dirty set.
        /// </summary>
        private void UpdateSelectedSheetSet()
        {
            if (!RunInRevitContext(UpdateSelectedSheetSet)) return;
            SheetSetChoice choice = GetSelectedSheetSet();
            // There is no stored set behind a custom selection, so there is nothing to update.
            if (choice == null || choice.IsManual) return;
            try
            {
                sheetSetService.Update(document, choice.Id, GetCheckedSheetIds());
                string selected = choice.Name;
                RefreshSheetSets(selected, true);
                statusLabel.Text = "Sheet set '" + selected + "' updated. Save or Sync the RVT to retain it.";
                statusLabel.ForeColor = ZalnetraUi.Positive;
            }
            catch (Exception ex)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Set Not Updated", ex.Message);
            }
        }

        /// <summary>
        /// Renames the selected stored set to the name from the dialog, then reselects it under
        /// that new name.
        /// </summary>
        private void RenameSelectedSheetSet()
        {
            if (!RunInRevitContext(RenameSelectedSheetSet)) return;
            SheetSetChoice choice = GetSelectedSheetSet();
            if (choice == null || choice.IsManual) return;
            using (SheetSetNameForm form = new SheetSetNameForm("Rename Sheet Set",
                "Enter the new Revit sheet-set name:", choice.Name, "Rename"))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    sheetSetService.Rename(document, choice.Id, form.SheetSetName);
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

        /// <summary>
        /// Deletes the selected stored set after a Yes/No warning whose default is No. The checked
        /// flags are left untouched, so the same sheets stay selected.
        /// </summary>
        private void DeleteSelectedSheetSet()
        {
            if (!RunInRevitContext(DeleteSelectedSheetSet)) return;
            SheetSetChoice choice = GetSelectedSheetSet();
            if (choice == null || choice.IsManual) return;
            TaskDialog dialog = new TaskDialog("ZENTANOR | BRIVOTO Exporter");
            dialog.MainInstruction = "Delete Revit sheet set '" + choice.Name + "'?";
            dialog.MainContent = "The checked sheets remain selected in BRIVOTO Exporter. Save or Sync the RVT after deletion.";
            dialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
            dialog.DefaultButton = TaskDialogResult.No;
            dialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
            if (dialog.Show() != TaskDialogResult.Yes) return;
            try
            {
                sheetSetService.Delete(document, choice.Id);
                // An empty name with false is the same refresh used after a failed load, leaving
                // the checked sheets as a custom selection.
                RefreshSheetSets(String.Empty, false);
                statusLabel.Text = "Sheet set deleted. Current sheets remain as a custom selection.";
                statusLabel.ForeColor = ZalnetraUi.Positive;
            }
            catch (Exception ex)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Set Not Deleted", ex.Message);
            }
        }

        /// <summary>
        /// Returns the checked sheet ids in `sheets` order.
        /// </summary>
        private List<ElementId> GetCheckedSheetIds()
        {
            return sheets.Where(delegate(SheetExportItem item) { return item.IsChecked; })
                .Select(delegate(SheetExportItem item) { return item.SheetId; }).ToList();
        }

        private SheetSetChoice GetSelectedSheetSet()
        {
            // Null when the combo box is not built or its selected item is not a `SheetSetChoice`;
            // callers treat null like a custom selection.
            return (sheetSetComboBox == null ? null : sheetSetComboBox.SelectedItem as SheetSetChoice);
        }

        /// <summary>
        /// Debounces refreshes: stopping then starting a timer restarts its interval, so a burst of
        /// edits yields one preview after the last edit. `settingsGeneration` grows only outside
        /// initialization, so loading settings is not counted as a user change. The settings timer
        /// is restarted the same way.
        /// </summary>
        private void SchedulePreview()
        {
            if (previewTimer == null) return;
            previewTimer.Stop();
            previewTimer.Start();
            if (!initializing) settingsGeneration++;
            if (settingsTimer != null)
            {
                settingsTimer.Stop();
                settingsTimer.Start();
            }
        }

        /// <summary>
        /// Rebuilds the export plan for the checked sheets and writes the planned names and worst
        /// issue into grid columns 3 to 5. It then sets the status line, `requestReady` and the
        /// enabled state of the export, PDF-preview and handoff buttons.
        /// </summary>
        private void RefreshPreview()
        {
            // No preview while closing, persisting on close or exporting.
            if (lifecycleClosing || closePersistencePending || executionInProgress) return;
            if (!sheetsCollected)
            {
                // Until sheets are collected, export stays disabled. The loading text is shown
                // only when no collection is running.
                requestReady = false;
                exportButton.Enabled = false;
                if (!sheetCollectionInProgress)
                {
                    statusLabel.Text = "Loading Sheets...";
                    statusLabel.ForeColor = ZalnetraUi.TextMuted;
                }
                return;
            }
            // Outside the Revit context, the refresh is queued once. `previewRequestPending`
            // collapses repeated calls into a single dispatched call, which clears the flag and
            // re-enters this method.
            if (!insideRevitContext && revitDispatcher != null && !initializing)
            {
                if (previewRequestPending) return;
                previewRequestPending = true;
                if (!RunInRevitContext(delegate { previewRequestPending = false; RefreshPreview(); })) return;
            }
            if (NeedsMixedPlan()) { RefreshMixedPreview(); return; }
            Stopwatch previewWatch = Stopwatch.StartNew();
            // On workflow page index 2, or with no workflow, the full request and a full plan are
            // used. Other pages use the filtered preview request and a metadata-only plan with
            // overwrite forced to `SkipExisting`.
            SmartExportRequest previewRequest = (workflow != null && workflow.Pages.SelectedIndex == 2
                ? BuildRequest() : BuildPreviewRequest());
            SmartExportPlan plan;
            if (workflow == null || workflow.Pages.SelectedIndex == 2) plan = exportCore.BuildPlan(document, previewRequest, false);
            else
            {
                previewRequest.OverwritePolicy = SmartExporterOverwritePolicy.SkipExisting;
                plan = exportCore.BuildMetadataOnlyPlan(document, previewRequest);
            }
            // Maps each sheet id to its first plan item. Items without a sheet are dropped, and
            // later items for the same sheet are ignored.
            Dictionary<ElementId, SmartExportPlanItem> itemsBySheet = plan.Items
                .Where(delegate(SmartExportPlanItem item) { return item.Sheet != null; })
                .GroupBy(delegate(SmartExportPlanItem item) { return item.Sheet.Id; })
                .ToDictionary(delegate(IGrouping<ElementId, SmartExportPlanItem> group) { return group.Key; },
                              delegate(IGrouping<ElementId, SmartExportPlanItem> group) { return group.First(); });

            // `updatingGrid` is held true while cells are written and reset in `finally`, even if
            // a write throws.
            updatingGrid = true;
            try
            {
                foreach (DataGridViewRow row in sheetGrid.Rows)
                {
                    SheetExportItem item = row.Tag as SheetExportItem;
                    if (item == null) continue;
                    // An unchecked row has its names cleared, and its status only notes when the
                    // sheet cannot be printed.
                    if (!item.IsChecked)
                    {
                        item.PreviewName = String.Empty;
                        item.PreviewStatus = item.CanBePrinted ? String.Empty : "Not printable";
                        row.Cells[3].Value = String.Empty;
                        row.Cells[4].Value = String.Empty;
                        row.Cells[5].Value = item.PreviewStatus;
                        continue;
                    }

                    SmartExportPlanItem plannedItem;
                    itemsBySheet.TryGetValue(item.SheetId, out plannedItem);
                    if (plannedItem == null)
                    {
                        // A checked sheet missing from the plan keeps its previous name cells and
                        // shows only this status.
                        row.Cells[5].Value = "Sheet unavailable";
                        continue;
                    }

                    // The name column uses the PDF path when PDF is exported, else the DWG path;
                    // the DWG column is filled only when DWG is exported.
                    item.PreviewName = previewRequest.ExportPdf
                        ? GetPreviewFileName(plannedItem.PdfPath)
                        : GetPreviewFileName(plannedItem.DwgPath);
                    row.Cells[3].Value = item.PreviewName;
                    row.Cells[4].Value = previewRequest.ExportDwg
                        ? GetPreviewFileName(plannedItem.DwgPath) : String.Empty;
                    // The most severe issue is shown; for example, a warning and an error show the
                    // error's message. No issues gives "Ready".
                    ExportValidationIssue issue = plannedItem.Issues
                        .OrderByDescending(delegate(ExportValidationIssue value) { return value.Severity; })
                        .FirstOrDefault();
                    item.PreviewStatus = issue == null ? "Ready" : issue.Message;
                    row.Cells[5].Value = item.PreviewStatus;
                    row.DefaultCellStyle.ForeColor = plannedItem.HasErrors ? ZalnetraUi.Danger
                                                                           : ZalnetraUi.TextPrimary;
                }
            }
            finally
            {
                updatingGrid = false;
            }

            int selectedCount = sheets.Count(delegate(SheetExportItem item) { return item.IsChecked; });
            int errorCount = plan.AllIssues().Count(delegate(ExportValidationIssue issue) { return issue.Severity == ExportIssueSeverity.Error; });
            previewWatch.Stop();
            previewMilliseconds = previewWatch.ElapsedMilliseconds;
            // The same measured time is passed for both duration arguments.
            RecordPerformance("preview", previewRequest.SheetIds.Count, previewMilliseconds, previewMilliseconds);
            if (errorCount > 0)
            {
                // For example, 3 errors give "Needs attention: <first message> (and 2 more)". A
                // blank first message falls back to a generic hint.
                string firstError = plan.AllIssues()
                    .Where(delegate(ExportValidationIssue issue) { return issue.Severity == ExportIssueSeverity.Error; })
                    .Select(delegate(ExportValidationIssue issue) { return issue.Message; })
                    .FirstOrDefault();
                statusLabel.Text = "Needs attention: " + (String.IsNullOrWhiteSpace(firstError)
                    ? "Review the export settings." : firstError) +
                    (errorCount > 1 ? " (and " + (errorCount - 1).ToString() + " more)" : String.Empty);
                statusLabel.ForeColor = ZalnetraUi.Danger;
            }
            else
            {
                statusLabel.Text = selectedCount > 0 ? "Ready" : "No sheets selected";
                statusLabel.ForeColor = selectedCount > 0 ? ZalnetraUi.Positive : ZalnetraUi.TextMuted;
            }
            // Readiness depends only on having checked sheets, not on errors. Export therefore
            // stays clickable with errors, and `TryPrepareExport` then blocks it with the error
            // list.
            requestReady = selectedCount > 0;
            UpdateWorkflowPlan(previewRequest, plan, selectedCount);
            exportButton.Enabled = requestReady && !executionInProgress;
            pdfPreviewButton.Enabled = RevitExportCompatibility.SupportsPdfExport(document) && sheets.Count > 0 &&
                                       !executionInProgress && !pdfPreviewInProgress;
            // The handoff button is managed here only for a browser selection without a mixed
            // plan.
            if (browserSelection != null && !NeedsMixedPlan())
                togetherButton.Enabled = !executionInProgress && !handoffPending && SmartExporterHandoffModule.Receiver != null;
            // When XLSX or TSV is among the mixed formats, a note is appended because those
            // formats do not affect sheets.
            if (browserSelection != null && !NeedsMixedPlan() && (SelectedMixedFormats() & (MixedFormat.Xlsx | MixedFormat.Tsv)) != 0)
                statusLabel.Text += " XLSX/TSV do not apply to sheets; PDF/DWG workflow is unchanged.";
        }

        /// <summary>
        /// Reads every export control into a new request. A missing format choice exports neither
        /// PDF nor DWG. It takes a `Clone` of `currentPdfSetup` rather than the shared instance,
        /// and adds the checked sheet ids in `sheets` order.
        /// </summary>
        private SmartExportRequest BuildRequest()
        {
            SmartExportRequest request = new SmartExportRequest();
            request.OutputFolder = (outputFolderTextBox.Text ?? String.Empty).Trim();
            request.NamingTemplate = namingTemplate;
            ExportFormatChoice choice = exportFormatComboBox.SelectedItem as ExportFormatChoice;
            request.ExportPdf = choice != null && choice.ExportPdf;
            request.ExportDwg = choice != null && choice.ExportDwg;
            request.PdfPresetName = pdfPresetComboBox.SelectedItem as String;
            request.PdfSetup = (currentPdfSetup == null ? null : currentPdfSetup.Clone());
            request.DwgPresetName = dwgPresetComboBox.SelectedItem as String;
            request.KeepDwgPcpFiles = keepDwgPcpFilesCheckBox.Checked;
            request.UseFormatSubfolders = formatSubfoldersCheckBox.Checked;
            // Index 1 selects combined PDFs; any other index, including -1 for no selection, means
            // one PDF per sheet.
            request.PdfOutputMode = (pdfOutputModeComboBox.SelectedIndex == 1
                ? SmartExporterPdfOutputMode.CombinedSheets : SmartExporterPdfOutputMode.SingleSheets);
            request.CombinedPdfFileName = (combinedPdfFileNameTextBox.Text ?? String.Empty).Trim();
            request.OverwritePolicy = IndexToPolicy(overwritePolicyComboBox.SelectedIndex);
            foreach (SheetExportItem item in sheets)
                if (item.IsChecked) request.SheetIds.Add(item.SheetId);
            return request;
        }

        /// <summary>
        /// Like `BuildRequest`, but keeps only checked sheets that also appear as rows in the sheet
        /// grid, still in `sheets` order.
        /// </summary>
        private SmartExportRequest BuildPreviewRequest()
        {
            SmartExportRequest request = BuildRequest();
            HashSet<ElementId> validIds = new HashSet<ElementId>(
                sheetGrid.Rows.Cast<DataGridViewRow>()
                         .Select(delegate(DataGridViewRow row) { return row.Tag as SheetExportItem; })
                         .Where(delegate(SheetExportItem item) { return item != null && item.IsChecked; })
                         .Select(delegate(SheetExportItem item) { return item.SheetId; }));
            request.SheetIds.Clear();
            foreach (SheetExportItem item in sheets)
                if (item.IsChecked && validIds.Contains(item.SheetId))
                    request.SheetIds.Add(item.SheetId);
            return request;
        }

        /// <summary>
        /// Raises `ExportRequested` with the prepared request. With no subscriber, nothing happens
        /// after preparation, although settings were already saved.
        /// </summary>
        private void AcceptRequest()
        {
            if (!RunInRevitContext(AcceptRequest)) return;
            SmartExportRequest request;
            SmartExportPlan plan;
            if (!TryPrepareExport(out request, out plan)) return;

            Action<SmartExportRequest> handler = ExportRequested;
            if (handler != null) handler(request);
        }

        private void RequestHandoff()
        {
            // The handoff carries only sheets with PDF/DWG, so mixed plans are refused with a
            // report.
            if (browserSelection != null && NeedsMixedPlan())
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Handoff Unavailable",
                    "The existing Together handoff supports sheets with PDF/DWG only. Mixed items/table/image formats remain in this exporter.");
                return;
            }
            // `handoffPending` blocks a second submission until the current one finishes.
            if (handoffPending || executionInProgress) return;
            ZENTANOR.Contracts.ExportHandoff.IExportHandoffReceiver receiver = SmartExporterHandoffModule.Receiver;
            if (receiver == null) return;
            handoffPending = true;
            togetherButton.Enabled = false;
            // The `finally` block clears the pending flag and restores the button even when
            // preparation fails and returns early.
            Action submit = delegate
            {
                try
                {
                    SmartExportRequest request;
                    SmartExportPlan plan;
                    if (!TryPrepareExport(out request, out plan)) return;
                    // The request and plan are frozen with the session state, and the output paths
                    // are validated before anything reaches the receiver; a failure in either step
                    // is reported and nothing is sent.
                    ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest handoff = SmartExporterHandoffAdapter.Freeze(document, request, plan, BuildSessionState());
                    SmartExporterHandoffAdapter.ValidateLocalOutputPaths(handoff);
                    receiver.AcceptAndShow(handoff);
                    statusLabel.Text = "Request sent to Together. Review and start execution in the Control Panel.";
                }
                catch (Exception ex)
                {
                    ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Together Handoff", ex.Message);
                }
                finally
                {
                    handoffPending = false;
                    togetherButton.Enabled = !executionInProgress && SmartExporterHandoffModule.Receiver != null;
                }
            };
            // Runs `submit` inline when already in the Revit context; otherwise the submission
            // goes to `RunInRevitContext`.
            if (RunInRevitContext(submit)) submit();
        }

        /// <summary>
        /// Prepares a real export in a fixed order: build the request and a full plan, block on
        /// errors, confirm overwrites, store `Request`, then save session settings. It returns
        /// false, leaving `Request` unchanged, when errors exist or the user declines.
        /// </summary>
        private bool TryPrepareExport(out SmartExportRequest request, out SmartExportPlan plan)
        {
            if (NeedsMixedPlan()) return TryPrepareMixedExport(out request, out plan);
            // Stops the preview timer so a queued preview does not run during preparation.
            previewTimer.Stop();
            request = BuildRequest();
            plan = exportCore.BuildPlan(document, request, true);
            if (plan.HasErrors)
            {
                // Shows up to 12 distinct error messages, compared case-insensitively; for
                // example, 20 errors with 5 unique texts list 5 lines.
                List<string> errors = plan.AllIssues()
                    .Where(delegate(ExportValidationIssue issue) { return issue.Severity == ExportIssueSeverity.Error; })
                    .Select(delegate(ExportValidationIssue issue) { return issue.Message; })
                    .Distinct(StringComparer.CurrentCultureIgnoreCase).Take(12).ToList();
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Export Cannot Start",
                    "Export cannot start:" + Environment.NewLine + Environment.NewLine +
                    String.Join(Environment.NewLine, errors.Select(delegate(string error) { return "- " + error; }).ToArray()));
                // The preview is refreshed so the grid shows which sheets carry the errors.
                RefreshPreview();
                return false;
            }
            if (!ConfirmReplaceExisting(request, plan)) return false;

            Request = request;
            SmartExporterSettingsSaveResult saveResult = SmartExporterSessionSettings.SaveAuthoritative(document,
                BuildSessionState());
            ApplySettingsSaveResult(saveResult, settingsGeneration);
            // A failed project save only warns; preparation still returns true because the local
            // recovery file holds the input.
            if (!saveResult.ProjectSaved)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Project Settings Not Saved",
                    "Export can continue, but the current exporter input was saved only to the local recovery file." +
                    Environment.NewLine + Environment.NewLine +
                    (saveResult.ProjectError == null ? String.Empty : saveResult.ProjectError.Message));
            }
            else if (saveResult.ProfileConflict ||
                     (saveResult.ProfileUpdateAttempted && (!saveResult.ProfileSaved || saveResult.ProfileError != null)))
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Supplemental Profile Not Updated",
                    saveResult.ProfileConflict
                        ? "The active shared profile changed externally and was not overwritten. The Revit project state is saved."
                        : "The Revit project state is saved, but the active supplemental profile could not be updated." +
                          Environment.NewLine + Environment.NewLine +
                          (saveResult.ProfileError == null ? String.Empty : saveResult.ProfileError.Message));
            }
            return true;
        }

        /// <summary>
        /// Counts the existing files that `ReplaceExisting` would overwrite and asks before
        /// continuing; no count or another policy returns true without a dialog. One
        /// case-insensitive `seen` set is shared by PDF and DWG paths, so two items pointing at one
        /// existing combined PDF count as 1.
        /// </summary>
        private static bool ConfirmReplaceExisting(SmartExportRequest request, SmartExportPlan plan)
        {
            if (request.OverwritePolicy != SmartExporterOverwritePolicy.ReplaceExisting) return true;
            int count = 0;
            HashSet<String> seen = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            foreach (SmartExportPlanItem item in plan.Items)
            {
                if (!String.IsNullOrWhiteSpace(item.PdfPath) && seen.Add(item.PdfPath) && File.Exists(item.PdfPath)) count++;
                if (!String.IsNullOrWhiteSpace(item.DwgPath) && seen.Add(item.DwgPath) && File.Exists(item.DwgPath)) count++;
            }
            if (count == 0) return true;
            TaskDialog dialog = new TaskDialog("ZENTANOR | BRIVOTO Exporter");
            dialog.MainInstruction = "Replace " + count.ToString() + " existing export file(s)?";
            dialog.MainContent = "Each existing file is moved to a temporary backup before export and restored if Revit fails.";
            dialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
            dialog.DefaultButton = TaskDialogResult.No;
            dialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
            return dialog.Show() == TaskDialogResult.Yes;
        }

        private void BrowseForFolder()
        {
            string selectedPath;
            // The text box changes only when a folder was actually picked.
            if (ExplorerFolderPicker.TrySelectFolder(this, outputFolderTextBox.Text, out selectedPath))
                outputFolderTextBox.Text = selectedPath;
        }

        /// <summary>
        /// Creates a single-sheet PDF with the current preset and setup and opens it in the PDF
        /// viewer. The sheet is taken from the current grid row first, then the first checked
        /// printable sheet, then any printable sheet.
        /// </summary>
        private void PreviewPdf()
        {
            if (browserSelection != null && NeedsMixedPlan())
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO Exporter", "Sheet Preview Unavailable",
                    "The existing PDF preview supports the sheet workflow. Review mixed-item capabilities and output names here before explicit Export.");
                return;
            }
            if (!RunInRevitContext(PreviewPdf)) return;
            if (pdfPreviewInProgress || executionInProgress) return;
            SheetExportItem item = null;
            if (sheetGrid.CurrentRow != null) item = sheetGrid.CurrentRow.Tag as SheetExportItem;
            if (item == null) item = sheets.FirstOrDefault(delegate(SheetExportItem candidate) { return candidate.IsChecked && candidate.CanBePrinted; });
            if (item == null) item = sheets.FirstOrDefault(delegate(SheetExportItem candidate) { return candidate.CanBePrinted; });
            if (item == null)
            {
                ZalnetraUi.ShowReport(this, "BRIVOTO PDF Pro", "Preview Unavailable",
                    "Collect at least one printable Sheet before creating a PDF preview.");
                return;
            }

            // These flags block re-entry. The `finally` block restores the button using the same
            // test as `RefreshPreview`, and keeps the wait cursor only while an export runs.
            pdfPreviewInProgress = true;
            pdfPreviewButton.Enabled = false;
            UseWaitCursor = true;
            try
            {
                ViewSheet selectedSheet = document.GetElement(item.SheetId) as ViewSheet;
                BrivotoPdfPreviewResult preview = BrivotoPdfPreviewService.Create(
                    document, selectedSheet, pdfPresetComboBox.SelectedItem as String, currentPdfSetup == null ? null : currentPdfSetup.Clone());
                Zalnetra.PdfPro.BrivotoPdfProLauncher.Open(
                    new[] { preview.PdfPath }, "preview", ZalnetraUi.IsLightTheme);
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
                pdfPreviewButton.Enabled = RevitExportCompatibility.SupportsPdfExport(document) && sheets.Count > 0 && !executionInProgress;
                UseWaitCursor = executionInProgress;
            }
        }
    }
}
