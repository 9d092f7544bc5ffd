/*
 * Builds the PDF and paper settings of a multi-page export workflow from a PDF setup, lists the
 * planned output files per sheet and format, and routes the form's control events to its other
 * methods. LoadWorkflowPdfFields fills the group panels from either a copy of the user's edited
 * setup or a setup read from the Revit document for the chosen preset. It shows editable controls
 * when the document supports native PDF and fixed text labels otherwise. Every control's change
 * handler writes into workflowSetup and then calls WorkflowPdfEdited, which publishes a copy as
 * currentPdfSetup and schedules a preview; the loadingWorkflowFields flag silences that path while
 * controls are being built. Many event handlers only call SchedulePreview, and PreviewTimer_Tick
 * later carries out the pending search, recovery save, status update and preview refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using TreeViewAction = System.Windows.Forms.TreeViewAction;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Rebuilds every control in the PDF and paper panels for the selected PDF preset. It
        /// returns at once when there is no workflow, when a build is already running (re-entry
        /// through a control event), or while saved state is being applied.
        /// </summary>
        private void LoadWorkflowPdfFields()
        {
            if (workflow == null || loadingWorkflowFields || applyingState)
            {
                return;
            }

            // When RunInRevitContext returns false the method stops here; the lambda handed to it
            // calls this same method again.
            if (!RunInRevitContext(() => LoadWorkflowPdfFields()))
            {
                return;
            }

            string preset = pdfPresetComboBox.SelectedItem as string ?? string.Empty;
            // Once the fields are built for a preset, choosing the same preset name again,
            // compared case-insensitively (so "A3 Sheets" matches "a3 sheets"), keeps the existing
            // controls and only refreshes their enabled state.
            if (workflowFieldsBuilt
                && string.Equals(workflowPreset ?? string.Empty, preset, StringComparison.CurrentCultureIgnoreCase))
            {
                UpdateWorkflowFormatEnabled();
                return;
            }

            // The user's edited setup is reused only when it was derived from this same preset;
            // otherwise the preset is read from the document. A clone is taken so the controls
            // edit workflowSetup and not currentPdfSetup directly.
            SmartExporterPdfSetup setup = currentPdfSetup != null
                && string.Equals(currentPdfSetup.BasePresetName ?? string.Empty, preset, StringComparison.CurrentCultureIgnoreCase)
                    ? currentPdfSetup.Clone()
                    : RevitExportCompatibility.ReadPdfSetup(document, preset);

            // While this flag is true, WorkflowPdfEdited returns early and a re-entrant call to
            // this method returns at once, so building the controls cannot count as a user edit.
            loadingWorkflowFields = true;
            try
            {
                workflowSetup = setup;
                workflowPreset = preset;
                // Old group frames are disposed and the list cleared so enabling, disabling and
                // the next rebuild only touch the current groups.
                foreach (Control old in workflowPdfGroups)
                {
                    old.Dispose();
                }

                workflowPdfGroups.Clear();
                // ToArray takes a snapshot first, because disposing a WinForms control removes it
                // from its parent's Controls collection, which would otherwise change while it is
                // being enumerated.
                foreach (Control old in workflow.PaperFields.Controls.Cast<Control>().ToArray())
                {
                    old.Dispose();
                }

                bool nativePdf = RevitExportCompatibility.SupportsNativePdf(document);

                // Five rows: each combo needs a label row and a control row, so Placement fills
                // rows 0-1, Zoom rows 2-3 and the zoom percentage box row 4.
                TableLayoutPanel placement = AddWorkflowGroup("Paper placement", 0, 0, 5);
                if (nativePdf)
                {
                    AddWorkflowCombo(placement, 0, "Placement", setup.PaperPlacement, new[] { "Center", "LowerLeft", "Margins" },
                        delegate(string value) { workflowSetup.PaperPlacement = value; });
                    AddWorkflowCombo(placement, 2, "Zoom", setup.ZoomType, new[] { "FitToPage", "Zoom" },
                        delegate(string value) { workflowSetup.ZoomType = value; });
                    NumericUpDown zoom = new NumericUpDown();
                    zoom.Minimum = 10;
                    zoom.Maximum = 1000;
                    // Clamped into the box's 10-1000 range because assigning a Value outside
                    // Minimum and Maximum throws; a stored 0 shows as 10 and 1500 as 1000.
                    zoom.Value = Math.Max(10, Math.Min(1000, setup.ZoomPercentage));
                    zoom.Name = "smartExporterZoom";
                    SmartExporterWorkflowLayout.Place(placement, zoom, 0, 4);
                    zoom.Enabled = setup.ZoomType == "Zoom";
                    // The last ComboBox in this grid is the Zoom combo, added after Placement; it
                    // enables the percentage box only while "Zoom" is chosen, alongside its own
                    // handler that stores ZoomType.
                    ComboBox mode = placement.Controls.OfType<ComboBox>().Last();
                    mode.SelectedIndexChanged += delegate { zoom.Enabled = mode.Text == "Zoom"; };
                    zoom.ValueChanged += delegate { workflowSetup.ZoomPercentage = (int)zoom.Value; WorkflowPdfEdited(); };
                }
                else
                {
                    WorkflowValue(placement, 0, "Placement: current Sheet");
                    WorkflowValue(placement, 1, "Scale: actual Sheet dimensions");
                }

                TableLayoutPanel appearance = AddWorkflowGroup("Appearance", 1, 0, 5);
                // BlackLine is offered only with native PDF. If the stored value is not in the
                // list, WorkflowCombo shows the first entry ("Color") without changing the setup
                // until the user picks something.
                AddWorkflowCombo(appearance, 0, "Colors", setup.ColorDepth,
                    nativePdf ? new[] { "Color", "GrayScale", "BlackLine" } : new[] { "Color", "GrayScale" },
                    delegate(string value) { workflowSetup.ColorDepth = value; });
                if (nativePdf)
                {
                    AddWorkflowCombo(appearance, 2, "Image quality", setup.RasterQuality,
                        new[] { "Low", "Medium", "High", "Presentation" },
                        delegate(string value) { workflowSetup.RasterQuality = value; });
                }
                else
                {
                    WorkflowValue(appearance, 2, "Image quality: supplied by Revit");
                }

                WorkflowValue(appearance, 4, "Processing: vector / mixed content");

                // Seven check boxes are shown with native PDF, three fixed labels otherwise; each
                // row is then forced to a fixed 30-pixel height.
                int optionRows = nativePdf ? 7 : 3;
                TableLayoutPanel options = AddWorkflowGroup("Options", 2, 0, optionRows);
                foreach (RowStyle rowStyle in options.RowStyles)
                {
                    rowStyle.Height = 30f;
                }

                if (nativePdf)
                {
                    AddWorkflowCheck(options, 0, "View links in blue", setup.ViewLinksInBlue,
                        delegate(bool value) { workflowSetup.ViewLinksInBlue = value; });
                    AddWorkflowCheck(options, 1, "Hide ref/work planes", setup.HideReferencePlanes,
                        delegate(bool value) { workflowSetup.HideReferencePlanes = value; });
                    AddWorkflowCheck(options, 2, "Hide unreferenced view tags", setup.HideUnreferencedViewTags,
                        delegate(bool value) { workflowSetup.HideUnreferencedViewTags = value; });
                    AddWorkflowCheck(options, 3, "Hide scope boxes", setup.HideScopeBoxes,
                        delegate(bool value) { workflowSetup.HideScopeBoxes = value; });
                    AddWorkflowCheck(options, 4, "Hide crop boundaries", setup.HideCropBoundaries,
                        delegate(bool value) { workflowSetup.HideCropBoundaries = value; });
                    AddWorkflowCheck(options, 5, "Halftone as thin lines", setup.ReplaceHalftoneWithThinLines,
                        delegate(bool value) { workflowSetup.ReplaceHalftoneWithThinLines = value; });
                    AddWorkflowCheck(options, 6, "Mask coincident lines", setup.MaskCoincidentLines,
                        delegate(bool value) { workflowSetup.MaskCoincidentLines = value; });
                }
                else
                {
                    WorkflowValue(options, 0, "Visibility: current Sheet");
                    WorkflowValue(options, 1, "Shadows: retained");
                    WorkflowValue(options, 2, "Linework and text: vector");
                }

                // Second row of the group layout: engine and resolution sit below placement and
                // appearance in columns 0 and 1.
                TableLayoutPanel engine = AddWorkflowGroup("PDF engine", 0, 1, 3);
                WorkflowValue(engine, 0, nativePdf ? "Revit native PDF" : "BRIVOTO PDF Pro");
                WorkflowValue(engine, 1, "Windows printer: not required");

                TableLayoutPanel resolution = AddWorkflowGroup("Resolution", 1, 1, 3);
                if (nativePdf)
                {
                    AddWorkflowCombo(resolution, 0, "Export resolution", setup.ExportQuality,
                        new[] { "DPI72", "DPI144", "DPI300", "DPI600", "DPI1200", "DPI2400", "DPI3600", "DPI4000" },
                        delegate(string value) { workflowSetup.ExportQuality = value; });
                }
                else
                {
                    WorkflowValue(resolution, 0, "Original drawing geometry");
                }

                // The paper strip is one row: labels in columns 0 and 2, their values in columns 1
                // and 3.
                SmartExporterWorkflowLayout.Place(workflow.PaperFields, SmartExporterWorkflowLayout.TextLabel("Paper size"), 0, 0);
                SmartExporterWorkflowLayout.Place(workflow.PaperFields, SmartExporterWorkflowLayout.TextLabel("Orientation"), 2, 0);
                if (nativePdf)
                {
                    ComboBox paper = WorkflowCombo(setup.PaperFormat, RevitExportCompatibility.GetPdfPaperOptions(document));
                    ComboBox orientation = WorkflowCombo(setup.PageOrientation, new[] { "Auto", "Portrait", "Landscape" });
                    SmartExporterWorkflowLayout.Place(workflow.PaperFields, paper, 1, 0);
                    SmartExporterWorkflowLayout.Place(workflow.PaperFields, orientation, 3, 0);
                    // Orientation can only be chosen once a paper format other than "Default" is
                    // selected; the same rule is re-applied on every paper change.
                    orientation.Enabled = paper.Text != "Default";
                    paper.SelectedIndexChanged += delegate
                    {
                        workflowSetup.PaperFormat = paper.Text;
                        // Choosing a paper format stores it in PaperFormat and empties
                        // PaperSizeName in the same step.
                        workflowSetup.PaperSizeName = string.Empty;
                        orientation.Enabled = paper.Text != "Default";
                        WorkflowPdfEdited();
                    };
                    orientation.SelectedIndexChanged += delegate
                    {
                        workflowSetup.PageOrientation = orientation.Text;
                        WorkflowPdfEdited();
                    };
                }
                else
                {
                    SmartExporterWorkflowLayout.Place(workflow.PaperFields, SmartExporterWorkflowLayout.TextLabel("Automatic from Sheet"), 1, 0);
                    SmartExporterWorkflowLayout.Place(workflow.PaperFields, SmartExporterWorkflowLayout.TextLabel("Automatic from Sheet"), 3, 0);
                }

                // Fonts and theme are applied after all new controls exist so that they cover
                // them; workflowFieldsBuilt is set last, so an exception during the build leaves
                // it false and the next call rebuilds from scratch.
                ZalnetraUi.ApplyFonts(workflow);
                workflow.ApplyWorkflowTheme();
                UpdateWorkflowFormatEnabled();
                workflowFieldsBuilt = true;
            }
            finally
            {
                // Reset in finally so that a failed build does not leave edits permanently
                // ignored.
                loadingWorkflowFields = false;
            }
        }

        /// <summary>
        /// Enables the PDF groups and paper strip only when the selected format choice exports PDF,
        /// and the DWG keep-files box only when it exports DWG; with no choice selected, all of
        /// them are disabled.
        /// </summary>
        private void UpdateWorkflowFormatEnabled()
        {
            ExportFormatChoice choice = exportFormatComboBox.SelectedItem as ExportFormatChoice;
            bool pdf = choice != null && choice.ExportPdf;
            foreach (Control group in workflowPdfGroups)
            {
                group.Enabled = pdf;
            }

            if (workflow != null)
            {
                workflow.PaperFields.Enabled = pdf;
            }

            if (keepDwgPcpFilesCheckBox != null)
            {
                keepDwgPcpFilesCheckBox.Enabled = choice != null && choice.ExportDwg;
            }
        }

        /// <summary>
        /// Group returns the inner grid; its Parent is the frame that is tracked, placed into the
        /// PDF panel and later disposed or enabled as one unit with the grid.
        /// </summary>
        private TableLayoutPanel AddWorkflowGroup(string title, int column, int row, int fields)
        {
            TableLayoutPanel grid = SmartExporterWorkflowLayout.Group(title, fields);
            Control group = grid.Parent;
            workflowPdfGroups.Add(group);
            SmartExporterWorkflowLayout.Place(workflow.PdfFields, group, column, row);
            return grid;
        }

        private static void WorkflowValue(TableLayoutPanel grid, int row, string text)
        {
            SmartExporterWorkflowLayout.Place(grid, SmartExporterWorkflowLayout.TextLabel(text), 0, row);
        }

        /// <summary>
        /// DropDownList stops free typing, so the text always comes from the list. If value is
        /// missing or null the first item is selected, for example a stored "DPI500" shows as
        /// "DPI72"; an empty list leaves nothing selected.
        /// </summary>
        private static ComboBox WorkflowCombo(string value, IEnumerable<string> values)
        {
            ComboBox combo = new ComboBox();
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (string item in values)
            {
                combo.Items.Add(item);
            }

            combo.SelectedItem = value;
            if (combo.SelectedIndex < 0 && combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }

            return combo;
        }

        /// <summary>
        /// Uses two grid rows, the label at row and the combo at row + 1. The handler is attached
        /// after the initial selection, so setting it up does not write back to the setup.
        /// </summary>
        private void AddWorkflowCombo(TableLayoutPanel grid, int row, string label, string value,
            IEnumerable<string> values, Action<string> update)
        {
            WorkflowValue(grid, row, label);
            ComboBox combo = WorkflowCombo(value, values);
            SmartExporterWorkflowLayout.Place(grid, combo, 0, row + 1);
            combo.SelectedIndexChanged += delegate { update(combo.Text); WorkflowPdfEdited(); };
        }

        /// <summary>
        /// Takes one grid row. Like the combo handler, the CheckedChanged handler is attached only
        /// after the initial Checked value is set.
        /// </summary>
        private void AddWorkflowCheck(TableLayoutPanel grid, int row, string label, bool value, Action<bool> update)
        {
            SmartExporterGlyphCheckBox check = new SmartExporterGlyphCheckBox();
            check.Text = label;
            check.Checked = value;
            check.AutoEllipsis = true;
            SmartExporterWorkflowLayout.Place(grid, check, 0, row);
            check.CheckedChanged += delegate { update(check.Checked); WorkflowPdfEdited(); };
        }

        /// <summary>
        /// Turns a user edit into the active PDF setup. It marks the setup enabled, ties it to the
        /// preset it started from, switches AlwaysUseRaster off, and stores a clone as
        /// currentPdfSetup, which LoadWorkflowPdfFields reuses while the preset name still matches.
        /// </summary>
        private void WorkflowPdfEdited()
        {
            if (loadingWorkflowFields || workflowSetup == null)
            {
                return;
            }

            workflowSetup.Enabled = true;
            workflowSetup.BasePresetName = workflowPreset;
            workflowSetup.AlwaysUseRaster = false;
            currentPdfSetup = workflowSetup.Clone();
            UpdatePdfSetupButtonText();
            SchedulePreview();
        }

        /// <summary>
        /// The selection count and the Next button are updated on every call; Next stays disabled
        /// while an export is running or nothing is selected. The output grid is rebuilt only while
        /// page index 2, the output page, is shown.
        /// </summary>
        private void UpdateWorkflowPlan(SmartExportRequest request, SmartExportPlan plan, int selected)
        {
            if (workflow == null)
            {
                return;
            }

            workflow.SelectionCount.Text = selected + " sheets selected";
            workflow.NextButton.Enabled = selected > 0 && !executionInProgress;
            if (workflow.Pages.SelectedIndex != 2)
            {
                return;
            }

            workflow.OutputGrid.Rows.Clear();
            // Keyed by SheetId; ToDictionary throws if two collected sheets share an id.
            Dictionary<ElementId, SheetExportItem> byId = sheets.ToDictionary(item => item.SheetId);
            foreach (SmartExportPlanItem item in plan.Items)
            {
                SheetExportItem sheet;
                // Plan items with no sheet, or whose sheet is not among the collected sheets,
                // produce no row.
                if (item.Sheet == null || !byId.TryGetValue(item.Sheet.Id, out sheet))
                {
                    continue;
                }

                // All issue messages for the sheet are joined with "; "; a sheet with no issues
                // shows "Ready".
                string status = string.Join("; ",
                    item.Issues.Select(entry => entry.Message).ToArray());
                if (status.Length == 0)
                {
                    status = "Ready";
                }

                ApplySheetDisplayInfo(sheet);
                // One row per requested format, so a sheet exported as both PDF and DWG gets two
                // rows with the same status.
                string[] formats = { "PDF", "DWG" };
                foreach (string format in formats)
                {
                    if ((format == "PDF" && !request.ExportPdf)
                        || (format == "DWG" && !request.ExportDwg))
                    {
                        continue;
                    }

                    string path = format == "PDF" ? item.PdfPath : item.DwgPath;
                    string paperSize = sheet.PaperSize;
                    string orientation = sheet.Orientation;
                    SmartExporterPdfSetup pdfSetup = request.PdfSetup;
                    // For PDF rows with an enabled native setup and a concrete paper format, the
                    // setup's paper overrides the sheet's own, and its orientation does too unless
                    // it is "Auto". Example: an A1 Landscape sheet with format "A3" and "Auto"
                    // shows A3, Landscape.
                    if (format == "PDF" && pdfSetup != null && pdfSetup.Enabled
                        && RevitExportCompatibility.SupportsNativePdf(document)
                        && !string.IsNullOrEmpty(pdfSetup.PaperFormat)
                        && pdfSetup.PaperFormat != "Default")
                    {
                        paperSize = pdfSetup.PaperFormat;
                        if (pdfSetup.PageOrientation != "Auto")
                        {
                            orientation = pdfSetup.PageOrientation;
                        }
                    }

                    int row = workflow.OutputGrid.Rows.Add(
                        sheet.SheetNumber, sheet.SheetName, format, paperSize, orientation,
                        GetPreviewPath(request.OutputFolder, path), status);
                    // Rows for items with errors are drawn in the danger color.
                    if (item.HasErrors)
                    {
                        workflow.OutputGrid.Rows[row].DefaultCellStyle.ForeColor = ZalnetraUi.Danger;
                    }
                }
            }
        }

        /// <summary>
        /// List entry for a saved sheet set. The Manual instance stands for an unsaved custom
        /// selection: it has no Id, zero counts and only a name.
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
            /// Example: "Level 1" with 12 sheets, 2 other views and automatic source shows as
            /// "Level 1  (12 sheet(s) · +2 other view(s) · automatic)"; a manual entry shows only
            /// its name.
            /// </summary>
            public override string ToString()
            {
                if (IsManual)
                {
                    return Name;
                }

                string source = IsAutomatic ? " · automatic" : string.Empty;
                string others = OtherViewCount > 0
                    ? " · +" + OtherViewCount + " other view(s)"
                    : string.Empty;
                return Name + "  (" + SheetCount + " sheet(s)" + others + source + ")";
            }
        }

        private enum SavedSettingsKind
        {
            None,
            Draft,
            LocalProfile,
            NetworkProfile,
            Project
        }

        /// <summary>
        /// Item of the export format combo. ToString supplies the displayed text, and
        /// UpdateWorkflowFormatEnabled reads the two flags.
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

        private void Smart_Exporter_FormClosing(object sender, FormClosedEventArgs e)
        {
            savedSettingsToolTip.Dispose();
        }

        private void Smart_Exporter_ProfileStatusLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenSavedSettingsLocation();
        }

        private void SaveProjectButton_Click(object sender, EventArgs e)
        {
            SaveProjectSettings();
        }

        private void SaveProfileButton_Click(object sender, EventArgs e)
        {
            SaveProfileAs();
        }

        private void ImportProfileButton_Click(object sender, EventArgs e)
        {
            ImportProfile();
        }

        private void Smart_Exporter_Load(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        private void BrowseButton_Click(object sender, EventArgs e)
        {
            BrowseForFolder();
        }

        private void NamingButton_Click(object sender, EventArgs e)
        {
            SetNamingSystem();
        }

        /// <summary>
        /// Only a change made by the user marks the format as touched; changes made during
        /// initialization or while applying saved state do not.
        /// </summary>
        private void ExportFormatComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!initializing && !applyingState)
            {
                exportFormatTouched = true;
            }

            UpdatePresetEnabledStates();

            SchedulePreview();
        }

        private void OptionChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        /// <summary>
        /// Marks the preset as touched for user changes only, then resets the PDF setup for the new
        /// preset before the preview is scheduled.
        /// </summary>
        private void PdfPresetComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!initializing && !applyingState)
            {
                pdfPresetTouched = true;
            }

            ResetPdfSetupWhenPresetChanges();
            SchedulePreview();
        }

        private void PdfSetupButton_Click(object sender, EventArgs e)
        {
            EditPdfSetup();
        }

        private void DwgPresetComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!initializing && !applyingState)
            {
                dwgPresetTouched = true;
            }

            SchedulePreview();
        }

        private void DwgSetupButton_Click(object sender, EventArgs e)
        {
            EditDwgSetup();
        }

        /// <summary>
        /// The session is disposed and the field cleared, so a later null check finds no open
        /// session.
        /// </summary>
        private void DwgSetupForm_FormClosed(object sender, EventArgs e)
        {
            if (dwgSetupSession != null)
            {
                dwgSetupSession.Dispose();
                dwgSetupSession = null;
            }
        }

        private void ExportOptionChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        private void NamingTextChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        private void PdfOutputTextChanged(object sender, EventArgs e)
        {
            UpdatePdfOutputEnabledState();
            SchedulePreview();
        }

        private void SheetCompositionChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        private void SheetSetsCheckedListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            SheetSetSelectionChanged();
        }

        private void SetCheckedListBox_ItemCheck_1(object sender, EventArgs e)
        {
            UpdateSelectedSheetSet();
        }

        private void NewSetButton_Click(object sender, EventArgs e)
        {
            SaveCurrentSheetsAsSet();
        }

        private void RenameSetButton_Click(object sender, EventArgs e)
        {
            RenameSelectedSheetSet();
        }

        private void DeleteSetButton_Click(object sender, EventArgs e)
        {
            DeleteSelectedSheetSet();
        }

        private void RefreshButton_Click(object sender, EventArgs e)
        {
            documentCache.Invalidate();
            BeginSheetCollection();
        }

        private void FilterTextChanged(object sender, EventArgs e)
        {
            ScheduleSheetSearch();
        }

        private void SelectVisibleButton_Click(object sender, EventArgs e)
        {
            SetVisibleSelection(true);
        }

        /// <summary>
        /// Unchecks every collected sheet, not only the visible ones, then redraws the grid and
        /// marks the sheet set as changed.
        /// </summary>
        private void SelectNoneButton_Click(object sender, EventArgs e)
        {
            foreach (SheetExportItem item in sheets)
            {
                item.IsChecked = false;
            }

            RebuildSheetGrid(true);
            MarkSheetSetDirty();
        }

        private void PreviewButton_Click(object sender, EventArgs e)
        {
            PreviewPdf();
        }

        private void ExportButton_Click(object sender, EventArgs e)
        {
            AcceptRequest();
        }

        private void TogetherButton_Click(object sender, EventArgs e)
        {
            RequestHandoff();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Stops the timer first, so each tick handles the work scheduled so far once. A pending
        /// search is applied before the recovery state is saved, and the preview refreshes only
        /// after sheets have been collected.
        /// </summary>
        private void PreviewTimer_Tick(object sender, EventArgs e)
        {
            previewTimer.Stop();

            if (sheetSearchPending)
            {
                sheetSearchPending = false;
                RebuildSheetGrid(false);
            }

            SmartExporterSessionSettings.SaveRecovery(GetCurrentDocumentKey(), BuildSessionState());
            UpdateSavedSettingsStatus();

            if (sheetsCollected)
            {
                RefreshPreview();
            }
        }

        /// <summary>
        /// One-shot: the timer stops itself before saving the session settings.
        /// </summary>
        private void SettingsTimer_Tick(object sender, EventArgs e)
        {
            settingsTimer.Stop();
            SaveSessionSettings();
        }

        private void Smart_Exporter_FormClosing_1(object sender, FormClosedEventArgs e)
        {
            settingsTimer.Dispose();
        }

        private void Smart_Exporter_FormClosing_2(object sender, FormClosedEventArgs e)
        {
            previewTimer.Dispose();
        }

        private void Smart_Exporter_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (togetherButtonImage != null)
            {
                togetherButtonImage.Dispose();
            }
        }

        private static void Smart_Exporter_FormClosed_2(object sender, FormClosedEventArgs e)
        {
        }

        /// <summary>
        /// Enter triggers Export on the output page (index 2) and Next on the other pages. The PDF
        /// fields are loaded for any page after the first, and the output page also refreshes the
        /// preview.
        /// </summary>
        private void Pages_SelectedIndexChanged(object sender, EventArgs e)
        {
            AcceptButton = workflow.Pages.SelectedIndex == 2 ? exportButton : (IButtonControl)workflow.NextButton;
            if (workflow.Pages.SelectedIndex > 0)
            {
                LoadWorkflowPdfFields();
            }

            if (workflow.Pages.SelectedIndex == 2)
            {
                RefreshPreview();
            }
        }
    }

    /// <summary>
    /// A DataGridView with double buffering and full-paint styles switched on, so redrawing and
    /// resizing the sheet grid paint in one pass.
    /// </summary>
    internal sealed class BrivotoExporterSheetGrid : DataGridView
    {
        internal BrivotoExporterSheetGrid()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        }
    }
}
