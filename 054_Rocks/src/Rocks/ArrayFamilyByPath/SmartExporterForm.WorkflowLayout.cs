/*
 * Runs the step-by-step export workflow view of the exporter form. It hands existing form controls
 * to a paged workflow layout and hides the older content and action panels. It wires resize,
 * page-change and preset events, and keeps a PDF/DWG checkbox pair in step with the export format
 * combo box. After the first page it rebuilds the PDF option groups from the selected preset and
 * copies edits into currentPdfSetup. It also maintains user-chosen sheet parameter columns in the
 * sheet grid. On the third page it fills the output grid with one row per planned sheet and
 * requested format.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : Form
    {
        /// <summary>
        /// Rebuilds the column-chooser menu on every showing, so the list reflects whatever
        /// parameter names the document cache holds at that moment. Nothing happens if the menu was
        /// never created.
        /// </summary>
        private void ShowSheetColumnMenu(DataGridView grid, Point location)
        {
            if (sheetColumnMenu == null)
            {
                return;
            }

            // Clearing first drops the items and their handlers from the previous showing; without
            // it, each right-click would append another copy of every entry.
            sheetColumnMenu.Items.Clear();
            IList<string> names = documentCache.GetSheetParameterNames();
            if (names.Count == 0)
            {
                // With no names there is a single disabled entry explaining why: one wording while
                // parameter collection is still running, another when it finished with nothing.
                ToolStripMenuItem empty = new ToolStripMenuItem(
                    sheetParameterCollectionInProgress
                        ? "Loading sheet parameters..."
                        : "No sheet parameters available")
                {
                    Enabled = false
                };
                sheetColumnMenu.Items.Add(empty);
            }
            else
            {
                foreach (string parameterName in names)
                {
                    // The check state uses a case-insensitive match, so a visible entry "area"
                    // checks an item named "Area".
                    ToolStripMenuItem item = new ToolStripMenuItem(parameterName)
                    {
                        CheckOnClick = true,
                        Checked = visibleSheetParameterColumns.Contains(
                            parameterName,
                            StringComparer.CurrentCultureIgnoreCase),
                        BackColor = ZalnetraUi.RaisedBackground,
                        ForeColor = ZalnetraUi.TextPrimary
                    };
                    item.CheckedChanged += delegate
                    {
                        if (item.Checked)
                        {
                            // Adding only when no case variant is present keeps
                            // visibleSheetParameterColumns free of duplicates however often the
                            // item is toggled.
                            if (!visibleSheetParameterColumns.Contains(
                                parameterName,
                                StringComparer.CurrentCultureIgnoreCase))
                            {
                                visibleSheetParameterColumns.Add(parameterName);
                            }
                        }
                        else
                        {
                            // Unchecking removes every case variant of the name, using the same
                            // comparison as the add path.
                            visibleSheetParameterColumns.RemoveAll(delegate(string value)
                            {
                                return string.Equals(
                                    value,
                                    parameterName,
                                    StringComparison.CurrentCultureIgnoreCase);
                            });
                        }

                        // Columns are rebuilt before the grid rows so that new parameter columns
                        // exist when rows are filled. Stopping and then starting the settings
                        // timer resets its interval, so rapid toggles end in a single tick
                        // carrying the latest generation number.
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
        /// Removes every column whose Name starts with "Parameter:" and re-adds one for each
        /// visible parameter in list order. The dynamic columns therefore mirror
        /// visibleSheetParameterColumns, while fixed columns without the prefix are left alone.
        /// </summary>
        private void RebuildDynamicParameterColumns()
        {
            if (sheetGrid == null)
            {
                return;
            }

            // Matching columns are copied into a list first, because removing from Columns while
            // enumerating it would break the enumeration.
            List<DataGridViewColumn> dynamicColumns = sheetGrid.Columns
                .Cast<DataGridViewColumn>()
                .Where(delegate(DataGridViewColumn column)
                {
                    return column.Name != null &&
                        column.Name.StartsWith("Parameter:", StringComparison.Ordinal);
                })
                .ToList();
            foreach (DataGridViewColumn column in dynamicColumns)
            {
                sheetGrid.Columns.Remove(column);
            }

            foreach (string parameterName in visibleSheetParameterColumns)
            {
                DataGridViewTextBoxColumn column = CreateTextColumn(parameterName, 150);
                // The prefix marks the column as dynamic for the next rebuild; for example,
                // parameter "Drawn By" becomes column "Parameter:Drawn By".
                column.Name = "Parameter:" + parameterName;
                column.MinimumWidth = 96;
                sheetGrid.Columns.Add(column);
            }

            // Re-added columns carry no sort arrow, so the glyph is reapplied in case the active
            // sort column was one of them.
            ApplySheetSortGlyph();
        }

        /// <summary>
        /// Clears the sort arrow from every header, then sets it only on sheetSortColumn. A sort on
        /// a parameter column that is no longer shown simply leaves no arrow.
        /// </summary>
        private void ApplySheetSortGlyph()
        {
            if (sheetGrid == null)
            {
                return;
            }

            foreach (DataGridViewColumn column in sheetGrid.Columns)
            {
                column.HeaderCell.SortGlyphDirection = SortOrder.None;
            }

            // The name check guards against a sort column name that is no longer in the grid
            // before the indexer is used.
            if (sheetGrid.Columns.Contains(sheetSortColumn))
            {
                sheetGrid.Columns[sheetSortColumn].HeaderCell.SortGlyphDirection =
                    sheetSortAscending
                        ? SortOrder.Ascending
                        : SortOrder.Descending;
            }
        }

        /// <summary>
        /// Hands the form's existing controls and sheet-set action delegates to a new workflow
        /// layout, then hides the old content and action panels rather than removing them. The last
        /// constructor argument tells the layout whether a handoff receiver is registered.
        /// </summary>
        private void ConfigureWorkflowLayout(
            Panel oldContent,
            TableLayoutPanel oldActions,
            FlowLayoutPanel profiles,
            Button browse,
            Button naming,
            Button select,
            Button clear,
            Button cancel)
        {
            // The same control instances the rest of the form reads are passed in, so the workflow
            // hosts them and no copies need keeping in sync.
            workflow = new SmartExporterWorkflowLayout(
                new SmartExporterWorkflowControls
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
            // The old panels stay in the form but hidden, leaving the workflow as the visible
            // content.
            oldContent.Visible = false;
            oldActions.Visible = false;
            oldContent.AutoScroll = false;
            workflow.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Every form layout pass refits the workflow between the header and the footer.
            Layout += delegate { LayoutWorkflow(); };
            Resize += delegate
            {
                // A minimized form has no usable client size, so layout and refresh work is
                // skipped until it is restored.
                if (WindowState == FormWindowState.Minimized)
                {
                    return;
                }

                LayoutWorkflow();
                // After a real resize the children are repainted, and the sheet list and
                // visible-row details are queued again, since a different number of rows may now
                // fit.
                workflow.Invalidate(true);
                QueueSheetListRefresh();
                QueueVisibleSheetDetails();
            };
            workflow.PageChanged += delegate
            {
                // On page index 2, Enter triggers the export button; on the other pages it presses
                // Next.
                AcceptButton = workflow.Pages.SelectedIndex == 2
                    ? (IButtonControl)exportButton
                    : workflow.NextButton;
                // PDF fields are built lazily, only once the user leaves the first page, and the
                // preview is refreshed only on page 2.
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
                // Clearing the cached preset and the built flag forces the next
                // LoadWorkflowPdfFields call to rebuild from the new preset rather than take its
                // early return.
                workflowPreset = null;
                workflowFieldsBuilt = false;
                // An immediate reload happens only outside initialization and state application,
                // and only when the PDF fields page could be showing.
                if (!initializing && !applyingState && workflow.Pages.SelectedIndex > 0)
                {
                    LoadWorkflowPdfFields();
                }
            };
            exportFormatComboBox.SelectedIndexChanged += delegate
            {
                UpdateWorkflowFormatEnabled();
            };
            // Next starts disabled; UpdateWorkflowPlan enables it once at least one sheet is
            // selected and no execution is in progress.
            AcceptButton = workflow.NextButton;
            workflow.NextButton.Enabled = false;
            ZalnetraUi.ApplyFonts(workflow);
            workflow.ApplyWorkflowTheme();
            LayoutWorkflow();
        }

        /// <summary>
        /// Builds two checkboxes that act as a second view of exportFormatComboBox. reflect copies
        /// the combo's current choice into the boxes, and change selects the combo item whose PDF
        /// and DWG flags match the boxes.
        /// </summary>
        private Control CreateWorkflowFormatPicker()
        {
            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                WrapContents = false,
                Margin = Padding.Empty
            };
            // The PDF box is disabled when the compatibility helper reports that the document
            // cannot export PDF.
            SmartExporterGlyphCheckBox pdf = new SmartExporterGlyphCheckBox
            {
                Text = "PDF",
                Width = 80,
                Height = 32,
                Enabled = RevitExportCompatibility.SupportsPdfExport(document)
            };
            SmartExporterGlyphCheckBox dwg = new SmartExporterGlyphCheckBox
            {
                Text = "DWG",
                Width = 80,
                Height = 32
            };
            panel.Controls.Add(pdf);
            panel.Controls.Add(dwg);

            // This flag, captured by both delegates, stops the box updates made by reflect from
            // firing change and writing back into the combo halfway through.
            bool updating = false;
            Action reflect = delegate
            {
                updating = true;
                ExportFormatChoice choice = exportFormatComboBox.SelectedItem as ExportFormatChoice;
                pdf.Checked = choice != null && choice.ExportPdf;
                dwg.Checked = choice != null && choice.ExportDwg;
                updating = false;
            };
            Action change = delegate
            {
                if (updating)
                {
                    return;
                }

                // The loop keeps the last matching item. If no choice matches the current box
                // pair, the index stays -1 and the combo selection is cleared.
                int selected = -1;
                for (int index = 0; index < exportFormatComboBox.Items.Count; index++)
                {
                    ExportFormatChoice item = exportFormatComboBox.Items[index] as ExportFormatChoice;
                    if (item != null && item.ExportPdf == pdf.Checked && item.ExportDwg == dwg.Checked)
                    {
                        selected = index;
                    }
                }

                // Setting SelectedIndex raises SelectedIndexChanged, which runs reflect, so the
                // boxes are resynced to whatever actually got selected. With -1 there is no choice
                // and both boxes end unchecked.
                exportFormatComboBox.SelectedIndex = selected;
            };
            pdf.CheckedChanged += delegate { change(); };
            dwg.CheckedChanged += delegate { change(); };
            exportFormatComboBox.SelectedIndexChanged += delegate { reflect(); };
            // The initial sync makes the boxes match the combo before the panel is first shown.
            reflect();
            return panel;
        }

        /// <summary>
        /// Fits the workflow between the header bottom and the footer top, inset by one pixel left
        /// and right. For example, a 1000x700 client area with no header or footer gives top 48 and
        /// bottom 642, so bounds (1, 48, 998, 594).
        /// </summary>
        private void LayoutWorkflow()
        {
            if (workflow == null || WindowState == FormWindowState.Minimized)
            {
                return;
            }

            Control header = Controls["__zentanorHeader"];
            Control footer = Controls["versionFooter"];
            int top = header == null ? 48 : header.Bottom;
            int bottom = footer == null ? ClientSize.Height - 58 : footer.Top;
            // Math.Max keeps the width and height at least 1 when the client area is smaller than
            // the header and footer gap.
            Rectangle bounds = new Rectangle(
                1,
                top,
                Math.Max(1, ClientSize.Width - 2),
                Math.Max(1, bottom - top));
            // Bounds are assigned only when they differ, since this method runs from the form's
            // Layout event on every layout pass.
            if (workflow.Bounds != bounds)
            {
                workflow.Bounds = bounds;
            }
        }

        /// <summary>
        /// Rebuilds the PDF option groups and paper fields for the selected preset. It returns
        /// early while a build is already running or state is being applied. Otherwise it proceeds
        /// only when RunInRevitContext, given this same method, returns true.
        /// </summary>
        private void LoadWorkflowPdfFields()
        {
            if (workflow == null || loadingWorkflowFields || applyingState)
            {
                return;
            }
            if (!RunInRevitContext(LoadWorkflowPdfFields))
            {
                return;
            }

            // A missing preset selection is treated as the empty preset name.
            string preset = pdfPresetComboBox.SelectedItem as string ?? string.Empty;
            // When fields are already built for the same preset name (compared
            // case-insensitively), only the enabled state is refreshed, so values the user has
            // edited in the controls are kept.
            if (workflowFieldsBuilt &&
                string.Equals(
                    workflowPreset ?? string.Empty,
                    preset,
                    StringComparison.CurrentCultureIgnoreCase))
            {
                UpdateWorkflowFormatEnabled();
                return;
            }
            // A clone of currentPdfSetup is preferred when it was based on this preset, so earlier
            // edits survive a rebuild. Otherwise the preset is read from the document. Cloning
            // keeps later edits to workflowSetup out of currentPdfSetup until WorkflowPdfEdited
            // copies them back.
            SmartExporterPdfSetup setup = currentPdfSetup != null &&
                string.Equals(
                    currentPdfSetup.BasePresetName ?? string.Empty,
                    preset,
                    StringComparison.CurrentCultureIgnoreCase)
                ? currentPdfSetup.Clone()
                : RevitExportCompatibility.ReadPdfSetup(document, preset);
            // The flag stays set during the build, so handlers fired by initial selections do not
            // record edits. The finally block clears it even if building throws.
            loadingWorkflowFields = true;
            try
            {
                workflowSetup = setup;
                workflowPreset = preset;
                // Old groups are disposed and forgotten before AddWorkflowGroup adds new ones.
                // Paper field children are copied to an array first, because disposing a child
                // removes it from the collection being walked.
                foreach (Control group in workflowPdfGroups)
                {
                    group.Dispose();
                }

                workflowPdfGroups.Clear();
                foreach (Control child in workflow.PaperFields.Controls.Cast<Control>().ToArray())
                {
                    child.Dispose();
                }

                bool nativePdf = RevitExportCompatibility.SupportsNativePdf(document);
                // Groups sit in a grid of three columns in row 0 and two in row 1; the last
                // argument is the group's number of field rows.
                TableLayoutPanel placement = AddWorkflowGroup("Paper placement", 0, 0, 5);
                if (nativePdf)
                {
                    // Labels and controls alternate rows: AddWorkflowCombo puts the label at row
                    // and the combo at row + 1. That is why Zoom starts at row 2 and the zoom box
                    // sits at row 4.
                    AddWorkflowCombo(placement, 0, "Placement", setup.PaperPlacement,
                        new[] { "Center", "LowerLeft", "Margins" },
                        value => workflowSetup.PaperPlacement = value);
                    AddWorkflowCombo(placement, 2, "Zoom", setup.ZoomType,
                        new[] { "FitToPage", "Zoom" },
                        value => workflowSetup.ZoomType = value);
                    // The value is clamped because assigning NumericUpDown.Value outside
                    // Minimum..Maximum throws; a stored 5 becomes 10 and 1500 becomes 1000.
                    NumericUpDown zoom = new NumericUpDown
                    {
                        Minimum = 10,
                        Maximum = 1000,
                        Value = Math.Max(10, Math.Min(1000, setup.ZoomPercentage)),
                        Name = "smartExporterZoom"
                    };
                    SmartExporterWorkflowLayout.Place(placement, zoom, 0, 4);
                    zoom.Enabled = setup.ZoomType == "Zoom";
                    // The last combo in the placement group is the Zoom combo just added; the
                    // percentage box is enabled only while it reads "Zoom".
                    ComboBox mode = placement.Controls.OfType<ComboBox>().Last();
                    mode.SelectedIndexChanged += delegate { zoom.Enabled = mode.Text == "Zoom"; };
                    zoom.ValueChanged += delegate
                    {
                        workflowSetup.ZoomPercentage = (int)zoom.Value;
                        WorkflowPdfEdited();
                    };
                }
                else
                {
                    // Without native PDF support, the groups show fixed descriptive text instead
                    // of editable controls.
                    WorkflowValue(placement, 0, "Placement: current Sheet");
                    WorkflowValue(placement, 1, "Scale: actual Sheet dimensions");
                }

                TableLayoutPanel appearance = AddWorkflowGroup("Appearance", 1, 0, 5);
                // "BlackLine" is offered only with native PDF; if the stored depth is not in the
                // list, WorkflowCombo falls back to "Color".
                AddWorkflowCombo(appearance, 0, "Colors", setup.ColorDepth,
                    nativePdf ? new[] { "Color", "GrayScale", "BlackLine" } :
                        new[] { "Color", "GrayScale" },
                    value => workflowSetup.ColorDepth = value);
                if (nativePdf)
                {
                    AddWorkflowCombo(appearance, 2, "Image quality", setup.RasterQuality,
                        new[] { "Low", "Medium", "High", "Presentation" },
                        value => workflowSetup.RasterQuality = value);
                }
                else
                {
                    WorkflowValue(appearance, 2, "Image quality: supplied by Revit");
                }
                WorkflowValue(appearance, 4, "Processing: vector / mixed content");

                // The Options group gets seven rows for the check boxes, or three for the text
                // lines, each fixed at 30 pixels high.
                TableLayoutPanel options = AddWorkflowGroup(
                    "Options",
                    2,
                    0,
                    nativePdf ? 7 : 3);
                foreach (RowStyle style in options.RowStyles)
                {
                    style.Height = 30f;
                }
                if (nativePdf)
                {
                    AddWorkflowCheck(options, 0, "View links in blue", setup.ViewLinksInBlue,
                        value => workflowSetup.ViewLinksInBlue = value);
                    AddWorkflowCheck(options, 1, "Hide ref/work planes", setup.HideReferencePlanes,
                        value => workflowSetup.HideReferencePlanes = value);
                    AddWorkflowCheck(options, 2, "Hide unreferenced view tags", setup.HideUnreferencedViewTags,
                        value => workflowSetup.HideUnreferencedViewTags = value);
                    AddWorkflowCheck(options, 3, "Hide scope boxes", setup.HideScopeBoxes,
                        value => workflowSetup.HideScopeBoxes = value);
                    AddWorkflowCheck(options, 4, "Hide crop boundaries", setup.HideCropBoundaries,
                        value => workflowSetup.HideCropBoundaries = value);
                    AddWorkflowCheck(options, 5, "Halftone as thin lines", setup.ReplaceHalftoneWithThinLines,
                        value => workflowSetup.ReplaceHalftoneWithThinLines = value);
                    AddWorkflowCheck(options, 6, "Mask coincident lines", setup.MaskCoincidentLines,
                        value => workflowSetup.MaskCoincidentLines = value);
                }
                else
                {
                    WorkflowValue(options, 0, "Visibility: current Sheet");
                    WorkflowValue(options, 1, "Shadows: retained");
                    WorkflowValue(options, 2, "Linework and text: vector");
                }

                TableLayoutPanel engine = AddWorkflowGroup("PDF engine", 0, 1, 3);
                WorkflowValue(engine, 0, nativePdf ? "Revit native PDF" : "BRIVOTO PDF Pro");
                WorkflowValue(engine, 1, "Windows printer: not required");

                TableLayoutPanel resolution = AddWorkflowGroup("Resolution", 1, 1, 3);
                if (nativePdf)
                {
                    AddWorkflowCombo(resolution, 0, "Export resolution", setup.ExportQuality,
                        new[] { "DPI72", "DPI144", "DPI300", "DPI600", "DPI1200",
                            "DPI2400", "DPI3600", "DPI4000" },
                        value => workflowSetup.ExportQuality = value);
                }
                else
                {
                    WorkflowValue(resolution, 0, "Original drawing geometry");
                }

                // Paper row layout: labels in columns 0 and 2, with their values in columns 1 and
                // 3.
                SmartExporterWorkflowLayout.Place(workflow.PaperFields, SmartExporterWorkflowLayout.TextLabel("Paper size"), 0, 0);
                SmartExporterWorkflowLayout.Place(workflow.PaperFields, SmartExporterWorkflowLayout.TextLabel("Orientation"), 2, 0);
                if (nativePdf)
                {
                    ComboBox paper = WorkflowCombo(setup.PaperFormat, RevitExportCompatibility.GetPdfPaperOptions(document));
                    ComboBox orientation = WorkflowCombo(setup.PageOrientation, new[] { "Auto", "Portrait", "Landscape" });
                    SmartExporterWorkflowLayout.Place(workflow.PaperFields, paper, 1, 0);
                    SmartExporterWorkflowLayout.Place(workflow.PaperFields, orientation, 3, 0);
                    // Orientation is editable only when an explicit paper format is chosen. A
                    // paper change also clears PaperSizeName alongside storing the new format.
                    orientation.Enabled = paper.Text != "Default";
                    paper.SelectedIndexChanged += delegate
                    {
                        workflowSetup.PaperFormat = paper.Text;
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

                // Fonts and the theme are reapplied so the newly created controls match the rest
                // of the workflow.
                ZalnetraUi.ApplyFonts(workflow);
                workflow.ApplyWorkflowTheme();
                // The enabled state is applied after the build, so fresh groups follow the
                // currently selected export format.
                UpdateWorkflowFormatEnabled();
                workflowFieldsBuilt = true;
            }
            finally
            {
                loadingWorkflowFields = false;
            }
        }

        /// <summary>
        /// Enables the PDF groups and paper fields only when the selected format includes PDF, and
        /// the DWG PCP checkbox only when it includes DWG. With no selection, all of them are
        /// disabled.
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
        /// Group returns the inner field table. Its parent, the framed group, is what gets tracked
        /// and placed, so enabling or disposing acts on the whole group.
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
        /// Creates a fixed-list combo and selects value if it is present, otherwise the first item.
        /// For example, "Medium" missing from the list selects index 0. An empty list leaves no
        /// selection.
        /// </summary>
        private static ComboBox WorkflowCombo(string value, IEnumerable<string> values)
        {
            ComboBox combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList
            };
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
        /// Puts the label at row and the combo at row + 1. Each later selection change writes the
        /// combo text through update and records the edit.
        /// </summary>
        private void AddWorkflowCombo(
            TableLayoutPanel grid,
            int row,
            string label,
            string value,
            IEnumerable<string> values,
            Action<string> update)
        {
            WorkflowValue(grid, row, label);
            ComboBox combo = WorkflowCombo(value, values);
            SmartExporterWorkflowLayout.Place(grid, combo, 0, row + 1);
            combo.SelectedIndexChanged += delegate
            {
                update(combo.Text);
                WorkflowPdfEdited();
            };
        }

        /// <summary>
        /// Places one check box per row; each toggle writes through update and records the edit.
        /// </summary>
        private void AddWorkflowCheck(
            TableLayoutPanel grid,
            int row,
            string label,
            bool value,
            Action<bool> update)
        {
            SmartExporterGlyphCheckBox check = new SmartExporterGlyphCheckBox
            {
                Text = label,
                Checked = value,
                AutoEllipsis = true
            };
            SmartExporterWorkflowLayout.Place(grid, check, 0, row);
            check.CheckedChanged += delegate
            {
                update(check.Checked);
                WorkflowPdfEdited();
            };
        }

        /// <summary>
        /// Ignored while fields are being built or before any setup is loaded. It marks the setup
        /// enabled, non-raster and tied to the loaded preset, then stores a clone as
        /// currentPdfSetup, refreshes the setup button text and schedules a preview.
        /// </summary>
        private void WorkflowPdfEdited()
        {
            if (loadingWorkflowFields || workflowSetup == null)
            {
                return;
            }

            workflowSetup.Enabled = true;
            // Recording the preset name lets the next LoadWorkflowPdfFields call for the same
            // preset reuse this setup instead of rereading the document.
            workflowSetup.BasePresetName = workflowPreset;
            workflowSetup.AlwaysUseRaster = false;
            currentPdfSetup = workflowSetup.Clone();
            UpdatePdfSetupButtonText();
            SchedulePreview();
        }

        /// <summary>
        /// Always updates the selection count and the Next button; the output grid is rebuilt only
        /// while page index 2 is showing.
        /// </summary>
        private void UpdateWorkflowPlan(
            SmartExportRequest request,
            SmartExportPlan plan,
            int selected)
        {
            if (workflow == null)
            {
                return;
            }

            // For example, selected = 3 shows "3 sheets selected".
            workflow.SelectionCount.Text = selected + " sheets selected";
            workflow.NextButton.Enabled = selected > 0 && !executionInProgress;
            if (workflow.Pages.SelectedIndex != 2)
            {
                return;
            }

            workflow.OutputGrid.Rows.Clear();
            // Plan items are matched to sheets by id; items without a sheet, or whose sheet is not
            // in sheets, are skipped.
            Dictionary<Autodesk.Revit.DB.ElementId, SheetExportItem> items = sheets.ToDictionary(item => item.SheetId);
            foreach (SmartExportPlanItem planItem in plan.Items)
            {
                if (planItem.Sheet == null || !items.TryGetValue(planItem.Sheet.Id, out SheetExportItem item))
                {
                    continue;
                }

                // All issue messages are joined with "; "; an item with no issues shows "Ready".
                string status = string.Join(
                    "; ",
                    planItem.Issues.Select(issue => issue.Message).ToArray());
                if (status.Length == 0)
                {
                    status = "Ready";
                }

                // Display info is applied first, so PaperSize and Orientation are current when the
                // row is built.
                ApplySheetDisplayInfo(item);
                string[] formatNames = { "PDF", "DWG" };
                // Each plan item yields one row per requested format, so exporting both PDF and
                // DWG gives two rows per sheet.
                foreach (string formatName in formatNames)
                {
                    if ((formatName == "PDF" && !request.ExportPdf) ||
                        (formatName == "DWG" && !request.ExportDwg))
                    {
                        continue;
                    }

                    string output = formatName == "PDF" ? planItem.PdfPath : planItem.DwgPath;
                    string paperSize = item.PaperSize;
                    string orientation = item.Orientation;
                    var pdf = request.PdfSetup;
                    // A PDF row shows the setup's paper format instead of the sheet's own size
                    // when a native PDF setup names an explicit format, and orientation too unless
                    // it is "Auto". For example, format "A3" with "Auto" on a landscape sheet
                    // shows A3, Landscape.
                    if (formatName == "PDF" && pdf != null && pdf.Enabled &&
                        RevitExportCompatibility.SupportsNativePdf(document) &&
                        !string.IsNullOrEmpty(pdf.PaperFormat) && pdf.PaperFormat != "Default")
                    {
                        paperSize = pdf.PaperFormat;
                        if (pdf.PageOrientation != "Auto") orientation = pdf.PageOrientation;
                    }
                    int row = workflow.OutputGrid.Rows.Add(
                        item.SheetNumber,
                        item.SheetName,
                        formatName,
                        paperSize,
                        orientation,
                        GetPreviewPath(request.OutputFolder, output),
                        status);
                    // Rows for plan items with errors are drawn in the danger colour.
                    if (planItem.HasErrors)
                    {
                        workflow.OutputGrid.Rows[row].DefaultCellStyle.ForeColor = ZalnetraUi.Danger;
                    }
                }
            }
        }
    }
}
