/*
 * Builds the exporter window for one Revit document. The constructor loads saved session state
 * into the input controls and lays out the header, settings, sheet-set, sheet-grid and action
 * areas. It attaches handlers that pass edits on to SchedulePreview, ScheduleSheetSearch or the
 * sheet-set methods. The initializing flag stays true from the start until the final lines, so
 * selection events raised while combo boxes are filled do not mark formats or presets as touched.
 * Two self-stopping timers share the form's state: previewTimer saves recovery state and refreshes
 * the preview once sheets are collected, and settingsTimer saves session settings. Timers,
 * tooltips, the togetherButton image and any DWG setup session are released when the form closes
 * or is disposed.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : Form
    {
        internal SmartExporterForm(Autodesk.Revit.DB.Document document, SmartExporterSessionState savedState, ISmartExporterRevitDispatcher revitDispatcher, SmartExporterDocumentCache sessionCache)
        {
            this.document = document;
            this.revitDispatcher = revitDispatcher;
            documentKey = SmartExporterSessionSettings.GetDocumentKey(document);
            // Set before any control exists so that SelectedIndexChanged handlers fired while
            // combo boxes are filled, for example by PopulateFormats and PopulatePresets further
            // down, skip setting the touched flags. It is cleared only at the end of the
            // constructor.
            initializing = true;
            // A cache handed in from an earlier session is reused only when Matches accepts this
            // document. A null cache, or one that does not match, is replaced by a new
            // SmartExporterDocumentCache, and exportCore below is built on whichever one is
            // chosen.
            documentCache = sessionCache != null && sessionCache.Matches(document)
                ? sessionCache
                : new SmartExporterDocumentCache(document);
            exportCore = new SmartExporterCore(documentCache);
            sheetSetService = new SmartExporterSheetSetService();
            // With no state passed in, settings are read through SmartExporterSessionSettings.Load
            // for this document, so every savedState access below dereferences it. Individual
            // string members are still null-checked and fall back to empty strings.
            savedState = savedState ?? SmartExporterSessionSettings.Load(document);
            restoredExportPdf = savedState.ExportPdf;
            restoredExportDwg = savedState.ExportDwg;
            restoredPdfPresetName = savedState.PdfPresetName ?? string.Empty;
            restoredDwgPresetName = savedState.DwgPresetName ?? string.Empty;
            // The form keeps the object returned by Clone rather than the one held by savedState;
            // a missing setup stays null.
            currentPdfSetup = savedState.PdfSetup == null ? null : savedState.PdfSetup.Clone();
            // The sheet list starts empty and is filled by sheet collection later. The saved
            // selection is therefore held in pendingSelectedSheetUniqueIds until there are sheets
            // to apply it to. That field is a new list built from the saved ids, or null when none
            // were saved.
            sheets = new List<SheetExportItem>();
            pendingSelectedSheetUniqueIds = savedState.SelectedSheetUniqueIds == null
                ? null
                : new List<string>(savedState.SelectedSheetUniqueIds);
            // Like the selected ids, the saved sheet set name is held as pending because the sheet
            // sets and sheets are not loaded yet.
            pendingSheetSetName = savedState.SheetSetName ?? string.Empty;
            activeProfilePath = savedState.ActiveProfilePath ?? string.Empty;

            // With Dpi scaling on a 96 DPI design base, the pixel positions and sizes below
            // describe the layout at 96 DPI and are scaled at other DPI settings.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(1100, 760);
            MinimumSize = new Size(900, 680);
            SizeGripStyle = SizeGripStyle.Show;
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "BRIVOTO Exporter");
            AddModelessMinimizeChrome();

            // Everything except actionLayout goes into this panel. With AutoScroll and a minimum
            // scroll size of 1098 by 694, a client area smaller than that scrolls the content
            // instead of clipping it. actionLayout is added to the form itself at Top 700, just
            // below this panel's 694-pixel height, so the action buttons stay outside the scrolled
            // area.
            Panel mainLayout = new Panel();
            mainLayout.Left = 0;
            mainLayout.Top = 0;
            mainLayout.Width = ClientSize.Width;
            mainLayout.Height = 694;
            mainLayout.AutoScroll = true;
            mainLayout.AutoScrollMinSize = new Size(1098, 694);
            Controls.Add(mainLayout);

            TableLayoutPanel headerLayout = new TableLayoutPanel();
            headerLayout.Left = 28;
            headerLayout.Top = 16;
            headerLayout.Width = 1044;
            headerLayout.Height = SheetCollectionTimeSliceMilliseconds;
            headerLayout.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            headerLayout.RowCount = 1;
            headerLayout.ColumnCount = 2;
            headerLayout.Margin = Padding.Empty;
            headerLayout.Padding = Padding.Empty;
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The right column is fixed at 730 pixels for the buttons and saved-settings link. The
            // title column takes the rest: 1044 minus 730 leaves 314 pixels at the design width.
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 730F));
            mainLayout.Controls.Add(headerLayout);

            Label title = CreateLabel("BRIVOTO EXPORTER", 0, 0, 120);
            title.Dock = DockStyle.Fill;
            title.Height = 30;
            headerLayout.Controls.Add(title, 0, 0);

            savedSettingsLink = new LinkLabel();
            savedSettingsLink.Name = "smartExporterSavedSettingsLocation";
            savedSettingsLink.Dock = DockStyle.Fill;
            savedSettingsLink.Margin = new Padding(8, 0, 8, 0);
            savedSettingsLink.TextAlign = ContentAlignment.MiddleLeft;
            savedSettingsLink.AutoEllipsis = true;
            savedSettingsLink.LinkBehavior = LinkBehavior.HoverUnderline;
            savedSettingsLink.LinkClicked += delegate { OpenSavedSettingsLocation(); };
            // This tooltip is also used for togetherButton further down, and it is disposed on
            // FormClosed.
            savedSettingsToolTip = new ToolTip();
            FormClosed += delegate { savedSettingsToolTip.Dispose(); };

            FlowLayoutPanel headerActions = new FlowLayoutPanel();
            headerActions.Dock = DockStyle.Fill;
            // With RightToLeft flow, the first control added sits at the far right. Reading right
            // to left, the order on screen is Save to Project, Save As..., Import..., then the
            // saved-settings link.
            headerActions.FlowDirection = FlowDirection.RightToLeft;
            headerActions.WrapContents = false;
            headerActions.Margin = Padding.Empty;
            headerActions.Padding = Padding.Empty;
            headerLayout.Controls.Add(headerActions, 1, 0);

            Button saveButton = new Button();
            saveButton.Width = 138;
            saveButton.Height = 30;
            saveButton.Text = "Save to Project";
            saveButton.Click += delegate { SaveProjectSettings(); };
            headerActions.Controls.Add(saveButton);
            Button saveAsButton = new Button();
            saveAsButton.Width = 112;
            saveAsButton.Height = 30;
            saveAsButton.Text = "Save As...";
            saveAsButton.Click += delegate { SaveProfileAs(); };
            headerActions.Controls.Add(saveAsButton);
            Button importButton = new Button();
            importButton.Width = 112;
            importButton.Height = 30;
            importButton.Text = "Import...";
            importButton.Click += delegate { ImportProfile(); };
            headerActions.Controls.Add(importButton);
            savedSettingsLink.Width = 280;
            savedSettingsLink.Height = SheetCollectionTimeSliceMilliseconds;
            headerActions.Controls.Add(savedSettingsLink);

            mainLayout.Controls.Add(CreateLabel("Output folder", 28, 67, 126));
            outputFolderTextBox = new TextBox();
            outputFolderTextBox.Left = 160;
            outputFolderTextBox.Top = 63;
            outputFolderTextBox.Width = 660;
            outputFolderTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            outputFolderTextBox.Text = savedState.OutputFolder ?? string.Empty;
            // An edit here does not refresh immediately; it goes through SchedulePreview, and the
            // work itself happens in previewTimer's Tick.
            outputFolderTextBox.TextChanged += delegate { SchedulePreview(); };
            mainLayout.Controls.Add(outputFolderTextBox);

            Button browseButton = new Button();
            browseButton.Left = 832;
            browseButton.Top = 60;
            browseButton.Width = 98;
            browseButton.Height = 30;
            browseButton.Text = "Browse...";
            browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            browseButton.Click += delegate { BrowseForFolder(); };
            mainLayout.Controls.Add(browseButton);

            mainLayout.Controls.Add(CreateLabel("Filename order", 28, 107, 126));
            namingTemplateTextBox = new TextBox();
            namingTemplateTextBox.Left = 160;
            namingTemplateTextBox.Top = 103;
            namingTemplateTextBox.Width = 690;
            namingTemplateTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Read-only and out of the tab order. SetNamingTemplate loads the saved value, and the
            // template is otherwise changed through SetNamingSystem behind the naming button.
            namingTemplateTextBox.ReadOnly = true;
            namingTemplateTextBox.TabStop = false;
            mainLayout.Controls.Add(namingTemplateTextBox);
            SetNamingTemplate(savedState.NamingTemplate);

            Button namingButton = new Button();
            namingButton.Left = 862;
            namingButton.Top = 100;
            namingButton.Width = 210;
            namingButton.Height = 30;
            namingButton.Text = "Set Naming System...";
            namingButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            namingButton.Click += delegate { SetNamingSystem(); };
            mainLayout.Controls.Add(namingButton);

            Panel settingsPanel = new Panel();
            settingsPanel.Left = 28;
            settingsPanel.Top = 150;
            settingsPanel.Width = 1044;
            settingsPanel.Height = 150;
            settingsPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            settingsPanel.BorderStyle = BorderStyle.FixedSingle;
            mainLayout.Controls.Add(settingsPanel);
            Label exportSectionLabel = CreateLabel("Formats", 16, 14, 96);
            settingsPanel.Controls.Add(exportSectionLabel);
            exportFormatComboBox = new ComboBox();
            exportFormatComboBox.Left = 122;
            exportFormatComboBox.Top = 10;
            exportFormatComboBox.Width = 190;
            exportFormatComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // The touched flag records only format choices made by the user. Changes made while
            // initializing or applyingState is set leave it alone, but the preset enabled states
            // and preview schedule are updated in every case.
            exportFormatComboBox.SelectedIndexChanged += delegate
            {
                if (!initializing && !applyingState)
                {
                    exportFormatTouched = true;
                }
                UpdatePresetEnabledStates();
                SchedulePreview();
            };
            settingsPanel.Controls.Add(exportFormatComboBox);

            settingsPanel.Controls.Add(CreateLabel("Existing files", 338, 14, 108));
            overwritePolicyComboBox = new ComboBox();
            overwritePolicyComboBox.Left = 452;
            overwritePolicyComboBox.Top = 10;
            overwritePolicyComboBox.Width = 224;
            overwritePolicyComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // PolicyToIndex selects among these three entries by position, so the order of the
            // items has to stay aligned with the indexes it returns.
            overwritePolicyComboBox.Items.Add("Skip existing files");
            overwritePolicyComboBox.Items.Add("Create numbered copy");
            overwritePolicyComboBox.Items.Add("Replace existing files");
            // The saved value is applied before SelectedIndexChanged is hooked up, so restoring it
            // does not schedule a preview.
            overwritePolicyComboBox.SelectedIndex = PolicyToIndex(savedState.OverwritePolicy);
            overwritePolicyComboBox.SelectedIndexChanged += delegate { SchedulePreview(); };
            settingsPanel.Controls.Add(overwritePolicyComboBox);
            pdfSupportLabel = CreateLabel(string.Empty, 696, 14, 328);
            pdfSupportLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            settingsPanel.Controls.Add(pdfSupportLabel);

            Label presetLabel = CreateLabel("PDF setup", 16, 59, 96);
            settingsPanel.Controls.Add(presetLabel);
            pdfPresetComboBox = new ComboBox();
            pdfPresetComboBox.Left = 122;
            pdfPresetComboBox.Top = 55;
            pdfPresetComboBox.Width = 245;
            pdfPresetComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Unlike pdfPresetTouched, ResetPdfSetupWhenPresetChanges runs on every selection
            // change, including those raised while presets are populated during construction.
            pdfPresetComboBox.SelectedIndexChanged += delegate
            {
                if (!initializing && !applyingState)
                {
                    pdfPresetTouched = true;
                }
                ResetPdfSetupWhenPresetChanges();
                SchedulePreview();
            };
            settingsPanel.Controls.Add(pdfPresetComboBox);

            editPdfSetupButton = new Button();
            editPdfSetupButton.Left = 376;
            editPdfSetupButton.Top = 52;
            editPdfSetupButton.Width = 138;
            editPdfSetupButton.Height = 30;
            editPdfSetupButton.Text = "Edit PDF Setup...";
            editPdfSetupButton.Click += delegate { EditPdfSetup(); };
            settingsPanel.Controls.Add(editPdfSetupButton);

            Label dwgPresetLabel = CreateLabel("DWG preset", 536, 59, 96);
            dwgPresetLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            settingsPanel.Controls.Add(dwgPresetLabel);
            dwgPresetComboBox = new ComboBox();
            dwgPresetComboBox.Left = 642;
            dwgPresetComboBox.Top = 55;
            dwgPresetComboBox.Width = 382;
            dwgPresetComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            dwgPresetComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Only the touched flag and the preview schedule react to a DWG preset change; no
            // setup reset happens here, unlike the PDF preset handler.
            dwgPresetComboBox.SelectedIndexChanged += delegate
            {
                if (!initializing && !applyingState)
                {
                    dwgPresetTouched = true;
                }
                SchedulePreview();
            };
            settingsPanel.Controls.Add(dwgPresetComboBox);
            editDwgSetupButton = new Button
            {
                Text = "Manage in Revit...",
                Name = "smartExporterEditDwgSetup",
                AccessibleName = "Manage DWG setups in Revit"
            };
            editDwgSetupButton.Click += delegate { EditDwgSetup(); };
            // A separate tooltip for the DWG button, disposed on FormClosed like
            // savedSettingsToolTip.
            ToolTip dwgSetupToolTip = new ToolTip();
            dwgSetupToolTip.SetToolTip(editDwgSetupButton, "Create, duplicate, rename, update, or delete DWG setups. Revit stores confirmed changes in this project; Save or Sync the RVT to retain them.");
            FormClosed += delegate { dwgSetupToolTip.Dispose(); };
            // dwgSetupSession is released on Disposed rather than FormClosed. It is set to null
            // afterwards, so later code that checks it sees no session.
            Disposed += delegate
            {
                if (dwgSetupSession != null)
                {
                    dwgSetupSession.Dispose();
                    dwgSetupSession = null;
                }
            };
            // Restored from KeepDwgPcpFiles in the saved state; toggling it only reschedules the
            // preview.
            keepDwgPcpFilesCheckBox = new SmartExporterGlyphCheckBox();
            keepDwgPcpFilesCheckBox.Name = "smartExporterKeepDwgPcpFiles";
            keepDwgPcpFilesCheckBox.Text = "Keep Revit .PCP plot files";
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
            settingsPanel.Controls.Add(formatSubfoldersCheckBox);

            Label pdfOutputLabel = CreateLabel("PDF output", 338, 103, 108);
            settingsPanel.Controls.Add(pdfOutputLabel);
            pdfOutputModeComboBox = new ComboBox();
            pdfOutputModeComboBox.Left = 452;
            pdfOutputModeComboBox.Top = 96;
            pdfOutputModeComboBox.Width = 224;
            pdfOutputModeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            pdfOutputModeComboBox.Items.Add("One PDF per sheet");
            pdfOutputModeComboBox.Items.Add("One combined PDF");
            // CombinedFile maps to index 1, the second item, and any other saved mode shows as one
            // PDF per sheet at index 0. As with the overwrite policy, this is set before the
            // handler is attached.
            pdfOutputModeComboBox.SelectedIndex =
                savedState.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile ? 1 : 0;
            pdfOutputModeComboBox.SelectedIndexChanged += delegate
            {
                UpdatePdfOutputEnabledState();
                SchedulePreview();
            };
            settingsPanel.Controls.Add(pdfOutputModeComboBox);

            Label combinedPdfLabel = CreateLabel("Combined name", 696, 103, 128);
            combinedPdfLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            settingsPanel.Controls.Add(combinedPdfLabel);
            combinedPdfFileNameTextBox = new TextBox();
            combinedPdfFileNameTextBox.Left = 832;
            combinedPdfFileNameTextBox.Top = 96;
            combinedPdfFileNameTextBox.Width = 192;
            combinedPdfFileNameTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            combinedPdfFileNameTextBox.Text = savedState.CombinedPdfFileName ?? string.Empty;
            combinedPdfFileNameTextBox.TextChanged += delegate { SchedulePreview(); };
            settingsPanel.Controls.Add(combinedPdfFileNameTextBox);

            Label sheetSectionLabel = CreateLabel(
                "Set Naming System lists the actual Sheet, Project Information, and Title Block fields. Arrange them visually and add separators, Prefix, or Suffix.", 28, 306, 1044);
            sheetSectionLabel.Height = 20;
            sheetSectionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            mainLayout.Controls.Add(sheetSectionLabel);

            // Eight columns: a 120-pixel label, the combo box at 100 percent, four 100-pixel
            // buttons, a 120-pixel status label and a 140-pixel Refresh button. At the 1044-pixel
            // design width the fixed columns take 780 pixels, leaving 264 for the combo box.
            TableLayoutPanel sheetSetLayout = new TableLayoutPanel();
            sheetSetLayout.Name = "smartExporterSheetSetMasterGrid";
            sheetSetLayout.Left = 28;
            sheetSetLayout.Top = SheetAreaTopY;
            sheetSetLayout.Width = 1044;
            sheetSetLayout.Height = 34;
            sheetSetLayout.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            sheetSetLayout.ColumnCount = 8;
            sheetSetLayout.RowCount = 1;
            sheetSetLayout.Margin = Padding.Empty;
            sheetSetLayout.Padding = Padding.Empty;
            sheetSetLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            sheetSetLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            sheetSetLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            sheetSetLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            sheetSetLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            sheetSetLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            sheetSetLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            sheetSetLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
            mainLayout.Controls.Add(sheetSetLayout);

            Label sheetSetLabel = CreateLabel("Sheet set", 0, 0, 120);
            sheetSetLabel.Dock = DockStyle.Fill;
            sheetSetLabel.Margin = new Padding(0, 4, 8, 4);
            sheetSetLayout.Controls.Add(sheetSetLabel, 0, 0);

            sheetSetComboBox = new ComboBox();
            sheetSetComboBox.Name = "smartExporterSheetSet";
            sheetSetComboBox.Dock = DockStyle.Fill;
            sheetSetComboBox.Margin = new Padding(4);
            sheetSetComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            sheetSetComboBox.SelectedIndexChanged += delegate { SheetSetSelectionChanged(); };
            sheetSetLayout.Controls.Add(sheetSetComboBox, 1, 0);

            updateSheetSetButton = CreateSheetSetButton("Update");
            updateSheetSetButton.Click += delegate { UpdateSelectedSheetSet(); };
            sheetSetLayout.Controls.Add(updateSheetSetButton, 2, 0);
            saveSheetSetAsButton = CreateSheetSetButton("Save Set As...");
            saveSheetSetAsButton.Click += delegate { SaveCurrentSheetsAsSet(); };
            sheetSetLayout.Controls.Add(saveSheetSetAsButton, 3, 0);
            renameSheetSetButton = CreateSheetSetButton("Rename...");
            renameSheetSetButton.Click += delegate { RenameSelectedSheetSet(); };
            sheetSetLayout.Controls.Add(renameSheetSetButton, 4, 0);
            deleteSheetSetButton = CreateSheetSetButton("Delete");
            deleteSheetSetButton.Click += delegate { DeleteSelectedSheetSet(); };
            sheetSetLayout.Controls.Add(deleteSheetSetButton, 5, 0);

            sheetSetStatusLabel = CreateLabel("Custom selection", 0, 0, 150);
            sheetSetStatusLabel.Dock = DockStyle.Fill;
            sheetSetStatusLabel.Margin = new Padding(8, 4, 0, 4);
            sheetSetStatusLabel.TextAlign = ContentAlignment.MiddleRight;
            sheetSetLayout.Controls.Add(sheetSetStatusLabel, 6, 0);

            collectSheetsButton = CreateSheetSetButton("Refresh");
            collectSheetsButton.Name = "smartExporterCollectSheets";
            // Invalidate is called before BeginSheetCollection so the new collection does not
            // reuse data already held in documentCache. That cache may be the one passed in from
            // an earlier session.
            collectSheetsButton.Click += delegate
            {
                documentCache.Invalidate();
                BeginSheetCollection();
            };
            sheetSetLayout.Controls.Add(collectSheetsButton, 7, 0);

            Label previewSectionLabel = CreateLabel("Sheets and filename preview", 28, 387, 260);
            mainLayout.Controls.Add(previewSectionLabel);

            searchTextBox = new TextBox();
            searchTextBox.Left = 288;
            searchTextBox.Top = 383;
            searchTextBox.Width = 338;
            searchTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            searchTextBox.Text = savedState.SearchText ?? string.Empty;
            // Search edits go through ScheduleSheetSearch. previewTimer's Tick rebuilds the grid
            // when sheetSearchPending is set.
            searchTextBox.TextChanged += delegate { ScheduleSheetSearch(); };
            mainLayout.Controls.Add(searchTextBox);

            InitializeSheetFilterControls(savedState, mainLayout);
            Button selectVisibleButton = new Button();
            selectVisibleButton.Left = 640;
            selectVisibleButton.Top = 380;
            selectVisibleButton.Width = 118;
            selectVisibleButton.Height = 30;
            selectVisibleButton.Text = "Select Visible";
            selectVisibleButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            selectVisibleButton.Click += delegate { SetVisibleSelection(true); };
            mainLayout.Controls.Add(selectVisibleButton);

            Button clearSelectionButton = new Button();
            clearSelectionButton.Left = 770;
            clearSelectionButton.Top = 380;
            clearSelectionButton.Width = 112;
            clearSelectionButton.Height = 30;
            clearSelectionButton.Text = "Clear All";
            clearSelectionButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Unchecks every entry in sheets, not only the rows visible under the current search,
            // while Select Visible goes through SetVisibleSelection. The grid is then rebuilt and
            // the sheet set marked dirty, because the selection has changed.
            clearSelectionButton.Click += delegate
            {
                foreach (SheetExportItem sheet in sheets)
                {
                    sheet.IsChecked = false;
                }
                RebuildSheetGrid(true);
                MarkSheetSetDirty();
            };
            mainLayout.Controls.Add(clearSelectionButton);

            Label searchHintLabel = CreateLabel("Search number or name", 894, 387, 178);
            searchHintLabel.TextAlign = ContentAlignment.MiddleRight;
            searchHintLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            mainLayout.Controls.Add(searchHintLabel);

            sheetGrid = CreateSheetGrid();
            sheetGrid.Left = 28;
            sheetGrid.Top = 420;
            sheetGrid.Width = 1044;
            sheetGrid.Height = 274;
            mainLayout.Controls.Add(sheetGrid);

            // Five columns. The status label gets whatever the four fixed columns leave: 132, 132,
            // 132 and 106 pixels add up to 502, so at a width of 1044 the status label gets 542
            // pixels.
            TableLayoutPanel actionLayout = new TableLayoutPanel();
            actionLayout.Left = 28;
            actionLayout.Top = 700;
            actionLayout.Width = 1044;
            actionLayout.Height = 44;
            actionLayout.RowCount = 1;
            actionLayout.ColumnCount = 5;
            actionLayout.Margin = Padding.Empty;
            actionLayout.Padding = Padding.Empty;
            actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
            actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
            actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
            actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 106F));
            Controls.Add(actionLayout);

            statusLabel = CreateLabel("Ready.", 0, 0, 100);
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.Margin = new Padding(0, 4, 8, 4);
            actionLayout.Controls.Add(statusLabel, 0, 0);

            pdfPreviewButton = new Button();
            pdfPreviewButton.Name = "smartExporterPdfPreview";
            pdfPreviewButton.Dock = DockStyle.Fill;
            pdfPreviewButton.Margin = new Padding(4);
            pdfPreviewButton.Text = "Preview PDF";
            pdfPreviewButton.FlatStyle = FlatStyle.Flat;
            pdfPreviewButton.Click += delegate { PreviewPdf(); };
            actionLayout.Controls.Add(pdfPreviewButton, 1, 0);

            exportButton = new Button();
            exportButton.Name = "smartExporterExport";
            exportButton.Dock = DockStyle.Fill;
            exportButton.Margin = new Padding(4);
            exportButton.Text = "Export";
            exportButton.FlatStyle = FlatStyle.Flat;
            exportButton.Click += delegate { AcceptRequest(); };
            actionLayout.Controls.Add(exportButton, 2, 0);

            togetherButton = new Button();
            togetherButton.Name = "smartExporterHandoff";
            togetherButton.Dock = DockStyle.Fill;
            togetherButton.Margin = exportButton.Margin;
            togetherButton.Text = string.Empty;
            togetherButton.AccessibleName = "Together";
            // togetherInstalled decides whether the wordmark image is loaded and whether the
            // button is shown. The enabled state and tooltip text below read
            // SmartExporterHandoffModule.Receiver again directly.
            bool togetherInstalled = SmartExporterHandoffModule.Receiver != null;
            togetherButtonImage = togetherInstalled
                ? LoadTogetherWordmark() : null;
            togetherButton.FlatStyle = FlatStyle.Flat;
            togetherButton.Enabled = SmartExporterHandoffModule.Receiver != null;
            togetherButton.Click += delegate { RequestHandoff(); };
            savedSettingsToolTip.SetToolTip(
                togetherButton,
                SmartExporterHandoffModule.Receiver == null
                    ? "Together is not connected in this build. Local Export remains available."
                    : "Validate this request and open the Together Control Panel. Execution starts there.");
            actionLayout.Controls.Add(togetherButton, 3, 0);
            togetherButton.Visible = togetherInstalled;
            // Setting column 3 to zero width hands its 132 pixels to the percent-sized status
            // column instead of leaving an empty gap.
            if (!togetherInstalled)
            {
                actionLayout.ColumnStyles[3].Width = 0F;
            }

            Button cancel = new Button();
            cancel.Dock = DockStyle.Fill;
            cancel.Margin = new Padding(4);
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Click += delegate { Close(); };
            actionLayout.Controls.Add(cancel, 4, 0);

            // Enter triggers Export and Esc triggers Cancel; the Cancel button also calls Close
            // from its own Click handler.
            AcceptButton = exportButton;
            CancelButton = cancel;

            // The Tick stops the timer first, so each start produces a single run 250 ms later.
            previewTimer = new Timer();
            previewTimer.Interval = 250;
            previewTimer.Tick += delegate
            {
                previewTimer.Stop();
                // A pending search rebuilds the grid first. Recovery state is then saved under the
                // current document key, and the saved-settings status is updated.
                if (sheetSearchPending)
                {
                    sheetSearchPending = false;
                    RebuildSheetGrid(false);
                }
                SmartExporterSessionSettings.SaveRecovery(
                    GetCurrentDocumentKey(), BuildSessionState());
                UpdateSavedSettingsStatus();
                // RefreshPreview runs only once sheetsCollected is set. Edits made before sheet
                // collection still save recovery state, but no preview is built.
                if (sheetsCollected)
                {
                    RefreshPreview();
                }
            };
            // Also stopped inside its own Tick, so each start leads to one SaveSessionSettings
            // call 1500 ms later.
            settingsTimer = new Timer { Interval = 1500 };
            settingsTimer.Tick += delegate
            {
                settingsTimer.Stop();
                SaveSessionSettings();
            };
            FormClosed += delegate { settingsTimer.Dispose(); };
            FormClosed += delegate { previewTimer.Dispose(); };
            FormClosed += delegate
            {
                // togetherButtonImage is null when the receiver was missing at construction, so it
                // is disposed only when it was loaded.
                if (togetherButtonImage != null)
                {
                    togetherButtonImage.Dispose();
                }
            };

            // Population runs while initializing is still true, so the selection events it raises
            // leave exportFormatTouched, pdfPresetTouched and dwgPresetTouched unset. The
            // enabled-state updates are then called directly, so they also run when no selection
            // event fired.
            PopulateFormats(savedState);
            PopulatePresets(savedState);
            UpdatePresetEnabledStates();
            UpdatePdfOutputEnabledState();
            InitializeEmptySheetArea();
            ZalnetraUi.ApplyFonts(this);
            ConfigureTogetherWordmarkPresentation();
            BrivotoPdfBrandPresentation.AttachPreviewButton(pdfPreviewButton);
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleSectionTitle(exportSectionLabel);
            ZalnetraUi.StyleSectionTitle(previewSectionLabel);
            ZalnetraUi.StyleNote(sheetSectionLabel);
            ZalnetraUi.StyleNote(searchHintLabel);
            ZalnetraUi.StyleNote(sheetSetStatusLabel);
            ZalnetraUi.StyleNote(pdfSupportLabel);
            savedSettingsLink.BackColor = ZalnetraUi.PanelBackground;
            savedSettingsLink.ForeColor = ZalnetraUi.TextMuted;
            savedSettingsLink.LinkColor = ZalnetraUi.TextMuted;
            savedSettingsLink.ActiveLinkColor = ZalnetraUi.TextPrimary;
            // The PDF support note uses ZalnetraUi.Positive when RevitExportCompatibility reports
            // PDF export support for this document, and the muted text colour otherwise.
            pdfSupportLabel.ForeColor = RevitExportCompatibility.SupportsPdfExport(document)
                ? ZalnetraUi.Positive
                : ZalnetraUi.TextMuted;
            ZalnetraUi.AddVersionFooter(this, SmartExporterReleaseInfo.Current);
            ConfigureVersionIdentityFooter();
            ConfigureResponsiveLayout(mainLayout, actionLayout);
            ConfigureWorkflowLayout(
                mainLayout, actionLayout, headerActions, browseButton, namingButton,
                selectVisibleButton, clearSelectionButton, cancel);
            ZalnetraUi.UseMonochromeText(this);

            // Clearing initializing here turns on touched tracking in the combo box handlers. Both
            // generation counters start equal at 0 before InitializeSavedSettingsStatus runs.
            initializing = false;
            settingsGeneration = 0;
            lastProjectSavedGeneration = 0;
            InitializeSavedSettingsStatus();
            // OnFormClosing is attached last, after every control and state field above is in
            // place.
            FormClosing += OnFormClosing;
        }
    }
}
