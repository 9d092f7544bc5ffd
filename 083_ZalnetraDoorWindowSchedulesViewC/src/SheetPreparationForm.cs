/*
 * Presents a modeless settings window for placing a chosen set of tool-created opening view
 * bundles onto a sheet. It reports the user's choices to a host through events and does not do the
 * sheet work itself. The constructor copies the incoming settings and fills five combo boxes, each
 * with a leading default entry followed by catalog items, then restores the saved choices in
 * LoadSettings with change notifications suppressed. Each later user edit passes through
 * CommitDraft into CollectDraft, which rewrites the Settings copy in place and raises
 * DraftChanged. Save and Prepare must also pass Collect's validation, after which the host reads
 * Settings and SelectedBundles and drives the Prepare button's progress and busy state through the
 * internal methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    /// <summary>
    /// In every combo, index 0 is a plain string meaning create new or use the default.
    /// CollectDraft's casts to SheetOption or ElementTypeOption therefore return null for it, and
    /// the saved unique id becomes null.
    /// </summary>
    internal sealed class SheetPreparationForm : Form
    {
        private readonly SheetPreparationCatalog catalog;
        private readonly ComboBox sheet;
        private readonly ComboBox titleBlock;
        private readonly ComboBox textType;
        private readonly ComboBox dimensionType;
        private readonly ComboBox viewportType;
        private readonly RadioButton raw;
        private readonly RadioButton enhanced;
        private readonly GlyphOnlyCheckBox selectAll;
        private readonly Label status;
        private readonly TableLayoutPanel root;
        private readonly Button removeFromSheets;
        private readonly OperationProgressButton prepare;
        /// <summary>
        /// Bundle keys currently ticked, compared ordinally. It is replaced by a new set when the
        /// dialog or select-all picks a set, and cleared in place when select-all is unticked.
        /// </summary>
        private HashSet<string> selectedKeys;
        /// <summary>
        /// Set while SetMode or LoadSettings writes the radio buttons, so the CheckedChanged
        /// handlers those writes trigger return at once and CommitDraft does not fire mid-change.
        /// </summary>
        private bool changingMode;
        /// <summary>
        /// True only inside LoadSettings. It blocks CommitDraft so that restoring saved values
        /// neither raises DraftChanged nor overwrites Settings from half-restored controls.
        /// </summary>
        private bool loadingSettings;
        /// <summary>
        /// Title block remembered for the Create New Sheet case. It survives while an existing
        /// sheet is shown, so switching back to Create New Sheet restores it, and CollectDraft
        /// saves this value rather than the one displayed.
        /// </summary>
        private string newSheetTitleBlockUniqueId;
        /// <summary>
        /// The form's own copy of the settings, rewritten in place by CollectDraft and never
        /// reassigned after construction; the host reads it after SaveRequested, PrepareRequested,
        /// BackRequested or DraftChanged.
        /// </summary>
        internal SheetPreparationSettings Settings { get; private set; }

        internal SheetPreparationForm(SheetPreparationCatalog catalog, SheetPreparationSettings settings)
        {
            this.catalog = catalog;
            // Cloning leaves the caller's settings object and its key list untouched while the
            // user edits; only this copy is passed to NormalizeForCatalog.
            Settings = Clone(settings);
            SheetPreparationSettingsStore.NormalizeForCatalog(Settings, catalog);
            selectedKeys = new HashSet<string>(Settings.SelectedKeys, StringComparer.Ordinal);
            Text = "ZENTANOR | Create / Prepare Doors & Windows Sheet";
            Name = "openingsSheetWindow";
            ClientSize = new Size(1060, 808);
            MinimumSize = new Size(840, 668);
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Create / Prepare Doors & Windows Sheet");
            ModelessWindowChrome.AddMinimize(this);
            // Seven rows: title 40 px, options 140 px, filters 72 px, the mode panels taking the
            // remaining height, status 48 px, and two 48 px rows shared by the action grid.
            root = new TableLayoutPanel { Name = "sheetMasterGrid", ColumnCount = 1, RowCount = 7, Margin = Padding.Empty };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 140));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            var title = new Label { Text = "3 / 3 — Create / Prepare Doors & Windows Sheet", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
            root.Controls.Add(title, 0, 0);

            // Five 28 px rows, each pairing a label in the 28% column with its combo in the 72%
            // column.
            var options = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Margin = Padding.Empty };
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72));
            for (var i = 0; i < 5; i++) options.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            options.Controls.Add(LabelOf("Destination sheet"), 0, 0);
            sheet = Combo("Destination sheet");
            // Sentinel entry at index 0; ApplyDestinationTitleBlock and CollectDraft treat any
            // selection that is not a SheetOption as a new sheet.
            sheet.Items.Add("Create New Sheet");
            foreach (var item in catalog.Sheets) sheet.Items.Add(item);
            options.Controls.Add(sheet, 1, 0);
            options.Controls.Add(LabelOf("Title block"), 0, 1);
            titleBlock = Combo("Title block");
            // ApplyDestinationTitleBlock swaps this index 0 text depending on whether a new or an
            // existing sheet is the destination.
            titleBlock.Items.Add("Create sheet without title block");
            foreach (var item in catalog.TitleBlocks) titleBlock.Items.Add(item);
            options.Controls.Add(titleBlock, 1, 1);
            options.Controls.Add(LabelOf("Indication text type"), 0, 2);
            textType = Combo("Indication text type");
            textType.Items.Add("Create / use D&W text");
            foreach (var item in catalog.TextTypes) textType.Items.Add(item);
            options.Controls.Add(textType, 1, 2);
            options.Controls.Add(LabelOf("Dimension type"), 0, 3);
            dimensionType = Combo("Dimension type");
            dimensionType.Items.Add("Create / use D&W dimensions");
            foreach (var item in catalog.DimensionTypes) dimensionType.Items.Add(item);
            options.Controls.Add(dimensionType, 1, 3);
            options.Controls.Add(LabelOf("Viewport type"), 0, 4);
            viewportType = Combo("Viewport type");
            viewportType.Items.Add("Create / use BRIVOTO_DOORS & WINDOWS (no title)");
            foreach (var item in catalog.ViewportTypes) viewportType.Items.Add(item);
            options.Controls.Add(viewportType, 1, 4);
            root.Controls.Add(options, 0, 1);
            // Row 0 holds the narrow select-all glyph, its label and the selection button spanning
            // the last two columns; row 1 holds the count label, which UpdateCount later finds by
            // name.
            var filters = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Margin = new Padding(0, 8, 0, 8) };
            filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28));
            filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            filters.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            selectAll = new GlyphOnlyCheckBox { AccessibleName = "Select all types created", Dock = DockStyle.Fill, CheckAlign = ContentAlignment.MiddleCenter };
            filters.Controls.Add(selectAll, 0, 0);
            var selectLabel = LabelOf("Select all types created");
            // Clicking the text also toggles the glyph box, so the label acts as part of the check
            // box.
            selectLabel.Click += delegate { selectAll.ToggleFromCompanionLabel(); };
            filters.Controls.Add(selectLabel, 1, 0);
            var openTypes = ButtonOf("Select doors & windows to be set");
            filters.Controls.Add(openTypes, 2, 0); filters.SetColumnSpan(openTypes, 2);
            var count = new Label { Name = "selectedCount", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            filters.Controls.Add(count, 1, 1); filters.SetColumnSpan(count, 3);
            root.Controls.Add(filters, 0, 2);

            // The two radio buttons sit in separate ModePanel containers, so WinForms does not
            // make them exclusive automatically; SetMode keeps exactly one checked.
            var modes = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, AutoSize = true };
            raw = new RadioButton { Text = "Raw views", AutoSize = true };
            enhanced = new RadioButton { Text = "Enhanced / Prepared views", AutoSize = true };
            modes.Controls.Add(ModePanel(raw, "Places the recalled tool-owned views side by side with a fixed visible gap. No title-block fitting or enhanced arrangement."), 0, 0);
            modes.Controls.Add(ModePanel(enhanced, "Prepares dimensions, IN / OUT indications, break lines and FFL line, then arranges elevation, section and plan inside the supplied frame."), 0, 1);
            root.Controls.Add(modes, 0, 3);
            status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            root.Controls.Add(status, 0, 4);

            var save = ButtonOf("Save Settings in Project");
            var back = ButtonOf("Back");
            var cancel = ButtonOf("Cancel");
            // Unlike the plain ButtonOf buttons, Prepare can show progress, which the host drives
            // through the progress methods below.
            prepare = new OperationProgressButton { Text = "Prepare Sheet", Dock = DockStyle.Fill, Margin = Padding.Empty, MinimumSize = new Size(0, 32) };
            removeFromSheets = ButtonOf("Remove From Sheets");
            // Stays disabled until the host reports placed views through SetRemoveAvailability.
            removeFromSheets.Enabled = false;
            var actions = SheetActionGrid(save, back, removeFromSheets, cancel, prepare);
            root.Controls.Add(actions, 0, 5);
            // The action grid spans the last two 48 px rows, giving it 96 px for its two button
            // rows and the gap between them.
            root.SetRowSpan(actions, 2);
            Controls.Add(root);
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleNote(status);
            ToolDialogStyle.CancelRed(cancel);
            ToolDialogStyle.CancelRed(removeFromSheets);
            prepare.Font = new Font(prepare.Font, FontStyle.Bold);
            foreach (var combo in new[] { sheet, titleBlock, textType, dimensionType, viewportType }) ViewCreatorForm.FitDropDown(combo);
            // Attaches the release history shown in the footer; the Layout handler below keeps the
            // main grid above that footer.
            ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo("Create Openings Views", "0.4.25", new[] {
                new ToolRelease("0.4.25", new DateTime(2026, 9, 20), new[] { "Aligns section/elevation ground lines using paper-space outlines and verifies alignment after dimensions. Caps the upper crop at 350 mm and places the section top break 250 mm above the opening." }),
                new ToolRelease("0.4.24", new DateTime(2026, 9, 19), new[] { "Updates the supplied BRIVOTO_D&W ELEV Cover family to the latest BOSS-provided revision." }),
                new ToolRelease("0.4.23", new DateTime(2026, 9, 19), new[] { "Keeps both plan break lines at the crop ends, fixes the plan dimension at 250 mm, remembers the sheet page without flicker and adds red destructive progress." }),
                new ToolRelease("0.4.22", new DateTime(2026, 9, 19), new[] { "Retains the physical opening width beyond plan view-range limitations, creates both break lines for doors and windows, re-aligns prepared datums and applies the approved annotation clearances." }),
                new ToolRelease("0.4.21", new DateTime(2026, 9, 19), new[] { "Uses the active Collect, Create and Prepare button itself as a real percentage progress indicator with a subtle completed graphite layer." }),
                new ToolRelease("0.4.20", new DateTime(2026, 9, 19), new[] { "Keeps successful creation and preparation silent and prevents distant plan markers from enlarging the viewport or frame family." }),
                new ToolRelease("0.4.19", new DateTime(2026, 9, 19), new[] { "Fixes elevation and section lower crops at 100 mm, builds symmetric wall-opening plan crops, isolates distant markers, keeps both plan break lines visible and refreshes the supplied Zero Line family." }),
                new ToolRelease("0.4.18", new DateTime(2026, 9, 19), new[] { "Builds the sheet actions on one exact modular grid with a double-width bold Prepare action." }),
                new ToolRelease("0.4.17", new DateTime(2026, 9, 19), new[] { "Reorders the settings actions exactly as approved and keeps Add to Sheet regular weight." }),
                new ToolRelease("0.4.16", new DateTime(2026, 9, 19), new[] { "Corrects the hidden-crop rotation axis, removes redundant settings text and updates the sheet action order." }),
                new ToolRelease("0.4.15", new DateTime(2026, 9, 19), new[] { "Separates plan orientation from sheet placement, resolves the native crop by visibility and adds type-based owned-output maintenance actions." }),
                new ToolRelease("0.4.14", new DateTime(2026, 9, 19), new[] { "Rotates only the native plan crop boundary even when section or elevation markers are visible.", "Places IN / OUT from the retained oriented-plan axes and aligns section datums without annotation-boundary drift.", "Places elevation height dimensions on the right side." }),
                new ToolRelease("0.4.13", new DateTime(2026, 9, 19), new[] { "Uses actual host-wall cut-face references for plan, elevation and section dimensions without helper reference planes.", "Uses the Zero Line strong reference for FFL dimensions and tries valid compound-wall face combinations independently.", "Orients the plan from the selected Exterior, Interior or Both rule before placing IN / OUT text." }),
                new ToolRelease("0.4.12", new DateTime(2026, 9, 19), new[] { "Keeps created views when optional enhancements fail and reports the exact skipped step without stopping the batch." }),
                new ToolRelease("0.4.11", new DateTime(2026, 9, 19), new[] { "Saves all sheet-page choices inside the project.", "Replaces missing sheets and types with their create/use defaults.", "Drops unavailable selected bundles and safely defaults to all when none remain." }),
                new ToolRelease("0.4.10", new DateTime(2026, 9, 19), new[] { "Runs dimensions only after all other preparation work is settled.", "Shows only unexecuted or failed work and the exact reason.", "Re-normalizes plan views so OUT is down and IN is up." }),
                new ToolRelease("0.4.9", new DateTime(2026, 9, 19), new[] { "Aligns section and elevation datums and keeps PLAN clear of the wall.", "Uses placed-family facing for IN / OUT and corrects section crop thickness.", "Improves host-opening dimension references and refreshes the two supplied families." }),
                new ToolRelease("0.4.8", new DateTime(2026, 9, 19), new[] { "Corrected the local launcher identity gate that rejected the valid 0.4.7 tool assembly." }),
                new ToolRelease("0.4.7", new DateTime(2026, 9, 17), new[] { "Uses actual host-wall opening boundaries for dimensions and prepared geometry.", "Adds the updated Zero Line and Elev Cover families with corrected placement and draw order.", "Lists actual viewport types, separates created/skipped/failed results and keeps missing choices non-blocking." }),
                new ToolRelease("0.4.6", new DateTime(2026, 9, 17), new[] { "Made Raw and Enhanced mutually exclusive and added saved sheet choices.", "Lists project viewport types and creates safe viewport, text and dimension fallbacks without blocking preparation." }),
                new ToolRelease("0.4.5", new DateTime(2026, 9, 17), new[] { "Corrected local-test assembly identity and automatic cleanup of prior owned trial registrations." }),
                new ToolRelease("0.4.4", new DateTime(2026, 9, 17), new[] { "Corrected Enhanced view geometry and added explicit no-title viewport selection." }),
                new ToolRelease("0.4.3", new DateTime(2026, 9, 17), new[] { "Optional sheet identifiers are no longer sent to Revit when intentionally blank." }),
                new ToolRelease("0.4.2", new DateTime(2026, 9, 17), new[] { "Corrected hot-load assembly identity validation." }),
                new ToolRelease("0.4.1", new DateTime(2026, 9, 17), new[] { "Installer discovery correction for qualified pyRevit 5.1 installations." }),
                new ToolRelease("0.4.0", new DateTime(2026, 9, 17), new[] { "Third-stage sheet selection and tool-owned type recall.", "Raw and Enhanced / Prepared placement modes with supplied family assets.", "Project-saved sheet choices and modeless Back navigation." }) }));
            ZalnetraUi.EnableResponsiveForm(this, MinimumSize);
            // Recomputes the grid bounds on every layout so the content ends at the top edge of
            // the control named versionFooter, or at the full client height when that control is
            // absent.
            Layout += delegate {
                Control footerHost = Controls["versionFooter"];
                var bounds = ModelessWindowChrome.ContentBounds(this, footerHost == null ? ClientSize.Height : footerHost.Top);
                root.SetBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            };
            // SelectedIndexChanged also fires on programmatic changes. It therefore always
            // refreshes the title block and status, but commits only outside LoadSettings.
            sheet.SelectedIndexChanged += delegate { ApplyDestinationTitleBlock(); ValidateVisible(); if (!loadingSettings) CommitDraft(); };
            // These combos use SelectionChangeCommitted, which fires on user choices only, so the
            // programmatic reselection in ApplyDestinationTitleBlock and LoadSettings never
            // commits; a clipboard paste raises it explicitly.
            foreach (var combo in new[] { titleBlock, textType, dimensionType, viewportType })
                combo.SelectionChangeCommitted += delegate {
                    // The title block is remembered only while Create New Sheet is selected, and
                    // choosing the sentinel entry stores null. For an existing sheet the combo is
                    // disabled, so this branch is normally not reached then.
                    if (combo == titleBlock && sheet.SelectedIndex == 0)
                        newSheetTitleBlockUniqueId = titleBlock.SelectedItem is ElementTypeOption
                            ? ((ElementTypeOption)titleBlock.SelectedItem).UniqueId : null;
                    CommitDraft();
                };
            // Both handlers route to SetMode, which ignores the echo caused by its own writes.
            raw.CheckedChanged += delegate { SetMode(raw, true); };
            enhanced.CheckedChanged += delegate { SetMode(enhanced, false); };
            // Reads Checked after the glyph click. Checked selects every catalog bundle key and
            // unchecked empties the set, so 5 bundles give a 5-key set or an empty one.
            selectAll.GlyphClicked += delegate { if (selectAll.Checked) selectedKeys = new HashSet<string>(catalog.Bundles.Select(item => item.Key), StringComparer.Ordinal); else selectedKeys.Clear(); UpdateCount(); CommitDraft(); };
            // The dialog result replaces the key set only on OK. Select-all is then ticked exactly
            // when the new count equals the bundle count, for example 5 of 5.
            openTypes.Click += delegate {
                using (var dialog = new BundleSelectionForm(catalog.Bundles, selectedKeys))
                    if (ModalBackdrop.ShowDialog(this, dialog) == DialogResult.OK) { selectedKeys = new HashSet<string>(dialog.SelectedKeys, StringComparer.Ordinal); selectAll.Checked = selectedKeys.Count == catalog.Bundles.Count; UpdateCount(); CommitDraft(); }
            };
            // Raises the request with no validation; the host decides what to remove.
            removeFromSheets.Click += delegate { if (RemoveFromSheetsRequested != null) RemoveFromSheetsRequested(this, EventArgs.Empty); };
            // Save and Prepare fire only when Collect succeeds, so the host never receives an
            // empty selection or settings that failed Validate.
            save.Click += delegate { if (Collect() && SaveRequested != null) SaveRequested(this, EventArgs.Empty); };
            prepare.Click += delegate { if (Collect() && PrepareRequested != null) PrepareRequested(this, EventArgs.Empty); };
            // Back stores the current draft without validation, so unfinished choices survive
            // navigation.
            back.Click += delegate { CollectDraft(); if (BackRequested != null) BackRequested(this, EventArgs.Empty); };
            cancel.Click += delegate { Close(); };
            CancelButton = cancel;
            // Runs last, after every handler is attached. The guards inside LoadSettings are
            // therefore what stop the restored selections from committing.
            LoadSettings();
        }

        internal event EventHandler SaveRequested;
        internal event EventHandler PrepareRequested;
        internal event EventHandler BackRequested;
        internal event EventHandler RemoveFromSheetsRequested;
        internal event EventHandler DraftChanged;
        internal void SetRemoveAvailability(bool hasPlacedViews) { removeFromSheets.Enabled = hasPlacedViews; }
        internal void BeginOperationProgress() { prepare.BeginProgress(); }
        internal void SetOperationProgress(int percent) { prepare.SetProgress(percent); }
        internal void CompleteOperationProgress(bool succeeded) { prepare.CompleteProgress(succeeded); }

        /// <summary>
        /// Restores controls from Settings in a fixed order. The sheet comes first so that
        /// ApplyDestinationTitleBlock sees the final destination. Each type combo then falls back
        /// to its index 0 default when the saved id is not in the catalog. Last comes the mode, set
        /// with changingMode raised so SetMode stays silent. Any mode string other than Raw
        /// restores as Enhanced. The finally block clears loadingSettings even if a step throws.
        /// </summary>
        private void LoadSettings()
        {
            loadingSettings = true;
            try { newSheetTitleBlockUniqueId = Settings.TitleBlockUniqueId; sheet.SelectedIndex = 0; if (!Settings.CreateNewSheet) { var item = catalog.Sheets.FirstOrDefault(candidate => candidate.UniqueId == Settings.SheetUniqueId); if (item != null) sheet.SelectedItem = item; } ApplyDestinationTitleBlock(); textType.SelectedIndex = 0; var text = catalog.TextTypes.FirstOrDefault(candidate => candidate.UniqueId == Settings.TextTypeUniqueId); if (text != null) textType.SelectedItem = text; dimensionType.SelectedIndex = 0; var dimension = catalog.DimensionTypes.FirstOrDefault(candidate => candidate.UniqueId == Settings.DimensionTypeUniqueId); if (dimension != null) dimensionType.SelectedItem = dimension; viewportType.SelectedIndex = 0; var viewport = catalog.ViewportTypes.FirstOrDefault(candidate => candidate.UniqueId == Settings.ViewportTypeUniqueId); if (viewport != null) viewportType.SelectedItem = viewport; changingMode = true; raw.Checked = Settings.Mode == "Raw"; enhanced.Checked = !raw.Checked; changingMode = false; selectAll.Checked = selectedKeys.Count == catalog.Bundles.Count; UpdateMode(); UpdateCount(); ValidateVisible(); }
            finally { loadingSettings = false; }
        }

        /// <summary>
        /// Decides what the title block combo shows. A new sheet shows the remembered choice and
        /// stays editable; an existing sheet shows that sheet's own title block read-only. When the
        /// id is null or not in the catalog, index 0 stays selected and its text names the case.
        /// </summary>
        private void ApplyDestinationTitleBlock()
        {
            var selectedSheet = sheet.SelectedItem as SheetOption;
            titleBlock.Enabled = selectedSheet == null;
            var uniqueId = selectedSheet == null ? newSheetTitleBlockUniqueId : selectedSheet.TitleBlockTypeUniqueId;
            titleBlock.Items[0] = selectedSheet == null
                ? "Create sheet without title block"
                : "Selected sheet has no title block";
            // Resetting to index 0 first prevents the previous destination's block from staying
            // selected when no match is found.
            titleBlock.SelectedIndex = 0;
            var block = catalog.TitleBlocks.FirstOrDefault(item => item.UniqueId == uniqueId);
            if (block != null) titleBlock.SelectedItem = block;
        }

        /// <summary>
        /// Returns true only when the draft passes SheetPreparationSettingsStore.Validate and at
        /// least one key is selected. Any exception's message becomes the status text instead of
        /// propagating. With 3 keys the status reads Ready to prepare 3 opening types.
        /// </summary>
        private bool Collect()
        {
            CollectDraft();
            try { SheetPreparationSettingsStore.Validate(Settings); if (selectedKeys.Count == 0) throw new InvalidOperationException("Select at least one tool-created opening type."); status.Text = "Ready to prepare " + selectedKeys.Count + " opening types."; return true; }
            catch (Exception ex) { status.Text = ex.Message; return false; }
        }

        /// <summary>
        /// Copies control state into Settings without validating it. A sentinel selection yields a
        /// null id. For an existing sheet, CreateNewSheet is false while TitleBlockUniqueId still
        /// holds the new-sheet choice.
        /// </summary>
        private void CollectDraft()
        {
            var selectedSheet = sheet.SelectedItem as SheetOption;
            var selectedText = textType.SelectedItem as ElementTypeOption;
            var selectedDimension = dimensionType.SelectedItem as ElementTypeOption;
            var selectedViewport = viewportType.SelectedItem as ElementTypeOption;
            Settings.CreateNewSheet = selectedSheet == null;
            Settings.SheetUniqueId = selectedSheet == null ? null : selectedSheet.UniqueId;
            Settings.TitleBlockUniqueId = newSheetTitleBlockUniqueId;
            Settings.Mode = raw.Checked ? "Raw" : "Enhanced";
            Settings.TextTypeUniqueId = selectedText == null ? null : selectedText.UniqueId;
            Settings.DimensionTypeUniqueId = selectedDimension == null ? null : selectedDimension.UniqueId;
            Settings.ViewportTypeUniqueId = selectedViewport == null ? null : selectedViewport.UniqueId;
            Settings.SelectAll = selectAll.Checked;
            // Sorting makes the saved key list independent of the hash set's enumeration order.
            Settings.SelectedKeys = selectedKeys.OrderBy(item => item).ToList();
        }

        /// <summary>
        /// Text and dimension types apply only to Enhanced preparation, so those combos are
        /// disabled in Raw mode; the viewport type stays editable in both modes.
        /// </summary>
        private void UpdateMode() { var enhancedMode = enhanced.Checked; textType.Enabled = enhancedMode; dimensionType.Enabled = enhancedMode; ValidateVisible(); }
        /// <summary>
        /// Keeps the two radio buttons exclusive. When source becomes checked, the other is
        /// cleared; when source becomes unchecked and neither is checked, the other is checked. For
        /// example, checking Enhanced calls SetMode(enhanced, false), which clears Raw; Raw's
        /// CheckedChanged then re-enters and returns at once because changingMode is set.
        /// </summary>
        private void SetMode(RadioButton source, bool isRaw)
        {
            // This early return also skips UpdateMode and CommitDraft, which LoadSettings calls
            // itself.
            if (changingMode) return;
            changingMode = true;
            try
            {
                if (source.Checked) { raw.Checked = isRaw; enhanced.Checked = !isRaw; }
                else if (!raw.Checked && !enhanced.Checked) { raw.Checked = !isRaw; enhanced.Checked = isRaw; }
            }
            finally { changingMode = false; }
            UpdateMode();
            CommitDraft();
        }
        /// <summary>
        /// Single path for user edits: rebuilds Settings and notifies the host, except while the
        /// mode is being switched or settings are loading.
        /// </summary>
        private void CommitDraft()
        {
            if (changingMode || loadingSettings) return;
            CollectDraft();
            if (DraftChanged != null) DraftChanged(this, EventArgs.Empty);
        }
        /// <summary>
        /// The count label is a constructor local, so it is found by name. For example, 2 keys out
        /// of 5 bundles read 2 of 5 tool-created types selected. ValidateVisible then rewrites the
        /// status line.
        /// </summary>
        private void UpdateCount() { var item = root.Controls.Find("selectedCount", true).FirstOrDefault() as Label; if (item != null) item.Text = selectedKeys.Count + " of " + catalog.Bundles.Count + " tool-created types selected."; ValidateVisible(); }
        /// <summary>
        /// Overwrites any earlier status, including error messages from Collect, whenever the
        /// selection, mode or destination changes.
        /// </summary>
        private void ValidateVisible() { status.Text = catalog.Bundles.Count == 0 ? "No tool-owned views are available in this project." : "Selected: " + selectedKeys.Count + " types. " + (enhanced.Checked ? "Enhanced preparation will modify only the recalled tool-owned views." : "Raw placement will not modify the recalled views."); }
        /// <summary>
        /// Keeps catalog order and ignores selected keys that match no catalog bundle.
        /// </summary>
        internal List<SheetOpeningBundle> SelectedBundles() { return catalog.Bundles.Where(item => selectedKeys.Contains(item.Key)).ToList(); }
        /// <summary>
        /// Disables every control inside the root grid and shows the wait cursor while the host
        /// works.
        /// </summary>
        internal void SetBusy(bool busy) { root.Enabled = !busy; UseWaitCursor = busy; }
        internal void SetStatus(string value) { status.Text = value; }

        /// <summary>
        /// Copies each field and gives the copy its own key list, turning a null list into an empty
        /// one, so later edits to either list do not affect the other.
        /// </summary>
        private static SheetPreparationSettings Clone(SheetPreparationSettings value) {
            return new SheetPreparationSettings {
                CreateNewSheet = value.CreateNewSheet, SheetUniqueId = value.SheetUniqueId,
                TitleBlockUniqueId = value.TitleBlockUniqueId, Mode = value.Mode,
                TextTypeUniqueId = value.TextTypeUniqueId, DimensionTypeUniqueId = value.DimensionTypeUniqueId,
                ViewportTypeUniqueId = value.ViewportTypeUniqueId, SelectAll = value.SelectAll,
                SelectedKeys = new List<string>(value.SelectedKeys ?? new List<string>())
            };
        }
        /// <summary>
        /// The drop-down-list style blocks free typing, so a value can come only from the list or
        /// from the clipboard paste added here.
        /// </summary>
        private static ComboBox Combo(string name) {
            var item = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = name, Margin = Padding.Empty };
            EnableChoiceClipboard(item);
            return item;
        }
        /// <summary>
        /// Adds Copy and Paste through a context menu and through Ctrl+C and Ctrl+V. Copy puts the
        /// selected item's display text on the clipboard. Paste selects the first item whose text
        /// matches ignoring case; no match leaves the selection unchanged, and clipboard errors are
        /// swallowed.
        /// </summary>
        private static void EnableChoiceClipboard(ComboBox combo) {
            var menu = new ContextMenuStrip();
            var copy = new ToolStripMenuItem("Copy");
            var paste = new ToolStripMenuItem("Paste");
            menu.Items.Add(copy); menu.Items.Add(paste); combo.ContextMenuStrip = menu;
            Action copyValue = delegate { try { if (combo.SelectedItem != null) Clipboard.SetText(combo.SelectedItem.ToString()); } catch { } };
            Action pasteValue = delegate {
                // A disabled combo, such as the title block for an existing sheet, ignores pastes.
                if (!combo.Enabled) return;
                try {
                    var clipboardValue = Clipboard.GetText();
                    for (var index = 0; index < combo.Items.Count; index++)
                        if (string.Equals(combo.Items[index].ToString(), clipboardValue, StringComparison.CurrentCultureIgnoreCase)) { combo.SelectedIndex = index; typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(combo, new object[] { EventArgs.Empty }); break; }
                } catch { }
            };
            copy.Click += delegate { copyValue(); }; paste.Click += delegate { pasteValue(); };
            combo.KeyDown += delegate(object sender, KeyEventArgs args) {
                // SuppressKeyPress stops the shortcut from also reaching the list as a typed
                // character.
                if (args.Control && args.KeyCode == Keys.C) { copyValue(); args.SuppressKeyPress = true; }
                else if (args.Control && args.KeyCode == Keys.V) { pasteValue(); args.SuppressKeyPress = true; }
            };
        }
        private static Label LabelOf(string value) { return new Label { Text = value, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty }; }
        private static Button ButtonOf(string value) { return new Button { Text = value, Dock = DockStyle.Fill, Margin = Padding.Empty, MinimumSize = new Size(0, 32) }; }
        /// <summary>
        /// Stacks a radio button above its description in a 74 px padded block; the description is
        /// cut off with an ellipsis when it does not fit.
        /// </summary>
        private static Control ModePanel(RadioButton radio, string description) {
            var panel = new TableLayoutPanel { Dock = DockStyle.Top, Height = 74, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 0, 0, 8), Padding = new Padding(8) };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            panel.Controls.Add(radio, 0, 0); panel.Controls.Add(new Label { Text = description, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }, 0, 1);
            return panel;
        }
        /// <summary>
        /// Seven columns alternate 25% button slots at even indexes with 8 px gutters, and an 8 px
        /// middle row separates the two button rows. Remove and Cancel sit in slots 4 and 6 of the
        /// top row. Save, Back and Prepare fill the bottom row, with Prepare spanning columns 4 to
        /// 6, so it is two slots plus a gutter wide.
        /// </summary>
        private static TableLayoutPanel SheetActionGrid(Button save, Button back, Button remove, Button cancel, Button prepare)
        {
            var actions = new TableLayoutPanel { Name = "sheetActions", Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 3, Margin = new Padding(0, 8, 0, 0) };
            for (var i = 0; i < 7; i++) actions.ColumnStyles.Add(new ColumnStyle(i % 2 == 0 ? SizeType.Percent : SizeType.Absolute, i % 2 == 0 ? 25 : 8));
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 8)); actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            actions.Controls.Add(remove, 4, 0); actions.Controls.Add(cancel, 6, 0);
            actions.Controls.Add(save, 0, 2); actions.Controls.Add(back, 2, 2); actions.Controls.Add(prepare, 4, 2); actions.SetColumnSpan(prepare, 3);
            return actions;
        }
    }
}
