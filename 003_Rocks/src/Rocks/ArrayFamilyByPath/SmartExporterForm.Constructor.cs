/*
 * Builds the whole exporter window for one Revit document and restores its last session before the
 * user sees it. The constructor first gives its fields starting values. It then reuses the passed
 * document cache when it matches the document, and takes settings from the passed state or loads
 * them for the document. Controls are then created top to bottom: header, output and naming
 * fields, format options, sheet-set strip, search row, sheet grid and footer. Most edits are wired
 * to SchedulePreview. Two one-shot timers defer preview refresh and settings saving. The
 * initializing flag stays set until the last setup calls finish, so values filled in during
 * construction are not recorded as user changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Rocks.ArrayFamilyByPath;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : Form
    {
        internal SmartExporterForm(Autodesk.Revit.DB.Document document, SmartExporterSessionState savedState, ISmartExporterRevitDispatcher revitDispatcher, SmartExporterDocumentCache sessionCache)
        {
            // Row-index fields start at -1 and timing fields at -1L, values no real row index or
            // measured duration takes, so until they are assigned nothing can mistake them for row
            // 0 or a zero-millisecond timing.
            sheetSelectionAnchorRowIndex = -1;
            sheetCollectionIds = new List<Autodesk.Revit.DB.ElementId>();
            basicCollectionMilliseconds = -1L;
            gridPopulationMilliseconds = -1L;
            namingCatalogMilliseconds = -1L;
            previewMilliseconds = -1L;
            savedSettingsPath = string.Empty;
            savedSettingsName = string.Empty;
            savedSettingsBaseline = string.Empty;
            savedSettingsWarning = string.Empty;
            activeProfilePath = string.Empty;
            // The "N" format gives 32 hex digits with no hyphens, and a new GUID is made for each
            // form instance, so each window gets its own performance session value.
            performanceSession = Guid.NewGuid().ToString("N");
            visibleSheetParameterColumns = new List<string>();
            // The sheet grid starts sorted by the SheetNumber column, ascending.
            sheetSortColumn = "SheetNumber";
            sheetSortAscending = true;
            pendingCheckboxRow = -1;
            workflowPdfGroups = new List<Control>();

            this.document = document;
            this.revitDispatcher = revitDispatcher;
            documentKey = SmartExporterSessionSettings.GetDocumentKey(document);
            // The combo box handlers below check this flag, so selections made by PopulateFormats,
            // PopulatePresets and the SelectedIndex assignments during construction do not set the
            // touched flags; it is cleared near the end of the constructor.
            initializing = true;
            // The session cache is reused only when it exists and reports a match for this
            // document. Any other case, including a null cache, builds a new cache; the null check
            // runs first, so Matches is never called on null.
            documentCache = sessionCache != null && sessionCache.Matches(document)
                ? sessionCache
                : new SmartExporterDocumentCache(document);
            // The export core is built over the same cache instance the form uses, so the Refresh
            // button's Invalidate call reaches the cache the core holds.
            exportCore = new SmartExporterCore(documentCache);
            sheetSetService = new SmartExporterSheetSetService();
            // The parameter is replaced by settings loaded for the document when no state was
            // passed in; every later line reads savedState without a null check.
            savedState = savedState ?? SmartExporterSessionSettings.Load(document);
            restoredExportPdf = savedState.ExportPdf;
            restoredExportDwg = savedState.ExportDwg;
            // Null preset names are normalised to empty strings, so later code can compare them
            // without null checks.
            restoredPdfPresetName = savedState.PdfPresetName ?? string.Empty;
            restoredDwgPresetName = savedState.DwgPresetName ?? string.Empty;
            // A null PDF setup stays null; otherwise the form keeps the result of Clone rather
            // than the saved state's own setup object.
            currentPdfSetup = savedState.PdfSetup == null ? null : savedState.PdfSetup.Clone();
            sheets = new List<SheetExportItem>();
            // The selected IDs are copied into a new list, so later changes to the saved state's
            // list do not change this pending selection; null is kept as null, which is distinct
            // from an empty list.
            pendingSelectedSheetUniqueIds = savedState.SelectedSheetUniqueIds == null
                ? null
                : new List<string>(savedState.SelectedSheetUniqueIds);
            pendingSheetSetName = savedState.SheetSetName ?? string.Empty;
            // This overwrites the empty default set above with the saved profile path, falling
            // back to empty when it is null.
            activeProfilePath = savedState.ActiveProfilePath ?? string.Empty;
            // With DPI scaling against a 96-DPI base, every pixel value below is laid out for 96
            // DPI and scaled by the screen's DPI; at 144 DPI, for example, the 1100-pixel client
            // width becomes 1650.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);

            // The window opens at 1100 by 760 and cannot be shrunk below 900 by 680.
            ClientSize = new Size(1100, 760);
            MinimumSize = new Size(900, 680);
            SizeGripStyle = SizeGripStyle.Show;
            // A non-modal Revit review window should retain its normal
            // shell controls even if it grows larger than the screen for a
            // high-DPI or very project-specific layout.
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "BRIVOTO Exporter");
            AddModelessMinimizeChrome();

            // The content panel holds everything above the footer and scrolls once the client area
            // is smaller than 1098 by 694. The footer is added to the form directly at Top 700,
            // outside this panel, so it does not scroll with the content.
            Panel content = new Panel();
            content.Left = 0;
            content.Top = 0;
            content.Width = ClientSize.Width;
            content.Height = 694;
            content.AutoScroll = true;
            content.AutoScrollMinSize = new Size(1098, 694);
            Controls.Add(content);

            TableLayoutPanel header = new TableLayoutPanel();
            header.Left = 28;
            header.Top = 16;
            header.Width = 1044;
            header.Height = SheetCollectionTimeSliceMilliseconds;
            header.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            header.RowCount = 1;
            header.ColumnCount = 2;
            header.Margin = Padding.Empty;
            header.Padding = Padding.Empty;
            // The title column takes whatever width the fixed 730-pixel actions column leaves; at
            // the 1044-pixel header width, that is 314 pixels.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 730));
            content.Controls.Add(header);

            Label title = CreateLabel("BRIVOTO EXPORTER", 0, 0, 120);
            title.Dock = DockStyle.Fill;
            title.Height = 30;
            header.Controls.Add(title, 0, 0);

            savedSettingsLink = new LinkLabel();
            savedSettingsLink.Name = "smartExporterSavedSettingsLocation";
            savedSettingsLink.Dock = DockStyle.Fill;
            savedSettingsLink.Margin = new Padding(8, 0, 8, 0);
            savedSettingsLink.TextAlign = ContentAlignment.MiddleLeft;
            savedSettingsLink.AutoEllipsis = true;
            savedSettingsLink.LinkBehavior = LinkBehavior.HoverUnderline;
            // Clicking the settings location link opens that location through
            // OpenSavedSettingsLocation.
            savedSettingsLink.LinkClicked += (sender, e) => OpenSavedSettingsLocation();
            savedSettingsToolTip = new ToolTip();
            // The shared tooltip, which also serves the Together button, is disposed when the form
            // closes.
            FormClosed += (sender, e) => savedSettingsToolTip.Dispose();

            FlowLayoutPanel headerActions = new FlowLayoutPanel();
            headerActions.Dock = DockStyle.Fill;
            // Right-to-left flow places the first added control at the right edge. In the order
            // added, the buttons run from the right: Save to Project, Save As, Import, with the
            // settings link leftmost.
            headerActions.FlowDirection = FlowDirection.RightToLeft;
            headerActions.WrapContents = false;
            headerActions.Margin = Padding.Empty;
            headerActions.Padding = Padding.Empty;
            header.Controls.Add(headerActions, 1, 0);

            Button save = new Button();
            save.Width = 138;
            save.Height = 30;
            save.Text = "Save to Project";
            save.Click += delegate { SaveProjectSettings(); };
            headerActions.Controls.Add(save);

            Button saveAs = new Button();
            saveAs.Width = 112;
            saveAs.Height = 30;
            saveAs.Text = "Save As...";
            saveAs.Click += delegate { SaveProfileAs(); };
            headerActions.Controls.Add(saveAs);

            Button importSettings = new Button();
            importSettings.Width = 112;
            importSettings.Height = 30;
            importSettings.Text = "Import...";
            importSettings.Click += delegate { ImportProfile(); };
            headerActions.Controls.Add(importSettings);

            // The link is added last, so it sits left of the three buttons. AutoEllipsis shortens
            // a long settings path within the 280-pixel width.
            savedSettingsLink.Width = 280;
            savedSettingsLink.Height = SheetCollectionTimeSliceMilliseconds;
            headerActions.Controls.Add(savedSettingsLink);

            content.Controls.Add(CreateLabel("Output folder", 28, 67, 126));
            outputFolderTextBox = new TextBox();
            outputFolderTextBox.Left = 160;
            outputFolderTextBox.Top = 63;
            outputFolderTextBox.Width = 660;
            outputFolderTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            outputFolderTextBox.Text = savedState.OutputFolder ?? string.Empty;
            // Every edit of the folder path only schedules a preview; it does not rebuild the
            // preview directly.
            outputFolderTextBox.TextChanged += delegate { SchedulePreview(); };
            content.Controls.Add(outputFolderTextBox);

            Button browse = new Button();
            browse.Left = 832;
            browse.Top = 60;
            browse.Width = 98;
            browse.Height = 30;
            browse.Text = "Browse...";
            browse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            browse.Click += delegate { BrowseForFolder(); };
            content.Controls.Add(browse);

            content.Controls.Add(CreateLabel("Filename order", 28, 107, 126));
            namingTemplateTextBox = new TextBox();
            namingTemplateTextBox.Left = 160;
            namingTemplateTextBox.Top = 103;
            namingTemplateTextBox.Width = 690;
            namingTemplateTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Users cannot type the template; its text is set by SetNamingTemplate, called just
            // below with the saved template.
            namingTemplateTextBox.ReadOnly = true;
            namingTemplateTextBox.TabStop = false;
            content.Controls.Add(namingTemplateTextBox);
            SetNamingTemplate(savedState.NamingTemplate);

            Button namingSystem = new Button();
            namingSystem.Left = 862;
            namingSystem.Top = 100;
            namingSystem.Width = 210;
            namingSystem.Height = 30;
            namingSystem.Text = "Set Naming System...";
            namingSystem.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            namingSystem.Click += delegate { SetNamingSystem(); };
            content.Controls.Add(namingSystem);

            Panel options = new Panel();
            options.Left = 28;
            options.Top = 150;
            options.Width = 1044;
            options.Height = 150;
            options.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            options.BorderStyle = BorderStyle.FixedSingle;
            content.Controls.Add(options);

            Label formatLabel = CreateLabel("Formats", 16, 14, 96);
            options.Controls.Add(formatLabel);
            exportFormatComboBox = new ComboBox();
            exportFormatComboBox.Left = 122;
            exportFormatComboBox.Top = 10;
            exportFormatComboBox.Width = 190;
            exportFormatComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // The touched flag is set only by changes made outside construction and outside
            // applyingState. Preset enabled states and the preview are updated on every change,
            // whatever its source.
            exportFormatComboBox.SelectedIndexChanged += delegate {
                if (!initializing && !applyingState) exportFormatTouched = true;
                UpdatePresetEnabledStates();
                SchedulePreview();
            };
            options.Controls.Add(exportFormatComboBox);

            Label overwriteLabel = CreateLabel("Existing files", 338, 14, 108);
            options.Controls.Add(overwriteLabel);
            overwritePolicyComboBox = new ComboBox();
            overwritePolicyComboBox.Left = 452;
            overwritePolicyComboBox.Top = 10;
            overwritePolicyComboBox.Width = 224;
            overwritePolicyComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            overwritePolicyComboBox.Items.Add("Skip existing files");
            overwritePolicyComboBox.Items.Add("Create numbered copy");
            overwritePolicyComboBox.Items.Add("Replace existing files");
            // PolicyToIndex must return indexes in the order of the three items above: 0 skip, 1
            // numbered copy, 2 replace. It is assigned before the handler is attached, so this
            // first selection does not schedule a preview.
            overwritePolicyComboBox.SelectedIndex = PolicyToIndex(savedState.OverwritePolicy);
            overwritePolicyComboBox.SelectedIndexChanged += delegate { SchedulePreview(); };
            options.Controls.Add(overwritePolicyComboBox);

            // The label starts with no text; its colour is set later from whether the document
            // supports PDF export.
            pdfSupportLabel = CreateLabel(string.Empty, 696, 14, 328);
            pdfSupportLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            options.Controls.Add(pdfSupportLabel);

            Label pdfPresetLabel = CreateLabel("PDF setup", 16, 59, 96);
            options.Controls.Add(pdfPresetLabel);
            pdfPresetComboBox = new ComboBox();
            pdfPresetComboBox.Left = 122;
            pdfPresetComboBox.Top = 55;
            pdfPresetComboBox.Width = 245;
            pdfPresetComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            pdfPresetComboBox.SelectedIndexChanged += delegate {
                if (!initializing && !applyingState) pdfPresetTouched = true;
                // Any PDF setup reset for the new preset happens before the preview is scheduled.
                ResetPdfSetupWhenPresetChanges();
                SchedulePreview();
            };
            options.Controls.Add(pdfPresetComboBox);

            editPdfSetupButton = new Button();
            editPdfSetupButton.Left = 376;
            editPdfSetupButton.Top = 52;
            editPdfSetupButton.Width = 138;
            editPdfSetupButton.Height = 30;
            editPdfSetupButton.Text = "Edit PDF Setup...";
            editPdfSetupButton.Click += delegate { EditPdfSetup(); };
            options.Controls.Add(editPdfSetupButton);

            Label dwgPresetLabel = CreateLabel("DWG preset", 536, 59, 96);
            dwgPresetLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            options.Controls.Add(dwgPresetLabel);
            dwgPresetComboBox = new ComboBox();
            dwgPresetComboBox.Left = 642;
            dwgPresetComboBox.Top = 55;
            dwgPresetComboBox.Width = 382;
            dwgPresetComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            dwgPresetComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            dwgPresetComboBox.SelectedIndexChanged += delegate {
                if (!initializing && !applyingState) dwgPresetTouched = true;
                SchedulePreview();
            };
            options.Controls.Add(dwgPresetComboBox);

            editDwgSetupButton = new Button();
            editDwgSetupButton.Text = "Manage in Revit...";
            editDwgSetupButton.Name = "smartExporterEditDwgSetup";
            editDwgSetupButton.AccessibleName = "Manage DWG setups in Revit";
            editDwgSetupButton.Click += delegate { EditDwgSetup(); };
            ToolTip dwgSetupToolTip = new ToolTip();
            // The tooltip tells users that DWG setup changes confirmed in Revit are stored in the
            // project, and that the RVT must be saved or synced to keep them.
            dwgSetupToolTip.SetToolTip(editDwgSetupButton, "Create, duplicate, rename, update, or delete DWG setups. Revit stores confirmed changes in this project; Save or Sync the RVT to retain them.");
            FormClosed += delegate { dwgSetupToolTip.Dispose(); };
            // The DWG setup session is released when the form is disposed. The field is cleared so
            // a repeated Disposed event does not dispose it twice.
            Disposed += delegate
            {
                if (dwgSetupSession != null)
                {
                    dwgSetupSession.Dispose();
                    dwgSetupSession = null;
                }
            };

            keepDwgPcpFilesCheckBox = new SmartExporterGlyphCheckBox();
            keepDwgPcpFilesCheckBox.Name = "smartExporterKeepDwgPcpFiles";
            keepDwgPcpFilesCheckBox.Text = "Keep Revit .PCP plot files";
            // The checkbox takes its saved value before its handler is attached, so restoring it
            // schedules no preview.
            keepDwgPcpFilesCheckBox.Checked = savedState.KeepDwgPcpFiles;
            keepDwgPcpFilesCheckBox.AutoEllipsis = true;
            keepDwgPcpFilesCheckBox.CheckedChanged += delegate { SchedulePreview(); };

            formatSubfoldersCheckBox = new SmartExporterGlyphCheckBox();
            formatSubfoldersCheckBox.Left = 16;
            formatSubfoldersCheckBox.Top = 96;
            formatSubfoldersCheckBox.Width = 312;
            formatSubfoldersCheckBox.Height = 30;
            formatSubfoldersCheckBox.Text = "Save PDF and CAD in separate subfolders";
            formatSubfoldersCheckBox.Checked = savedState.UseFormatSubfolders;
            formatSubfoldersCheckBox.CheckedChanged += delegate { SchedulePreview(); };
            options.Controls.Add(formatSubfoldersCheckBox);

            Label outputModeLabel = CreateLabel("PDF output", 338, 103, 108);
            options.Controls.Add(outputModeLabel);
            pdfOutputModeComboBox = new ComboBox();
            pdfOutputModeComboBox.Left = 452;
            pdfOutputModeComboBox.Top = 96;
            pdfOutputModeComboBox.Width = 224;
            pdfOutputModeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            pdfOutputModeComboBox.Items.Add("One PDF per sheet");
            pdfOutputModeComboBox.Items.Add("One combined PDF");
            // Only the CombinedFile mode selects index 1; every other saved mode selects "One PDF
            // per sheet".
            pdfOutputModeComboBox.SelectedIndex = savedState.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile ? 1 : 0;
            pdfOutputModeComboBox.SelectedIndexChanged += delegate
            {
                // Enabled states are updated before the preview is scheduled, so the combined-name
                // controls follow the mode at once.
                UpdatePdfOutputEnabledState();
                SchedulePreview();
            };
            options.Controls.Add(pdfOutputModeComboBox);

            Label combinedNameLabel = CreateLabel("Combined name", 696, 103, 128);
            combinedNameLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            options.Controls.Add(combinedNameLabel);
            combinedPdfFileNameTextBox = new TextBox();
            combinedPdfFileNameTextBox.Left = 832;
            combinedPdfFileNameTextBox.Top = 96;
            combinedPdfFileNameTextBox.Width = 192;
            combinedPdfFileNameTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            combinedPdfFileNameTextBox.Text = savedState.CombinedPdfFileName ?? string.Empty;
            combinedPdfFileNameTextBox.TextChanged += delegate { SchedulePreview(); };
            options.Controls.Add(combinedPdfFileNameTextBox);

            Label namingHint = CreateLabel("Set Naming System lists the actual Sheet, Project Information, and Title Block fields. Arrange them visually and add separators, Prefix, or Suffix.", 28, 306, 1044);
            namingHint.Height = 20;
            namingHint.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            content.Controls.Add(namingHint);

            // The eight columns in the strip take 120 + 4×100 + 120 + 140 = 780 fixed pixels, so
            // at the 1044-pixel width the percent column holding the sheet set combo box gets 264
            // pixels.
            TableLayoutPanel masterStrip = new TableLayoutPanel();
            masterStrip.Name = "smartExporterSheetSetMasterGrid";
            masterStrip.Left = 28;
            masterStrip.Top = SheetAreaTopY;
            masterStrip.Width = 1044;
            masterStrip.Height = 34;
            masterStrip.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            masterStrip.ColumnCount = 8;
            masterStrip.RowCount = 1;
            masterStrip.Margin = Padding.Empty;
            masterStrip.Padding = Padding.Empty;
            masterStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            masterStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            masterStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
            masterStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
            masterStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
            masterStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
            masterStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            masterStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140f));
            content.Controls.Add(masterStrip);

            Label sheetSetLabel = CreateLabel("Sheet set", 0, 0, 120);
            sheetSetLabel.Dock = DockStyle.Fill;
            sheetSetLabel.Margin = new Padding(0, 4, 8, 4);
            masterStrip.Controls.Add(sheetSetLabel, 0, 0);

            sheetSetComboBox = new ComboBox();
            sheetSetComboBox.Name = "smartExporterSheetSet";
            sheetSetComboBox.Dock = DockStyle.Fill;
            sheetSetComboBox.Margin = new Padding(4);
            sheetSetComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Each selection change in the sheet set list goes to SheetSetSelectionChanged.
            sheetSetComboBox.SelectedIndexChanged += delegate { SheetSetSelectionChanged(); };
            masterStrip.Controls.Add(sheetSetComboBox, 1, 0);

            updateSheetSetButton = CreateSheetSetButton("Update");
            updateSheetSetButton.Click += delegate { UpdateSelectedSheetSet(); };
            masterStrip.Controls.Add(updateSheetSetButton, 2, 0);

            saveSheetSetAsButton = CreateSheetSetButton("Save Set As...");
            saveSheetSetAsButton.Click += delegate { SaveCurrentSheetsAsSet(); };
            masterStrip.Controls.Add(saveSheetSetAsButton, 3, 0);

            renameSheetSetButton = CreateSheetSetButton("Rename...");
            renameSheetSetButton.Click += delegate { RenameSelectedSheetSet(); };
            masterStrip.Controls.Add(renameSheetSetButton, 4, 0);

            deleteSheetSetButton = CreateSheetSetButton("Delete");
            deleteSheetSetButton.Click += delegate { DeleteSelectedSheetSet(); };
            masterStrip.Controls.Add(deleteSheetSetButton, 5, 0);

            sheetSetStatusLabel = CreateLabel("Custom selection", 0, 0, 150);
            sheetSetStatusLabel.Dock = DockStyle.Fill;
            sheetSetStatusLabel.Margin = new Padding(8, 4, 0, 4);
            sheetSetStatusLabel.TextAlign = ContentAlignment.MiddleRight;
            masterStrip.Controls.Add(sheetSetStatusLabel, 6, 0);

            collectSheetsButton = CreateSheetSetButton("Refresh");
            collectSheetsButton.Name = "smartExporterCollectSheets";
            // The cache is invalidated before collection starts, so Refresh collects sheets again
            // rather than reusing cached results.
            collectSheetsButton.Click += delegate
            {
                documentCache.Invalidate();
                BeginSheetCollection();
            };
            masterStrip.Controls.Add(collectSheetsButton, 7, 0);

            Label searchLabel = CreateLabel("Sheets and filename preview", 28, 387, 260);
            content.Controls.Add(searchLabel);

            searchTextBox = new TextBox();
            searchTextBox.Left = 288;
            searchTextBox.Top = 383;
            searchTextBox.Width = 338;
            searchTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            searchTextBox.Text = savedState.SearchText ?? string.Empty;
            // Search edits call ScheduleSheetSearch instead of filtering at once. The preview
            // timer's tick applies a pending search by rebuilding the grid.
            searchTextBox.TextChanged += delegate { ScheduleSheetSearch(); };
            content.Controls.Add(searchTextBox);

            // The filter controls are built from the same saved state and placed on the scrolling
            // content panel.
            InitializeSheetFilterControls(savedState, content);

            Button selectVisible = new Button();
            selectVisible.Left = 640;
            selectVisible.Top = 380;
            selectVisible.Width = 118;
            selectVisible.Height = 30;
            selectVisible.Text = "Select Visible";
            selectVisible.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Select Visible passes true to SetVisibleSelection.
            selectVisible.Click += delegate { SetVisibleSelection(true); };
            content.Controls.Add(selectVisible);

            Button clearAll = new Button();
            clearAll.Left = 770;
            clearAll.Top = 380;
            clearAll.Width = 112;
            clearAll.Height = 30;
            clearAll.Text = "Clear All";
            clearAll.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Every sheet in the list is unchecked, including sheets hidden by the current search.
            // The grid is rebuilt, and the sheet set is marked dirty because the selection no
            // longer matches the chosen set.
            clearAll.Click += delegate
            {
                foreach (SheetExportItem item in sheets)
                {
                    item.IsChecked = false;
                }

                RebuildSheetGrid(true);
                MarkSheetSetDirty();
            };
            content.Controls.Add(clearAll);

            Label searchHint = CreateLabel("Search number or name", 894, 387, 178);
            searchHint.TextAlign = ContentAlignment.MiddleRight;
            searchHint.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            content.Controls.Add(searchHint);

            sheetGrid = CreateSheetGrid();
            sheetGrid.Left = 28;
            sheetGrid.Top = 420;
            sheetGrid.Width = 1044;
            sheetGrid.Height = 274;
            content.Controls.Add(sheetGrid);

            // The four fixed footer columns use 3×132 + 106 = 502 pixels, leaving 542 of 1044 for
            // the status label. With Together hidden, its column is set to zero width and the
            // status label gets 674.
            TableLayoutPanel footer = new TableLayoutPanel();
            footer.Left = 28;
            footer.Top = 700;
            footer.Width = 1044;
            footer.Height = 44;
            footer.RowCount = 1;
            footer.ColumnCount = 5;
            footer.Margin = Padding.Empty;
            footer.Padding = Padding.Empty;
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 106));
            Controls.Add(footer);

            statusLabel = CreateLabel("Ready.", 0, 0, 100);
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.Margin = new Padding(0, 4, 8, 4);
            footer.Controls.Add(statusLabel, 0, 0);

            pdfPreviewButton = new Button();
            pdfPreviewButton.Name = "smartExporterPdfPreview";
            pdfPreviewButton.Dock = DockStyle.Fill;
            pdfPreviewButton.Margin = new Padding(4);
            pdfPreviewButton.Text = "Preview PDF";
            pdfPreviewButton.FlatStyle = FlatStyle.Flat;
            pdfPreviewButton.Click += delegate { PreviewPdf(); };
            footer.Controls.Add(pdfPreviewButton, 1, 0);

            exportButton = new Button();
            exportButton.Name = "smartExporterExport";
            exportButton.Dock = DockStyle.Fill;
            exportButton.Margin = new Padding(4);
            exportButton.Text = "Export";
            exportButton.FlatStyle = FlatStyle.Flat;
            exportButton.Click += delegate { AcceptRequest(); };
            footer.Controls.Add(exportButton, 2, 0);

            togetherButton = new Button();
            togetherButton.Name = "smartExporterHandoff";
            togetherButton.Dock = DockStyle.Fill;
            togetherButton.Margin = exportButton.Margin;
            togetherButton.Text = string.Empty;
            togetherButton.AccessibleName = "Together";
            // Together counts as connected only when a handoff receiver is present. The wordmark
            // image is loaded only then, and the dispose handler below checks for null.
            bool togetherConnected = SmartExporterHandoffModule.Receiver != null;
            togetherButtonImage = togetherConnected ? LoadTogetherWordmark() : null;
            togetherButton.FlatStyle = FlatStyle.Flat;
            togetherButton.Enabled = togetherConnected;
            togetherButton.Click += delegate { RequestHandoff(); };
            savedSettingsToolTip.SetToolTip(togetherButton, togetherConnected
                ? "Validate this request and open the Together Control Panel. Execution starts there."
                : "Together is not connected in this build. Local Export remains available.");
            footer.Controls.Add(togetherButton, 3, 0);
            togetherButton.Visible = togetherConnected;
            if (!togetherConnected)
            {
                // Setting the column width to zero removes the hidden button's space instead of
                // leaving an empty 132-pixel gap.
                footer.ColumnStyles[3].Width = 0f;
            }

            Button cancel = new Button();
            cancel.Dock = DockStyle.Fill;
            cancel.Margin = new Padding(4);
            cancel.Text = "Cancel";
            // A Cancel dialog result and an explicit Close are both set, so the button closes the
            // form whether it is shown modally or not.
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Click += delegate { Close(); };
            footer.Controls.Add(cancel, 4, 0);

            // Enter triggers Export and Escape triggers Cancel.
            AcceptButton = exportButton;
            CancelButton = cancel;

            // Each tick stops the timer first, so a started timer fires only once, 250 ms later.
            // The tick applies any pending search, saves a recovery copy of the current session
            // state, updates the saved-settings status, and refreshes the preview only once sheets
            // have been collected.
            previewTimer = new Timer();
            previewTimer.Interval = 250;
            previewTimer.Tick += delegate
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
            };
            // A second one-shot timer saves session settings 1500 ms after it is started.
            settingsTimer = new Timer { Interval = 1500 };
            settingsTimer.Tick += delegate
            {
                settingsTimer.Stop();
                SaveSessionSettings();
            };
            // Both timers are disposed when the form closes.
            FormClosed += (sender, e) => settingsTimer.Dispose();
            FormClosed += (sender, e) => previewTimer.Dispose();
            FormClosed += (sender, e) => { if (togetherButtonImage != null) togetherButtonImage.Dispose(); };
            FormClosed += (sender, e) => { };

            // Formats and presets are filled while initializing is still true, so their selection
            // events run without setting any touched flag. The enabled states are then set from
            // the filled values.
            PopulateFormats(savedState);
            PopulatePresets(savedState);
            UpdatePresetEnabledStates();
            UpdatePdfOutputEnabledState();
            InitializeEmptySheetArea();
            ZalnetraUi.ApplyFonts(this);
            ConfigureTogetherWordmarkPresentation();
            BrivotoPdfBrandPresentation.AttachPreviewButton(pdfPreviewButton);
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleSectionTitle(formatLabel);
            ZalnetraUi.StyleSectionTitle(searchLabel);
            ZalnetraUi.StyleNote(namingHint);
            ZalnetraUi.StyleNote(searchHint);
            ZalnetraUi.StyleNote(sheetSetStatusLabel);
            ZalnetraUi.StyleNote(pdfSupportLabel);
            savedSettingsLink.BackColor = ZalnetraUi.PanelBackground;
            savedSettingsLink.ForeColor = ZalnetraUi.TextMuted;
            savedSettingsLink.LinkColor = ZalnetraUi.TextMuted;
            savedSettingsLink.ActiveLinkColor = ZalnetraUi.TextPrimary;
            // The PDF support label is shown in the positive colour only when the document
            // supports PDF export; otherwise it is muted.
            pdfSupportLabel.ForeColor = RevitExportCompatibility.SupportsPdfExport(document)
                ? ZalnetraUi.Positive
                : ZalnetraUi.TextMuted;
            ZalnetraUi.AddVersionFooter(this, SmartExporterReleaseInfo.Current);
            ConfigureVersionIdentityFooter();
            // Responsive and workflow layout are configured after every control exists, with the
            // panels and buttons they arrange passed in directly.
            ConfigureResponsiveLayout(content, footer);
            ConfigureWorkflowLayout(
                content,
                footer,
                headerActions,
                browse,
                namingSystem,
                selectVisible,
                clearAll,
                cancel);
            ZalnetraUi.UseMonochromeText(this);
            // From here on, combo box changes count as user changes. Both generation counters
            // start equal at zero, so no changes are counted as made yet.
            initializing = false;
            settingsGeneration = 0;
            lastProjectSavedGeneration = 0;
            InitializeSavedSettingsStatus();
            // The closing handler is attached last, after every other part of the form has been
            // set up.
            FormClosing += new FormClosingEventHandler(OnFormClosing);
        }

    }
}
