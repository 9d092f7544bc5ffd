/*
 * Replaces the form's old content and action panels with a paged workflow layout, hands the
 * existing controls to it, and keeps it sized between the header and the footer. When the user
 * moves past the first page, PDF settings groups are built from the selected preset. Edits in
 * those groups go into a working setup, which is copied into currentPdfSetup and then schedules a
 * preview. On page index 2, UpdateWorkflowPlan fills the output grid from an export plan. The
 * remaining handlers forward control events to other members, and the preview timer tick reruns a
 * pending sheet search, saves recovery state and refreshes the preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Document = Autodesk.Revit.DB.Document;
using ElementId = Autodesk.Revit.DB.ElementId;
using Timer = System.Windows.Forms.Timer;

namespace Rocks.ArrayFamilyByPath
{
    sealed partial class SmartExporterForm : Form
    {

        /// <summary>
        /// Call this once, after the listed controls exist: it builds the workflow, hides the old
        /// panels and hooks the resize, page, preset and format events. The old panels stay in
        /// Controls but are hidden, so the workflow is the only visible content.
        /// </summary>
        void ConfigureWorkflowLayout(
            Panel oldContent,
            TableLayoutPanel oldActions,
            FlowLayoutPanel profiles,
            Button browse,
            Button naming,
            Button select,
            Button clear,
            Button cancel)
        {
            // The second argument tells the layout whether a handoff receiver is registered when
            // the form is built.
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
                FilterValue = sheetFilterValueComboBox,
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
            }, SmartExporterHandoffModule.Receiver != null);
            Controls.Add(workflow);
            oldContent.Visible = false;
            oldActions.Visible = false;
            oldContent.AutoScroll = false;
            workflow.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // LayoutWorkflow returns early until workflow is assigned, so this handler is harmless
            // during earlier layout passes.
            Layout += delegate { LayoutWorkflow(); };
            Resize += delegate
            {
                // Nothing is relaid out or queued while the window is minimized; LayoutWorkflow
                // also checks for this itself.
                if (WindowState == FormWindowState.Minimized)
                {
                    return;
                }
                LayoutWorkflow();
                workflow.Invalidate(true);
                QueueSheetListRefresh();
                QueueVisibleSheetDetails();
            };
            workflow.PageChanged += delegate
            {
                // On page index 2 the Enter key triggers Export; on every other page it advances
                // with the Next button.
                AcceptButton = workflow.Pages.SelectedIndex == 2 ? exportButton : workflow.NextButton;
                // PDF fields are loaded lazily, the first time the user leaves page 0. Repeat
                // visits are cheap because LoadWorkflowPdfFields keeps a cached preset.
                if (workflow.Pages.SelectedIndex > 0)
                {
                    LoadWorkflowPdfFields();
                }
                if (workflow.Pages.SelectedIndex == 2)
                {
                    RefreshPreview();
                }
            };
            pdfPresetComboBox.SelectedIndexChanged += delegate
            {
                // Clearing the cached preset name and the built flag forces the next
                // LoadWorkflowPdfFields call to rebuild, even if the same preset name is chosen
                // again.
                workflowPreset = null;
                workflowFieldsBuilt = false;
                // A preset set during initialization or state restore does not rebuild at once;
                // the rebuild happens on the next page change.
                if (!initializing && !applyingState && workflow.Pages.SelectedIndex > 0)
                {
                    LoadWorkflowPdfFields();
                }
            };
            exportFormatComboBox.SelectedIndexChanged += delegate { UpdateWorkflowFormatEnabled(); };
            AcceptButton = workflow.NextButton;
            // Next stays disabled until UpdateWorkflowPlan reports at least one selected sheet.
            workflow.NextButton.Enabled = false;
            ZalnetraUi.ApplyFonts(workflow);
            workflow.ApplyWorkflowTheme();
            LayoutWorkflow();
        }

        /// <summary>
        /// Builds PDF and DWG checkboxes that mirror exportFormatComboBox in both directions. The
        /// PDF box is enabled only when the document supports PDF export.
        /// </summary>
        Control CreateWorkflowFormatPicker()
        {
            FlowLayoutPanel panel = new FlowLayoutPanel { WrapContents = false, Margin = Padding.Empty };
            SmartExporterGlyphCheckBox pdf = new SmartExporterGlyphCheckBox { Text = "PDF", Width = 80, Height = 32, Enabled = RevitExportCompatibility.SupportsPdfExport(document) };
            SmartExporterGlyphCheckBox dwg = new SmartExporterGlyphCheckBox { Text = "DWG", Width = 80, Height = 32 };
            panel.Controls.Add(pdf);
            panel.Controls.Add(dwg);
            // The updating flag stops a feedback loop: reflect sets Checked, which raises
            // CheckedChanged, and change would then write SelectedIndex back to the combo.
            bool updating = false;
            Action reflect = () =>
            {
                updating = true;
                ExportFormatChoice current = exportFormatComboBox.SelectedItem as ExportFormatChoice;
                pdf.Checked = current != null && current.ExportPdf;
                dwg.Checked = current != null && current.ExportDwg;
                updating = false;
            };
            Action change = () =>
            {
                if (updating)
                {
                    return;
                }
                // Picks the last item whose PDF/DWG flags match both boxes. If no item matches,
                // found stays -1 and the selection is cleared; reflect then shows both boxes
                // unchecked.
                int found = -1;
                for (int i = 0; i < exportFormatComboBox.Items.Count; i++)
                {
                    ExportFormatChoice option = exportFormatComboBox.Items[i] as ExportFormatChoice;
                    if (option != null && option.ExportPdf == pdf.Checked && option.ExportDwg == dwg.Checked)
                    {
                        found = i;
                    }
                }
                exportFormatComboBox.SelectedIndex = found;
            };
            pdf.CheckedChanged += delegate { change(); };
            dwg.CheckedChanged += delegate { change(); };
            exportFormatComboBox.SelectedIndexChanged += delegate { reflect(); };
            // Syncs the boxes to the combo's current selection before the panel is shown.
            reflect();
            AddMixedFormats(panel);
            return panel;
        }

        /// <summary>
        /// Places the workflow from the header's bottom to the footer's top, inset 1 pixel on each
        /// side. Without a header or footer it uses 48 and ClientSize.Height - 58. For example, a
        /// 1000x700 client area with neither gives (1, 48, 998, 594). Math.Max keeps both sizes at
        /// least 1.
        /// </summary>
        void LayoutWorkflow()
        {
            if (workflow == null || WindowState == FormWindowState.Minimized)
            {
                return;
            }
            Control header = Controls["__zentanorHeader"];
            Control footer = Controls["versionFooter"];
            int top = header == null ? 48 : header.Bottom;
            int bottom = footer == null ? ClientSize.Height - 58 : footer.Top;
            Rectangle bounds = new Rectangle(1, top, Math.Max(1, ClientSize.Width - 2), Math.Max(1, bottom - top));
            // Bounds are assigned only when they differ, because this runs from the form's own
            // Layout event and repeated assignments would trigger more layout work.
            if (workflow.Bounds != bounds)
            {
                workflow.Bounds = bounds;
            }
        }

        /// <summary>
        /// Rebuilds the PDF groups and paper fields for the selected preset. It does nothing while
        /// a load is already running or while state is being applied.
        /// </summary>
        void LoadWorkflowPdfFields()
        {
            if (workflow == null || loadingWorkflowFields || applyingState)
            {
                return;
            }
            // Passes itself to RunInRevitContext and continues only when that call returns true.
            if (!RunInRevitContext(LoadWorkflowPdfFields))
            {
                return;
            }
            string preset = pdfPresetComboBox.SelectedItem as string ?? string.Empty;
            // If the preset (compared case-insensitively) is unchanged and the fields are already
            // built, only the enabled states are refreshed and nothing is rebuilt.
            if (workflowFieldsBuilt && string.Equals(workflowPreset ?? string.Empty, preset, StringComparison.CurrentCultureIgnoreCase))
            {
                UpdateWorkflowFormatEnabled();
                return;
            }
            // Reuses a clone of the user's edited setup when its base preset matches the
            // selection; otherwise it reads the preset from the document. The clone keeps field
            // edits from changing currentPdfSetup until WorkflowPdfEdited copies them back.
            SmartExporterPdfSetup loaded = currentPdfSetup != null && string.Equals(currentPdfSetup.BasePresetName ?? string.Empty, preset, StringComparison.CurrentCultureIgnoreCase)
                ? currentPdfSetup.Clone()
                : RevitExportCompatibility.ReadPdfSetup(document, preset);
            SmartExporterPdfSetup setup = loaded;
            // While this flag is set, WorkflowPdfEdited ignores change events raised as controls
            // are built and filled.
            loadingWorkflowFields = true;
            try
            {
                workflowSetup = setup;
                workflowPreset = preset;
                // Old groups and paper controls are disposed before new ones are added, so
                // repeated loads do not stack controls or their handlers.
                foreach (Control previousGroup in workflowPdfGroups)
                {
                    previousGroup.Dispose();
                }
                workflowPdfGroups.Clear();
                foreach (Control old in workflow.PaperFields.Controls.Cast<Control>().ToArray())
                {
                    old.Dispose();
                }

                // Native PDF support decides whether each group shows editable controls or fixed
                // text labels.
                bool nativePdf = RevitExportCompatibility.SupportsNativePdf(document);
                // Groups sit at columns 0 to 2 of row 0 and columns 0 to 1 of row 1 in PdfFields.
                // The last argument is the number of rows in the group.
                TableLayoutPanel placement = AddWorkflowGroup("Paper placement", 0, 0, 5);
                if (nativePdf)
                {
                    // Each combo takes two rows (label, then combo), so Placement uses rows 0 and
                    // 1, Zoom uses rows 2 and 3, and the zoom number goes in row 4.
                    AddWorkflowCombo(placement, 0, "Placement", setup.PaperPlacement,
                        new[] { "Center", "LowerLeft", "Margins" }, v => workflowSetup.PaperPlacement = v);
                    AddWorkflowCombo(placement, 2, "Zoom", setup.ZoomType,
                        new[] { "FitToPage", "Zoom" }, v => workflowSetup.ZoomType = v);
                    // The saved percentage is clamped to the 10 to 1000 range before being
                    // assigned, because NumericUpDown throws when Value is outside its range. For
                    // example, 5 becomes 10 and 1500 becomes 1000.
                    NumericUpDown zoom = new NumericUpDown
                    {
                        Minimum = 10,
                        Maximum = 1000,
                        Value = Math.Max(10, Math.Min(1000, setup.ZoomPercentage)),
                        Name = "smartExporterZoom"
                    };
                    SmartExporterWorkflowLayout.Place(placement, zoom, 0, 4);
                    zoom.Enabled = setup.ZoomType == "Zoom";
                    // The Zoom combo was added to placement after the Placement combo, so it is
                    // the last ComboBox in that grid.
                    ComboBox mode = placement.Controls.OfType<ComboBox>().Last();
                    // The zoom percentage can be edited only while the mode is "Zoom".
                    mode.SelectedIndexChanged += delegate { zoom.Enabled = mode.Text == "Zoom"; };
                    zoom.ValueChanged += delegate { workflowSetup.ZoomPercentage = (int)zoom.Value; WorkflowPdfEdited(); };
                }
                else
                {
                    WorkflowValue(placement, 0, "Placement: current Sheet");
                    WorkflowValue(placement, 1, "Scale: actual Sheet dimensions");
                }

                TableLayoutPanel look = AddWorkflowGroup("Appearance", 1, 0, 5);
                AddWorkflowCombo(look, 0, "Colors", setup.ColorDepth,
                    nativePdf ? new[] { "Color", "GrayScale", "BlackLine" } : new[] { "Color", "GrayScale" },
                    v => workflowSetup.ColorDepth = v);
                if (nativePdf)
                {
                    AddWorkflowCombo(look, 2, "Image quality", setup.RasterQuality,
                        new[] { "Low", "Medium", "High", "Presentation" },
                        v => workflowSetup.RasterQuality = v);
                }
                else
                {
                    WorkflowValue(look, 2, "Image quality: supplied by Revit");
                }
                WorkflowValue(look, 4, "Processing: vector / mixed content");

                // The native layout needs 7 option rows; the fallback needs 3 text rows. The
                // height of every row is then set to 30.
                TableLayoutPanel options = AddWorkflowGroup("Options", 2, 0, nativePdf ? 7 : 3);
                foreach (RowStyle style in options.RowStyles)
                {
                    style.Height = 30;
                }
                if (nativePdf)
                {
                    AddWorkflowCheck(options, 0, "View links in blue", setup.ViewLinksInBlue, v => workflowSetup.ViewLinksInBlue = v);
                    AddWorkflowCheck(options, 1, "Hide ref/work planes", setup.HideReferencePlanes, v => workflowSetup.HideReferencePlanes = v);
                    AddWorkflowCheck(options, 2, "Hide unreferenced view tags", setup.HideUnreferencedViewTags, v => workflowSetup.HideUnreferencedViewTags = v);
                    AddWorkflowCheck(options, 3, "Hide scope boxes", setup.HideScopeBoxes, v => workflowSetup.HideScopeBoxes = v);
                    AddWorkflowCheck(options, 4, "Hide crop boundaries", setup.HideCropBoundaries, v => workflowSetup.HideCropBoundaries = v);
                    AddWorkflowCheck(options, 5, "Halftone as thin lines", setup.ReplaceHalftoneWithThinLines, v => workflowSetup.ReplaceHalftoneWithThinLines = v);
                    AddWorkflowCheck(options, 6, "Mask coincident lines", setup.MaskCoincidentLines, v => workflowSetup.MaskCoincidentLines = v);
                }
                else
                {
                    WorkflowValue(options, 0, "Visibility: current Sheet");
                    WorkflowValue(options, 1, "Shadows: retained");
                    WorkflowValue(options, 2, "Linework and text: vector");
                }

                TableLayoutPanel engine = AddWorkflowGroup("PDF engine", 0, 1, 3);
                // The engine name depends on native PDF support and is shown only as text.
                WorkflowValue(engine, 0, nativePdf ? "Revit native PDF" : "BRIVOTO PDF Pro");
                WorkflowValue(engine, 1, "Windows printer: not required");
                TableLayoutPanel resolution = AddWorkflowGroup("Resolution", 1, 1, 3);
                if (nativePdf)
                {
                    AddWorkflowCombo(resolution, 0, "Export resolution", setup.ExportQuality,
                        new[] { "DPI72", "DPI144", "DPI300", "DPI600", "DPI1200", "DPI2400", "DPI3600", "DPI4000" },
                        v => workflowSetup.ExportQuality = v);
                }
                else
                {
                    WorkflowValue(resolution, 0, "Original drawing geometry");
                }

                // PaperFields has labels in columns 0 and 2 and values in columns 1 and 3, all in
                // row 0.
                SmartExporterWorkflowLayout.Place(workflow.PaperFields, SmartExporterWorkflowLayout.TextLabel("Paper size"), 0, 0);
                SmartExporterWorkflowLayout.Place(workflow.PaperFields, SmartExporterWorkflowLayout.TextLabel("Orientation"), 2, 0);
                if (nativePdf)
                {
                    ComboBox paper = WorkflowCombo(setup.PaperFormat, RevitExportCompatibility.GetPdfPaperOptions(document));
                    ComboBox orientation = WorkflowCombo(setup.PageOrientation, new[] { "Auto", "Portrait", "Landscape" });
                    SmartExporterWorkflowLayout.Place(workflow.PaperFields, paper, 1, 0);
                    SmartExporterWorkflowLayout.Place(workflow.PaperFields, orientation, 3, 0);
                    // Orientation is meaningful only for a specific paper size, so it is disabled
                    // while the paper is "Default".
                    orientation.Enabled = paper.Text != "Default";
                    // Picking a paper format clears PaperSizeName, so only the chosen format is
                    // kept.
                    paper.SelectedIndexChanged += delegate { workflowSetup.PaperFormat = paper.Text; workflowSetup.PaperSizeName = string.Empty; orientation.Enabled = paper.Text != "Default"; WorkflowPdfEdited(); };
                    orientation.SelectedIndexChanged += delegate { workflowSetup.PageOrientation = orientation.Text; WorkflowPdfEdited(); };
                }
                else
                {
                    SmartExporterWorkflowLayout.Place(workflow.PaperFields, SmartExporterWorkflowLayout.TextLabel("Automatic from Sheet"), 1, 0);
                    SmartExporterWorkflowLayout.Place(workflow.PaperFields, SmartExporterWorkflowLayout.TextLabel("Automatic from Sheet"), 3, 0);
                }
                // Fonts and theme are applied again because every control in the groups was just
                // created.
                ZalnetraUi.ApplyFonts(workflow);
                workflow.ApplyWorkflowTheme();
                UpdateWorkflowFormatEnabled();
                // The built flag is set only after a full build. If an exception occurs, it stays
                // false and the next call rebuilds; finally still clears the loading flag.
                workflowFieldsBuilt = true;
            }
            finally
            {
                loadingWorkflowFields = false;
            }
        }

        /// <summary>
        /// PDF groups and paper fields are enabled only when the chosen format includes PDF, and
        /// the DWG PCP checkbox only when it includes DWG. With no choice, all of them are
        /// disabled.
        /// </summary>
        void UpdateWorkflowFormatEnabled()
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
        /// Group returns the inner grid. Its parent frame is tracked in workflowPdfGroups so it can
        /// be disposed on rebuild and enabled or disabled by format.
        /// </summary>
        TableLayoutPanel AddWorkflowGroup(string title, int column, int row, int fields)
        {
            TableLayoutPanel grid = SmartExporterWorkflowLayout.Group(title, fields);
            Control group = grid.Parent;
            workflowPdfGroups.Add(group);
            SmartExporterWorkflowLayout.Place(workflow.PdfFields, group, column, row);
            return grid;
        }

        static void WorkflowValue(TableLayoutPanel grid, int row, string text)
        {
            SmartExporterWorkflowLayout.Place(grid, SmartExporterWorkflowLayout.TextLabel(text), 0, row);
        }

        /// <summary>
        /// DropDownList allows only listed values. If value is not among them, the first item is
        /// selected; with no items, nothing is selected. For example, "A5" missing from the options
        /// selects index 0.
        /// </summary>
        static ComboBox WorkflowCombo(string value, IEnumerable<string> values)
        {
            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (string item in values) combo.Items.Add(item);
            combo.SelectedItem = value;
            if (combo.SelectedIndex < 0 && combo.Items.Count > 0) combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Puts the label in the given row and the combo in row + 1. Callers space their combos two
        /// rows apart for this reason.
        /// </summary>
        void AddWorkflowCombo(TableLayoutPanel grid, int row, string label, string value, IEnumerable<string> values, Action<string> update)
        {
            WorkflowValue(grid, row, label);
            ComboBox combo = WorkflowCombo(value, values);
            SmartExporterWorkflowLayout.Place(grid, combo, 0, row + 1);
            combo.SelectedIndexChanged += delegate { update(combo.Text); WorkflowPdfEdited(); };
        }

        void AddWorkflowCheck(TableLayoutPanel grid, int row, string label, bool value, Action<bool> update)
        {
            SmartExporterGlyphCheckBox check = new SmartExporterGlyphCheckBox { Text = label, Checked = value, AutoEllipsis = true };
            SmartExporterWorkflowLayout.Place(grid, check, 0, row);
            check.CheckedChanged += delegate { update(check.Checked); WorkflowPdfEdited(); };
        }

        /// <summary>
        /// Commits a field edit. It is ignored during a load or when no setup exists. It stamps the
        /// base preset name so LoadWorkflowPdfFields later recognizes the setup and reuses it. It
        /// stores a clone, so later edits to workflowSetup do not share an object with
        /// currentPdfSetup.
        /// </summary>
        void WorkflowPdfEdited()
        {
            if (loadingWorkflowFields || workflowSetup == null) return;
            workflowSetup.Enabled = true;
            workflowSetup.BasePresetName = workflowPreset;
            workflowSetup.AlwaysUseRaster = false;
            currentPdfSetup = workflowSetup.Clone();
            UpdatePdfSetupButtonText();
            SchedulePreview();
        }

        /// <summary>
        /// The selection count and the Next button state are updated on every page. Next also stays
        /// disabled while an export is running. The output grid is refilled only on page index 2.
        /// </summary>
        void UpdateWorkflowPlan(SmartExportRequest request, SmartExportPlan plan, int selected)
        {
            if (workflow == null) return;
            workflow.SelectionCount.Text = selected + " sheets selected";
            workflow.NextButton.Enabled = selected > 0 && !executionInProgress;
            if (workflow.Pages.SelectedIndex != 2) return;
            workflow.OutputGrid.Rows.Clear();
            // ToDictionary needs unique SheetId values, because it throws on a duplicate key.
            Dictionary<ElementId, SheetExportItem> byId = sheets.ToDictionary(item => item.SheetId);
            foreach (SmartExportPlanItem planItem in plan.Items)
            {
                SheetExportItem item;
                // Plan items with no sheet, or whose sheet is not in the current list, get no row.
                if (planItem.Sheet == null || !byId.TryGetValue(planItem.Sheet.Id, out item)) continue;
                // Issue messages are joined with "; ". A sheet with no issues shows "Ready".
                string status = string.Join("; ", planItem.Issues.Select(entry => entry.Message).ToArray());
                if (status.Length == 0) status = "Ready";
                ApplySheetDisplayInfo(item);
                // One row is added per requested format, so a sheet exported as both PDF and DWG
                // gets two rows.
                foreach (string format in new[] { "PDF", "DWG" })
                {
                    if (format == "PDF" ? !request.ExportPdf : !request.ExportDwg) continue;
                    string path = format == "PDF" ? planItem.PdfPath : planItem.DwgPath;
                    string size = item.PaperSize;
                    string orientation = item.Orientation;
                    SmartExporterPdfSetup setup = request.PdfSetup;
                    // For PDF rows only, an enabled native setup with a specific paper format
                    // overrides the sheet's size. Orientation is overridden too unless it is
                    // "Auto". For example, PaperFormat "A3" with "Auto" shows A3 with the sheet's
                    // own orientation.
                    if (format == "PDF" && setup != null && setup.Enabled && RevitExportCompatibility.SupportsNativePdf(document) &&
                        !string.IsNullOrEmpty(setup.PaperFormat) && setup.PaperFormat != "Default")
                    {
                        size = setup.PaperFormat;
                        if (setup.PageOrientation != "Auto") orientation = setup.PageOrientation;
                    }
                    int row = workflow.OutputGrid.Rows.Add(item.SheetNumber, item.SheetName, format, size, orientation,
                        GetPreviewPath(request.OutputFolder, path), status);
                    // Rows for plan items with errors use the danger colour for their text.
                    if (planItem.HasErrors) workflow.OutputGrid.Rows[row].DefaultCellStyle.ForeColor = ZalnetraUi.Danger;
                }
            }
        }

        void SavedSettingsLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenSavedSettingsLocation();
        }

        void SavedSettingsToolTipFormClosed(object sender, FormClosedEventArgs e)
        {
            savedSettingsToolTip.Dispose();
        }

        void SaveProjectSettingsClicked(object sender, EventArgs e)
        {
            SaveProjectSettings();
        }

        void SaveProfileAsClicked(object sender, EventArgs e)
        {
            SaveProfileAs();
        }

        void ImportProfileClicked(object sender, EventArgs e)
        {
            ImportProfile();
        }

        void OutputFolderChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        void BrowseFolderClicked(object sender, EventArgs e)
        {
            BrowseForFolder();
        }

        void EditNamingClicked(object sender, EventArgs e)
        {
            SetNamingSystem();
        }

        /// <summary>
        /// Only user changes mark the format as touched; changes during initialization or state
        /// restore do not.
        /// </summary>
        void ExportFormatChanged(object sender, EventArgs e)
        {
            if (!initializing && !applyingState)
            {
                exportFormatTouched = true;
            }
            UpdatePresetEnabledStates();
            SchedulePreview();
        }

        void FormatSettingChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        void PdfPresetChanged(object sender, EventArgs e)
        {
            // Preset handlers set their touched flag by the same rule: only changes made outside
            // initialization and state restore count.
            if (!initializing && !applyingState)
            {
                pdfPresetTouched = true;
            }
            ResetPdfSetupWhenPresetChanges();
            SchedulePreview();
        }

        void EditPdfSetupClicked(object sender, EventArgs e)
        {
            EditPdfSetup();
        }

        void DwgPresetChanged(object sender, EventArgs e)
        {
            if (!initializing && !applyingState)
            {
                dwgPresetTouched = true;
            }
            SchedulePreview();
        }

        void EditDwgSetupClicked(object sender, EventArgs e)
        {
            EditDwgSetup();
        }

        /// <summary>
        /// The session is set to null after disposal, so the handler can run more than once without
        /// disposing it twice.
        /// </summary>
        void ReleaseDwgSetupSession(object sender, EventArgs e)
        {
            if (dwgSetupSession != null)
            {
                dwgSetupSession.Dispose();
                dwgSetupSession = null;
            }
        }

        void DwgOptionChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        void SubfolderOptionChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        void PdfOutputModeChanged(object sender, EventArgs e)
        {
            UpdatePdfOutputEnabledState();
            SchedulePreview();
        }

        void CombinedNameChanged(object sender, EventArgs e)
        {
            SchedulePreview();
        }

        void SheetSetChanged(object sender, EventArgs e)
        {
            SheetSetSelectionChanged();
        }

        void UpdateSheetSetClicked(object sender, EventArgs e)
        {
            UpdateSelectedSheetSet();
        }

        void SaveSheetSetAsClicked(object sender, EventArgs e)
        {
            SaveCurrentSheetsAsSet();
        }

        void RenameSheetSetClicked(object sender, EventArgs e)
        {
            RenameSelectedSheetSet();
        }

        void DeleteSheetSetClicked(object sender, EventArgs e)
        {
            DeleteSelectedSheetSet();
        }

        void CollectSheetsClicked(object sender, EventArgs e)
        {
            // The document cache is invalidated before a new collection starts.
            documentCache.Invalidate();
            BeginSheetCollection();
        }

        void SearchTextChanged(object sender, EventArgs e)
        {
            ScheduleSheetSearch();
        }

        void SelectVisibleClicked(object sender, EventArgs e)
        {
            SetVisibleSelection(true);
        }

        /// <summary>
        /// Unchecks every sheet in the list, not only the visible ones, unlike SelectVisible. It
        /// then rebuilds the grid and marks the sheet set as changed.
        /// </summary>
        void ClearSelectionClicked(object sender, EventArgs e)
        {
            foreach (SheetExportItem item in sheets)
            {
                item.IsChecked = false;
            }
            RebuildSheetGrid(true);
            MarkSheetSetDirty();
        }

        void PdfPreviewClicked(object sender, EventArgs e)
        {
            PreviewPdf();
        }

        void ExportClicked(object sender, EventArgs e)
        {
            AcceptRequest();
        }

        void TogetherClicked(object sender, EventArgs e)
        {
            RequestHandoff();
        }

        void CancelClicked(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Stopping the timer first makes each tick run once per scheduling. A pending search
        /// rebuild happens here, and the preview refreshes only after sheets have been collected.
        /// </summary>
        void PreviewTimerTick(object sender, EventArgs e)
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

        void SettingsTimerTick(object sender, EventArgs e)
        {
            // The settings timer is also one-shot: each scheduling saves the session settings
            // once.
            settingsTimer.Stop();
            SaveSessionSettings();
        }

        /// <summary>
        /// The timers and the tooltip are disposed when the form closes.
        /// </summary>
        void SettingsTimerFormClosed(object sender, FormClosedEventArgs e)
        {
            settingsTimer.Dispose();
        }

        void PreviewTimerFormClosed(object sender, FormClosedEventArgs e)
        {
            previewTimer.Dispose();
        }
    }
}
