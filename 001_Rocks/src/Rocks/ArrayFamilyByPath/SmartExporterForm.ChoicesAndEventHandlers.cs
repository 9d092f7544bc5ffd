/*
 * Holds the exporter form's list-item types and the handlers wired to its controls. SheetSetChoice
 * and ExportFormatChoice wrap values for combo boxes, and their ToString supplies the text shown.
 * Most handlers pass straight through to other form methods. The option handlers end by calling
 * SchedulePreview. The preview timer tick then rebuilds a pending sheet search, saves a recovery
 * snapshot keyed by the current document, and refreshes the preview once sheets are collected. The
 * workflow helpers build combo and check rows whose edits go through WorkflowPdfEdited into
 * currentPdfSetup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : Form
    {
        private enum SavedSettingsKind
        {
            None,
            Draft,
            LocalProfile,
            NetworkProfile,
            Project
        }

        /// <summary>
        /// Combo item for a sheet set. The public constructor copies the fields of a
        /// SmartExporterSheetSetInfo. Manual() builds the entry for an unsaved custom selection,
        /// whose Id stays null and whose counts stay zero.
        /// </summary>
        private sealed class SheetSetChoice
        {
            public SheetSetChoice(SmartExporterSheetSetInfo info)
            {
                Id = info.Id;
                Name = info.Name;
                SheetCount = info.SheetCount;
                OtherViewCount = info.OtherViewCount;
                IsAutomatic = info.IsAutomatic;
            }

            private SheetSetChoice()
            {
                IsManual = true;
                Name = "Custom selection (not saved)";
            }

            public ElementId Id { get; private set; }
            public string Name { get; private set; }
            public int SheetCount { get; private set; }
            public int OtherViewCount { get; private set; }
            public bool IsAutomatic { get; private set; }
            public bool IsManual { get; private set; }

            public static SheetSetChoice Manual()
            {
                return new SheetSetChoice();
            }

            /// <summary>
            /// Example: Name "A", 12 sheets, 3 other views and automatic give "A  (12 sheet(s) · +3
            /// other view(s) · automatic)". With no other views and not automatic, the text is only
            /// "A  (12 sheet(s))". The manual entry shows just its name.
            /// </summary>
            public override string ToString()
            {
                if (IsManual)
                    return Name;

                string automatic = IsAutomatic ? " · automatic" : string.Empty;
                string otherViews = OtherViewCount > 0
                    ? " · +" + OtherViewCount.ToString() + " other view(s)"
                    : string.Empty;
                return Name + "  (" +
                    SheetCount.ToString() + " sheet(s)" + otherViews + automatic + ")";
            }
        }

        /// <summary>
        /// Combo item pairing display text with the two format flags, PDF and DWG, that the choice
        /// turns on; both flags may be true.
        /// </summary>
        private sealed class ExportFormatChoice
        {
            public ExportFormatChoice(string text, bool exportPdf, bool exportDwg)
            {
                Text = text;
                ExportPdf = exportPdf;
                ExportDwg = exportDwg;
            }

            public string Text { get; private set; }
            public bool ExportPdf { get; private set; }
            public bool ExportDwg { get; private set; }

            public override string ToString()
            {
                return Text;
            }
        }

        /// <summary>
        /// Builds a drop-down that allows no typed text. If value is null or not among values,
        /// SelectedIndex stays -1 and the first item is picked instead, so the combo shows a choice
        /// whenever it has any items.
        /// </summary>
        private static ComboBox WorkflowCombo(string value, IEnumerable<string> values)
        {
            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (string item in values) combo.Items.Add(item);
            combo.SelectedItem = value;
            if (combo.SelectedIndex < 0 && combo.Items.Count > 0) combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// WorkflowValue gets the given row and the combo goes one row below it, so one call uses
        /// both row and row + 1.
        /// </summary>
        private void AddWorkflowCombo(TableLayoutPanel grid, int row,
            string label, string value, IEnumerable<string> values, Action<string> update)
        {
            WorkflowValue(grid, row, label);
            ComboBox combo = WorkflowCombo(value, values);
            SmartExporterWorkflowLayout.Place(grid, combo, 0, row + 1);
            // The handler is attached after the first selection is set, so building the combo
            // never calls update. Each later change passes the selected text to update, then runs
            // WorkflowPdfEdited.
            combo.SelectedIndexChanged += delegate
            {
                update(combo.Text);
                WorkflowPdfEdited();
            };
        }

        /// <summary>
        /// Unlike the combo, the check takes a single row and carries its own label text.
        /// </summary>
        private void AddWorkflowCheck(TableLayoutPanel grid, int row,
            string label, bool value, Action<bool> update)
        {
            SmartExporterGlyphCheckBox check = new SmartExporterGlyphCheckBox
            {
                Text = label,
                Checked = value,
                AutoEllipsis = true
            };
            SmartExporterWorkflowLayout.Place(grid, check, 0, row);
            // This fires for any change to Checked, including range toggles that ApplyCheckedState
            // makes on sibling checks.
            check.CheckedChanged += delegate
            {
                update(check.Checked);
                WorkflowPdfEdited();
            };
        }

        /// <summary>
        /// Turns a workflow edit into the active PDF setup. It enables workflowSetup, ties it to
        /// workflowPreset, clears AlwaysUseRaster, and stores workflowSetup.Clone() in
        /// currentPdfSetup before updating the button text and scheduling a preview.
        /// </summary>
        private void WorkflowPdfEdited()
        {
            // Returns early while loadingWorkflowFields is set, so field loading is not taken as
            // an edit. It also returns early when no workflowSetup exists yet.
            if (loadingWorkflowFields || workflowSetup == null) return;
            workflowSetup.Enabled = true;
            workflowSetup.BasePresetName = workflowPreset;
            workflowSetup.AlwaysUseRaster = false;
            currentPdfSetup = workflowSetup.Clone();
            UpdatePdfSetupButtonText();
            SchedulePreview();
        }

        /// <summary>
        /// Every call updates the selection count and the Next button. The output grid is rebuilt
        /// only while page index 2 is showing. Each plan item is matched back to its
        /// SheetExportItem by sheet id, and items with no sheet or no match are skipped.
        /// </summary>
        private void UpdateWorkflowPlan(
            SmartExportRequest request, SmartExportPlan plan, int selected)
        {
            if (workflow == null) return;
            workflow.SelectionCount.Text = selected.ToString() + " sheets selected";
            // Next stays disabled when nothing is selected or while an export is running.
            workflow.NextButton.Enabled = selected > 0 && !executionInProgress;
            if (workflow.Pages.SelectedIndex != 2) return;
            workflow.OutputGrid.Rows.Clear();
            // ToDictionary throws ArgumentException if two sheets share a SheetId, so each item in
            // sheets must have a distinct id.
            Dictionary<ElementId, SheetExportItem> byId =
                sheets.ToDictionary(delegate(SheetExportItem item) { return item.SheetId; });
            foreach (SmartExportPlanItem planned in plan.Items)
            {
                SheetExportItem source;
                if (planned.Sheet == null || !byId.TryGetValue(planned.Sheet.Id, out source)) continue;
                // Issue messages are joined with "; ", so two issues "A" and "B" give "A; B". An
                // item with no issues shows "Ready".
                string issues = string.Join("; ",
                    planned.Issues.Select(delegate(ExportValidationIssue issue)
                    { return issue.Message; }).ToArray());
                if (issues.Length == 0) issues = "Ready";
                ApplySheetDisplayInfo(source);
                // A sheet gets one row for each format turned on in the request: with both on it
                // gets two rows, and with neither it gets none.
                foreach (string format in new string[] { "PDF", "DWG" })
                {
                    if (format == "PDF" ? !request.ExportPdf : !request.ExportDwg)
                        continue;
                    string path = format == "PDF" ? planned.PdfPath : planned.DwgPath;
                    string paper = source.PaperSize;
                    string orientation = source.Orientation;
                    SmartExporterPdfSetup setup = request.PdfSetup;
                    // The PDF row shows the setup's paper format instead of the sheet's only when
                    // all of these hold: the setup is enabled, native PDF is supported for the
                    // document, and the format is set and not "Default". Orientation is overridden
                    // as well unless it is "Auto". DWG rows keep the sheet's own values.
                    if (format == "PDF" && setup != null && setup.Enabled &&
                        RevitExportCompatibility.SupportsNativePdf(document) &&
                        !string.IsNullOrEmpty(setup.PaperFormat) &&
                        setup.PaperFormat != "Default")
                    {
                        paper = setup.PaperFormat;
                        if (setup.PageOrientation != "Auto")
                            orientation = setup.PageOrientation;
                    }
                    int row = workflow.OutputGrid.Rows.Add(new object[]
                    {
                        source.SheetNumber, source.SheetName, format, paper, orientation,
                        GetPreviewPath(request.OutputFolder, path), issues
                    });
                    // Rows for items with errors are drawn in the danger color, which marks both
                    // format rows of such an item.
                    if (planned.HasErrors)
                        workflow.OutputGrid.Rows[row].DefaultCellStyle.ForeColor = ZalnetraUi.Danger;
                }
            }
        }

        private void OnSavedSettingsLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenSavedSettingsLocation();
        }

        private void OnDisposeSavedSettingsToolTip(object sender, FormClosedEventArgs e)
        {
            savedSettingsToolTip.Dispose();
        }

        private void OnSaveProjectSettingsClick(object sender, EventArgs e)
        {
            SaveProjectSettings();
        }

        private void OnSaveProfileAsClick(object sender, EventArgs e)
        {
            SaveProfileAs();
        }

        private void OnImportProfileClick(object sender, EventArgs e)
        {
            ImportProfile();
        }

        private void OnFolderSettingChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        private void OnBrowseClick(object sender, EventArgs e)
        {
            BrowseForFolder();
        }

        private void OnNamingSystemChanged(object sender, EventArgs e)
        {
            SetNamingSystem();
        }

        /// <summary>
        /// exportFormatTouched is set only while neither initializing nor applyingState is set. The
        /// preset enabled states are updated on every change either way.
        /// </summary>
        private void OnExportFormatChanged(object sender, EventArgs e)
        {
            if (!initializing && !applyingState)
                exportFormatTouched = true;
            UpdatePresetEnabledStates();
            SchedulePreview();
        }

        private void OnFormatOptionChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        /// <summary>
        /// pdfPresetTouched follows the same guard as the format flag. The PDF setup reset runs
        /// before the preview is scheduled.
        /// </summary>
        private void OnPdfPresetChanged(object sender, EventArgs e)
        {
            if (!initializing && !applyingState)
                pdfPresetTouched = true;
            ResetPdfSetupWhenPresetChanges();
            SchedulePreview();
        }

        private void OnPdfSetupClick(object sender, EventArgs e)
        {
            EditPdfSetup();
        }

        /// <summary>
        /// dwgPresetTouched is set under the same guard as the other touched flags.
        /// </summary>
        private void OnDwgPresetChanged(object sender, EventArgs e)
        {
            if (!initializing && !applyingState)
                dwgPresetTouched = true;
            SchedulePreview();
        }

        private void OnDwgSetupClick(object sender, EventArgs e)
        {
            EditDwgSetup();
        }

        /// <summary>
        /// The field is cleared after disposal, so a second call does nothing.
        /// </summary>
        private void OnDisposeDwgSetupSession(object sender, EventArgs e)
        {
            if (dwgSetupSession != null)
            {
                dwgSetupSession.Dispose();
                dwgSetupSession = null;
            }
        }

        private void OnDwgOptionChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        private void OnPdfOptionChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        private void OnPdfOutputOptionChanged(object sender, EventArgs e)
        {
            UpdatePdfOutputEnabledState();
            SchedulePreview();
        }

        private void OnOutputOptionChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        private void OnSheetSetSelectionChanged(object sender, EventArgs e)
        {
            SheetSetSelectionChanged();
        }

        private void OnUpdateSheetSetClick(object sender, EventArgs e)
        {
            UpdateSelectedSheetSet();
        }

        private void OnSaveSheetSetClick(object sender, EventArgs e)
        {
            SaveCurrentSheetsAsSet();
        }

        private void OnRenameSheetSetClick(object sender, EventArgs e)
        {
            RenameSelectedSheetSet();
        }

        private void OnDeleteSheetSetClick(object sender, EventArgs e)
        {
            DeleteSelectedSheetSet();
        }

        /// <summary>
        /// documentCache is invalidated before BeginSheetCollection starts again.
        /// </summary>
        private void OnRefreshSheetsClick(object sender, EventArgs e)
        {
            documentCache.Invalidate();
            BeginSheetCollection();
        }

        private void OnSheetSearchChanged(object sender, EventArgs e)
        {
            ScheduleSheetSearch();
        }

        private void OnSelectVisibleClick(object sender, EventArgs e)
        {
            SetVisibleSelection(true);
        }

        /// <summary>
        /// Unchecks every item in sheets, then rebuilds the grid with RebuildSheetGrid(true) and
        /// marks the sheet set dirty.
        /// </summary>
        private void OnClearSelectionClick(object sender, EventArgs e)
        {
            foreach (SheetExportItem sheet in sheets)
                sheet.IsChecked = false;
            RebuildSheetGrid(true);
            MarkSheetSetDirty();
        }

        private void OnPreviewPdfClick(object sender, EventArgs e)
        {
            PreviewPdf();
        }

        private void OnExportClick(object sender, EventArgs e)
        {
            AcceptRequest();
        }

        private void OnHandoffClick(object sender, EventArgs e)
        {
            RequestHandoff();
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The timer is stopped first, so each scheduled tick runs once. A pending search rebuild
        /// runs before the recovery state is saved, and the preview is refreshed only after sheets
        /// have been collected.
        /// </summary>
        private void OnPreviewTimerTick(object sender, EventArgs e)
        {
            previewTimer.Stop();
            if (sheetSearchPending)
            {
                sheetSearchPending = false;
                RebuildSheetGrid(false);
            }
            SmartExporterSessionSettings.SaveRecovery(
                GetCurrentDocumentKey(), BuildSessionState());
            UpdateSavedSettingsStatus();
            if (sheetsCollected)
                RefreshPreview();
        }

        /// <summary>
        /// Stopping first makes the timer fire once for each start before session settings are
        /// saved.
        /// </summary>
        private void OnSettingsTimerTick(object sender, EventArgs e)
        {
            settingsTimer.Stop();
            SaveSessionSettings();
        }

        private void OnDisposeSettingsTimer(object sender, FormClosedEventArgs e)
        {
            settingsTimer.Dispose();
        }

        private void OnDisposePreviewTimer(object sender, FormClosedEventArgs e)
        {
            previewTimer.Dispose();
        }

        /// <summary>
        /// The image may never have been created, hence the null check.
        /// </summary>
        private void OnDisposeTogetherButtonImage(object sender, FormClosedEventArgs e)
        {
            if (togetherButtonImage != null)
                togetherButtonImage.Dispose();
        }

        /// <summary>
        /// Page index 2 is the page whose OutputGrid UpdateWorkflowPlan fills. There, Enter
        /// triggers the export button and the preview is refreshed; on every other page, Enter goes
        /// to Next. The PDF fields are reloaded on any page past the first.
        /// </summary>
        private void OnWorkflowPageChanged(object sender, EventArgs e)
        {
            AcceptButton = workflow.Pages.SelectedIndex == 2 ? (IButtonControl)exportButton : workflow.NextButton;
            if (workflow.Pages.SelectedIndex > 0) LoadWorkflowPdfFields();
            if (workflow.Pages.SelectedIndex == 2) RefreshPreview();
        }
    }
}
