/*
 * A modal dialog for setting up a bulk delete: the user picks a scope, checks model and non-model
 * entries from a catalog built from the document, and chooses whether pinned elements count. The
 * catalog entries' Checked flags hold the selection, and the two search boxes only filter which
 * entries each tree shows. Any change to scope, tree selection or the pinned option marks the
 * preview stale and disables Run. OnPreview asks MassiveDeleteCommand.PreviewElements for the
 * matching elements, and only after a preview that finds elements does Run close the dialog with
 * Options set. Selections can also be imported from and exported to JSON files as lists of entry
 * keys.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Options is read by the caller after the dialog closes with OK; a cancelled dialog leaves it
    /// null.
    /// </summary>
    internal class MassiveDeleteOptionsForm : Form
    {
        private readonly Document doc;
        private readonly UIDocument uidoc;
        /// <summary>
        /// Built once in the constructor and never replaced; each entry's Checked flag is the real
        /// selection state, which every button and both trees read and write.
        /// </summary>
        private readonly List<MassiveDeleteEntry> availableEntries;

        private readonly ComboBox scopeComboBox = new ComboBox();
        private readonly TextBox modelSearch = new TextBox();
        private readonly TextBox nonModelSearch = new TextBox();
        private readonly MassiveDeleteSelectionTree modelTree = new MassiveDeleteSelectionTree();
        private readonly MassiveDeleteSelectionTree nonModelTree = new MassiveDeleteSelectionTree();
        /// <summary>
        /// Declared as CheckBox but holds a MassiveDeleteGlyphCheckBox, so only base CheckBox
        /// members are used here.
        /// </summary>
        private readonly CheckBox includePinnedCheckBox = new MassiveDeleteGlyphCheckBox();
        private readonly Button runButton = new Button();
        private readonly Label previewLabel = new Label();
        /// <summary>
        /// Both are assigned during construction, and AlignMasterGrid checks each for null before
        /// using it.
        /// </summary>
        private TableLayoutPanel masterGrid;
        private Control versionFooter;

        /// <summary>
        /// These two fields gate Run; OnPreview sets them and MarkPreviewStale resets them.
        /// </summary>
        private bool previewIsCurrent;
        private int previewCount;

        /// <summary>
        /// The order matters: ApplySavedOptions sets the combo index, the checkbox and the trees,
        /// so BuildLayout must create those controls first.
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
            // The footer is found as the top-level control that has a child named "versionLabel";
            // when none is found it stays null and AlignMasterGrid uses the full client height
            // instead.
            versionFooter = Controls.Cast<Control>().FirstOrDefault(control =>
                control.Controls.Cast<Control>().Any(child => child.Name == "versionLabel"));

            MinimumSize = new Size(900, 704);
            // Each layout pass re-fits the grid and footer, and the direct call that follows sizes
            // them once before the form is shown.
            Layout += (sender, args) => AlignMasterGrid();
            AlignMasterGrid();
        }

        public MassiveDeleteOptions Options { get; private set; }

        private void BuildLayout()
        {
            // The grid is placed by hand rather than docked: it starts at 28,28 and leaves 28
            // pixels at the right and 76 at the bottom, so 960x640 gives 904x536 until
            // AlignMasterGrid corrects it.
            masterGrid = NewPanel(3);
            masterGrid.Name = "masterGrid";
            masterGrid.Dock = DockStyle.None;
            masterGrid.Location = new Point(28, 28);
            masterGrid.Size = new Size(ClientSize.Width - 56, ClientSize.Height - 104);
            masterGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // The two panes share the width equally, and the 16-pixel middle column stays empty as
            // a gap, which is why the panes go into columns 0 and 2.
            masterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            masterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 16F));
            masterGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            masterGrid.RowCount = 5;
            // The rows hold, in order, the scope, the panes (which take all leftover height), the
            // selection buttons, the preview text and the run buttons.
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            masterGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            Controls.Add(masterGrid);

            Control scopePanel = BuildScopePanel();
            masterGrid.Controls.Add(scopePanel, 0, 0);
            masterGrid.SetColumnSpan(scopePanel, 3);

            masterGrid.Controls.Add(BuildPane(true), 0, 1);
            masterGrid.Controls.Add(BuildPane(false), 2, 1);
            Control selectionActions = BuildSelectionActions();
            masterGrid.Controls.Add(selectionActions, 0, 2);
            masterGrid.SetColumnSpan(selectionActions, 3);

            previewLabel.Name = "previewLabel";
            previewLabel.Dock = DockStyle.Fill;
            previewLabel.Margin = Padding.Empty;
            previewLabel.TextAlign = ContentAlignment.MiddleLeft;
            ZalnetraUi.StyleNote(previewLabel);
            masterGrid.Controls.Add(previewLabel, 0, 3);
            masterGrid.SetColumnSpan(previewLabel, 3);

            Control bottomButtons = BuildExecutionActions();
            masterGrid.Controls.Add(bottomButtons, 0, 4);
            masterGrid.SetColumnSpan(bottomButtons, 3);
        }

        private Control BuildScopePanel()
        {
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
            // The item order is a contract: index 0, 1 and 2 map to EntireModel, ActiveView and
            // CurrentSelection in both ApplySavedOptions and TryBuildOptions.
            scopeComboBox.Items.AddRange(new object[] { "Entire model", "Active view", "Current selection" });
            scopeComboBox.SelectedIndexChanged += (sender, args) => MarkPreviewStale();

            panel.Controls.Add(scopeComboBox, 1, 0);
            return panel;
        }

        /// <summary>
        /// The model flag picks which of the paired search boxes and trees get configured, so
        /// calling this with true and with false sets up each pair once.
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

            Label label = new Label
            {
                Text = model ? "Model Elements" : "Non-Model Elements",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
            ZalnetraUi.StyleSectionTitle(label);
            panel.Controls.Add(label, 0, 0);

            TextBox search = model ? modelSearch : nonModelSearch;
            search.Name = model ? "modelSearch" : "nonModelSearch";
            search.AccessibleName = "Search " + label.Text;
            search.Dock = DockStyle.Fill;
            search.Margin = new Padding(0, 0, 0, 8);
            // Typing in either box rebuilds both trees; filtering leaves Checked flags alone, so
            // it does not make the preview stale.
            search.TextChanged += (sender, args) => RefreshTrees();
            panel.Controls.Add(search, 0, 1);

            MassiveDeleteSelectionTree tree = model ? modelTree : nonModelTree;
            tree.Name = model ? "modelTree" : "nonModelTree";
            tree.BackColor = ZalnetraUi.InputBackground;
            tree.ForeColor = ZalnetraUi.TextPrimary;
            tree.LineColor = ZalnetraUi.BorderStrong;
            tree.Dock = DockStyle.Fill;
            tree.Margin = Padding.Empty;
            tree.SelectionChanged += (sender, args) => MarkPreviewStale();
            panel.Controls.Add(tree, 0, 2);
            return panel;
        }

        private Control BuildSelectionActions()
        {
            // Nine columns: buttons sit at the even indices and 8-pixel separators at the odd
            // ones; the percent styles are only a starting point that the Layout handler replaces
            // with exact pixel widths.
            TableLayoutPanel panel = NewPanel(9);
            panel.Name = "selectionActions";
            panel.Padding = new Padding(0, 8, 0, 0);
            for (int index = 0; index < 9; index++)
            {
                panel.ColumnStyles.Add(index % 2 == 0
                    ? new ColumnStyle(SizeType.Percent, 20.0F)
                    : new ColumnStyle(SizeType.Absolute, 8.0F));
            }

            // Changing column widths can raise Layout again on the same panel, so this flag makes
            // a nested call return at once.
            bool aligning = false;
            panel.Layout += (sender, args) =>
            {
                if (aligning)
                {
                    return;
                }

                aligning = true;
                try
                {
                    // Padding is (0,8,0,0), so the horizontal padding is 0 and the top padding of
                    // 8 is reused as the separator width. For a width of 904: each button gets
                    // (904-32)/5 = 174 and remainder = 904-870-32 = 2.
                    int contentWidth = System.Math.Max(0, panel.ClientSize.Width - panel.Padding.Horizontal);
                    int separatorWidth = panel.Padding.Top;
                    int buttonWidth = System.Math.Max(0, (contentWidth - 4 * separatorWidth) / 5);
                    int remainder = System.Math.Max(0, contentWidth - 5 * buttonWidth - 4 * separatorWidth);
                    for (int control = 0; control < 9; control++)
                    {
                        int separatorIndex = control / 2;
                        // The leftover pixels are spread over the four separators using integer
                        // steps of remainder/4. With remainder 2 the separators get 8, 9, 8, 9, so
                        // the columns add up to exactly 904 while the buttons stay equal.
                        int width = control % 2 == 0
                            ? buttonWidth
                            : separatorWidth + (((separatorIndex + 1) * remainder / 4) - (separatorIndex * remainder / 4));
                        ColumnStyle style = panel.ColumnStyles[control];
                        // Values are written only when they differ, so a pass that finds the
                        // widths already right changes nothing.
                        if (style.SizeType != SizeType.Absolute)
                        {
                            style.SizeType = SizeType.Absolute;
                        }

                        if (style.Width != width)
                        {
                            style.Width = width;
                        }
                    }
                }
                finally
                {
                    aligning = false;
                }
            };
            panel.Controls.Add(NewButton("selectAllButton", "Select All", (sender, args) =>
            {
                // Only entries that pass the current search filter of each pane are checked;
                // entries hidden by a search keep their state. Clear Selection below, by contrast,
                // unchecks every entry.
                foreach (MassiveDeleteEntry entry in FilterEntries(true).Concat(FilterEntries(false)))
                {
                    entry.Checked = true;
                }

                RefreshTrees();
                MarkPreviewStale();
            }), 0, 0);
            panel.Controls.Add(NewButton("clearButton", "Clear Selection", (sender, args) =>
            {
                foreach (MassiveDeleteEntry entry in availableEntries)
                {
                    entry.Checked = false;
                }

                RefreshTrees();
                MarkPreviewStale();
            }), 2, 0);
            panel.Controls.Add(NewButton("defaultsButton", "Default Selections", (sender, args) =>
            {
                MassiveDeleteCatalog.ApplyDefaults(availableEntries);
                RefreshTrees();
                MarkPreviewStale();
            }), 4, 0);
            panel.Controls.Add(NewButton("importButton", "Import Selections", OnImportSelections), 6, 0);
            panel.Controls.Add(NewButton("exportButton", "Export Selections", OnExportSelections), 8, 0);
            return panel;
        }

        private Control BuildExecutionActions()
        {
            // The checkbox column takes all spare width. Columns 1 to 6 alternate 8-pixel gaps
            // (odd) with 112-pixel buttons (even), so Preview, Run and Cancel go into columns 2, 4
            // and 6.
            TableLayoutPanel panel = NewPanel(7);
            panel.Name = "executionActions";
            panel.Padding = new Padding(0, 8, 0, 0);
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int index = 1; index < 7; index++)
            {
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, index % 2 == 0 ? 112F : 8F));
            }

            includePinnedCheckBox.Name = "includePinnedCheckBox";
            includePinnedCheckBox.Text = "Include pinned elements";
            includePinnedCheckBox.Dock = DockStyle.Fill;
            includePinnedCheckBox.Margin = Padding.Empty;
            includePinnedCheckBox.CheckedChanged += (sender, args) => MarkPreviewStale();
            panel.Controls.Add(includePinnedCheckBox, 0, 0);
            panel.Controls.Add(NewButton("previewButton", "Preview", OnPreview), 2, 0);

            runButton.Name = "runButton";
            runButton.Text = "Run";
            runButton.Dock = DockStyle.Fill;
            runButton.Margin = Padding.Empty;
            // Run closes the dialog as OK by its DialogResult, unless OnRun resets DialogResult to
            // None to keep the form open.
            runButton.DialogResult = DialogResult.OK;
            runButton.Click += OnRun;
            panel.Controls.Add(runButton, 4, 0);

            // Cancel needs no click handler because its DialogResult alone closes the dialog.
            Button cancel = NewButton("cancelButton", "Cancel", null);
            cancel.DialogResult = DialogResult.Cancel;
            panel.Controls.Add(cancel, 6, 0);

            // Enter goes through the same Run button, so it meets the same checks in OnRun.
            AcceptButton = runButton;
            CancelButton = cancel;
            return panel;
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
        /// A null action is allowed for buttons that work only through their DialogResult.
        /// </summary>
        private static Button NewButton(string name, string text, System.EventHandler action)
        {
            Button button = new Button
            {
                Name = name,
                Text = text,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };

            if (action != null)
            {
                button.Click += action;
            }

            return button;
        }

        /// <summary>
        /// Pins the footer to the bottom at full width, then sizes the grid so the right margin
        /// equals the left one and the gap above the footer equals the top margin. With margin 28,
        /// client 960x640 and a 24-pixel footer, the grid is 904 by 640-24-28-28 = 560.
        /// </summary>
        private void AlignMasterGrid()
        {
            // Returns early when the grid has not been created yet.
            if (masterGrid == null)
            {
                return;
            }

            if (versionFooter != null)
            {
                Rectangle footerBounds = new Rectangle(0, System.Math.Max(0, ClientSize.Height - versionFooter.Height), ClientSize.Width, versionFooter.Height);
                if (versionFooter.Bounds != footerBounds)
                {
                    versionFooter.Bounds = footerBounds;
                }
            }

            int margin = masterGrid.Left;
            int bottom = versionFooter == null ? ClientSize.Height : versionFooter.Top;
            Size bounds = new Size(
                System.Math.Max(0, ClientSize.Width - 2 * margin),
                System.Math.Max(0, bottom - margin - masterGrid.Top));
            if (masterGrid.Size != bounds)
            {
                masterGrid.Size = bounds;
            }
        }

        /// <summary>
        /// The search text is trimmed and matched case-insensitively as a substring of either Name
        /// or Group; an empty search matches every entry of the requested kind. The text is read
        /// when this is called, but the Where runs each time the result is enumerated.
        /// </summary>
        private IEnumerable<MassiveDeleteEntry> FilterEntries(bool model)
        {
            string search = (model ? modelSearch : nonModelSearch).Text.Trim();
            return availableEntries.Where(entry =>
                entry.IsModel == model &&
                (search.Length == 0 ||
                 entry.Name.IndexOf(search, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                 entry.Group.IndexOf(search, System.StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private void RefreshTrees()
        {
            modelTree.SetEntries(FilterEntries(true));
            nonModelTree.SetEntries(FilterEntries(false));
        }

        /// <summary>
        /// A null saved object gives Entire model, pinned unchecked and the catalog defaults; any
        /// scope other than ActiveView or CurrentSelection maps to index 0.
        /// </summary>
        private void ApplySavedOptions(MassiveDeleteOptions saved)
        {
            scopeComboBox.SelectedIndex = saved != null && saved.Scope == MassiveDeleteScope.ActiveView
                ? 1
                : saved != null && saved.Scope == MassiveDeleteScope.CurrentSelection ? 2 : 0;
            includePinnedCheckBox.Checked = saved != null && saved.IncludePinnedElements;

            // The defaults apply only when there are no saved options or they carry no explicit
            // selection.
            if (saved != null && saved.HasExplicitSelection)
            {
                MassiveDeleteCatalog.ApplySelection(availableEntries, saved.SelectionKeys);
            }
            else
            {
                MassiveDeleteCatalog.ApplyDefaults(availableEntries);
            }

            RefreshTrees();
            // A restored dialog always starts with a stale preview, so Run stays disabled until
            // the user previews.
            MarkPreviewStale();
        }

        /// <summary>
        /// The options object is filled even when this returns false. HasExplicitSelection is
        /// always true here, so options saved from this dialog bring back this exact set next time.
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

            List<MassiveDeleteEntry> checkedEntries = availableEntries.Where(entry => entry.Checked).ToList();
            options.SelectionKeys.AddRange(checkedEntries.Select(entry => entry.Key));
            // Category ids are de-duplicated by their numeric value, and the first entry in each
            // group supplies the ElementId; two checked entries whose category value is 42 add
            // only one id.
            options.CategoryIds.AddRange(checkedEntries
                .GroupBy(entry => MassiveDeleteCommand.GetElementIdValue(entry.CategoryId))
                .Select(group => group.First().CategoryId));

            // The empty check comes after filling, so callers must rely on the return value and
            // not on the contents of options.
            if (checkedEntries.Count == 0)
            {
                ZalnetraUi.ShowMessage(
                    this,
                    "Massive Delete",
                    "Selection Required",
                    "Select at least one existing category or file.",
                    MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        private void OnPreview(object sender, System.EventArgs args)
        {
            MassiveDeleteOptions options;
            if (!TryBuildOptions(out options))
            {
                return;
            }

            // A successful preview makes the current settings the ones Run will accept, until any
            // later change calls MarkPreviewStale.
            MassiveDeletePreview preview = MassiveDeleteCommand.PreviewElements(doc, uidoc, options);
            previewCount = preview.TotalCount;
            previewIsCurrent = true;
            // Run is enabled only when the preview found at least one element.
            runButton.Enabled = previewCount > 0;

            // The split is worked out from the catalog: model entries' element ids that appear in
            // the preview set are counted as model, and the rest of the total is counted as
            // non-model. A preview of 10 with 7 such matches shows "Model: 7; Non-model: 3".
            HashSet<long> ids = new HashSet<long>(preview.ElementIds.Select(id => MassiveDeleteCommand.GetElementIdValue(id)));
            List<MassiveDeleteEntry> model = availableEntries.Where(entry => entry.IsModel).ToList();
            int modelCount = model.SelectMany(entry => entry.ElementIds).Count(id => ids.Contains(MassiveDeleteCommand.GetElementIdValue(id)));
            int nonModelCount = previewCount - modelCount;
            previewLabel.Text = "Preview: " + previewCount + " elements match." + System.Environment.NewLine +
                                "Model: " + modelCount + "; Non-model: " + nonModelCount + ". Dependent elements may also be deleted.";
        }

        /// <summary>
        /// The selection is checked again before the preview state, and each failure sets
        /// DialogResult to None so the OK from the button does not close the form. Options is
        /// assigned only when both checks pass.
        /// </summary>
        private void OnRun(object sender, System.EventArgs args)
        {
            MassiveDeleteOptions options;
            if (!TryBuildOptions(out options))
            {
                DialogResult = DialogResult.None;
                return;
            }

            if (!previewIsCurrent || previewCount <= 0)
            {
                ZalnetraUi.ShowMessage(this, "Massive Delete", "Preview Required", "Preview the current selections before running Massive Delete.", MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            Options = options;
        }

        /// <summary>
        /// Called after every change that could alter what would be deleted; it clears the count,
        /// disables Run and restores the default note.
        /// </summary>
        private void MarkPreviewStale()
        {
            previewIsCurrent = false;
            previewCount = 0;
            runButton.Enabled = false;
            previewLabel.Text = "Preview required before deletion.";
        }

        /// <summary>
        /// A cancelled file dialog changes nothing. Otherwise the keys from the file replace the
        /// selection through ApplySelection, and the count it returns is reported as keys absent
        /// from this model.
        /// </summary>
        private void OnImportSelections(object sender, System.EventArgs args)
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "Massive Delete selections (*.json)|*.json",
                CheckFileExists = true,
                Multiselect = false,
                Title = "Import Selections"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    List<string> keys = MassiveDeleteSelectionFile.Read(dialog.FileName);
                    int missing = MassiveDeleteCatalog.ApplySelection(availableEntries, keys);
                    RefreshTrees();
                    MarkPreviewStale();
                    // This replaces the text MarkPreviewStale just set, keeping its "Preview
                    // required" line after the import summary.
                    previewLabel.Text = "Imported: " + availableEntries.Count(entry => entry.Checked) +
                        " selections; absent from this model: " + missing + "." + System.Environment.NewLine +
                        "Preview required before deletion.";
                }
                catch (System.Exception exception)
                {
                    // Errors from reading or applying the file are shown as a warning with the
                    // exception message instead of propagating out of the click handler.
                    ZalnetraUi.ShowMessage(this, "Massive Delete", "Import Failed", exception.Message, MessageBoxIcon.Warning);
                }
            }
        }

        private void OnExportSelections(object sender, System.EventArgs args)
        {
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "Massive Delete selections (*.json)|*.json",
                AddExtension = true,
                DefaultExt = "json",
                FileName = "Massive Delete Selections.json",
                OverwritePrompt = true,
                Title = "Export Selections"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    // Every checked entry is exported, including entries hidden by the current
                    // search filters.
                    List<string> keys = availableEntries.Where(entry => entry.Checked).Select(entry => entry.Key).ToList();
                    MassiveDeleteSelectionFile.Write(dialog.FileName, keys);
                    ZalnetraUi.ShowMessage(this, "Massive Delete", "Selections Exported", "Exported " + keys.Count + " selections.", MessageBoxIcon.Information);
                }
                catch (System.Exception exception)
                {
                    ZalnetraUi.ShowMessage(this, "Massive Delete", "Export Failed", exception.Message, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
