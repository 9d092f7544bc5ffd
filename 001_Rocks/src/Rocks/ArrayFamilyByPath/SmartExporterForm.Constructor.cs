/*
 * Builds the whole exporter dialog in code and seeds its fields from a saved session state,
 * loading one for the document when the caller passes none. It wires each control to handlers in
 * the rest of the partial class. Most edits call SchedulePreview or ScheduleSheetSearch. A 250 ms
 * one-shot timer, when it fires, rebuilds the grid if a search is pending, saves recovery state,
 * updates the saved-settings status and refreshes the preview once sheets are collected. The
 * initializing flag stays true until the end, so combo box events raised while controls are
 * populated are not counted as user choices.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Form = System.Windows.Forms.Form;
using Panel = System.Windows.Forms.Panel;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Revit sheet export editor for PDF and DWG output.
    /// </summary>
    internal sealed partial class SmartExporterForm : Form
    {
        /// <summary>
        /// Order matters here: state fields are set before any control is created, handlers are
        /// attached before the combo boxes are populated, and styling and layout run only after
        /// every control exists.
        /// </summary>
        internal SmartExporterForm(Document document, SmartExporterSessionState savedState, ISmartExporterRevitDispatcher revitDispatcher, SmartExporterDocumentCache sessionCache)
        {
            this.document = document;
            this.revitDispatcher = revitDispatcher;
            // The document key is computed once here; the preview timer saves recovery state under
            // GetCurrentDocumentKey() instead.
            documentKey = SmartExporterSessionSettings.GetDocumentKey(document);
            // Set before any control exists, so change handlers fired by PopulateFormats and
            // PopulatePresets skip the touched flags.
            initializing = true;
            // The model-owned cache outlives this dialog so another
            // invocation can reuse the same sheet snapshot.
            documentCache = sessionCache != null && sessionCache.Matches(document)
                ? sessionCache
                : new SmartExporterDocumentCache(document);
            // The export core and the dialog share the same cache instance, whether it was reused
            // or newly built.
            exportCore = new SmartExporterCore(documentCache);
            sheetSetService = new SmartExporterSheetSetService();
            // A null argument falls back to the settings stored for this document, so savedState
            // is non-null from here on.
            savedState = savedState ?? SmartExporterSessionSettings.Load(document);
            restoredExportPdf = savedState.ExportPdf;
            restoredExportDwg = savedState.ExportDwg;
            // Null preset names become empty strings, so later code never meets null for these two
            // fields.
            restoredPdfPresetName = savedState.PdfPresetName ?? string.Empty;
            restoredDwgPresetName = savedState.DwgPresetName ?? string.Empty;
            // The dialog keeps its own Clone() result, so PDF setup edits act on that object and
            // not on the caller's state instance.
            currentPdfSetup = savedState.PdfSetup == null ? null : savedState.PdfSetup.Clone();
            // Starts empty; sheets are filled only by collection, not from the saved state.
            sheets = new List<SheetExportItem>();
            // Copies the saved UniqueId list so changes to the pending list do not alter
            // savedState; a null saved list stays null and is not turned into an empty one.
            pendingSelectedSheetUniqueIds = savedState.SelectedSheetUniqueIds == null
                ? null
                : new List<string>(savedState.SelectedSheetUniqueIds);
            pendingSheetSetName = savedState.SheetSetName ?? string.Empty;
            activeProfilePath = savedState.ActiveProfilePath ?? string.Empty;

            // Layout coordinates below are written in 96-dpi pixels; Dpi scaling enlarges them on
            // higher-dpi displays.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(1100, 760);
            MinimumSize = new Size(900, 680);
            SizeGripStyle = SizeGripStyle.Show;
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "BRIVOTO Exporter");
            // Added after ConfigureToolForm, so any chrome it adds sits on the already configured
            // form.
            AddModelessMinimizeChrome();

            // Scrollable region for everything above the footer. Its 694 height and
            // AutoScrollMinSize make scrollbars appear when the window is smaller than the
            // designed layout. The footer is added to the form itself at Top 700, so it stays
            // visible outside the scroll area.
            Panel formRegion = new Panel();
            formRegion.Left = 0;
            formRegion.Top = 0;
            formRegion.Width = ClientSize.Width;
            formRegion.Height = 694;
            formRegion.AutoScroll = true;
            formRegion.AutoScrollMinSize = new Size(1098, 694);
            Controls.Add(formRegion);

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
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The right column is fixed at 730 px for the action buttons and link; the title
            // column takes what is left of the 1044 px header.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 730F));
            formRegion.Controls.Add(header);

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
            // Handlers are anonymous delegates, so they cannot be unsubscribed individually; they
            // live as long as the controls.
            savedSettingsLink.LinkClicked += delegate { OpenSavedSettingsLocation(); };
            savedSettingsToolTip = new ToolTip();
            // The tooltip is owned by this form and released on close, together with the other
            // tooltip and timers below.
            FormClosed += delegate { savedSettingsToolTip.Dispose(); };

            FlowLayoutPanel actionFlow = new FlowLayoutPanel();
            actionFlow.Dock = DockStyle.Fill;
            // RightToLeft flow puts the first control added at the right edge: Save to Project is
            // rightmost, then Save As, Import, and the link leftmost.
            actionFlow.FlowDirection = FlowDirection.RightToLeft;
            actionFlow.WrapContents = false;
            actionFlow.Margin = Padding.Empty;
            actionFlow.Padding = Padding.Empty;
            header.Controls.Add(actionFlow, 1, 0);

            Button saveProjectButton = new Button();
            saveProjectButton.Width = 138;
            saveProjectButton.Height = 30;
            saveProjectButton.Text = "Save to Project";
            saveProjectButton.Click += delegate { SaveProjectSettings(); };
            actionFlow.Controls.Add(saveProjectButton);

            Button saveAsButton = new Button();
            saveAsButton.Width = 112;
            saveAsButton.Height = 30;
            saveAsButton.Text = "Save As...";
            saveAsButton.Click += delegate { SaveProfileAs(); };
            actionFlow.Controls.Add(saveAsButton);

            Button importButton = new Button();
            importButton.Width = 112;
            importButton.Height = 30;
            importButton.Text = "Import...";
            importButton.Click += delegate { ImportProfile(); };
            actionFlow.Controls.Add(importButton);
            // The link gets a fixed 280 px width; AutoEllipsis trims long paths instead of letting
            // them push the buttons.
            savedSettingsLink.Width = 280;
            savedSettingsLink.Height = SheetCollectionTimeSliceMilliseconds;
            actionFlow.Controls.Add(savedSettingsLink);

            formRegion.Controls.Add(CreateLabel("Output folder", 28, 67, 126));
            outputFolderTextBox = new TextBox();
            outputFolderTextBox.Left = 160;
            outputFolderTextBox.Top = 63;
            outputFolderTextBox.Width = 660;
            outputFolderTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // A null saved folder shows as an empty box; every edit reschedules the preview.
            outputFolderTextBox.Text = savedState.OutputFolder ?? string.Empty;
            outputFolderTextBox.TextChanged += delegate { SchedulePreview(); };
            formRegion.Controls.Add(outputFolderTextBox);

            Button browseButton = new Button();
            browseButton.Left = 832;
            browseButton.Top = 60;
            browseButton.Width = 98;
            browseButton.Height = 30;
            browseButton.Text = "Browse...";
            browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            browseButton.Click += delegate { BrowseForFolder(); };
            formRegion.Controls.Add(browseButton);

            formRegion.Controls.Add(CreateLabel("Filename order", 28, 107, 126));
            namingTemplateTextBox = new TextBox();
            namingTemplateTextBox.Left = 160;
            namingTemplateTextBox.Top = 103;
            namingTemplateTextBox.Width = 690;
            namingTemplateTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Read-only and out of the tab order: the template changes only through the Set Naming
            // System button.
            namingTemplateTextBox.ReadOnly = true;
            namingTemplateTextBox.TabStop = false;
            formRegion.Controls.Add(namingTemplateTextBox);
            // Called only after the text box exists, since it fills that box from the saved
            // template.
            SetNamingTemplate(savedState.NamingTemplate);

            Button namingSystemButton = new Button();
            namingSystemButton.Left = 862;
            namingSystemButton.Top = 100;
            namingSystemButton.Width = 210;
            namingSystemButton.Height = 30;
            namingSystemButton.Text = "Set Naming System...";
            namingSystemButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            namingSystemButton.Click += delegate { SetNamingSystem(); };
            formRegion.Controls.Add(namingSystemButton);

            Panel formatsPanel = new Panel();
            formatsPanel.Left = 28;
            formatsPanel.Top = 150;
            formatsPanel.Width = 1044;
            formatsPanel.Height = 150;
            formatsPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            formatsPanel.BorderStyle = BorderStyle.FixedSingle;
            formRegion.Controls.Add(formatsPanel);

            Label formatsTitle = CreateLabel("Formats", 16, 14, 96);
            formatsPanel.Controls.Add(formatsTitle);

            exportFormatComboBox = new ComboBox();
            exportFormatComboBox.Left = 122;
            exportFormatComboBox.Top = 10;
            exportFormatComboBox.Width = 190;
            exportFormatComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // exportFormatTouched is set only for real user changes, not while initializing or
            // while applyingState is true; preset enabling and the preview run in every case.
            exportFormatComboBox.SelectedIndexChanged += delegate { if (!initializing && !applyingState) { exportFormatTouched = true; } UpdatePresetEnabledStates(); SchedulePreview(); };
            formatsPanel.Controls.Add(exportFormatComboBox);

            Label overwriteLabel = CreateLabel("Existing files", 338, 14, 108);
            formatsPanel.Controls.Add(overwriteLabel);

            overwritePolicyComboBox = new ComboBox();
            overwritePolicyComboBox.Left = 452;
            overwritePolicyComboBox.Top = 10;
            overwritePolicyComboBox.Width = 224;
            overwritePolicyComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            overwritePolicyComboBox.Items.Add("Skip existing files");
            overwritePolicyComboBox.Items.Add("Create numbered copy");
            overwritePolicyComboBox.Items.Add("Replace existing files");
            // Set before the handler is attached, so the initial selection does not schedule a
            // preview; the index PolicyToIndex returns must follow the item order above: 0 skip, 1
            // numbered copy, 2 replace.
            overwritePolicyComboBox.SelectedIndex = PolicyToIndex(savedState.OverwritePolicy);
            overwritePolicyComboBox.SelectedIndexChanged += delegate { SchedulePreview(); };
            formatsPanel.Controls.Add(overwritePolicyComboBox);

            // Text starts empty; only its color is decided here, later, from Revit's PDF export
            // support.
            pdfSupportLabel = CreateLabel(string.Empty, 696, 14, 328);
            pdfSupportLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            formatsPanel.Controls.Add(pdfSupportLabel);

            Label pdfPresetLabel = CreateLabel("PDF setup", 16, 59, 96);
            formatsPanel.Controls.Add(pdfPresetLabel);

            pdfPresetComboBox = new ComboBox();
            pdfPresetComboBox.Left = 122;
            pdfPresetComboBox.Top = 55;
            pdfPresetComboBox.Width = 245;
            pdfPresetComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Marks the preset as touched only outside initialization and state application, then
            // resets the PDF setup for the new preset before the preview is rescheduled, so the
            // preview sees the reset setup.
            pdfPresetComboBox.SelectedIndexChanged += delegate { if (!initializing && !applyingState) { pdfPresetTouched = true; } ResetPdfSetupWhenPresetChanges(); SchedulePreview(); };
            formatsPanel.Controls.Add(pdfPresetComboBox);

            editPdfSetupButton = new Button();
            editPdfSetupButton.Left = 376;
            editPdfSetupButton.Top = 52;
            editPdfSetupButton.Width = 138;
            editPdfSetupButton.Height = 30;
            editPdfSetupButton.Text = "Edit PDF Setup...";
            editPdfSetupButton.Click += delegate { EditPdfSetup(); };
            formatsPanel.Controls.Add(editPdfSetupButton);

            Label dwgPresetLabel = CreateLabel("DWG preset", 536, 59, 96);
            dwgPresetLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            formatsPanel.Controls.Add(dwgPresetLabel);

            dwgPresetComboBox = new ComboBox();
            dwgPresetComboBox.Left = 642;
            dwgPresetComboBox.Top = 55;
            dwgPresetComboBox.Width = 382;
            dwgPresetComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            dwgPresetComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Same touched-flag rule as the other presets; a DWG preset change only reschedules
            // the preview.
            dwgPresetComboBox.SelectedIndexChanged += delegate { if (!initializing && !applyingState) { dwgPresetTouched = true; } SchedulePreview(); };
            formatsPanel.Controls.Add(dwgPresetComboBox);
            // Named as a Revit-managed surface: BRIVOTO selects the setup, while Revit owns the full DWG property editor.
            editDwgSetupButton = new Button { Text = "Manage in Revit...", Name = "smartExporterEditDwgSetup", AccessibleName = "Manage DWG setups in Revit" };
            // The button's own size and position are not set here.
            editDwgSetupButton.Click += delegate { EditDwgSetup(); };
            // This tooltip lives in a local, so disposal on FormClosed is its only cleanup hook.
            ToolTip dwgSetupToolTip = new ToolTip();
            dwgSetupToolTip.SetToolTip(editDwgSetupButton, "Create, duplicate, rename, update, or delete DWG setups. Revit stores confirmed changes in this project; Save or Sync the RVT to retain them.");
            FormClosed += delegate { dwgSetupToolTip.Dispose(); };
            // Disposes a DWG setup session if one is open when the form is disposed; setting the
            // field to null keeps a second Dispose call from reaching the same session.
            Disposed += delegate
            {
                if (dwgSetupSession != null)
                {
                    dwgSetupSession.Dispose();
                    dwgSetupSession = null;
                }
            };

            // Restores the saved flag; toggling it only reschedules the preview.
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
            // Restores the saved subfolder choice; a change only reschedules the preview.
            formatSubfoldersCheckBox.Checked = savedState.UseFormatSubfolders;
            formatSubfoldersCheckBox.CheckedChanged += delegate { SchedulePreview(); };
            formatsPanel.Controls.Add(formatSubfoldersCheckBox);

            Label pdfOutputModeLabel = CreateLabel("PDF output", 338, 103, 108);
            formatsPanel.Controls.Add(pdfOutputModeLabel);

            pdfOutputModeComboBox = new ComboBox();
            pdfOutputModeComboBox.Left = 452;
            pdfOutputModeComboBox.Top = 96;
            pdfOutputModeComboBox.Width = 224;
            pdfOutputModeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            pdfOutputModeComboBox.Items.Add("One PDF per sheet");
            pdfOutputModeComboBox.Items.Add("One combined PDF");
            // Only CombinedFile selects index 1 ("One combined PDF"); every other saved mode falls
            // back to index 0, one PDF per sheet. This is set before the handler is attached.
            pdfOutputModeComboBox.SelectedIndex = savedState.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile ? 1 : 0;
            // Enabled states are updated before the preview is rescheduled.
            pdfOutputModeComboBox.SelectedIndexChanged += delegate { UpdatePdfOutputEnabledState(); SchedulePreview(); };
            formatsPanel.Controls.Add(pdfOutputModeComboBox);

            Label combinedPdfFileLabel = CreateLabel("Combined name", 696, 103, 128);
            combinedPdfFileLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            formatsPanel.Controls.Add(combinedPdfFileLabel);

            combinedPdfFileNameTextBox = new TextBox();
            combinedPdfFileNameTextBox.Left = 832;
            combinedPdfFileNameTextBox.Top = 96;
            combinedPdfFileNameTextBox.Width = 192;
            combinedPdfFileNameTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // A null saved combined name shows as an empty box.
            combinedPdfFileNameTextBox.Text = savedState.CombinedPdfFileName ?? string.Empty;
            combinedPdfFileNameTextBox.TextChanged += delegate { SchedulePreview(); };
            formatsPanel.Controls.Add(combinedPdfFileNameTextBox);

            Label sizeNote = CreateLabel(
                "Set Naming System lists the actual Sheet, Project Information, and Title Block fields. Arrange them visually and add separators, Prefix, or Suffix.",
                28, 306, 1044);
            sizeNote.Height = 20;
            sizeNote.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            formRegion.Controls.Add(sizeNote);

            // Eight columns: a 120 px label, the set combo box taking the remaining width, four
            // 100 px buttons, a 120 px status label and a 140 px Refresh button. At 1044 px the
            // fixed columns use 780 px, leaving 264 px for the combo box.
            TableLayoutPanel sheetSetPanel = new TableLayoutPanel();
            sheetSetPanel.Name = "smartExporterSheetSetMasterGrid";
            sheetSetPanel.Left = 28;
            // Its Top comes from SheetAreaTopY, unlike the literal coordinates of the controls
            // around it.
            sheetSetPanel.Top = SheetAreaTopY;
            sheetSetPanel.Width = 1044;
            sheetSetPanel.Height = 34;
            sheetSetPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            sheetSetPanel.ColumnCount = 8;
            sheetSetPanel.RowCount = 1;
            sheetSetPanel.Margin = Padding.Empty;
            sheetSetPanel.Padding = Padding.Empty;
            sheetSetPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            sheetSetPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            sheetSetPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            sheetSetPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            sheetSetPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            sheetSetPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            sheetSetPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            sheetSetPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
            formRegion.Controls.Add(sheetSetPanel);

            Label savedSetLabel = CreateLabel("Sheet set", 0, 0, 120);
            savedSetLabel.Dock = DockStyle.Fill;
            savedSetLabel.Margin = new Padding(0, 4, 8, 4);
            sheetSetPanel.Controls.Add(savedSetLabel, 0, 0);

            sheetSetComboBox = new ComboBox();
            sheetSetComboBox.Name = "smartExporterSheetSet";
            sheetSetComboBox.Dock = DockStyle.Fill;
            sheetSetComboBox.Margin = new Padding(4);
            sheetSetComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Every selection change, including ones made while the list is populated, goes to
            // SheetSetSelectionChanged.
            sheetSetComboBox.SelectedIndexChanged += delegate { SheetSetSelectionChanged(); };
            sheetSetPanel.Controls.Add(sheetSetComboBox, 1, 0);

            updateSheetSetButton = CreateSheetSetButton("Update");
            updateSheetSetButton.Click += delegate { UpdateSelectedSheetSet(); };
            sheetSetPanel.Controls.Add(updateSheetSetButton, 2, 0);

            saveSheetSetAsButton = CreateSheetSetButton("Save Set As...");
            saveSheetSetAsButton.Click += delegate { SaveCurrentSheetsAsSet(); };
            sheetSetPanel.Controls.Add(saveSheetSetAsButton, 3, 0);

            renameSheetSetButton = CreateSheetSetButton("Rename...");
            renameSheetSetButton.Click += delegate { RenameSelectedSheetSet(); };
            sheetSetPanel.Controls.Add(renameSheetSetButton, 4, 0);

            deleteSheetSetButton = CreateSheetSetButton("Delete");
            deleteSheetSetButton.Click += delegate { DeleteSelectedSheetSet(); };
            sheetSetPanel.Controls.Add(deleteSheetSetButton, 5, 0);

            // Starts as "Custom selection" until a set is applied.
            sheetSetStatusLabel = CreateLabel("Custom selection", 0, 0, 150);
            sheetSetStatusLabel.Dock = DockStyle.Fill;
            sheetSetStatusLabel.Margin = new Padding(8, 4, 0, 4);
            sheetSetStatusLabel.TextAlign = ContentAlignment.MiddleRight;
            sheetSetPanel.Controls.Add(sheetSetStatusLabel, 6, 0);

            collectSheetsButton = CreateSheetSetButton("Refresh");
            collectSheetsButton.Name = "smartExporterCollectSheets";
            // Invalidates the shared cache first, so Refresh does not reuse a snapshot that
            // another invocation of the dialog may have left.
            collectSheetsButton.Click += delegate { documentCache.Invalidate(); BeginSheetCollection(); };
            sheetSetPanel.Controls.Add(collectSheetsButton, 7, 0);

            Label sheetsTitle = CreateLabel("Sheets and filename preview", 28, 387, 260);
            formRegion.Controls.Add(sheetsTitle);

            searchTextBox = new TextBox();
            searchTextBox.Left = 288;
            searchTextBox.Top = 383;
            searchTextBox.Width = 338;
            searchTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            searchTextBox.Text = savedState.SearchText ?? string.Empty;
            // Search edits call ScheduleSheetSearch; the preview timer's sheetSearchPending branch
            // is where the grid is rebuilt for a search.
            searchTextBox.TextChanged += delegate { ScheduleSheetSearch(); };
            formRegion.Controls.Add(searchTextBox);

            // Filter controls are created by the rest of the class with access to the saved state
            // and placed in the same scroll region.
            InitializeSheetFilterControls(savedState, formRegion);

            Button selectVisibleButton = new Button();
            selectVisibleButton.Left = 640;
            selectVisibleButton.Top = 380;
            selectVisibleButton.Width = 118;
            selectVisibleButton.Height = 30;
            selectVisibleButton.Text = "Select Visible";
            selectVisibleButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Affects only the rows the current search and filters leave visible.
            selectVisibleButton.Click += delegate { SetVisibleSelection(true); };
            formRegion.Controls.Add(selectVisibleButton);

            Button clearAllButton = new Button();
            clearAllButton.Left = 770;
            clearAllButton.Top = 380;
            clearAllButton.Width = 112;
            clearAllButton.Height = 30;
            clearAllButton.Text = "Clear All";
            clearAllButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            clearAllButton.Click += delegate
            {
                // Unchecks every collected sheet, including rows hidden by search or filters, not
                // only the visible ones.
                foreach (SheetExportItem sheet in sheets)
                {
                    sheet.IsChecked = false;
                }
                // The grid is rebuilt so check boxes match the item state; the sheet set is then
                // marked changed because the selection no longer matches it.
                RebuildSheetGrid(true);
                MarkSheetSetDirty();
            };
            formRegion.Controls.Add(clearAllButton);

            Label searchLabel = CreateLabel("Search number or name", 894, 387, 178);
            searchLabel.TextAlign = ContentAlignment.MiddleRight;
            searchLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            formRegion.Controls.Add(searchLabel);

            sheetGrid = CreateSheetGrid();
            sheetGrid.Left = 28;
            // Top 420 plus height 274 ends the grid at 694, the bottom of the scroll region.
            sheetGrid.Top = 420;
            sheetGrid.Width = 1044;
            sheetGrid.Height = 274;
            formRegion.Controls.Add(sheetGrid);

            TableLayoutPanel footer = new TableLayoutPanel();
            footer.Left = 28;
            footer.Top = 700;
            footer.Width = 1044;
            footer.Height = 44;
            footer.RowCount = 1;
            // Five columns: status text takes the remaining width, then three 132 px buttons and a
            // 106 px Cancel. At 1044 px the fixed columns use 502 px, leaving 542 px for status.
            footer.ColumnCount = 5;
            footer.Margin = Padding.Empty;
            footer.Padding = Padding.Empty;
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 106F));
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
            // Export goes through AcceptRequest; it is also the form's AcceptButton below, so
            // Enter triggers the same path.
            exportButton.Click += delegate { AcceptRequest(); };
            footer.Controls.Add(exportButton, 2, 0);

            togetherButton = new Button();
            togetherButton.Name = "smartExporterHandoff";
            togetherButton.Dock = DockStyle.Fill;
            togetherButton.Margin = exportButton.Margin;
            togetherButton.Text = string.Empty;
            togetherButton.AccessibleName = "Together";
            // Receiver is read once for the image and visibility; Enabled and the tooltip read it
            // again.
            bool handoffConnected = SmartExporterHandoffModule.Receiver != null;
            // The wordmark image is loaded only when a receiver is present; the FormClosed handler
            // below disposes it only if it is not null.
            togetherButtonImage = handoffConnected ? LoadTogetherWordmark() : null;
            togetherButton.FlatStyle = FlatStyle.Flat;
            togetherButton.Enabled = SmartExporterHandoffModule.Receiver != null;
            togetherButton.Click += delegate { RequestHandoff(); };
            savedSettingsToolTip.SetToolTip(togetherButton, SmartExporterHandoffModule.Receiver == null
                ? "Together is not connected in this build. Local Export remains available."
                : "Validate this request and open the Together Control Panel. Execution starts there.");
            // Unavailable Together is omitted on explicit initialization, so
            // the retained Export action is not left as a dead visual slot.
            footer.Controls.Add(togetherButton, 3, 0);
            togetherButton.Visible = handoffConnected;
            // With no receiver, the column width drops to zero and the button is hidden. The
            // percent column then takes the freed 132 px (542 becomes 674 at 1044 px).
            if (!handoffConnected) footer.ColumnStyles[3].Width = 0F;

            Button cancelButton = new Button();
            cancelButton.Dock = DockStyle.Fill;
            cancelButton.Margin = new Padding(4);
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            // DialogResult Cancel plus an explicit Close; Escape reaches this button through
            // CancelButton below.
            cancelButton.Click += delegate { Close(); };
            footer.Controls.Add(cancelButton, 4, 0);

            AcceptButton = exportButton;
            CancelButton = cancelButton;

            // Preview timer: each tick stops it first, so it acts as a one-shot. It rebuilds the
            // grid for a pending search before saving recovery state, so the saved state and
            // preview follow the filtered grid.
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
                // The preview refreshes only after sheet collection has finished; before that,
                // only the recovery state and status are updated.
                if (sheetsCollected) RefreshPreview();
            };
            // Separate 1.5 s one-shot timer for persisting session settings.
            settingsTimer = new Timer { Interval = 1500 };
            settingsTimer.Tick += delegate { settingsTimer.Stop(); SaveSessionSettings(); };
            FormClosed += delegate { settingsTimer.Dispose(); };
            FormClosed += delegate { previewTimer.Dispose(); };
            FormClosed += delegate { if (togetherButtonImage != null) togetherButtonImage.Dispose(); };

            // Formats and presets are filled while initializing is true, so their
            // SelectedIndexChanged handlers run but set no touched flags.
            PopulateFormats(savedState);
            PopulatePresets(savedState);
            // Enabled states are computed once after population, because the handlers may have run
            // before all lists were filled.
            UpdatePresetEnabledStates();
            UpdatePdfOutputEnabledState();
            // Present an empty grid immediately.
            InitializeEmptySheetArea();

            // Fonts are applied across the whole control tree only after every control is added,
            // so all controls are covered.
            ZalnetraUi.ApplyFonts(this);
            ConfigureTogetherWordmarkPresentation();
            BrivotoPdfBrandPresentation.AttachPreviewButton(pdfPreviewButton);
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleSectionTitle(formatsTitle);
            ZalnetraUi.StyleSectionTitle(sheetsTitle);
            ZalnetraUi.StyleNote(sizeNote);
            ZalnetraUi.StyleNote(searchLabel);
            ZalnetraUi.StyleNote(sheetSetStatusLabel);
            ZalnetraUi.StyleNote(pdfSupportLabel);
            savedSettingsLink.BackColor = ZalnetraUi.PanelBackground;
            savedSettingsLink.ForeColor = ZalnetraUi.TextMuted;
            savedSettingsLink.LinkColor = ZalnetraUi.TextMuted;
            savedSettingsLink.ActiveLinkColor = ZalnetraUi.TextPrimary;
            // The label color reflects whether this Revit document supports PDF export: Positive
            // when supported, muted otherwise.
            pdfSupportLabel.ForeColor = RevitExportCompatibility.SupportsPdfExport(document) ? ZalnetraUi.Positive : ZalnetraUi.TextMuted;
            ZalnetraUi.AddVersionFooter(this, SmartExporterReleaseInfo.Current);
            ConfigureVersionIdentityFooter();
            // Responsive and workflow layout run last among the layout steps, with the scroll
            // region, footer and buttons that need repositioning when the form resizes.
            ConfigureResponsiveLayout(formRegion, footer);
            ConfigureWorkflowLayout(formRegion, footer, actionFlow, browseButton, namingSystemButton,
                selectVisibleButton, clearAllButton, cancelButton);

            // Applied after all other styling.
            ZalnetraUi.UseMonochromeText(this);
            // From here on, format and preset changes made outside applyingState count as user
            // choices.
            initializing = false;
            // Both counters start equal at zero, so settings changes counted during construction
            // are dropped and the dialog begins as saved.
            settingsGeneration = 0;
            lastProjectSavedGeneration = 0;
            InitializeSavedSettingsStatus();
            // Closing is hooked last, after every field OnFormClosing may read has been set.
            FormClosing += OnFormClosing;
        }
    }
}
