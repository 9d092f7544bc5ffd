/*
 * Runs the exporter form's work that goes beyond plain sheet export. It opens the DWG export setup
 * session with the form hidden, then reloads the DWG preset list when the session finishes. It
 * loads an exact browser selection of sheets, views or schedules in small batches and resolves a
 * planned file name for each item. It shows which of the chosen formats each item can produce and
 * builds the mixed export request. It also loads details for the grid rows on screen, queues sheet
 * list reloads and appends timing lines to a log. Batched work is posted back through BeginInvoke
 * with a captured generation number, and a batch quits when that number no longer matches the
 * field. insideRevitContext is raised and then restored around work that must run inside the Revit
 * context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath;

internal sealed partial class SmartExporterForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Runs only when RunInRevitContext returns true. Refuses to start while a setup session is
    /// open or another operation is running. Every outcome goes through CompleteDwgSetup: the
    /// session's completion callback, or the catch when Open throws.
    /// </summary>
    private void EditDwgSetup()
    {
        if (!RunInRevitContext(EditDwgSetup))
        {
            return;
        }

        // Only one setup session may exist, and none may start while another exporter operation
        // holds executionInProgress.
        if (dwgSetupSession != null || executionInProgress)
        {
            return;
        }

        // The current choice and the full preset list are captured before the session opens.
        // CompleteDwgSetup uses them to pick a preset the user has just created.
        var selected = dwgPresetComboBox.SelectedItem as string;
        var previousNames = dwgPresetComboBox.Items.Cast<string>().ToArray();
        dwgSetupSession = new SmartExporterDwgSetupSession(
            new Autodesk.Revit.UI.UIApplication(document.Application),
            document,
            error => CompleteDwgSetup(selected, previousNames, error));
        try
        {
            // The busy flag is set before Open so other handlers stay idle while the session runs.
            // The form is hidden only when it is a top-level window, not when it is embedded.
            SetExecutionInProgress(true);
            dwgSetupSession.Open();
            if (TopLevel)
            {
                Hide();
            }
        }
        catch (Exception error)
        {
            // A failure in Open takes the same completion path, so the session is disposed, the
            // busy flag cleared, the form shown again and the error reported.
            CompleteDwgSetup(selected, previousNames, error);
        }
    }

    /// <summary>
    /// Receives the first error, or null. It disposes the session, reloads the preset combo from
    /// the document, restores the form and reports either the error or success. The session field
    /// is cleared even when Dispose throws, so a later EditDwgSetup can start a new session.
    /// </summary>
    private void CompleteDwgSetup(
        string selected,
        IList<string> previousNames,
        Exception error)
    {
        if (dwgSetupSession != null)
        {
            try
            {
                dwgSetupSession.Dispose();
            }
            catch (Exception disposeError)
            {
                // A disposal error is reported only when no earlier error exists, so the first
                // error is the one shown.
                error ??= disposeError;
            }
            finally
            {
                dwgSetupSession = null;
            }
        }

        // When the form is closing or disposed, the rest is skipped, including clearing the busy
        // flag and showing the form.
        if (IsDisposed || Disposing || lifecycleClosing)
        {
            return;
        }

        // The document may have closed while the setup dialog was open, so the form closes instead
        // of reading preset names.
        if (!document.IsValidObject)
        {
            Close();
            return;
        }

        // The previous value is saved and restored in finally, so a call that is already inside
        // the Revit context keeps its state.
        var previousContext = insideRevitContext;
        insideRevitContext = true;
        try
        {
            if (error == null)
            {
                var names = ExportPresetService.GetDwgPresetNames(document);
                // Example: the previous presets are {A, B}, B was selected, and the user renamed B
                // to C. B is now gone, and the difference with previous names (case ignored) is
                // {C}, so C is selected. With zero or several new names, the first preset is
                // selected, or null when the list is empty.
                if (!names.Contains(selected))
                {
                    var added = names
                        .Except(previousNames, StringComparer.CurrentCultureIgnoreCase)
                        .ToArray();
                    selected = added.Length == 1 ? added[0] : names.FirstOrDefault();
                }

                // BeginUpdate and EndUpdate batch the repaint. EndUpdate sits in finally so the
                // combo never stays frozen if adding items throws.
                dwgPresetComboBox.BeginUpdate();
                try
                {
                    dwgPresetComboBox.Items.Clear();
                    foreach (var name in names)
                    {
                        dwgPresetComboBox.Items.Add(name);
                    }

                    SelectSavedOrFirst(dwgPresetComboBox, selected);
                }
                finally
                {
                    dwgPresetComboBox.EndUpdate();
                }

                dwgPresetTouched = true;
                UpdatePresetEnabledStates();
            }
        }
        catch (Exception preserveError)
        {
            // This branch runs only when error was null, so a refresh failure takes its place for
            // the report below and nothing is lost.
            error = preserveError;
        }
        finally
        {
            insideRevitContext = previousContext;
            // The busy flag is cleared and the hidden top-level form is shown and activated on
            // every path that passes the closing check.
            SetExecutionInProgress(false);
            if (TopLevel)
            {
                Show();
                Activate();
            }
        }

        // The report appears after the form is visible again, with the form as its owner.
        if (error != null)
        {
            ZalnetraUi.ShowReport(
                this,
                "DWG Setup",
                "Could Not Open DWG Setup",
                error.Message);
            return;
        }

        statusLabel.Text = "DWG setups refreshed. Save or Sync the RVT to retain project changes.";
        statusLabel.ForeColor = ZalnetraUi.Positive;
        SchedulePreview();
    }

    /// <summary>
    /// Nulling the template makes the next EnsureMixedNames start over from the first item. Bumping
    /// the generation makes any batch already posted drop out.
    /// </summary>
    private void InvalidateMixedNames()
    {
        mixedNamingTemplate = null;
        mixedNamingInProgress = false;
        mixedNamingGeneration++;
    }

    /// <summary>
    /// Refreshes capabilities and planned names for the current naming template, a few items at a
    /// time. It returns true when every item is done. It returns false after posting a
    /// continuation, and the caller must then stop. Progress lives in mixedNamingIndex between
    /// calls.
    /// </summary>
    private bool EnsureMixedNames()
    {
        // A changed template restarts the pass from index 0 under a new generation.
        if (mixedNamingTemplate != namingTemplate)
        {
            mixedNamingTemplate = namingTemplate;
            mixedNamingIndex = 0;
            mixedNamingInProgress = true;
            mixedNamingGeneration++;
        }

        if (!mixedNamingInProgress)
        {
            return true;
        }

        var generation = mixedNamingGeneration;
        var work = Stopwatch.StartNew();
        var processed = 0;
        // Each call handles at least one item, then stops after 64 items or 25 ms. Example: if
        // each Describe takes 10 ms, the loop runs at 0, 10 and 20 ms and stops at 30 ms after
        // three items.
        while (mixedNamingIndex < sheets.Count
            && (processed == 0 || (processed < 64 && work.ElapsedMilliseconds < 25)))
        {
            var item = sheets[mixedNamingIndex++];
            processed++;
            try
            {
                // Capabilities are re-read before naming, because the element may have changed
                // since the selection was loaded.
                var refreshed = MixedExportApi.Describe(document, item.UniqueId);
                item.SheetName = refreshed.SheetName;
                item.SheetNumber = refreshed.SheetNumber;
                item.Formats = refreshed.Formats;
                item.TransferReason = refreshed.TransferReason;
                item.ItemKind = refreshed.ItemKind;
                item.CanBePrinted = refreshed.CanBePrinted;
                // A non-empty transfer reason is thrown so the catch records it as the naming
                // reason and leaves the planned name blank.
                if (item.TransferReason.Length > 0)
                {
                    throw new InvalidOperationException(item.TransferReason);
                }
                item.MixedPlannedName = MixedNaming.Resolve(
                    document,
                    document.GetElement(item.UniqueId) as Autodesk.Revit.DB.View,
                    namingTemplate);
                item.MixedNameReason = "";
            }
            catch (Exception error)
            {
                item.MixedPlannedName = "";
                item.MixedNameReason = error.Message;
            }
        }

        // When items remain, export is disabled and progress is shown. The next batch is posted so
        // the UI can repaint between batches.
        if (mixedNamingIndex < sheets.Count)
        {
            requestReady = false;
            exportButton.Enabled = false;
            statusLabel.Text = "Refreshing naming/capabilities " + mixedNamingIndex + " / " + sheets.Count + ". Nothing exported.";
            MethodInvoker next = () =>
            {
                // The captured generation drops this batch if names were invalidated or the
                // template changed after posting. RefreshMixedPreview calls back into
                // EnsureMixedNames, which resumes at mixedNamingIndex.
                if (IsDisposed || Disposing || generation != mixedNamingGeneration)
                {
                    return;
                }
                if (RunInRevitContext(RefreshMixedPreview))
                {
                    RefreshMixedPreview();
                }
            };
            BeginInvoke(next);
            return false;
        }

        mixedNamingInProgress = false;
        return true;
    }

    /// <summary>
    /// Opens the naming dialog with a token catalog sized to the checked items that support at
    /// least one format. The three common view fields are offered with that count as both of their
    /// counts. The first checked item that resolves to a View serves as the sample. On OK, the new
    /// template invalidates every planned name and a preview refresh is scheduled.
    /// </summary>
    private void SetMixedNamingSystem()
    {
        var checkedCount = sheets.Count(i => i.IsChecked && i.Formats != MixedFormat.None);
        var catalog = new NamingTokenCatalog { SheetScopeCount = checkedCount };
        foreach (var name in new[] { "ViewName", "ViewId", "ViewType" })
        {
            catalog.Options.Add(new NamingTokenOption(
                NamingTokenSource.CommonFields,
                name,
                "{" + name + "}",
                checkedCount,
                checkedCount));
        }

        var firstChecked = sheets.Where(i => i.IsChecked)
            .Select(i => document.GetElement(i.UniqueId) as Autodesk.Revit.DB.View)
            .FirstOrDefault(v => v != null);
        using var dialog = new NamingSystemForm(
            document,
            new List<ElementId>(),
            catalog,
            documentCache,
            namingTemplate,
            firstChecked);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            SetNamingTemplate(dialog.NamingTemplate);
            InvalidateMixedNames();
            SchedulePreview();
        }
    }

    internal bool BrowserSelectionActive => browserSelection != null;
    /// <summary>
    /// Every pending operation blocks a new selection. ApplyExactBrowserSelection throws rather
    /// than waits when this is false.
    /// </summary>
    internal bool CanReceiveBrowserSelection =>
        !executionInProgress
        && !handoffPending
        && !embeddedSubmitPending
        && !pdfPreviewInProgress
        && !closePersistencePending
        && !lifecycleClosing;

    /// <summary>
    /// Swaps the form into browser-selection mode for a selection owned by this open document. It
    /// resets grid, filter and sheet-set state, bumps generations, shows the mixed format controls,
    /// then starts loading the items in batches. Both guard failures throw
    /// InvalidOperationException before any state changes.
    /// </summary>
    internal void ApplyExactBrowserSelection(ExactExportSelection selection)
    {
        if (selection == null || !selection.Owns(document) || !document.IsValidObject)
        {
            throw new InvalidOperationException("The selection belongs to a different or closed document.");
        }
        if (!CanReceiveBrowserSelection)
        {
            throw new InvalidOperationException("Finish or cancel the current exporter operation before replacing selection.");
        }

        var previousContext = insideRevitContext;
        insideRevitContext = true;
        try
        {
            // Edits, selection and pending checkbox targets are cleared so checkbox state from the
            // old rows cannot apply to the new ones.
            updatingGrid = true;
            try
            {
                sheetGrid.CancelEdit();
                sheetGrid.ClearSelection();
                sheetSelectionAnchorRowIndex = -1;
                pendingCheckboxTargets = null;
                pendingCheckboxRow = -1;
                pendingCheckboxDestination = null;
            }
            finally { updatingGrid = false; }

            // Every generation counter is bumped, and the progress flags are cleared, so work
            // tagged with an older generation can be recognised as stale.
            InvalidateMixedNames();
            legacyBrowserSheetCollection = false;
            browserSelection = selection;
            browserSelectionGeneration++;
            browserSelectionIndex = 0;
            browserCollecting = true;
            sheetCollectionGeneration++;
            sheetParameterGeneration++;
            sheetCollectionInProgress = false;
            sheetParameterCollectionInProgress = false;
            sheetParametersReady = false;
            sheetDetailsPending = false;
            sheetListRefreshPending = false;
            sheetSearchPending = false;
            pendingSelectedSheetUniqueIds = selection.UniqueIds.ToList();
            pendingSheetSetName = "";
            previewTimer.Stop();
            settingsTimer.Stop();
            sheets.Clear();
            sheetGrid.Rows.Clear();
            sheetsCollected = false;
            // Marking the initial collection as scheduled and clearing the grid keep export
            // disabled until loading finishes.
            initialSheetCollectionScheduled = true;
            requestReady = false;
            exportButton.Enabled = false;
            searchTextBox.Text = "";
            sheetFilterParameterComboBox.SelectedIndex = -1;
            sheetFilterParameterComboBox.Tag = null;
            pendingSheetFilterValue = null;
            sheetFilterOperatorComboBox.SelectedItem = "Contains";
            sheetFilterParameterComboBox.Enabled = false;
            sheetFilterValueComboBox.SelectedIndex = -1;
            sheetFilterValueComboBox.Text = "";
            sheetSetComboBox.Enabled = false;
            foreach (var button in new[]
            {
                updateSheetSetButton, saveSheetSetAsButton, renameSheetSetButton, deleteSheetSetButton
            })
            {
                button.Enabled = false;
            }
            collectSheetsButton.Text = "Reload selection";
            // The grid columns are relabelled because rows may hold views and schedules as well as
            // sheets.
            sheetGrid.Columns[1].HeaderText = "Kind / number";
            sheetGrid.Columns[2].HeaderText = "Item name";
            sheetGrid.Columns[3].HeaderText = "Output filename";
            // The mixed format checkboxes exist only after AddMixedFormats has run, so null means
            // there is nothing to show.
            if (mixedPng != null)
            {
                mixedPng.Visible = mixedXlsx.Visible = mixedTsv.Visible = true;
            }
            if (workflow != null)
            {
                workflow.SetMixedFormats(true);
            }
            pdfSupportLabel.Text = "Per-item capabilities are shown on Selection.";
            pdfSupportLabel.AutoEllipsis = true;
            togetherButton.Enabled = false;
            pdfPreviewButton.Enabled = false;
            statusLabel.Text = "Loading exact browser selection. Export has not started.";
            ContinueExactSelection(browserSelectionGeneration);
        }
        finally
        {
            insideRevitContext = previousContext;
        }
    }

    /// <summary>
    /// Describes the selection's ids in batches under the same 64-item or 25 ms limit as naming. If
    /// every loaded item is a sheet with no transfer reason, the form falls back to ordinary sheet
    /// collection. Otherwise it stays in mixed mode and builds the grid from the described items.
    /// </summary>
    private void ContinueExactSelection(int generation)
    {
        // A newer selection, or a closing form, makes this continuation a no-op.
        if (generation != browserSelectionGeneration || browserSelection == null
            || IsDisposed || Disposing || lifecycleClosing)
        {
            return;
        }
        var work = Stopwatch.StartNew();
        var processed = 0;
        while (browserSelectionIndex < browserSelection.UniqueIds.Length
            && (processed == 0 || (processed < 64 && work.ElapsedMilliseconds < 25)))
        {
            var sheet = MixedExportApi.Describe(
                document, browserSelection.UniqueIds[browserSelectionIndex++]);
            sheets.Add(sheet);
            processed++;
        }

        if (browserSelectionIndex < browserSelection.UniqueIds.Length)
        {
            MethodInvoker next = () =>
            {
                if (generation != browserSelectionGeneration
                    || IsDisposed || Disposing)
                {
                    return;
                }
                System.Action task = () => ContinueExactSelection(generation);
                // It continues inline when RunInRevitContext returns true. Otherwise the task
                // handed to it carries the same generation.
                if (RunInRevitContext(task))
                {
                    ContinueExactSelection(generation);
                }
            };
            BeginInvoke(next);
            return;
        }

        // Example: three plain sheets take the sheet collection path. Two sheets and a schedule,
        // or an empty selection, stay in mixed mode.
        if (sheets.Count > 0 && sheets.All(
            i => i.ItemKind == "Sheet" && string.IsNullOrEmpty(i.TransferReason)))
        {
            browserCollecting = false;
            legacyBrowserSheetCollection = true;
            sheetsCollected = false;
            sheetSetComboBox.Enabled = true;
            collectSheetsButton.Text = "Collect Sheets";
            BeginSheetCollection();
            return;
        }
        browserCollecting = false;
        sheetsCollected = true;
        sheetCollectionInProgress = false;
        sheetParametersReady = false;
        sheetParametersReady = false;
        collectSheetsButton.Enabled = true;
        RebuildSheetGrid(false);
        RefreshPreview();
    }

    /// <summary>
    /// In browser mode, the mixed plan is used when nothing is checked, when a checked item is not
    /// a sheet, or when PNG is requested for a checked printable item. Only sheets exported to PDF
    /// or DWG use the normal plan.
    /// </summary>
    private bool NeedsMixedPlan()
        => browserSelection != null &&
            (!sheets.Any(i => i.IsChecked) ||
            sheets.Any(i => i.IsChecked && i.ItemKind != "Sheet") ||
            sheets.Any(i => i.IsChecked && i.CanBePrinted && (SelectedMixedFormats() & MixedFormat.Png) != 0));

    /// <summary>
    /// PDF and DWG come from the export format combo and the other formats from the checkboxes. The
    /// null checks cover calls made before AddMixedFormats has created them.
    /// </summary>
    private MixedFormat SelectedMixedFormats()
    {
        var format = MixedFormat.None;
        if (exportFormatComboBox.SelectedItem is ExportFormatChoice choice)
        {
            if (choice.ExportPdf)
            {
                format |= MixedFormat.Pdf;
            }
            if (choice.ExportDwg)
            {
                format |= MixedFormat.Dwg;
            }
        }
        if (mixedPng != null && mixedPng.Checked)
        {
            format |= MixedFormat.Png;
        }
        if (mixedXlsx != null && mixedXlsx.Checked)
        {
            format |= MixedFormat.Xlsx;
        }
        if (mixedTsv != null && mixedTsv.Checked)
        {
            format |= MixedFormat.Tsv;
        }
        return format;
    }

    /// <summary>
    /// Creates the three format checkboxes hidden and restores their PNG, XLSX and TSV state from
    /// saved memory. Changes are saved and previewed only in browser mode. A save failure goes to
    /// the status line, and the preview is still scheduled.
    /// </summary>
    private void AddMixedFormats(FlowLayoutPanel picker)
    {
        mixedPng = new SmartExporterGlyphCheckBox { Text = "PNG", Width = 80, Height = 32, Visible = false };
        mixedXlsx = new SmartExporterGlyphCheckBox { Text = "XLSX", Width = 80, Height = 32, Visible = false };
        mixedTsv = new SmartExporterGlyphCheckBox { Text = "TSV", Width = 80, Height = 32, Visible = false };
        var remembered = MixedFormatMemory.Load();
        mixedPng.Checked = (remembered & MixedFormat.Png) != 0;
        mixedXlsx.Checked = (remembered & MixedFormat.Xlsx) != 0;
        mixedTsv.Checked = (remembered & MixedFormat.Tsv) != 0;
        foreach (var check in new[] { mixedPng, mixedXlsx, mixedTsv })
        {
            picker.Controls.Add(check);
            check.CheckedChanged += (_, _) =>
            {
                if (browserSelection != null)
                {
                    try
                    {
                        MixedFormatMemory.Save(SelectedMixedFormats());
                    }
                    catch (Exception error)
                    {
                        statusLabel.Text = "Format memory could not be saved: " + error.Message;
                    }
                    SchedulePreview();
                }
            };
        }
    }

    /// <summary>
    /// Returns early while loading or outside the Revit context, and returns early when naming has
    /// more batches posted. Otherwise it writes each row's planned name and status, then sets
    /// export readiness.
    /// </summary>
    private void RefreshMixedPreview()
    {
        if (browserSelection == null || browserCollecting)
        {
            return;
        }
        if (!RunInRevitContext(RefreshMixedPreview))
        {
            return;
        }
        if (!EnsureMixedNames())
        {
            return;
        }

        var requested = SelectedMixedFormats();
        var checkedCount = sheets.Count(i => i.IsChecked);
        var readyCount = 0;
        updatingGrid = true;
        try
        {
            foreach (DataGridViewRow row in sheetGrid.Rows)
            {
                if (row.Tag is not SheetExportItem item)
                {
                    continue;
                }
                // Example: an item supports PDF and DWG, and PDF and PNG are requested. Possible
                // is PDF and unavailable is PNG, so a checked row reads Ready for PDF and lists
                // PNG as unavailable.
                var possible = item.Formats & requested;
                var availableReason = !string.IsNullOrEmpty(item.TransferReason)
                    ? item.TransferReason
                    : MixedCapabilityPolicy.Describe(item.Formats);
                var unavailable = MixedCapabilityPolicy.Describe(requested & ~item.Formats);
                if (item.ItemKind == "Schedule" || item.ItemKind == "Panel schedule")
                {
                    availableReason += " | Table outputs contain displayed text; graphics, merges and original styling are not preserved. Graphic cells are rejected.";
                }
                // Only checked items count as ready, and only when they have a possible format and
                // no naming error.
                if (item.IsChecked)
                {
                    if (possible != 0 && string.IsNullOrEmpty(item.MixedNameReason))
                    {
                        readyCount++;
                    }
                    availableReason = (possible == 0 ? "No chosen format supported. " : "Ready: " + MixedCapabilityPolicy.Describe(possible) + ". ") + availableReason;
                    if (unavailable.Length > 0)
                    {
                        availableReason += " | Unavailable: " + unavailable;
                    }
                }
                if (!string.IsNullOrEmpty(item.MixedNameReason))
                {
                    availableReason += " | " + item.MixedNameReason;
                }
                item.PreviewStatus = availableReason;
                row.Cells[2].Value = item.SheetName;
                row.Cells[3].Value = item.MixedPlannedName;
                row.Cells[4].Value = "";
                row.Cells[5].Value = availableReason;
                // Items that support no format at all use the danger colour, whether or not they
                // are checked.
                row.DefaultCellStyle.ForeColor = item.Formats == MixedFormat.None ? ZalnetraUi.Danger : ZalnetraUi.TextPrimary;
            }
        }
        finally { updatingGrid = false; }
        // Export needs at least one checked item, at least one ready item and at least one
        // requested format.
        requestReady = checkedCount > 0 && readyCount > 0 && requested != MixedFormat.None;
        exportButton.Enabled = requestReady && !executionInProgress;
        // Combined output and the PDF preview are not offered for mixed selections.
        pdfPreviewButton.Enabled = false;
        togetherButton.Enabled = false;
        statusLabel.Text = checkedCount + " items checked; " + readyCount + " have a chosen format. Unsupported item/format pairs are reported; nothing exports until Export.";
        if (workflow != null)
        {
            workflow.SelectionCount.Text = checkedCount + " items selected";
            workflow.NextButton.Enabled = checkedCount > 0 && !executionInProgress;
            // The output page is rebuilt only while it is showing. It gets one row per checked
            // item and requested format, and it falls back to the output folder when no planned
            // name exists.
            if (workflow.Pages.SelectedIndex == 2)
            {
                workflow.OutputGrid.Rows.Clear();
                foreach (var output in sheets.Where(i => i.IsChecked))
                {
                    foreach (MixedFormat format in MixedCapabilityPolicy.Values(requested))
                    {
                        var outputStatus = (output.Formats & format) == 0
                            ? "Unavailable for this item"
                            : output.PreviewStatus;
                        var isTable = output.ItemKind == "Schedule" || output.ItemKind == "Panel schedule";
                        workflow.OutputGrid.Rows.Add(
                            output.SheetNumber,
                            output.SheetName,
                            format.ToString().ToUpperInvariant(),
                            "Native / displayed table",
                            "Preserved",
                            string.IsNullOrEmpty(output.MixedPlannedName)
                                ? outputFolderTextBox.Text
                                : MixedOutputFiles.PreviewPath(BuildRequest(), output.MixedPlannedName, format, isTable),
                            outputStatus);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the request from the form, then restricts it to the checked ids and the names shown
    /// in the preview. PDF and DWG stay with the base request, while the other formats go into
    /// AdditionalFormats. It returns false after a report when the request cannot run, and sets
    /// Request only on success.
    /// </summary>
    private bool TryPrepareMixedExport(out SmartExportRequest request, out SmartExportPlan plan)
    {
        request = BuildRequest();
        plan = new SmartExportPlan();
        request.IsBrowserSelection = true;
        request.AdditionalFormats = SelectedMixedFormats() & ~(MixedFormat.Pdf | MixedFormat.Dwg);
        request.ExactUniqueIds = sheets.Where(i => i.IsChecked).Select(i => i.UniqueId).ToArray();
        request.ExpectedMixedNames = sheets
            .Where(i => i.IsChecked)
            .ToDictionary(
                i => i.UniqueId,
                i => i.MixedPlannedName ?? "",
                StringComparer.Ordinal);
        // An empty selection or no chosen format is refused outright, never widened to every item.
        if (browserCollecting || request.ExactUniqueIds.Length == 0 || SelectedMixedFormats() == MixedFormat.None)
        {
            ZalnetraUi.ShowReport(
                this,
                "BRIVOTO Exporter",
                "Export Cannot Start",
                "Choose at least one item and one supported output format. Empty selection never exports all.");
            return false;
        }
        // Combined PDF output is rejected for browser selections, so separate files are required.
        if (request.ExportPdf && request.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile)
        {
            ZalnetraUi.ShowReport(
                this,
                "BRIVOTO Exporter",
                "Export Cannot Start",
                "Browser mixed selections currently require Separate files. Normal sheet combined export is unchanged.");
            return false;
        }
        try
        {
            // A folder that fails validation is reported with its own message, and nothing is
            // exported.
            MixedOutputFiles.ValidateFolder(request.OutputFolder);
        }
        catch (Exception error)
        {
            ZalnetraUi.ShowReport(
                this,
                "BRIVOTO Exporter",
                "Export Cannot Start",
                error.Message);
            return false;
        }
        Request = request;
        return true;
    }

    /// <summary>
    /// The search runs as part of the next scheduled preview pass rather than at once.
    /// </summary>
    private void ScheduleSheetSearch()
    {
        sheetSearchPending = true;
        SchedulePreview();
    }

    /// <summary>
    /// Loads revision and paper size for rows on screen, in normal sheet mode or the sheet fallback
    /// of browser mode only. It posts at most one load at a time, and skips while hidden, minimized
    /// or busy. The pending flag is reset in finally, and the load posts itself again when rows
    /// remain.
    /// </summary>
    private void QueueVisibleSheetDetails()
    {
        if (browserSelection != null && !legacyBrowserSheetCollection)
        {
            return;
        }
        if (sheetDetailsPending || !sheetsCollected || sheetCollectionInProgress ||
            IsDisposed || Disposing || lifecycleClosing || executionInProgress ||
            !Visible || WindowState == FormWindowState.Minimized || !IsHandleCreated)
        {
            return;
        }

        sheetDetailsPending = true;
        BeginInvoke((MethodInvoker)(() =>
        {
            if (IsDisposed || Disposing || lifecycleClosing)
            {
                sheetDetailsPending = false;
                return;
            }

            System.Action action = () =>
            {
                var moreVisibleRows = false;
                try
                {
                    moreVisibleRows = LoadVisibleSheetDetails();
                }
                finally
                {
                    sheetDetailsPending = false;
                }
                if (moreVisibleRows)
                {
                    QueueVisibleSheetDetails();
                }
            };
            if (RunInRevitContext(action))
            {
                action();
            }
        }));
    }

    /// <summary>
    /// Returns true when the 40 ms budget ran out with rows still unloaded. Example: with the first
    /// shown row at 10 and 20 rows displayed, rows 10 to 29 are scanned; stopping after row 15
    /// returns true because 16 &lt; 30.
    /// </summary>
    private bool LoadVisibleSheetDetails()
    {
        if (!sheetsCollected || sheetCollectionInProgress || executionInProgress ||
            WindowState == FormWindowState.Minimized || !sheetGrid.Visible)
        {
            return false;
        }

        var first = sheetGrid.FirstDisplayedScrollingRowIndex;
        if (first < 0)
        {
            return false;
        }

        var last = Math.Min(sheetGrid.Rows.Count, first + sheetGrid.DisplayedRowCount(true));
        var work = Stopwatch.StartNew();
        var loaded = 0;
        for (var rowIndex = first; rowIndex < last; rowIndex++)
        {
            var row = sheetGrid.Rows[rowIndex];
            if (row.Tag is not SheetExportItem item)
            {
                continue;
            }

            var hadCachedDetails = documentCache.HasSheetDisplayInfo(item.SheetId);
            // A row is skipped when its cache entry exists and both cells already match, so
            // scrolling back costs nothing.
            if (hadCachedDetails && item.PaperSize != null &&
                Equals(row.Cells[6].Value, item.Revision) && Equals(row.Cells[7].Value, item.PaperSize))
            {
                continue;
            }

            ApplySheetDisplayInfo(item);
            // Only cache misses count toward the logged number, so timings reflect real loads.
            if (!hadCachedDetails)
            {
                loaded++;
            }
            if (!Equals(row.Cells[6].Value, item.Revision))
            {
                row.Cells[6].Value = item.Revision;
            }
            if (!Equals(row.Cells[7].Value, item.PaperSize))
            {
                row.Cells[7].Value = item.PaperSize;
            }

            if (work.ElapsedMilliseconds >= 40)
            {
                if (loaded > 0)
                {
                    RecordPerformance("visible-details", loaded, work.ElapsedMilliseconds, work.ElapsedMilliseconds);
                }
                return rowIndex + 1 < last;
            }
        }

        if (loaded > 0)
        {
            RecordPerformance("visible-details", loaded, work.ElapsedMilliseconds, work.ElapsedMilliseconds);
        }
        return false;
    }

    /// <summary>
    /// Posts one reload while a refresh is pending and the form can show it. The queued flag blocks
    /// a second post. The conditions are checked again when the post runs, because state may have
    /// changed in between.
    /// </summary>
    private void QueueSheetListRefresh()
    {
        if (browserSelection != null && !legacyBrowserSheetCollection)
        {
            return;
        }
        if (!sheetListRefreshPending || sheetListRefreshQueued || sheetCollectionInProgress ||
            executionInProgress || IsDisposed || Disposing || lifecycleClosing ||
            !IsHandleCreated || !Visible || WindowState == FormWindowState.Minimized)
        {
            return;
        }

        sheetListRefreshQueued = true;
        BeginInvoke((MethodInvoker)(() =>
        {
            sheetListRefreshQueued = false;
            if (sheetListRefreshPending && !executionInProgress && !IsDisposed && !Disposing &&
                !lifecycleClosing && Visible && WindowState != FormWindowState.Minimized)
            {
                BeginSheetCollection();
            }
        }));
    }

    /// <summary>
    /// Ids that no longer resolve to a ViewSheet leave the item unchanged.
    /// </summary>
    private void ApplySheetDisplayInfo(SheetExportItem item)
    {
        if (document.GetElement(item.SheetId) is not ViewSheet sheet)
        {
            return;
        }

        var info = documentCache.GetSheetDisplayInfo(sheet);
        item.Revision = info.Revision;
        item.PaperSize = info.PaperSize;
        item.Orientation = info.Orientation;
    }

    /// <summary>
    /// Appends one line per call to a daily file named by UTC date, under the local application
    /// data folder. Numbers are written in invariant culture, with a round-trip UTC timestamp. Once
    /// a file passes 1 MiB, further lines that day are dropped. Any failure is swallowed.
    /// </summary>
    private void RecordPerformance(
        string phase,
        int count,
        long wallMilliseconds,
        long workMilliseconds)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZALNETRA",
                "SmartExporter",
                "performance");
            Directory.CreateDirectory(folder);
            var line = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0:O} session={1} phase={2} count={3} wall_ms={4} work_ms={5} tool={6}\r\n",
                DateTime.UtcNow,
                performanceSession,
                phase,
                count,
                wallMilliseconds,
                workMilliseconds,
                SmartExporterReleaseInfo.Current.Version);
            var path = Path.Combine(
                folder,
                "timings-" +
                DateTime.UtcNow.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) +
                ".log");
            if (File.Exists(path) && new FileInfo(path).Length > 1024 * 1024)
            {
                return;
            }

            File.AppendAllText(path, line, new UTF8Encoding(false));
        }
        catch
        {
            // Performance logging is advisory and must never change exports.
        }
    }
}
