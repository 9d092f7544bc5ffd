/*
 * Hosts an editor where the user builds a grouped AND/OR filter over a captured selection
 * snapshot, previews how many captured elements match, and raises requests that a subscriber
 * answers for refreshing the capture, parsing numbers and applying the result. The model is a
 * tree. The root AND group always holds the category-scope OR group first, then any global
 * conditions. The scope group holds one AND branch per checked category, and each branch starts
 * with a locked Category condition. Every edit changes the model and then rebuilds the tree view
 * from it. Tree selection drives RefreshEditor, which chains into the parameter catalog, the
 * operator list, the reference choices and the value editors. Number conditions make a round trip
 * through a ParseNumber request and come back through CompleteParsedCondition, and the pending
 * fields hold the target group and condition in between.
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
    /// <summary>
    /// A sealed form with no designer file; every control is created in field initialisers and
    /// arranged by the Build methods when the constructor runs.
    /// </summary>
    internal sealed class FilterSelectionPlusForm : Form
    {
        /// <summary>
        /// Lists the categories of the current snapshot. Each checked item has a matching branch in
        /// categoryBranches, and SyncCategoryBranches keeps the two in step.
        /// </summary>
        private readonly ZalnetraCheckedListBox categories = new ZalnetraCheckedListBox();
        private readonly TreeView expressionTree = new TreeView();
        private readonly ComboBox parameterBox = new ComboBox();
        private readonly ComboBox operatorBox = new ComboBox();
        private readonly TextBox firstValue = new TextBox();
        private readonly TextBox secondValue = new TextBox();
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
        /// The expression passed to FilterEngine and sent on Apply. Its first child is always
        /// categoryScope, and every method that clears it adds categoryScope back straight away.
        /// </summary>
        private readonly FilterGroup root = new FilterGroup { Logic = FilterLogic.And };
        /// <summary>
        /// Holds the per-category branches under OR, so an element passes when it satisfies any one
        /// checked category's branch.
        /// </summary>
        private readonly FilterGroup categoryScope = new FilterGroup { Logic = FilterLogic.Or };
        /// <summary>
        /// Maps a category Id to its branch so branches can be kept, removed or found without
        /// walking the tree; the values are the same objects held in categoryScope.Children.
        /// </summary>
        private readonly Dictionary<long, FilterGroup> categoryBranches = new Dictionary<long, FilterGroup>();
        /// <summary>
        /// Set by MarkStale and cleared only by ReplaceSnapshot; while set, UpdateCounts keeps
        /// Apply disabled.
        /// </summary>
        private bool stale;
        /// <summary>
        /// True while a request is outstanding. Raise drops new requests, and the editor buttons
        /// compute their enabled state from it.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set while code changes check states so the ItemCheck handler does not queue a sync for
        /// each item.
        /// </summary>
        private bool rebuildingCategories;
        /// <summary>
        /// Group a number condition goes into once its ParseNumber request returns; null makes
        /// CompleteParsedCondition fall back to the selected group.
        /// </summary>
        private FilterGroup pendingConditionGroup;
        /// <summary>
        /// The unlocked parameter condition selected in the tree; non-null switches the editor into
        /// edit mode ("Save Changes" plus Cancel Edit).
        /// </summary>
        private FilterCondition editingCondition;
        /// <summary>
        /// Condition that a returning parsed number will replace; null means the result is added as
        /// a new condition.
        /// </summary>
        private FilterCondition pendingConditionTarget;
        /// <summary>
        /// Set while code writes the scope and catalog radios, so their CheckedChanged handlers
        /// skip RefreshParameterCatalog. While it is set, RefreshParameterCatalog keeps the edited
        /// condition's parameter selected.
        /// </summary>
        private bool loadingEditor;
        /// <summary>
        /// Reentrancy guard: AlignEditActions changes column widths, which lays out editActions
        /// again and raises its Layout event, which calls UpdateEditActions.
        /// </summary>
        private bool aligningEditActions;
        private TableLayoutPanel editActions;
        private TableLayoutPanel masterGrid;

        /// <summary>
        /// Raised for Refresh, Apply and ParseNumber requests; the form itself never talks to
        /// Revit.
        /// </summary>
        public event EventHandler<FilterSelectionRequest> RequestRaised;
        public SelectionSnapshot Snapshot { get; private set; }

        /// <summary>
        /// Controls must exist before ReplaceSnapshot fills the category list and tree, so
        /// BuildLayout runs first. Fonts and palette come last so they reach every control that was
        /// created.
        /// </summary>
        public FilterSelectionPlusForm(SelectionSnapshot snapshot)
        {
            Name = "FilterSelectionPlusForm";
            ClientSize = new Size(1120, 700);
            MinimumSize = new Size(900, 620);
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Filter Selection+");
            root.Children.Add(categoryScope);
            BuildLayout();
            ReplaceSnapshot(snapshot);
            ZalnetraUi.ApplyFonts(this);
            ApplyLocalPalette();
            // Keeps the master grid sized to the client area with an equal margin each time the
            // form lays out.
            Layout += delegate { AlignMasterGrid(); };
        }

        /// <summary>
        /// Starts over for a new capture. Every category is checked and all earlier conditions are
        /// dropped. A null snapshot throws before any state is touched.
        /// </summary>
        public void ReplaceSnapshot(SelectionSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            Snapshot = snapshot;
            stale = false;
            SetBusy(false);
            pendingConditionGroup = null;
            pendingConditionTarget = null;
            status.Text = "Captured selection is current. Cancel closes without changing Revit selection.";
            status.ForeColor = ZalnetraUi.TextMuted;
            // Items are checked with the flag set so that ItemCheck queues no deferred sync per
            // item; one sync runs below instead.
            rebuildingCategories = true;
            categories.Items.Clear();
            foreach (CategoryDescriptor category in Snapshot.Categories)
            {
                int index = categories.Items.Add(category);
                categories.SetItemChecked(index, true);
            }
            rebuildingCategories = false;
            // Clearing the branches before the sync forces a fresh branch, holding only the locked
            // category condition, for every checked category.
            categoryBranches.Clear();
            categoryScope.Children.Clear();
            root.Children.Clear();
            root.Children.Add(categoryScope);
            SyncCategoryBranches();
            UpdateCounts();
            refresh.Enabled = true;
        }

        /// <summary>
        /// Produces state that RestoreEditorState can replay. It stores clones instead of the live
        /// nodes, so later edits in this form do not reach the saved state.
        /// </summary>
        public FilterEditorState CaptureEditorState()
        {
            FilterEditorState state = new FilterEditorState
            {
                ParameterScope = typeParameters.Checked ? ParameterScope.Type : ParameterScope.Instance,
                AvailableToSome = availableToSome.Checked
            };
            // Global conditions are the root's children other than categoryScope, which is rebuilt
            // from the category list on restore instead of being saved.
            foreach (FilterNode child in root.Children.Where(child => !ReferenceEquals(child, categoryScope)))
                state.GlobalConditions.Children.Add(child.Clone());
            // The presence of a key records that the category was checked; RestoreEditorState
            // relies on this.
            foreach (KeyValuePair<long, FilterGroup> branch in categoryBranches)
                state.CategoryBranches.Add(branch.Key, (FilterGroup)branch.Value.Clone());
            return state;
        }

        /// <summary>
        /// Replays saved state against the current category list. Saved branches whose category is
        /// absent from the list are skipped, and categories with no saved branch end up unchecked.
        /// A null state leaves the form unchanged.
        /// </summary>
        public void RestoreEditorState(FilterEditorState state)
        {
            if (state == null) return;
            root.Children.Clear();
            root.Children.Add(categoryScope);
            categoryScope.Children.Clear();
            categoryBranches.Clear();
            // Check states are set with the flag held, so ItemCheck does not queue a
            // SyncCategoryBranches that would rebuild branches over the restored ones.
            rebuildingCategories = true;
            try
            {
                for (int i = 0; i < categories.Items.Count; i++)
                {
                    CategoryDescriptor category = (CategoryDescriptor)categories.Items[i];
                    FilterGroup saved;
                    bool selected = state.CategoryBranches.TryGetValue(category.Id, out saved);
                    categories.SetItemChecked(i, selected);
                    if (selected)
                    {
                        // A clone is installed so that editing here never changes the caller's
                        // FilterEditorState.
                        FilterGroup branch = (FilterGroup)saved.Clone();
                        categoryBranches.Add(category.Id, branch);
                        categoryScope.Children.Add(branch);
                    }
                }
            }
            finally { rebuildingCategories = false; }
            foreach (FilterNode global in state.GlobalConditions.Children)
                root.Children.Add(global.Clone());
            // The radios are set under loadingEditor so their handlers do not rebuild the catalog
            // before the tree exists; RefreshEditor below does that once.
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

        /// <summary>
        /// Called when the captured selection no longer matches Revit. The message shows in the
        /// danger colour, Apply stays off until ReplaceSnapshot, and Refresh stays available.
        /// </summary>
        public void MarkStale(string message)
        {
            stale = true;
            SetBusy(false);
            // With both pending fields cleared, a later CompleteParsedCondition falls back to the
            // selected group and adds its condition instead of replacing one.
            pendingConditionGroup = null;
            pendingConditionTarget = null;
            status.Text = message;
            status.ForeColor = ZalnetraUi.Danger;
            apply.Enabled = false;
            refresh.Enabled = true;
        }

        /// <summary>
        /// Locks the form while a subscriber handles a request. SetBusy disables the category and
        /// expression panels, and the footer buttons are switched off here. Cancel stays usable.
        /// </summary>
        public void BeginRequest()
        {
            SetBusy(true);
            apply.Enabled = false;
            refresh.Enabled = false;
            addCondition.Enabled = false;
        }

        /// <summary>
        /// Ends a request and shows its message. A null message becomes empty text. RefreshEditor
        /// and UpdateCounts then recompute which buttons may be enabled again now that busy is
        /// false.
        /// </summary>
        public void CompleteRequest(string message, bool error)
        {
            SetBusy(false);
            pendingConditionGroup = null;
            pendingConditionTarget = null;
            status.Text = message ?? string.Empty;
            status.ForeColor = error ? ZalnetraUi.Danger : ZalnetraUi.TextMuted;
            refresh.Enabled = true;
            RefreshEditor();
            UpdateCounts();
        }

        /// <summary>
        /// Receives the result of a ParseNumber request. A null condition means parsing failed, and
        /// the error text is reported. Otherwise the condition is committed to the group and target
        /// that were recorded when the request was raised.
        /// </summary>
        public void CompleteParsedCondition(FilterCondition condition, string error)
        {
            SetBusy(false);
            refresh.Enabled = true;
            if (condition == null)
            {
                CompleteRequest(error, true);
                return;
            }
            FilterGroup group = pendingConditionGroup ?? SelectedGroup();
            FilterCondition replacing = pendingConditionTarget;
            pendingConditionGroup = null;
            pendingConditionTarget = null;
            // CommitCondition refuses when the group has left the tree or the replaced condition
            // is no longer in it, for example after Reset Conditions or Remove during the round
            // trip.
            if (!CommitCondition(group, replacing, condition))
            {
                CompleteRequest("The condition changed before it could be saved. Select it again.", true);
                return;
            }
            status.Text = replacing == null
                ? "Condition added. Preview updated from the captured selection."
                : "Condition updated. Preview updated from the captured selection.";
            status.ForeColor = ZalnetraUi.TextMuted;
            RefreshEditor();
            UpdateCounts();
        }

        /// <summary>
        /// Closing goes through BeginInvoke so it runs after the current call returns. busy is
        /// cleared without SetBusy, so the panels stay disabled until the form closes.
        /// </summary>
        public void CompleteApply(int count)
        {
            busy = false;
            status.Text = "Revit selection replaced with " + count + " matching element(s).";
            status.ForeColor = ZalnetraUi.Positive;
            BeginInvoke((MethodInvoker)delegate { Close(); });
        }

        /// <summary>
        /// Master grid: a 288 px category column, a 16 px gap, then the expression panel. Rows are
        /// 56 px for counts, a filling middle, 28 px status and 48 px footer. Counts, status and
        /// footer span all three columns.
        /// </summary>
        private void BuildLayout()
        {
            TableLayoutPanel master = new TableLayoutPanel { Name = "masterGrid", Location = new Point(28, 28), Size = new Size(1064, 644),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ColumnCount = 3, RowCount = 4, Margin = Padding.Empty, Padding = Padding.Empty };
            master.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 288F));
            master.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 16F));
            master.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            master.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
            master.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            master.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            master.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            master.Controls.Add(BuildCounts(), 0, 0);
            // GetControlFromPosition fetches the control just added, because BuildCounts returns
            // it without keeping a reference.
            master.SetColumnSpan(master.GetControlFromPosition(0, 0), 3);
            master.Controls.Add(BuildCategoryPanel(), 0, 1);
            master.Controls.Add(BuildExpressionPanel(), 2, 1);
            status.Name = "status"; status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft;
            status.AutoEllipsis = true;
            status.Margin = Padding.Empty; ZalnetraUi.StyleNote(status);
            master.Controls.Add(status, 0, 2);
            master.SetColumnSpan(status, 3);
            master.Controls.Add(BuildFooter(), 0, 3);
            master.SetColumnSpan(master.GetControlFromPosition(0, 3), 3);
            Controls.Add(master);
            masterGrid = master;
        }

        /// <summary>
        /// Keeps the grid's left inset as its right and bottom margin. For example, a 1120x700
        /// client with the grid at (28,28) gives 1120-56 = 1064 by 700-28-28 = 644, the size set in
        /// BuildLayout. Values are clamped at zero for tiny windows.
        /// </summary>
        private void AlignMasterGrid()
        {
            if (masterGrid == null) return;
            int inset = masterGrid.Left;
            Size size = new Size(Math.Max(0, ClientSize.Width - (inset * 2)),
                                 Math.Max(0, ClientSize.Height - masterGrid.Top - inset));
            // Assigns only on a real change, because setting Size causes another layout pass.
            if (masterGrid.Size != size) masterGrid.Size = size;
        }

        /// <summary>
        /// Three equal columns for the Original, Matching and Excluded labels, which UpdateCounts
        /// fills in.
        /// </summary>
        private Control BuildCounts()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
            for (int i = 0; i < 3; i++) panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            ConfigureCount(originalCount, "Original", ContentAlignment.MiddleLeft);
            ConfigureCount(matchingCount, "Matching", ContentAlignment.MiddleCenter);
            ConfigureCount(excludedCount, "Excluded", ContentAlignment.MiddleRight);
            panel.Controls.Add(originalCount, 0, 0); panel.Controls.Add(matchingCount, 1, 0); panel.Controls.Add(excludedCount, 2, 0);
            return panel;
        }

        /// <summary>
        /// Derives the control name from the caption, so "Original" gives "originalCount", and
        /// keeps the plain caption in Tag.
        /// </summary>
        private static void ConfigureCount(Label label, string name, ContentAlignment alignment)
        {
            label.Name = name.ToLowerInvariant() + "Count"; label.Tag = name; label.Dock = DockStyle.Fill; label.TextAlign = alignment; label.Margin = Padding.Empty;
        }

        /// <summary>
        /// The panel name "categoryPanel" is what SetBusy looks up to disable this whole column
        /// during requests.
        /// </summary>
        private Control BuildCategoryPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Name = "categoryPanel", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            Label title = new Label { Text = "CATEGORIES IN CAPTURED SELECTION", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
            ZalnetraUi.StyleSectionTitle(title);
            categories.Name = "categories"; categories.Dock = DockStyle.Fill; categories.CheckOnClick = false; categories.IntegralHeight = false; categories.HorizontalScrollbar = true; categories.Margin = Padding.Empty;
            // The sync is posted with BeginInvoke so it reads CheckedItems after the click's new
            // state has applied. The guards skip changes made by code and skip posting once the
            // form has no handle or is disposed.
            categories.ItemCheck += delegate { if (!rebuildingCategories && IsHandleCreated && !IsDisposed) BeginInvoke((MethodInvoker)delegate { if (!IsDisposed && !Disposing) SyncCategoryBranches(); }); };
            // EqualActions(2) makes three columns, and the buttons take columns 0 and 2 around the
            // 8 px gutter.
            TableLayoutPanel actions = EqualActions(2); Button all = NewButton("selectAll", "Select All"); Button clear = NewButton("clear", "Clear");
            all.Click += delegate { SetAllCategories(true); }; clear.Click += delegate { SetAllCategories(false); };
            actions.Controls.Add(all, 0, 0); actions.Controls.Add(clear, 2, 0);
            panel.Controls.Add(title, 0, 0); panel.Controls.Add(categories, 0, 1); panel.Controls.Add(actions, 0, 2);
            return panel;
        }

        /// <summary>
        /// The panel name "expressionPanel" is looked up by SetBusy. Rows from top to bottom:
        /// title, tree, group buttons, parameter scope, catalog scope, parameter/operator row,
        /// value row and edit actions.
        /// </summary>
        private Control BuildExpressionPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Name = "expressionPanel", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Margin = Padding.Empty };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            Label title = new Label { Text = "GROUPED FILTER EXPRESSION", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
            ZalnetraUi.StyleSectionTitle(title);
            expressionTree.Name = "expressionTree"; expressionTree.Dock = DockStyle.Fill; expressionTree.HideSelection = false; expressionTree.FullRowSelect = true; expressionTree.ShowLines = true; expressionTree.Margin = Padding.Empty;
            // All of the editor state follows the tree selection, so each new selection rebuilds
            // the editor for the chosen group or condition.
            expressionTree.AfterSelect += delegate { RefreshEditor(); };
            panel.Controls.Add(title, 0, 0); panel.Controls.Add(expressionTree, 0, 1);
            panel.Controls.Add(BuildGroupControls(), 0, 2); panel.Controls.Add(BuildParameterScopes(), 0, 3);
            panel.Controls.Add(BuildCatalogControls(), 0, 4);
            panel.Controls.Add(BuildConditionRow(), 0, 5); panel.Controls.Add(BuildValueRow(), 0, 6);
            panel.Controls.Add(BuildEditActions(), 0, 7);
            return panel;
        }

        /// <summary>
        /// AND and OR are button-style radio buttons in one container, so only one of them is
        /// checked at a time. The four columns with widths of 16 and 8 px only space the controls.
        /// </summary>
        private Control BuildGroupControls()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 16F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            andButton.Name = "andSegment"; andButton.Text = "AND"; andButton.Appearance = Appearance.Button;
            andButton.Dock = DockStyle.Fill; andButton.TextAlign = ContentAlignment.MiddleCenter; andButton.Margin = Padding.Empty;
            orButton.Name = "orSegment"; orButton.Text = "OR"; orButton.Appearance = Appearance.Button;
            orButton.Dock = DockStyle.Fill; orButton.TextAlign = ContentAlignment.MiddleCenter; orButton.Margin = Padding.Empty;
            // These handlers are detached by RefreshEditor while it mirrors the selected group's
            // logic, so that showing a group's logic never writes back into it.
            andButton.CheckedChanged += ChangeSelectedLogic; orButton.CheckedChanged += ChangeSelectedLogic;
            addGroup.Name = "addGroup"; addGroup.Text = "+ Group"; addGroup.Dock = DockStyle.Fill; addGroup.Margin = Padding.Empty;
            addGroup.Click += delegate { AddNestedGroup(); };
            remove.Name = "remove"; remove.Text = "Remove"; remove.Dock = DockStyle.Fill; remove.Margin = Padding.Empty;
            remove.Click += delegate { RemoveSelectedNode(); };
            panel.Controls.Add(andButton, 0, 0); panel.Controls.Add(orButton, 1, 0); panel.Controls.Add(addGroup, 3, 0); panel.Controls.Add(remove, 5, 0);
            return panel;
        }

        /// <summary>
        /// Chooses between parameters common to every category in scope and those present on only
        /// some; RefreshEditor forces "Common to all" at the root.
        /// </summary>
        private Control BuildCatalogControls()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            commonOnly.Name = "commonOnly"; commonOnly.Text = "Common to all"; commonOnly.Checked = true; commonOnly.Dock = DockStyle.Fill; commonOnly.Margin = Padding.Empty;
            availableToSome.Name = "availableToSome"; availableToSome.Text = "Available to some"; availableToSome.Dock = DockStyle.Fill; availableToSome.Margin = Padding.Empty;
            commonOnly.CheckedChanged += delegate { if (!loadingEditor) RefreshParameterCatalog(); };
            availableToSome.CheckedChanged += delegate { if (!loadingEditor) RefreshParameterCatalog(); };
            panel.Controls.Add(commonOnly, 0, 0); panel.Controls.Add(availableToSome, 1, 0);
            return panel;
        }

        /// <summary>
        /// The Instance/Type choice filters the catalog by ParameterScope; the buttons take columns
        /// 0 and 2 of an EqualActions(2) grid.
        /// </summary>
        private Control BuildParameterScopes()
        {
            TableLayoutPanel panel = EqualActions(2); panel.Name = "parameterScopes";
            instanceParameters.Name = "instanceParameters"; instanceParameters.Text = "Instance Parameters"; typeParameters.Name = "typeParameters"; typeParameters.Text = "Type Parameters"; instanceParameters.Checked = true;
            foreach (RadioButton scope in new[] { instanceParameters, typeParameters }) { scope.Appearance = Appearance.Button; scope.Dock = DockStyle.Fill; scope.TextAlign = ContentAlignment.MiddleCenter; scope.Margin = Padding.Empty; scope.CheckedChanged += delegate { if (!loadingEditor) RefreshParameterCatalog(); }; }
            panel.Controls.Add(instanceParameters, 0, 0); panel.Controls.Add(typeParameters, 2, 0);
            return panel;
        }

        /// <summary>
        /// Choosing a parameter rebuilds the operator list for its value kind, and choosing an
        /// operator decides which value inputs show.
        /// </summary>
        private Control BuildConditionRow()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8F)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            parameterBox.Name = "parameterBox"; parameterBox.DropDownStyle = ComboBoxStyle.DropDownList; parameterBox.Dock = DockStyle.Fill; parameterBox.Margin = Padding.Empty;
            parameterBox.SelectedIndexChanged += delegate { RefreshOperators(); };
            operatorBox.Name = "operatorBox"; operatorBox.DropDownStyle = ComboBoxStyle.DropDownList; operatorBox.Dock = DockStyle.Fill; operatorBox.Margin = Padding.Empty;
            operatorBox.SelectedIndexChanged += delegate { RefreshValueEditor(); };
            panel.Controls.Add(parameterBox, 0, 0); panel.Controls.Add(operatorBox, 2, 0);
            return panel;
        }

        /// <summary>
        /// firstValue, choiceValue and valueHint are all requested at cell (0,0).
        /// RefreshValueEditor switches their Visible flags, so only the input suited to the current
        /// parameter and operator shows.
        /// </summary>
        private Control BuildValueRow()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8F)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            firstValue.Name = "firstValue"; firstValue.Dock = DockStyle.Fill; firstValue.Margin = Padding.Empty;
            secondValue.Name = "secondValue"; secondValue.Dock = DockStyle.Fill; secondValue.Margin = Padding.Empty;
            choiceValue.Name = "choiceValue"; choiceValue.DropDownStyle = ComboBoxStyle.DropDownList; choiceValue.Dock = DockStyle.Fill; choiceValue.Margin = Padding.Empty;
            valueHint.Name = "valueHint"; valueHint.Text = "No value required"; valueHint.Dock = DockStyle.Fill; valueHint.TextAlign = ContentAlignment.MiddleLeft; valueHint.Margin = Padding.Empty; ZalnetraUi.StyleNote(valueHint);
            panel.Controls.Add(firstValue, 0, 0); panel.Controls.Add(secondValue, 2, 0); panel.Controls.Add(choiceValue, 0, 0); panel.SetColumnSpan(choiceValue, 3); panel.Controls.Add(valueHint, 0, 0); panel.SetColumnSpan(valueHint, 3);
            return panel;
        }

        /// <summary>
        /// EqualActions(3) gives five columns: Reset in 0, Cancel Edit in 2 and the add/save button
        /// in 4. AlignEditActions then overrides the column widths from the panel width.
        /// </summary>
        private Control BuildEditActions()
        {
            TableLayoutPanel panel = EqualActions(3); panel.Name = "editActions";
            editActions = panel;
            panel.Layout += delegate { UpdateEditActions(); };
            addCondition.Name = "addCondition"; addCondition.Text = "+ Condition"; addCondition.Dock = DockStyle.Fill; addCondition.Margin = Padding.Empty;
            addCondition.Click += delegate { AddConditionFromEditor(); };
            Button clear = NewButton("clearExpression", "Reset Conditions"); clear.Click += delegate { ResetConditions(); };
            cancelEdit.Name = "cancelEdit"; cancelEdit.Text = "Cancel Edit"; cancelEdit.Dock = DockStyle.Fill; cancelEdit.Margin = Padding.Empty;
            // Selecting the parent group moves the selection off the condition, so RefreshEditor
            // clears editingCondition and leaves the condition as it was.
            cancelEdit.Click += delegate { RebuildTree(SelectedGroup()); };
            panel.Controls.Add(clear, 0, 0); panel.Controls.Add(cancelEdit, 2, 0); panel.Controls.Add(addCondition, 4, 0);
            return panel;
        }

        /// <summary>
        /// Footer columns: 160 px Refresh, a filling spacer, then Cancel and Apply at 140 px each,
        /// with 8 px gaps. Column 2 is left empty.
        /// </summary>
        private Control BuildFooter()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Name = "footerActions", Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160F)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
            refresh.Name = "refresh"; refresh.Text = "Refresh Capture"; refresh.Dock = DockStyle.Fill; refresh.Margin = Padding.Empty;
            refresh.Click += delegate { Raise(new FilterSelectionRequest { Kind = FilterSelectionRequestKind.Refresh }); };
            Button cancel = NewButton("cancel", "Cancel"); cancel.DialogResult = DialogResult.Cancel;
            apply.Name = "apply"; apply.Text = "Apply"; apply.Dock = DockStyle.Fill; apply.Margin = Padding.Empty;
            // The request carries a clone of the whole expression instead of the live root,
            // together with the current snapshot.
            apply.Click += delegate { Raise(new FilterSelectionRequest { Kind = FilterSelectionRequestKind.Apply, Snapshot = Snapshot, Expression = root.Clone() }); };
            panel.Controls.Add(refresh, 0, 0); panel.Controls.Add(cancel, 4, 0); panel.Controls.Add(apply, 6, 0);
            // Esc triggers Cancel and Enter triggers Apply. Apply is often disabled, and a
            // disabled accept button does not click.
            CancelButton = cancel; AcceptButton = apply;
            return panel;
        }

        /// <summary>
        /// Builds a row of count equal buttons with 8 px gutters. For count 3 the columns are
        /// 33.3%, 8, 33.3%, 8, 33.3%, so buttons belong in the even columns.
        /// </summary>
        private static TableLayoutPanel EqualActions(int count)
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = count * 2 - 1, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0) };
            for (int i = 0; i < count; i++) { panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / count)); if (i < count - 1) panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8F)); }
            return panel;
        }

        private static Button NewButton(string name, string text)
        {
            return new Button { Name = name, Text = text, Dock = DockStyle.Fill, Margin = Padding.Empty };
        }

        /// <summary>
        /// All items change under the flag, and a single sync runs afterwards instead of one per
        /// item.
        /// </summary>
        private void SetAllCategories(bool value)
        {
            rebuildingCategories = true;
            for (int i = 0; i < categories.Items.Count; i++) categories.SetItemChecked(i, value);
            rebuildingCategories = false;
            SyncCategoryBranches();
        }

        /// <summary>
        /// Brings categoryBranches and categoryScope into line with the checked items. Branches of
        /// unchecked categories are dropped along with their conditions. Categories that stay
        /// checked keep their branch and its conditions as they are.
        /// </summary>
        private void SyncCategoryBranches()
        {
            HashSet<long> checkedIds = new HashSet<long>(categories.CheckedItems.Cast<CategoryDescriptor>().Select(category => category.Id));
            // ToList takes a copy of the keys to remove, because categoryBranches is changed
            // inside the loop.
            foreach (long id in categoryBranches.Keys.Where(id => !checkedIds.Contains(id)).ToList())
            {
                categoryScope.Children.Remove(categoryBranches[id]);
                categoryBranches.Remove(id);
            }
            // New branches are appended in Snapshot.Categories order. Each is AND-ed and starts
            // with a locked Category Equals condition that the editor cannot edit or remove.
            foreach (CategoryDescriptor category in Snapshot.Categories.Where(item => checkedIds.Contains(item.Id)))
            {
                if (!categoryBranches.ContainsKey(category.Id))
                {
                    FilterGroup branch = new FilterGroup { Logic = FilterLogic.And };
                    branch.Children.Add(new FilterCondition { FieldKind = FilterFieldKind.Category, CategoryId = category.Id, FieldLabel = category.Name, Operator = FilterOperator.Equals, Locked = true });
                    categoryBranches[category.Id] = branch;
                    categoryScope.Children.Add(branch);
                }
            }
            RebuildTree(null);
            UpdateCounts();
            RefreshEditor();
        }

        /// <summary>
        /// Drops all global conditions and reduces each category branch to its locked category
        /// condition under AND. First() throws if a branch has no Category condition, and every
        /// branch built by SyncCategoryBranches has one.
        /// </summary>
        private void ResetConditions()
        {
            root.Children.Clear(); root.Children.Add(categoryScope);
            foreach (FilterGroup branch in categoryBranches.Values)
            {
                FilterCondition category = branch.Children.OfType<FilterCondition>().First(item => item.FieldKind == FilterFieldKind.Category);
                branch.Children.Clear(); branch.Children.Add(category); branch.Logic = FilterLogic.And;
            }
            RebuildTree(categoryBranches.Values.FirstOrDefault());
            UpdateCounts();
        }

        /// <summary>
        /// Rebuilds the whole tree view from the model after any change. Selection falls back from
        /// the requested node, to the first category branch, to the root node.
        /// </summary>
        private void RebuildTree(FilterNode select)
        {
            expressionTree.BeginUpdate(); expressionTree.Nodes.Clear();
            TreeNode rootTree = BuildTreeNode(root, "ALL FILTERS (AND)");
            expressionTree.Nodes.Add(rootTree); rootTree.ExpandAll(); expressionTree.EndUpdate();
            // Selection is set after EndUpdate and ExpandAll, so the node to be selected already
            // exists and is expanded.
            TreeNode target = FindTreeNode(expressionTree.Nodes, select) ?? FindTreeNode(expressionTree.Nodes, categoryBranches.Values.FirstOrDefault()) ?? rootTree;
            expressionTree.SelectedNode = target;
        }

        /// <summary>
        /// Makes a tree node whose Tag is the model node; FindTreeNode, SelectedGroup and
        /// RefreshEditor map the view back to the model through it. Branches are labelled by their
        /// locked category condition, for example "Walls (AND)". Other nested groups read "OR
        /// GROUP" or "AND GROUP".
        /// </summary>
        private TreeNode BuildTreeNode(FilterNode node, string forcedText)
        {
            string text = forcedText;
            FilterGroup group = node as FilterGroup;
            FilterCondition condition = node as FilterCondition;
            if (text == null && group != null)
            {
                if (ReferenceEquals(group, categoryScope)) text = "CATEGORY BRANCHES (OR)";
                else
                {
                    FilterCondition category = group.Children.OfType<FilterCondition>().FirstOrDefault(item => item.FieldKind == FilterFieldKind.Category && item.Locked);
                    text = category == null ? group.Logic.ToString().ToUpperInvariant() + " GROUP" : category.FieldLabel + " (" + group.Logic.ToString().ToUpperInvariant() + ")";
                }
            }
            if (condition != null) text = Describe(condition);
            TreeNode result = new TreeNode(text ?? "GROUP") { Tag = node };
            if (group != null) foreach (FilterNode child in group.Children) result.Nodes.Add(BuildTreeNode(child, null));
            return result;
        }

        /// <summary>
        /// Turns a condition into tree text, preferring the operand the user typed over the stored
        /// number. For example, label "Height", operator GreaterThan and DisplayOperand "3000" give
        /// "Height  &gt; 3000". BetweenInclusive joins both operands with " and ", and the four
        /// unary operators add no operand.
        /// </summary>
        private static string Describe(FilterCondition condition)
        {
            if (condition.FieldKind == FilterFieldKind.Category) return "Category is " + condition.FieldLabel;
            string operand = string.Empty;
            if (condition.Operator == FilterOperator.BetweenInclusive)
                operand = " " + (condition.DisplayOperand ?? condition.NumberOperand.ToString(CultureInfo.CurrentCulture)) +
                          " and " + (condition.SecondDisplayOperand ?? condition.SecondNumberOperand.ToString(CultureInfo.CurrentCulture));
            else if (condition.Operator != FilterOperator.IsUnavailable && condition.Operator != FilterOperator.IsAvailable
                     && condition.Operator != FilterOperator.IsEmpty && condition.Operator != FilterOperator.HasValue)
            {
                if (condition.ValueKind == FilterValueKind.Number)
                    operand = " " + (condition.DisplayOperand ?? condition.NumberOperand.ToString(CultureInfo.CurrentCulture));
                else if (condition.ValueKind == FilterValueKind.Integer || condition.ValueKind == FilterValueKind.YesNo)
                    operand = " " + (condition.DisplayOperand ?? condition.IntegerOperand.ToString(CultureInfo.CurrentCulture));
                else if (condition.ValueKind == FilterValueKind.Reference)
                    operand = " " + (condition.DisplayOperand ?? condition.ReferenceOperand);
                else
                    operand = " " + (condition.DisplayOperand ?? condition.TextOperand);
            }
            return condition.FieldLabel + "  " + OperatorLabel(condition.Operator) + operand;
        }

        /// <summary>
        /// Depth-first search that matches by reference, so two conditions with identical settings
        /// are never confused. A null tag finds nothing.
        /// </summary>
        private static TreeNode FindTreeNode(TreeNodeCollection nodes, object tag)
        {
            if (tag == null) return null;
            foreach (TreeNode node in nodes)
            {
                if (ReferenceEquals(node.Tag, tag)) return node;
                TreeNode child = FindTreeNode(node.Nodes, tag);
                if (child != null) return child;
            }
            return null;
        }

        /// <summary>
        /// Resolves the group that edits act on. A selected group is used as is, a selected
        /// condition gives its parent group, and an empty selection or a parentless node gives
        /// root.
        /// </summary>
        private FilterGroup SelectedGroup()
        {
            TreeNode node = expressionTree.SelectedNode;
            if (node == null) return root;
            FilterGroup group = node.Tag as FilterGroup;
            if (group != null) return group;
            return node.Parent == null ? root : node.Parent.Tag as FilterGroup;
        }

        /// <summary>
        /// Rebuilds the editor for the current selection. The root and the category scope have
        /// fixed logic, so AND/OR is disabled there. Category branches and the scope itself cannot
        /// be removed, and groups cannot be added directly under the scope.
        /// </summary>
        private void RefreshEditor()
        {
            FilterGroup group = SelectedGroup();
            bool topLevel = ReferenceEquals(group, root) || ReferenceEquals(group, categoryScope);
            andButton.Enabled = !topLevel; orButton.Enabled = !topLevel;
            andButton.CheckedChanged -= ChangeSelectedLogic; orButton.CheckedChanged -= ChangeSelectedLogic;
            andButton.Checked = group != null && group.Logic == FilterLogic.And;
            orButton.Checked = group != null && group.Logic == FilterLogic.Or;
            andButton.CheckedChanged += ChangeSelectedLogic; orButton.CheckedChanged += ChangeSelectedLogic;
            // New groups under categoryScope would become extra OR branches with no category, so
            // that group is excluded.
            addGroup.Enabled = !busy && group != null && !ReferenceEquals(group, categoryScope);
            FilterCondition selectedCondition = expressionTree.SelectedNode == null ? null : expressionTree.SelectedNode.Tag as FilterCondition;
            // Remove is enabled for an unlocked condition, or for a nested group that is neither
            // top level nor a category branch; RemoveSelectedNode checks the same rules.
            remove.Enabled = (!busy && selectedCondition != null && !selectedCondition.Locked) ||
                             (!busy && group != null && !topLevel && !categoryBranches.Values.Contains(group));
            bool rootGroup = ReferenceEquals(group, root);
            availableToSome.Enabled = !rootGroup;
            // Conditions at the root apply across all categories, so only parameters common to all
            // are offered there.
            if (rootGroup) commonOnly.Checked = true;
            // Only unlocked parameter conditions enter edit mode; the locked category conditions
            // never load into the editor.
            editingCondition = selectedCondition != null && !selectedCondition.Locked && selectedCondition.FieldKind == FilterFieldKind.Parameter ? selectedCondition : null;
            loadingEditor = true;
            try
            {
                if (editingCondition != null)
                {
                    // The scope radios are set to the edited parameter's scope first, so that the
                    // catalog built next contains that parameter.
                    ParameterDescriptor editingKind = EditingDescriptor();
                    typeParameters.Checked = editingKind.Scope == ParameterScope.Type;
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
            ParameterDescriptor found = Snapshot.Parameters.FirstOrDefault(parameter => parameter.StableKey == editingCondition.ParameterKey);
            if (found == null) found = new ParameterDescriptor
            {
                StableKey = editingCondition.ParameterKey, Label = editingCondition.FieldLabel,
                DisplayLabel = editingCondition.FieldLabel + " (unavailable)", Scope = editingCondition.ParameterScope,
                ValueKind = editingCondition.ValueKind, DataTypeToken = editingCondition.DataTypeToken,
                NumericToleranceInternal = editingCondition.NumericToleranceInternal
            };
            return found;
        }

        /// <summary>
        /// Copies the edited condition into the inputs. It must run after RefreshParameterCatalog
        /// has chosen the parameter, because the operator and choice lists come from that choice.
        /// </summary>
        private void LoadConditionValues()
        {
            FilterCondition condition = editingCondition;
            OperatorChoice operatorChoice = operatorBox.Items.Cast<OperatorChoice>().FirstOrDefault(item => item.Value == condition.Operator);
            if (operatorChoice != null) operatorBox.SelectedItem = operatorChoice;
            // Text conditions show TextOperand. Other kinds show the typed DisplayOperand, or
            // failing that the stored number or integer formatted in the current culture.
            firstValue.Text = condition.ValueKind != FilterValueKind.Text
                ? (condition.DisplayOperand ?? (condition.ValueKind == FilterValueKind.Number
                    ? condition.NumberOperand.ToString(CultureInfo.CurrentCulture)
                    : condition.IntegerOperand.ToString(CultureInfo.CurrentCulture)))
                : condition.TextOperand ?? string.Empty;
            secondValue.Text = condition.SecondDisplayOperand ?? condition.SecondNumberOperand.ToString(CultureInfo.CurrentCulture);
            if (condition.ValueKind == FilterValueKind.Reference || condition.ValueKind == FilterValueKind.YesNo)
            {
                // Yes/No is matched as "1" or "0" in invariant culture, the same StableValue
                // strings that RefreshReferenceChoices uses.
                string reference = condition.ValueKind == FilterValueKind.YesNo
                    ? condition.IntegerOperand.ToString(CultureInfo.InvariantCulture)
                    : condition.ReferenceOperand;
                ReferenceChoice choice = choiceValue.Items.Cast<ReferenceChoice>().FirstOrDefault(item => item.StableValue == reference);
                // A saved reference missing from the current captured values is added as a choice,
                // so saving without changes keeps the original operand.
                if (choice == null && reference != null)
                {
                    choice = new ReferenceChoice { StableValue = reference, Label = condition.DisplayOperand ?? reference };
                    choiceValue.Items.Add(choice);
                }
                choiceValue.SelectedItem = choice;
            }
        }

        /// <summary>
        /// Runs AlignEditActions at most once at a time; the ResumeLayout inside it raises
        /// editActions.Layout again, and that event would otherwise start another alignment.
        /// </summary>
        private void UpdateEditActions()
        {
            if (aligningEditActions) return;
            aligningEditActions = true;
            try { AlignEditActions(); }
            finally { aligningEditActions = false; }
        }

        /// <summary>
        /// Sizes the edit buttons in pixels. The gutter is taken from Padding.Top (8). Editing
        /// example with a 500 px width: available is 500-16 = 484, split as 162, 8, 161, 8, 161,
        /// with the remainder going to the leftmost columns. When not editing, available is 500-8 =
        /// 492 and the widths are 246, 0, 0, 8, 246, which collapses the hidden Cancel Edit column.
        /// </summary>
        private void AlignEditActions()
        {
            bool editing = editingCondition != null;
            addCondition.Text = editing ? "Save Changes" : "+ Condition";
            cancelEdit.Visible = editing;

            int columns = editing ? 3 : 2;
            int gutter = editActions.Padding.Top;
            int available = Math.Max(0, editActions.ClientSize.Width -
                editActions.Padding.Horizontal - gutter * (columns - 1));
            int baseWidth = available / columns;
            int remainder = available % columns;
            int[] widths = editing ? new[] { baseWidth + (remainder > 0 ? 1 : 0),
                gutter, baseWidth + (remainder > 1 ? 1 : 0), gutter, baseWidth }
                : new[] { baseWidth + remainder, 0, 0, gutter, baseWidth };

            editActions.SuspendLayout();
            try
            {
                for (int i = 0; i < widths.Length; i++)
                {
                    ColumnStyle style = editActions.ColumnStyles[i];
                    // Columns are switched to Absolute because the percent styles from
                    // EqualActions would share out the width again and ignore these values.
                    if (style.SizeType != SizeType.Absolute) style.SizeType = SizeType.Absolute;
                    if (style.Width != widths[i]) style.Width = widths[i];
                }
            }
            finally { editActions.ResumeLayout(); }
        }

        /// <summary>
        /// Applies the AND/OR choice to the selected group. The root and the scope keep their fixed
        /// logic. Rebuilding keeps the group selected and updates labels such as "Walls (OR)".
        /// </summary>
        private void ChangeSelectedLogic(object sender, EventArgs args)
        {
            FilterGroup group = SelectedGroup();
            if (group == null || ReferenceEquals(group, root) || ReferenceEquals(group, categoryScope)) return;
            group.Logic = orButton.Checked ? FilterLogic.Or : FilterLogic.And;
            RebuildTree(group);
            UpdateCounts();
        }

        /// <summary>
        /// Adds an empty AND group under the selected group, or under a selected condition's
        /// parent, and selects it. At the root it becomes a global group. It is never added under
        /// the category scope.
        /// </summary>
        private void AddNestedGroup()
        {
            FilterGroup group = SelectedGroup();
            if (group == null || ReferenceEquals(group, categoryScope)) return;
            FilterGroup nested = new FilterGroup { Logic = FilterLogic.And };
            group.Children.Add(nested);
            RebuildTree(nested);
            UpdateCounts();
        }

        /// <summary>
        /// The same guards as the Remove button's enabled state, checked again here because the
        /// tree can change after the button was enabled.
        /// </summary>
        private void RemoveSelectedNode()
        {
            if (expressionTree.SelectedNode == null) return;
            FilterNode target = expressionTree.SelectedNode.Tag as FilterNode;
            FilterCondition condition = target as FilterCondition;
            if (target == null || condition != null && condition.Locked ||
                ReferenceEquals(target, root) || ReferenceEquals(target, categoryScope) || categoryBranches.Values.Contains(target)) return;
            // The search starts at root, because the tree node's parent is not used to find the
            // owner.
            if (RemoveNode(root, target)) { RebuildTree(null); UpdateCounts(); }
        }

        /// <summary>
        /// Removes target from the first group, searched depth-first, whose Children accepts the
        /// removal, and reports whether any did.
        /// </summary>
        private static bool RemoveNode(FilterGroup parent, FilterNode target)
        {
            if (parent.Children.Remove(target)) return true;
            foreach (FilterGroup child in parent.Children.OfType<FilterGroup>()) if (RemoveNode(child, target)) return true;
            return false;
        }

        /// <summary>
        /// Lists the parameters allowed for the selected group. Scope follows GetCategoryScope, the
        /// list comes from the Common or Partial catalog, and it is filtered by Instance/Type.
        /// Setting SelectedItem on the refilled list leads on to RefreshOperators.
        /// </summary>
        private void RefreshParameterCatalog()
        {
            if (Snapshot == null) return;
            FilterGroup target = SelectedGroup();
            IList<long> scope = GetCategoryScope(target);
            ParameterCatalog catalog = ParameterCatalog.Build(Snapshot, scope);
            ParameterDescriptor currentParameter = parameterBox.SelectedItem as ParameterDescriptor;
            // During an editor load the edited parameter is kept. Otherwise the user's current
            // choice survives the rebuild if it is still listed, and the first entry is used when
            // it is not.
            string selectedKey = loadingEditor && editingCondition != null ? editingCondition.ParameterKey :
                currentParameter == null ? null : currentParameter.StableKey;
            ParameterScope scopeValue = typeParameters.Checked ? ParameterScope.Type : ParameterScope.Instance;
            // availableToSome counts only while enabled, so at the root, where it is disabled, the
            // Common list is always used.
            List<ParameterDescriptor> available = (availableToSome.Checked && availableToSome.Enabled ? catalog.Partial : catalog.Common)
                .Where(parameter => parameter.Scope == scopeValue).ToList();
            if (editingCondition != null)
            {
                ParameterDescriptor editing = EditingDescriptor();
                // Keeps the edited parameter selectable even when the current scope or capture no
                // longer lists it, but only if it matches the selected Instance/Type scope.
                if (editing.Scope == scopeValue && available.All(item => item.StableKey != editing.StableKey)) available.Add(editing);
            }
            parameterBox.BeginUpdate(); parameterBox.Items.Clear();
            foreach (ParameterDescriptor parameter in available) parameterBox.Items.Add(parameter);
            parameterBox.EndUpdate();
            if (parameterBox.Items.Count > 0) parameterBox.SelectedItem = available.FirstOrDefault(item => item.StableKey == selectedKey) ?? available[0];
            else { operatorBox.Items.Clear(); RefreshValueEditor(); }
            addCondition.Enabled = !busy && parameterBox.Items.Count > 0;
        }

        /// <summary>
        /// Returns the category Ids a group's conditions can apply to. A group inside a branch
        /// gives only that branch's Id, for example a nested group under the Walls branch gives the
        /// Walls Id. The root, the scope and global groups give every checked category.
        /// </summary>
        private IList<long> GetCategoryScope(FilterGroup target)
        {
            if (target == null || ReferenceEquals(target, root)) return categoryBranches.Keys.ToList();
            foreach (KeyValuePair<long, FilterGroup> branch in categoryBranches)
                if (ContainsGroup(branch.Value, target)) return new List<long> { branch.Key };
            return categoryBranches.Keys.ToList();
        }

        /// <summary>
        /// Reference-based, recursive test of whether target is parent or lies anywhere beneath it.
        /// CommitCondition also uses it to check that a group is still attached to root.
        /// </summary>
        private static bool ContainsGroup(FilterGroup parent, FilterGroup target)
        {
            if (ReferenceEquals(parent, target)) return true;
            return parent.Children.OfType<FilterGroup>().Any(child => ContainsGroup(child, target));
        }

        /// <summary>
        /// Rebuilds the operators for the selected parameter's value kind and selects the first.
        /// RefreshReferenceChoices then reloads the choice list, and it ends by updating the value
        /// editor's visibility.
        /// </summary>
        private void RefreshOperators()
        {
            operatorBox.Items.Clear();
            ParameterDescriptor descriptor = parameterBox.SelectedItem as ParameterDescriptor;
            if (descriptor == null) { RefreshValueEditor(); return; }
            foreach (FilterOperator value in OperatorsFor(descriptor.ValueKind)) operatorBox.Items.Add(new OperatorChoice { Value = value, Label = OperatorLabel(value) });
            if (operatorBox.Items.Count > 0) operatorBox.SelectedIndex = 0;
            RefreshReferenceChoices();
        }

        /// <summary>
        /// Text gets ten operators, Number gets nine including the ranges and BetweenInclusive, and
        /// every other kind (Integer, Yes/No, Reference) gets only equality and availability.
        /// </summary>
        private static IEnumerable<FilterOperator> OperatorsFor(FilterValueKind kind)
        {
            if (kind == FilterValueKind.Text)
                return new[] { FilterOperator.Equals, FilterOperator.NotEquals, FilterOperator.Contains, FilterOperator.DoesNotContain,
                    FilterOperator.StartsWith, FilterOperator.EndsWith, FilterOperator.IsEmpty, FilterOperator.HasValue,
                    FilterOperator.IsUnavailable, FilterOperator.IsAvailable };
            if (kind == FilterValueKind.Number)
                return new[] { FilterOperator.Equals, FilterOperator.NotEquals, FilterOperator.GreaterThan, FilterOperator.GreaterThanOrEqual,
                    FilterOperator.LessThan, FilterOperator.LessThanOrEqual, FilterOperator.BetweenInclusive,
                    FilterOperator.IsUnavailable, FilterOperator.IsAvailable };
            return new[] { FilterOperator.Equals, FilterOperator.NotEquals, FilterOperator.IsUnavailable, FilterOperator.IsAvailable };
        }

        /// <summary>
        /// Labels used in both the operator combo and Describe; any unlisted operator falls back to
        /// its enum name.
        /// </summary>
        private static string OperatorLabel(FilterOperator value)
        {
            switch (value)
            {
                case FilterOperator.Equals: return "equals"; case FilterOperator.NotEquals: return "not equals";
                case FilterOperator.Contains: return "contains"; case FilterOperator.DoesNotContain: return "does not contain";
                case FilterOperator.StartsWith: return "starts with"; case FilterOperator.EndsWith: return "ends with";
                case FilterOperator.IsEmpty: return "is empty"; case FilterOperator.HasValue: return "has value";
                case FilterOperator.IsUnavailable: return "is unavailable"; case FilterOperator.IsAvailable: return "is available";
                case FilterOperator.GreaterThan: return ">"; case FilterOperator.GreaterThanOrEqual: return ">=";
                case FilterOperator.LessThan: return "<"; case FilterOperator.LessThanOrEqual: return "<=";
                case FilterOperator.BetweenInclusive: return "between (inclusive)";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Shows only the inputs the current parameter and operator need. The unary check also
        /// covers a missing operator, so choice is never null by the time secondValue's test reads
        /// choice.Value.
        /// </summary>
        private void RefreshValueEditor()
        {
            ParameterDescriptor descriptor = parameterBox.SelectedItem as ParameterDescriptor;
            OperatorChoice choice = operatorBox.SelectedItem as OperatorChoice;
            bool unary = choice == null || choice.Value == FilterOperator.IsUnavailable || choice.Value == FilterOperator.IsAvailable || choice.Value == FilterOperator.IsEmpty || choice.Value == FilterOperator.HasValue;
            firstValue.Visible = descriptor != null && !unary &&
                (descriptor.ValueKind == FilterValueKind.Text || descriptor.ValueKind == FilterValueKind.Number ||
                 descriptor.ValueKind == FilterValueKind.Integer);
            secondValue.Visible = descriptor != null && !unary && descriptor.ValueKind == FilterValueKind.Number && choice.Value == FilterOperator.BetweenInclusive;
            choiceValue.Visible = descriptor != null && !unary && (descriptor.ValueKind == FilterValueKind.YesNo || descriptor.ValueKind == FilterValueKind.Reference);
            valueHint.Visible = unary;
            addCondition.Enabled = !busy && descriptor != null;
        }

        /// <summary>
        /// Fills the choice list for Yes/No or Reference parameters and clears it for every other
        /// kind. Yes/No gets fixed "1"/"0" values. References come from the captured elements in
        /// the group's category scope.
        /// </summary>
        private void RefreshReferenceChoices()
        {
            choiceValue.Items.Clear();
            ParameterDescriptor descriptor = parameterBox.SelectedItem as ParameterDescriptor;
            if (descriptor == null) return;
            if (descriptor.ValueKind == FilterValueKind.YesNo)
            {
                choiceValue.Items.Add(new ReferenceChoice { StableValue = "1", Label = "Yes" });
                choiceValue.Items.Add(new ReferenceChoice { StableValue = "0", Label = "No" });
            }
            else if (descriptor.ValueKind == FilterValueKind.Reference)
            {
                IList<long> scope = GetCategoryScope(SelectedGroup());
                HashSet<long> categoryIds = new HashSet<long>(scope);
                // Keeps only available values, one per StableReference (compared ordinally),
                // sorted by display text ignoring case, so repeated references collapse to a
                // single choice.
                List<CapturedValue> values = Snapshot.Elements.Where(item => categoryIds.Contains(item.CategoryId) && item.Values.ContainsKey(descriptor.StableKey))
                    .Select(item => item.Values[descriptor.StableKey]).Where(item => item.Available)
                    .GroupBy(item => item.StableReference, StringComparer.Ordinal).Select(group => group.First())
                    .OrderBy(item => item.DisplayValue, StringComparer.CurrentCultureIgnoreCase).ToList();
                foreach (CapturedValue value in values)
                {
                    // Distinct references can share display text. Such entries get a short
                    // identity suffix, so two "Level 1" values show as "Level 1 [xxxxxxxx]" with
                    // different suffixes.
                    bool duplicateLabel = values.Count(item => string.Equals(item.DisplayValue, value.DisplayValue, StringComparison.CurrentCultureIgnoreCase)) > 1;
                    choiceValue.Items.Add(new ReferenceChoice { StableValue = value.StableReference,
                        Label = value.DisplayValue + (duplicateLabel ? " [" + ShortIdentity(value.StableReference) + "]" : string.Empty) });
                }
            }
            if (choiceValue.Items.Count > 0) choiceValue.SelectedIndex = 0;
            RefreshValueEditor();
        }

        /// <summary>
        /// Builds a condition from the editor and adds it, or replaces editingCondition when in
        /// edit mode. Numbers go to a subscriber for parsing, while integer, text, Yes/No and
        /// reference values are resolved here.
        /// </summary>
        private void AddConditionFromEditor()
        {
            ParameterDescriptor descriptor = parameterBox.SelectedItem as ParameterDescriptor;
            OperatorChoice operatorChoice = operatorBox.SelectedItem as OperatorChoice;
            if (descriptor == null || operatorChoice == null) return;
            FilterCondition condition = new FilterCondition
            {
                FieldKind = FilterFieldKind.Parameter, ParameterKey = descriptor.StableKey, ParameterScope = descriptor.Scope,
                DataTypeToken = descriptor.DataTypeToken,
                FieldLabel = editingCondition != null && descriptor.StableKey == editingCondition.ParameterKey ? editingCondition.FieldLabel : descriptor.DisplayLabel,
                ValueKind = descriptor.ValueKind, Operator = operatorChoice.Value,
                NumericToleranceInternal = descriptor.NumericToleranceInternal
            };
            bool unary = operatorChoice.Value == FilterOperator.IsUnavailable || operatorChoice.Value == FilterOperator.IsAvailable || operatorChoice.Value == FilterOperator.IsEmpty || operatorChoice.Value == FilterOperator.HasValue;
            if (!unary && descriptor.ValueKind == FilterValueKind.Number)
            {
                // Recorded before raising ParseNumber so CompleteParsedCondition knows where the
                // parsed condition goes, even if the tree selection changes meanwhile.
                pendingConditionGroup = SelectedGroup();
                pendingConditionTarget = editingCondition;
                condition.DisplayOperand = firstValue.Text;
                condition.SecondDisplayOperand = secondValue.Text;
                // Skips parsing when editing the same parameter with unchanged text. For example,
                // changing "Height > 3000" to ">=" reuses the parsed number. BetweenInclusive
                // qualifies only if the old condition was also Between with the same second text.
                if (editingCondition != null && editingCondition.ParameterKey == descriptor.StableKey &&
                    !string.IsNullOrWhiteSpace(firstValue.Text) && firstValue.Text == editingCondition.DisplayOperand &&
                    (operatorChoice.Value != FilterOperator.BetweenInclusive ||
                     editingCondition.Operator == FilterOperator.BetweenInclusive &&
                     secondValue.Text == editingCondition.SecondDisplayOperand))
                {
                    condition.NumberOperand = editingCondition.NumberOperand;
                    condition.SecondNumberOperand = editingCondition.SecondNumberOperand;
                    CompleteParsedCondition(condition, null);
                    return;
                }
                Raise(new FilterSelectionRequest { Kind = FilterSelectionRequestKind.ParseNumber, Descriptor = descriptor,
                    FirstText = firstValue.Text, SecondText = secondValue.Text, NeedsSecondValue = operatorChoice.Value == FilterOperator.BetweenInclusive,
                    PendingCondition = condition });
                return;
            }
            if (!unary && descriptor.ValueKind == FilterValueKind.Integer)
            {
                int value;
                // The value is parsed in the current culture; a failure is reported through
                // CompleteRequest, which also refreshes the editor and counts.
                if (!int.TryParse(firstValue.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value)) { CompleteRequest("Enter a whole-number value.", true); return; }
                condition.IntegerOperand = value; condition.DisplayOperand = firstValue.Text;
            }
            else if (!unary && descriptor.ValueKind == FilterValueKind.Text)
            {
                condition.TextOperand = firstValue.Text ?? string.Empty; condition.DisplayOperand = condition.TextOperand;
            }
            else if (!unary)
            {
                ReferenceChoice reference = choiceValue.SelectedItem as ReferenceChoice;
                if (reference == null) { CompleteRequest("Choose a comparison value.", true); return; }
                condition.DisplayOperand = reference.Label;
                // Yes/No is stored as 1 only for the "1" choice and as 0 otherwise; reference
                // kinds store the choice's stable value.
                if (descriptor.ValueKind == FilterValueKind.YesNo) condition.IntegerOperand = reference.StableValue == "1" ? 1 : 0;
                else condition.ReferenceOperand = reference.StableValue;
            }
            CommitCondition(SelectedGroup(), editingCondition, condition);
            UpdateCounts();
        }

        /// <summary>
        /// Always appends to the selected group and never replaces, whatever the edit state.
        /// </summary>
        private void AddConditionToSelectedGroup(FilterCondition condition)
        {
            CommitCondition(SelectedGroup(), null, condition);
        }

        /// <summary>
        /// Adds condition to group, or replaces previous at the same index so its position is kept.
        /// It refuses and returns false for a null group, a group no longer under root, the
        /// category scope, or a previous condition the group no longer holds.
        /// </summary>
        private bool CommitCondition(FilterGroup group, FilterCondition previous, FilterCondition condition)
        {
            if (group == null || !ContainsGroup(root, group) || ReferenceEquals(group, categoryScope)) return false;
            if (previous == null) group.Children.Add(condition);
            else
            {
                int index = group.Children.IndexOf(previous);
                if (index < 0) return false;
                group.Children[index] = condition;
            }
            // A new condition leaves its group selected, ready for the next add. A replacement
            // selects the new condition, so the editor stays in edit mode on it.
            RebuildTree(previous == null ? (FilterNode)group : condition);
            return true;
        }

        /// <summary>
        /// Counts come from evaluating the expression against the captured snapshot, not live
        /// Revit. Apply needs no pending request, a capture that is not stale, and at least one
        /// checked category.
        /// </summary>
        private void UpdateCounts()
        {
            if (Snapshot == null) return;
            FilterResult result = FilterEngine.Evaluate(Snapshot, root);
            originalCount.Text = "Original  " + result.OriginalCount;
            matchingCount.Text = "Matching  " + result.MatchingCount;
            excludedCount.Text = "Excluded  " + result.ExcludedCount;
            apply.Enabled = !busy && !stale && categoryBranches.Count > 0;
        }

        /// <summary>
        /// Requests are dropped while busy or after disposal; a missing snapshot is filled from the
        /// current one.
        /// </summary>
        private void Raise(FilterSelectionRequest request)
        {
            if (busy || IsDisposed) return;
            if (request.Snapshot == null) request.Snapshot = Snapshot;
            EventHandler<FilterSelectionRequest> handler = RequestRaised;
            if (handler != null) handler(this, request);
        }

        /// <summary>
        /// Panels are found by name at any depth. The footer is not listed, so Apply and Refresh
        /// are switched separately by callers and UpdateCounts.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            // Protect only request-derived controls; Cancel and Esc must remain available.
            foreach (string panelName in new[] { "categoryPanel", "expressionPanel" })
                foreach (Control panel in Controls.Find(panelName, true))
                    panel.Enabled = !value;
        }

        /// <summary>
        /// Colours these two list-style controls directly, after ZalnetraUi.ApplyFonts has run in
        /// the constructor.
        /// </summary>
        private void ApplyLocalPalette()
        {
            expressionTree.BackColor = ZalnetraUi.InputBackground; expressionTree.ForeColor = ZalnetraUi.TextPrimary; expressionTree.BorderStyle = BorderStyle.FixedSingle;
            categories.BackColor = ZalnetraUi.InputBackground; categories.ForeColor = ZalnetraUi.TextPrimary;
        }

        /// <summary>
        /// Shortens a stable reference for duplicate labels: it takes the text after the first ':'
        /// and keeps its last 8 characters, so "ab:1234567890" gives "34567890". Null or empty
        /// gives "unresolved".
        /// </summary>
        private static string ShortIdentity(string value)
        {
            if (string.IsNullOrEmpty(value)) return "unresolved";
            int separator = value.IndexOf(':');
            string suffix = separator < 0 ? value : value.Substring(separator + 1);
            return suffix.Length > 8 ? suffix.Substring(suffix.Length - 8) : suffix;
        }

        /// <summary>
        /// Operator combo entry; ToString supplies the text the ComboBox shows.
        /// </summary>
        private sealed class OperatorChoice
        {
            public FilterOperator Value { get; set; }
            public string Label { get; set; }
            public override string ToString() { return Label; }
        }

        /// <summary>
        /// Choice-list entry. StableValue is what conditions store and compare, and Label is only
        /// for display.
        /// </summary>
        private sealed class ReferenceChoice
        {
            public string StableValue { get; set; }
            public string Label { get; set; }
            public override string ToString() { return Label; }
        }
    }
}
