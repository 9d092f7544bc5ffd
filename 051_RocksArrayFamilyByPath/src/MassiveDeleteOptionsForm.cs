/*
 * A Windows Forms dialog collects the options for a bulk element deletion in a Revit document: a
 * scope, a set of checked catalog entries split across model, non-model and optional cleanup
 * lists, and whether pinned elements are included. The constructor builds the entry catalog once.
 * It lays out a five-column grid, restores saved options, and re-sizes the grid on every layout
 * pass. The Checked flags on the shared entry list are the selection state: the three trees, the
 * selection buttons, import, export and TryBuildOptions all read or write them. Changes to scope,
 * tree selection or the pinned box mark the preview stale. Run closes the dialog with Options set
 * only after a current preview has found at least one element.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Document = Autodesk.Revit.DB.Document;
using UIDocument = Autodesk.Revit.UI.UIDocument;

namespace Rocks.ArrayFamilyByPath
{
    internal class MassiveDeleteOptionsForm : Form
    {
        /// <summary>
        /// Document and UI document are held only to pass to the preview call in OnPreview.
        /// </summary>
        private readonly Document doc;
        private readonly UIDocument uidoc;
        /// <summary>
        /// Built once per dialog; each entry carries its own Checked flag, so the trees show
        /// filtered views of this list rather than copies of the selection.
        /// </summary>
        private readonly List<MassiveDeleteEntry> availableEntries;
        private readonly ComboBox scopeComboBox = new ComboBox();
        private readonly TextBox modelSearch = new TextBox();
        private readonly TextBox nonModelSearch = new TextBox();
        private readonly TextBox cleanupSearch = new TextBox();
        private readonly MassiveDeleteSelectionTree modelTree = new MassiveDeleteSelectionTree();
        private readonly MassiveDeleteSelectionTree nonModelTree = new MassiveDeleteSelectionTree();
        private readonly MassiveDeleteSelectionTree cleanupTree = new MassiveDeleteSelectionTree();
        /// <summary>
        /// Status text returned by the catalog build through an out parameter and shown under the
        /// panes in the cleanup note.
        /// </summary>
        private readonly string cleanupStatus;
        private readonly CheckBox includePinnedCheckBox = new MassiveDeleteGlyphCheckBox();
        private readonly Button runButton = new Button();
        private readonly Label previewLabel = new Label();
        private TableLayoutPanel masterGrid;
        /// <summary>
        /// Top-level footer control found after the footer is added; it stays null if no child
        /// named versionLabel exists, and AlignMasterGrid then uses the full client height.
        /// </summary>
        private Control versionFooter;
        /// <summary>
        /// Together with previewCount this gates Run; both are reset by MarkPreviewStale whenever
        /// an input that affects the result changes.
        /// </summary>
        private bool previewIsCurrent;
        private int previewCount;

        /// <summary>
        /// Order matters: the catalog must exist before BuildLayout, because the cleanup note reads
        /// cleanupStatus. The controls must exist before ApplySavedOptions, because setting the
        /// scope index raises SelectedIndexChanged, which refreshes the trees and writes the
        /// preview label.
        /// </summary>
        public MassiveDeleteOptionsForm(UIDocument uidoc, Document doc, MassiveDeleteOptions savedOptions)
        {
            this.uidoc = uidoc;
            this.doc = doc;
            availableEntries = MassiveDeleteCatalog.Build(doc, out cleanupStatus);
            ClientSize = new Size(960, 640);
            ZalnetraUi.ConfigureToolForm(this, "Massive Delete");

            BuildLayout();
            ApplySavedOptions(savedOptions);
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.AddVersionFooter(this, ToolReleaseCatalog.MassiveDelete);
            // Picks the first direct child whose own children include a control named
            // versionLabel.
            versionFooter = Controls.Cast<Control>().FirstOrDefault(control =>
                control.Controls.Cast<Control>().Any(child => child.Name == "versionLabel"));
            MinimumSize = new Size(900, 704);
            // Re-aligns on every layout of the form; the explicit call that follows sizes the grid
            // once before the first layout event.
            Layout += delegate { AlignMasterGrid(); };
            AlignMasterGrid();
        }

        /// <summary>
        /// Stays null until OnRun accepts the current selection; it is set just before the dialog
        /// closes with OK.
        /// </summary>
        public MassiveDeleteOptions Options { get; private set; }

        private void BuildLayout()
        {
            // Five columns hold three panes and two 16-pixel gutters. Six rows hold, in order, the
            // scope, the panes (the only stretching row), the note, the selection buttons, the
            // preview text and the run buttons. The grid is placed absolutely: at a 960 by 640
            // client size it is 904 by 536, leaving 28 pixels at the sides and 76 at the bottom.
            masterGrid = NewPanel(5);
            masterGrid.Name = "masterGrid";
            masterGrid.Dock = DockStyle.None;
            masterGrid.Location = new Point(28, 28);
            masterGrid.Size = new Size(ClientSize.Width - 56, ClientSize.Height - 104);
            masterGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            masterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333333F));
            masterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 16F));
            masterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333333F));
            masterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 16F));
            masterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333333F));
            // NewPanel creates one row, so the count is raised before the six row styles are used.
            masterGrid.RowCount = 6;
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            Controls.Add(masterGrid);

            Control scope = BuildScopePanel();
            masterGrid.Controls.Add(scope, 0, 0);
            masterGrid.SetColumnSpan(scope, 5);
            // Panes go into the even columns 0, 2 and 4; columns 1 and 3 stay empty as gutters.
            masterGrid.Controls.Add(BuildPane(0), 0, 1);
            masterGrid.Controls.Add(BuildPane(1), 2, 1);
            masterGrid.Controls.Add(BuildPane(2), 4, 1);

            Label note = new Label
            {
                Name = "cleanupNote",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Optional cleanup: entire model only; nothing selected by default.\n" + cleanupStatus
            };
            ZalnetraUi.StyleNote(note);
            masterGrid.Controls.Add(note, 0, 2);
            masterGrid.SetColumnSpan(note, 5);

            Control actions = BuildSelectionActions();
            masterGrid.Controls.Add(actions, 0, 3);
            masterGrid.SetColumnSpan(actions, 5);

            previewLabel.Name = "previewLabel";
            previewLabel.Dock = DockStyle.Fill;
            previewLabel.Margin = Padding.Empty;
            previewLabel.TextAlign = ContentAlignment.MiddleLeft;
            ZalnetraUi.StyleNote(previewLabel);
            masterGrid.Controls.Add(previewLabel, 0, 4);
            masterGrid.SetColumnSpan(previewLabel, 5);

            Control execution = BuildExecutionActions();
            masterGrid.Controls.Add(execution, 0, 5);
            masterGrid.SetColumnSpan(execution, 5);
        }

        private Control BuildScopePanel()
        {
            // A fixed 128-pixel column for the label, with the combo box filling the rest.
            TableLayoutPanel panel = NewPanel(2);
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            Label label = new Label
            {
                Text = "Scope",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 0, 0, 8)
            };
            panel.Controls.Add(label, 0, 0);

            scopeComboBox.Name = "scopeComboBox";
            scopeComboBox.Dock = DockStyle.Fill;
            scopeComboBox.Margin = new Padding(0, 0, 0, 8);
            scopeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // The item order is the index contract used by ApplySavedOptions and TryBuildOptions:
            // 0 entire model, 1 active view, 2 current selection.
            scopeComboBox.Items.AddRange(new object[] { "Entire model", "Active view", "Current selection" });
            // Scope changes refresh the trees because the cleanup tree is enabled only for index
            // 0, and they invalidate the preview because the matched element set depends on scope.
            scopeComboBox.SelectedIndexChanged += delegate
            {
                RefreshTrees();
                MarkPreviewStale();
            };
            panel.Controls.Add(scopeComboBox, 1, 0);
            return panel;
        }

        /// <summary>
        /// Section 0 is the model pane, 1 the non-model pane, and any other value the cleanup pane.
        /// The matching search box and tree fields are wired here so that FilterEntries reads the
        /// same boxes.
        /// </summary>
        private Control BuildPane(int section)
        {
            TableLayoutPanel pane = NewPanel(1);
            pane.Name = (section == 0 ? "model" : section == 1 ? "nonModel" : "cleanup") + "Pane";
            pane.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            pane.RowCount = 3;
            pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            pane.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            pane.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Label title = new Label
            {
                Text = section == 0 ? "Model Elements" : section == 1 ? "Non-Model Elements" : "Optional Cleanup",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
            ZalnetraUi.StyleSectionTitle(title);
            pane.Controls.Add(title, 0, 0);

            TextBox search = section == 0 ? modelSearch : section == 1 ? nonModelSearch : cleanupSearch;
            search.Name = (section == 0 ? "model" : section == 1 ? "nonModel" : "cleanup") + "Search";
            search.AccessibleName = "Search " + title.Text;
            search.Dock = DockStyle.Fill;
            search.Margin = new Padding(0, 0, 0, 8);
            // Search edits only re-filter what is shown; checked flags do not change, so the
            // preview is not marked stale.
            search.TextChanged += delegate { RefreshTrees(); };
            pane.Controls.Add(search, 0, 1);

            MassiveDeleteSelectionTree tree = section == 0
                ? modelTree : section == 1 ? nonModelTree : cleanupTree;
            tree.Name = (section == 0 ? "model" : section == 1 ? "nonModel" : "cleanup") + "Tree";
            tree.BackColor = ZalnetraUi.InputBackground;
            tree.ForeColor = ZalnetraUi.TextPrimary;
            tree.LineColor = ZalnetraUi.BorderStrong;
            tree.Dock = DockStyle.Fill;
            tree.Margin = Padding.Empty;
            tree.SelectionChanged += delegate { MarkPreviewStale(); };
            pane.Controls.Add(tree, 0, 2);

            return pane;
        }

        private Control BuildSelectionActions()
        {
            // Nine columns place five buttons in the even columns with four spacers between them;
            // the percent styles are only initial values that the layout handler replaces.
            TableLayoutPanel panel = NewPanel(9);
            panel.Name = "selectionActions";
            panel.Padding = new Padding(0, 8, 0, 0);
            for (int index = 0; index < 9; index++)
            {
                panel.ColumnStyles.Add(index % 2 == 0
                    ? new ColumnStyle(SizeType.Percent, 20F)
                    : new ColumnStyle(SizeType.Absolute, 8F));
            }

            // Guards against re-entry, since changing column widths during a layout pass can raise
            // Layout again on the same panel.
            bool aligning = false;
            panel.Layout += delegate
            {
                if (aligning) return;
                aligning = true;
                try
                {
                    // The spacer base is the 8-pixel top padding. Each button gets a fifth of what
                    // remains after four spacers, and the leftover pixels (gutter) are spread over
                    // the spacers so the columns sum exactly to the width. Example at width 904:
                    // button is (904 - 32) / 5 = 174 and gutter is 904 - 870 - 32 = 2. The spacers
                    // then come out as 8, 9, 8 and 9.
                    int width = Math.Max(0,
                        panel.ClientSize.Width - panel.Padding.Horizontal);
                    int spacing = panel.Padding.Top;
                    int button = Math.Max(0, (width - 4 * spacing) / 5);
                    int gutter = Math.Max(0, width - 5 * button - 4 * spacing);
                    for (int index = 0; index < 9; index++)
                    {
                        int pair = index / 2;
                        int next = index % 2 == 0
                            ? button
                            : spacing + ((pair + 1) * gutter / 4 - pair * gutter / 4);
                        ColumnStyle style = panel.ColumnStyles[index];
                        // Styles are switched to absolute and written only when a value differs,
                        // so a pass that changes nothing writes nothing.
                        if (style.SizeType != SizeType.Absolute)
                            style.SizeType = SizeType.Absolute;
                        if (style.Width != next)
                            style.Width = next;
                    }
                }
                finally
                {
                    aligning = false;
                }
            };

            // Checks only entries that pass the current model and non-model filters, search text
            // included; cleanup entries are never checked by this button.
            Button selectAll = NewButton("selectAllButton", "Select All", delegate
            {
                foreach (MassiveDeleteEntry entry in FilterEntries(true).Concat(FilterEntries(false)))
                    entry.Checked = true;
                RefreshTrees();
                MarkPreviewStale();
            });
            panel.Controls.Add(selectAll, 0, 0);

            Button clear = NewButton("clearButton", "Clear Selection", delegate
            {
                foreach (MassiveDeleteEntry entry in availableEntries)
                    entry.Checked = false;
                RefreshTrees();
                MarkPreviewStale();
            });
            panel.Controls.Add(clear, 2, 0);

            Button defaults = NewButton("defaultsButton", "Default Selections", delegate
            {
                // Resets the Checked flags through the catalog's own default rules, then redraws.
                MassiveDeleteCatalog.ApplyDefaults(availableEntries);
                RefreshTrees();
                MarkPreviewStale();
            });
            panel.Controls.Add(defaults, 4, 0);
            panel.Controls.Add(NewButton("importButton", "Import Selections", OnImportSelections), 6, 0);
            panel.Controls.Add(NewButton("exportButton", "Export Selections", OnExportSelections), 8, 0);

            return panel;
        }

        private Control BuildExecutionActions()
        {
            // The checkbox column stretches. Odd columns are 8-pixel spacers and even columns 2, 4
            // and 6 are 112-pixel slots for Preview, Run and Cancel.
            TableLayoutPanel panel = NewPanel(7);
            panel.Name = "executionActions";
            panel.Padding = new Padding(0, 8, 0, 0);
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int index = 1; index < 7; index++)
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,
                    index % 2 == 0 ? 112F : 8F));
            includePinnedCheckBox.Name = "includePinnedCheckBox";
            includePinnedCheckBox.Text = "Include pinned elements";
            includePinnedCheckBox.Dock = DockStyle.Fill;
            includePinnedCheckBox.Margin = Padding.Empty;
            includePinnedCheckBox.CheckedChanged += delegate { MarkPreviewStale(); };
            panel.Controls.Add(includePinnedCheckBox, 0, 0);
            panel.Controls.Add(NewButton("previewButton", "Preview", OnPreview), 2, 0);

            runButton.Name = "runButton";
            runButton.Text = "Run";
            runButton.Dock = DockStyle.Fill;
            runButton.Margin = Padding.Empty;
            // The button's OK result closes the dialog after its click unless OnRun sets
            // DialogResult back to None.
            runButton.DialogResult = DialogResult.OK;
            runButton.Click += OnRun;
            panel.Controls.Add(runButton, 4, 0);

            Button cancel = NewButton("cancelButton", "Cancel", null);
            cancel.DialogResult = DialogResult.Cancel;
            panel.Controls.Add(cancel, 6, 0);
            // Enter triggers Run, so the same preview check applies to the keyboard; Escape maps
            // to Cancel.
            AcceptButton = runButton;
            CancelButton = cancel;
            return panel;
        }

        /// <summary>
        /// One filling row with no margin or padding; callers add their own column styles and extra
        /// rows.
        /// </summary>
        private static TableLayoutPanel NewPanel(int columns)
        {
            return new TableLayoutPanel
            {
                ColumnCount = columns,
                RowCount = 1,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
        }

        /// <summary>
        /// A null action attaches no click handler; Cancel relies only on its DialogResult.
        /// </summary>
        private static Button NewButton(string name, string text, EventHandler action)
        {
            Button button = new Button
            {
                Name = name,
                Text = text,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };
            if (action != null)
                button.Click += action;
            return button;
        }

        /// <summary>
        /// The null check covers calls before BuildLayout has created the grid.
        /// </summary>
        private void AlignMasterGrid()
        {
            if (masterGrid == null)
                return;
            // Pins the footer to the bottom edge at full width, clamping its top at 0 when the
            // client area is shorter than the footer.
            if (versionFooter != null)
            {
                Rectangle footer = new Rectangle(0,
                    Math.Max(0, ClientSize.Height - versionFooter.Height),
                    ClientSize.Width, versionFooter.Height);
                if (versionFooter.Bounds != footer)
                    versionFooter.Bounds = footer;
            }
            // The left offset (28) is reused as the right margin and as the gap above the footer,
            // so the grid keeps equal margins as the form resizes.
            int margin = masterGrid.Left;
            int bottom = versionFooter == null ? ClientSize.Height : versionFooter.Top;
            Size target = new Size(
                Math.Max(0, ClientSize.Width - margin * 2),
                Math.Max(0, bottom - margin - masterGrid.Top));
            if (masterGrid.Size != target)
                masterGrid.Size = target;

            // Gutters scale with the margin at 16/28, so a 28-pixel margin gives 16. Example at
            // width 904: each pane is (904 - 32) / 3 = 290, and a remainder of 2 gives each gutter
            // one extra pixel. With an odd remainder, the second gutter takes the larger half.
            int gutter = (int)Math.Round(margin * 16.0 / 28.0);
            int pane = Math.Max(0, (target.Width - gutter * 2) / 3);
            int remainder = Math.Max(0, target.Width - pane * 3 - gutter * 2);
            for (int column = 0; column < 5; column++)
            {
                int next = column % 2 == 0 ? pane
                    : gutter + (column == 1 ? remainder / 2 : remainder - remainder / 2);
                ColumnStyle style = masterGrid.ColumnStyles[column];
                if (style.SizeType != SizeType.Absolute)
                    style.SizeType = SizeType.Absolute;
                if (style.Width != next)
                    style.Width = next;
            }
        }

        /// <summary>
        /// True maps to the model section and false to the non-model section; this overload never
        /// returns cleanup entries.
        /// </summary>
        private IEnumerable<MassiveDeleteEntry> FilterEntries(bool model)
        {
            return FilterEntries(model ? 0 : 1);
        }

        /// <summary>
        /// Section 2 keeps only cleanup entries, and sections 0 and 1 keep non-cleanup entries
        /// whose IsModel matches. A trimmed, non-empty search then keeps entries whose Name or
        /// Group contains it, ignoring case. Example: "wall" matches a Name of "Walls"; whitespace
        /// alone matches everything.
        /// </summary>
        private IEnumerable<MassiveDeleteEntry> FilterEntries(int section)
        {
            string search = (section == 0 ? modelSearch
                : section == 1 ? nonModelSearch : cleanupSearch).Text.Trim();
            return availableEntries.Where(entry =>
                (section == 2 ? entry.IsCleanup
                    : !entry.IsCleanup && entry.IsModel == (section == 0)) &&
                (search.Length == 0 ||
                    entry.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    entry.Group.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>
        /// Entries stay checked while the cleanup tree is disabled; TryBuildOptions drops checked
        /// cleanup entries unless the scope is the entire model.
        /// </summary>
        private void RefreshTrees()
        {
            modelTree.SetEntries(FilterEntries(true));
            nonModelTree.SetEntries(FilterEntries(false));
            cleanupTree.SetEntries(FilterEntries(2));
            cleanupTree.Enabled = scopeComboBox.SelectedIndex == 0;
            cleanupSearch.Enabled = cleanupTree.Enabled;
        }

        /// <summary>
        /// With no saved options, the dialog opens on the entire model with pinned elements off and
        /// the catalog defaults. Saved keys are applied only when the saved options mark an
        /// explicit selection.
        /// </summary>
        private void ApplySavedOptions(MassiveDeleteOptions saved)
        {
            scopeComboBox.SelectedIndex = saved != null && saved.Scope == MassiveDeleteScope.ActiveView ? 1
                : saved != null && saved.Scope == MassiveDeleteScope.CurrentSelection ? 2 : 0;
            includePinnedCheckBox.Checked = saved != null && saved.IncludePinnedElements;
            if (saved != null && saved.HasExplicitSelection)
                MassiveDeleteCatalog.ApplySelection(availableEntries, saved.SelectionKeys);
            else
                MassiveDeleteCatalog.ApplyDefaults(availableEntries);
            RefreshTrees();
            MarkPreviewStale();
        }

        private bool TryBuildOptions(out MassiveDeleteOptions options)
        {
            // HasExplicitSelection is always true here, so options saved from this dialog restore
            // their exact keys next time instead of defaults.
            options = new MassiveDeleteOptions
            {
                Scope = scopeComboBox.SelectedIndex == 1 ? MassiveDeleteScope.ActiveView
                    : scopeComboBox.SelectedIndex == 2 ? MassiveDeleteScope.CurrentSelection
                    : MassiveDeleteScope.EntireModel,
                IncludePinnedElements = includePinnedCheckBox.Checked,
                HasExplicitSelection = true
            };

            // Checked entries hidden by a search still count; checked cleanup entries count only
            // in entire-model scope.
            bool entireModel = options.Scope == MassiveDeleteScope.EntireModel;
            List<MassiveDeleteEntry> selected = availableEntries.Where(entry =>
                entry.Checked && (!entry.IsCleanup || entireModel)).ToList();
            options.SelectionKeys.AddRange(selected.Select(entry => entry.Key));
            // Category ids are deduplicated by numeric value, keeping the first entry's id object
            // for each value. Example: entries in categories 5, 5 and 7 yield two ids.
            options.CategoryIds.AddRange(selected.GroupBy(entry =>
                MassiveDeleteCommand.GetElementIdValue(entry.CategoryId))
                .Select(group => group.First().CategoryId));
            // An empty selection returns false after a warning; the options object is still
            // assigned but callers do not use it.
            if (selected.Count > 0)
                return true;

            ZalnetraUi.ShowMessage(this, "Massive Delete", "Selection Required",
                "Select at least one existing category or file.", MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// A failed build or preview leaves Run disabled. A preview error also marks the state
        /// stale so an earlier result cannot be used.
        /// </summary>
        private void OnPreview(object sender, EventArgs args)
        {
            MassiveDeleteOptions options;
            if (!TryBuildOptions(out options))
                return;
            MassiveDeletePreview preview;
            try
            {
                preview = MassiveDeleteCommand.PreviewElements(doc, uidoc, options);
            }
            catch (Exception exception)
            {
                MarkPreviewStale();
                ZalnetraUi.ShowMessage(this, "Massive Delete", "Preview Failed",
                    exception.Message, MessageBoxIcon.Warning);
                return;
            }
            // Run becomes available only when the preview matched at least one element.
            previewCount = preview.TotalCount;
            previewIsCurrent = true;
            runButton.Enabled = previewCount > 0;
            // Ids are compared by numeric value. The model count covers preview ids that belong to
            // any model entry, checked or not. The non-model count is derived as the remainder:
            // for example a total of 50, 30 model and 5 cleanup gives 15.
            HashSet<long> ids = new HashSet<long>(preview.ElementIds.Select(
                MassiveDeleteCommand.GetElementIdValue));
            int modelCount = availableEntries.Where(entry => entry.IsModel)
                .SelectMany(entry => entry.ElementIds)
                .Count(id => ids.Contains(MassiveDeleteCommand.GetElementIdValue(id)));
            previewLabel.Text = "Preview: " + previewCount + " elements match." +
                Environment.NewLine + "Model: " + modelCount +
                "; Non-model: " + (previewCount - modelCount - preview.CleanupCount) +
                "; Cleanup: " + preview.CleanupCount +
                "; Cleanup dependents: " + preview.CleanupDependentCount + ".";
            // The cleanup report is shown only when cleanup elements matched.
            if (preview.CleanupCount > 0)
                ZalnetraUi.ShowReport(this, "Massive Delete", "Optional Cleanup Preview",
                    preview.CleanupReport);
        }

        /// <summary>
        /// The options are rebuilt from the controls, not taken from the preview. The earlier stale
        /// marking on every relevant change is what keeps the two consistent.
        /// </summary>
        private void OnRun(object sender, EventArgs args)
        {
            MassiveDeleteOptions options;
            if (!TryBuildOptions(out options))
            {
                // Resetting DialogResult to None cancels the close that the button's OK result
                // would otherwise cause.
                DialogResult = DialogResult.None;
                return;
            }
            if (!previewIsCurrent || previewCount <= 0)
            {
                ZalnetraUi.ShowMessage(this, "Massive Delete", "Preview Required",
                    "Preview the current selections before running Massive Delete.",
                    MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }
            // Assigned only after both checks pass; the dialog then closes with OK.
            Options = options;
        }

        /// <summary>
        /// Clears the preview result and disables Run. Any input change that calls this forces a
        /// new preview before deletion.
        /// </summary>
        private void MarkPreviewStale()
        {
            previewIsCurrent = false;
            previewCount = 0;
            runButton.Enabled = false;
            previewLabel.Text = "Preview required before deletion.";
        }

        private void OnImportSelections(object sender, EventArgs args)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Massive Delete selections (*.json)|*.json";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                dialog.Title = "Import Selections";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    List<string> keys = MassiveDeleteSelectionFile.Read(dialog.FileName);
                    // ApplySelection returns how many imported keys have no entry in this model;
                    // the summary reports it next to the resulting checked count.
                    int missing = MassiveDeleteCatalog.ApplySelection(availableEntries, keys);
                    RefreshTrees();
                    // MarkPreviewStale overwrites the label, so the import summary is written
                    // after it and repeats the preview notice.
                    MarkPreviewStale();
                    previewLabel.Text = "Imported: " +
                        availableEntries.Count(entry => entry.Checked) +
                        " selections; absent from this model: " + missing + "." +
                        Environment.NewLine + "Preview required before deletion.";
                }
                catch (Exception exception)
                {
                    ZalnetraUi.ShowMessage(this, "Massive Delete", "Import Failed",
                        exception.Message, MessageBoxIcon.Warning);
                }
            }
        }

        private void OnExportSelections(object sender, EventArgs args)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "Massive Delete selections (*.json)|*.json";
                dialog.AddExtension = true;
                dialog.DefaultExt = "json";
                dialog.FileName = "Massive Delete Selections.json";
                dialog.OverwritePrompt = true;
                dialog.Title = "Export Selections";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    // Exports every checked entry, including cleanup entries and entries hidden by
                    // a search, whatever the current scope.
                    List<string> keys = availableEntries.Where(entry => entry.Checked)
                        .Select(entry => entry.Key).ToList();
                    MassiveDeleteSelectionFile.Write(dialog.FileName, keys);
                    ZalnetraUi.ShowMessage(this, "Massive Delete", "Selections Exported",
                        "Exported " + keys.Count + " selections.",
                        MessageBoxIcon.Information);
                }
                catch (Exception exception)
                {
                    ZalnetraUi.ShowMessage(this, "Massive Delete", "Export Failed",
                        exception.Message, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
