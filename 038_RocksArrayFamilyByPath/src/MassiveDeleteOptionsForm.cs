/*
 * Shows a Revit "Massive Delete" options dialog and turns its choices into a MassiveDeleteOptions
 * that the caller reads from Options once the dialog closes with OK. The constructor builds the
 * catalog of entries from the document, lays out the controls, and then restores saved options.
 * The two trees show the catalog entries split into model and non-model, each filtered by its own
 * search box. Changing the scope, a tree selection or the pinned option marks the preview stale
 * and disables Run. Only a successful Preview with a nonzero count lets Run close the dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    internal class MassiveDeleteOptionsForm : Form
    {
        /// <summary>
        /// The document and UI document are kept only to pass to
        /// MassiveDeleteCommand.PreviewElements when previewing.
        /// </summary>
        private readonly Document doc;
        private readonly UIDocument uidoc;
        /// <summary>
        /// The single shared list of entries behind both trees; Checked flags live on these
        /// entries, so filtering a tree never loses a selection.
        /// </summary>
        private readonly List<MassiveDeleteEntry> availableEntries;
        private readonly ComboBox scopeComboBox = new ComboBox();
        private readonly TextBox modelSearch = new TextBox();
        private readonly TextBox nonModelSearch = new TextBox();
        private readonly MassiveDeleteSelectionTree modelTree = new MassiveDeleteSelectionTree();
        private readonly MassiveDeleteSelectionTree nonModelTree = new MassiveDeleteSelectionTree();
        private readonly CheckBox includePinnedCheckBox = new MassiveDeleteGlyphCheckBox();
        private readonly Button runButton = new Button();
        private readonly Label previewLabel = new Label();
        private TableLayoutPanel masterGrid;
        private Control versionFooter;
        /// <summary>
        /// previewIsCurrent and previewCount gate OnRun; MarkPreviewStale resets both, and only
        /// OnPreview sets them.
        /// </summary>
        private bool previewIsCurrent;
        private int previewCount;

        /// <summary>
        /// Order matters: entries must exist before ApplySavedOptions checks them, and the controls
        /// must exist before saved values are pushed into them. The footer is found after
        /// AddVersionFooter by looking for the top-level control that has a child named
        /// "versionLabel", so AlignMasterGrid can keep it pinned to the bottom.
        /// </summary>
        public MassiveDeleteOptionsForm(UIDocument uidoc, Document doc, MassiveDeleteOptions savedOptions)
        {
            this.uidoc = uidoc;
            this.doc = doc;
            availableEntries = MassiveDeleteCatalog.Build(doc);
            ClientSize = new Size(960, 640);
            ZalnetraUi.ConfigureToolForm(this, "Massive Delete");

            BuildLayout();
            ApplySavedOptions(savedOptions);
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.AddVersionFooter(this, ToolReleaseCatalog.MassiveDelete);
            versionFooter = Controls.Cast<Control>()
                .FirstOrDefault(control => control.Controls.Cast<Control>()
                    .Any(child => child.Name == "versionLabel"));

            MinimumSize = new Size(900, 704);
            Layout += (param0, param1) => AlignMasterGrid();
            AlignMasterGrid();
        }

        /// <summary>
        /// Stays null unless OnRun accepts the selections, so a cancelled dialog leaves no options.
        /// </summary>
        public MassiveDeleteOptions Options { get; private set; }

        /// <summary>
        /// The grid has three columns, two equal halves split by a 16-pixel gutter. Its five rows
        /// are scope, the two panes, selection buttons, the preview text and execution buttons.
        /// With the 960x640 client area it starts at 28,28 and measures 904x536; AlignMasterGrid
        /// later resizes it.
        /// </summary>
        private void BuildLayout()
        {
            masterGrid = NewPanel(3);
            masterGrid.Name = "masterGrid";
            masterGrid.Dock = DockStyle.None;
            masterGrid.Location = new Point(28, 28);
            masterGrid.Size = new Size(ClientSize.Width - 56, ClientSize.Height - 104);
            masterGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            masterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            masterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 16F));
            masterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            masterGrid.RowCount = 5;
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            Controls.Add(masterGrid);

            Control scope = BuildScopePanel();
            masterGrid.Controls.Add(scope, 0, 0);
            masterGrid.SetColumnSpan(scope, 3);

            masterGrid.Controls.Add(BuildPane(true), 0, 1);
            masterGrid.Controls.Add(BuildPane(false), 2, 1);

            Control actions = BuildSelectionActions();
            masterGrid.Controls.Add(actions, 0, 2);
            masterGrid.SetColumnSpan(actions, 3);

            previewLabel.Name = "previewLabel";
            previewLabel.Dock = DockStyle.Fill;
            previewLabel.Margin = Padding.Empty;
            previewLabel.TextAlign = ContentAlignment.MiddleLeft;
            ZalnetraUi.StyleNote(previewLabel);
            masterGrid.Controls.Add(previewLabel, 0, 3);
            masterGrid.SetColumnSpan(previewLabel, 3);

            Control execution = BuildExecutionActions();
            masterGrid.Controls.Add(execution, 0, 4);
            masterGrid.SetColumnSpan(execution, 3);
        }

        /// <summary>
        /// The list order must match the index mapping in ApplySavedOptions and TryBuildOptions: 0
        /// entire model, 1 active view, 2 current selection.
        /// </summary>
        private Control BuildScopePanel()
        {
            TableLayoutPanel layout = NewPanel(2);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.Controls.Add(new Label
            {
                Text = "Scope",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 0, 0, 8)
            }, 0, 0);
            scopeComboBox.Name = "scopeComboBox";
            scopeComboBox.Dock = DockStyle.Fill;
            scopeComboBox.Margin = new Padding(0, 0, 0, 8);
            scopeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            scopeComboBox.Items.AddRange(new object[] { "Entire model", "Active view", "Current selection" });
            scopeComboBox.SelectedIndexChanged += (param0, param1) => MarkPreviewStale();
            layout.Controls.Add(scopeComboBox, 1, 0);
            return layout;
        }

        /// <summary>
        /// Builds one pane for each call; the flag picks the model or non-model search box and tree
        /// fields, so each field is set up exactly once.
        /// </summary>
        private Control BuildPane(bool model)
        {
            TableLayoutPanel panel = NewPanel(1);
            panel.Name = model ? "modelPane" : "nonModelPane";
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.RowCount = 3;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            Label heading = new Label
            {
                Text = model ? "Model Elements" : "Non-Model Elements",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
            ZalnetraUi.StyleSectionTitle(heading);
            panel.Controls.Add(heading, 0, 0);

            TextBox search = model ? modelSearch : nonModelSearch;
            search.Name = model ? "modelSearch" : "nonModelSearch";
            search.AccessibleName = "Search " + heading.Text;
            search.Dock = DockStyle.Fill;
            search.Margin = new Padding(0, 0, 0, 8);
            // Typing only refilters the trees; it does not change which entries are checked.
            search.TextChanged += (param0, param1) => RefreshTrees();
            panel.Controls.Add(search, 0, 1);

            MassiveDeleteSelectionTree tree = model ? modelTree : nonModelTree;
            tree.Name = model ? "modelTree" : "nonModelTree";
            tree.BackColor = ZalnetraUi.InputBackground;
            tree.ForeColor = ZalnetraUi.TextPrimary;
            tree.LineColor = ZalnetraUi.BorderStrong;
            tree.Dock = DockStyle.Fill;
            tree.Margin = Padding.Empty;
            tree.SelectionChanged += (param0, param1) => MarkPreviewStale();
            panel.Controls.Add(tree, 0, 2);
            return panel;
        }

        /// <summary>
        /// Even columns hold the five buttons and odd columns the gaps. The Layout handler below
        /// replaces the starting percentages with exact pixel widths so the buttons fill the row
        /// evenly.
        /// </summary>
        private Control BuildSelectionActions()
        {
            TableLayoutPanel panel = NewPanel(9);
            panel.Name = "selectionActions";
            panel.Padding = new Padding(0, 8, 0, 0);
            for (int index = 0; index < 9; ++index)
                panel.ColumnStyles.Add(index % 2 == 0
                    ? new ColumnStyle(SizeType.Percent, 20F)
                    : new ColumnStyle(SizeType.Absolute, 8F));

            // Re-entry guard: if changing a column style raises Layout again, the nested call
            // returns at once instead of recursing.
            bool aligning = false;
            panel.Layout += (param0, param1) =>
            {
                if (aligning)
                    return;
                aligning = true;
                try
                {
                    // Example at 904 pixels wide with an 8-pixel top padding used as the gap. Each
                    // button gets (904 - 32) / 5 = 174, leaving a remainder of 904 - 870 - 32 = 2.
                    // The gap columns get 8, 9, 8 and 9, which adds up to exactly 904.
                    int available = Math.Max(0, panel.ClientSize.Width - panel.Padding.Horizontal);
                    int gap = panel.Padding.Top;
                    int button = Math.Max(0, (available - 4 * gap) / 5);
                    int remainder = Math.Max(0, available - 5 * button - 4 * gap);
                    for (int column = 0; column < 9; ++column)
                    {
                        int index = column / 2;
                        int width = column % 2 == 0
                            ? button
                            : gap + ((index + 1) * remainder / 4 - (index * remainder / 4));
                        ColumnStyle style = panel.ColumnStyles[column];
                        if (style.SizeType != SizeType.Absolute)
                            style.SizeType = SizeType.Absolute;
                        if (style.Width != width)
                            style.Width = width;
                    }
                }
                finally
                {
                    aligning = false;
                }
            };

            panel.Controls.Add(NewButton("selectAllButton", "Select All", (param0, param1) =>
            {
                // Select All checks only entries that pass the current search filters, so hidden
                // entries keep their state.
                foreach (MassiveDeleteEntry entry in FilterEntries(true).Concat(FilterEntries(false)))
                    entry.Checked = true;
                RefreshTrees();
                MarkPreviewStale();
            }), 0, 0);
            panel.Controls.Add(NewButton("clearButton", "Clear Selection", (param0, param1) =>
            {
                // Clear Selection unchecks every entry, including those hidden by a search.
                foreach (MassiveDeleteEntry entry in availableEntries)
                    entry.Checked = false;
                RefreshTrees();
                MarkPreviewStale();
            }), 2, 0);
            panel.Controls.Add(NewButton("defaultsButton", "Default Selections", (param0, param1) =>
            {
                MassiveDeleteCatalog.ApplyDefaults(availableEntries);
                RefreshTrees();
                MarkPreviewStale();
            }), 4, 0);
            panel.Controls.Add(NewButton("importButton", "Import Selections", OnImportSelections), 6, 0);
            panel.Controls.Add(NewButton("exportButton", "Export Selections", OnExportSelections), 8, 0);
            return panel;
        }

        /// <summary>
        /// The checkbox column takes the remaining width, followed by gap, button, gap, button, gap
        /// and button columns, with 112-pixel buttons at columns 2, 4 and 6.
        /// </summary>
        private Control BuildExecutionActions()
        {
            TableLayoutPanel buttons = NewPanel(7);
            buttons.Name = "executionActions";
            buttons.Padding = new Padding(0, 8, 0, 0);
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int index = 1; index < 7; ++index)
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, index % 2 == 0 ? 112F : 8F));

            includePinnedCheckBox.Name = "includePinnedCheckBox";
            includePinnedCheckBox.Text = "Include pinned elements";
            includePinnedCheckBox.Dock = DockStyle.Fill;
            includePinnedCheckBox.Margin = Padding.Empty;
            includePinnedCheckBox.CheckedChanged += (param0, param1) => MarkPreviewStale();
            buttons.Controls.Add(includePinnedCheckBox, 0, 0);

            buttons.Controls.Add(NewButton("previewButton", "Preview", OnPreview), 2, 0);
            runButton.Name = "runButton";
            runButton.Text = "Run";
            runButton.Dock = DockStyle.Fill;
            runButton.Margin = Padding.Empty;
            // Clicking Run closes the dialog with OK unless OnRun resets DialogResult to None.
            runButton.DialogResult = DialogResult.OK;
            runButton.Click += OnRun;
            buttons.Controls.Add(runButton, 4, 0);

            Button cancel = NewButton("cancelButton", "Cancel", null);
            cancel.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(cancel, 6, 0);
            // Enter triggers Run and Escape triggers Cancel, so both keys go through the same
            // checks as the buttons.
            AcceptButton = runButton;
            CancelButton = cancel;
            return buttons;
        }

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
        /// A null action leaves the button without a Click handler; Cancel relies on its
        /// DialogResult alone.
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
        /// Runs on each form Layout and once in the constructor. It returns early if the grid does
        /// not exist yet.
        /// </summary>
        private void AlignMasterGrid()
        {
            if (masterGrid == null)
                return;
            if (versionFooter != null)
            {
                // The footer stretches across the full width at the bottom, clamped at zero when
                // the form is shorter than the footer.
                Rectangle footer = new Rectangle(
                    0,
                    Math.Max(0, ClientSize.Height - versionFooter.Height),
                    ClientSize.Width,
                    versionFooter.Height);
                if (versionFooter.Bounds != footer)
                    versionFooter.Bounds = footer;
            }

            // The grid's left offset is reused as the right margin and as the gap above the
            // footer. With a 960x640 client area and a 40-pixel footer at top 600, a grid at 28,28
            // becomes 904 by 600 - 28 - 28 = 544.
            int margin = masterGrid.Left;
            int bottom = versionFooter == null ? ClientSize.Height : versionFooter.Top;
            Size target = new Size(
                Math.Max(0, ClientSize.Width - 2 * margin),
                Math.Max(0, bottom - margin - masterGrid.Top));
            // Sizes are only assigned when they differ, so assigning them cannot keep triggering
            // further layout passes.
            if (masterGrid.Size != target)
                masterGrid.Size = target;
        }

        /// <summary>
        /// The search text is trimmed and matched as a case-insensitive substring of the entry's
        /// Name or Group. An empty search returns every entry on that side.
        /// </summary>
        private IEnumerable<MassiveDeleteEntry> FilterEntries(bool model)
        {
            string search = (model ? modelSearch : nonModelSearch).Text.Trim();
            return availableEntries.Where(entry =>
                entry.IsModel == model
                && (search.Length == 0
                    || entry.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                    || entry.Group.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private void RefreshTrees()
        {
            modelTree.SetEntries(FilterEntries(true));
            nonModelTree.SetEntries(FilterEntries(false));
        }

        /// <summary>
        /// Null or unrecognised saved options fall back to entire model, pinned excluded and the
        /// catalog defaults. Setting SelectedIndex may already raise MarkPreviewStale, and the
        /// final call makes sure the label and Run state are reset either way.
        /// </summary>
        private void ApplySavedOptions(MassiveDeleteOptions saved)
        {
            scopeComboBox.SelectedIndex = saved != null && saved.Scope == MassiveDeleteScope.ActiveView
                ? 1
                : saved != null && saved.Scope == MassiveDeleteScope.CurrentSelection ? 2 : 0;
            includePinnedCheckBox.Checked = saved != null && saved.IncludePinnedElements;
            // Saved options with explicit selection keys restore those keys; otherwise the
            // defaults apply.
            if (saved != null && saved.HasExplicitSelection)
                MassiveDeleteCatalog.ApplySelection(availableEntries, saved.SelectionKeys);
            else
                MassiveDeleteCatalog.ApplyDefaults(availableEntries);
            RefreshTrees();
            MarkPreviewStale();
        }

        /// <summary>
        /// Options are built even when nothing is checked, but the method returns false in that
        /// case after warning the user. Callers must only use the options when it returns true.
        /// </summary>
        private bool TryBuildOptions(out MassiveDeleteOptions options)
        {
            options = new MassiveDeleteOptions
            {
                Scope = scopeComboBox.SelectedIndex == 1
                    ? MassiveDeleteScope.ActiveView
                    : scopeComboBox.SelectedIndex == 2
                        ? MassiveDeleteScope.CurrentSelection
                        : MassiveDeleteScope.EntireModel,
                IncludePinnedElements = includePinnedCheckBox.Checked,
                HasExplicitSelection = true
            };

            List<MassiveDeleteEntry> selected = availableEntries.Where(entry => entry.Checked).ToList();
            options.SelectionKeys.AddRange(selected.Select(entry => entry.Key));
            // Entries that share a category produce one id: two entries whose category values are
            // both 42 add a single CategoryId, taken from the first entry in that group.
            options.CategoryIds.AddRange(selected
                .GroupBy(entry => MassiveDeleteCommand.GetElementIdValue(entry.CategoryId))
                .Select(group => group.First().CategoryId));

            if (selected.Count > 0)
                return true;

            ZalnetraUi.ShowMessage(
                this,
                "Massive Delete",
                "Selection Required",
                "Select at least one existing category or file.",
                MessageBoxIcon.Warning);
            return false;
        }

        private void OnPreview(object sender, EventArgs args)
        {
            MassiveDeleteOptions options;
            if (!TryBuildOptions(out options))
                return;

            // The scope and pinned setting go to the preview through the options, so the count
            // reflects everything TryBuildOptions captured.
            MassiveDeletePreview preview = MassiveDeleteCommand.PreviewElements(doc, uidoc, options);
            previewCount = preview.TotalCount;
            previewIsCurrent = true;
            runButton.Enabled = previewCount > 0;
            // Ids are compared through GetElementIdValue as longs, because ElementId instances are
            // compared through their values here, not as objects.
            HashSet<long> previewIds = new HashSet<long>(
                preview.ElementIds.Select(MassiveDeleteCommand.GetElementIdValue));
            // The model count comes from matching model entries' element ids against the preview
            // set, and the non-model count is whatever remains of the total.
            int modelCount = availableEntries.Where(entry => entry.IsModel)
                .SelectMany(entry => entry.ElementIds)
                .Count(id => previewIds.Contains(MassiveDeleteCommand.GetElementIdValue(id)));
            previewLabel.Text = "Preview: " + previewCount + " elements match."
                + Environment.NewLine
                + "Model: " + modelCount + "; Non-model: " + (previewCount - modelCount)
                + ". Dependent elements may also be deleted.";
        }

        /// <summary>
        /// Setting DialogResult to None cancels the close that the button's OK result would cause,
        /// so the user stays in the dialog.
        /// </summary>
        private void OnRun(object sender, EventArgs args)
        {
            MassiveDeleteOptions options;
            if (!TryBuildOptions(out options))
            {
                DialogResult = DialogResult.None;
                return;
            }
            // A preview that is stale or found nothing blocks the run even though the selections
            // themselves are valid.
            if (!previewIsCurrent || previewCount <= 0)
            {
                ZalnetraUi.ShowMessage(
                    this,
                    "Massive Delete",
                    "Preview Required",
                    "Preview the current selections before running Massive Delete.",
                    MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            // Only this path assigns Options, and the dialog then closes with OK.
            Options = options;
        }

        /// <summary>
        /// Called after every change that can alter the result; it disables Run until OnPreview
        /// runs again.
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
                    // ApplySelection returns how many imported keys had no matching entry in this
                    // model, and the summary reports that number.
                    int absent = MassiveDeleteCatalog.ApplySelection(availableEntries, keys);
                    RefreshTrees();
                    // MarkPreviewStale overwrites the label, so the import summary is written
                    // after it and repeats the preview-required line.
                    MarkPreviewStale();
                    int matched = availableEntries.Count(entry => entry.Checked);
                    previewLabel.Text = "Imported: " + matched + " selections; absent from this model: " + absent + "."
                        + Environment.NewLine + "Preview required before deletion.";
                }
                catch (Exception ex)
                {
                    ZalnetraUi.ShowMessage(
                        this,
                        "Massive Delete",
                        "Import Failed",
                        ex.Message,
                        MessageBoxIcon.Warning);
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
                    // The export takes all checked entries whatever the search filters show, in
                    // catalog order.
                    List<string> keys = availableEntries.Where(entry => entry.Checked)
                        .Select(entry => entry.Key).ToList();
                    MassiveDeleteSelectionFile.Write(dialog.FileName, keys);
                    ZalnetraUi.ShowMessage(
                        this,
                        "Massive Delete",
                        "Selections Exported",
                        "Exported " + keys.Count + " selections.",
                        MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    ZalnetraUi.ShowMessage(
                        this,
                        "Massive Delete",
                        "Export Failed",
                        ex.Message,
                        MessageBoxIcon.Warning);
                }
            }
        }
    }
}
