/*
 * Builds and edits a grouped filter expression over a captured selection, previewing the Original,
 * Matching and Excluded counts locally through FilterEngine.Evaluate after each change. Anything
 * that needs the document (refresh, apply, number parsing) is sent as a FilterSelectionRequest
 * through RequestRaised, and the host reports back through BeginRequest, CompleteRequest,
 * CompleteParsedCondition, CompleteApply, MarkStale or ReplaceSnapshot. The model is root (AND),
 * holding categoryScope (OR) with one AND branch per checked category plus any global conditions
 * added directly under root; each branch starts with a locked category condition. After each
 * structural change the tree view is rebuilt from this model, with every TreeNode.Tag pointing at
 * its FilterNode, and the editor controls below are then reloaded from whichever node is selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ZENTANOR.FilterSelectionPlus.Core;
using ZENTANOR.FilterSelectionPlus.Revit;
using Rocks.ArrayFamilyByPath;

namespace ZENTANOR.FilterSelectionPlus.UI
{
    // The Revit thread owns document access. This form only raises requests and waits for the foreground result.
    internal sealed class FilterSelectionPlusForm : Form
    {
        /// <summary>
        /// Each item is a CategoryDescriptor from the snapshot; the set of checked items decides
        /// which branches exist under categoryScope.
        /// </summary>
        private readonly ZalnetraCheckedListBox categories = new ZalnetraCheckedListBox();
        /// <summary>
        /// Mirrors root; each node's Tag is the FilterNode it shows, which FindTreeNode and
        /// SelectedGroup rely on to map the selection back to the model.
        /// </summary>
        private readonly TreeView expressionTree = new TreeView();
        private readonly ComboBox parameterBox = new ComboBox();
        private readonly ComboBox operatorBox = new ComboBox();
        private readonly TextBox firstValue = new TextBox();
        private readonly TextBox secondValue = new TextBox();
        /// <summary>
        /// Drop-down of distinct captured values, used instead of typed text for Equals and
        /// NotEquals; it shares the value row with firstValue and valueHint, and RefreshValueEditor
        /// toggles which one is visible.
        /// </summary>
        private readonly ComboBox choiceValue = new ComboBox();
        private readonly RadioButton commonOnly = new RadioButton();
        private readonly RadioButton availableToSome = new RadioButton();
        private readonly RadioButton instanceParameters = new RadioButton();
        private readonly RadioButton typeParameters = new RadioButton();
        private readonly RadioButton andButton = new RadioButton();
        private readonly RadioButton orButton = new RadioButton();
        private readonly Button addCondition = new Button();
        private readonly Button cancelEdit = new Button();
        private readonly Button addGroup = new Button();
        private readonly Button remove = new Button();
        private readonly Button apply = new Button();
        private readonly Button refresh = new Button();
        private readonly Label originalCount = new Label();
        private readonly Label matchingCount = new Label();
        private readonly Label excludedCount = new Label();
        private readonly Label status = new Label();
        private readonly Label valueHint = new Label();
        /// <summary>
        /// Top-level AND group; after construction, ReplaceSnapshot, RestoreEditorState and
        /// ResetConditions it holds categoryScope first, followed by any global conditions.
        /// </summary>
        private readonly FilterGroup root = new FilterGroup { Logic = FilterLogic.And };
        /// <summary>
        /// Combines the per-category branches with OR logic; its logic is never edited because
        /// RefreshEditor and ChangeSelectedLogic treat it as structural.
        /// </summary>
        private readonly FilterGroup categoryScope = new FilterGroup { Logic = FilterLogic.Or };
        /// <summary>
        /// Maps a category id to its branch; the same group instances are children of
        /// categoryScope, so every add or remove touches both collections.
        /// </summary>
        private readonly Dictionary<long, FilterGroup> categoryBranches = new Dictionary<long, FilterGroup>();
        /// <summary>
        /// Set by MarkStale and cleared only by ReplaceSnapshot; while set, UpdateCounts keeps
        /// Apply disabled.
        /// </summary>
        private bool stale;
        /// <summary>
        /// True while a request is in flight; Raise ignores new requests and most edit buttons are
        /// disabled while it is set.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Suppresses the ItemCheck handler while check states are changed in code, so one
        /// SyncCategoryBranches runs afterwards instead of one per item.
        /// </summary>
        private bool rebuildingCategories;
        /// <summary>
        /// Group to receive a number condition whose text has been sent for parsing; read and
        /// cleared by CompleteParsedCondition.
        /// </summary>
        private FilterGroup pendingConditionGroup;
        /// <summary>
        /// The selected unlocked parameter condition being edited; when null, the editor's button
        /// adds a new condition instead of replacing one.
        /// </summary>
        private FilterCondition editingCondition;
        /// <summary>
        /// Condition that a pending parsed condition will replace, or null when it will be
        /// appended; cleared together with pendingConditionGroup.
        /// </summary>
        private FilterCondition pendingConditionTarget;
        /// <summary>
        /// While true, the scope and catalog radio handlers do not rebuild the catalog, and
        /// RefreshParameterCatalog keeps the edited condition's parameter selected.
        /// </summary>
        private bool loadingEditor;
        /// <summary>
        /// Re-entrancy guard: AlignEditActions changes column widths, which raises the panel's
        /// Layout event, which calls UpdateEditActions again.
        /// </summary>
        private bool aligningEditActions;
        private TableLayoutPanel editActions;
        private TableLayoutPanel masterGrid;

        /// <summary>
        /// Only raised through Raise, so a request is dropped while busy or after disposal.
        /// </summary>
        public event EventHandler<FilterSelectionRequest> RequestRaised;
        public SelectionSnapshot Snapshot { get; private set; }

        public FilterSelectionPlusForm(SelectionSnapshot snapshot)
        {
            Name = "FilterSelectionPlusForm";
            ClientSize = new Size(1120, 700);
            MinimumSize = new Size(900, 620);
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Filter Selection+");
            root.Children.Add(categoryScope);
            BuildLayout();
            // Runs after BuildLayout because it fills the category list and reads controls that
            // BuildLayout configures.
            ReplaceSnapshot(snapshot);
            ZalnetraUi.ApplyFonts(this);
            ApplyLocalPalette();
            // Keeps masterGrid inset by the same margin on every side as the form resizes.
            Layout += delegate { AlignMasterGrid(); };
        }

        public void ReplaceSnapshot(SelectionSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            Snapshot = snapshot;
            stale = false;
            // Re-enables the panels in case a request was in flight when the new capture arrived.
            SetBusy(false);
            pendingConditionGroup = null;
            pendingConditionTarget = null;
            status.Text = "Captured selection is current. Cancel closes without changing Revit selection.";
            status.ForeColor = ZalnetraUi.TextMuted;
            // Every captured category starts checked, and the ItemCheck handler is muted while the
            // list is refilled.
            rebuildingCategories = true;
            categories.Items.Clear();
            foreach (CategoryDescriptor category in Snapshot.Categories)
            {
                int index = categories.Items.Add(category);
                categories.SetItemChecked(index, true);
            }
            rebuildingCategories = false;
            // Discards all branches and global conditions from the previous capture;
            // SyncCategoryBranches then creates a fresh branch for each checked category, so a
            // capture with three categories yields three branches, each holding only its locked
            // category condition.
            categoryBranches.Clear();
            categoryScope.Children.Clear();
            root.Children.Clear();
            root.Children.Add(categoryScope);
            SyncCategoryBranches();
            UpdateCounts();
            // Apply is not enabled here; UpdateCounts decides it from busy, stale and the branch
            // count.
            refresh.Enabled = true;
        }

        public FilterEditorState CaptureEditorState()
        {
            // Saves the scope radios and clones of the conditions, so editing after the capture
            // does not alter the saved state.
            FilterEditorState state = new FilterEditorState
            {
                ParameterScope = typeParameters.Checked
                    ? ParameterScope.Type
                    : ParameterScope.Instance,
                AvailableToSome = availableToSome.Checked
            };
            // Every child of root except categoryScope is a global condition or group.
            foreach (FilterNode child in root.Children.Where(child => !ReferenceEquals(
                child, categoryScope)))
            {
                state.GlobalConditions.Children.Add(child.Clone());
            }
            // Only checked categories have branches, so the saved keys also record which
            // categories were checked.
            foreach (KeyValuePair<long, FilterGroup> branch in categoryBranches)
            {
                state.CategoryBranches.Add(branch.Key, (FilterGroup)branch.Value.Clone());
            }
            return state;
        }

        public void RestoreEditorState(FilterEditorState state)
        {
            // A null state leaves the current editor untouched.
            if (state == null) return;
            root.Children.Clear();
            root.Children.Add(categoryScope);
            categoryScope.Children.Clear();
            categoryBranches.Clear();
            rebuildingCategories = true;
            try
            {
                // A category is checked only if the saved state has a branch for its id; saved
                // branches for categories absent from the current list are ignored.
                for (int index = 0; index < categories.Items.Count; index++)
                {
                    CategoryDescriptor category = (CategoryDescriptor)categories.Items[index];
                    FilterGroup branch;
                    bool enabled = state.CategoryBranches.TryGetValue(category.Id, out branch);
                    categories.SetItemChecked(index, enabled);
                    if (!enabled) continue;
                    // Cloned again so the saved state stays reusable for a later restore.
                    FilterGroup clone = (FilterGroup)branch.Clone();
                    categoryBranches.Add(category.Id, clone);
                    categoryScope.Children.Add(clone);
                }
            }
            finally { rebuildingCategories = false; }
            // Global conditions are appended after categoryScope, reproducing the order that
            // CaptureEditorState read.
            foreach (FilterNode child in state.GlobalConditions.Children)
            {
                root.Children.Add(child.Clone());
            }
            // Radio changes here would each rebuild the catalog through their handlers;
            // loadingEditor defers that to the single RefreshEditor below.
            loadingEditor = true;
            try
            {
                typeParameters.Checked = state.ParameterScope == ParameterScope.Type;
                instanceParameters.Checked = !typeParameters.Checked;
                availableToSome.Checked = state.AvailableToSome;
                commonOnly.Checked = !state.AvailableToSome;
            }
            finally { loadingEditor = false; }
            RebuildTree(null);
            RefreshEditor();
            UpdateCounts();
            status.Text = "Previous conditions restored for this selection.";
        }

        public void MarkStale(string message)
        {
            // The captured data no longer matches the document; only Refresh stays available, and
            // UpdateCounts keeps Apply off until ReplaceSnapshot clears the flag.
            stale = true;
            SetBusy(false);
            // A number condition waiting for parsing is dropped, because its target belongs to the
            // outdated capture.
            pendingConditionGroup = null;
            pendingConditionTarget = null;
            status.Text = message;
            status.ForeColor = ZalnetraUi.Danger;
            apply.Enabled = false;
            refresh.Enabled = true;
        }

        public void BeginRequest()
        {
            // SetBusy disables the category and expression panels; the footer buttons are switched
            // off separately, leaving Cancel usable.
            SetBusy(true);
            apply.Enabled = false;
            refresh.Enabled = false;
            addCondition.Enabled = false;
        }

        public void CompleteRequest(string message, bool error)
        {
            SetBusy(false);
            // Any pending number condition is discarded, so an error reported here never commits
            // it.
            pendingConditionGroup = null;
            pendingConditionTarget = null;
            status.Text = message ?? string.Empty;
            status.ForeColor = error ? ZalnetraUi.Danger : ZalnetraUi.TextMuted;
            refresh.Enabled = true;
            // Re-reads the selection so button states reflect the cleared busy flag.
            RefreshEditor();
            UpdateCounts();
        }

        public void CompleteParsedCondition(FilterCondition condition, string error)
        {
            SetBusy(false);
            refresh.Enabled = true;
            // A null condition means parsing failed; the error is shown and pending state is
            // cleared through CompleteRequest.
            if (condition == null)
            {
                CompleteRequest(error, true);
                return;
            }
            // Falls back to the current selection when no group was recorded before the parse.
            FilterGroup target = pendingConditionGroup ?? SelectedGroup();
            // A non-null previous means this result replaces an edited condition rather than
            // adding one.
            FilterCondition previous = pendingConditionTarget;
            pendingConditionGroup = null;
            pendingConditionTarget = null;
            // CommitCondition fails when the target group is no longer reachable from root or the
            // previous condition is no longer among its children.
            if (!CommitCondition(target, previous, condition))
            {
                CompleteRequest("The condition changed before it could be saved. Select it again.", true);
                return;
            }
            status.Text = previous == null
                ? "Condition added. Preview updated from the captured selection."
                : "Condition updated. Preview updated from the captured selection.";
            status.ForeColor = ZalnetraUi.TextMuted;
            RefreshEditor();
            UpdateCounts();
        }

        public void CompleteApply(int count)
        {
            // Clears the flag directly rather than through SetBusy, since the form is about to
            // close.
            busy = false;
            status.Text = "Revit selection replaced with " + count + " matching element(s).";
            status.ForeColor = ZalnetraUi.Positive;
            // Posted through BeginInvoke so Close runs after this call returns to the message
            // loop.
            BeginInvoke(new MethodInvoker(delegate { Close(); }));
        }

        private void BuildLayout()
        {
            // The 28-pixel location and a size of the client area minus 56 in each direction give
            // an equal margin; AlignMasterGrid keeps that margin on resize.
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Name = "masterGrid",
                Location = new Point(28, 28),
                Size = new Size(1064, 644),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                    | AnchorStyles.Left | AnchorStyles.Right,
                ColumnCount = 3,
                RowCount = 4,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // Rows: counts, the two main panels, status, then footer; the counts, status and
            // footer rows span all three columns.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 288)); // captured categories
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 16));  // gutter
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));  // expression editor
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            grid.Controls.Add(BuildCounts(), 0, 0);
            // Looks up the control just added at (0, 0) so it can span the full width.
            grid.SetColumnSpan(grid.GetControlFromPosition(0, 0), 3);
            grid.Controls.Add(BuildCategoryPanel(), 0, 1);
            grid.Controls.Add(BuildExpressionPanel(), 2, 1);
            status.Name = "status";
            status.Dock = DockStyle.Fill;
            status.TextAlign = ContentAlignment.MiddleLeft;
            status.AutoEllipsis = true;
            status.Margin = Padding.Empty;
            ZalnetraUi.StyleNote(status);
            grid.Controls.Add(status, 0, 2);
            grid.SetColumnSpan(status, 3);
            grid.Controls.Add(BuildFooter(), 0, 3);
            grid.SetColumnSpan(grid.GetControlFromPosition(0, 3), 3);
            Controls.Add(grid);
            masterGrid = grid;
        }

        private void AlignMasterGrid()
        {
            if (masterGrid == null) return;
            // The left offset is reused as the right and bottom margin; with client size 1200 by
            // 800 and Left and Top of 28, the grid becomes 1144 by 744.
            int edge = masterGrid.Left;
            int width = Math.Max(0, ClientSize.Width - edge * 2);
            int height = Math.Max(0, ClientSize.Height - masterGrid.Top - edge);
            Size size = new Size(width, height);
            // Assigning only on change avoids re-raising layout from inside the form's own Layout
            // handler.
            if (masterGrid.Size != size) masterGrid.Size = size;
        }

        private Control BuildCounts()
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty
            };
            // Three equal columns for the left, centred and right aligned count labels.
            for (int i = 0; i < 3; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            ConfigureCount(originalCount, "Original", ContentAlignment.MiddleLeft);
            ConfigureCount(matchingCount, "Matching", ContentAlignment.MiddleCenter);
            ConfigureCount(excludedCount, "Excluded", ContentAlignment.MiddleRight);
            grid.Controls.Add(originalCount, 0, 0);
            grid.Controls.Add(matchingCount, 1, 0);
            grid.Controls.Add(excludedCount, 2, 0);
            return grid;
        }

        private static void ConfigureCount(Label label, string name, ContentAlignment alignment)
        {
            // "Original" becomes the name "originalCount"; the text is filled in later by
            // UpdateCounts.
            label.Name = name.ToLowerInvariant() + "Count";
            label.Tag = name;
            label.Dock = DockStyle.Fill;
            label.TextAlign = alignment;
            label.Margin = Padding.Empty;
        }

        private Control BuildCategoryPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Name = "categoryPanel",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty
            };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            Label title = new Label
            {
                Text = "CATEGORIES IN CAPTURED SELECTION",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
            ZalnetraUi.StyleSectionTitle(title);
            categories.Name = "categories";
            categories.Dock = DockStyle.Fill;
            categories.CheckOnClick = false;
            categories.IntegralHeight = false;
            categories.HorizontalScrollbar = true;
            categories.Margin = Padding.Empty;
            // ItemCheck is raised before the check state changes, so the sync is posted with
            // BeginInvoke to read CheckedItems after the change has taken effect.
            categories.ItemCheck += delegate
            {
                if (!rebuildingCategories && IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        // The form may have closed between posting and running the delegate.
                        if (!IsDisposed && !Disposing) SyncCategoryBranches();
                    }));
                }
            };
            // Two equal columns with an 8-pixel gutter column between them, so the buttons go to
            // columns 0 and 2.
            TableLayoutPanel actions = EqualActions(2);
            Button all = NewButton("selectAll", "Select All");
            Button clear = NewButton("clear", "Clear");
            all.Click += delegate { SetAllCategories(true); };
            clear.Click += delegate { SetAllCategories(false); };
            actions.Controls.Add(all, 0, 0);
            actions.Controls.Add(clear, 2, 0);
            panel.Controls.Add(title, 0, 0);
            panel.Controls.Add(categories, 0, 1);
            panel.Controls.Add(actions, 0, 2);
            return panel;
        }

        private Control BuildExpressionPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Name = "expressionPanel",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 8,
                Margin = Padding.Empty
            };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            Label title = new Label
            {
                Text = "GROUPED FILTER EXPRESSION",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
            ZalnetraUi.StyleSectionTitle(title);
            expressionTree.Name = "expressionTree";
            expressionTree.Dock = DockStyle.Fill;
            expressionTree.HideSelection = false;
            expressionTree.FullRowSelect = true;
            expressionTree.ShowLines = true;
            expressionTree.Margin = Padding.Empty;
            // Any selection change, including the one RebuildTree makes, reloads the AND/OR
            // buttons, the parameter catalog and the condition editor.
            expressionTree.AfterSelect += delegate { RefreshEditor(); };
            panel.Controls.Add(title, 0, 0);
            panel.Controls.Add(expressionTree, 0, 1);
            panel.Controls.Add(BuildGroupControls(), 0, 2);
            panel.Controls.Add(BuildParameterScopes(), 0, 3);
            panel.Controls.Add(BuildCatalogControls(), 0, 4);
            panel.Controls.Add(BuildConditionRow(), 0, 5);
            panel.Controls.Add(BuildValueRow(), 0, 6);
            panel.Controls.Add(BuildEditActions(), 0, 7);
            return panel;
        }

        private Control BuildGroupControls()
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 8, 0, 0)
            };
            // Columns: AND, OR, a spacer, then + Group and Remove sharing the remaining width with
            // an 8-pixel gap.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 16));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            andButton.Name = "andSegment";
            andButton.Text = "AND";
            andButton.Appearance = Appearance.Button;
            andButton.Dock = DockStyle.Fill;
            andButton.TextAlign = ContentAlignment.MiddleCenter;
            andButton.Margin = Padding.Empty;
            orButton.Name = "orSegment";
            orButton.Text = "OR";
            orButton.Appearance = Appearance.Button;
            orButton.Dock = DockStyle.Fill;
            orButton.TextAlign = ContentAlignment.MiddleCenter;
            orButton.Margin = Padding.Empty;
            // Both radios share one parent, so toggling raises CheckedChanged on each;
            // ChangeSelectedLogic reads only orButton, so both calls write the same logic.
            andButton.CheckedChanged += ChangeSelectedLogic;
            orButton.CheckedChanged += ChangeSelectedLogic;
            addGroup.Name = "addGroup";
            addGroup.Text = "+ Group";
            addGroup.Dock = DockStyle.Fill;
            addGroup.Margin = Padding.Empty;
            addGroup.Click += delegate { AddNestedGroup(); };
            remove.Name = "remove";
            remove.Text = "Remove";
            remove.Dock = DockStyle.Fill;
            remove.Margin = Padding.Empty;
            remove.Click += delegate { RemoveSelectedNode(); };
            grid.Controls.Add(andButton, 0, 0);
            grid.Controls.Add(orButton, 1, 0);
            grid.Controls.Add(addGroup, 3, 0);
            grid.Controls.Add(remove, 5, 0);
            return grid;
        }

        private Control BuildCatalogControls()
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 8, 0, 0)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            commonOnly.Name = "commonOnly";
            commonOnly.Text = "Common to all";
            commonOnly.Checked = true;
            commonOnly.Dock = DockStyle.Fill;
            commonOnly.Margin = Padding.Empty;
            availableToSome.Name = "availableToSome";
            availableToSome.Text = "Available to some";
            availableToSome.Dock = DockStyle.Fill;
            availableToSome.Margin = Padding.Empty;
            // Switching between Common and Available rebuilds the parameter list unless the editor
            // is being loaded in code.
            commonOnly.CheckedChanged += delegate { if (!loadingEditor) RefreshParameterCatalog(); };
            availableToSome.CheckedChanged += delegate { if (!loadingEditor) RefreshParameterCatalog(); };
            grid.Controls.Add(commonOnly, 0, 0);
            grid.Controls.Add(availableToSome, 1, 0);
            return grid;
        }

        private Control BuildParameterScopes()
        {
            TableLayoutPanel grid = EqualActions(2);
            grid.Name = "parameterScopes";
            instanceParameters.Name = "instanceParameters";
            instanceParameters.Text = "Instance Parameters";
            typeParameters.Name = "typeParameters";
            typeParameters.Text = "Type Parameters";
            instanceParameters.Checked = true;
            // The instance and type radios are mutually exclusive within their panel and behave as
            // a two-segment toggle.
            foreach (RadioButton button in new[] { instanceParameters, typeParameters })
            {
                button.Appearance = Appearance.Button;
                button.Dock = DockStyle.Fill;
                button.TextAlign = ContentAlignment.MiddleCenter;
                button.Margin = Padding.Empty;
                button.CheckedChanged += delegate { if (!loadingEditor) RefreshParameterCatalog(); };
            }
            grid.Controls.Add(instanceParameters, 0, 0);
            grid.Controls.Add(typeParameters, 2, 0);
            return grid;
        }

        private Control BuildConditionRow()
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 8, 0, 0)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            parameterBox.Name = "parameterBox";
            parameterBox.DropDownStyle = ComboBoxStyle.DropDownList;
            parameterBox.Dock = DockStyle.Fill;
            parameterBox.Margin = Padding.Empty;
            // Choosing a parameter refills the operators, selecting the first operator refills the
            // captured choices, and each step ends in RefreshValueEditor.
            parameterBox.SelectedIndexChanged += delegate { RefreshOperators(); };
            operatorBox.Name = "operatorBox";
            operatorBox.DropDownStyle = ComboBoxStyle.DropDownList;
            operatorBox.Dock = DockStyle.Fill;
            operatorBox.Margin = Padding.Empty;
            operatorBox.SelectedIndexChanged += delegate { RefreshChoices(); };
            grid.Controls.Add(parameterBox, 0, 0);
            grid.Controls.Add(operatorBox, 2, 0);
            return grid;
        }

        private Control BuildValueRow()
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 8, 0, 0)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            firstValue.Name = "firstValue";
            firstValue.Dock = DockStyle.Fill;
            firstValue.Margin = Padding.Empty;
            secondValue.Name = "secondValue";
            secondValue.Dock = DockStyle.Fill;
            secondValue.Margin = Padding.Empty;
            choiceValue.Name = "choiceValue";
            choiceValue.DropDownStyle = ComboBoxStyle.DropDownList;
            choiceValue.Dock = DockStyle.Fill;
            choiceValue.Margin = Padding.Empty;
            choiceValue.SelectedIndexChanged += delegate { RefreshValueEditor(); };
            valueHint.Name = "valueHint";
            valueHint.Text = "No value required";
            valueHint.Dock = DockStyle.Fill;
            valueHint.TextAlign = ContentAlignment.MiddleLeft;
            valueHint.Margin = Padding.Empty;
            ZalnetraUi.StyleNote(valueHint);
            // firstValue, choiceValue and valueHint all start in cell (0, 0), with the latter two
            // spanning all columns; RefreshValueEditor makes the fitting one visible.
            grid.Controls.Add(firstValue, 0, 0);
            grid.Controls.Add(secondValue, 2, 0);
            grid.Controls.Add(choiceValue, 0, 0);
            grid.SetColumnSpan(choiceValue, 3);
            grid.Controls.Add(valueHint, 0, 0);
            grid.SetColumnSpan(valueHint, 3);
            return grid;
        }

        private Control BuildEditActions()
        {
            TableLayoutPanel grid = EqualActions(3);
            grid.Name = "editActions";
            editActions = grid;
            // Column widths are recomputed on every layout pass, because the number of visible
            // buttons depends on whether a condition is being edited.
            grid.Layout += delegate { UpdateEditActions(); };
            addCondition.Name = "addCondition";
            addCondition.Text = "+ Condition";
            addCondition.Dock = DockStyle.Fill;
            addCondition.Margin = Padding.Empty;
            addCondition.Click += delegate { AddConditionFromEditor(); };
            Button reset = NewButton("clearExpression", "Reset Conditions");
            reset.Click += delegate { ResetConditions(); };
            cancelEdit.Name = "cancelEdit";
            cancelEdit.Text = "Cancel Edit";
            cancelEdit.Dock = DockStyle.Fill;
            cancelEdit.Margin = Padding.Empty;
            // Selecting the owning group leaves edit mode without touching the model, so any
            // unsaved values in the editor are discarded.
            cancelEdit.Click += delegate { RebuildTree(SelectedGroup()); };
            // Reset, Cancel Edit and the add/save button go to columns 0, 2 and 4 of the five
            // columns that EqualActions(3) creates.
            grid.Controls.Add(reset, 0, 0);
            grid.Controls.Add(cancelEdit, 2, 0);
            grid.Controls.Add(addCondition, 4, 0);
            return grid;
        }

        private Control BuildFooter()
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Name = "footerActions",
                Dock = DockStyle.Fill,
                ColumnCount = 7,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 8, 0, 0)
            };
            // Refresh sits on the left, a stretching spacer pushes Cancel and Apply to the right,
            // and 8-pixel columns separate the buttons.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            refresh.Name = "refresh";
            refresh.Text = "Refresh Capture";
            refresh.Dock = DockStyle.Fill;
            refresh.Margin = Padding.Empty;
            refresh.Click += delegate { Raise(new FilterSelectionRequest { Kind = FilterSelectionRequestKind.Refresh }); };
            Button cancel = NewButton("cancel", "Cancel");
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Click += delegate { Close(); };
            apply.Name = "apply";
            apply.Text = "Apply";
            apply.Dock = DockStyle.Fill;
            apply.Margin = Padding.Empty;
            apply.Click += delegate
            {
                // Sends a clone of root, so the request carries its own expression object separate
                // from the one still being edited.
                Raise(new FilterSelectionRequest
                {
                    Kind = FilterSelectionRequestKind.Apply,
                    Snapshot = Snapshot,
                    Expression = root.Clone()
                });
            };
            grid.Controls.Add(refresh, 0, 0);
            grid.Controls.Add(cancel, 4, 0);
            grid.Controls.Add(apply, 6, 0);
            // Escape triggers Cancel and Enter triggers Apply whenever Apply is enabled.
            CancelButton = cancel;
            AcceptButton = apply;
            return grid;
        }

        private static TableLayoutPanel EqualActions(int count)
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = count * 2 - 1,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 8, 0, 0)
            };
            for (int i = 0; i < count; i++)
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / count));
                if (i < count - 1) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            }
            return grid;
        }

        private static Button NewButton(string name, string text)
        {
            return new Button { Name = name, Text = text, Dock = DockStyle.Fill, Margin = Padding.Empty };
        }

        private void SetAllCategories(bool value)
        {
            // Mutes the per-item handler so all check changes collapse into one sync.
            rebuildingCategories = true;
            for (int i = 0; i < categories.Items.Count; i++) categories.SetItemChecked(i, value);
            rebuildingCategories = false;
            SyncCategoryBranches();
        }

        private void SyncCategoryBranches()
        {
            // Read after the check change has been applied, either directly here or through the
            // deferred ItemCheck delegate.
            HashSet<long> checkedIds = new HashSet<long>(categories.CheckedItems.Cast<CategoryDescriptor>().Select(c => c.Id));
            // Copied with ToList because entries are removed from the dictionary inside the loop;
            // unchecking a category discards its branch together with any conditions the user
            // added to it.
            foreach (long id in categoryBranches.Keys.Where(id => !checkedIds.Contains(id)).ToList())
            {
                categoryScope.Children.Remove(categoryBranches[id]);
                categoryBranches.Remove(id);
            }
            // Newly checked categories get a branch appended in snapshot order; existing branches
            // keep their conditions.
            foreach (CategoryDescriptor category in Snapshot.Categories.Where(c => checkedIds.Contains(c.Id)))
            {
                if (categoryBranches.ContainsKey(category.Id)) continue;
                FilterGroup branch = new FilterGroup { Logic = FilterLogic.And };
                // The locked condition ties the branch to its category and cannot be removed or
                // edited through the editor.
                branch.Children.Add(new FilterCondition
                {
                    FieldKind = FilterFieldKind.Category,
                    CategoryId = category.Id,
                    FieldLabel = category.Name,
                    Operator = FilterOperator.Equals,
                    Locked = true
                });
                categoryBranches[category.Id] = branch;
                categoryScope.Children.Add(branch);
            }
            // Passing null selects the first branch, or root when there is none.
            RebuildTree(null);
            UpdateCounts();
            RefreshEditor();
        }

        private void ResetConditions()
        {
            // Drops every global condition; only categoryScope stays under root.
            root.Children.Clear();
            root.Children.Add(categoryScope);
            foreach (FilterGroup branch in categoryBranches.Values)
            {
                // SyncCategoryBranches puts a category condition into every branch it creates;
                // each branch is cut back to that condition and its logic reset to AND.
                FilterCondition locked = branch.Children.OfType<FilterCondition>().First(item => item.FieldKind == FilterFieldKind.Category);
                branch.Children.Clear();
                branch.Children.Add(locked);
                branch.Logic = FilterLogic.And;
            }
            RebuildTree(categoryBranches.Values.FirstOrDefault());
            UpdateCounts();
        }

        private void RebuildTree(FilterNode select)
        {
            // BeginUpdate and EndUpdate batch the rebuild so the tree repaints once.
            expressionTree.BeginUpdate();
            expressionTree.Nodes.Clear();
            TreeNode rootNode = BuildTreeNode(root, "ALL FILTERS (AND)");
            expressionTree.Nodes.Add(rootNode);
            rootNode.ExpandAll();
            expressionTree.EndUpdate();
            // Selection falls back from the requested node to the first category branch to the
            // root node; FindTreeNode returns null for a null target, so null also falls through.
            TreeNode target = FindTreeNode(expressionTree.Nodes, select)
                ?? FindTreeNode(expressionTree.Nodes, categoryBranches.Values.FirstOrDefault())
                ?? rootNode;
            expressionTree.SelectedNode = target;
        }

        private TreeNode BuildTreeNode(FilterNode node, string forcedText)
        {
            // Only root receives forced text; every other label is derived from the node.
            string text = forcedText;
            FilterGroup group = node as FilterGroup;
            FilterCondition condition = node as FilterCondition;
            if (text == null && group != null)
            {
                if (ReferenceEquals(group, categoryScope)) text = "CATEGORY BRANCHES (OR)";
                else
                {
                    FilterCondition locked = group.Children.OfType<FilterCondition>().FirstOrDefault(item => item.FieldKind == FilterFieldKind.Category && item.Locked);
                    // A branch shows its category and logic, for example "Walls (OR)"; a nested
                    // group without a locked category condition shows "AND GROUP" or "OR GROUP".
                    text = locked == null ? group.Logic.ToString().ToUpperInvariant() + " GROUP" : locked.FieldLabel + " (" + group.Logic.ToString().ToUpperInvariant() + ")";
                }
            }
            if (condition != null) text = Describe(condition);
            TreeNode result = new TreeNode(text ?? "GROUP") { Tag = node };
            if (group != null)
            {
                foreach (FilterNode child in group.Children) result.Nodes.Add(BuildTreeNode(child, null));
            }
            return result;
        }

        private static string Describe(FilterCondition condition)
        {
            // Category conditions read "Category is Walls" regardless of operator.
            if (condition.FieldKind == FilterFieldKind.Category) return "Category is " + condition.FieldLabel;
            string suffix = string.Empty;
            // Between conditions show both bounds, preferring the text the user typed over the
            // stored numbers, for example "Height  between (inclusive) 1 and 2".
            if (condition.Operator == FilterOperator.BetweenInclusive)
            {
                suffix = " " + (condition.DisplayOperand ?? condition.NumberOperand.ToString(CultureInfo.CurrentCulture))
                    + " and " + (condition.SecondDisplayOperand ?? condition.SecondNumberOperand.ToString(CultureInfo.CurrentCulture));
            }
            else if (condition.Operator != FilterOperator.IsUnavailable
                && condition.Operator != FilterOperator.IsAvailable
                && condition.Operator != FilterOperator.IsEmpty
                && condition.Operator != FilterOperator.HasValue)
            {
                if (condition.ValueKind == FilterValueKind.Number) suffix = " " + (condition.DisplayOperand ?? condition.NumberOperand.ToString(CultureInfo.CurrentCulture));
                else if (condition.ValueKind == FilterValueKind.Integer || condition.ValueKind == FilterValueKind.YesNo) suffix = " " + (condition.DisplayOperand ?? condition.IntegerOperand.ToString(CultureInfo.CurrentCulture));
                else if (condition.ValueKind == FilterValueKind.Reference) suffix = " " + (condition.DisplayOperand ?? condition.ReferenceOperand);
                else suffix = " " + (condition.DisplayOperand ?? condition.TextOperand);
            }
            // Two spaces separate the field label from the operator label.
            return condition.FieldLabel + "  " + OperatorLabel(condition.Operator) + suffix;
        }

        /// <summary>
        /// Depth-first search matching Tag by reference, so two equal-looking conditions are never
        /// confused.
        /// </summary>
        private static TreeNode FindTreeNode(TreeNodeCollection nodes, object tag)
        {
            if (tag == null) return null;
            foreach (TreeNode node in nodes)
            {
                if (ReferenceEquals(node.Tag, tag)) return node;
                TreeNode nested = FindTreeNode(node.Nodes, tag);
                if (nested != null) return nested;
            }
            return null;
        }

        private FilterGroup SelectedGroup()
        {
            // A group node returns itself, a condition returns its parent group, and no selection
            // means root; selecting a branch's locked category condition therefore returns that
            // branch.
            TreeNode node = expressionTree.SelectedNode;
            if (node == null) return root;
            FilterGroup group = node.Tag as FilterGroup;
            if (group != null) return group;
            if (node.Parent != null) return node.Parent.Tag as FilterGroup;
            return root;
        }

        private void RefreshEditor()
        {
            FilterGroup group = SelectedGroup();
            // root is always AND and categoryScope always OR, so their logic buttons are disabled.
            bool structural = ReferenceEquals(group, root) || ReferenceEquals(group, categoryScope);
            andButton.Enabled = !structural;
            orButton.Enabled = !structural;
            // Handlers are detached while the radios are synced to the group, so the sync does not
            // write logic back and rebuild the tree.
            andButton.CheckedChanged -= ChangeSelectedLogic;
            orButton.CheckedChanged -= ChangeSelectedLogic;
            andButton.Checked = group != null && group.Logic == FilterLogic.And;
            orButton.Checked = group != null && group.Logic == FilterLogic.Or;
            andButton.CheckedChanged += ChangeSelectedLogic;
            orButton.CheckedChanged += ChangeSelectedLogic;
            // Nested groups can go under root or any branch or group, but never directly under
            // categoryScope.
            addGroup.Enabled = !busy && group != null && !ReferenceEquals(group, categoryScope);
            FilterCondition condition = expressionTree.SelectedNode == null ? null : expressionTree.SelectedNode.Tag as FilterCondition;
            // && binds tighter than ||: an unlocked condition can be removed, and so can a group
            // that is neither root, categoryScope nor a category branch.
            remove.Enabled = !busy && condition != null && !condition.Locked
                || !busy && group != null && !structural && !categoryBranches.Values.Contains(group);
            // At root the parameter list always uses the Common list, since a global condition
            // applies across every category.
            bool globalScope = ReferenceEquals(group, root);
            availableToSome.Enabled = !globalScope;
            if (globalScope) commonOnly.Checked = true;
            // Only unlocked parameter conditions enter edit mode; category conditions and groups
            // leave the editor in add mode.
            editingCondition = condition != null && !condition.Locked
                && condition.FieldKind == FilterFieldKind.Parameter
                    ? condition
                    : null;
            loadingEditor = true;
            try
            {
                // Switches the scope radios to the edited parameter's scope so that the catalog
                // built next contains it.
                if (editingCondition != null)
                {
                    ParameterDescriptor editingDescriptor = EditingDescriptor();
                    typeParameters.Checked = editingDescriptor.Scope == ParameterScope.Type;
                    instanceParameters.Checked = !typeParameters.Checked;
                }
                RefreshParameterCatalog();
                if (editingCondition != null) LoadConditionValues();
            }
            finally { loadingEditor = false; }
            UpdateEditActions();
        }

        private ParameterDescriptor EditingDescriptor()
        {
            // Resolves the edited condition's parameter by stable key in the current capture.
            ParameterDescriptor descriptor = Snapshot.Parameters.FirstOrDefault(
                parameter => parameter.StableKey == editingCondition.ParameterKey);
            // When the parameter is not in this capture, a descriptor is built from the condition
            // itself so the editor can still show and resave it; its label gains " (unavailable)".
            if (descriptor == null)
            {
                descriptor = new ParameterDescriptor
                {
                    StableKey = editingCondition.ParameterKey,
                    Label = editingCondition.FieldLabel,
                    DisplayLabel = editingCondition.FieldLabel + " (unavailable)",
                    Scope = editingCondition.ParameterScope,
                    ValueKind = editingCondition.ValueKind,
                    DataTypeToken = editingCondition.DataTypeToken,
                    NumericToleranceInternal = editingCondition.NumericToleranceInternal
                };
            }
            return descriptor;
        }

        private void LoadConditionValues()
        {
            FilterCondition condition = editingCondition;
            // Setting SelectedItem raises SelectedIndexChanged, which runs RefreshChoices and
            // refills choiceValue before it is matched below.
            OperatorChoice choice = operatorBox.Items.Cast<OperatorChoice>().FirstOrDefault(
                item => item.Value == condition.Operator);
            if (choice != null) operatorBox.SelectedItem = choice;
            // Text conditions reload their raw operand; other kinds prefer the text originally
            // typed, falling back to the stored number or integer.
            firstValue.Text = condition.ValueKind == FilterValueKind.Text
                ? condition.TextOperand ?? string.Empty
                : condition.DisplayOperand ?? (condition.ValueKind == FilterValueKind.Number
                    ? condition.NumberOperand.ToString(CultureInfo.CurrentCulture)
                    : condition.IntegerOperand.ToString(CultureInfo.CurrentCulture));
            secondValue.Text = condition.SecondDisplayOperand
                ?? condition.SecondNumberOperand.ToString(CultureInfo.CurrentCulture);
            if (UsesCapturedValues(condition.Operator))
            {
                // Rebuilds a CapturedValue from the stored operands so it can be matched through
                // the same identity and comparer used to deduplicate the choices.
                CapturedValue saved = new CapturedValue
                {
                    Kind = condition.ValueKind,
                    Text = condition.TextOperand,
                    Number = condition.NumberOperand,
                    Integer = condition.IntegerOperand,
                    StableReference = condition.ReferenceOperand
                };
                StringComparer comparer = ValueComparer(condition.ValueKind);
                // A saved 2.5 has identity "2.5", which matches a captured choice whose number
                // formats the same way under "R".
                choiceValue.SelectedItem = choiceValue.Items.Cast<CapturedChoice>()
                    .FirstOrDefault(item => comparer.Equals(
                        ValueIdentity(item.Value), ValueIdentity(saved)));
                // With no match, nothing is selected, which keeps the save button disabled until a
                // value is picked.
                if (choiceValue.SelectedItem == null)
                {
                    status.Text = "Saved value is not in this capture.";
                    status.ForeColor = ZalnetraUi.TextMuted;
                }
            }
        }

        private void UpdateEditActions()
        {
            if (aligningEditActions) return;
            aligningEditActions = true;
            try { AlignEditActions(); }
            finally { aligningEditActions = false; }
        }

        private void AlignEditActions()
        {
            // Edit mode shows three buttons (reset, cancel, save); add mode shows two, with the
            // cancel column collapsed.
            bool editing = editingCondition != null;
            addCondition.Text = editing ? "Save Changes" : "+ Condition";
            cancelEdit.Visible = editing;
            int actions = editing ? 3 : 2;
            // The gutter width is taken from the panel's top padding, which EqualActions sets to
            // 8.
            int gutter = editActions.Padding.Top;
            int width = Math.Max(0, editActions.ClientSize.Width - editActions.Padding.Horizontal - gutter * (actions - 1));
            int cell = width / actions;
            int remainder = width % actions;
            // Widths are absolute and the division remainder goes to the first cells: at width 500
            // in edit mode, 484 is split into 162, 8, 161, 8, 161; in add mode 492 is split into
            // 246, 0, 0, 8, 246.
            int[] widths = editing
                ? new[] { cell + (remainder > 0 ? 1 : 0), gutter, cell + (remainder > 1 ? 1 : 0), gutter, cell }
                : new[] { cell + remainder, 0, 0, gutter, cell };
            editActions.SuspendLayout();
            try
            {
                for (int index = 0; index < widths.Length; index++)
                {
                    // Writing only changed values avoids raising more layout passes than
                    // necessary.
                    ColumnStyle column = editActions.ColumnStyles[index];
                    if (column.SizeType != SizeType.Absolute) column.SizeType = SizeType.Absolute;
                    if (column.Width != widths[index]) column.Width = widths[index];
                }
            }
            finally { editActions.ResumeLayout(); }
        }

        private void ChangeSelectedLogic(object sender, EventArgs args)
        {
            FilterGroup group = SelectedGroup();
            // root and categoryScope keep their fixed logic.
            if (group == null || ReferenceEquals(group, root) || ReferenceEquals(group, categoryScope)) return;
            group.Logic = orButton.Checked ? FilterLogic.Or : FilterLogic.And;
            // Rebuilding relabels the group and keeps it selected; the counts change because the
            // preview is evaluated again.
            RebuildTree(group);
            UpdateCounts();
        }

        private void AddNestedGroup()
        {
            // With a condition selected, the new group goes into that condition's parent group.
            FilterGroup selected = SelectedGroup();
            if (selected == null || ReferenceEquals(selected, categoryScope)) return;
            FilterGroup group = new FilterGroup { Logic = FilterLogic.And };
            selected.Children.Add(group);
            RebuildTree(group);
            UpdateCounts();
        }

        private void RemoveSelectedNode()
        {
            if (expressionTree.SelectedNode == null) return;
            FilterNode node = expressionTree.SelectedNode.Tag as FilterNode;
            FilterCondition condition = node as FilterCondition;
            // Locked category conditions, root, categoryScope and category branches cannot be
            // removed; branches disappear only by unchecking their category.
            if (node == null || condition != null && condition.Locked
                || ReferenceEquals(node, root) || ReferenceEquals(node, categoryScope)
                || categoryBranches.Values.Contains(node)) return;
            if (RemoveNode(root, node))
            {
                RebuildTree(null);
                UpdateCounts();
            }
        }

        private static bool RemoveNode(FilterGroup parent, FilterNode target)
        {
            // Removes target from the first group that holds it, searching root first and then
            // nested groups depth-first.
            if (parent.Children.Remove(target)) return true;
            foreach (FilterGroup group in parent.Children.OfType<FilterGroup>())
                if (RemoveNode(group, target)) return true;
            return false;
        }

        private void RefreshParameterCatalog()
        {
            // The constructor and radio handlers can run this before a snapshot is assigned.
            if (Snapshot == null) return;
            FilterGroup target = SelectedGroup();
            // A branch or a group inside a branch limits the catalog to that category; elsewhere
            // it covers all checked categories.
            IList<long> scope = GetCategoryScope(target);
            ParameterCatalog catalog = ParameterCatalog.Build(Snapshot, scope);
            ParameterDescriptor previousItem = parameterBox.SelectedItem as ParameterDescriptor;
            // While loading an edited condition, its parameter wins; otherwise the previous
            // selection is kept if it is still listed.
            string selectedKey = loadingEditor && editingCondition != null
                ? editingCondition.ParameterKey
                : previousItem == null ? null : previousItem.StableKey;
            ParameterScope scopeValue = typeParameters.Checked ? ParameterScope.Type : ParameterScope.Instance;
            // The Partial list is used only when "Available to some" is both checked and enabled;
            // at root the radio is disabled, so the Common list is used.
            List<ParameterDescriptor> visible = (availableToSome.Checked && availableToSome.Enabled ? catalog.Partial : catalog.Common)
                .Where(parameter => parameter.Scope == scopeValue)
                .ToList();
            // The edited parameter is appended when missing from the filtered list, as long as its
            // scope matches the selected scope radio.
            if (editingCondition != null)
            {
                ParameterDescriptor editing = EditingDescriptor();
                if (editing.Scope == scopeValue && visible.All(item => item.StableKey != editing.StableKey))
                {
                    visible.Add(editing);
                }
            }
            parameterBox.BeginUpdate();
            parameterBox.Items.Clear();
            foreach (ParameterDescriptor parameter in visible) parameterBox.Items.Add(parameter);
            parameterBox.EndUpdate();
            // Selecting an item triggers RefreshOperators and the rest of the editor chain; an
            // empty list clears the operators directly.
            if (parameterBox.Items.Count > 0)
                parameterBox.SelectedItem = visible.FirstOrDefault(item => item.StableKey == selectedKey) ?? visible[0];
            else { operatorBox.Items.Clear(); RefreshValueEditor(); }
            RefreshValueEditor();
        }

        private IList<long> GetCategoryScope(FilterGroup target)
        {
            // Example: a nested group inside the branch for category 42 yields [42]; root,
            // categoryScope or a global group yields every branch key.
            if (target == null || ReferenceEquals(target, root)) return categoryBranches.Keys.ToList();
            foreach (KeyValuePair<long, FilterGroup> branch in categoryBranches)
                if (ContainsGroup(branch.Value, target)) return new List<long> { branch.Key };
            return categoryBranches.Keys.ToList();
        }

        private static bool ContainsGroup(FilterGroup parent, FilterGroup target)
        {
            // Matches by reference and descends only through child groups.
            if (ReferenceEquals(parent, target)) return true;
            return parent.Children.OfType<FilterGroup>().Any(child => ContainsGroup(child, target));
        }

        private void RefreshOperators()
        {
            operatorBox.Items.Clear();
            ParameterDescriptor descriptor = parameterBox.SelectedItem as ParameterDescriptor;
            if (descriptor == null) { RefreshValueEditor(); return; }
            foreach (FilterOperator value in OperatorsFor(descriptor.ValueKind))
                operatorBox.Items.Add(new OperatorChoice { Value = value, Label = OperatorLabel(value) });
            // Picking the first operator raises SelectedIndexChanged, which runs RefreshChoices.
            if (operatorBox.Items.Count > 0) operatorBox.SelectedIndex = 0;
        }

        private static IEnumerable<FilterOperator> OperatorsFor(FilterValueKind kind)
        {
            // Text gets ten operators, including the substring and emptiness checks.
            if (kind == FilterValueKind.Text) return new[] { FilterOperator.Equals, FilterOperator.NotEquals, FilterOperator.Contains, FilterOperator.DoesNotContain, FilterOperator.StartsWith, FilterOperator.EndsWith, FilterOperator.IsEmpty, FilterOperator.HasValue, FilterOperator.IsUnavailable, FilterOperator.IsAvailable };
            // Number gets nine operators, including ordered comparisons and an inclusive range.
            if (kind == FilterValueKind.Number) return new[] { FilterOperator.Equals, FilterOperator.NotEquals, FilterOperator.GreaterThan, FilterOperator.GreaterThanOrEqual, FilterOperator.LessThan, FilterOperator.LessThanOrEqual, FilterOperator.BetweenInclusive, FilterOperator.IsUnavailable, FilterOperator.IsAvailable };
            // Every other value kind, including Integer, YesNo and Reference, gets only equality
            // and availability operators.
            return new[] { FilterOperator.Equals, FilterOperator.NotEquals, FilterOperator.IsUnavailable, FilterOperator.IsAvailable };
        }

        private static string OperatorLabel(FilterOperator value)
        {
            switch (value)
            {
                case FilterOperator.Equals: return "equals";
                case FilterOperator.NotEquals: return "not equals";
                case FilterOperator.Contains: return "contains";
                case FilterOperator.DoesNotContain: return "does not contain";
                case FilterOperator.StartsWith: return "starts with";
                case FilterOperator.EndsWith: return "ends with";
                case FilterOperator.IsEmpty: return "is empty";
                case FilterOperator.HasValue: return "has value";
                case FilterOperator.IsUnavailable: return "is unavailable";
                case FilterOperator.IsAvailable: return "is available";
                case FilterOperator.GreaterThan: return ">";
                case FilterOperator.GreaterThanOrEqual: return ">=";
                case FilterOperator.LessThan: return "<";
                case FilterOperator.LessThanOrEqual: return "<=";
                case FilterOperator.BetweenInclusive: return "between (inclusive)";
                // Any operator without a label here is shown by its enum name.
                default: return value.ToString();
            }
        }

        private static bool UsesCapturedValues(FilterOperator operation)
        {
            // For these two operators the operand is picked from values found in the capture
            // rather than typed.
            return operation == FilterOperator.Equals
                || operation == FilterOperator.NotEquals;
        }

        private void RefreshValueEditor()
        {
            ParameterDescriptor descriptor = parameterBox.SelectedItem as ParameterDescriptor;
            OperatorChoice operation = operatorBox.SelectedItem as OperatorChoice;
            // No operator counts as no operand, so every value control is hidden until one is
            // selected.
            bool unavailable = operation == null || operation.Value == FilterOperator.IsUnavailable
                || operation.Value == FilterOperator.IsAvailable
                || operation.Value == FilterOperator.IsEmpty
                || operation.Value == FilterOperator.HasValue;
            bool captured = operation != null && UsesCapturedValues(operation.Value);
            bool emptyCaptured = captured && choiceValue.Items.Count == 0;
            firstValue.Visible = descriptor != null && !unavailable && !captured
                && (descriptor.ValueKind == FilterValueKind.Text || descriptor.ValueKind == FilterValueKind.Number || descriptor.ValueKind == FilterValueKind.Integer);
            // Only a Number parameter with the between operator needs a second bound.
            secondValue.Visible = descriptor != null && !unavailable && descriptor.ValueKind == FilterValueKind.Number && operation.Value == FilterOperator.BetweenInclusive;
            choiceValue.Visible = descriptor != null && captured && !emptyCaptured;
            valueHint.Text = emptyCaptured ? "No values in captured scope" : "No value required";
            valueHint.Visible = unavailable || emptyCaptured;
            // A captured-value operator also needs a chosen value before the condition can be
            // added or saved.
            addCondition.Enabled = !busy && descriptor != null && operation != null
                && (!captured || choiceValue.SelectedItem is CapturedChoice);
        }

        private void RefreshChoices()
        {
            choiceValue.Items.Clear();
            ParameterDescriptor descriptor = parameterBox.SelectedItem as ParameterDescriptor;
            OperatorChoice operation = operatorBox.SelectedItem as OperatorChoice;
            if (descriptor == null || operation == null) { RefreshValueEditor(); return; }
            if (UsesCapturedValues(operation.Value))
            {
                // Values come only from elements in the categories that apply to the selected
                // group.
                HashSet<long> categoryIds = new HashSet<long>(GetCategoryScope(SelectedGroup()));
                // Keeps available values of the parameter's own kind, drops NaN and infinite
                // numbers, and collapses duplicates by identity, keeping the first element's
                // value; text is compared ignoring case, so "Wall" and "WALL" become one choice.
                IEnumerable<CapturedValue> values = Snapshot.Elements.Where(item => categoryIds.Contains(item.CategoryId))
                        .Select(item => { CapturedValue value; return item.Values.TryGetValue(descriptor.StableKey, out value) ? value : null; })
                        .Where(value => value != null && value.Available && value.Kind == descriptor.ValueKind
                            && (value.Kind != FilterValueKind.Number || (!double.IsNaN(value.Number) && !double.IsInfinity(value.Number))))
                        .GroupBy(ValueIdentity, ValueComparer(descriptor.ValueKind))
                        .Select(group => group.First());
                // Numbers and integers sort numerically; everything else sorts by its shown label.
                if (descriptor.ValueKind == FilterValueKind.Number) values = values.OrderBy(value => value.Number);
                else if (descriptor.ValueKind == FilterValueKind.Integer || descriptor.ValueKind == FilterValueKind.YesNo) values = values.OrderBy(value => value.Integer);
                else values = values.OrderBy(ValueLabel, StringComparer.CurrentCultureIgnoreCase);
                List<CapturedChoice> choices = values.Select(value => new CapturedChoice { Value = value, Label = ValueLabel(value) }).ToList();
                // Distinct values can share a label: text "" and text "(empty)" both show
                // "(empty)", and two numbers with the same display value differ only internally;
                // each such label gets its identity appended, for example "(empty) [text: \"\"]"
                // or "2.5 [internal: 2.5000000001]".
                foreach (IGrouping<string, CapturedChoice> duplicate in choices.GroupBy(
                    item => item.Label, StringComparer.CurrentCultureIgnoreCase)
                    .Where(group => group.Count() > 1))
                {
                    foreach (CapturedChoice choice in duplicate)
                    {
                        choice.Label = choice.Label + " ["
                            + (descriptor.ValueKind == FilterValueKind.Number
                                ? "internal: " : string.Empty)
                            + (descriptor.ValueKind == FilterValueKind.Text
                                ? "text: \"" + ValueIdentity(choice.Value) + "\""
                                : ValueIdentity(choice.Value))
                            + "]";
                    }
                }
                foreach (CapturedChoice choice in choices) choiceValue.Items.Add(choice);
            }
            // Selecting the first choice raises SelectedIndexChanged, which runs
            // RefreshValueEditor; it is also called directly below for the empty case.
            if (choiceValue.Items.Count > 0) choiceValue.SelectedIndex = 0;
            RefreshValueEditor();
        }

        private static StringComparer ValueComparer(FilterValueKind kind)
        {
            // Text is deduplicated and matched ignoring case under the current culture; other
            // kinds compare their invariant identity strings exactly.
            return kind == FilterValueKind.Text
                ? StringComparer.CurrentCultureIgnoreCase
                : StringComparer.Ordinal;
        }

        private static string ValueIdentity(CapturedValue value)
        {
            // "R" with the invariant culture gives a round-trippable key, so distinct doubles get
            // distinct identities on any system culture.
            if (value.Kind == FilterValueKind.Number) return value.Number.ToString("R", CultureInfo.InvariantCulture);
            if (value.Kind == FilterValueKind.Integer || value.Kind == FilterValueKind.YesNo) return value.Integer.ToString(CultureInfo.InvariantCulture);
            // Reference values use their stable reference and other kinds their text; null becomes
            // an empty string.
            return value.Kind == FilterValueKind.Reference ? value.StableReference ?? string.Empty : value.Text ?? string.Empty;
        }

        private static string ValueLabel(CapturedValue value)
        {
            // Empty text is shown as "(empty)" so the choice is not blank.
            if (value.Kind == FilterValueKind.Text) return string.IsNullOrEmpty(value.Text) ? "(empty)" : value.Text;
            // A non-text value's display string wins when present; YesNo falls back to Yes or No,
            // and numbers to G17 in the current culture.
            if (!string.IsNullOrWhiteSpace(value.DisplayValue)) return value.DisplayValue;
            if (value.Kind == FilterValueKind.YesNo) return value.Integer != 0 ? "Yes" : "No";
            if (value.Kind == FilterValueKind.Number) return value.Number.ToString("G17", CultureInfo.CurrentCulture);
            return ValueIdentity(value);
        }

        private void AddConditionFromEditor()
        {
            ParameterDescriptor descriptor = parameterBox.SelectedItem as ParameterDescriptor;
            OperatorChoice operation = operatorBox.SelectedItem as OperatorChoice;
            if (descriptor == null || operation == null) return;
            FilterCondition condition = new FilterCondition
            {
                FieldKind = FilterFieldKind.Parameter,
                ParameterKey = descriptor.StableKey,
                ParameterScope = descriptor.Scope,
                DataTypeToken = descriptor.DataTypeToken,
                FieldLabel = editingCondition != null && descriptor.StableKey == editingCondition.ParameterKey ? editingCondition.FieldLabel : descriptor.DisplayLabel,
                ValueKind = descriptor.ValueKind,
                Operator = operation.Value,
                NumericToleranceInternal = descriptor.NumericToleranceInternal
            };
            // These operators need no operand; such conditions fall through to the final commit
            // with no operand set.
            bool unavailable = operation.Value == FilterOperator.IsUnavailable || operation.Value == FilterOperator.IsAvailable
                || operation.Value == FilterOperator.IsEmpty || operation.Value == FilterOperator.HasValue;
            if (UsesCapturedValues(operation.Value))
            {
                CapturedChoice chosen = choiceValue.SelectedItem as CapturedChoice;
                if (chosen == null) return;
                condition.TextOperand = chosen.Value.Text;
                condition.NumberOperand = chosen.Value.Number;
                condition.IntegerOperand = chosen.Value.Integer;
                condition.ReferenceOperand = chosen.Value.StableReference;
                // Numbers store their plain label, without any disambiguation suffix; other kinds
                // store the choice label as shown.
                condition.DisplayOperand = chosen.Value.Kind == FilterValueKind.Number
                    ? ValueLabel(chosen.Value) : chosen.Label;
                // Captured choices need no parsing, so the condition is committed at once,
                // appended or replacing editingCondition.
                CommitCondition(SelectedGroup(), editingCondition, condition);
                UpdateCounts();
                return;
            }
            if (!unavailable && descriptor.ValueKind == FilterValueKind.Number)
            {
                // Recorded before raising, because CompleteParsedCondition reads these fields to
                // know where the parsed condition goes.
                pendingConditionGroup = SelectedGroup();
                pendingConditionTarget = editingCondition;
                condition.DisplayOperand = firstValue.Text;
                condition.SecondDisplayOperand = secondValue.Text;
                // When an edited condition is resaved with unchanged, non-blank text (and, for
                // between, the same second text on a previous between condition), its already
                // parsed numbers are reused and the parse round trip is skipped.
                if (editingCondition != null
                    && editingCondition.ParameterKey == descriptor.StableKey
                    && !string.IsNullOrWhiteSpace(firstValue.Text)
                    && firstValue.Text == editingCondition.DisplayOperand
                    && (operation.Value != FilterOperator.BetweenInclusive
                        || (editingCondition.Operator == FilterOperator.BetweenInclusive
                            && secondValue.Text == editingCondition.SecondDisplayOperand)))
                {
                    condition.NumberOperand = editingCondition.NumberOperand;
                    condition.SecondNumberOperand = editingCondition.SecondNumberOperand;
                    CompleteParsedCondition(condition, null);
                    return;
                }
                // Number text is sent out with the descriptor for parsing; CompleteParsedCondition
                // consumes the pending fields set above.
                Raise(new FilterSelectionRequest
                {
                    Kind = FilterSelectionRequestKind.ParseNumber,
                    Descriptor = descriptor,
                    FirstText = firstValue.Text,
                    SecondText = secondValue.Text,
                    NeedsSecondValue = operation.Value == FilterOperator.BetweenInclusive,
                    PendingCondition = condition
                });
                return;
            }
            if (!unavailable && descriptor.ValueKind == FilterValueKind.Integer)
            {
                int value;
                // Whole numbers are parsed here under the current culture; a failure is reported
                // as an error through CompleteRequest.
                if (!int.TryParse(firstValue.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
                {
                    CompleteRequest("Enter a whole-number value.", true);
                    return;
                }
                condition.IntegerOperand = value;
                condition.DisplayOperand = firstValue.Text;
            }
            else if (!unavailable && descriptor.ValueKind == FilterValueKind.Text)
            {
                // Text is stored as typed and also used as its display text.
                condition.TextOperand = firstValue.Text ?? string.Empty;
                condition.DisplayOperand = condition.TextOperand;
            }
            CommitCondition(SelectedGroup(), editingCondition, condition);
            UpdateCounts();
        }

        private void AddConditionToSelectedGroup(FilterCondition condition)
        {
            // Always appends to the selected group; it never replaces an existing condition.
            CommitCondition(SelectedGroup(), null, condition);
        }

        private bool CommitCondition(FilterGroup group, FilterCondition previous, FilterCondition condition)
        {
            // A group detached from root is refused, and so is categoryScope, which holds only
            // category branches.
            if (group == null || !ContainsGroup(root, group) || ReferenceEquals(group, categoryScope)) return false;
            if (previous == null) group.Children.Add(condition);
            else
            {
                int index = group.Children.IndexOf(previous);
                if (index < 0) return false;
                // Replacing in place keeps the condition's position among its siblings.
                group.Children[index] = condition;
            }
            // After an add the group stays selected; after a replace the new condition is
            // selected, which puts it back into edit mode through RefreshEditor.
            RebuildTree(previous == null ? (FilterNode)group : condition);
            return true;
        }

        private void UpdateCounts()
        {
            if (Snapshot == null) return;
            // The whole expression is evaluated again against the captured elements on every
            // change.
            FilterResult result = FilterEngine.Evaluate(Snapshot, root);
            originalCount.Text = "Original  " + result.OriginalCount;
            matchingCount.Text = "Matching  " + result.MatchingCount;
            excludedCount.Text = "Excluded  " + result.ExcludedCount;
            // Apply also needs at least one checked category; with every category cleared, the
            // button stays off.
            apply.Enabled = !busy && !stale && categoryBranches.Count > 0;
        }

        private void Raise(FilterSelectionRequest request)
        {
            // Requests raised while busy or after disposal are dropped without notice.
            if (busy || IsDisposed) return;
            if (request.Snapshot == null) request.Snapshot = Snapshot;
            // The handler is copied to a local before the null check and the call.
            EventHandler<FilterSelectionRequest> handler = RequestRaised;
            if (handler != null) handler(this, request);
        }

        private void SetBusy(bool value)
        {
            busy = value;
            // Panels are found by Name anywhere in the control tree; the footer is not among them,
            // so Cancel stays usable while busy.
            foreach (string name in new[] { "categoryPanel", "expressionPanel" })
                foreach (Control control in Controls.Find(name, true))
                    control.Enabled = !value;
        }

        private void ApplyLocalPalette()
        {
            // Runs after ApplyFonts in the constructor; only colours and the tree's border are set
            // here.
            expressionTree.BackColor = ZalnetraUi.InputBackground;
            expressionTree.ForeColor = ZalnetraUi.TextPrimary;
            expressionTree.BorderStyle = BorderStyle.FixedSingle;
            categories.BackColor = ZalnetraUi.InputBackground;
            categories.ForeColor = ZalnetraUi.TextPrimary;
        }

        /// <summary>
        /// The combo box displays ToString, so Label is what the user sees while Value is the
        /// operator used.
        /// </summary>
        private sealed class OperatorChoice
        {
            public FilterOperator Value { get; set; }
            public string Label { get; set; }
            public override string ToString() { return Label; }
        }

        /// <summary>
        /// Label may have an identity suffix added by RefreshChoices; Value keeps the captured
        /// value used to build the condition.
        /// </summary>
        private sealed class CapturedChoice
        {
            public CapturedValue Value { get; set; }
            public string Label { get; set; }
            public override string ToString() { return Label; }
        }
    }
}
